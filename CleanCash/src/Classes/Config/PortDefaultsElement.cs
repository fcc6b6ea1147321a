/*
 * Holds port settings read from a configuration element. Speed and FlowControl are required
 * attributes and StatusCheckInterval is optional. Each value is stored in the base element's
 * property bag under its attribute name and read back from it.
 */
using System.Configuration;

namespace CleanCash.Classes.Config
{
    public class PortDefaultsElement : ConfigurationElement
    {
        [ConfigurationProperty("Speed", IsRequired = true)]
        public int Speed
        {
            get
            {
                return (int)this["Speed"];
            }
            set
            {
                this["Speed"] = value;
            }
        }

        /// <summary>
        /// The attribute in the configuration file is named FlowControl, but the property is
        /// exposed as Flow, so renaming either side breaks loading.
        /// </summary>
        [ConfigurationProperty("FlowControl", IsRequired = true)]
        public string Flow
        {
            get
            {
                return (string)this["FlowControl"];
            }
            set
            {
                this["FlowControl"] = value;
            }
        }

        /// <summary>
        /// Not required, so a configuration may leave this attribute out.
        /// </summary>
        [ConfigurationProperty("StatusCheckInterval", IsRequired = false)]
        public int StatusCheckInterval
        {
            get
            {
                return (int)this["StatusCheckInterval"];
            }
            set
            {
                this["StatusCheckInterval"] = value;
            }
        }
    }
}
