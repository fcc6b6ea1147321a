/*
 * Holds helpers that the other fixtures share: a free loopback port, an HTTP sender that returns
 * error statuses instead of throwing, and a self-signed certificate made with openssl. It also
 * holds one test of the /xccsp endpoint. SetUp installs a CcsContext with an empty routing table
 * and a single digest rule for user kassa, so an authenticated status request gets through and
 * then finds no route.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CleanCash.Classes;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    /// <summary>
    /// Requests through the service's own Http class, as the service builds it.
    /// </summary>
    [TestFixture]
    public class HttpTest
    {
        public const string StatusRequestXml =
            "<request xmlns=\"http://www.bralanex.se/xccsp\"><type>RequestStatus</type><data><StatusRequest>" +
            "<PosId>pos1</PosId><OrgNo>5566778899</OrgNo></StatusRequest></data></request>";

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped at
            // once so the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// POSTs a body (form-encoded when contentType says so) with digest credentials when a
        /// user is given; returns the status code and the body.
        /// </summary>
        public static HttpStatusCode Send(string method, string url, string body, string user, string password, out string answer,
                                          string contentType = "text/xml")
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Every request opens and closes its own connection.
            request.KeepAlive = false;
            if (user != null)
                request.Credentials = new NetworkCredential(user, password);
            if (body != null)
            {
                request.ContentType = contentType;
                var bytes = Encoding.UTF8.GetBytes(body);
                // The length is the UTF-8 byte count, not the string length. For example, "å" is
                // one char but two bytes.
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                // GetResponse throws a WebException for 4xx and 5xx statuses. The response
                // attached to the exception is used instead, so callers can assert the status.
                // Only a failure with no response at all, such as a refused connection, is
                // rethrown.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = (HttpWebResponse)e.Response;
                if (response == null)
                    throw;
            }
            // The body is read to the end before the response is disposed.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                answer = reader.ReadToEnd();
                return response.StatusCode;
            }
        }

        private Http _http;

        [SetUp]
        public void SetUp()
        {
            CcsContext.ClearCurrent();
            // One digest rule with user kassa, password secret, role pos and pos id pos1. The
            // context's other parts are left null.
            var security = new SecurityManager(new[] { new SecurityRule(AuthenticationMethod.Digest, new[] { "pos1" }, "kassa", "secret", "pos") });
            CcsContext.SetCurrent(new CcsContext(null, null, null, new RoutingTable(), security, null, null));
        }

        [TearDown]
        public void TearDown()
        {
            // _http is set only inside the test, so it is null when SetUp ran but the test failed
            // before creating it.
            if (_http != null)
                _http.Dispose();
            CcsContext.ClearCurrent();
        }

        [Test]
        public void Xccsp_RequiresDigestCredentialsOfAPosUser()
        {
            int port = FreePort();
            _http = new Http(port, null, false, false);
            _http.Start();
            var url = "http://127.0.0.1:" + port + "/xccsp";
            string answer;

            // A missing password and a wrong password both give 401. Only the right digest
            // credentials reach the handler.
            Assert.AreEqual(HttpStatusCode.Unauthorized, Send("POST", url, StatusRequestXml, null, null, out answer));
            Assert.AreEqual(HttpStatusCode.Unauthorized, Send("POST", url, StatusRequestXml, "kassa", "wrong", out answer));
            Assert.AreEqual(HttpStatusCode.OK, Send("POST", url, StatusRequestXml, "kassa", "secret", out answer));
            StringAssert.Contains("<response", answer);
            StringAssert.Contains("<Code>7</Code>", answer); // RouteNotFound: the table is empty
        }

        /// <summary>
        /// Makes a self-signed PKCS#12 file for localhost with openssl; returns its path.
        /// </summary>
        public static string MakeCertificate(string dir, string password)
        {
            var p12 = Path.Combine(dir, "server.p12");
            // Writes an unencrypted RSA key (-nodes) and a certificate for CN=localhost, valid for
            // two days, into dir.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout " + dir + "/key.pem -out " + dir + "/cert.pem");
            // Packs key and certificate into server.p12 under the given password, choosing the
            // SHA1 and 3DES algorithms explicitly for key, certificate and MAC.
            Run("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:" + password +
                " -inkey " + dir + "/key.pem -in " + dir + "/cert.pem -out " + p12);
            return p12;
        }

        private static void Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is read to the end before WaitForExit, so a full pipe cannot block
            // the child while the test waits. A non-zero exit code fails the test with the command
            // line as the message.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.AreEqual(0, process.ExitCode, file + " " + arguments);
        }
    }
}
