/*
 * Holds one route entry from configuration: an optional PosId and OrganizationId and a required
 * UnitId, each read and written as a string through the base element's property bag.
 */
using System.Configuration;

namespace CleanCash.Classes.Config
{
    public class RouteElement : ConfigurationElement
    {
        [ConfigurationProperty("PosId", IsRequired = false, IsKey = false)]        
        public string PosId
        {
            get { return this["PosId"] as string; }
            set { this["PosId"] = value; }
        }

        [ConfigurationProperty("OrganizationId", IsRequired = false, IsKey = false)]
        public string OrganizationId
        {
            get { return this["OrganizationId"] as string; }
            set { this["OrganizationId"] = value; }
        }

        /// <summary>
        /// Only UnitId is required, so the configuration system rejects a route entry that lacks
        /// it.
        /// </summary>
        [ConfigurationProperty("UnitId", IsRequired = true)]
        public string UnitId
        {
            get { return this["UnitId"] as string; }
            set { this["UnitId"] = value; }
        }
    }
}
