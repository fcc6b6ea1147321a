/*
 * Implements the CleanCash communication interface as a state machine over a CcspUnit. Open moves
 * Closed to Opened, RegisterPos moves to PosRegistered, StartReceipt to InReceipt, and Close
 * returns to Closed from any state. Operations report a CommunicationResult that is also stored in
 * LastError and LastExtendedError, while most property getters throw CommunicationException when
 * closed. Unit status is cached in properties copied from the unit after each status check or
 * receipt. Once disposed, every member throws ObjectDisposedException.
 */
using System;
using System.Reflection;
using CleanCash.Api.Classes;
using CleanCash.Api.Exceptions;
using CleanCash.Api.Interfaces;

namespace CleanCash.Api
{
public class Communication: ICommunication_1_1
{
	private const string ObjectName = "Communication";
	
	/// <summary>
	/// Closed accepts only Open among the operations; Opened allows RegisterPos and SendReceiptEx;
	/// PosRegistered also allows StartReceipt; InReceipt allows SendReceipt and is left only
	/// through Close.
	/// </summary>
	private enum ApiState
	{
		Closed,
		Opened,
		PosRegistered,
		InReceipt
	}
	
	private string _cashierId;
	private string _connectionString;
	private string _lastControlCode;
	private CommunicationResult _lastError;
	private int _lastExtendedError;
	private CommunicationStorage _lastStorageStatus;
	private int _licensesInstalled;
	private string _organisationNumber;
	private string _posId;
	private ApiState _state;
	private string _unitId;
	private CommunicationUnitType _unitType;
	private string _unitVersion;
	
	private bool _disposed;
	private CommunicationStatus _lastUnitStatus;
	private string _lastUnitStatusCodeList;
	/// <summary>
	/// Replaced with a new instance on each InitializeProperties call, which happens at
	/// construction and at every Open.
	/// </summary>
	private CcspUnit _unit;
	
	/// <summary>
	/// Resets every cached value for a new session. _cashierId is set directly because the
	/// CashierId setter throws while the state is Closed, whereas the other setters are private and
	/// unchecked.
	/// </summary>
	private void InitializeProperties()
	{
		_cashierId = "";
		ConnectionString = "";
		LastControlCode = "";
		LastError = CommunicationResult.RC_SUCCESS;
		LastExtendedError = 0;
		LastStorageStatus = CommunicationStorage.STORAGE_STATUS_UNKNOWN;
		LastUnitStatus = CommunicationStatus.STATUS_UNKNOWN;
		LastUnitStatusCodeList = "";
		LicensesInstalled = 0;
		OrganisationNumber = "";
		PosId = "";
		_state = ApiState.Closed;
		_unit = new CcspUnit();
		UnitId = "";
		UnitType = CommunicationUnitType.UNIT_TYPE_UNKNOWN;
		UnitVersion = "";
	}
	
	// Interface properties
	public string ApiDescription
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			return "CleanCash API for .Net";
		}
	}
	
	public string ApiVersion
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			// Reports the version of the assembly holding this code, not of the unit.
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}
	}
	
	public string CashierId
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _cashierId;
		}
		set {
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			// Null is rejected but an empty string is accepted; at most 16 characters.
			if(value == null)
				throw new CommunicationException(CommunicationResult.RC_E_INVALID_PARAMETER);
			if(value.Length > 16)
				throw new CommunicationException(CommunicationResult.RC_E_INVALID_PARAMETER);
			_cashierId = value; 
		}
	}
	
	public string ConnectionString
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _connectionString;
		}
		private set { _connectionString = value; }
	}
	
	public string LastControlCode
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _lastControlCode;
		}
		private set { _lastControlCode = value; }
	}
	
	public CommunicationResult LastError
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			return _lastError;
		}
		private set { _lastError = value; }
	}
	
	public int LastExtendedError
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			return _lastExtendedError;
		}
		private set { _lastExtendedError = value; }
	}
	
	public CommunicationStorage LastStorageStatus
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _lastStorageStatus;
		}
		private set { _lastStorageStatus = value; }
	}
	
	public CommunicationStatus LastUnitStatus
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _lastUnitStatus;
		}
		private set { _lastUnitStatus = value; }
	}
	
	public string LastUnitStatusCodeList
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _lastUnitStatusCodeList;
		}
		private set { _lastUnitStatusCodeList = value; }
	}
	
	public int LicensesInstalled
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _licensesInstalled;
		}
		private set { _licensesInstalled = value; }
	}
	
	public string OrganisationNumber
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _organisationNumber;
		}
		private set { _organisationNumber = value; }
	}
	
	public string PosId
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			return _posId;
		}
		private set { _posId = value; }
	}
	
	public string UnitId
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			// An empty cached identity triggers a status query, which does unit I/O and overwrites
			// LastError; if that query fails, the empty string is returned.
			if(_unitId == "")
				CheckStatus();
			return _unitId;
		}
		private set { _unitId = value; }
	}
	
	public CommunicationUnitType UnitType
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			// Same lazy lookup; UNIT_TYPE_UNKNOWN is both the initial value and what remains when
			// the query fails.
			if(_unitType == CommunicationUnitType.UNIT_TYPE_UNKNOWN)
				CheckStatus();
			return _unitType;
		}
		private set { _unitType = value; }
	}
	
	public string UnitVersion
	{
		get
		{
			if(_disposed)
				throw new ObjectDisposedException(ObjectName);
			if(_state == ApiState.Closed)
				throw new CommunicationException(CommunicationResult.RC_E_ILLEGAL);
			if(_unitVersion == "")
				CheckStatus();
			return _unitVersion;
		}
		private set { _unitVersion = value; }
	}
	
	public Communication()
	{
		InitializeProperties();
	}
	
	~Communication()
	{
		Dispose(false);
	}
	
	/// <summary>
	/// A second call returns at once; only the disposing path touches _unit, while the finalizer
	/// path just marks the object disposed.
	/// </summary>
	protected void Dispose(bool disposing)
	{
		if(_disposed)
			return;
		if(disposing && _unit != null)
			_unit.Dispose();
		_disposed = true;
	}

	// Stes LastError and LastExtendedError, returns value of LastError
	private CommunicationResult SetResult(CommunicationResult rc)
	{
		return SetResult(rc, 0);
	}
	
	/// <summary>
	/// Assigns both values and returns rc, so callers can write return SetResult(...) in one step.
	/// </summary>
	private CommunicationResult SetResult(CommunicationResult rc, int extendedError)
	{
		LastExtendedError = extendedError;
		return LastError = rc;
	}
	
	// Sets LastError and LastExtendedError on invalid parameter, returns value of LastError
	private CommunicationResult SetInvalidParameter(int paramNo)
	{
		// paramNo is the 1-based position of the offending argument, for example 2 for posId in
		// CheckStatusEx.
		return SetResult(CommunicationResult.RC_E_INVALID_PARAMETER, paramNo);
	}
	
	// Updates revelant status proprties with info from unit
	private void UpdateStatusProperties()
	{
		// The unit's raw values are cast straight to this API's enums, so their numeric values
		// must line up.
		LastUnitStatus = (CommunicationStatus)_unit.LastUnitStatus;
		LastStorageStatus = (CommunicationStorage)_unit.LastStorageStatus;
		LastUnitStatusCodeList = _unit.LastUnitStatusCodeList;
		UnitVersion = _unit.LastUnitVersion;
		UnitType = (CommunicationUnitType)_unit.LastType;
		UnitId = _unit.LastIdentity;
		LicensesInstalled = _unit.LicensesInstalled;
	}
	
	public CommunicationResult CheckPortStatus()
	{
		if(_disposed)
			throw new ObjectDisposedException(GetType().FullName);
		// Unlike the other operations, a closed port gives RC_E_FAILURE with extended error 1
		// rather than RC_E_ILLEGAL; any exception from the unit is reported as a communication
		// failure.
		if(_state == ApiState.Closed)
			return SetResult(CommunicationResult.RC_E_FAILURE, 1);
		try
		{
			_unit.CheckPortStatus();
		}
		catch(Exception)
		{
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)CommunicationExtendedError.EMsgComFailure);
		}
		return SetResult(CommunicationResult.RC_SUCCESS);
	}
	
	public CommunicationResult CheckStatus()
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		if(_state == ApiState.Closed)
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		try
		{
			// Cleared first, so after a failed check these read as unknown and empty instead of
			// holding the previous result; identity, type and version keep their earlier values.
			LastStorageStatus = CommunicationStorage.STORAGE_STATUS_UNKNOWN;
			LastUnitStatus = CommunicationStatus.STATUS_UNKNOWN;
			LastUnitStatusCodeList = "";
			_unit.CheckStatus();
			UpdateStatusProperties();
		}
		catch(CcspUnitException ex)
		{
			// The unit's error number becomes the extended error, for example 994 for
			// UnitStorageFull; exception types not caught here reach the caller.
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)ex.Error);
		}
		catch(TimeoutException)
		{
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)CommunicationExtendedError.EMsgComFailure);
		}
		catch(UnauthorizedAccessException)
		{
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)CommunicationExtendedError.EAccessException);
		}
		catch(System.IO.IOException )
		{
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)CommunicationExtendedError.EIoException);
		}
		return SetResult(CommunicationResult.RC_SUCCESS);
	}
	
	public CommunicationResult CheckStatusEx(string organisationNo, string posId)
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		// Both arguments must be non-empty, and the position of the failing one goes into
		// LastExtendedError; after that the check runs just as CheckStatus does.
		if(string.IsNullOrEmpty(organisationNo))
			return SetInvalidParameter(1);
		if(string.IsNullOrEmpty(posId))
			return SetInvalidParameter(2);
		return CheckStatus();
	}
	
	public CommunicationResult Close()
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		if(_state == ApiState.Closed)
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		// If the unit's Close throws, the state stays as it was.
		_unit.Close();
		_state = ApiState.Closed;
		return SetResult(CommunicationResult.RC_SUCCESS);
	}
	
	public CommunicationResult Open(string connectionString)
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		if(_state != ApiState.Closed)
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		if(connectionString == null)
			return SetInvalidParameter(1);
		// Initializes all properties
		InitializeProperties();
		// Properties were reset just before this, so a failed open leaves a cleared object, still
		// Closed, that can be opened again.
		try
		{
			_unit.Open(connectionString);
		}
		catch(ArgumentException)
		{
			// Any ArgumentException, including ArgumentNullException and
			// ArgumentOutOfRangeException, counts as a bad connection string.
			return SetInvalidParameter(1);
		}
		catch(InvalidOperationException)
		{
			// This should never happen as we already check for this case above
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		}
		catch(UnauthorizedAccessException)
		{
			return SetResult(CommunicationResult.RC_E_PORT_BUSY);
		}
		catch(System.IO.IOException)
		{
			return SetResult(CommunicationResult.RC_E_INVALID_PORT);
		}
		_state = ApiState.Opened;
		return SetResult(CommunicationResult.RC_SUCCESS);
	}
	
	public CommunicationResult RegisterPos(string organisationNumber, string posId)
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		// Also callable while PosRegistered, to replace the stored values, but not during a
		// receipt.
		if(_state != ApiState.Opened && _state != ApiState.PosRegistered)
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		// The organisation number must be exactly 10 characters; posId may be empty but not null.
		if(organisationNumber == null || organisationNumber.Length != 10)
			return SetResult(CommunicationResult.RC_E_INVALID_PARAMETER, 1);
		if(posId == null)
			return SetResult(CommunicationResult.RC_E_INVALID_PARAMETER, 2);
		OrganisationNumber = organisationNumber;
		PosId = posId;
		_state = ApiState.PosRegistered;
		return SetResult(CommunicationResult.RC_SUCCESS);
	}
	
	// Sets LastExtedError to indicate error within receipt parameter
	// Note: The value to be set differs depending on whether the parameters are part of a receipt or not
	protected void  HandleReceiptParameterException(int unitVersion, ArgumentException ex)
	{
		int error;
		// The exception message must be exactly one of these parameter names. Any other message
		// throws ArgumentOutOfRangeException, which, raised inside SendReceiptHelper's catch
		// block, propagates to the caller.
		switch(ex.Message)
		{
			case "DateTime":
				error = 1;
				break;
			case "ReceiptId":
				error = 2;
				break;
			case "ReceiptType":
				error = 3;
				break;
			case "ReceiptTotal":
				error = 4;
				break;
			case "NegativeTotal":
				error = 5;
				break;
			case "Vat1":
				error = 6;
				break;
			case "Vat2":
				error = 7;
				break;
			case "Vat3":
				error = 8;
				break;
			case "Vat4":
				error = 9;
				break;
			case "OrganisationNumber":
				error = 10;
				break;
			case "PosId":
				error = 11;
				break;
			default:
					throw new ArgumentOutOfRangeException("ex");
		}

		// Error-code depends on receipt parameter count
		if(unitVersion == 2)
		{
			// Version 2 (SendReceiptEx) puts organisation number and POS id first, so indices
			// rotate by two within 1..11: DateTime 1 becomes 3, Vat4 9 becomes 11,
			// OrganisationNumber 10 becomes 12 then 1, and PosId 11 becomes 2.
			error += 2;
			if(error > 11)
				error -= 11;
		}
		LastExtendedError = error;
	}
	
	// Sets LastError and LastExtendedError to reflect the error of a CCSP unit exception
	// Returns the value of LAstError
	protected CommunicationResult HandleCcspUnitException(CcspUnitException ex)
	{
		// Three unit errors have their own result codes; every other one becomes RC_E_FAILURE with
		// the numeric error as extended code, for example 996 for UnitNotOperational.
		switch(ex.Error)
		{
			case CcspUnitException.Errors.IllegalOperation:
				return SetResult(CommunicationResult.RC_E_ILLEGAL);
			case CcspUnitException.Errors.LicenseExceeded:
				return SetResult(CommunicationResult.RC_E_LICENSE_EXCEEDED);
			case CcspUnitException.Errors.NotACleanCashUnit:
				 return SetResult(CommunicationResult.RC_E_NOT_CLEANCASH);
			default:
				return SetResult(CommunicationResult.RC_E_FAILURE, (int)ex.Error);
		}
	}
	
	// Performs common handling for SendReceipt and SendReceiptEx while resetting
	// all status propreties before the operation
	protected CommunicationResult SendReceiptHelper(int unitVersion, string datetime, string receiptId, CommunicationReceipt receiptType, string receiptTotal, string negativeTotal, string vat1, string vat2, string vat3, string vat4)
	{
		// Cleared before sending, so a failed receipt leaves no control code or status from an
		// earlier one.
		LastControlCode = "";
		LastStorageStatus = CommunicationStorage.STORAGE_STATUS_UNKNOWN;
		LastUnitStatus = CommunicationStatus.STATUS_UNKNOWN;
		try
		{
			string type;
			// The enum is mapped to the receipt type strings the unit receives; an undefined value
			// becomes extended error 3 for SendReceipt or 5 for SendReceiptEx.
			switch(receiptType)
			{
				case CommunicationReceipt.RECEIPT_NORMAL:
					type = "normal";
					break;
				case CommunicationReceipt.RECEIPT_COPY:
					type = "kopia";
					break;
				case CommunicationReceipt.RECEIPT_PRO_FORMA:
					type = "profo";
					break;
				case CommunicationReceipt.RECEIPT_TRAINING:
					type = "ovning";
					break;
				default:
					// Will be handled as an invalid parameter value
					throw new ArgumentException("ReceiptType");
			}
			_unit.SendReceipt(OrganisationNumber, PosId, datetime, receiptId, type, receiptTotal, negativeTotal, vat1, vat2, vat3, vat4);
			// The control code is copied only after the unit has accepted the receipt.
			LastControlCode = _unit.LastControlCode;
			UpdateStatusProperties();
		}
		catch(ArgumentException ex)
		{
			HandleReceiptParameterException(unitVersion, ex);
			// LastExtendedError was already set by the handler; passing it back keeps that value
			// while LastError is set.
			return SetResult(CommunicationResult.RC_E_INVALID_PARAMETER, LastExtendedError);
		}
		catch(CcspUnitException ex)
		{
			return HandleCcspUnitException(ex);
		}
		catch(TimeoutException)
		{
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)CommunicationExtendedError.EMsgComFailure);
		}
		catch(UnauthorizedAccessException)
		{
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)CommunicationExtendedError.EAccessException);
		}
		catch(System.IO.IOException)
		{
			return SetResult(CommunicationResult.RC_E_FAILURE, (int)CommunicationExtendedError.EIoException);
		}
		return SetResult(CommunicationResult.RC_SUCCESS);
	}

	public CommunicationResult SendReceipt(string datetime, string receiptId, CommunicationReceipt receiptType, string receiptTotal, string negativeTotal, string vat1, string vat2, string vat3, string vat4)
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		// The state stays at InReceipt, so several receipts can follow one StartReceipt.
		if(_state != ApiState.InReceipt)
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		return SendReceiptHelper(1, datetime, receiptId, receiptType, receiptTotal, negativeTotal, vat1, vat2, vat3, vat4);
	}
	
	public CommunicationResult SendReceiptEx(string organisationNumber, string posId, string datetime, string receiptId, CommunicationReceipt receiptType, string receiptTotal, string negativeTotal, string vat1, string vat2, string vat3, string vat4)
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		// Works without RegisterPos; the given organisation number and POS id overwrite the stored
		// ones, but the state does not change.
		if(_state != ApiState.Opened && _state != ApiState.PosRegistered)
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		if(organisationNumber == null || organisationNumber.Length != 10)
			return SetResult(CommunicationResult.RC_E_INVALID_PARAMETER, 1);
		if(posId == null)
			return SetResult(CommunicationResult.RC_E_INVALID_PARAMETER, 2);
		OrganisationNumber = organisationNumber;
		PosId = posId;
		return SendReceiptHelper(2, datetime, receiptId, receiptType, receiptTotal, negativeTotal, vat1, vat2, vat3, vat4);
	}
	
	public CommunicationResult StartReceipt()
	{
		if(_disposed)
			throw new ObjectDisposedException(ObjectName);
		if(_state != ApiState.PosRegistered)
			return SetResult(CommunicationResult.RC_E_ILLEGAL);
		_state = ApiState.InReceipt;
		// Pick up unit type and version if we haven't yet
		if(UnitType == CommunicationUnitType.UNIT_TYPE_UNKNOWN)
			CheckStatus();
		// Success is returned even if the status queries above failed, overwriting the LastError
		// they recorded. The UnitType getter already queries once when the type is unknown, so the
		// explicit call runs only if that first query left it unknown.
		return SetResult(CommunicationResult.RC_SUCCESS);
	}
	
	// Interface functions
	public void Dispose()
	{
		// Does not close the unit state; afterwards every member, Close included, throws
		// ObjectDisposedException.
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
}
