/*
 * Request message adding no fields; only its XML root name and namespace set it apart.
 */
using System;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages {
    [Serializable]
    [XmlRoot("LicenseRequest", Namespace = Common.Xmlns)]    
    public class LicenseRequest : RequestMessage {
    }
}
