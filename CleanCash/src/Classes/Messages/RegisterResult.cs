/*
 * Response payload for a registered receipt, carrying the returned code, unit id and the unit's
 * main and storage status as XML elements.
 */
using System;
using System.Xml.Serialization;

namespace CleanCash.Classes.Messages
{
    [Serializable]
    public class RegisterResult : ResponseMessage
    {
        [XmlElement]
        public string Code;

        [XmlElement]
        public string UnitId;

        [XmlElement]
        public int UnitMainStatus;

        [XmlElement]
        public int UnitStorageStatus;

        public RegisterResult()
        {
        }
    }
}
