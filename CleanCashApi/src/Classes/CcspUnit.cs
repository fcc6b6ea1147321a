/*
 * Drives one CleanCash unit over a serial link. Open parses a connection string, creates an
 * ICommunicator and remembers the port settings; GetIdentity, CheckStatus and SendReceipt then
 * build requests with CcspComposer and pass them through SendMessageGetResponse. That method
 * reopens a dropped link from the remembered settings, tries up to MaxRetries times, calls
 * SyncConnection after timeouts or unexpected replies, and turns Nak errors into
 * CcspUnitException. Parsed replies are cached in the Last* properties, and the identity sets
 * LastType, which picks the multi-message TypeA receipt path or the single RegisterReceipt path.
 * Any IOException disposes and clears the communicator before it is rethrown.
 */
using System;
using System.IO;
using System.Text;
using CleanCash.Api.Exceptions;
using CleanCash.Api.Interfaces;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CleanCash.Api.Classes
{
	public class CcspUnit : IDisposable
	{
		/// <summary>
		/// Current link to the unit, or null after Close or an IOException; SendMessageGetResponse
		/// opens a new one from the remembered settings when it finds none.
		/// </summary>
		protected ICommunicator Communicator;
		/// <summary>
		/// Case-insensitive; for example "COM3:115200,rts" gives Port "COM3", Speed "115200" and
		/// Flow "rts". Port is everything before the first colon, and Speed must have 3 to 6
		/// digits.
		/// </summary>
		protected readonly Regex ConnectionStringRegex = new Regex(@"(?i)(?<Port>[^:]+):(?<Speed>\d{3,6}),(?<Flow>(N(one)?)|(R(TS)?))", RegexOptions.Compiled);
		/// <summary>
		/// The Licenses group is optional, so the match itself succeeds for any string; for
		/// "2.1L10" the lazy prefix stops at the 'L' and Licenses captures "10".
		/// </summary>
		protected readonly Regex ParseVersionRegex = new Regex(@".*?(L(?<Licenses>\d{1,3}))?$", RegexOptions.Compiled);

		/// <summary>
		/// Sequence number for ComposeRegisterReceipt; post-incremented once per extended receipt,
		/// even if the send then fails, and reset to 0 only by InitializeProperties.
		/// </summary>
		protected uint SendReceiptSerial;
		/// <summary>
		/// Total number of send attempts per request in SendMessageGetResponse, first attempt
		/// included.
		/// </summary>
		protected readonly int MaxRetries = 3;

		private OnIdentityChangeHandler _onIdentityChange;
		public delegate void OnIdentityChangeHandler(object sender, string identity);

		/// <summary>
		/// Add and remove take a lock on this instance so concurrent subscribers don't lose
		/// updates; SetLastIdentity raises the event only when the identity actually changes.
		/// </summary>
		public event OnIdentityChangeHandler OnIdentityChange
		{
			add
			{
				lock (this)
				{
					_onIdentityChange += value;
				}
			}
			remove
			{
				lock (this)
				{
					_onIdentityChange -= value;
				}
			}
		}

		private bool _disposed;
		/// <summary>
		/// Settings of the last successful Open, reused when SendMessageGetResponse has to reopen
		/// the link.
		/// </summary>
		private CommunicatorFlow _connectionFlow;
		private string _connectionPort;
		private int _connectionSpeed;
		private string _lastUnitVersion;

		/// <summary>
		/// Values come from integers in status replies, cast directly, so a number outside these
		/// members is kept as-is.
		/// </summary>
		public enum UnitStatus : int
		{
			Ok = 0,
			Warning = 1,
			ProtocolError = 2,
			Error = 3,
			FatalError = 4,
			Busy = 5,
			Unknown = 6,
			CommunicationError = 99
		}

		/// <summary>
		/// Set from one character of the identity in SetLastIdentity; TypeUnknown makes CheckStatus
		/// and SendReceipt query the identity first.
		/// </summary>
		public enum UnitType : int
		{
			TypeUnknown = -1,
			TypeA = 0,
			TypeMultiUser = 2,
			TypeC1 = 3,
			TypeC1F = 4
		}

		public enum StorageStatus : int
		{
			Unknown = -1,
			Ok = 0,
			High = 1,
			Full = 2
		}

		/// <summary>
		/// Last known connection string used when opening the connection.
		/// </summary>
		public string ConnectionString { get; protected set; }

		/// <summary>
		/// Last control code received from the CleanCash unit.
		/// </summary>
		public string LastControlCode { get; protected set; }

		/// <summary>
		/// If this CleanCash object is open and ready.
		/// </summary>
		public bool IsOpen { get; protected set; }

		/// <summary>
		/// Last identity received from the CleanCash unit.
		/// </summary>
		public string LastIdentity { get; protected set; }

		/// <summary>
		/// Last known type of this CleanCash unit.
		/// </summary>
		public UnitType LastType { get; protected set; }

		/// <summary>
		/// Last memory status of the CleanCash unit.
		/// </summary>
		public StorageStatus LastStorageStatus { get; protected set; }

		/// <summary>
		/// Last list of status codes the CleanCash unit has transmitted.
		/// </summary>
		public string LastUnitStatusCodeList { get; protected set; }

		/// <summary>
		/// Last known status of the CleanCash unit.
		/// </summary>
		public UnitStatus LastUnitStatus { get; protected set; }

		/// <summary>
		/// The last known firmware version of the CleanCash unit.
		/// </summary>
		public string LastUnitVersion
		{
			get { return _lastUnitVersion; }

			protected set
			{
				// Unchanged versions are ignored, so the licence suffix is parsed only when a new
				// version string arrives.
				if (value == _lastUnitVersion) return;

				// The suffix only fills a licence count that the identity left at 0 (identity
				// types "5" and unknown, or after a reset); for example a version ending in "L10"
				// then sets 10.
				if (LicensesInstalled == 0)
				{
					var m = ParseVersionRegex.Match(value);

					int l;
					if (m.Success && m.Groups["Licenses"].Success && Int32.TryParse(m.Groups["Licenses"].Value, out l))
					{
						LicensesInstalled = l;
					}
				}

				_lastUnitVersion = value;
			}
		}

		/// <summary>
		/// Licenses installed on the CleanCash unit.
		/// </summary>
		public int LicensesInstalled { get; protected set; }

		/// <summary>
		/// Returns false without side effects when the identity equals LastIdentity. Otherwise it
		/// requires the "RIHTT" prefix, and the character at index 9 selects the type and licence
		/// count. For RIHTT-2-(0), from GetIdentity's summary, index 9 is '0', which gives TypeA
		/// with one licence. An identity shorter than 10 characters makes Substring throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		protected bool SetLastIdentity(string identity)
		{
			if (identity == LastIdentity)
			{
				return false;
			}

			if (!identity.StartsWith("RIHTT"))
			{
				throw new CcspUnitException(CcspUnitException.Errors.NotACleanCashUnit);
			}

			string type = identity.Substring(9, 1);

			switch (type)
			{
				case "0":
					LastType = UnitType.TypeA;
					LicensesInstalled = 1;
					break;
				case "1":
					LastType = UnitType.TypeC1;
					LicensesInstalled = 1;
					break;
				case "2":
					LastType = UnitType.TypeMultiUser;
					LicensesInstalled = 5;
					break;
				case "3":
					LastType = UnitType.TypeMultiUser;
					LicensesInstalled = 10;
					break;
				case "4":
					LastType = UnitType.TypeMultiUser;
					LicensesInstalled = 20;
					break;
				case "5":
					LastType = UnitType.TypeMultiUser;
					// Leaves the count at 0 so that GetIdentity's following LastUnitVersion
					// assignment can fill it from the version suffix.
					LicensesInstalled = 0;
					break;
				case "6":
					LastType = UnitType.TypeC1F;
					LicensesInstalled = 1;
					break;
				default:
					LastType = UnitType.TypeUnknown;
					LicensesInstalled = 0;
					break;
			}

			// State is updated before the handlers run, so they already see the new LastIdentity
			// and LastType; a handler's exception reaches the caller of SetLastIdentity.
			LastIdentity = identity;

			if (_onIdentityChange != null)
			{
				_onIdentityChange(this, identity);
			}

			return true;
		}

		/// <summary>
		/// Called by each Open; virtual so a subclass can supply another ICommunicator. Unix and
		/// MacOSX get MonoRs232Communicator, every other platform gets Rs232Communicator.
		/// </summary>
		protected virtual ICommunicator CommunicatorFactory()
		{
			// Use a communication class that wrap API calls.
			if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
			{
				return new MonoRs232Communicator();
			}
			else
			{
				return new Rs232Communicator();
			}
		}

		/// <summary>
		/// Sends an already formated message to the CleanCash unit by using the
		/// current port options. No parsing is done on the message thus there
		/// is no error checking or whatsoever.
		/// </summary>
		/// <param name="message">Formated message/nak.</param>
		/// <returns>The response from the CleanCash unit.</returns>
		protected CcspMessage SendMessageGetResponse(string message, CcspMessage.MessageTypes expectedResponse)
		{
			return SendMessageGetResponse(message, expectedResponse, false);
		}

		/// <summary>
		/// Each pass sends the message and classifies the reply. A timeout triggers SyncConnection
		/// and the next pass. An unparsable reply just uses up the pass. The expected type is
		/// returned. A single-field Nak with a known error throws at once. Any other type triggers
		/// SyncConnection. When the passes run out, the last parsed reply decides which exception
		/// is thrown.
		/// </summary>
		protected CcspMessage SendMessageGetResponse(string message, CcspMessage.MessageTypes expectedResponse, bool hasNewSessionFlag)
		{
			CcspMessage retMessage = null;
			string resp = null;

			if (Communicator == null || !Communicator.IsOpen)
			{
				Communicator = Open(_connectionPort, _connectionSpeed, _connectionFlow);
			}

			string currentMessage = message;

			for (int i = 0; i < MaxRetries; i++)
			{
				try
				{
					// Retries of a message flagged as a new session drop its last five characters
					// and append "0#", a fresh two-hex-digit LRC over everything before it, and
					// '\r'. That is again five characters, so the length stays the same, and only
					// the first attempt carries the flag. The flag is cleared so that the rebuilt
					// text is reused on the third pass.
					if (hasNewSessionFlag && i > 0)
					{
						hasNewSessionFlag = false;

						int n = message.Length - 5;
						Trace.Assert(n > 0);

						StringBuilder currentMessageBuilder = new StringBuilder(currentMessage, 0, n, currentMessage.Length);
						currentMessageBuilder.Append("0#");
						byte lrc = CcspComposer.CalculateLrc(currentMessageBuilder.ToString());
						currentMessageBuilder.Append(lrc.ToString("X2"));
						currentMessageBuilder.Append('\r');

						currentMessage = currentMessageBuilder.ToString();
					}

					resp = Communicator.SendMessageReadResponse(currentMessage);
				}
				catch (TimeoutException)
				{
					// SyncConnection can itself throw TimeoutException, IOException or SyncFailed,
					// which then ends this call.
					SyncConnection();
					continue;
				}
				catch (IOException)
				{
					// The broken communicator is dropped so that the next request opens a fresh
					// one.
					Communicator.Dispose();
					Communicator = null;
					throw;
				}

				try
				{
					retMessage = new CcspMessage(resp);
				}
				catch (CcspMessageException)
				{
					continue;
				}

				if (retMessage.MessageType == expectedResponse)
				{
					return retMessage;
				}
				else if (retMessage.MessageType == CcspMessage.MessageTypes.Nak)
				{

					// A Nak that does not have exactly one field is treated as garbled and
					// retried.
					if (retMessage.Fields.Count != 1)
					{
						continue;
					}

					switch (retMessage.Error)
					{
						case CcspMessage.NakErrors.InvalidSequence:
							throw new CcspUnitException(CcspUnitException.Errors.IllegalOperation);
						case CcspMessage.NakErrors.NotOperational:
							// NotOperational, InternalError and InternalStorageFull also record
							// FatalError in LastUnitStatus before throwing; storage full also sets
							// LastStorageStatus to Full.
							LastUnitStatus = UnitStatus.FatalError;
							throw new CcspUnitException(CcspUnitException.Errors.UnitNotOperational);
						case CcspMessage.NakErrors.InvalidPosId:
						case CcspMessage.NakErrors.LicensesExceeded:
							throw new CcspUnitException(CcspUnitException.Errors.LicenseExceeded);
						case CcspMessage.NakErrors.InternalError:
							LastUnitStatus = UnitStatus.FatalError;
							throw new CcspUnitException(CcspUnitException.Errors.UnitInternalError);
						case CcspMessage.NakErrors.InternalStorageFull:
							LastUnitStatus = UnitStatus.FatalError;
							LastStorageStatus = StorageStatus.Full;
							throw new CcspUnitException(CcspUnitException.Errors.UnitStorageFull);
						case CcspMessage.NakErrors.InvalidSequenceNumber:
							throw new CcspUnitException(CcspUnitException.Errors.InvalidSequenceNumber);
						default:
							// Other Nak errors, such as InvalidLrc or UnknownMessageType, are
							// retried without resynchronising.
							continue;
					}
				}
				else
				{
					SyncConnection();
				}
			}

			// Null means no reply was ever parsed, whether every attempt timed out or returned
			// unparsable text.
			if (retMessage == null)
			{
				throw new TimeoutException("Timeout while communicating.");
			}

			// retMessage holds the last reply that parsed, even if a later attempt timed out. A
			// Nak here either had a retried error or did not have exactly one field, so even the
			// errors mapped inside the loop end up as UnexpectedResponse.
			if (retMessage.MessageType == CcspMessage.MessageTypes.Nak)
			{
				switch (retMessage.Error)
				{
					case CcspMessage.NakErrors.InvalidSequence:
					case CcspMessage.NakErrors.NotOperational:
					case CcspMessage.NakErrors.InvalidPosId:
					case CcspMessage.NakErrors.InternalError:
					case CcspMessage.NakErrors.LicensesExceeded:
					case CcspMessage.NakErrors.InternalStorageFull:
						throw new CcspUnitException(CcspUnitException.Errors.UnexpectedResponse);
					case CcspMessage.NakErrors.Unknown:
					case CcspMessage.NakErrors.Ok:
					case CcspMessage.NakErrors.InvalidLrc:
					case CcspMessage.NakErrors.UnknownMessageType:
					case CcspMessage.NakErrors.InvalidDataOrParameter:
					case CcspMessage.NakErrors.InvalidSequenceNumber:
						throw new CcspUnitException(CcspUnitException.Errors.Failure);
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			else
			{
				throw new CcspUnitException(CcspUnitException.Errors.UnexpectedResponse, retMessage.MessageType.ToString());
			}
		}

		/// <summary>
		/// Realigns request and reply after a lost or mismatched answer in three phases. It sends
		/// identity requests, up to 10 of them, until any reply arrives, counting what it sent. It
		/// then resends up to 3 more times until a reply parses as an IdentityResponse. Finally it
		/// sends a status request and reads until the status reply arrives, skipping the stale
		/// identity replies that the counted requests may still produce.
		/// </summary>
		protected void SyncConnection()
		{
			CcspMessage message = null;
			string resp = null;
			int extraIDsNeeded;
			int identityRequestsSinceStart = 0;

			string buf = CcspComposer.ComposeIdentityRequest();

			for (extraIDsNeeded = 0; extraIDsNeeded < 10; extraIDsNeeded++)
			{
				identityRequestsSinceStart++;

				try
				{
					resp = Communicator.SendMessageReadResponse(buf);
				}
				catch (TimeoutException)
				{
					continue;
				}
				catch (IOException)
				{
					Communicator.Dispose();
					Communicator = null;
					throw;
				}

				break;
			}

			// All ten identity requests timed out.
			if (resp == null)
			{
				throw new TimeoutException();
			}

			for (extraIDsNeeded = 0; extraIDsNeeded < 3; extraIDsNeeded++)
			{
				try
				{
					message = new CcspMessage(resp);

					if (message.MessageType == CcspMessage.MessageTypes.IdentityResponse)
					{
						break;
					}
				}
				catch (CcspMessageException)
				{
					// Ignore
				}

				// Cleared so that a timeout on the final resend leaves resp null and ends in
				// TimeoutException below.
				resp = null;

				try
				{
					resp = Communicator.SendMessageReadResponse(buf);
				}
				catch (TimeoutException)
				{
					// Ignore
				}
				catch (IOException)
				{
					Communicator.Dispose();
					Communicator = null;
					throw;
				}
			}

			if (resp == null)
			{
				throw new TimeoutException();
			}

			// When all three passes went by, the reply to the last resend has not been parsed yet.
			if (extraIDsNeeded == 3)
			{
				try
				{
					message = new CcspMessage(resp);
				}
				catch (CcspMessageException)
				{
					// Ignore
				}
			}

			// message may still hold an earlier reply of another type, or stay null if nothing
			// parsed.
			if (message == null || message.MessageType != CcspMessage.MessageTypes.IdentityResponse)
			{
				throw new CcspUnitException(CcspUnitException.Errors.SyncFailed);
			}

			// Flush it!
			buf = CcspComposer.ComposeStatusInformationRequest();

			try
			{
				Communicator.SendMessage(buf);

				// Counts identity replies seen while waiting for the status reply.
				int i = 0;

				for (extraIDsNeeded = 0; extraIDsNeeded < 3; extraIDsNeeded++)
				{
					resp = Communicator.ReadResponse();

					try
					{
						message = new CcspMessage(resp);
					}
					catch (CcspMessageException)
					{
						// An unparsable reply repeats the status request and uses up one of the
						// three reads.
						Communicator.SendMessage(buf);
						continue;
					}

					switch (message.MessageType)
					{
						case CcspMessage.MessageTypes.Nak:
							// A Nak uses up a read without resending.
							continue;
						case CcspMessage.MessageTypes.StatusInformationResponse:
							return;
						case CcspMessage.MessageTypes.IdentityResponse:
							// With identityRequestsSinceStart = 3 (two timeouts, then a reply),
							// the first two identity replies give i = 1 and 2, and the counter is
							// wound back so they don't use up a read; the third, i = 3, does.
							if (++i >= identityRequestsSinceStart)
							{
								continue;
							}
							else
							{
								extraIDsNeeded--;
								continue;
							}
					}

					// Reached only by reply types not handled above; the status request is sent
					// again.
					Communicator.SendMessage(buf);
				}
			}
			catch (IOException)
			{
				Communicator.Dispose();
				Communicator = null;
				throw;
			}

			// Three reads went by without a status reply.
			throw new CcspUnitException(CcspUnitException.Errors.SyncFailed);
		}

		/// <summary>
		/// Checks the port statuses (CD, DSR, CTS).
		/// </summary>
		public void CheckPortStatus()
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			if (!IsOpen)
			{
				throw new InvalidOperationException("Unit not open.");
			}

			// IsOpen can still be true after an IOException cleared the communicator, so the link
			// is checked separately here.
			if (Communicator == null || !Communicator.IsOpen)
			{
			    throw new IOException("Port is closed");
			}
                
			try
			{
				Communicator.CheckPortStatus();
			}
			catch (ObjectDisposedException)
			{
				// The communicator is already disposed, so it is only dropped.
				Communicator = null;
				throw;
			}
			catch (IOException)
			{
				Communicator.Dispose();
				Communicator = null;
				throw;
			}
		}

		/// <summary>
		/// Query the CleanCash unit for their current status. Will set both LastUnitStatus and LastStorageStatus.
		/// </summary>
		public void CheckStatus()
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			if (!IsOpen)
			{
				throw new InvalidOperationException("Unit not open.");
			}

			// Results are reset first, so a failed query leaves them Unknown and empty.
			LastUnitStatus = UnitStatus.Unknown;
			LastUnitStatusCodeList = "";
			LastStorageStatus = StorageStatus.Unknown;

			if (LastType == UnitType.TypeUnknown)
			{
				GetIdentity();
			}

			// TypeA units use the basic request: field 0 is the status, optional field 1 the code
			// list. Their storage status stays Unknown.
			if (LastType == UnitType.TypeA)
			{
				string buf = CcspComposer.ComposeStatusInformationRequest();
				CcspMessage retMessage = SendMessageGetResponse(buf, CcspMessage.MessageTypes.StatusInformationResponse);

				int status;

				if (!Int32.TryParse(retMessage.Fields[0], out status))
				{
					throw new CcspUnitException(CcspUnitException.Errors.InvalidDataReceived, "Could not parse status");
				}

				LastUnitStatus = (UnitStatus)status;

				if (retMessage.Fields.Count > 1)
				{
					LastUnitStatusCodeList = retMessage.Fields[1].TrimEnd();
				}
			}
			else
			{
				// All other types, including one still unknown after GetIdentity, use the extended
				// request; field 2 updates storage status only when it parses as an integer.
				string buf = CcspComposer.ComposeStatusInformationRequestExtended();
				CcspMessage retMessage = SendMessageGetResponse(buf, CcspMessage.MessageTypes.StatusInformationResponseExtended);

				int status;

				if (!Int32.TryParse(retMessage.Fields[0], out status))
				{
					throw new CcspUnitException(CcspUnitException.Errors.InvalidDataReceived, "Could not parse status");
				}

				LastUnitStatus = (UnitStatus)status;
				LastUnitStatusCodeList = retMessage.Fields[1].TrimEnd();

				if (Int32.TryParse(retMessage.Fields[2], out status))
				{
					LastStorageStatus = (StorageStatus)status;
				}
			}
		}

		/// <summary>
		/// A TypeA receipt takes three exchanges, each of which must be acknowledged: start
		/// receipt, header, and for some types a signature request.
		/// </summary>
		protected void SendReceiptV1(CcspReceipt r)
		{
			string buf;
			CcspMessage retMessage;

			buf = CcspComposer.ComposeStartReceipt();
			SendMessageGetResponse(buf, CcspMessage.MessageTypes.Ack);

			buf = CcspComposer.ComposeReceiptHeader(r);
			SendMessageGetResponse(buf, CcspMessage.MessageTypes.Ack);

			// Only "normal" and "kopia" receipts ask for a signature, compared case-sensitively.
			// Other types leave LastControlCode empty.
			if (r.ReceiptType == "normal" || r.ReceiptType == "kopia")
			{
				buf = CcspComposer.ComposeSignatureRequest();
				retMessage = SendMessageGetResponse(buf, CcspMessage.MessageTypes.SignatureResponse);
				
				if (retMessage.Fields.Count < 1)
				{
					throw new CcspUnitException(CcspUnitException.Errors.InvalidDataReceived);
				}

				LastControlCode = retMessage.Fields[0];
			}

			// Refreshes identity, version and status after the receipt; CheckStatus first resets
			// the status properties.
			GetIdentity();
			CheckStatus();
		}

		/// <summary>
		/// The whole receipt goes in one RegisterReceipt message with the new-session flag set. The
		/// reply carries the control code in field 0, the identity in field 1, the unit status in
		/// field 2 and the storage status in field 3.
		/// </summary>
		protected void SendReceiptEx(CcspReceipt r)
		{
			string buf;
			CcspMessage retMessage;

			buf = CcspComposer.ComposeRegisterReceipt(SendReceiptSerial++, true, r);
			retMessage = SendMessageGetResponse(buf, CcspMessage.MessageTypes.RegisterReceiptResponse, true);

			if (retMessage.Fields.Count < 4)
			{
				throw new CcspUnitException(CcspUnitException.Errors.InvalidDataReceived);
			}

			LastControlCode = retMessage.Fields[0];

			int status;

			if (!Int32.TryParse(retMessage.Fields[2], out status))
			{
				throw new CcspUnitException(CcspUnitException.Errors.InvalidDataReceived, "Could not parse status");
			}

			LastUnitStatus = (UnitStatus)status;

			// A status other than Ok triggers a full CheckStatus query instead of trusting field
			// 3.
			if (LastUnitStatus != UnitStatus.Ok)
			{
				CheckStatus();
			}
			else
			{
				if (!Int32.TryParse(retMessage.Fields[3], out status))
				{
					throw new CcspUnitException(CcspUnitException.Errors.InvalidDataReceived, "Could not parse status");
				}

				LastStorageStatus = (StorageStatus)status;
			}

			// May raise OnIdentityChange, or throw NotACleanCashUnit after LastControlCode has
			// already been stored.
			SetLastIdentity(retMessage.Fields[1]);
		}

		/// <summary>
		/// Sends a receipt to the CleanCash unit and stores the returned control code in LastControlCode.
		/// </summary>
		/// <param name="organisationNumber">Organisation number.</param>
		/// <param name="posId">POS ID.</param>
		/// <param name="datetime">Date and time in format YYMMDDhhmmss, 060731110524</param>
		/// <param name="receiptId">Uniqe receipt ID.</param>
		/// <param name="receiptType">"normal", "kopia", "ovning", or "profo".</param>
		/// <param name="receiptTotal">Receipt total in format SEK.ORE, 20.50.</param>
		/// <param name="negativeTotal">Negative total in format SEK.ORE, 20.50.</param>
		/// <param name="vat1">Vat 1 in format SEK.ORE, 20.50.</param>
		/// <param name="vat2">Vat 2 in format SEK.ORE, 20.50.</param>
		/// <param name="vat3">Vat 3 in format SEK.ORE, 20.50.</param>
		/// <param name="vat4">Vat 4 in format SEK.ORE, 20.50.</param>

		public void SendReceipt(
			string organisationNumber,
			string posId, string datetime, string receiptId, string receiptType,
			string receiptTotal, string negativeTotal, string vat1, string vat2, string vat3, string vat4)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			if (!IsOpen)
			{
				throw new InvalidOperationException("Unit not open.");
			}

			// The outputs are cleared so that a failed send leaves no stale control code or
			// status.
			LastControlCode = "";
			LastUnitStatus = UnitStatus.Unknown;
			LastUnitStatusCodeList = "";
			LastStorageStatus = StorageStatus.Unknown;

			CcspReceipt receipt = new CcspReceipt
			{
				OrganisationNumber = organisationNumber, 
				PosId = posId, 
				DateTime = datetime, 
				ReceiptId = receiptId, 
				ReceiptType = receiptType, 
				ReceiptTotal = receiptTotal,
				NegativeTotal = negativeTotal, 
				Vat1 = vat1, 
				Vat2 = vat2,
				Vat3 = vat3, 
				Vat4 = vat4
			};

			// The unit type must be known before it can choose between the two receipt protocols.
			if (LastType == UnitType.TypeUnknown)
			{
				GetIdentity();
			}

			if (LastType == UnitType.TypeA)
			{
				SendReceiptV1(receipt);
			}
			else
			{
				SendReceiptEx(receipt);
			}
		}

		/// <summary>
		/// Identifies the CleanCash unit and sets LastIdentity
		/// </summary>
		/// <returns>The identity of the CleanCash unit. Example: RIHTT-2-(0)</returns>
		public string GetIdentity()
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			if (!IsOpen)
			{
				throw new InvalidOperationException("Unit not open.");
			}

			string buf = CcspComposer.ComposeIdentityRequest();
			// Field 0 is the identity and field 2 the version; the identity is stored first so
			// that the version setter sees the licence count the identity gave.
			CcspMessage retMessage = SendMessageGetResponse(buf, CcspMessage.MessageTypes.IdentityResponse);

			Trace.Assert(retMessage.Fields.Count >= 3);

			SetLastIdentity(retMessage.Fields[0]);
			LastUnitVersion = retMessage.Fields[2];

			return LastIdentity;
		}

		/// <summary>
		/// A communicator whose Open throws is disposed before the exception is rethrown, so no
		/// half-opened port stays behind.
		/// </summary>
		protected ICommunicator Open(string port, int speed, CommunicatorFlow flow)
		{
			ICommunicator c = null;

			try
			{
				c = CommunicatorFactory();
				c.Open(port, speed, flow);
			}
			catch (Exception)
			{
				if (c != null)
				{
					c.Dispose();
				}

				throw;
			}

			return c;
		}

		/// <summary>
		/// Opens a communication port to the CleanCash unit. Uses the port options specified in the given connection string.
		/// </summary>
		/// <param name="connectionString">String Format: {Port}:{Speed},{N/None/R/RTS}</param>
		public void Open(string connectionString)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			if (connectionString == null)
			{
				throw new ArgumentNullException("connectionString");
			}

			// This checks Communicator rather than IsOpen; after Close, or after an IOException
			// cleared the communicator, Open may be called again.
			if (Communicator != null)
			{
				throw new InvalidOperationException("Attempting to open a port which is already open.");
			}

			var m = ConnectionStringRegex.Match(connectionString);

			if (!m.Success)
			{
				throw new ArgumentException("Connection string has an invalid format.");
			}

			// The string is stored before speed and flow are validated, so a later failure still
			// leaves it in ConnectionString.
			this.ConnectionString = connectionString;

			int speed;
			if (!Int32.TryParse(m.Groups["Speed"].Value, out speed))
			{
				throw new ArgumentOutOfRangeException("connectionString", "Port speed has an invalid value.");
			}

			string port = m.Groups["Port"].Value;

			CommunicatorFlow flow;

			// The regex already limits Flow to N, None, R or RTS in any case; ToUpper makes "rts"
			// match "RTS".
			switch(m.Groups["Flow"].Value.ToUpper())
			{ 
				case "N":
				case "NONE":
					flow = CommunicatorFlow.None;
					break;
				case "R":
				case "RTS":
					flow = CommunicatorFlow.RTS;
					break;
				default:
					throw new ArgumentException("Connection string has invalid format. (Flow control)");
			}

			// A dummy port name: return without opening a port.
			if (port == "COM9999")
			{
				// IsOpen stays false and no settings are stored, so the public query methods keep
				// throwing "Unit not open".
				return;
			}

			ICommunicator c = Open(port, speed, flow);

			// Stored only after a successful open; SendMessageGetResponse reopens the link from
			// these values.
			_connectionSpeed = speed;
			_connectionFlow = flow;
			_connectionPort = port;

			this.Communicator = c;
			this.IsOpen = true;
		}

		/// <summary>
		/// Closes the open port (and underlying communication device).
		/// </summary>
		public void Close()
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}

			if (Communicator != null)
			{
				Communicator.Dispose();
				Communicator = null;
			}

			// After Close the object can be opened again, with all cached results and the receipt
			// serial back at their initial values.
			InitializeProperties();
		}

		private void InitializeProperties()
		{
			IsOpen = false;
			LastStorageStatus = StorageStatus.Unknown;
			LastUnitStatus = UnitStatus.Unknown;
			LastType = UnitType.TypeUnknown;
			LastUnitStatusCodeList = "";
			// Goes through the setter, which also runs the version regex; LicensesInstalled is
			// reset afterwards, so that run has no lasting effect.
			LastUnitVersion = "";
			LastIdentity = "";
			LastControlCode = "";
			LicensesInstalled = 0;
			Communicator = null;
			SendReceiptSerial = 0;
		}

		public CcspUnit()
		{
			InitializeProperties();
		}

		protected void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			// Only an explicit Dispose closes the port; the finalizer path just marks the object
			// disposed.
			if (disposing)
			{
				// Close() will handle the ports.
				Close();
			}

			// Set last, because Close throws ObjectDisposedException once this is true; repeated
			// Dispose calls return early above.
			_disposed = true;
		}

		~CcspUnit()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
