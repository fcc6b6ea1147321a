using System.Collections.Generic;

namespace CleanCash.Classes
{
	/// <summary>
	/// Represents a collection of units.
	/// </summary>
	public interface IDirectory
	{
		IList<IUnit> Units { get; }

		void AddUnit( IUnit unit );
		void RemoveUnit( IUnit unit );
		/// <summary>
		/// Returns the units attached to the given port name.
		/// </summary>
		IEnumerable<IUnit> GetUnitsForPort( string port );

		/// <seealso cref="UnitManager.GetUnitById"/>
		IUnit GetUnit( string id );
	}
}
