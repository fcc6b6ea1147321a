/*
 * NUnit tests that wrap each response payload in a ResponseEnvelope, serialize it and compare the
 * XML with an expected document. XmlCompare writes the envelope through an XmlWriter into a
 * StringWriter. Both texts then go through stripXml, which drops layout and spaces, removes the
 * standard xsi and xsd namespace declarations and rewrites the utf-16 declaration. A plain string
 * equality decides the result. Each test covers one payload type: fault, identity, license, status
 * and register result.
 */
using System.IO;
using System.Xml;
using CleanCash.Classes.Messages;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    [TestFixture]
    public class ResponseMessagesSerializationTests
    {
        /// <summary>
        /// Normalizes both sides the same way. Spaces are removed everywhere, even inside element
        /// text, so "R2.06 L25" and "R2.06L25" compare equal.
        /// </summary>
        private string stripXml(string xml)
        {
            // Remove formatting.
            xml = xml.Replace("\t", "");
            xml = xml.Replace("\n", "");
            xml = xml.Replace("\r", "");

            // Encoding is irrelevant.
            xml = xml.Replace("utf-16", "ISO-8859-1");

            // remove namespaces.
            xml = xml.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");
            // XmlSerializer adds the xsi and xsd declarations to the root by default; the expected
            // documents leave them out.
            xml = xml.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");

            // Don't take whitespace into account
            xml = xml.Replace(" ", "");

            return xml;
        }

        private bool XmlCompare(ResponseEnvelope envelope, string xml)
        {
            // Serialize message.
            var sw = new StringWriter();
            // The writer targets a StringWriter, so the serialized XML is available as a string
            // for stripXml.
            XmlWriter xw = XmlWriter.Create(sw);
            envelope.Serialize(xw);
            string s1 = stripXml(sw.ToString());
            string s2 = stripXml(xml);
            // After stripping, the compare is ordinal, so element order, names and text must match
            // exactly.
            return s1 == s2;
        }

        [Test]
        public void FaultTest()
        {
            // The initializer sets Message before ShortMessage, yet the expected XML has
            // ShortMessage first: element order comes from the serializer, not from the
            // initializer. FaultCode.InvalidData is expected to appear as 3.
            var envelope = new ResponseEnvelope("Fault", new FaultInfo
                                                              {
                                                                  Code = FaultCode.InvalidData,
                                                                  Message = "Parameter \"date\" invalid.",
                                                                  ShortMessage = "INV_DATA",
                                                              });

            Assert.IsTrue(XmlCompare(envelope, @"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <response xmlns=""http://www.bralanex.se/xccsp"">
                    <type>Fault</type>
                    <data>
                        <FaultInfo>
                            <Code>3</Code>
                            <ShortMessage>INV_DATA</ShortMessage>
                            <Message>Parameter ""date"" invalid.</Message>
                        </FaultInfo>
                    </data>
                </response>
            "));
        }

        [Test]
        public void IdentityResponseTest()
        {
            // Type 0 must still be written as an element, so a zero value is not left out.
            var response = new ResponseEnvelope("IdentityResponse", new Identity
                                                                        {
                                                                            Id = "RIHTT090100000001",
                                                                            Firmware = "P1.8.1.0",
                                                                            Type = 0
                                                                        });
            Assert.IsTrue(XmlCompare(response, @"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <response xmlns=""http://www.bralanex.se/xccsp"">
                    <type>IdentityResponse</type>
                    <data>
                        <Identity>
                            <Id>RIHTT090100000001</Id>
                            <Firmware>P1.8.1.0</Firmware>
                            <Type>0</Type>
                        </Identity>
                    </data>
                </response>"));
        }

        [Test]
        public void LicenseResponseTest()
        {
            // Status and TimeLeft are 0 here and must still appear as elements.
            var response = new ResponseEnvelope("LicenseResponse", new LicenseInfo
                                                                       {
                                                                           Id = "RIHTT090100000001",
                                                                           Status = 0,
                                                                           InstalledLicenses = 5,
                                                                           UnusedLicenses = 2,
                                                                           TimeLeft = 0
                                                                       });
            Assert.IsTrue(XmlCompare(response, @"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <response xmlns=""http://www.bralanex.se/xccsp"">
                    <type>LicenseResponse</type>
                    <data>
                        <LicenseInfo>
                            <Id>RIHTT090100000001</Id>
                            <Status>0</Status>
                            <InstalledLicenses>5</InstalledLicenses>
                            <UnusedLicenses>2</UnusedLicenses>
                            <TimeLeft>0</TimeLeft>
                        </LicenseInfo>
                    </data>
                </response>"));
        }

        [Test]
        public void StatusResponseTest()
        {
            // Firmware contains a space, which stripXml removes on both sides before comparing.
            var response = new ResponseEnvelope("StatusResponse", new Status
                                                                       {
                                                                           Id = "RIHTT090100000001",
                                                                           Firmware = "R2.06 L25",
                                                                           Type = 2,
                                                                           InstalledLicenses = 25,
                                                                           MainStatus = 0,
                                                                           StorageStatus = 0
                                                                       });
            Assert.IsTrue(XmlCompare(response, @"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <response xmlns=""http://www.bralanex.se/xccsp"">
                    <type>StatusResponse</type>
                    <data>
                        <Status>
                          <Id>RIHTT090100000001</Id>
                          <Firmware>R2.06 L25</Firmware>
                          <Type>2</Type>
                          <InstalledLicenses>25</InstalledLicenses>
                          <MainStatus>0</MainStatus>
                          <StorageStatus>0</StorageStatus>
                        </Status>
                    </data>
                </response>"));
        }

        [Test]
        public void RegisterReceiptResponseTest()
        {
            // The expected XML wraps the payload in a RegisterResult element holding its four
            // fields in declaration order, and the Code value is carried as plain text.
            var response = new ResponseEnvelope("RegisterReceiptResponse", new RegisterResult
                                                                               {
                                                                                   Code = "CBFHA2CMWCPMSOLIMIE76RAOUSLGGZRH;TWDHQU6KK36WEBIEK2NN4YTQBW",
                                                                                   UnitId = "RIHTT090100000001",
                                                                                   UnitMainStatus = 0,
                                                                                   UnitStorageStatus = 0
                                                                               });

            Assert.IsTrue(XmlCompare(response, @"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <response xmlns=""http://www.bralanex.se/xccsp"">
                    <type>RegisterReceiptResponse</type>
                    <data>
                        <RegisterResult>
                            <Code>CBFHA2CMWCPMSOLIMIE76RAOUSLGGZRH;TWDHQU6KK36WEBIEK2NN4YTQBW</Code>
                            <UnitId>RIHTT090100000001</UnitId>
                            <UnitMainStatus>0</UnitMainStatus>
                            <UnitStorageStatus>0</UnitStorageStatus>
                        </RegisterResult>
                    </data>
                </response>"));
        }
    }
}
