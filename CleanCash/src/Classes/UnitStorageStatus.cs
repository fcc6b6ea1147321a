namespace CleanCash.Classes
{
	/// <summary>
	/// Enumerated values for unit storage status
	/// </summary>
	public enum UnitStorageStatus
	{
		/// <summary>
		/// -1 marks a status that has not been read yet.
		/// </summary>
		Unknown = -1,
		Ok = 0,
		High = 1,
		Full = 2
	}
}
