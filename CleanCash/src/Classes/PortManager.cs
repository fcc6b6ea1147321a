/*
 * Keeps the list of serial ports that units are reached through, split into ports named in
 * configuration and ports found by auto-detection. Configure loads the defaults and the configured
 * ports; when auto-detection is on, a timer runs AutoDetectPorts every 10 seconds to reconcile the
 * detected list with what the enumerator reports. Both lists are changed only under _lock, and a
 * configured port always takes precedence over a detected port with the same name. OnChange is
 * raised after changes, except while Configure has suppressed events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using CleanCash.Classes.Config;

namespace CleanCash.Classes
{
  /// <summary>
  /// IsAutoDetected decides which of the manager's two lists the port goes into when it is added.
  /// </summary>
  public class PortInfo
  {
    public UnitFlow Flow { get; set; }
    public bool IsAutoDetected { get; set; }
    public string Portname { get; set; }
    public int Speed { get; set; }
  }

  public class PortManager : IPortManager
  {
    public delegate void OnChangeEventHandler(object sender);

    /// <summary>
    /// The interval is in milliseconds, so detection runs every 10 seconds.
    /// </summary>
    private const int AutoDetectInterval = 10000;

    /// <summary>
    /// Set only during Configure, so that each AddPort made there raises no event and Configure can
    /// raise a single OnChange at the end.
    /// </summary>
    private bool _suspendEvents = false;

    private readonly object _lock = new object();
    private readonly List<PortInfo> _configuredPorts = new List<PortInfo>();
    private readonly List<PortInfo> _detectedPorts = new List<PortInfo>();
    private readonly Timer _autoDetectTimer;
    private bool _autoDetectionEnabled;

    public PortManager()
    {
      DefaultSpeed = 9600;

      // A System.Timers.Timer starts disabled, so nothing runs until AutoDetectionEnabled is set
      // to true.
      _autoDetectTimer = new Timer { Interval = AutoDetectInterval };
      _autoDetectTimer.Elapsed += AutoDetectCallbackHandler;
    }

    public bool AutoDetectionEnabled
    {
      get { return _autoDetectionEnabled; }
      set
      {
        // Setting the value to true starts the timer and also runs detection at once, without
        // waiting 10 seconds. Setting it to false only stops the timer and leaves the already
        // detected ports in the list.
        _autoDetectionEnabled = value;
        _autoDetectTimer.Enabled = _autoDetectionEnabled;
        if(_autoDetectionEnabled)
          AutoDetectPorts();
      }
    }

    public int DefaultSpeed { get; set; }

    public UnitFlow DefaultFlow { get; set; }

    public event OnChangeEventHandler OnChange;

    public int PortCount
    {
      get { return _configuredPorts.Count + _detectedPorts.Count; }
    }

    private void InvokeOnChange()
    {
      var handler = OnChange;
      if (handler != null)
        handler(this);
    }

    protected virtual List<string> GetCleanCashPorts()
    {
      // On Unix and macOS no devices are enumerated. The empty list this returns makes
      // AutoDetectPorts drop every previously detected port.
      if(Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX) 
      {
        return new List<string>();
      } 
      else 
      {
        return API.CleanCashEnumerator.GetCleanCashPorts();
      }
    }

    /// <summary>
    /// Returns configured ports before detected ones, copied under the lock so that the auto-detect
    /// timer cannot change the lists while a caller enumerates them.
    /// </summary>
    public IEnumerable<PortInfo> Ports()
    {
      lock (_lock)
        return _configuredPorts.Concat(_detectedPorts).ToList();
    }

    /// <summary>
    /// Detect which ports have clean cash devices
    /// </summary>
    public void AutoDetectPorts()
    {
      var portsUpdated = false;

      // Find all ports with clean cash attached
      var ports = GetCleanCashPorts();

      // A null result leaves the detected list untouched, whereas an empty list clears it.
      if (ports == null)
        return;

      lock (_lock)
      {
        // We make a list of all the configured ports (by name)
        var cports = _configuredPorts.Select(cp => cp.Portname);

        // Found ports that are not configured
        var unconfiguredPorts = ports.Except(cports);

        // Detect which detected ports was lost or moved
        var dports = _detectedPorts.Select(dp => dp.Portname);
        // The list is materialized before the loop because dports is a lazy view over
        // _detectedPorts, and removing from that list while enumerating it would throw. For
        // example, with COM1 configured, COM1 and COM3 reported, and COM2 and COM3 previously
        // detected, unconfiguredPorts is {COM3}, COM2 is removed and nothing is added.
        var removedAutoPorts = dports.Except(unconfiguredPorts).ToList();

        // Mark differences
        foreach (var removedPort in removedAutoPorts)
        {
          RemovePortWorker(removedPort);
          portsUpdated = true;
        }

        // Except collects the detected names when the loop first starts, so entries added inside
        // the loop do not change the result. A newly reported COM4 is added with a fixed 9600 and
        // no flow control rather than with DefaultSpeed and DefaultFlow.
        var added = unconfiguredPorts.Except(dports);

        foreach (var addedPort in added)
        {
          // we add detected ports with minimum settings
          var portInfo = new PortInfo
                           {
                             IsAutoDetected = true,
                             Portname = addedPort,
                             Speed = 9600,
                             Flow = UnitFlow.None
                           };
          AddPortWorker(portInfo);
          portsUpdated = true;
        }
      }

      if (portsUpdated)
      {
        // The event is raised after the lock is released, so handlers run without holding _lock.
        if (!_suspendEvents)
          InvokeOnChange();
      }
    }

    private static readonly log4net.ILog Log =
      log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private void AutoDetectCallbackHandler(object state, ElapsedEventArgs elapsedEventArgs)
    {
      try
      {
        // The timer is paused while detection runs, so a slow enumeration cannot overlap the next
        // Elapsed tick.
        _autoDetectTimer.Enabled = false;
        AutoDetectPorts();
        _autoDetectTimer.Enabled = true;
      }
      catch (Exception ex)
      {
        Log.Error("PortManager AutoDetect caused an exception", ex);
      }
    }

    private void AddPortWorker(PortInfo port)
    {
      // Already exists and is configured?
      var configPort = _configuredPorts.Find(n => Equals(n.Portname, port.Portname));
      if (configPort != null)
        return;

      if (port.IsAutoDetected)
      {
        // Already exists, do not overwrite
        var detectedPort = _detectedPorts.Find(n => Equals(n.Portname, port.Portname));
        if (detectedPort != null)
          return;
        _detectedPorts.Add(port);
        Log.DebugFormat("Added detected port {0}", port.Portname); 
      }
      else
      {
        _configuredPorts.Add(port);
        Log.DebugFormat("Added configured port {0}", port.Portname); 

        // Remember to remove any auto detected ports with the same name
        var dPort = _detectedPorts.Find(n => Equals(n.Portname, port.Portname));
        if (dPort != null)
        {
          _detectedPorts.Remove(dPort);
          Log.DebugFormat("Removed detected port {0}", port.Portname);
        }
      }
    }

    public void AddPort(PortInfo port)
    {
      if (port == null)
        throw new ArgumentNullException("port");

      lock (_lock)
      {
        AddPortWorker(port);
      }

      if(!_suspendEvents)
        InvokeOnChange();
    }

    /// <summary>
    /// Removes the name from both lists; a name that is in neither list is a no-op.
    /// </summary>
    private void RemovePortWorker(string portname)
    {
      try
      {
        var detectedPort = _detectedPorts.Find(n => Equals(n.Portname, portname));
        if (detectedPort != null)
        {
          _detectedPorts.Remove(detectedPort);
          Log.InfoFormat("Removed detected port {0}", portname);
        }

        var configPort = _configuredPorts.Find(n => Equals(n.Portname, portname));
        if (configPort != null)
        {
          _configuredPorts.Remove(configPort);
          Log.InfoFormat("Removed configured port {0}", portname);
        }
      }
      catch (Exception e)
      {
        Log.ErrorFormat("Error when removing port {0}.\n{1}", portname, e.Message);
        throw;
      }
    }

    public void RemovePort(string portname)
    {
      if (string.IsNullOrEmpty(portname))
        throw new ArgumentException("portname");

      lock (_lock)
      {
        RemovePortWorker(portname);
      }

      if(!_suspendEvents)
        InvokeOnChange();
    }

    public void Configure(Config.CleanCashConfigSection section)
    {
      if (section == null)
        throw new ArgumentNullException("section");

      lock(_lock)
      {
        try
        {
          _suspendEvents = true;

          // Defaults
          PortDefaultsElement defaults = section.UnitDefaults;
          // Units
          PortsCollection units = section.Units;

          if(defaults != null)
          {
            DefaultSpeed = defaults.Speed;
            DefaultFlow = (UnitFlow)Enum.Parse(typeof(UnitFlow), defaults.Flow);
          }


          if (units != null)
          {
            foreach (PortElement unit in units)
            {
              // The same fallback applies as in ConfigurePort. With defaults 9600/None and a unit
              // giving Speed 19200 and no FlowControl, the port gets 19200 and DefaultFlow.
              var flow = DefaultFlow;
              var speed = DefaultSpeed;
              if(!string.IsNullOrEmpty(unit.FlowControl))
                flow = (UnitFlow) Enum.Parse(typeof(UnitFlow), unit.FlowControl);
              if (unit.Speed > 0)
                speed = unit.Speed;

              var portInfo = new PortInfo
                               {
                                 IsAutoDetected = false,
                                 Portname = unit.Port,
                                 Flow = flow,
                                 Speed = speed
                               };

              // AddPort takes _lock again on the same thread, which works because Monitor locks
              // are reentrant; its event is suppressed by _suspendEvents.
              AddPort(portInfo);
            }

            // The immediate detection run that this triggers also happens inside the lock with
            // events suppressed. Auto-detection is only changed when a Units collection exists.
            AutoDetectionEnabled = units.AutoDetect;
          }
        }
        finally
        {
          // The flag is reset even when a parse throws, so later changes still raise events.
          _suspendEvents = false;
        }
      }

      // The event is raised once here even if no port changed. It is not raised if an exception
      // escaped the block above.
      InvokeOnChange();
    }
  }
}
