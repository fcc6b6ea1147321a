namespace CleanCash.Classes
{
	/// <summary>
	/// Enumerated values of authentication methods
	/// </summary>
	public enum AuthenticationMethod { None, Basic, Digest }
}
