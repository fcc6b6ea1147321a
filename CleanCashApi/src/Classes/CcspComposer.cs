using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CleanCash.Api.Classes
{
    /// <summary>
    /// Class containing static methods for constructing receipt data for sending to CleanCash units.
    /// according to CCSPv1 (when version=1) and CCSPv2 (when version=2).
    /// </summary>
    public static class CcspComposer
    {
        /// <summary>
        /// Exactly twelve digits, with no separators or signs.
        /// </summary>
        private static readonly Regex DateTimeRegex = new Regex(@"^\d{12}$", RegexOptions.Compiled);
        private static readonly Regex ReceiptIdRegex = new Regex(@"^\d{1,12}$", RegexOptions.Compiled);
        private static readonly Regex PosIdRegex = new Regex(@"^.{1,16}$", RegexOptions.Compiled);
        private static readonly Regex OrgNoRegex = new Regex(@"^\d{10}$", RegexOptions.Compiled);
        /// <summary>
        /// Amounts use a comma as decimal separator and exactly two decimals, as in "-1234,50".
        /// </summary>
        private static readonly Regex ReceiptTotalRegex = new Regex(@"^-?\d{1,11},\d\d$", RegexOptions.Compiled);
        /// <summary>
        /// The negative total carries no sign of its own: "1234,50" passes, "-1234,50" fails.
        /// </summary>
        private static readonly Regex NegativeTotalRegex = new Regex(@"^\d{1,11},\d\d$", RegexOptions.Compiled);
        private static readonly Regex ReceiptTypeRegex = new Regex(@"^(?:normal|kopia|ovning|profo)$", RegexOptions.Compiled);
        /// <summary>
        /// A VAT field is either one whitespace character, meaning unused, or "rate;amount" such as
        /// "25,00;1250,00".
        /// </summary>
        private static readonly Regex VatRegex = new Regex(@"^(?:\s|\d{1,2},\d\d;-?\d{1,11},\d\d)$", RegexOptions.Compiled);

        /// <summary>
        /// HeaderSize is "#!#" plus three hex length digits; EomSize is two LRC hex digits plus
        /// '\r'.
        /// </summary>
        private const int HeaderSize = 6;
        private const int EomSize = 3;

        /// <summary>
        /// Checks receipt data validity.
        /// </summary>
        /// <param name="r">Receipt data to check.</param>
        /// <exception cref="ArgumentNullException">Thrown when a non-nullable field is null.</exception>
        /// <exception cref="ArgumentException">Thrown when receipt data is invalid.</exception>
        public static void ValidateReceiptData(CcspReceipt r)
        {
            // Justify null values for all fields, even optional ones,
            // yields cleaner, more maintainable code than regex expressions,
            // as well as less computational cost when checking null-values.
            if (r == null)
                throw new ArgumentNullException("r");
            // Required fields are all checked for null before any pattern runs, so each failure
            // names its own field.
            if (r.DateTime == null)
                throw new ArgumentNullException("r", "DateTime");
            if (r.ReceiptId == null)
                throw new ArgumentNullException("r", "ReceiptId");
            if (r.PosId == null)
                throw new ArgumentNullException("r", "PosId");
            if (r.OrganisationNumber == null)
                throw new ArgumentNullException("r", "OrganisationNumber");
            if (r.ReceiptTotal == null)
                throw new ArgumentNullException("r", "ReceiptTotal");
            if (r.NegativeTotal == null)
                throw new ArgumentNullException("r", "NegativeTotal");
            if (r.ReceiptType == null)
                throw new ArgumentNullException("r", "ReceiptType");

            if (!DateTimeRegex.Match(r.DateTime).Success)
                throw new ArgumentException("DateTime");
            if (!ReceiptIdRegex.Match(r.ReceiptId).Success)
                throw new ArgumentException("ReceiptId");
            if (!PosIdRegex.Match(r.PosId).Success)
                throw new ArgumentException("PosId");
            if (!OrgNoRegex.Match(r.OrganisationNumber).Success)
                throw new ArgumentException("OrganisationNumber");
            if (!ReceiptTotalRegex.Match(r.ReceiptTotal).Success)
                throw new ArgumentException("ReceiptTotal");
            if (!NegativeTotalRegex.Match(r.NegativeTotal).Success)
                throw new ArgumentException("NegativeTotal");
            if (!ReceiptTypeRegex.Match(r.ReceiptType).Success)
                throw new ArgumentException("ReceiptType");
            // VAT fields are optional: null passes here and is sent as a single space by
            // ComposeReceiptData.
            if (r.Vat1 != null && !VatRegex.Match(r.Vat1).Success)
                throw new ArgumentException("Vat1");
            if (r.Vat2 != null && !VatRegex.Match(r.Vat2).Success)
                throw new ArgumentException("Vat2");
            if (r.Vat3 != null && !VatRegex.Match(r.Vat3).Success)
                throw new ArgumentException("Vat3");
            if (r.Vat4 != null && !VatRegex.Match(r.Vat4).Success)
                throw new ArgumentException("Vat4");
        }

        /// <summary>
        /// Appends the fields in their fixed wire order, each followed by '#'. Assumes r already
        /// passed ValidateReceiptData; a null PosId would throw at Replace.
        /// </summary>
        private static void ComposeReceiptData(int version, CcspReceipt r, StringBuilder sbData)
        {
            sbData.Append(r.DateTime);
            sbData.Append('#'); // Separator.
            sbData.Append(r.ReceiptId);
            sbData.Append('#'); // Separator.
            // '#' is the field separator, so a '#' inside the POS id is doubled; a 16 character id
            // can grow to 32. The other fields cannot contain '#' once validated.
            sbData.Append(r.PosId.Replace("#", "##")); // Escape '#'
            // CCSPv1 carries two extra fields, each a single space, between the POS id and the
            // organisation number.
            if (version == 1)
                sbData.Append("# # #");
            else
                sbData.Append('#'); // Separator.
            sbData.Append(r.OrganisationNumber);
            sbData.Append('#'); // Separator.
            sbData.Append(r.ReceiptTotal);
            sbData.Append('#'); // Separator.
            sbData.Append(r.NegativeTotal);
            sbData.Append('#'); // Separator.
            sbData.Append(r.ReceiptType);
            sbData.Append('#'); // Separator.
            sbData.Append(r.Vat1 ?? " ");
            sbData.Append('#'); // Separator.
            sbData.Append(r.Vat2 ?? " ");
            sbData.Append('#'); // Separator.
            sbData.Append(r.Vat3 ?? " ");
            sbData.Append('#'); // Separator.
            sbData.Append(r.Vat4 ?? " ");
            sbData.Append('#'); // Separator.
        }

        /// <summary>
        /// Calculates the LRC (Longitudinal Redunancy Check) on a given string.
        /// It is calculated by the following method; XOR all characters together during the calculation, start off with a 0x00 as the initial value.
        /// </summary>
        /// <param name="message">The string to calculate LRC on.</param>
        /// <returns>A single byte representing the LRC-value.</returns>
        public static byte CalculateLrc (string message)
        {
            if (message == null)
                throw new ArgumentNullException();

            // Starting from 0x00 means an empty string yields 0x00.
            byte lrc = 0x00;

            foreach (char c in message)
            {
                // Only the low 8 bits of each char count, so characters above 0xFF fold in
                // truncated. Example: "AB" gives 0x41 ^ 0x42 = 0x03.
                lrc = (byte)(lrc ^ (byte)(0xFF & c));
            }

            return lrc;
        }

        /// <summary>
        /// Constructs an identity request
        /// </summary>
        /// <returns></returns>
        public static string ComposeIdentityRequest()
        {
            // Pre-remade string containing; "#!#00D#IQ#7D\r" to save GC time. 
            return "#!#00D#IQ#7D\r";
        }

        /// <summary>
        /// Composes a new receipt header message using CCSPv1.
        /// </summary>
        /// <param name="r">Receipt data to build message from.</param>
        /// <returns>A string representation of the CCSPv1 message to send to a CleanCash unit.</returns>
        public static string ComposeReceiptHeader (CcspReceipt r)
        {
            // CCSP-specific exceptions.
            ValidateReceiptData(r);

            StringBuilder sbData = new StringBuilder("#RH#");

            // CCSPv1
            ComposeReceiptData(1, r, sbData);

            // The length covers the whole frame, header, checksum and '\r' included, and is taken
            // after '#' escaping. Example: 40 data characters give 6 + 40 + 3 = 49, sent as "031".
            // It is also the exact final capacity, so the builder never grows.
            int length = HeaderSize + sbData.Length + EomSize;
            StringBuilder sb = new StringBuilder("#!#", length);

            // "X3" yields exactly three digits only up to 0xFFF; the validated field widths keep a
            // message far below that.
            sb.Append(length.ToString("X3"));
            sb.Append(sbData);

            // Calculate lrc.
            byte lrc = CalculateLrc(sb.ToString());
            // The LRC covers "#!#", the length and the data, but not itself or '\r', so it must be
            // computed before these two are appended.
            sb.Append(lrc.ToString("X2")); // CCSP requires upper case.
            sb.Append('\r'); // EOM.
            return sb.ToString();
        }

        /// <summary>
        /// Composes a new register messages using CCSPv2.
        /// </summary>
        /// <param name="serial">Unique serial representing the receipt.</param>
        /// <param name="isNewSession">True if the cashier has changed since last receipt, false otherwise.</param>
        /// <param name="r">Receipt data to build message from.</param>
        /// <returns>A string representation of the CCSPv2 message to send to a CleanCash unit.</returns>
        public static string ComposeRegisterReceipt (uint serial, bool isNewSession, CcspReceipt r)
        {
            // CCSP-specific exceptions.
            ValidateReceiptData(r);

            StringBuilder sbData = new StringBuilder("#RR#");
            // A uint is written in decimal without a sign, at most ten digits; the length below
            // counts it.
            sbData.Append(serial);
            sbData.Append("#"); // Separator.

            // CCSPv2.
            ComposeReceiptData(2, r, sbData);

            // Specify if new session.
            sbData.Append(isNewSession ? "1#" : "0#");

            // Same frame rule as ComposeReceiptHeader: 6 header characters, the data, then 3 for
            // LRC and '\r'.
            int length = HeaderSize + sbData.Length + EomSize;
            StringBuilder sb = new StringBuilder("#!#", length);
            sb.Append(length.ToString("X3"));
            sb.Append(sbData);
            
            // Calculate lrc.
            byte lrc = CalculateLrc(sb.ToString());
            sb.Append(lrc.ToString("X2")); // CCSP requires upper case.
            sb.Append('\r'); // EOM.
            return sb.ToString();
        }

        /// <summary>
        /// Constructs a new signature request
        /// </summary>
        /// <returns></returns>
        public static string ComposeSignatureRequest()
        {
            // Pre-remade string containing; "#!#00D#SQ#67\r" to save GC time. 
            return "#!#00D#SQ#67\r";
        }

        /// <summary>
        /// Constructs a new start receipt message
        /// </summary>
        /// <returns>A string representation of the CCSPv2 message to send to a CleanCash unit.</returns>
        public static string ComposeStartReceipt ()
        {
            // Pre-remade string containing; "#!#00D#ST#62\r" to save GC time. 
            return "#!#00D#ST#62\r";
        }

        /// <summary>
        /// Composes a new status information request using CCSP.
        /// </summary>
        /// <returns>A string representation of the CCSP message to send to a CleanCash unit.</returns>
        public static string ComposeStatusInformationRequest()
        {
            // Pre-remade string containing; "#!#00E#SIQ#2F\r" to save GC time. 
            return "#!#00E#SIQ#2F\r";
        }

        /// <summary>
        /// Composes a new status information request extended using CCSP
        /// </summary>
        /// <returns>A string representation of the CCSP message to send to a CleanCash unit.</returns>
        public static string ComposeStatusInformationRequestExtended()
        {
            // Pre-remade string containing; "#!#00E#SQX#3E\r" to save GC time. 
            return "#!#00E#SQX#3E\r";
        }
    }
}
