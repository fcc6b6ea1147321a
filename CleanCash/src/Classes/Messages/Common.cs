namespace CleanCash.Classes.Messages
{
	/// <summary>
	/// Values shared by the XCCSP request and response messages.
	/// </summary>
	public static class Common
	{
		/// <summary>
		/// The XML namespace of every XCCSP envelope and message.
		/// </summary>
		public const string Xmlns = "http://www.bralanex.se/xccsp";
	}
}
