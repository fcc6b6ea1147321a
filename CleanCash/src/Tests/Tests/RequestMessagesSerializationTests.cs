/*
 * Checks that RequestEnvelope.Deserialize turns XML request documents into envelopes with the
 * right type text and data items. Each test passes a full request in the xccsp namespace with an
 * ISO-8859-1 declaration and asserts on the result; the receipt test also checks how dates and
 * comma-decimal amounts are parsed. RequestEnvelopeTest and StatusRequestTest deserialize the same
 * document, and the second also checks the item's class.
 */
using CleanCash.Classes.Messages;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
	[TestFixture]
	public class RequestMessagesSerializationTests
	{
		[Test]
		public void RequestEnvelopeTest()
		{
			// The document is a verbatim string, so doubled quotes become single quotes and the
			// indentation is part of the XML text.
			const string xml =
			@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <request xmlns=""http://www.bralanex.se/xccsp"">
                    <type>RequestStatus</type>
                    <data>
                        <StatusRequest>
                            <PosId>Kassa 1</PosId>
                            <OrgNo>5566778899</OrgNo>
                        </StatusRequest>
                    </data>
                </request>
            ";

			var req = RequestEnvelope.Deserialize(xml);

			Assert.IsNotNull(req);
			// The arguments are in actual, expected order; equality is symmetric, so only the
			// labels in the failure message are swapped.
			Assert.AreEqual(req.Type, "RequestStatus");
			Assert.IsNotNull(req.Data);
		}

		[Test]
		public void RegisterReceiptTest()
		{
			// A receipt with two Vat entries, with amounts written using a comma as the decimal
			// separator.
			const string xml =
			@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <request xmlns=""http://www.bralanex.se/xccsp"">
                    <type>RegisterReceipt</type>
                    <data>
                        <Receipt>
                            <IsNewSession>1</IsNewSession>
                            <SerialNo>1</SerialNo>
                            <Date>200908011015</Date>
                            <ReceiptId>6937</ReceiptId>
                            <PosId>Kassa 1</PosId>
                            <OrgNo>5566778899</OrgNo>
                            <ReceiptTotal>15,10</ReceiptTotal>
                            <NegativeTotal>5,00</NegativeTotal>
                            <ReceiptType>normal</ReceiptType>
                            <VatList>
                                <Vat>
                                    <Class>1</Class>
                                    <Percentage>25,00</Percentage>
                                    <Amount>4,00</Amount>
                                </Vat>
                                <Vat>
                                    <Class>2</Class>
                                    <Percentage>12,00</Percentage>
                                    <Amount>0,54</Amount>
                                </Vat>
                            </VatList>
                        </Receipt>
                    </data>
                </request>
            ";
			var req = RequestEnvelope.Deserialize(xml);

			Assert.IsNotNull(req);
			Assert.AreEqual("RegisterReceipt", req.Type);
			Assert.IsNotNull(req.Data);
			// IsNotEmpty fails for an empty array, so Data[0] below exists.
			Assert.IsNotEmpty(req.Data);
			// The Receipt element, the only data item, yields a Receipt object.
			Assert.IsInstanceOf(typeof(Receipt), req.Data[0]);
			var r = (Receipt) req.Data[0];
			// The date text 200908011015 is expected as year, month, day, hour and minute:
			// 2009-08-01 10:15.
			Assert.AreEqual(new System.DateTime(2009, 8, 1, 10, 15, 0), r.Date);
			// decimal(low, mid, high, negative, scale): 1510 at scale 2 is 15.10, the value of
			// '15,10'.
			Assert.AreEqual(new decimal(1510, 0, 0, false, (byte) 2), r.ReceiptTotal); 
			// 50 at scale 1 is 5.0; decimal equality ignores scale, so it matches 5,00 read as
			// 5.00.
			Assert.AreEqual(new decimal(50, 0, 0, false, (byte) 1), r.NegativeTotal);
			// Both Vat elements are read into VatList.
			Assert.AreEqual(2, r.VatList.Length);
			// 2500 at scale 2 is 25.00, the first Vat's percentage.
			Assert.AreEqual(new decimal(2500, 0, 0, false, (byte) 2), r.VatList[0].Percentage);
			// 54 at scale 2 is 0.54, the second Vat's amount, so the array order follows the
			// document.
			Assert.AreEqual(new decimal(54, 0, 0, false, (byte) 2), r.VatList[1].Amount);
		}

		[Test]
		public void RequestIdentityTest()
		{
			const string xml =
			@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <request xmlns=""http://www.bralanex.se/xccsp"">
                    <type>RequestIdentity</type>
                    <data>
                        <IdentityRequest>
                            <PosId>Kassa 1</PosId>
                            <OrgNo>5566778899</OrgNo>
                        </IdentityRequest>
                    </data>
                </request>
            ";

			var req = RequestEnvelope.Deserialize(xml);

			Assert.IsNotNull(req);
			Assert.AreEqual(req.Type, "RequestIdentity");
			Assert.IsNotNull(req.Data);
			Assert.IsNotEmpty(req.Data);
			// The IdentityRequest element name selects the IdentityRequest class for the item.
			Assert.IsInstanceOf(typeof(IdentityRequest), req.Data[0]);
		}

		[Test]
		public void RequestLicenseInformationTest()
		{
			const string xml =
			@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <request xmlns=""http://www.bralanex.se/xccsp"">
                    <type>RequestLicenseInformation</type>
                    <data>
                        <LicenseRequest>
                            <PosId>Kassa 1</PosId>
                            <OrgNo>5566778899</OrgNo>
                        </LicenseRequest>
                    </data>
                </request>
            ";
			var req = RequestEnvelope.Deserialize(xml);

			Assert.IsNotNull(req);
			Assert.AreEqual(req.Type, "RequestLicenseInformation");
			Assert.IsNotNull(req.Data);
			Assert.IsNotEmpty(req.Data);
			// As above, the LicenseRequest element maps to its own class.
			Assert.IsInstanceOf(typeof(LicenseRequest), req.Data[0]);
		}

		[Test]
		public void StatusRequestTest()
		{
			const string xml =
			@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
                    <request xmlns=""http://www.bralanex.se/xccsp"">
                    <type>RequestStatus</type>
                    <data>
                        <StatusRequest>
                            <PosId>Kassa 1</PosId>
                            <OrgNo>5566778899</OrgNo>
                        </StatusRequest>
                    </data>
                </request>
            ";
			var req = RequestEnvelope.Deserialize(xml);

			Assert.IsNotNull(req);
			Assert.AreEqual(req.Type, "RequestStatus");
			Assert.IsNotNull(req.Data);
			Assert.IsNotEmpty(req.Data);
			// Unlike RequestEnvelopeTest, this test also checks that the item is a StatusRequest.
			Assert.IsInstanceOf(typeof(StatusRequest), req.Data[0]);
		}
	}
}
