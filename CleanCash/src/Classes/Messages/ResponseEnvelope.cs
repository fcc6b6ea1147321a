/*
 * XML response wrapper holding a type name and a data array whose items are written under element
 * names chosen by their runtime class. The public constructor wraps exactly one message.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages
{
	[Serializable]
	[XmlRoot( "response", Namespace = "http://www.bralanex.se/xccsp" )]
	public class ResponseEnvelope
	{
		[XmlElement("type")]
		public string Type;

		/// <summary>
		/// An item whose class is not listed here makes XmlSerializer fail when serializing.
		/// </summary>
		[XmlArray("data")]
		[XmlArrayItem( ElementName = "FaultInfo", Type = typeof( FaultInfo ) )]
		[XmlArrayItem(ElementName = "LicenseInfo", Type = typeof(LicenseInfo))]
		[XmlArrayItem(ElementName = "Identity", Type = typeof(Identity))]
		[XmlArrayItem(ElementName = "Status", Type = typeof(Status))]
		[XmlArrayItem(ElementName = "RegisterResult", Type = typeof(RegisterResult))]
		public ResponseMessage[] Data;

		// default constructor plumbing
		protected ResponseEnvelope()
		{
			// XmlSerializer needs a parameterless constructor to exist on the type; callers must
			// use the two-argument constructor instead.
			throw new NotSupportedException("Do not use this constructor");
		}

		public ResponseEnvelope(string type, ResponseMessage data)
		{
			if (String.IsNullOrEmpty(type)) throw new ArgumentNullException("type");
			if (data == null) throw new ArgumentNullException( "data" );

			Type = type;
			Data = new ResponseMessage[] { data };
		}

		/// <summary>
		/// Serialize this object into an XML-stream
		/// </summary>
		/// <param name="writer"></param>
		public virtual void Serialize( XmlWriter writer )
		{
			if( writer == null ) throw new ArgumentNullException( "writer" );

			// Built from GetType(), so a derived envelope is serialized with its own members and
			// root.
			var serializer = new XmlSerializer( GetType( ) );
			serializer.Serialize( writer, this );
		}
	}
}
