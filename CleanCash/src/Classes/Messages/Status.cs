/*
 * Status response whose public fields are each serialized as an XML element of the same name: unit
 * id, firmware, type, installed licenses, main status and storage status.
 */
using System;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages {
    [Serializable]
    public class Status : ResponseMessage {
        [XmlElement]
        public string Id;

        [XmlElement]
        public string Firmware;

        [XmlElement]
        public int Type;

        [XmlElement]
        public int InstalledLicenses;

        /// <summary>
        /// Current MainStatus
        /// </summary>
        [XmlElement]
        public int MainStatus;

        [XmlElement]
        public int StorageStatus;
    }
}
