/*
 * Status request message bound to the StatusRequest element, adding nothing to RequestMessage.
 */
using System;

namespace CleanCash.Classes.Messages
{
	[Serializable]
	[System.Xml.Serialization.XmlRoot("StatusRequest", Namespace = "http://www.bralanex.se/xccsp")]
	public class StatusRequest : RequestMessage
	{
	}
}
