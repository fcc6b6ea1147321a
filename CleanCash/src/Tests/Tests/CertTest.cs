using System.Linq;
using NUnit.Framework;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.Security;

namespace CleanCash.Tests.Tests
{
    [TestFixture]
    [Explicit("Needs certificate files on Windows paths and tests no project code")]
    public class CertTest
    {
        /// <summary>
        /// Needs the certificate files at fixed paths on the local disk. A .cer file has no private
        /// key, and a plain X509Certificate loaded from a .p12 is also expected to fail as a server
        /// certificate.
        /// </summary>
        [Test]
        public void Test()
        {
            var cert = new X509Certificate2(@"C:\Users\developer\Documents\Certificates\CleanCashServer\localhost.cer");
            Assert.IsFalse(cert.HasPrivateKey);
            try
            {
                TestCert(cert);
                // The catch below lets the failure of Assert.Fail through.
                Assert.Fail("Did not throw exception");
            }
            catch (System.Exception e) when (!(e is AssertionException))
            { }

            cert = new X509Certificate2(@"C:\Users\developer\Documents\Certificates\CleanCashServer\CleanCashServerCert.p12", "<server-certificate-password>");
            Assert.IsTrue(cert.HasPrivateKey);
            TestCert(cert);

            var icert = new X509Certificate(@"C:\Users\developer\Documents\Certificates\CleanCashServer\localhost.p12", "<localhost-certificate-password>");
            try
            {
                TestCert(icert);
                Assert.Fail("Did not throw exception");
            }
            catch (System.Exception e) when (!(e is AssertionException))
            { }

            cert = new X509Certificate2(@"C:\Users\developer\Documents\Certificates\CleanCashServer\localhost.p12", "<localhost-certificate-password>");
            Assert.IsTrue(cert.HasPrivateKey);
            TestCert(cert);

            cert = new X509Certificate2(@"C:\Users\developer\Documents\Certificates\CleanCashServer\localhost.pfx", "<localhost-certificate-password>");
            Assert.IsTrue(cert.HasPrivateKey);
            TestCert(cert);
        }

        /// <summary>
        /// Opens a TLS handshake on local port 8081, with this thread as server and a second thread
        /// as client; the port must be free. The client thread has ended when this returns.
        /// </summary>
        private void TestCert(X509Certificate cert)
        {
            var server = new TcpListener(IPAddress.Any, 8081);
            server.Start();

            // Gives the listener time to come up before the client thread connects.
            Thread.Sleep(500);

            var thread = new Thread(new ThreadStart(clientThread));
            try
            {
                thread.Start();
                using (var client = server.AcceptTcpClient())
                {
                    var ssl = new SslStream(client.GetStream(), false);
                    ssl.AuthenticateAsServer(cert);
                }
            }
            finally
            {
                server.Stop();
                thread.Join();
            }
        }

        /// <summary>
        /// The server side's outcome is the test's result, so the client's own failure, which
        /// follows the server's, is caught here and not left to end the test run.
        /// </summary>
        private static void clientThread()
        {
            try
            {
                using (var client = new TcpClient("localhost", 8081))
                {
                    using (var sslStream = new SslStream(client.GetStream()))
                    {
                        // The certificate's subject must match localhost and the certificate must be
                        // trusted, or the handshake fails.
                        sslStream.AuthenticateAsClient("localhost");
                    }
                }
            }
            catch (System.Exception)
            { }
        }
    }
}
