/*
 * Defines XML request messages built when an envelope is deserialized. Each message carries PosId
 * and OrgNo from the base class. Receipt keeps the values as raw strings in the __-prefixed fields
 * and exposes typed properties that parse those strings with Swedish formatting on every read. A
 * bad or missing value therefore throws when the property is read, not when the XML is loaded.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages
{
  [Serializable]
  public abstract class RequestMessage
  {
    [XmlElement]
    public string PosId;

    [XmlElement]
    public string OrgNo;
  }

  [Serializable]
  [XmlRoot("Receipt", Namespace = Common.Xmlns)]
  public class Receipt : RequestMessage
  {
    /// <summary>
    /// Uses a comma as the decimal separator, so "12,50" parses to 12.50.
    /// </summary>
    static readonly CultureInfo _cultureInfo = CultureInfo.GetCultureInfo("sv-se");

    [XmlElement]
    public int IsNewSession;

    [XmlElement]
    public uint SerialNo;

    [XmlElement("Date")]
    public string __Date;

    /// <summary>
    /// Expects exactly 12 digits as yyyyMMddHHmm; for example "201312241530" gives 15:30 with
    /// seconds set to zero. An out-of-range part makes the DateTime constructor throw.
    /// </summary>
    public DateTime Date
    {
      // A null __Date throws NullReferenceException at the length check, and a non-digit part
      // makes int.Parse throw FormatException.
      get
      {
        if (__Date.Length != 12)
          throw new FormatException("Invalid date format");

        return new DateTime(int.Parse(__Date.Substring(0, 4)), int.Parse(__Date.Substring(4, 2)),
                   int.Parse(__Date.Substring(6, 2)), int.Parse(__Date.Substring(8, 2)),
                   int.Parse(__Date.Substring(10, 2)), 0);
      }
    }

    [XmlElement]
    public ulong ReceiptId;

    [XmlElement("ReceiptTotal")]
    public string __ReceiptTotal;

    public decimal ReceiptTotal
    {
      get
      {
        // Parsed again on each read; a null raw value makes decimal.Parse throw
        // ArgumentNullException.
        return decimal.Parse(__ReceiptTotal, NumberStyles.Currency, _cultureInfo.NumberFormat);
      }
    }

    [XmlElement("NegativeTotal")]
    public string __NegativeTotal;

    public decimal NegativeTotal
    {
      get
      {
        // Currency style accepts a sign and thousands separators in sv-SE form.
        return decimal.Parse(__NegativeTotal, NumberStyles.Currency, _cultureInfo.NumberFormat);
      }
    }

    [XmlElement("ReceiptType")]
    public string __ReceiptType;

    /// <summary>
    /// Marked XmlIgnore so that only the raw __ReceiptType string takes part in XML serialization.
    /// </summary>
    [XmlIgnore]
    public ReceiptType ReceiptType
    {
      get
      {
        // The match is case-sensitive, so "Normal" throws FormatException.
        switch (__ReceiptType)
        {
          case "normal":
            return Messages.ReceiptType.Normal;
          case "kopia":
            return Messages.ReceiptType.Kopia;
          case "ovning":
            return Messages.ReceiptType.Ovning;
          case "profo":
            return Messages.ReceiptType.Profo;
        }
        // A null value matches no case, so it reaches this throw and leaves the message ending in
        // an empty string.
        throw new FormatException("Unknown receipt type " + __ReceiptType);
      }
    }

    /// <summary>
    /// Each item is a Vat whose Percentage and Amount are parsed in the same lazy way.
    /// </summary>
    [XmlArrayItem(typeof(Vat))]
    [XmlArray]
    public Vat[] VatList;
  }
}
