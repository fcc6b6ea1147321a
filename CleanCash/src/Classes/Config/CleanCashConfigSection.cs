/*
 * Reads the CleanCash configuration section and builds the runtime managers from it. Configure is
 * the entry point: it creates a PortManager, lets it read the defaults and unit entries from this
 * section, wraps it in a UnitManager, builds a SecurityManager from the Authentication entries and
 * finally derives the status check interval. ConfigurePort is a separate helper that applies the
 * defaults to one unit element and adds it to a given port manager; Configure itself does not call
 * it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Reflection;

namespace CleanCash.Classes.Config
{
  /// <summary>
  /// Custom Configuration Section used for CleanCash configuration
  /// </summary>
  public class CleanCashConfigSection : ConfigurationSection
  {
    private static readonly log4net.ILog Log =
      log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    [ConfigurationProperty("HttpListener", IsRequired = true)]
    public HttpListenerElement HttpListener
    {
      get
      {
        return (HttpListenerElement)this["HttpListener"];
      }
      set
      {
        this["HttpListener"] = value;
      }
    }

    [ConfigurationProperty("UnitDefaults", IsRequired = true)]
    public PortDefaultsElement UnitDefaults
    {
      get
      {
        return (PortDefaultsElement)this["UnitDefaults"];
      }
      set
      {
        this["UnitDefaults"] = value;
      }
    }

    [ConfigurationProperty("Authentication", IsDefaultCollection = false, IsRequired = false)]
    public AuthenticationCollection Authentication
    {
      get
      {
        return (AuthenticationCollection)base["Authentication"];
      }
    }

    [ConfigurationProperty("Units", IsDefaultCollection = false, IsRequired = true)]
    public PortsCollection Units
    {
      get
      {
        return (PortsCollection)base["Units"];
      }
    }

    public CleanCashConfigSection Configure(out IPortManager portManager, out IUnitManager unitManager,
                                            out TimeSpan statusCheckWorkerInterval,
                                            out ISecurityManager securityManager)
    {
      var success = true;

      ConfigureUnitAndPortManager(out unitManager, out portManager);
      success &= ConfigureAuthentication(out securityManager);

      if (!success)
        throw new ConfigurationErrorsException("Errors in config. Can't continue");

      // StatusCheckInterval is in seconds, and 0 falls back to one minute: a value of 30 gives a
      // 30 second interval, while 0 gives 60 seconds.
      statusCheckWorkerInterval = UnitDefaults.StatusCheckInterval != 0
        ? TimeSpan.FromSeconds(UnitDefaults.StatusCheckInterval)
        : TimeSpan.FromMinutes(1);

      return this;
    }

    protected void ConfigureUnitAndPortManager(out IUnitManager unitManager, out IPortManager portManager)
    {
      portManager = new PortManager();
      portManager.Configure(this);
      unitManager = new UnitManager(portManager);
    }

    public bool ConfigurePort(IPortManager portManager, PortElement unitElement, UnitFlow defaultFlow,
                              int defaultSpeed)
    {
      // An empty or missing FlowControl uses defaultFlow. Any other text must match a UnitFlow
      // name exactly, because Enum.Parse is case-sensitive and throws ArgumentException on an
      // unknown name.
      UnitFlow flow = string.IsNullOrEmpty(unitElement.FlowControl)
                        ? defaultFlow
                        : (UnitFlow)Enum.Parse(typeof(UnitFlow), unitElement.FlowControl);

      // A speed of zero or less means "not set": Speed 0 with defaultSpeed 9600 gives 9600, and
      // Speed 19200 stays 19200.
      var speed = unitElement.Speed <= 0 ? defaultSpeed : unitElement.Speed;

      Log.DebugFormat("Unit(Port={0}, Speed={1}, Flow={2})", unitElement.Port, speed, flow);

      var portInfo = new PortInfo { Portname = unitElement.Port, Speed = speed, Flow = flow };
      portManager.AddPort(portInfo);

      return true;
    }

    public bool ConfigureAuthentication(out ISecurityManager securityManager)
    {
      var rules = new List<SecurityRule>();
      foreach (AuthenticationElement authElement in Authentication)
      {
        // Each entry becomes a Basic rule. PosId and Roles are comma-separated lists split by
        // Utility.TrimSplit, and a missing attribute is passed as a null list rather than an empty
        // one.
        rules.Add(new SecurityRule(AuthenticationMethod.Basic,
          authElement.PosId != null ? Utility.TrimSplit(authElement.PosId, ',') : null,
          authElement.Username, authElement.Password,
          authElement.Roles != null ? Utility.TrimSplit(authElement.Roles, ',') : null));
      }
      securityManager = new SecurityManager(rules);

      return true;
    }
  }
}
