/*
 * Contract for loading the executable's configuration together with added included files,
 * signalling changes through OnConfigurationChange, pausing and resuming those events, and
 * releasing resources on Dispose.
 */
using System;
using System.Configuration;

namespace CleanCash.Classes
{
	/// <summary>
	/// Implement access to included configuration files
	/// </summary>
	public interface IConfigurationFilesManager : IDisposable
	{
		string ConfigurationFileDirectory { get; }
		string ExeConfigurationFileNameBase { get; }
		string ExeConfigurationFileName { get; }

		event EventHandler OnConfigurationChange;

		void AddIncludedConfigFile(string filename);
		void RemoveIncludedConfigFile(string filename);
		Configuration Load();
		void SuspendEvents();
		void ResumeEvents();
	}
}
