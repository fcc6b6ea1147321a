using System;

namespace CleanCash.Api.Exceptions
{
	/// <summary>
	/// ErrorCode is UnknownError (0) unless a constructor that takes an ErrorType is used.
	/// </summary>
	public class CcspMessageException : ApplicationException
	{
		/// <summary>
		/// The error which caused this exception.
		/// </summary>
		public ErrorType ErrorCode { get; private set; } 

		/// <summary>
		/// Initializes a new instance of the CleanCash.Api.Exceptions.CcspMessageException class.
		/// </summary>
		public CcspMessageException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the CleanCash.Api.Exceptions.CcspMessageException class with a specificic CcspMessageException.ErrorType.
		/// </summary>
		/// <param name="error">The error that caused the exception.</param>
		public CcspMessageException(ErrorType error)
			: this(error.ToString())
		{
			// The exception message is the enum name, for example "InvalidLrc".
			ErrorCode = error;
		}

		/// <summary>
		/// Initializes a new instance of the CleanCash.Api.Exceptions.CcspMessageException class with a specicific CcspMessageException.ErrorType and a message.
		/// </summary>
		/// <param name="error">The error that caused the exception.</param>
		/// <param name="message">The message that describes the error.</param>
		public CcspMessageException(ErrorType error, string message)
			: base(message)
		{
			ErrorCode = error;
		}

		/// <summary>
		/// Initializes a new instance of the CleanCash.Api.Exceptions.CcspMessageException class with a specified error message.
		/// </summary>
		/// <param name="message">A message that describes the error.</param>
		public CcspMessageException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the CleanCash.Api.Exceptions.CcspMessageException class with a specified error message and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">A message that describes the error.</param>
		/// <param name="inner">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
		public CcspMessageException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// UnknownError is 0, so it is also the value ErrorCode holds when no ErrorType was given.
		/// </summary>
		public enum ErrorType
		{
			UnknownError = 0,
			InvalidLrc = 1,
			UnknownMessageType = 2,
			InvalidDataOrParameter = 3,
			InvalidMessage = 4,
			InvalidLength = 5
		}
	}
}
