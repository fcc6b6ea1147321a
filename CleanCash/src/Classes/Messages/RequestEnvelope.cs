/*
 * Maps the XML request envelope, with root "request" in the Common.Xmlns namespace, to a type
 * string and a data array. Each element of the array becomes a Receipt, IdentityRequest,
 * LicenseRequest or StatusRequest according to its element name. Either Deserialize overload
 * produces the envelope, and GetRequestMessage then extracts its single message.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages
{
  [Serializable]
  [XmlRoot("request", Namespace = Common.Xmlns)]
  public class RequestEnvelope
  {
    [XmlElement("type")]
    public string Type;

    [XmlArray("data")]
    [XmlArrayItem(ElementName = "Receipt", Type = typeof(Receipt))]
    [XmlArrayItem(ElementName = "IdentityRequest", Type = typeof(IdentityRequest))]
    [XmlArrayItem(ElementName = "LicenseRequest", Type = typeof(LicenseRequest))]
    [XmlArrayItem(ElementName = "StatusRequest", Type = typeof(StatusRequest))]
    public RequestMessage[] Data;

    public static RequestEnvelope Deserialize(string xml)
    {
      var xs = new XmlSerializer(typeof(RequestEnvelope));
      var sr = new StringReader(xml);
      return xs.Deserialize(XmlReader.Create(sr)) as RequestEnvelope;
    }

    public static RequestEnvelope Deserialize(XmlReader reader)
    {
      var xs = new XmlSerializer(typeof(RequestEnvelope));
      return xs.Deserialize(reader) as RequestEnvelope;
    }

    public RequestMessage GetRequestMessage()
    {
      // Exactly one message is accepted; a missing data element, an empty array or two or more
      // messages all throw.
      if (Data == null || Data.Length != 1)
        throw new SerializationException("RequestEnvelope contains invalid data");

      return Data[0];
    }
  }
}
