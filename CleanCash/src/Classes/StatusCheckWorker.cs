/*
 * Polls every unit periodically on a thread-pool wait. The wait is on an event this class never
 * sets, so it simply times out at the shorter of the two intervals. On each tick CheckStatus
 * snapshots the unit list, then runs a full status check on each unit last accessed at least the
 * status interval ago, or else a lighter port check if the port interval has passed. A counter
 * guard skips a tick while the previous one is still running, and Dispose unregisters the wait.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace CleanCash.Classes
{
  public class StatusCheckWorker : IDisposable
  {
    private static readonly log4net.ILog Log =
      log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public StatusCheckWorker(IUnitManager unitManager, TimeSpan statusCheckInterval, TimeSpan portCheckInterval)
    {
      _unitManager = unitManager;
      _event = new AutoResetEvent(false);
      // Ticking at the shorter interval lets both checks be honoured: with 60 s for status and 10
      // s for ports, the tick fires every 10 s.
      TimeSpan interval = statusCheckInterval < portCheckInterval ? statusCheckInterval : portCheckInterval;

      _statusCheckInterval = statusCheckInterval;
      _portCheckInterval = portCheckInterval;

      // executeOnlyOnce is false, so the callback repeats after every timeout until the wait is
      // unregistered.
      _waitHandle = ThreadPool.RegisterWaitForSingleObject(_event, CheckStatus, this, interval, false);

      Log.Debug("StatusCheckWorker started");
    }

    private readonly IUnitManager _unitManager;
    private readonly AutoResetEvent _event;
    private RegisteredWaitHandle _waitHandle;
    private int _checkStatusGuard;
    private readonly TimeSpan _portCheckInterval;
    private readonly TimeSpan _statusCheckInterval;

    private void CheckStatus(object state, bool timedout)
    {
      if (_disposed)
        return;

      // Any result above 1 means another tick is still running; the increment is undone and this
      // tick returns.
      if (Interlocked.Increment(ref _checkStatusGuard) > 1)
      {
        Interlocked.Decrement(ref _checkStatusGuard);
        return;
      }
      try
      {
        try
        {
          List<IUnit> units;
          lock (_unitManager)
          {
            // The list is copied under the manager's lock so that the loop works on a snapshot
            // while units may be added or removed.
            units = new List<IUnit>(_unitManager.Units());
          }

          DateTime now = DateTime.Now;
          foreach (IUnit unit in units)
          {
            // get current status
            UnitMainStatus prevMainStatus = unit.LastMainStatus;
            try
            {
              lock (unit)
              {
                // When are we due for a new check? We dont want to be too chatty
                TimeSpan elapsed = now - unit.LastAccess;
                if (elapsed >= _statusCheckInterval)
                {
                  unit.CheckStatus();
                }
                else if (elapsed >= _portCheckInterval)
                {
                  unit.CheckPortStatus();
                }
              }
            }
            catch (ObjectDisposedException)
            {
              // The status is read before the check, so only the first failure of a unit not yet
              // in CommunicationsError is logged as an error; repeated failures drop to debug.
              if (prevMainStatus != UnitMainStatus.CommunicationsError)
                Log.ErrorFormat("Status check error: Unit was disconnected.");
              else
                Log.Debug("Status check error: Unit was disconnected.");
            }
            catch (CleanCashException clex)
            {
              if (prevMainStatus != UnitMainStatus.CommunicationsError)
                Log.Error("Status check error: " + clex.Message);
              else
                Log.Debug("Status check error: " + clex.Message);
            }
            catch (Exception ex)
            {
              Log.Error("Check status worker thread threw an exception", ex);
            }
          }
        }
        catch (Exception ex)
        {
          Log.Error("Check status worker thread threw an unhandled exception!", ex);
        }
      }
      finally
      {
        // The decrement runs on every path that got past the guard, keeping the counter balanced.
        Interlocked.Decrement(ref _checkStatusGuard);
      }
    }

    ~StatusCheckWorker()
    {
      Dispose(false);
    }

    private bool _disposed = false;

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (_disposed)
        return;

      // Only an explicit Dispose unregisters the wait and closes the event; the finalizer path
      // only marks the instance disposed, and ticks already queued return early on _disposed.
      if (disposing && null != _waitHandle)
      {
        _waitHandle.Unregister(_event);
        _waitHandle = null;
        _event.Close();
      }
      _disposed = true;
    }
  }
}
