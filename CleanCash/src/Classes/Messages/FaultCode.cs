namespace CleanCash.Classes.Messages
{
	/// <summary>
	/// Enumerated values for different fault codes (that match the protocol)
	/// </summary>
	public enum FaultCode
	{
		/// <summary>
		/// These numbers are part of the protocol, so renumbering breaks clients.
		/// </summary>
		UnknownRequest = 2,
		InvalidData = 3,
		UnitNotOperational = 6, 
		RouteNotFound = 7,
		UnitInternalError = 8,
		LicensesExceeded = 9,
		ServerInternalError = 98,
		NoConnectionWithUnit = 99
	}
}
