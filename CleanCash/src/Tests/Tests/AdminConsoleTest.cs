/*
 * Tests the admin console and REST pages of one running Http instance from end to end. Start makes
 * the config file that ConfigurationFilesManager loads a symbolic link to the test domain's
 * config, builds the port manager, unit manager, routing table and security from it, places them
 * in CcsContext and starts Http on a free loopback port. Each test sends requests through
 * HttpTest.Send and checks the answer, the live objects in CcsContext.Current, or the config text
 * on disk that the console saves through the link. Every test shares the one server and config
 * file, so the tests that add users, ports or routes remove them again, and Stop writes back the
 * config text saved at setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using CleanCash.Classes;
using CleanCash.Classes.Config;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    /// <summary>
    /// The admin console through Http with the console switched on, as on Windows. The test
    /// domain's config file (App.config) is what ConfigurationManager reads; the file that
    /// ConfigurationFilesManager loads is linked to it, as the service's start command links them.
    /// </summary>
    [TestFixture]
    public class AdminConsoleTest
    {
        /// <summary>
        /// Identity the device script reports. The tests expect it on the status pages and as the
        /// destination of the domain config's pos1 route.
        /// </summary>
        private const string UnitId = "RIHTT000020000007";
        private DeviceStandIn _device;
        private ConfigurationFilesManager _manager;
        private IUnitManager _unitManager;
        private Http _http;
        /// <summary>
        /// Path of the domain config, which both ConfigurationManager and ConfigText read, and its
        /// text at setup, which Stop writes back.
        /// </summary>
        private string _domainConfig;
        private string _original;
        private string _url;

        [OneTimeSetUp]
        public void Start()
        {
            // This link path has to be the unit port the domain config lists;
            // DetailedStatistics_ShowsTheUnit and Rest_StatusUnitsAndRoutes expect it on the
            // pages.
            _device = new DeviceStandIn("/tmp/ccadmin-ttyMU", UnitId);
            _domainConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            _original = File.ReadAllText(_domainConfig);
            _manager = new ConfigurationFilesManager();
            // Removes the manager's file first because "ln -s" refuses an existing target name.
            // WaitForExit makes sure the link exists before Load runs.
            File.Delete(_manager.ExeConfigurationFileName);
            Process.Start("ln", "-s \"" + _domainConfig + "\" \"" + _manager.ExeConfigurationFileName + "\"").WaitForExit();
            // Creates an empty base file only when none exists, so an existing one is kept as it
            // is.
            if (!File.Exists(_manager.ExeConfigurationFileNameBase))
                File.WriteAllText(_manager.ExeConfigurationFileNameBase, "");

            var config = _manager.Load();
            IPortManager portManager;
            TimeSpan interval;
            ISecurityManager security;
            IRoutingTable routingTable;
            ((CleanCashConfigSection)config.GetSection("CleanCash")).Configure(out portManager, out _unitManager, out interval, out security);
            ((RouterConfigSection)config.GetSection("Router")).Configure(_unitManager, out routingTable);

            int port = HttpTest.FreePort();
            _url = "http://127.0.0.1:" + port;
            _http = new Http(port, null, false, true);
            // Sets the private _adminConsole flag to true through reflection, so the admin pages
            // are served whatever the constructor made of its arguments.
            typeof(Http).GetField("_adminConsole", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_http, true);
            CcsContext.ClearCurrent();
            // Clearing first means requests see only the context built here, not one left by
            // another fixture. This context holds the objects that the pages read and change.
            CcsContext.SetCurrent(new CcsContext(_http, portManager, _unitManager, routingTable, security, null, _manager));
            // Started only after the context is set, so the first request finds it.
            _http.Start();
        }

        [OneTimeTearDown]
        public void Stop()
        {
            _http.Dispose();
            _unitManager.Dispose();
            CcsContext.ClearCurrent();
            File.Delete(_manager.ExeConfigurationFileName);
            File.WriteAllText(_domainConfig, _original);
            _manager.Dispose();
            _device.Dispose();
        }

        /// <summary>
        /// A null user sends no credentials. Any status is returned rather than asserted.
        /// </summary>
        private HttpStatusCode Get(string path, string user, string password, out string answer)
        {
            return HttpTest.Send("GET", _url + path, null, user, password, out answer);
        }

        /// <summary>
        /// Always signs in as admin and requires 200 OK, with the answer as the failure message.
        /// The method parameter lets the REST test send DELETE with a form body.
        /// </summary>
        private string Post(string path, string form, string method = "POST")
        {
            string answer;
            Assert.AreEqual(HttpStatusCode.OK, HttpTest.Send(method, _url + path, form, "admin", "adminpw", out answer,
                "application/x-www-form-urlencoded"), answer);
            return answer;
        }

        /// <summary>
        /// Reads the domain config, which through the link holds whatever the console last saved.
        /// </summary>
        private string ConfigText()
        {
            return File.ReadAllText(_domainConfig);
        }

        [Test]
        public void Main_ShowsUnitsAndMissingRoutes()
        {
            string page;
            Assert.AreEqual(HttpStatusCode.OK, Get("/admin", "admin", "adminpw", out page), page);
            // Markers the page has to contain: the start page's name, the unit id as the whole
            // text of an element, and RIHTT000099999999 as a list item.
            StringAssert.Contains("CCServer-start", page);
            StringAssert.Contains(">" + UnitId + "<", page);
            StringAssert.Contains("<li>RIHTT000099999999</li>", page);
        }

        [Test]
        public void NonAdmin_IsRefused()
        {
            string page;
            // Without credentials the answer must be exactly 401. For the viewer and kassa users
            // any status other than 200 is accepted.
            Assert.AreEqual(HttpStatusCode.Unauthorized, Get("/admin", null, null, out page));
            Assert.AreNotEqual(HttpStatusCode.OK, Get("/admin/users", "viewer", "viewerpw", out page));
            Assert.AreNotEqual(HttpStatusCode.OK, Get("/admin", "kassa", "secret", out page));
        }

        [Test]
        public void Users_AddEditDelete()
        {
            string page;
            // The two roles values are saved joined with a comma, and the new user can then open
            // /admin.
            Post("/admin/users", "username=clerk&password=pw1&fullname=Clerk&posid=&roles=admin&roles=user&comment=&action=Add");
            StringAssert.Contains("Username=\"clerk\"", ConfigText());
            StringAssert.Contains("Roles=\"admin,user\"", ConfigText());
            Assert.AreEqual(HttpStatusCode.OK, Get("/admin", "clerk", "pw1", out page));

            Post("/admin/users", "username=clerk&password=pw2&fullname=Clerk&posid=&roles=admin&comment=&action=Edit");
            // After Edit, only the new password is accepted.
            Assert.AreEqual(HttpStatusCode.Unauthorized, Get("/admin", "clerk", "pw1", out page));
            Assert.AreEqual(HttpStatusCode.OK, Get("/admin", "clerk", "pw2", out page));

            Post("/admin/users", "username=clerk&action=Delete");
            // After Delete, the name appears nowhere in the config and the user is refused.
            StringAssert.DoesNotContain("clerk", ConfigText());
            Assert.AreEqual(HttpStatusCode.Unauthorized, Get("/admin", "clerk", "pw2", out page));
        }

        [Test]
        public void Ports_AddDeleteAndAutoDetect()
        {
            // The %2F escapes decode to /tmp/ccadmin-none. No device exists at that path, yet the
            // port must still be saved and appear in PortManager.Ports at 19200.
            Post("/admin/ports", "port=%2Ftmp%2Fccadmin-none&speed=19200&flowcontrol=None&action=Add");
            StringAssert.Contains("Port=\"/tmp/ccadmin-none\"", ConfigText());
            Assert.IsTrue(new System.Collections.Generic.List<PortInfo>(CcsContext.Current.PortManager.Ports()).Exists(p => p.Portname == "/tmp/ccadmin-none" && p.Speed == 19200));

            Post("/admin/ports", "port=%2Ftmp%2Fccadmin-none&action=Delete");
            StringAssert.DoesNotContain("/tmp/ccadmin-none", ConfigText());
            Assert.IsFalse(new System.Collections.Generic.List<PortInfo>(CcsContext.Current.PortManager.Ports()).Exists(p => p.Portname == "/tmp/ccadmin-none"));

            // Mono writes no attribute of a collection element, so the saved auto-detect option
            // cannot be read back here (on Unix no ports are detected either way).
            StringAssert.Contains("CCServer-ports", Post("/admin/ports", "action=options&autodetect=on"));
        }

        [Test]
        public void Routes_AddRenameDelete()
        {
            // An empty OrgId means the route matches on the pos id alone, which
            // GetDestination("pos5", "") then shows.
            Post("/admin/routes", "PosId=pos5&OrgId=&UnitId=" + UnitId + "&action=Add");
            Assert.AreEqual(UnitId, CcsContext.Current.RoutingTable.GetDestination("pos5", ""));

            // Rename moves every route of the unit, so both pos5 and the config's pos1 follow it.
            // Renaming back keeps pos1 pointing at UnitId for the other tests.
            Post("/admin/routes", "unitIdFrom=" + UnitId + "&unitIdTo=RIHTT000020000008&action=Rename");
            Assert.AreEqual("RIHTT000020000008", CcsContext.Current.RoutingTable.GetDestination("pos5", ""));
            Assert.AreEqual("RIHTT000020000008", CcsContext.Current.RoutingTable.GetDestination("pos1", ""));
            Post("/admin/routes", "unitIdFrom=RIHTT000020000008&unitIdTo=" + UnitId + "&action=Rename");

            // After Delete the lookup gives null, the config loses pos5, and the routes page is
            // returned.
            var page = Post("/admin/routes", "PosId=pos5&OrgId=&UnitId=" + UnitId + "&action=Delete");
            Assert.IsNull(CcsContext.Current.RoutingTable.GetDestination("pos5", ""));
            StringAssert.DoesNotContain("pos5", ConfigText());
            StringAssert.Contains("CCServer-routes", page);
        }

        [Test]
        public void ServerAndLogSettings_AreChangedAndShown()
        {
            // These settings change the listener and log entries of the shared config, so the
            // finally block writes the text back even when an assert fails.
            var original = ConfigText();
            try
            {
                StringAssert.Contains("CCServer-srv_settings", Post("/admin/serversettings", "port=18282&certfile=&certPassword=&adminConsole=on&statusCheckInterval=30"));
                StringAssert.Contains("Port=\"18282\"", ConfigText());
                StringAssert.Contains("StatusCheckInterval=\"30\"", ConfigText());

                // Empty fields stay unset. The checkbox value "on" for httpLog has to be saved as
                // Logging="True".
                var page = Post("/admin/logsettings", "fileAppenderFilename=%2Ftmp%2Fccadmin-other.log&rollingFileAppenderFilename=&rollingFileAppenderMaxFileSize=" +
                                                     "&rollingFileAppenderMaxRollBackups=&rollingFileAppenderThreshold=&eventLogAppenderThreshold=&httpLog=on");
                StringAssert.Contains("value=\"/tmp/ccadmin-other.log\"", page);
                StringAssert.Contains("<file value=\"/tmp/ccadmin-other.log\" />", ConfigText());
                StringAssert.Contains("Logging=\"True\"", ConfigText());
            }
            finally
            {
                File.WriteAllText(_domainConfig, original);
            }
        }

        [Test]
        public void DetailedStatistics_ShowsTheUnit()
        {
            string page;
            // The viewer user, refused on /admin/users, may still open detailed statistics. The
            // page must show the unit id and its port path in table cells.
            Assert.AreEqual(HttpStatusCode.OK, Get("/admin/detailedstatistics?unitid=" + UnitId, "viewer", "viewerpw", out page), page);
            StringAssert.Contains("<td>" + UnitId + "</td>", page);
            StringAssert.Contains("<td>/tmp/ccadmin-ttyMU</td>", page);
        }

        [Test]
        public void Rest_StatusUnitsAndRoutes()
        {
            string answer;
            // The REST paths need no credentials, and answers are XML with a UTF-8 declaration.
            Assert.AreEqual(HttpStatusCode.OK, Get("/rest/status", null, null, out answer));
            StringAssert.Contains("<unit id=\"" + UnitId + "\">0</unit>", answer);
            StringAssert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", answer);
            // Unknown status ids, ports and pos ids all answer 200 with an empty body rather than
            // an error status.
            foreach (var unknown in new[] { "/rest/status/RIHTT000000000099", "/rest/units/nosuchport", "/rest/routes/pos99" })
            {
                Assert.AreEqual(HttpStatusCode.OK, Get(unknown, null, null, out answer), unknown);
                Assert.AreEqual("", answer, unknown);
            }
            Get("/rest/units", null, null, out answer);
            StringAssert.Contains("<port>/tmp/ccadmin-ttyMU</port>", answer);
            Get("/rest/routes/pos1", null, null, out answer);
            StringAssert.Contains("<unitid>" + UnitId + "</unitid>", answer);

            // A POST to /rest/routes/pos6 adds the route and echoes it back. A DELETE to the same
            // path with the same form removes it from the table and from the config.
            StringAssert.Contains("<posid>pos6</posid>", Post("/rest/routes/pos6", "PosId=pos6&UnitId=" + UnitId));
            Assert.AreEqual(UnitId, CcsContext.Current.RoutingTable.GetDestination("pos6", ""));
            Post("/rest/routes/pos6", "PosId=pos6&UnitId=" + UnitId, "DELETE");
            Assert.IsNull(CcsContext.Current.RoutingTable.GetDestination("pos6", ""));
            StringAssert.DoesNotContain("pos6", ConfigText());
        }
    }
}
