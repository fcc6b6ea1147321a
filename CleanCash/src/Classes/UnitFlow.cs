namespace CleanCash.Classes
{
	/// <summary>
	/// Enumerated values for different flow parameters
	/// </summary>
	public enum UnitFlow
	{ 
		/// <summary>
		/// No flow control is used.
		/// </summary>
		None,
		/// <summary>
		/// RTS/CTS (Hardware)	
		/// </summary>
		RtsCts,
		/// <summary>
		///  DTR/DSR (Hardware)
		/// </summary>
		DtrDsr
	}
}
