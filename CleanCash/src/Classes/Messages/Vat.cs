/*
 * Holds one VAT line as a class number plus a percentage and an amount, both kept as the raw XML
 * strings and parsed to decimal on every read using Swedish number rules. A comma is therefore the
 * decimal separator, so "25,00" reads as 25.00.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages
{
  [Serializable]
  [XmlRoot("Vat", Namespace = Common.Xmlns)]
  public class Vat
  {
    static readonly CultureInfo _cultureInfo = CultureInfo.GetCultureInfo("sv-se");

    [XmlElement]
    public int Class;

    [XmlElement("Percentage")]
    public string __Percentage;

    public decimal Percentage
    {
      get
      {
        return decimal.Parse(__Percentage, NumberStyles.Float, _cultureInfo);
      }
    }

    [XmlElement("Amount")]
    public string __Amount;

    public decimal Amount
    {
      get
      {
        return decimal.Parse(__Amount, NumberStyles.Currency, _cultureInfo.NumberFormat);
      }
    }
  }
}
