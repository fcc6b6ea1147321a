using System;
using System.Runtime.Serialization;
using CleanCash.Api.Interfaces;

namespace CleanCash.Api.Exceptions
{
	/// <summary>
	/// Represents errors that occur while transmitting data on a serial port.
	/// </summary>
	public class CommunicationException : ApplicationException
	{
		/// <summary>
		/// Gets the CommunicationResult which caused this exception.
		/// </summary>
		public CommunicationResult ResultCode { get; private set; }

		/// <summary>
		/// The extended error code returned by the API.
		/// </summary>
		public int ExtendedResultCode { get; private set; } 

		/// <summary>
		/// The constructors without an erc argument set ExtendedResultCode to 0.
		/// </summary>
		public CommunicationException(CommunicationResult rc)
		{
			ResultCode = rc;
			ExtendedResultCode = 0;
		}

		public CommunicationException(CommunicationResult rc, string message)
			: base(message)
		{
			ResultCode = rc;
			ExtendedResultCode = 0;
		}

		/// <summary>
		/// This deserialization constructor does not read ResultCode or ExtendedResultCode from
		/// info, so both keep their default values.
		/// </summary>
		public CommunicationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public CommunicationException(CommunicationResult rc, string message, Exception innerException)
			: base(message, innerException)
		{
			ResultCode = rc;
			ExtendedResultCode = 0;
		}

		/// <summary>
		/// erc is stored as given, next to rc.
		/// </summary>
		public CommunicationException(CommunicationResult rc, int erc)
		{
			ResultCode = rc;
			ExtendedResultCode = erc;
		}

		public CommunicationException(CommunicationResult rc, int erc, string message)
			: base(message)
		{
			ResultCode = rc;
			ExtendedResultCode = erc;
		}

		public CommunicationException(CommunicationResult rc, int erc, string message, Exception innerException)
			: base(message, innerException)
		{
			ResultCode = rc;
			ExtendedResultCode = erc;
		}
	}
}
