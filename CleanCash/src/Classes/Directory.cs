/*
 * Keeps the system's CleanCash units in a list guarded by a lock on the object itself, so lookups,
 * additions and removals from different threads do not overlap. Removing a unit, or disposing the
 * directory, also disposes units that implement IDisposable. After Dispose, the add, get and
 * remove methods all throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;

namespace CleanCash.Classes {
	/// <summary>
	/// List of CleanCash units in the system
	/// </summary>
	public class Directory:IDisposable, IDirectory {
		private readonly List<IUnit> _units = new List<IUnit>();
        private bool _disposed;

		/// <summary>
		/// List of CleanCash units
		/// Do not modify the list directly, use AddUnit or RemoveUnit instead
		/// </summary>
		public IList<IUnit> Units { 
            get { return _units; }
        }

        /// <summary>
        /// Adds new unit to collection
        /// </summary>
        /// <param name="unit"></param>
        public void AddUnit(IUnit unit) {

            if (_disposed)
                throw new ObjectDisposedException(ToString());

            if (unit == null)
                throw new ArgumentNullException("unit");

            lock (this) 
                _units.Add(unit);
        }

        public IUnit GetUnit(string id) {
            if (_disposed)
                throw new ObjectDisposedException(ToString());

            lock (this) {
                // Returns the first unit with that id, or null when none matches.
                return _units.Find(u => u.Id == id);
            }
        }

        public IEnumerable<IUnit> GetUnitsForPort(string port)
        {
            if (_disposed)
                throw new ObjectDisposedException(ToString());

            lock (this)
            {
                // FindAll copies the matches into a new list inside the lock, so the caller can
                // enumerate it while units are added or removed.
                return _units.FindAll(u => u.Portname == port);
            }
        }

        public void RemoveUnit(IUnit unit) {
            if (_disposed) 
                throw new ObjectDisposedException(ToString());

            lock (this) {
                _units.Remove(unit);

                // The unit is disposed even if it was not in the list; a null unit is ignored by
                // both steps.
                var ud = unit as IDisposable;
                if (ud != null)
                    ud.Dispose();
            }
        }
		
		~Directory() {
			Dispose(false);
		}

        private void Dispose(bool disposing) {
            if (_disposed)
                return;

            // Only an explicit Dispose touches the units. When called from the finalizer they may
            // already be finalized, so only the flag is set.
            if (disposing) {
                lock (this) {
                    foreach (var unit in _units) {
                        var ud = unit as IDisposable;
                        if (ud != null)
                            ud.Dispose();
                    }
                    _units.Clear();
                }
            }
            _disposed = true;
        }

        public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
