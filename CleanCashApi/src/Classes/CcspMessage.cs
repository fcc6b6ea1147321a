/*
 * Parses and checks one CCSP reply string, then exposes its type, its '#'-separated parameter
 * fields and, for a NAK, the error code. The constructor throws CcspMessageException on a bad
 * start, length or LRC. It then looks up the three-character type code in a static table that also
 * says whether parameters follow. A code not in the table gives MessageTypes.Unknown with no
 * fields rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using CleanCash.Api.Exceptions;

namespace CleanCash.Api.Classes
{
public class CcspMessage
{
public enum MessageTypes
{
	Unknown,
	Ack,
	Nak,
	IdentityResponse,
	RegisterReceiptResponse,
	SignatureResponse,
	StatusInformationResponse,
	StatusInformationResponseExtended
}

/// <summary>
/// These numbers are what a NAK carries as its one field; 5 has no member, yet the constructor
/// stores any parsed integer cast to this type.
/// </summary>
public enum NakErrors
{
	Unknown            = -1,
	Ok                 =  0,
	InvalidLrc         =  1,
	UnknownMessageType =  2,
	InvalidDataOrParameter = 3,
	InvalidSequence    =  4,
	NotOperational     =  6,
	InvalidPosId       =  7,
	InternalError      =  8,
	LicensesExceeded   =  9,
	InternalStorageFull = 10,
	InvalidSequenceNumber = 11
}

private class MessageInfo
{
	public bool HasParameters { get; set; }
	public string MessageName { get; set; }
	public MessageTypes MessageType { get; set; }
}

private static readonly Dictionary<string, MessageInfo> MessageDictionary;
private static readonly Regex FieldRegex;

public List<string> Fields { get; private set; }
public MessageTypes MessageType { get; private set; }
/// <summary>
/// Stays at its default, Ok (0), for every message except a NAK.
/// </summary>
public NakErrors Error { get; private set; }

public CcspMessage(string message)
{
	if(message == null)
		throw new ArgumentNullException("message");
	Fields = new List<string>();
	// Check for valid start
	if(!message.StartsWith("#!#"))
		throw new CcspMessageException(CcspMessageException.ErrorType.InvalidMessage);
	// Length
	int messageLength = message.Length;
	if(message.EndsWith("\r"))
		messageLength--;	// Don't count CR if present
	if(messageLength < 12)
		throw new CcspMessageException(CcspMessageException.ErrorType.InvalidLength);
	uint hexLen;
	// The three hex digits after "#!#" must equal messageLength + 1; a 20-character message
	// followed by a CR carries "015" (0x15 = 21).
	if (!uint.TryParse(message.Substring(3, 3), System.Globalization.NumberStyles.HexNumber, null, out hexLen)
		|| hexLen - 1 != messageLength)
			throw new CcspMessageException(CcspMessageException.ErrorType.InvalidLength);
	// Check LRC
	byte lrc;
	// The substring runs to the end of the string, so with a CR it reads like "3A\r"; HexNumber
	// allows trailing white space, so the CR does not stop parsing. The value must match
	// CcspComposer.CalculateLrc over everything before these two digits.
	if(!byte.TryParse(message.Substring(messageLength - 2), System.Globalization.NumberStyles.HexNumber, null, out lrc)
		|| CcspComposer.CalculateLrc(message.Substring(0, messageLength - 2)) != lrc)
		throw new CcspMessageException(CcspMessageException.ErrorType.InvalidLrc);
	//
	MessageInfo messageInfo;
	// Characters 7 to 9 hold the type code; two-letter names are followed by '#', which is why
	// keys such as "IR#" differ from MessageName.
	MessageDictionary.TryGetValue(message.Substring(7, 3), out messageInfo);
	if(messageInfo == null)
		// Indicates a message type we don't know
		MessageType = MessageTypes.Unknown;
	else
	{
		MessageType = messageInfo.MessageType;
		if(messageInfo.HasParameters)
		{
			// Hardcoded length excludes the LRC "CRLF"
			int offset = 7 + messageInfo.MessageName.Length + 1;
			// The offset skips the type name and one separator (11 for "NAK", 10 for "IR"); the
			// final three characters, which are the two LRC digits and the CR when one is present,
			// are dropped.
			var restOfMessage = message.Substring(offset, message.Length - offset - 3);
			var matches = FieldRegex.Matches(restOfMessage);
			foreach(Match f in matches)
				Fields.Add(f.Value);
			// Check if this is a Nak
			if(MessageType == MessageTypes.Nak)
			{
				int value;
				if(Fields.Count != 1)
					throw new CcspMessageException(CcspMessageException.ErrorType.InvalidDataOrParameter, "Too few parameters for Nak");
				if(!int.TryParse(Fields[0], out value))
					throw new CcspMessageException(CcspMessageException.ErrorType.InvalidDataOrParameter, "Could not parse Nak error code");
				Error = (NakErrors)value;
			}
		}
	}
}

static CcspMessage()
{
	MessageDictionary =
		new Dictionary<string, MessageInfo>
		{
			{
				"ACK",
				new MessageInfo {
					HasParameters = false,
					MessageName = "ACK",
					MessageType = MessageTypes.Ack
				}
			},
			{
				"NAK",
				new MessageInfo {
					HasParameters = true,
					MessageName = "NAK",
					MessageType = MessageTypes.Nak
				}
			},
			{
				"IR#",
				new MessageInfo {
					HasParameters = true,
					MessageName = "IR",
					MessageType = MessageTypes.IdentityResponse
				}
			},
			{
				"RRR",
				new MessageInfo {
					HasParameters = true,
					MessageName = "RRR",
					MessageType = MessageTypes.RegisterReceiptResponse
				}
			},
			{
				"SR#",
				new MessageInfo {
					HasParameters = true,
					MessageName = "SR",
					MessageType = MessageTypes.SignatureResponse
				}
			},
			{
				"SIR",
				new MessageInfo {
					HasParameters = true,
					MessageName = "SIR",
					MessageType = MessageTypes.StatusInformationResponse
				}
			},
			{
				"SRX",
				new MessageInfo {
					HasParameters = true,
					MessageName = "SRX",
					MessageType = MessageTypes.StatusInformationResponseExtended
				}
			}
		};
	// A field is a run that starts with a non-'#' character; a lone '#' ends it, while a doubled
	// "##" stays inside it unchanged, so "12##3#45" gives "12##3" and "45".
	FieldRegex = new Regex(@"(?x)([^#](?:\#\#|[^#])*)", RegexOptions.Compiled);
}
}
}
