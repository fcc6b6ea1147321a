using System;

namespace CleanCash.Api.Exceptions
{
/// <summary>
/// Errors values reach callers as LastExtendedError, so renumbering changes the public results.
/// </summary>
public class CcspUnitException: ApplicationException
{
	public enum Errors
	{
		Unknown = 0,		// Catch-all error for indicating an error we we don't handle more specifically
		IllegalOperation = 1,	// CCembedded: "Illegal operation" ( RC_E_ILLEGAL )
		Failure = 2,		// CCembedded: "Failure" (RC_E_FAILURE)
		/// <summary>
		/// LicenseExceeded and NotACleanCashUnit map to their own result codes. The other values
		/// only appear as extended errors.
		/// </summary>
		LicenseExceeded = 7,
		NotACleanCashUnit = 8,	// CCEmbedded: "Device found is not a CleanCash device" in CComDeviceFinder::ValidateDevice, RC_E_NOT_CLEANCASH
		NotSupported = 9,	// CCEmbedded: "Not supported", RC_E_NOT_SUPPORTED
		/// <summary>
		/// The 992 to 998 range is reported as-is in LastExtendedError under RC_E_FAILURE.
		/// </summary>
		InvalidDataReceived = 992,
		InvalidSequenceNumber = 993,
		UnitStorageFull = 994,	// (missing CCEmbedded)
		UnitInternalError = 995,	// (missing CCEmbedded)
		UnitNotOperational = 996,	// CCEmbedded: "Unit not operational (operational state is false)" in CCashSystem::SendReceipt, RC_E_NOT_OPERATIONAL
		SyncFailed = 997,	// No offical error code ?
		UnexpectedResponse = 998,	// No offical error code ?
	}

	public Errors Error { get; private set; }

	/// <summary>
	/// Without a message this falls back to ApplicationException's default text.
	/// </summary>
	public CcspUnitException(Errors error)
	{
		Error = error;
	}

	public CcspUnitException(Errors error, string message) : base(message)
	{
		Error = error;
	}

	public CcspUnitException(Errors error, string message, Exception innerException) : base(message, innerException)
	{
		Error = error;
	}
}
}
