/*
 * Serves the server's admin web pages. Each public string method checks the caller's role through
 * CcsContext.Current.SecurityManager. On a POST it then applies the form to the runtime
 * configuration through RuntimeConfigHelper, reads the configuration back and renders a template
 * through DoRender. Main and DetailedStatistics accept the user or admin role; the editing pages
 * need admin. The CleanCash section is read with ConfigurationManager.GetSection, while the Router
 * section comes from the file opened by ConfigurationFilesManager.Load. The parameterless
 * properties and Get methods give the pages certificate, port, unit, assembly and version data,
 * and pages rendered with this controller as "Controller" can reach them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using CleanCash.Classes.Config;
using HttpServer.MVC.Controllers;
using HttpServer.MVC.Rendering;
using log4net;

namespace CleanCash.Classes.Controllers
{
    public class AdminController : ViewController
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// GetAssemblies lists an assembly only when its full display name starts with one of these
        /// prefixes, compared case-insensitively.
        /// </summary>
        private static readonly string[] AssemblyPrefixes = new[] { "CleanCash", "HttpServer", "Fadd", "log4Net" };

        /// <summary>
        /// Result of CertificateStatus. Unknown means no certificate could be obtained. Error means
        /// now is outside NotBefore..NotAfter. Warning means expiry is less than
        /// DaysToWarnBeforeCertExpiry days away. Ok covers everything else.
        /// </summary>
        public enum CertStatus { Unknown, Ok, Warning, Error}
        /// <summary>
        /// Warning window in whole days: a certificate expiring in 20 days gives Warning, one
        /// expiring in 45 days gives Ok.
        /// </summary>
        const int DaysToWarnBeforeCertExpiry = 30;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdminController"/> class.
        /// </summary>
        /// <param name="mgr">The MGR.</param>
        public AdminController(TemplateManager mgr) : base(mgr)
        {
            DefaultMethod = "Main";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdminController"/> class.
        /// </summary>
        /// <param name="controller">The controller.</param>
        public AdminController(ViewController controller) : base(controller)
        {
        }
        
        ///<summary>
        /// Checks if the user it at least a user.
        ///</summary>
        ///<exception cref="SecurityException">If logged inn user isn't at least a user</exception>
        private static void CheckUser()
        {
            // Either role is enough, so an admin passes every check a user passes.
            if (!CcsContext.Current.SecurityManager.IsInAnyRole("user", "admin"))
                throw new SecurityException("Access denied");
        }

        ///<summary>
        /// Checks if the user is admin.
        ///</summary>
        ///<exception cref="SecurityException">If not admin.</exception>
        private static void CheckAdmin()
        {
            if (!CcsContext.Current.SecurityManager.IsInRole("admin"))
                throw new SecurityException("Access denied");
        }

        /// <summary>
        /// Passes args straight to Render; the call sites give them as name and value pairs. The
        /// page name is used only to label the log entry.
        /// </summary>
        private string DoRender(string page, params object[] args)
        {
            try
            {
                return Render(args);
            }
            catch (Exception ex)
            {
                Log.Error($"Rendering of page '{page}' failed.", ex);
                // throw; rethrows with the original stack trace, so the caller still sees the
                // rendering failure after it is logged.
                throw;
            }
        }

        ///<summary>
        /// Render Main-page.
        ///</summary>
        public string Main()
        {
            Log.Debug("Entering AdminController.Main()");
            CheckUser();

            // The unit list is copied while holding the manager's lock, so the slower per-unit
            // status checks below run without keeping the manager locked.
            List<IUnit> units;
            var unitManager = CcsContext.Current.UnitManager;
            lock (unitManager)
            {
                units = new List<IUnit>(unitManager.Units());
            }
            foreach (var unit in units)
            {
                // A failing unit doesn't stop the loop: CleanCashException is ignored and any
                // other exception is logged before the next unit is checked.
                try
                {
                    Log.DebugFormat ("Checking unit {0} status", unit.Id);
                    // Each unit is locked only for its own CheckStatus call.
                    lock (unit)
                    {
                        unit.CheckStatus ();
                    }
                }
                catch (CleanCashException)
                {
                }
                catch (Exception ex)
                {
                    Log.Error("Unit status check failed.", ex);
                }
            }

            // Holds the unit ids named by routes in the Router section that UnitManager doesn't
            // know, so the page can show routes that point at absent units.
            var missingUnitIds = new List<string>();

            // Load opens the executable's configuration file through OpenExeConfiguration on every
            // call, rather than using the cached ConfigurationManager sections.
            var configuration = CcsContext.Current.ConfigurationFilesManager.Load();
            var routerSection = configuration.GetSection("Router") as RouterConfigSection;
            // Without a Router section, missingUnitIds stays empty instead of failing.
            if (routerSection != null)
            {
                foreach (RouteElement route in routerSection.Routes)
                {
                    if (!UnitExists(route.UnitId))
                        missingUnitIds.Add(route.UnitId);
                }
            }

            Log.Debug("Rendering page");

            Title = "CCServer-start";

            // Units() is called again here, outside the lock, for the list the template shows.
            return DoRender("Main", "units", CcsContext.Current.UnitManager.Units(),"missingUnitIds", missingUnitIds, "Controller", this);
        }

        ///<summary>
        /// Render Users-page.
        ///</summary>
        public string Users()
        {
            CheckAdmin();

            // A GET only shows the list. A POST first applies the form, then falls through to the
            // same rendering.
            if (Request.Method == "POST")
            {
                string username = Request.Form["username"].Value;
                string password = Utility.NullStr(Request.Form["password"].Value);
                string displayName = Utility.NullStr(Request.Form["fullname"].Value);
                string posIds = Utility.NullStr(Request.Form["posid"].Value);
                var roles = Request.Form["roles"].Values;
                string comment = Utility.NullStr(Request.Form["comment"].Value);
                string action = Request.Form["action"].Value;
                // Only "Delete" and "Edit" are matched by name; any other action value goes to
                // AddUser.
                switch (action)
                {
                    case "Delete":
                        RuntimeConfigHelper.RemoveUser(username);
                        break;
                    case "Edit":
                        // When NullStr gives null for posid, null is passed on instead of a list.
                        // Otherwise the value goes through Utility.TrimSplit with ',' as
                        // separator.
                        RuntimeConfigHelper.EditUser(username, displayName, password, posIds == null ? null : Utility.TrimSplit(posIds, ','),  
                            new List<string>(roles).ToArray(), comment);
                        break;
                    default:
                        RuntimeConfigHelper.AddUser(username, displayName, password, posIds == null ? null : Utility.TrimSplit(posIds, ','), 
                            new List<string>(roles).ToArray(), comment);
                        break;
                }
            }

            // The section is read after any change, so the page shows what GetSection returns once
            // the helper has run.
            var section = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
            {
                return "No config";
            }

            Title = "CCServer-users";

            return DoRender("Users", "users", section.Authentication);
        }

        ///<summary>
        /// Part of manage ports-page. Used when adding new ports.
        ///</summary>
        public string Ports()
        {
            CheckAdmin();

            if (Request.Method == "POST")
            {
                string action = Request.Form["action"].Value;
                switch (action)
                {
                    case "options":
                        // Autodetection is turned on exactly when NullStr returns non-null for the
                        // autodetect field; its value is not inspected.
                        string autodetect = Utility.NullStr(Request.Form["autodetect"].Value);

                        bool isAutodetect = (autodetect != null);

                        RuntimeConfigHelper.SetPortsOptions(isAutodetect);
                        break;
                    case "Delete":
                        string portnameToDelete = Request.Form["port"].Value;
                        RuntimeConfigHelper.RemovePort(portnameToDelete);
                        break;
                    default:
                        string portname = Request.Form["port"].Value;
                        string speed = Utility.NullStr(Request.Form["speed"].Value);
                        string flowControl = Utility.NullStr(Request.Form["flowcontrol"].Value);
                        // flowcontrol must name a UnitFlow member, matched case-sensitively, or be
                        // a numeric value; anything else, including null, makes Enum.Parse throw
                        // before AddPort runs.
                        UnitFlow flow = (UnitFlow)Enum.Parse(typeof(UnitFlow), flowControl);
                        // When NullStr gives null for speed, AddPort receives null. A non-numeric
                        // speed makes int.Parse throw.
                        int? intSpeed =  speed == null ? (int?)null : int.Parse(speed);

                        RuntimeConfigHelper.AddPort(portname, intSpeed, flow);
                        break;
                }
            }

            var section = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
            {
                return "No config";
            }

            Title = "CCServer-ports";

            // The page receives the configured ports and the current autodetect flag, plus this
            // controller for GetConfigurablePorts and GetDetectedPorts.
            return DoRender("Ports", "Controller", this, "ports", section.Units, "autoDetect", section.Units.AutoDetect);
        }

        ///<summary>
        /// Render Routes-page.
        ///</summary>
        public string Routes()
        {
            CheckAdmin();

            if (Request.Method == "POST")
            {
                string posId = Utility.NullStr(Request.Form["PosId"].Value);
                string orgId = Utility.NullStr(Request.Form["OrgId"].Value);
                string unitId = Request.Form["UnitId"].Value;
                // unitIdFrom and unitIdTo are read on every POST, but only the Rename action uses
                // them.
                string unitIdFrom = Request.Form["unitIdFrom"].Value;
                string unitIdTo = Request.Form["unitIdTo"].Value;

                string action = Request.Form["action"].Value;
                switch (action)
                {
                    case "Delete":
                        RuntimeConfigHelper.RemoveRoute(posId, orgId, unitId);
                        break;
                    case "Rename":
                        // Rename takes the old and new unit id; Delete and the default add use the
                        // PosId, OrgId and UnitId fields instead.
                        RuntimeConfigHelper.BatchRenameRoute(unitIdFrom, unitIdTo);
                        break;
                    default:
                        RuntimeConfigHelper.AddRoute(posId, orgId, unitId);
                        break;
                }
            }

            // As in Main, routes come from the file opened by Load, not from
            // ConfigurationManager.GetSection.
            Configuration configuration = CcsContext.Current.ConfigurationFilesManager.Load();
            var section = configuration.GetSection("Router") as RouterConfigSection;
            if (section == null)
            {
                return "No routes";
            }

            Title = "CCServer-routes";

            return DoRender("Routes", "routes", section.Routes, "Controller", this);
        }


        ///<summary>
        /// Render ServerSettings-page.
        ///</summary>
        public string ServerSettings()
        {
            CheckAdmin();

            // The section is checked before the POST is applied, so nothing changes when the
            // CleanCash section is missing.
            var section = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
            {
                return "No config";
            }

            if (Request.Method == "POST")
            {
                string port = Request.Form["port"].Value;
                string https = Utility.NullStr(Request.Form["https"].Value);
                string cert = Request.Form["certfile"].Value;
                string certPassword = Request.Form["certPassword"].Value;
                string adminConsole = Utility.NullStr(Request.Form["adminConsole"].Value);

                string statusCheckInterval = Request.Form["statusCheckInterval"].Value;

                // Both integers are parsed before either helper call. An empty or non-numeric port
                // or interval makes int.Parse throw, and neither setting is changed.
                int iPort = int.Parse(port);
                // The https and adminConsole flags count as set whenever NullStr gives non-null.
                bool useHttps = (https != null);
                bool useConsole = (adminConsole != null);
                int iInterval = int.Parse(statusCheckInterval);

                RuntimeConfigHelper.ChangeHttpSettings(iPort, useHttps, cert, certPassword, useConsole);
                RuntimeConfigHelper.ChangePortDefaults(iInterval);
            }

            // Read again after the helper calls, so the rendered values reflect what GetSection
            // returns after the change.
            section = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
            {
                return "No config";
            }

            Title = "CCServer-srv_settings";

            return DoRender("ServerSettings", "httpConfig", section.HttpListener, "unitDefaults", section.UnitDefaults);
        }

        ///<summary>
        /// Render LogSettings-page.
        ///</summary>
        public string LogSettings()
        {
            CheckAdmin();

            var section = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
            {
                return "No config";
            }

            if (Request.Method == "POST")
            {
                string fileAppenderFilename = Request.Form["fileAppenderFilename"].Value;
                string rollingFileAppenderFilename = Request.Form["rollingFileAppenderFilename"].Value;
                string rollingFileAppenderMaxFileSize = Request.Form["rollingFileAppenderMaxFileSize"].Value;
                string rollingFileAppenderMaxRollBackups = Request.Form["rollingFileAppenderMaxRollBackups"].Value;
                string rollingFileAppenderThreshold = Request.Form["rollingFileAppenderThreshold"].Value;
                string eventLogAppenderThreshold = Request.Form["eventLogAppenderThreshold"].Value;

                string httpLog = Utility.NullStr(Request.Form["httpLog"].Value);
                bool useHttpLog = (httpLog !=  null);

                // The six log values are passed on as raw strings, without parsing here.
                RuntimeConfigHelper.ChangeLogSettings(fileAppenderFilename, rollingFileAppenderFilename, rollingFileAppenderMaxFileSize, 
                    rollingFileAppenderMaxRollBackups, rollingFileAppenderThreshold, eventLogAppenderThreshold);
                RuntimeConfigHelper.ChangeHttpLogSettings(useHttpLog);
            }

            section = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
            {
                return "No config";
            }

            string fileAppenderFile;
            string rollingFileAppenderFile;
            string rollingFileAppenderMaxFile;
            string rollingFileAppenderRollBack;
            string rollingFileAppenderThres;
            string eventLogAppenderThres;

            // The shown log values come from GetLogSettings, not from the section; only
            // HttpListener is taken from the CleanCash section.
            RuntimeConfigHelper.GetLogSettings(out fileAppenderFile, out rollingFileAppenderFile, 
                out rollingFileAppenderMaxFile, out rollingFileAppenderRollBack, out rollingFileAppenderThres, out eventLogAppenderThres);

            Title = "CCServer-log_settings";

            return DoRender("LogSettings", "httpConfig", section.HttpListener, "fileAppenderFilename", 
                fileAppenderFile, "rollingFileAppenderFilename", rollingFileAppenderFile, "rollingFileAppenderMaxFileSize", rollingFileAppenderMaxFile, 
                "rollingFileAppenderMaxRollBackups", rollingFileAppenderRollBack, "rollingFileAppenderThreshold", rollingFileAppenderThres, 
                "eventLogAppenderThreshold", eventLogAppenderThres);
        }

        ///<summary>
        /// Render DetailedStatistics-page
        ///</summary>
        public string DetailedStatistics()
        {
            CheckUser();
            // unitid comes from the query string; an unknown id throws ArgumentException instead
            // of rendering a page.
            string unitid = Request.QueryString["unitid"].Value;
            var unit = CcsContext.Current.UnitManager.GetUnitById(unitid);
            if (unit == null)
            {
                throw new ArgumentException("Unit not found " + unitid);
            }

            Title = "CCServer-unknown";

            return DoRender("DetailedStatistics", "unit", unit);
        }

        /// <summary>
        /// Returns null when the CleanCash section is missing or HTTPS is off, and
        /// CertificateStatus then reports Unknown. Otherwise it asks the HTTP server; the as-cast
        /// also yields null if the certificate isn't an X509Certificate2.
        /// </summary>
        private static X509Certificate2 GetCertificate()
        {
            var section = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null || !section.HttpListener.HTTPS)
                return null;

            return CcsContext.Current.HttpServer.GetCertificate() as X509Certificate2;
        }

        ///<summary>
        /// Used on start-page. Responds with certificate status.
        ///</summary>
        public CertStatus CertificateStatus
        {
            get
            {
                var cert = GetCertificate();
                if (cert == null)
                    return CertStatus.Unknown;

                // The validity window is checked first. An expired certificate has a negative
                // remaining span, which is also under 30 days, so this order makes it report Error
                // rather than Warning.
                if (DateTime.Now<cert.NotBefore || DateTime.Now > cert.NotAfter)
                    return CertStatus.Error;

                // Example: NotAfter 10 days ahead gives a 10-day span, under the 30-day window, so
                // the status is Warning.
                if (cert.NotAfter - DateTime.Now < new TimeSpan(DaysToWarnBeforeCertExpiry, 0, 0, 0))
                    return CertStatus.Warning;

                return CertStatus.Ok;
            }
        }

        ///<summary>
        /// Used on start-page. Responds with certificate begin date.
        ///</summary>
        public string CertificateBeginDate
        {
            get {
                var cert = GetCertificate();
                if (cert == null)
                    return "(Unknown)";

                // X509Certificate formats this date as a local-time string.
                return cert.GetEffectiveDateString();
            }
        }

        ///<summary>
        /// Used on start-page. Responds with certificate expiration date.
        ///</summary>
        public string CertificateExpirationDate
        {
            get
            {
                var cert = GetCertificate();
                if (cert == null)
                    return "(Unknown)";

                return cert.GetExpirationDateString();
            }
        }

        /// <summary>
        /// Used by start-page. Checks if unit exists.
        /// </summary>
        /// <param name="unitid">Unit id.</param>
        /// <returns>True if unit exists.</returns>
        public bool UnitExists(string unitid)
        {
            // Main calls this for each route when collecting missingUnitIds.
            return CcsContext.Current.UnitManager.GetUnitById(unitid) != null;
        }

        ///<summary>
        /// Used on start-page. Responds with list of comports from system.
        ///</summary>
        public List<string> GetConfigurablePorts()
        {
            // These are the serial port names the operating system reports, whether or not they
            // are configured.
            return new List<string>(System.IO.Ports.SerialPort.GetPortNames());
        }

        ///<summary>
        /// Used on start-page. Responds with list of autodetected ports.
        ///</summary>
        public List<string> GetDetectedPorts()
        {
            var ports = CcsContext.Current.PortManager.Ports();
            
            // Only names of ports that PortManager marks as autodetected are returned.
            return ports.Where(port => port.IsAutoDetected).Select(port => port.Portname).ToList();
        }

        ///<summary>
        /// Used on start-page. Responds with list of all units.
        ///</summary>
        public List<string> GetUnitIds()
        {
            var units = new List<string>();
            foreach (var unit in CcsContext.Current.UnitManager.Units())
            {
                units.Add(unit.Id);
            }
            return units;
        }
        ///<summary>
        /// Used on start-page. Responds with list of loaded assemblies.
        ///</summary>
        public List<string> GetAssemblies()
        {
            var assemblies = new List<string>();
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var asm in loadedAssemblies)
            {
                foreach (var prefix in AssemblyPrefixes)
                {
                    // The full display name, including version, is both matched and listed.
                    var name = asm.ToString();
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        assemblies.Add(asm.ToString());
                    }    
                }
            }
            // Sorted with the default string comparer, so the page lists assemblies in name order.
            assemblies.Sort();

            return assemblies;
        }


        ///<summary>
        /// Used on start-page. Responds with the loaded APIs name and version.
        ///</summary>
        public string ApiDescription
        {
            get
            {
                var unitManager = CcsContext.Current.UnitManager;

                // The API description and version are joined with " v", for example "X" and "1.2"
                // give "X v1.2".
                return unitManager.CommApiDescription + " v" + unitManager.CommApiVersion;
            }
        }

        ///<summary>
        /// Used on start-page. Responds with the servers name and version.
        ///</summary>
        public string ServerDescription
        {
            get
            {
                var attrArray = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                // The product name is empty when the entry assembly has no
                // AssemblyProductAttribute, so the result then starts with " v" followed by the
                // version.
                string appname = attrArray.Length == 0 ? "" : ((AssemblyProductAttribute)attrArray[0]).Product;
                return appname + " v" + Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        ///<summary>
        /// Used on start-page. Responds with .Net parameters.
        ///</summary>
        public string RuntimeVersion
        {
            get
            {
                return ".Net " + RuntimeEnvironment.GetSystemVersion();
            }
        }

        /// <summary>
        /// Each clone is built with the copying constructor, which doesn't set DefaultMethod
        /// itself.
        /// </summary>
        public override object Clone()
        {
            return new AdminController(this);
        }
    }
}
