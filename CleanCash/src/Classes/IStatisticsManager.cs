/*
 * Contract for recording a receipt's POS, organization, unit, type and communication result.
 */
using CleanCash.Classes.Messages;
using CleanCash.Api.Interfaces;

namespace CleanCash.Classes
{
	public interface IStatisticsManager
	{
		void RegisterReceipt(string posid, string orgno, string unitid, ReceiptType receiptType, CommunicationResult result);
	}
}
