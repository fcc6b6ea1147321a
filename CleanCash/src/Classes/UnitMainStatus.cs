namespace CleanCash.Classes
{
	/// <summary>
	/// Enumerated values for main status
	/// </summary>
	public enum UnitMainStatus
	{
		/// <summary>
		/// Values are not declared in numeric order. The numbers matter, not the order of
		/// declaration.
		/// </summary>
		ProtocolError = 2,
		Ok = 0,
		Warning = 1,
		Error = 3,
		FatalError = 4,
		Busy = 5,
		/// <summary>
		/// 99 marks a communication error and is outside the 0 to 5 range of the other statuses.
		/// </summary>
		CommunicationsError = 99
	}
}
