/*
 * Internal contract for talking to a CleanCash unit. Every method returns a CommunicationResult,
 * and the Last* properties expose further state alongside it.
 */
namespace CleanCash.Api.Interfaces {
	internal interface ICommunication_1_1 {
		#region		Public properties
		string				ApiDescription		{ get; }
		string				ApiVersion			{ get; }
		/// <summary>
		/// CashierId is the only property with a setter; all the others are read-only.
		/// </summary>
		string				CashierId			{ get; set; }
		string				ConnectionString	{ get; }
		string				LastControlCode		{ get; }
		CommunicationResult	LastError			{ get; }
		CommunicationStatus	LastUnitStatus		{ get; }
		string				LastUnitStatusCodeList	{ get; }
		/// <summary>
		/// Typed as int rather than CommunicationExtendedError, though that enum's values are ints.
		/// </summary>
		int					LastExtendedError	{ get; }
		CommunicationStorage LastStorageStatus	{ get; }
		int					LicensesInstalled	{ get; }
		string				OrganisationNumber	{ get; }
		string				PosId				{ get; }
		string				UnitId				{ get; }
		CommunicationUnitType UnitType			{ get; }
		string				UnitVersion			{ get; }
		#endregion
		
		#region		Public methods
		CommunicationResult CheckPortStatus ();
		CommunicationResult CheckStatus ();
        CommunicationResult CheckStatusEx(string organisationNo, string posId);
		CommunicationResult Close ();
		CommunicationResult Open (string connectionString);
		CommunicationResult RegisterPos (string organisationNumber, string posId);
		CommunicationResult SendReceipt (string datetime, string receiptId, CommunicationReceipt receiptType, string receiptTotal, string negativeTotal, string vat1, string vat2, string vat3, string vat4);
        /// <summary>
        /// Same arguments as SendReceipt, with the organisation number and POS id added in front;
        /// CheckStatusEx extends CheckStatus the same way.
        /// </summary>
        CommunicationResult SendReceiptEx(string organisationNo, string posId, string datetime, string receiptId, CommunicationReceipt receiptType, string receiptTotal, string negativeTotal, string vat1, string vat2, string vat3, string vat4);
        CommunicationResult StartReceipt ();
		#endregion
	
	}
}
