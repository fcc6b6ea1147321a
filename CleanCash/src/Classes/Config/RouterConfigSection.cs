/*
 * Reads the Routes collection of a configuration section and turns each entry into a rule in a
 * fresh routing table. Configure is the entry point. It looks up each route's unit through the
 * given unit manager, then adds a rule keyed on PosId or, failing that, on OrganizationId. Invalid
 * routes are gathered so that all of them are logged before one exception is thrown.
 */
using System.Configuration;
using log4net;
using System.Reflection;

namespace CleanCash.Classes.Config {
    /// <summary>
    /// Defines a section of configuration about routes that the pos unit proxy should understand.
    /// </summary>
    public class RouterConfigSection : ConfigurationSection 
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [ConfigurationProperty("Routes", IsDefaultCollection = false, IsRequired = false)]
        public RoutesCollection Routes {
            get {
                return (RoutesCollection)this["Routes"];
            }
        }

        /// <summary>
        /// Returns this so the call can follow loading of the section; the new table is handed back
        /// through routingTable.
        /// </summary>
        public RouterConfigSection Configure(IUnitManager unitManager, out IRoutingTable routingTable) {
            bool errors = false;
            routingTable = new RoutingTable();

            foreach (RouteElement route in Routes) {
                IUnit unit = unitManager.GetUnitById(route.UnitId);
                // An unknown unit is only logged, not counted as an error, so the route is still
                // added below.
                if (unit == null) {
                    _log.ErrorFormat("Route to unknown unit {0}", route.UnitId);
                }
                // PosId takes precedence: a route that sets both PosId and OrganizationId becomes
                // a pos rule only.
                if (!string.IsNullOrEmpty(route.PosId)) {
                    _log.DebugFormat("Route(PosId={0}, UnitId={1})", route.PosId, route.UnitId);
                    var rule = new PosRoutingRule {PosId = route.PosId, UnitId = route.UnitId};
                    routingTable.AddRoute(rule);
                } else if (!string.IsNullOrEmpty(route.OrganizationId)) {
                    _log.DebugFormat("Route(OrganizationId={0}, UnitId={1})", route.OrganizationId, route.UnitId);
                    var rule = new OrganizationRoutingRule { OrganizationId = route.OrganizationId, UnitId = route.UnitId };
                    routingTable.AddRoute(rule);
                } else {
                    _log.ErrorFormat("Invalid route to unit {0}. Missing PosId or OrganizationId", route.UnitId);
                    // The error is recorded rather than thrown at once, so every bad route in the
                    // file is logged in a single run.
                    errors = true;
                }
            }
            if (errors)
                throw new ConfigurationErrorsException("Errors in config. Can't continue");

            return this;
        }
    }
}
