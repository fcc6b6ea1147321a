/*
 * Integer-backed codes for results, unit status, storage, receipt type, unit type and extended
 * errors; the ICommunication_1_1 members take or return most of them.
 */
namespace CleanCash.Api.Interfaces {
	/// <summary>
	/// Values are grouped by hundreds: ENone is 0, the general errors run 100 to 104, the EMsgCom
	/// entries 300 to 305, and the IO and access errors 800 to 801.
	/// </summary>
	public enum CommunicationExtendedError : int {
		ENone = 0,
		ENullResult = 100,
		ECannotCall = 101,
		ECloseFail = 102,
		ESupervisorLock = 103,
		ESendDataFail = 104,
		EMsgComInvalidLrc = 300,
		EMsgComInvalidLen = 301,
		EMsgComFewParameters = 302,
		EMsgComNotExpected = 303,
		EMsgComNotComplete = 304,			
		EMsgComFailure = 305,
		EIoException = 800,
		EAccessException = 801
	};
	/// <summary>
	/// Each member adds one to the previous, so the values run 0 to 3.
	/// </summary>
	public enum CommunicationReceipt : int {
		RECEIPT_NORMAL = 0,
		RECEIPT_COPY = (RECEIPT_NORMAL + 1),
		RECEIPT_TRAINING = (RECEIPT_COPY + 1),
		RECEIPT_PRO_FORMA = (RECEIPT_TRAINING + 1)
	};
	public enum CommunicationResult : int {
		RC_SUCCESS = 0,
		RC_E_ILLEGAL = (RC_SUCCESS + 1),
		RC_E_FAILURE = (RC_E_ILLEGAL + 1),
		RC_E_PORT_BUSY = (RC_E_FAILURE + 1),
		RC_E_INVALID_PORT = (RC_E_PORT_BUSY + 1),
		RC_E_NULL_PARAMETER = (RC_E_INVALID_PORT + 1),
		RC_E_INVALID_PARAMETER = (RC_E_NULL_PARAMETER + 1),
		RC_E_LICENSE_EXCEEDED = (RC_E_INVALID_PARAMETER + 1),
		RC_E_NOT_CLEANCASH = (RC_E_LICENSE_EXCEEDED + 1),
		RC_E_NOT_SUPPORTED = (RC_E_NOT_CLEANCASH + 1)
	};
	public enum CommunicationStatus : int {
		STATUS_OK = (0),
		STATUS_WARNING = (STATUS_OK + 1),
		STATUS_PROTOCOL_ERROR = (STATUS_WARNING + 1),
		STATUS_ERROR = (STATUS_PROTOCOL_ERROR + 1),
		STATUS_FATAL_ERROR = (STATUS_ERROR + 1),
		STATUS_BUSY = (STATUS_FATAL_ERROR + 1),
		STATUS_UNKNOWN = (STATUS_BUSY + 1),
		/// <summary>
		/// Breaks the chained sequence, which ends at STATUS_UNKNOWN = 6, with a fixed 99.
		/// </summary>
		STATUS_COMMUNICATION_ERROR = 99
	};
	public enum CommunicationStorage : int {
		STORAGE_STATUS_UNKNOWN = (-1),
		STORAGE_STATUS_OK = (0),
		STORAGE_STATUS_HIGH = (STORAGE_STATUS_OK + 1),
		STORAGE_STATUS_FULL = (STORAGE_STATUS_HIGH + 1)
	};
	public enum CommunicationUnitType  : int {
		UNIT_TYPE_UNKNOWN = (-1),
		UNIT_TYPE_A = (0),
		/// <summary>
		/// Adds 2, not 1, so value 1 is unused: MU is 2, C1 is 3 and C1_F is 4.
		/// </summary>
		UNIT_TYPE_MU = (UNIT_TYPE_A + 2),
		UNIT_TYPE_C1 = (UNIT_TYPE_MU + 1),
		UNIT_TYPE_C1_F = (UNIT_TYPE_C1 + 1)
	};
}
