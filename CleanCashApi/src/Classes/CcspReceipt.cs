/*
 * Carries one receipt's values as plain strings from CcspUnit.SendReceipt to the CcspComposer
 * calls that build receipt messages; nothing here parses or checks them.
 */
using System;

namespace CleanCash.Api.Classes
{
	public class CcspReceipt
	{
		public string DateTime { get; set; }
		public string ReceiptId { get; set; }
		public string PosId { get; set; }
		public string OrganisationNumber { get; set; }
		public string ReceiptTotal { get; set; }
		public string NegativeTotal { get; set; }
		public string ReceiptType { get; set; }
		public string Vat1 { get; set; }
		public string Vat2 { get; set; }
		public string Vat3 { get; set; }
		public string Vat4 { get; set; }
		public CcspReceipt()
		{
		}
	}
}
