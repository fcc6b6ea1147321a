/*
 * A fault response whose code travels as the numeric Code element in __Code, while the Code
 * property converts it to and from FaultCode.
 */
using System;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages {
	[Serializable]
	public class FaultInfo:ResponseMessage {
		[XmlElement("Code")]
		public int __Code;

		[XmlElement()]
		public string ShortMessage;

        [XmlElement()]
        public string Message;

		[XmlIgnore()]
		public FaultCode Code { 
			get { return (FaultCode)__Code;}
			set { __Code = (int)value; }
		}
	}
}
