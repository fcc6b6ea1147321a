using System;
using CleanCash.Classes.Messages;

namespace CleanCash.Classes
{
    /// <summary>
    /// Error with a fault code and a short message of at most 16 characters, which becomes an XCCSP
    /// fault.
    /// </summary>
    public class CleanCashException : ApplicationException
    {
        private const int MaxShortMessageLength = 16;

        /// <summary>
        /// Fault Code
        /// </summary>
        public readonly FaultCode Code;

        /// <summary>
        /// Short message (max 16 characters)
        /// </summary>
        public readonly string ShortMessage;

        /// <summary>
        /// Exception in the system with a fault code; the short message is taken from the fault code
        /// </summary>
        /// <param name="code">Fault code</param>
        /// <param name="message">Message</param>
        public CleanCashException(FaultCode code, string message)
            : base(message)
        {
            Code = code;

            // Without a short message, the fault code's enum name is used, cut to 16 characters.
            var s = code.ToString();
            ShortMessage = s.Length > MaxShortMessageLength ? s.Substring(0, MaxShortMessageLength) : s;
        }

        /// <summary>
        /// Exception in the system with a fault code and short descriptive message
        /// </summary>
        /// <param name="code">Fault code</param>
        /// <param name="message">Message</param>
        /// <param name="shortMessage">Short message (max 16 characters)</param>
        public CleanCashException(FaultCode code, string shortMessage, string message)
            : base(message)
        {
            Code = code;
            // Null becomes "" so the fault never carries a null ShortMessage.
            var adjustedShortMessage = shortMessage ?? "";
            if (adjustedShortMessage.Length > MaxShortMessageLength)
            {
                adjustedShortMessage = adjustedShortMessage.Substring(0, MaxShortMessageLength);
            }
            ShortMessage = adjustedShortMessage;
        }

        public override string ToString()
        {
            // The stack trace is appended; it is null until the exception has been thrown.
            return Message + " (" + Code + " " + ShortMessage + ") " + base.StackTrace;
        }
    }
}
