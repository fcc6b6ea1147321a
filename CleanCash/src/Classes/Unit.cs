/*
 * Wraps one cash-register control unit reached over a serial or USB port behind a Communication
 * object, and turns its raw return codes and status values into typed properties and
 * CleanCashException faults. The constructor builds a connection string and opens the port. Every
 * public request takes _lock, refreshes the unit's properties through GetUnitStatus or
 * UpdateUnitProperties, and passes the call's result to HandleReturnCode, which throws on anything
 * but success. A failed status call closes the port, and the next request reopens it. Status
 * changes are logged only when they differ from the last logged values, and subscribers are told
 * through OnChange.
 */
using CleanCash.Classes.Messages;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Globalization;
using log4net;
using System.Reflection;

using CleanCash.Api;
using c = CleanCash.Api.Interfaces;

namespace CleanCash.Classes
{
    /// <summary>
    /// Instances are meant to be used from several threads; the public request methods serialize
    /// all device traffic on _lock, while the OnChange accessors lock on the instance itself.
    /// </summary>
    public class Unit : IUnit, IDisposable
    {
        /// <summary>
        /// How long values read by CheckStatusEx stay fresh for cached requests: 2000 ms, which
        /// UpdateUnitProperties turns into 2000 × 10000 ticks, two seconds.
        /// </summary>
        private const int PropertyCacheTimeMs = 2000;

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Swedish culture gives a comma decimal separator, so FormatDecimal(12.5m) yields "12,50",
        /// which matches the "0,00;0,00" VAT placeholders used in RegisterReceipt.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("sv-se");

        private readonly int _speed;
        private readonly UnitFlow _flow;

        private bool _disposed;
        private Communication _communication;
        private string _id;
        private string _connectionString;
        private DateTime _lastAccess;
        /// <summary>
        /// These last-logged values track what was last written to the log, which can differ from
        /// the current Last* properties, so that UpdateUnitProperties logs only real changes.
        /// </summary>
        private UnitMainStatus _lastLoggedMainStatus;
        private UnitStorageStatus _lastLoggedStorageStatus;

        /// <summary>
        /// Set by UpdateUnitProperties; GetUnitStatus compares it with the current time when
        /// caching is requested.
        /// </summary>
        private DateTime _propertyCacheExpires;
        private string _apiVersion;
        private string _apiDescription;
        /// <summary>
        /// True only while Dispose(true) runs, so that clearing Id during disposal does not log a
        /// disconnect.
        /// </summary>
        private bool _isDisposing;

        public string CommApiVersion
        {
            get { return _apiVersion ?? ""; }
        }
        public string CommApiDescription
        {
            get { return _apiDescription ?? ""; }
        }

        #region Public properties

        public string Id
        {
            get
            {
                if (_disposed) throw new ObjectDisposedException(GetType().FullName);
                return _id;
            }
            // Setting the same value returns early, so the last-logged state is reset only when
            // the unit's identity really changes. A new Id resets the last-logged state, so the
            // next UpdateUnitProperties logs the full state of the new unit as changed. An empty
            // value after a non-empty one means the unit stopped reporting an Id.
            protected set
            {
                if (_disposed) throw new ObjectDisposedException(GetType().FullName);
                if (value == null) throw new ArgumentNullException();
                if (value == Id)
                    return;
                // Reads the old Id through the getter before _id is replaced; no message is logged
                // for the first Id a unit reports.
                if (!_isDisposing && !string.IsNullOrEmpty(Id))
                {
                    if (string.IsNullOrEmpty(value))
                        Log.ErrorFormat("Unit {1} on port {0} has been disconnected.",
                                        Portname, Id);
                    else
                        Log.InfoFormat("Unit on port {0} has switched from Id {1} to {2}", Portname, Id, value);
                }

                _id = value;
                _lastLoggedMainStatus = UnitMainStatus.Ok;
                _lastLoggedStorageStatus = UnitStorageStatus.Ok;
                _lastLoggedErrorList = "";
                _lastLoggedUnitType = UnitType.TypeUnknown;
            }
        }

        public DateTime LastAccess
        {
            get
            {
                if (_disposed) throw new ObjectDisposedException(GetType().FullName);
                return _lastAccess;
            }
            protected set
            {
                if (_disposed) throw new ObjectDisposedException(GetType().FullName);
                _lastAccess = value;
            }
        }
        /// <summary>
        /// Set once by the constructor; used in log and exception messages and, through
        /// OpenCommunication, in the connection string.
        /// </summary>
        public string Portname { get; protected set; }
        public UnitType LastUnitType { get; protected set; }
        public UnitMainStatus LastMainStatus { get; protected set; }
        public UnitStorageStatus LastStorageStatus { get; protected set; }
        public string LastUnitVersion { get; protected set; }
        public int LicensesInstalled { get; protected set; }
        #endregion

        #region OnChange

        public delegate void OnChangeEventHandler(object sender);

        private UnitType _lastLoggedUnitType = UnitType.TypeUnknown;
        private string _lastLoggedErrorList = "";
        private readonly Object _lock = new Object();
        private OnChangeEventHandler _onChange;

        /// <summary>
        /// Explicit accessors marked Synchronized lock on this instance, so concurrent subscribe
        /// and unsubscribe calls do not lose each other's changes to _onChange.
        /// </summary>
        public event OnChangeEventHandler OnChange
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _onChange = (OnChangeEventHandler)Delegate.Combine(_onChange, value); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _onChange = (OnChangeEventHandler)Delegate.Remove(_onChange, value); }
        }

        #endregion

        /// <summary>
        /// None forces a fresh CheckStatusEx call; Cache lets GetUnitStatus skip the call while
        /// _propertyCacheExpires lies in the future.
        /// </summary>
        protected enum StatusCaching
        {
            None = 0,
            Cache = 1,
        }

        /// <summary>
        /// Opens the port at once, so a unit that cannot be reached makes the constructor throw a
        /// CleanCashException with NoConnectionWithUnit.
        /// </summary>
        public Unit(string portname, int speed, UnitFlow flow)
        {
            if (string.IsNullOrEmpty(portname))
                throw new ArgumentNullException("portname");

            this.Portname = portname;
            _speed = speed;
            _flow = flow;
            // DateTime.MinValue until the first call reaches HandleReturnCode.
            _lastAccess = new DateTime();
            OpenCommunication(Portname, _speed, _flow);

            Log.DebugFormat("Unit opened on port {0}", Portname);
        }

        /// <summary>
        ///     Releases the unit and frees the actual communication.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The order matters: Id is cleared while _disposed is still false, because the Id setter
        /// throws ObjectDisposedException once _disposed is set. A second call returns at once.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _isDisposing = disposing;
            if (disposing)
            {
                if (_communication != null)
                {
                    _communication.Close();
                    _communication = null;
                }
                this.Id = "";
            }
            _disposed = true;
        }

        private void InvokeOnChange()
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call cannot leave a null to invoke.
            OnChangeEventHandler handler = _onChange;
            if (handler != null)
            {
                handler(this);
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match throws; RC_SUCCESS is the only result
        /// that returns normally. LastAccess is set first, so even failed calls update it. When the
        /// port has already been closed, the extended error is taken as EAccessException. Because
        /// GetUnitStatus closes the port on RC_E_FAILURE before calling here, that failure always
        /// maps to NoConnectionWithUnit rather than ServerInternalError.
        /// </summary>
        private void HandleReturnCode(c.CommunicationResult result, string action)
        {
            LastAccess = DateTime.Now;
            int extended = _communication != null ? _communication.LastExtendedError : (int)CommunicationExtendedError.EAccessException;

            if (result == c.CommunicationResult.RC_E_INVALID_PARAMETER)
            {
                throw new CleanCashException(FaultCode.InvalidData, "INVALID_DATA",
                                             string.Format("Invalid parameter n.o {0} reported by unit {1} on port {2} when calling {3}", extended, Id.Length>0 ? Id : "Unknown", Portname,
                                                           action));
            }

            if (result == c.CommunicationResult.RC_E_LICENSE_EXCEEDED)
            {
                throw new CleanCashException(FaultCode.LicensesExceeded, "LICENSE_EXCEEDED",
                                             string.Format("Licenses exceeded reported by unit {0} on port {1} when calling {2}", 
                                             Id.Length>0 ? Id : "Unknown", Portname, action));
            }

            // Failures with other extended errors fall through to the generic ServerInternalError
            // below, with the extended error included in the message.
            if (result == c.CommunicationResult.RC_E_FAILURE && (extended == (int)CommunicationExtendedError.EMsgComFailure ||
                                                                 extended == (int)CommunicationExtendedError.EIoException ||
                                                                 extended == (int)CommunicationExtendedError.EAccessException))
                throw new CleanCashException(FaultCode.NoConnectionWithUnit, "UNIT_COMM_ERROR",
                                             string.Format("Could not communicate with unit on port {0} when calling {1}. Extended error: {2}.", Portname, action, extended));

            if (result != c.CommunicationResult.RC_SUCCESS)
            {
                throw new CleanCashException(FaultCode.ServerInternalError, result.ToString(),
                                             string.Format("Unexpected return code {0} from unit on port {1} when calling {2}. Extended error: {3}.", result, Portname, action, extended));
            }
        }

        protected static string FormatDecimal(decimal val)
        {
            return val.ToString("0.00", Culture);
        }

        /// <summary>
        /// Gives a twelve-digit timestamp down to the minute with no separators and no seconds, the
        /// form passed to SendReceiptEx.
        /// </summary>
        protected static string FormatDateTime(DateTime val)
        {
            return val.ToString("yyyyMMddHHmm");
        }

        /// <summary>
        /// Maps the status of the unit's last reply one to one; an unknown code is logged and
        /// treated as CommunicationsError, so callers always receive a defined UnitMainStatus.
        /// </summary>
        protected UnitMainStatus GetUnitMainStatus(Communication comm)
        {
            switch (comm.LastUnitStatus)
            {
                case c.CommunicationStatus.STATUS_PROTOCOL_ERROR:
                    return UnitMainStatus.ProtocolError;

                case c.CommunicationStatus.STATUS_OK:
                    return UnitMainStatus.Ok;

                case c.CommunicationStatus.STATUS_WARNING:
                    return UnitMainStatus.Warning;

                case c.CommunicationStatus.STATUS_ERROR:
                    return UnitMainStatus.Error;

                case c.CommunicationStatus.STATUS_FATAL_ERROR:
                    return UnitMainStatus.FatalError;

                case c.CommunicationStatus.STATUS_BUSY:
                    return UnitMainStatus.Busy;

                case c.CommunicationStatus.STATUS_COMMUNICATION_ERROR:
                    return UnitMainStatus.CommunicationsError;

                default:
                    Log.ErrorFormat("Unit {0} on port {1} reported an unknown status code {2}.",
                                    string.IsNullOrEmpty(Id) ? "Unknown" : Id, Portname, comm.LastUnitStatus);
                    return UnitMainStatus.CommunicationsError;
            }
        }

        /// <summary>
        /// Raw values -1 to 2 are mapped explicitly, and any other raw value is cast directly to
        /// UnitStorageStatus. A closed port (null) gives Unknown.
        /// </summary>
        protected UnitStorageStatus GetUnitStorageStatus(Communication comm)
        {
            if (comm == null) return UnitStorageStatus.Unknown;

            switch ((int) comm.LastStorageStatus)
            {
                // NOTE: the hard coded numbers are used since these values dont seem to be added to the .idl
                case -1:
                    return UnitStorageStatus.Unknown;
                case 0:
                    return UnitStorageStatus.Ok; //CommunicationStorageStatus.NotFull
                case 1:
                    return UnitStorageStatus.High; //CommunicationStorageStatus.NotCompletelyFull
                case 2:
                    return UnitStorageStatus.Full; //CommunicationStorageStatus.StorageFull
                default:
                    return (UnitStorageStatus)comm.LastStorageStatus;
            }
        }

        /// <summary>
        /// Raw values -1, 0, 2, 3 and 4 are mapped explicitly; any other value, including 1, is
        /// cast straight to UnitType.
        /// </summary>
        protected UnitType GetUnitType(Communication comm)
        {
            if (comm == null) return UnitType.TypeUnknown;

            switch ((int) comm.UnitType)
            {
                // NOTE: the hard coded numbers are used since these values dont seem to be added to the .idl
                case -1:
                    return UnitType.TypeUnknown;
                case 0:
                    return UnitType.TypeA;
                case 2:
                    return UnitType.TypeMultiUser;
                case 3:
                    return UnitType.TypeC1;
                case 4:
                    return UnitType.TypeC1F;

                default:
                    return (UnitType)comm.UnitType;
            }
        }

        /// <summary>
        /// Copies all values from the unit's last reply into the properties, then builds one log
        /// line listing only what differs from the last logged state. Must run after a call on comm
        /// so its Last* values describe that call. Setting Id first may reset the last-logged state
        /// (see the Id setter), which makes a swapped unit log every field.
        /// </summary>
        protected void UpdateUnitProperties(Communication comm)
        {
            string origId = Id;

            // Update member variables
            Id = comm.UnitId;
            LastMainStatus = GetUnitMainStatus(comm);
            LastStorageStatus = GetUnitStorageStatus(comm);
            LastUnitType = GetUnitType(comm);
            LastUnitVersion = comm.UnitVersion;
            LicensesInstalled = comm.LicensesInstalled;
            _propertyCacheExpires = DateTime.Now + new TimeSpan(PropertyCacheTimeMs * TimeSpan.TicksPerMillisecond);

            // Check for any changes, and log if any
            var changes = false;
            var sb = new System.Text.StringBuilder();

            // When no Id was known and the unit still reports none, the method returns before
            // touching the last-logged fields, so nothing is logged and OnChange is not raised
            // until an Id appears.
            if (string.IsNullOrEmpty(origId))
            {
                // First time connection with unit
                if (string.IsNullOrEmpty(Id))
                    return; // Not yet available, try again next time

                changes = true;
                sb.AppendFormat("Port: {0} ", Portname);
            }

            sb.AppendFormat("Unit: {0}", string.IsNullOrEmpty(Id) ? "Unknown" : Id);

            if (LastUnitType != _lastLoggedUnitType)
            {
                changes = true;
                sb.AppendFormat(" Type: {0} Fw: {1}", LastUnitType, LastUnitVersion);
                _lastLoggedUnitType = LastUnitType;
            }

            if (LastMainStatus != _lastLoggedMainStatus)
            {
                changes = true;
                sb.AppendFormat(" Status: {0}", LastMainStatus);
                _lastLoggedMainStatus = LastMainStatus;
            }

            if (LastStorageStatus != _lastLoggedStorageStatus)
            {
                changes = true;
                sb.AppendFormat(" Storage: {0}", LastStorageStatus);
                _lastLoggedStorageStatus = LastStorageStatus;
            }
            // The last-logged list is updated even when the new list is empty, but only a
            // non-empty list counts as a change; a list that clears does not by itself produce a
            // log line.
            if (comm.LastUnitStatusCodeList != _lastLoggedErrorList)
            {
                //Only print code list information if there is a list
                if (comm.LastUnitStatusCodeList.Length > 0)
                {
                    changes = true;
                    sb.AppendFormat(" StatusList: {0}", comm.LastUnitStatusCodeList);
                }
                _lastLoggedErrorList = comm.LastUnitStatusCodeList;
            }

            // Returning here also skips OnChange, so subscribers are told only about changes that
            // were logged.
            if (!changes)
                return;

            // Log error according to severity
            switch (LastMainStatus)
            {
                case UnitMainStatus.Ok:
                    Log.InfoFormat(sb.ToString());
                    break;

                case UnitMainStatus.ProtocolError:
                    Log.Debug(sb.ToString());
                    break;

                case UnitMainStatus.Warning:
                case UnitMainStatus.Busy:
                    Log.Warn(sb.ToString());
                    break;

                case UnitMainStatus.Error:
                case UnitMainStatus.FatalError:
                case UnitMainStatus.CommunicationsError:
                    Log.Error(sb.ToString());
                    break;

                default:
                    Log.Error(sb.ToString());
                    throw new ArgumentOutOfRangeException();
            }
            // The API version and description are read here if a connection was opened before they
            // could be read.
            if (string.IsNullOrEmpty(CommApiDescription))
            {
                UpdateApiInformation();
                changes = true;
            }

            if (changes)
                InvokeOnChange();
        }

        /// <param name="caching">A StatusCaching enum value to enable or disable cached values for all properties.</param>
        protected void GetUnitStatus(StatusCaching caching)
        {
            if (_communication == null)
            {
                OpenPort();
                // Always update regardless of caching setting
                caching = StatusCaching.None;
            }

            // Cached requests made within two seconds of the last refresh return the old property
            // values without talking to the unit.
            if (caching == StatusCaching.Cache && DateTime.Now < _propertyCacheExpires)
                // Old value, don't update
                return;

            c.CommunicationResult result = _communication.CheckStatusEx("0000000000","0");

            UpdateUnitProperties(_communication);

            // Closing here leaves _communication null, so the next GetUnitStatus reopens the port
            // and, by forcing caching to None, refreshes regardless of the cache.
            if (result == c.CommunicationResult.RC_E_FAILURE)
            {
                // Communication seems to have failed, close port and let
                // next request handle re-init.
                ClosePort();
            }

            HandleReturnCode(result, "CheckStatusEx");
        }

        protected void ClosePort()
        {
            if (_communication != null)
            {
                _communication.Close();
                _communication = null;
            }
        }

        /// <summary>
        /// Leaves the fields unchanged when the port is closed or the properties throw a
        /// COMException; the public getters then return an empty string.
        /// </summary>
        private void UpdateApiInformation()
        {
            if (_communication == null)
                return;
            try
            {
                _apiVersion = _communication.ApiVersion;
                _apiDescription = _communication.ApiDescription;
            }
            catch (COMException)
            {
                //Ignore this error; the properties may not be available
            }
        }

        /// <summary>
        /// Reads _connectionString, so OpenCommunication must set it first. An existing connection
        /// is closed and followed by a 250 ms pause before the new open.
        /// </summary>
        protected void OpenPort()
        {
            Log.DebugFormat("Opening communication {0}", _connectionString);

            if (_communication != null)
            {
                ClosePort();
                System.Threading.Thread.Sleep(250);
            }

            var comm = new Communication();
            c.CommunicationResult result = comm.Open(_connectionString);

            // The new object is assigned to _communication only after a successful open, so a
            // failed open leaves the port closed (null) and the next request tries again.
            if (result != c.CommunicationResult.RC_SUCCESS)
            {
                throw new CleanCashException(FaultCode.NoConnectionWithUnit, result.ToString(),
                                             string.Format("Error while opening communication."));
            }

            _communication = comm;
            // Read from the new connection, which UpdateApiInformation takes from _communication.
            if (string.IsNullOrEmpty(_apiVersion))
                UpdateApiInformation();
        }

        /// <summary>
        /// Sets pessimistic defaults before opening, so the status reads as a communication error
        /// with unknown type and storage until the unit answers.
        /// </summary>
        protected void OpenCommunication(string portname, int speed, UnitFlow flow)
        {
            LastUnitType = UnitType.TypeUnknown;
            LastMainStatus = UnitMainStatus.CommunicationsError;
            LastStorageStatus = UnitStorageStatus.Unknown;

            string connectionString;

            // Serial ports get speed and flow control appended; for example "COM1" at 57600 with
            // RtsCts becomes "COM1:57600,RTS". Any name starting with "USB", in any case, is used
            // as it is, with speed and flow ignored and the flow value not checked.
            if (!portname.ToUpper().StartsWith("USB"))
            {
                string f;
                switch (flow)
                {
                    case UnitFlow.None: f = "None"; break;
                    case UnitFlow.RtsCts: f = "RTS"; break;
                    case UnitFlow.DtrDsr: f = "DTR"; break;
                    default: throw new ArgumentOutOfRangeException("flow");
                }

                connectionString = portname + ":" + speed + "," + f;
            }
            else
                connectionString = portname;

            _connectionString = connectionString;

            OpenPort();
        }

        public void CheckPortStatus()
        {
        }

        /// <summary>
        /// Always queries the unit, ignoring the two-second cache.
        /// </summary>
        public void CheckStatus()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            lock (_lock)
            {
                GetUnitStatus(StatusCaching.None);
            }
        }

        /// <summary>
        /// Allows cached values up to two seconds old. InstalledLicenses is read from the
        /// connection rather than from LicensesInstalled. The connection cannot be null at this
        /// point, because GetUnitStatus closes it only on RC_E_FAILURE and HandleReturnCode then
        /// throws.
        /// </summary>
        public Status RequestStatus(StatusRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            Status status;
            lock (_lock)
            {
                GetUnitStatus(StatusCaching.Cache);

                status = new Status
                             {
                                 Id = Id,
                                 Firmware = LastUnitVersion,
                                 MainStatus = (int) LastMainStatus,
                                 StorageStatus = (int) LastStorageStatus,
                                 InstalledLicenses = _communication.LicensesInstalled,
                                 Type = (int) LastUnitType
                             };
            }
            return status;
        }

        /// <summary>
        /// Sends one receipt to the unit under _lock and returns the unit's control code with its
        /// status. The unit must currently report unitId before sending, or the call fails with
        /// SERVER_INT_ERR. The Id is checked again afterwards.
        /// </summary>
        public RegisterResult RegisterReceipt(string unitId, Receipt receipt)
        {
            if (string.IsNullOrEmpty(unitId)) throw new ArgumentException("unitId");
            if (receipt == null) throw new ArgumentNullException("receipt");
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            string date;
            string[] vatStruct;
            int i;
            c.CommunicationReceipt receiptType;
            c.CommunicationResult result;

            RegisterResult ret;
            lock (_lock)
            {
                // Unlike the status requests, this method never reopens a closed port; the caller
                // gets NoConnectionWithUnit instead.
                if (_communication == null)
                    throw new CleanCashException(FaultCode.NoConnectionWithUnit,
                                                 "Unit has been closed/disconnected.");

                if (unitId != Id)
                    throw new CleanCashException(FaultCode.ServerInternalError, "SERVER_INT_ERR",
                                                 string.Format("Routing error {0}/{1}", unitId, Id));

                date = FormatDateTime(receipt.Date);
                // The unit always takes exactly four "percent;amount" VAT fields. Unused slots
                // keep zeros, and entries beyond the fourth are silently dropped; for example two
                // VAT entries fill slots 0 and 1 and leave slots 2 and 3 as "0,00;0,00".
                vatStruct = new[] { "0,00;0,00", "0,00;0,00", "0,00;0,00", "0,00;0,00" };
                i = 0;
                foreach (Vat val in receipt.VatList)
                {
                    if (i >= vatStruct.Length) break;
                    vatStruct[i] = FormatDecimal(val.Percentage) + ";" + FormatDecimal(val.Amount);
                    i++;
                }
                switch(receipt.ReceiptType)
                {
                    case ReceiptType.Normal: 
                        receiptType  = c.CommunicationReceipt.RECEIPT_NORMAL;
                        break;
                    case ReceiptType.Kopia:
                        receiptType = c.CommunicationReceipt.RECEIPT_COPY;
                        break;
                    case ReceiptType.Ovning:
                        receiptType = c.CommunicationReceipt.RECEIPT_TRAINING;
                        break;
                    case ReceiptType.Profo:
                        receiptType = c.CommunicationReceipt.RECEIPT_PRO_FORMA;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (Log.IsDebugEnabled)
                    Log.DebugFormat(
                        "RegisterReceipt(): OrgNo='{0}' PosId='{1}' Date='{2}' RcptId='{3}' RcptType='{4}' RcptTotal='{5}' NegTotal='{6}' Vat1='{7}' Vat2='{8}' Vat3='{9}' Vat4='{10}'",
                        receipt.OrgNo, receipt.PosId, date, receipt.ReceiptId, receipt.ReceiptType,
                        receipt.ReceiptTotal, receipt.NegativeTotal, vatStruct[0], vatStruct[1], vatStruct[2],
                        vatStruct[3]);


                result = _communication.SendReceiptEx(receipt.OrgNo, receipt.PosId, date, receipt.ReceiptId.ToString(), receiptType,
                                                      FormatDecimal(receipt.ReceiptTotal),
                                                      FormatDecimal(receipt.NegativeTotal),
                                                      vatStruct[0], vatStruct[1], vatStruct[2], vatStruct[3]);

                // The unit may have been swapped on the port. Reading the Id after sending catches
                // a receipt that reached a different unit; an empty Id is a lost link, which
                // HandleReturnCode reports.
                UpdateUnitProperties(_communication);

                // An empty Id is not treated as a routing error here; the call goes on to
                // HandleReturnCode.
                if (!string.IsNullOrEmpty(Id) && Id != unitId)
                {
                    Log.Error(
                        string.Format(
                            "Receipt {0}, PosId {1}, OrgNo {2} with destination {3} was sent to unit {4}. Control code {5}.",
                            receipt.ReceiptId, receipt.PosId, receipt.OrgNo, unitId, Id,
                            _communication.LastControlCode));
                    throw new CleanCashException(FaultCode.ServerInternalError, "SERVER_INT_ERR",
                                                 string.Format("Receipt with destination {0} was sent to unit {1}",
                                                               unitId, Id));
                }

                // Statistics are recorded with the raw result before HandleReturnCode runs, so
                // failed sends are counted too.
                CcsContext.Current.StatisticsManager.RegisterReceipt(receipt.PosId,receipt.OrgNo,Id,receipt.ReceiptType,result);

                if (Log.IsDebugEnabled)
                    Log.DebugFormat(
                        "RegisterReceipt() result: Code='{0}' UnitId='{1}' UnitStatus='{2}' UnitStorageStatus='{3}'",
                        _communication.LastControlCode, Id, LastMainStatus,
                        LastStorageStatus);
                // Throws on any result other than RC_SUCCESS, so the RegisterResult below is built
                // only for successful sends.
                HandleReturnCode(result, "SendReceiptEx");

                ret = new RegisterResult
                          {
                              Code = _communication.LastControlCode,
                              UnitId = Id,
                              UnitMainStatus = (int) LastMainStatus,
                              UnitStorageStatus = (int) LastStorageStatus
                          };
            }
            return ret;
        }

        /// <summary>
        /// Served from cached properties when the last refresh was less than two seconds ago;
        /// identityRequest is not read.
        /// </summary>
        public Identity RequestIdentity(IdentityRequest identityRequest)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            Identity identity;
            lock (_lock)
            {
                GetUnitStatus(StatusCaching.Cache);

                identity = new Identity
                               {
                                   Id = Id,
                                   Firmware = LastUnitVersion,
                                   Type = (int) LastUnitType
                               };
            }
            return identity;
        }

        /// <summary>
        /// After the disposal check, every call fails with UnknownRequest; licenseRequest is not
        /// read.
        /// </summary>
        public LicenseInfo RequestLicenseInformation(LicenseRequest licenseRequest)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            throw new CleanCashException(FaultCode.UnknownRequest, "UNKOWN_REQUEST", "RequestLicenseInformation deprecated");
        }
    }
}
