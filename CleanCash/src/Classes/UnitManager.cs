/*
 * Keeps one IUnit per port reported by the port manager and keeps that list in step as ports
 * appear and disappear. The constructor reads the communication API description and version,
 * subscribes to the port manager's change event, and runs the handler once to build the initial
 * list. On each port change, under _lock, units whose port vanished are removed and disposed, and
 * a unit is created for each new port. Created units report back through OnChange to fill in API
 * information if it is still missing. Lookups take the same lock and throw once disposed; Dispose
 * unsubscribes, disposes the units and drops the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using CleanCash.Classes.Messages;
using CleanCash.Api;

namespace CleanCash.Classes
{
    public class UnitManager : IUnitManager, IDisposable
    {
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards _units across the port-change handler, GetUnitById, Units and Dispose.
        /// </summary>
        private readonly object _lock = new object();
        private bool _disposed;

        private const string ObjectName = "UnitManager";

        /// <summary>
        /// Once a description is known, later units do not overwrite it (see UpdateApiInformation).
        /// </summary>
        public string CommApiDescription { get; protected set; }
        public string CommApiVersion { get; protected set; }
        protected IPortManager PortManager;

        /// <summary>
        /// Returns the opened unit even when its status is not Ok; only the log level varies. If
        /// the Unit constructor throws CleanCashException, the result stays null. If CheckStatus or
        /// a later step throws it, the unit already constructed is still returned. Other exception
        /// types propagate to the port-change handler.
        /// </summary>
        private IUnit CreateUnit(PortInfo portInfo)
        {
            IUnit unit = null;
            try
            {
                unit = new Unit(portInfo.Portname, portInfo.Speed, portInfo.Flow);
                unit.CheckStatus();
                var status = unit.LastMainStatus;
                if (UnitMainStatus.Ok != status)
                {
                    string message = string.Format("CreateUnit(): Unit with Id {0} on port {1} returned status {2}",
                            unit.Id,
                            unit.Portname,
                            status);
                    // ProtocolError is logged at debug, Warning at warn, and any other non-Ok
                    // status at error.
                    switch (status)
                    {
                        case UnitMainStatus.ProtocolError:
                            Log.Debug(message); break;
                        case UnitMainStatus.Warning:
                            Log.Warn(message); break;
                        default:
                            Log.Error(message); break;
                    }
                }

                UpdateApiInformation(unit);
            }
            catch (CleanCashException e)
            {
                // Placeholder order is deliberate: {0} is the port, {2} the short message, {1} the
                // full message.
                Log.ErrorFormat("Error while opening new unit on port {0}. ({2}, {1})", portInfo.Portname, e.Message, e.ShortMessage);
            }
            return unit;
        }

        private void UpdateApiInformation(IUnit unit)
        {
            if (null == unit) return;
            // Fills in only while the description is empty and the unit reports a version. That is
            // the case after the constructor's COM fallback, which leaves the description empty.
            if (string.IsNullOrEmpty(CommApiDescription) && !string.IsNullOrEmpty(unit.CommApiVersion))
            {
                CommApiDescription = unit.CommApiDescription;
                CommApiVersion = unit.CommApiVersion;
                Log.DebugFormat("API: {1} v{0}", CommApiVersion, CommApiDescription);
            }
        }

        private void OnUnitChangeHandler(object sender)
        {
            // A sender that is not an IUnit becomes null, which UpdateApiInformation ignores.
            UpdateApiInformation(sender as IUnit);
        }

        private void OnPortManagerChangeHandler(object o)
        {
            try
            {
                Log.Debug("UnitManager: Port(s) changed");
                lock (_lock)
                {
                    var ports = PortManager.Ports();
                    // Lost units are collected first, because removing from _units inside the
                    // foreach over it would throw.
                    var unitsWithLostPort = new List<IUnit>();
                    foreach (var unit in _units)
                    {
                        bool exists = false;
                        foreach (var portInfo in ports)
                        {
                            if (portInfo.Portname == unit.Portname)
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            unitsWithLostPort.Add(unit);
                        }
                    }
                    // Remove no longer existing ports:
                    foreach (var unit in unitsWithLostPort)
                    {
                        Log.DebugFormat("UnitManager: Removing unit {0}", unit.Id);
                        _units.Remove(unit);

                        // Units not implementing IDisposable are just dropped from the list.
                        if (unit is IDisposable)
                        {
                            // Takes the unit's own monitor, so disposal does not overlap other
                            // code that locks the same unit object.
                            lock (unit)
                            {
                                (unit as IDisposable).Dispose();
                            }
                        }
                    }
                    foreach (var port in ports)
                    {
                        // Ports are matched to units by Portname, the same key used for removal
                        // above.
                        bool exists = _units.Any(unit => unit.Portname == port.Portname);
                        if (!exists)
                        {
                            var unit = CreateUnit(port);
                            // A null unit is skipped here, so that port gets a new attempt on the
                            // next port change.
                            if (unit != null)
                            {
                                // The handler is attached before the unit is published in _units.
                                unit.OnChange += OnUnitChangeHandler;
                                _units.Add(unit);
                            }
                        }
                    }
                }
                Log.Debug("UnitManager: Done");
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so any removals or additions done before
                // the failure stay in place.
                Log.ErrorFormat("{2} caught in UnitManager.OnPortChangeHandler()\nMessage: {0}\nTrace: {1}", e.Message, e.StackTrace, e.GetType());
                return;
            }
        }

        /// <summary>
        /// Reassigned to null by Dispose.
        /// </summary>
        private List<IUnit> _units = new List<IUnit>();

        public UnitManager(IPortManager portManager)
        {
            // Only the property reads are inside the try below.
            var comm = new Communication();
            try
            {
                CommApiDescription = comm.ApiDescription;
                CommApiVersion = comm.ApiVersion;
                Log.DebugFormat("API: {1} v{0}", CommApiVersion, CommApiDescription);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Fallback values when the COM query fails. The empty description lets the first
                // unit that reports a version supply both values later.
                CommApiVersion = "?.?.?";
                CommApiDescription = "";
            }
            this.PortManager = portManager;
            // The subscription comes before the initial scan below.
            this.PortManager.OnChange += OnPortManagerChangeHandler;
            // Builds the initial unit list from the ports present now. The sender argument is not
            // used by the handler.
            OnPortManagerChangeHandler(this.PortManager);
        }

        public IUnit GetUnitById(string unitId)
        {
            if (_disposed) throw new ObjectDisposedException(ObjectName);

            IUnit unit;
            lock (_lock)
            {
                // Returns the first unit whose Id equals unitId, or null if none does.
                unit = _units.Find(u => u.Id == unitId);
            }
            return unit;
        }

        public IEnumerable<IUnit> Units()
        {
            if (_disposed) throw new ObjectDisposedException(ObjectName);

            // Returns a copy taken under _lock, so a port change cannot alter it while callers
            // enumerate it.
            lock (_lock)
                return _units.ToList();
        }

        #region IDisposable Implementation

        /// <summary>
        /// Implementation of standard <see cref="IDisposable"/> pattern.  Calls
        /// <see cref="Dispose()"/> with <c>true</c> for <c>disposing</c>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // No finalizer is shown, so this only follows the standard pattern.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this object.  Performs appropriate cleanup of <see cref="Unit"/> 
        /// objects.
        /// </summary>
        /// <param name="disposing">
        /// If <c>true</c>, is being called from <see cref="Dispose()"/> rather than 
        /// finalizer. When disposing, all <see cref="Unit"/> objects that we're 
        /// referencing are explicitly disposed.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Repeated calls return early.
            if (_disposed) return;

            if (disposing)
            {
                if (null != this.PortManager)
                {
                    // Unsubscribes so later port changes no longer reach this object.
                    this.PortManager.OnChange -= OnPortManagerChangeHandler;
                }

                lock (_lock)
                {
                    // OfType skips units that do not implement IDisposable.
                    foreach (var unitDisposable in _units.OfType<IDisposable>())
                    {
                        unitDisposable.Dispose();
                    }
                    _units.Clear();
                    _units = null;
                }
            }

            // Set whichever way disposing was passed. After this, GetUnitById and Units throw
            // ObjectDisposedException.
            _disposed = true;
        }

        #endregion
    }
}
