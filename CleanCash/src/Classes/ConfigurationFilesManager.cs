using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using CleanCash.Classes.Config;
using log4net;

namespace CleanCash.Classes
{
    /// <summary>
    /// Watches the main config file and any included files and raises one change event for all of
    /// them; events can be suspended in nested pairs.
    /// </summary>
    public class ConfigurationFilesManager : IConfigurationFilesManager
    {
        /// <summary>
        /// Event that's fired when the configuration files has been changed
        /// </summary>
        public event EventHandler OnConfigurationChange;

        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private const string ObjectName = "ConfigurationFilesManager";

        private bool _isDisposed;
        private ConfigFileWatcher _configWatcher;
        private int _suspendEventsCount;
        
        private Dictionary<string, ConfigFileWatcher> _includedConfigWatchers;

        /// <summary>
        /// Specifies the directory to search for config files
        /// </summary>
        public string ConfigurationFileDirectory { get; protected set; }

        /// <summary>
        /// Specifies the main config file base name (without .config)
        /// </summary>
        public string ExeConfigurationFileNameBase { get; protected set; }
        
        /// <summary>
        /// Specifies the main config file name
        /// </summary>
        public string ExeConfigurationFileName { get; protected set; }

        private void InvokeOnConfigurationChange()
        {
            // The handler is copied first so that a subscriber removed on another thread between
            // the null check and the call cannot cause a null call.
            var handler = OnConfigurationChange;
            if (handler != null) 
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Retreive the name of the currently running executeable
        /// </summary>
        /// <returns>filename</returns>
        private static string GetExecuteableFileName()
        {
            var asmbly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                       
            if (asmbly == null)
                throw new ApplicationException("Could not find assembly.");

            var asmname = asmbly.GetName().ToString();
            // The assembly display name is "Name, Version=..., ..."; the part before the first
            // comma plus ".exe" gives the file name, for example "CCServer.exe".
            return asmname.Split(new[] { ',' })[0] + ".exe";
        }

        #region Lock objects
        readonly object _configWatcherLock = new object();
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationFilesManager"/> class.
        /// </summary>
        public ConfigurationFilesManager()
        {
            PlatformID platform = Environment.OSVersion.Platform;
            // On Unix the config files live in a fixed directory; elsewhere they sit next to the
            // executable.
            ConfigurationFileDirectory = (platform == PlatformID.Unix) ?
                "/etc/ccserver.d" : AppDomain.CurrentDomain.BaseDirectory;

            // The base name ends in ".exe" because OpenExeConfiguration takes the executable path
            // and appends ".config" itself.
            ExeConfigurationFileNameBase = Path.Combine(ConfigurationFileDirectory, GetExecuteableFileName());
            ExeConfigurationFileName = ExeConfigurationFileNameBase + ".config";
            Log.DebugFormat("Configuration directory: {0} File: {1}", ConfigurationFileDirectory, ExeConfigurationFileName);

            _configWatcher = new ConfigFileWatcher(ExeConfigurationFileName);
            _configWatcher.ReloadConfig += ConfigWatcherOnReloadConfig;

            _includedConfigWatchers = new Dictionary<string, ConfigFileWatcher>();
        }

        ///<summary>
        ///Finalizes this instance.
        ///</summary>
        ~ConfigurationFilesManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Watches changes to the specified file
        /// </summary>
        /// <param name="filename">file to watch</param>
        public void AddIncludedConfigFile(string filename)
        {
            if (_isDisposed) throw new ObjectDisposedException(ObjectName);
            if (string.IsNullOrEmpty(filename)) throw new ArgumentException("Argument null or empty", "filename");

            lock (_configWatcherLock)
            {
                // Adding a file that is already watched does nothing, so each file has at most one
                // watcher.
                if (_includedConfigWatchers.ContainsKey(filename))
                {
                    return;
                }

                var watcher = new ConfigFileWatcher(filename);
                watcher.ReloadConfig += ConfigWatcherOnReloadConfig;
                // A file added while events are suspended stays quiet until ResumeEvents.
                watcher.EnableRaisingEvents = _suspendEventsCount == 0;
                _includedConfigWatchers.Add(filename, watcher);
            }
        }

        /// <summary>
        /// Stops watching for changes to the specified file
        /// </summary>
        /// <param name="filename">file to watch</param>
        public void RemoveIncludedConfigFile(string filename)
        {
            if (_isDisposed) throw new ObjectDisposedException(ObjectName);
            if (string.IsNullOrEmpty(filename)) throw new ArgumentException("Argument null or empty", "filename");

            lock (_configWatcherLock)
            {
                // Removing a file that is not watched does nothing.
                if (!_includedConfigWatchers.ContainsKey(filename))
                {
                    return;
                }

                var watcher = _includedConfigWatchers[filename];
                _includedConfigWatchers.Remove(filename);
                watcher.Dispose();
            }
        }

        /// <summary>
        /// Gets the section.
        /// </summary>
        /// <param name="sectionName">Name of the section.</param>
        /// <returns></returns>
        public object GetSection(string sectionName)
        {
            if (string.IsNullOrEmpty(sectionName)) throw new ArgumentException("Argument null or empty", "sectionName");
            
            return ConfigurationManager.GetSection(sectionName);
        }

        /// <summary>
        /// Loads this instance.
        /// </summary>
        /// <returns></returns>
        public Configuration Load()
        {
            if (_isDisposed) throw new ObjectDisposedException(ObjectName);

            try
            {
                // Opens the file fresh from disk each time, unlike GetSection, which returns the
                // cached section.
                return ConfigurationManager.OpenExeConfiguration(ExeConfigurationFileNameBase);
            }
            catch (ConfigurationErrorsException)
            {
                throw;
            }
        }

        /// <summary>
        /// Refreshes the section.
        /// </summary>
        /// <param name="sectionName">Name of the section.</param>
        public void RefreshSection(string sectionName)
        {
            if (string.IsNullOrEmpty(sectionName)) throw new ArgumentException("Argument null or empty", "sectionName");

            ConfigurationManager.RefreshSection(sectionName);
        }


        /// <summary>
        /// Releases the config file watchers.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            if (disposing)
            {
                // Events are suspended before watchers are disposed so that no change event fires
                // while disposing.
                SuspendEvents();

                if (_configWatcher != null)
                {
                    _configWatcher.Dispose();
                    _configWatcher = null;

                    // Included watchers are released only when the main watcher still exists.
                    if (_includedConfigWatchers != null)
                    {
                        foreach (var item in _includedConfigWatchers)
                        {
                            var watcher = item.Value;
                            watcher.Dispose();
                        }

                        _includedConfigWatchers = null;
                    }
                }
            }

            _isDisposed = true;
        }

        #region IConfigurationFilesManager Members
        /// <summary>
        /// Method disposes all resources - events that are being watched.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls suspend events for config watcher.
        /// </summary>
        public void SuspendEvents()
        {
            if (_isDisposed) throw new ObjectDisposedException(ObjectName);

            // Only the first of nested suspends turns watching off; later calls just raise the
            // count.
            if (Interlocked.Increment(ref _suspendEventsCount) == 1)
            {
                lock (_configWatcherLock)
                {
                    _configWatcher.EnableRaisingEvents = false;

                    foreach (var item in _includedConfigWatchers)
                    {
                        var watcher = item.Value;
                        watcher.EnableRaisingEvents = false;
                    }
                }
            }
        }

        /// <summary>
        /// Calls resume events for config watcher.
        /// </summary>
        public void ResumeEvents()
        {
            if (_isDisposed) throw new ObjectDisposedException(ObjectName);

            // Only the resume that brings the count back to zero turns watching on, so each
            // SuspendEvents needs one matching ResumeEvents.
            if (Interlocked.Decrement(ref _suspendEventsCount) == 0)
            {
                lock (_configWatcherLock)
                {
                    _configWatcher.EnableRaisingEvents = true;

                    foreach (var item in _includedConfigWatchers)
                    {
                        var watcher = item.Value;
                        watcher.EnableRaisingEvents = true;
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Methods that triggers an change event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ConfigWatcherOnReloadConfig(object sender, EventArgs args)
        {
            InvokeOnConfigurationChange();
        }
    }
}
