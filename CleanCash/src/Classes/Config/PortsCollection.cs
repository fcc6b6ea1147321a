/*
 * Holds the configured port entries, keyed by port name through GetElementKey, with an AutoDetect
 * attribute on the collection itself. Add builds and stores a PortElement, and Remove drops one by
 * name.
 */
using System;
using System.Configuration;

namespace CleanCash.Classes.Config
{
    public class PortsCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new PortElement();
        }

        [ConfigurationProperty("AutoDetect", IsRequired = false)]
        public bool AutoDetect
        {
            get
            {
                return (bool) this["AutoDetect"];
            }
            set
            {
                this["AutoDetect"] = value;
            }
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((PortElement) element).Port;
        }

        /// <summary>
        /// Finds the position by walking the collection. If no element matches, the loop ends with
        /// i equal to Count (3 for three ports), so the check below throws. It throws the same way
        /// on an empty collection.
        /// </summary>
        public void Remove(string port)
        {
            var i = 0;
            foreach (PortElement element in this)
            {
                if (element.Port == port)
                {
                    break;
                }
                i++;
            }

            if (i >= Count)
            {
                throw new ArgumentException("Port not found");
            }

            BaseRemoveAt(i);
        }

        public PortElement Add(string port, int? speed, string flowControl)
        {
            if (string.IsNullOrEmpty(port))
            {
                throw new ArgumentNullException("port");
            }

            var p = new PortElement()
            {
                Port = port,
                FlowControl = flowControl
            };
            // A null speed leaves Speed unset on the new element instead of writing a value.
            if (speed.HasValue)
            {
                p.Speed = speed.Value;
            }
            BaseAdd(p);
            return p;
        }
    }
}
