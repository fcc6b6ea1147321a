/*
 * Watches one file, by default the entry assembly's path plus ".config" (for example "app.exe"
 * becomes "app.exe.config"), and raises ReloadConfig once writes to it have been quiet for three
 * seconds. Each Changed event pushes a one-shot timer back, so a burst of saves produces a single
 * reload callback. That callback runs on a thread-pool timer thread, not on the caller's thread.
 * Dispose switches watching off before releasing the timer and the watcher.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace CleanCash.Classes.Config
{
  public class ConfigFileWatcher : IDisposable
  {
    private static readonly log4net.ILog _log =
      log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private FileSystemWatcher _configWatcher;
    private Timer _delayedRestartTimer;

    private bool _disposed = false;

    private static string GetDefaultFile()
    {
      return Assembly.GetEntryAssembly().Location + ".config";
    }

    public ConfigFileWatcher() : this(GetDefaultFile())
    {
    }

    public ConfigFileWatcher(string file)
    {
      // Make sure we wont get any events while setting up
      _delayedRestartTimer = new Timer(FireReloadConfig, null, -1, -1);
      var fi = new FileInfo(file);

      _log.DebugFormat("Watching file {0}", file);

      // Only Changed is subscribed, so events the watcher reports as Created, Deleted or Renamed
      // are not handled here.
      _configWatcher = new FileSystemWatcher
                         {
                           Path = fi.DirectoryName,
                           Filter = fi.Name,
                           NotifyFilter = (NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime)
                         };
      _configWatcher.Changed += _configWatcher_Changed;
      _configWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Turning this off pauses watching without disposing anything, but a reload timer that is
    /// already pending still fires.
    /// </summary>
    public bool EnableRaisingEvents
    {
      get { return _configWatcher.EnableRaisingEvents; }
      set { _configWatcher.EnableRaisingEvents = value; }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      // A second Dispose call returns here, so the fields already set to null are never touched
      // again.
      if (_disposed)
        return;

      if (disposing)
      {
        // Events go off first so that a late Changed handler is less likely to call Change on a
        // timer that is being disposed.
        _configWatcher.EnableRaisingEvents = false;
        _delayedRestartTimer.Dispose();
        _delayedRestartTimer = null;
        _configWatcher.Dispose();
        _configWatcher = null;
      }
      _disposed = true;
    }

    private void _configWatcher_Changed(object sender, FileSystemEventArgs e)
    {
      // A due time of 3 s with period -1 makes the timer fire once, and each new event restarts
      // the 3 s count.
      _log.Debug("Config reload timer started");
      // We hangaround a couple of seconds before trying to reload the config
      _delayedRestartTimer.Change(TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(-1));
    }

    public event EventHandler ReloadConfig;

    /// <summary>
    /// Handlers run on the timer thread and must be able to handle that.
    /// </summary>
    private void FireReloadConfig(object state)
    {
      // Reads the event field twice, so an unsubscribe happening between the check and the call
      // can raise a NullReferenceException on the timer thread.
      if (ReloadConfig != null)
        ReloadConfig(this, EventArgs.Empty);
    }
  }
}
