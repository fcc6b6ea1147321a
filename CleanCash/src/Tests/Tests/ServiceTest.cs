/*
 * Drives the service end to end through ServiceRunner: Request and Receipt build XML request
 * bodies as strings, the tests post them, and then they match substrings or regular expressions in
 * the reply or in the service log. ServiceTest shares one runner across all its tests, creating it
 * once before them and disposing it once after, so a test that changes unit state must put it
 * back. ServiceLifecycleTest makes a fresh runner in each test, because those tests stop the
 * service or rewrite the file at ServiceRunner.ConfigPath. Across the tests, pos1 is answered by
 * the unit with MultiUserId and pos2 by the unit with TypeAId.
 */
using System.Net;
using System.Net.Sockets;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    /// <summary>
    /// The point-of-sale jobs against the service as its users run it.
    /// </summary>
    [TestFixture]
    public class ServiceTest
    {
        /// <summary>
        /// Set in Start and disposed in Stop, so every test in this fixture posts to the same
        /// running service.
        /// </summary>
        private ServiceRunner _service;

        /// <summary>
        /// Joins the parts without escaping them, so fields must already be well-formed XML. For
        /// example, Request("RequestStatus", "StatusRequest", "pos1") gives a request whose type
        /// element holds RequestStatus and whose data element holds a StatusRequest element, which
        /// contains PosId pos1, the default OrgNo and nothing more.
        /// </summary>
        public static string Request(string type, string message, string posId, string orgNo = "5566778899", string fields = "")
        {
            return "<request xmlns=\"http://www.bralanex.se/xccsp\"><type>" + type + "</type><data><" + message + "><PosId>" + posId +
                   "</PosId><OrgNo>" + orgNo + "</OrgNo>" + fields + "</" + message + "></data></request>";
        }

        /// <summary>
        /// Every field is fixed except posId, so two receipts differ only in which point of sale
        /// sends them; amounts are written with a decimal comma.
        /// </summary>
        public static string Receipt(string posId)
        {
            return Request("RegisterReceipt", "Receipt", posId, "5566778899",
                "<IsNewSession>1</IsNewSession><SerialNo>1</SerialNo><Date>200908011015</Date><ReceiptId>6937</ReceiptId>" +
                "<ReceiptTotal>15,10</ReceiptTotal><NegativeTotal>5,00</NegativeTotal><ReceiptType>normal</ReceiptType>" +
                "<VatList><Vat><Class>1</Class><Percentage>25,00</Percentage><Amount>4,00</Amount></Vat></VatList>");
        }

        [OneTimeSetUp]
        public void Start()
        {
            _service = new ServiceRunner();
        }

        [OneTimeTearDown]
        public void Stop()
        {
            _service.Dispose();
        }

        [Test]
        public void RegisterReceipt_OnMultiUserAndTypeAUnits_ReturnsControlCodes()
        {
            // The same receipt is sent from pos1 and then pos2, and each reply must name a
            // different unit while still carrying a code.
            var v2 = _service.Post(Receipt("pos1"));
            StringAssert.Contains("<type>RegisterReceiptResponse</type>", v2);
            // The code must be exactly 40 characters of digits and upper-case A to F.
            StringAssert.IsMatch("<Code>[0-9A-F]{40}</Code>", v2);
            StringAssert.Contains("<UnitId>" + ServiceRunner.MultiUserId + "</UnitId>", v2);

            var v1 = _service.Post(Receipt("pos2"));
            StringAssert.IsMatch("<Code>[0-9A-F]{40}</Code>", v1);
            StringAssert.Contains("<UnitId>" + ServiceRunner.TypeAId + "</UnitId>", v1);
        }

        [Test]
        public void RequestStatus_ReturnsStatusResponse()
        {
            // The status reply for pos1 must name the multi-user unit and report 5 installed
            // licenses.
            var answer = _service.Post(Request("RequestStatus", "StatusRequest", "pos1"));
            StringAssert.Contains("<type>StatusResponse</type>", answer);
            StringAssert.Contains("<Id>" + ServiceRunner.MultiUserId + "</Id>", answer);
            StringAssert.Contains("<InstalledLicenses>5</InstalledLicenses>", answer);
        }

        [Test]
        public void RequestIdentity_ReturnsIdentityResponse()
        {
            // The identity reply for pos2 must name the TypeAId unit with Type 0.
            var answer = _service.Post(Request("RequestIdentity", "IdentityRequest", "pos2"));
            StringAssert.Contains("<type>IdentityResponse</type>", answer);
            StringAssert.Contains("<Id>" + ServiceRunner.TypeAId + "</Id>", answer);
            StringAssert.Contains("<Type>0</Type>", answer);
        }

        [Test]
        public void RequestLicenseInformation_IsAnUnknownRequest()
        {
            // This type gets Fault code 2, the same code that the unknown type RequestNothing gets
            // in Faults.
            var answer = _service.Post(Request("RequestLicenseInformation", "LicenseRequest", "pos1"));
            StringAssert.Contains("<type>Fault</type>", answer);
            StringAssert.Contains("<Code>2</Code>", answer);
        }

        [Test]
        public void Faults()
        {
            // The XML is cut off inside the closing type tag, and the reply is code 3.
            StringAssert.Contains("<Code>3</Code>", _service.Post("<request><type>RequestStatus</type"));
            // pos3 sent with an OrgNo other than the default gets code 7.
            StringAssert.Contains("<Code>7</Code>", _service.Post(Request("RequestStatus", "StatusRequest", "pos3", "1111111111")));
            StringAssert.Contains("<Code>2</Code>", _service.Post(Request("RequestNothing", "StatusRequest", "pos1")));
            StringAssert.Contains("<Code>99</Code>", _service.Post(Request("RequestStatus", "StatusRequest", "pos9")));
            // pos4 also gets code 3, so only the "Access denied" text tells this reply apart from
            // the one for cut-off XML.
            var denied = _service.Post(Request("RequestStatus", "StatusRequest", "pos4"));
            StringAssert.Contains("<Code>3</Code>", denied);
            StringAssert.Contains("Access denied", denied);
        }

        [Test]
        public void HttpRequests_AreLogged()
        {
            _service.Post(Request("RequestStatus", "StatusRequest", "pos1"));
            // The request logger's line for the POST must appear in the service log.
            _service.WaitForLog("CleanCash.Classes.HttpLogWriter - POST /xccsp");
        }

        [Test]
        public void StatusCheckWorker_LogsStatusChange()
        {
            // The finally block sets status 0 again even when the wait fails, so later tests on
            // the shared runner don't start from the error status.
            _service.MultiUser.Command("status 3 E1");
            try
            {
                _service.WaitForLog("Unit: " + ServiceRunner.MultiUserId + " Status: Error StatusList: E1");
            }
            finally
            {
                _service.MultiUser.Command("status 0");
            }
        }
    }

    /// <summary>
    /// Jobs that start, stop or restart the service.
    /// </summary>
    [TestFixture]
    public class ServiceLifecycleTest
    {
        [Test]
        public void StartAndStop()
        {
            using (var service = new ServiceRunner())
            {
                // The startup log line pairs the multi-user unit's link with its unit id.
                StringAssert.Contains("Port: " + service.MultiUser.Link + " Unit: " + ServiceRunner.MultiUserId, service.Log());
                service.Stop();
                StringAssert.Contains("Service stopped", service.Log());
                // A refused connection after Stop shows that nothing listens on the port any more.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", service.Port));
            }
        }

        [Test]
        public void ConfigChange_RestartsServiceInProcess()
        {
            using (var service = new ServiceRunner())
            {
                // A config that fails to start leaves the service watching for the next change.
                System.IO.File.WriteAllText(ServiceRunner.ConfigPath, service.Config(service.Port, "").Replace("FlowControl=\"None\"", "FlowControl=\"Bogus\""));
                // The config is a valid one except for an unknown FlowControl value, which is
                // enough to make the start fail.
                service.WaitForLog("Service failed to start");
                // The new watcher is set up just after that line is logged.
                System.Threading.Thread.Sleep(1000);
                // A new free port lets the log and the later post prove that the second config,
                // not the first, was loaded.
                int port = HttpTest.FreePort();
                System.IO.File.WriteAllText(ServiceRunner.ConfigPath, service.Config(port, ""));
                service.WaitForLog("Config file changed. Restarting service.", 2);
                service.WaitForLog("Service started at port " + port);
                StringAssert.Contains("<type>StatusResponse</type>", service.Post(ServiceTest.Request("RequestStatus", "StatusRequest", "pos1"), port: port));
            }
        }

        [Test]
        public void Https_FromConfig_AnswersOverTls()
        {
            using (var service = new ServiceRunner())
            {
                // The certificate is written next to the log file, and the config repeats its
                // password so the service can open it.
                var p12 = HttpTest.MakeCertificate(System.IO.Path.GetDirectoryName(service.LogFile), "p12pass");
                int port = HttpTest.FreePort();
                System.IO.File.WriteAllText(ServiceRunner.ConfigPath, service.Config(port, "HTTPS=\"true\" X509Certificate=\"" + p12 + "\" X509Password=\"p12pass\""));
                service.WaitForLog("Service started at port " + port + " using https.");
                // ServicePointManager settings apply to the whole process, so both are saved here
                // and restored in finally to keep later tests unaffected.
                var previous = ServicePointManager.ServerCertificateValidationCallback;
                var protocols = ServicePointManager.SecurityProtocol;
                // Any server certificate is accepted for these posts.
                ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                try
                {
                    StringAssert.Contains("<type>StatusResponse</type>",
                        service.Post(ServiceTest.Request("RequestStatus", "StatusRequest", "pos1"), port: port, scheme: "https"));
                    // A client that offers only TLS 1.0 gets no answer.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    // Post is expected to throw WebException when the TLS handshake gets no
                    // answer.
                    Assert.Throws<WebException>(() => service.Post(ServiceTest.Request("RequestStatus", "StatusRequest", "pos1"), port: port, scheme: "https"));
                }
                finally
                {
                    ServicePointManager.ServerCertificateValidationCallback = previous;
                    ServicePointManager.SecurityProtocol = protocols;
                }
            }
        }
    }
}
