/*
 * Defines the response payload types: an empty abstract base, plus license information and device
 * identity records whose fields are each serialized as an XML element named after the field.
 */
using System;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages
{
  [Serializable]
  public abstract class ResponseMessage
  {
  }

  [Serializable]
  public class LicenseInfo : ResponseMessage
  {
    [XmlElement]
    public string Id;

    [XmlElement]
    public int Status;

    [XmlElement]
    public int InstalledLicenses;

    [XmlElement]
    public int UnusedLicenses;

    [XmlElement]
    public int TimeLeft;
  }

  [Serializable]
  public class Identity : ResponseMessage
  {
    [XmlElement]
    public string Id;

    [XmlElement]
    public string Firmware;

    [XmlElement]
    public int Type;
  }
}
