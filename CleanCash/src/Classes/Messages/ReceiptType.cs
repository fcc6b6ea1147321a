namespace CleanCash.Classes.Messages
{
	/// <summary>
	/// Enumerated values for kind of receipts
	/// </summary>
	public enum ReceiptType { Normal, Kopia, Ovning, Profo }
}
