/*
 * Maps the HTTP listener settings from a .NET configuration section. Each property reads and
 * writes the ConfigurationElement indexer under the attribute name given in its
 * ConfigurationProperty attribute. The HTTPS property also depends on X509Certificate: HTTPS is on
 * only when its stored flag is set and a certificate value is configured.
 */
using System;
using System.Configuration;

namespace CleanCash.Classes.Config
{
    public class HttpListenerElement : ConfigurationElement
    {
        [ConfigurationProperty("Port", IsRequired = true)]
        public int Port
        {
            get
            {
                return (int)base["Port"];
            }
            set
            {
                base["Port"] = value;
            }
        }

        [ConfigurationProperty("X509Certificate", IsRequired = false)]
        public string X509Certificate
        {
            get
            {
                return (string)base["X509Certificate"];
            }
            set
            {
                base["X509Certificate"] = value;
            }
        }

        [ConfigurationProperty("X509Password", IsRequired = false)]
        public string X509Password
        {
            get
            {
                return (string)base["X509Password"];
            }
            set
            {
                base["X509Password"] = value;
            }
        }

        [ConfigurationProperty("Logging", IsRequired = false)]
        public bool Logging
        {
            get
            {
                return (bool)base["Logging"];
            }
            set
            {
                base["Logging"] = value;
            }
        }

        [ConfigurationProperty("AdminConsole", IsRequired = false, DefaultValue = true)]
        public bool AdminConsole
        {
            get
            {
                return (bool)base["AdminConsole"];
            }
            set
            {
                base["AdminConsole"] = value;
            }
        }

        /// <summary>
        /// The default of true is only the raw flag; the getter below can still report false.
        /// </summary>
        [ConfigurationProperty("HTTPS", IsRequired = false, DefaultValue = true)]
        public bool HTTPS
        {
            get
            {
                var https = (bool)base["HTTPS"];
                // Example: HTTPS="true" with no X509Certificate attribute (or an empty one)
                // returns false, so HTTPS is effectively off.
                return https && !String.IsNullOrEmpty(X509Certificate);
            }
            set
            {
                // Stores the raw flag only, so reading HTTPS back can return false after setting
                // true if no certificate is configured.
                base["HTTPS"] = value;
            }
        }
    }
}
