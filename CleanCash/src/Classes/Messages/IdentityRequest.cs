/*
 * An empty request message whose XML root is IdentityRequest in the common namespace.
 */
using System.Xml.Serialization;
using System;

namespace CleanCash.Classes.Messages {
    [XmlRoot("IdentityRequest", Namespace = Common.Xmlns)]
    [Serializable]
    public class IdentityRequest : RequestMessage {
    }
}
