using System;
using System.Collections.Generic;

namespace CleanCash.Classes
{
	/// <summary>
	/// Implement methods to handle a directory of kk-units.
	/// </summary>
	public interface IUnitManager : IDisposable
	{
		/// <summary>
		/// A method lookup of a unit by its id.
		/// </summary>
		IUnit GetUnitById(string unitId);
		IEnumerable<IUnit> Units();

		string CommApiDescription { get; }
		string CommApiVersion { get; }
	}
}
