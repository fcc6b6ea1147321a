/*
 * Extended communication error codes with explicit numeric values, grouped in ranges starting at
 * 100, 300 and 800, plus ENone as 0.
 */
namespace CleanCash.Classes
{
	public enum CommunicationExtendedError
	{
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
	}
}
