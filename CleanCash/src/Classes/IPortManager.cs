/*
 * Contract for managing ports: default speed and flow settings, optional auto-detection, adding
 * ports and removing them by name, and applying a CleanCash configuration section.
 */
using System.Collections.Generic;
using CleanCash.Classes.Config;

namespace CleanCash.Classes
{
	public interface IPortManager
	{
		bool AutoDetectionEnabled { get; set; }
		int DefaultSpeed { get; set; }
		UnitFlow DefaultFlow { get; set; }
		int PortCount { get; }

		event PortManager.OnChangeEventHandler OnChange;

		IEnumerable<PortInfo> Ports();
		void AutoDetectPorts();
		void AddPort(PortInfo port);
		void RemovePort(string portname);
		void Configure(CleanCashConfigSection section);
	}
}
