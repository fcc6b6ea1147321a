/*
 * Maps one port entry of the configuration to typed properties, each reading and writing the
 * element's own property bag under its attribute name; Port is the required key that identifies
 * the entry.
 */
using System.Configuration;
using System.IO.Ports;

namespace CleanCash.Classes.Config {
	public class PortElement:ConfigurationElement {
		[ConfigurationProperty("Port", IsRequired = true, IsKey = true)]
		public string Port {
			get { return (string)this["Port"]; }
			set { this["Port"] = value; }
		}

		/// <summary>
		/// Port speed
		/// </summary>
		[ConfigurationProperty("Speed", IsRequired = false)]
		public int Speed {
			get { return (int)this["Speed"]; }
			set { this["Speed"] = value; }
		}

		[ConfigurationProperty("FlowControl", IsRequired = false)]
		public string FlowControl {
			get { return (string) this["FlowControl"]; }
			set { this["FlowControl"] = value; }
		}
	}
}
