using System;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using CleanCash.Classes.Messages;
using CleanCash.Api.Interfaces;
using log4net;

namespace CleanCash.Classes
{
	public class StatisticsManager : IStatisticsManager, IDisposable
	{
		/// <summary>
		/// Once the queue holds this many entries, the next add first drops the oldest
		/// QueueSizeHysteresis entries.
		/// </summary>
		private const int MaxQueueSize = 1000;
		/// <summary>
		/// Entries dropped in one go when the queue is full, so a full queue is not trimmed again
		/// on every add. Example: 1000 entries become 900, then the new one makes 901.
		/// </summary>
		private const int QueueSizeHysteresis = 100;

		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod( ).DeclaringType);

		private RegisteredWaitHandle _waithandle;
		private readonly AutoResetEvent _waitEvent;
		private List<StatisticsEntry> _queue = new List<StatisticsEntry>( );
		private bool _disposed;

		public StatisticsManager()
		{
			_waitEvent = new AutoResetEvent( false );
			// PersistQueue runs every 20 seconds, or sooner when _waitEvent is set. The final
			// false keeps the registration repeating instead of running once.
			_waithandle = ThreadPool.RegisterWaitForSingleObject( _waitEvent, PersistQueue, null, TimeSpan.FromSeconds( 20 ), false );
		}

		/// <summary>
		/// Register a receipt for statistical purpose.
		/// </summary>
		/// <remarks> The data will be recorded in a queue that is cleared periodically.
		/// If the queue reaches 1000 items, the oldest 100 items are dropped. This is a fallback
		/// for a situation in which the periodic thread hangs. </remarks>
		/// <seealso cref="MaxQueueSize"/>
		public void RegisterReceipt(string posid, string orgno, string unitid, ReceiptType receiptType, CommunicationResult result)
		{
			// Statistics must never break receipt handling, so any failure here is logged and
			// swallowed.
			try
			{
				var entry = new StatisticsEntry
				            	{
				            		TimeStamp = DateTime.Now,
									PosId = posid,
									OrgNo = orgno,
									UnitId = unitid,
									ReceiptType = receiptType,
									Result = result
				            	};

				// The lock is held on this instance and is shared with PersistQueue, which runs on
				// a thread-pool thread.
				lock (this)
				{
					if (_queue.Count >= MaxQueueSize)
					{
						_log.Warn("Statistics queue full");
						// This keeps entries 100 to 999, the newest 900, as a new list that
						// replaces the old one.
						_queue = _queue.GetRange(QueueSizeHysteresis, MaxQueueSize - QueueSizeHysteresis);
					}
					_queue.Add(entry);
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error queueing statistics", ex);
			}
		}

		private void PersistQueue(object state, bool timeout)
		{
			try
			{
				// Takes the same lock as RegisterReceipt, so clearing never overlaps an add.
				lock (this)
				{
                    _queue.Clear();
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error persisting statistics queue", ex);
			}
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~StatisticsManager()
		{
			Dispose( false );
		}

		/// <summary>
		/// Implement IDisposable.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With disposing true, a second call throws. The finalizer path (false) never throws, and
		/// it skips the final PersistQueue.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (disposing && _disposed)
				throw new ObjectDisposedException("StatisticsManager");

			_disposed = true;

			if (_waithandle != null) {
				// Passing _waitEvent to Unregister makes it get signalled once any running
				// callback has finished.
				_waithandle.Unregister( _waitEvent );
				_waithandle = null;
			}

			if( disposing ) {
				PersistQueue( null, false );
			}
		}

		public class StatisticsEntry
		{
			public DateTime TimeStamp;
			public string PosId;
			public string OrgNo;
			public string UnitId;
			public ReceiptType ReceiptType;
			public CommunicationResult Result;
		}
	}
}
