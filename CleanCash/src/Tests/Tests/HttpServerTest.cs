/*
 * Checks that HttpServer.Stop really closes the listener. A server serving embedded resources
 * under this test's namespace is started on port 88, and a TCP connect must succeed; after Stop, a
 * second connect must fail.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using HttpServer;
using HttpServer.HttpModules;
using log4net;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    [TestFixture]
    public class HttpServerTest
    {
        [Test]
        public void StopTest()
        {
            HttpServer.HttpServer http = new HttpServer.HttpServer();

            ResourceFileModule mod = new ResourceFileModule();
            mod.AddResources("/", Assembly.GetExecutingAssembly(), GetType().Namespace + ".public");
            http.Add(mod);

            http.Start(IPAddress.Any, 88);
            TcpClient c = new TcpClient("localhost", 88);
            c.Close();
            http.Stop();
            // A connection exception here is the pass case; a successful connect falls through to
            // Assert.Fail.
            try
            {
                c = new TcpClient("localhost", 88);
                c.Close();
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                return;
            }
            Assert.Fail("Did not stop");
        }
    }
}
