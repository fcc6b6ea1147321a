/*
 * Applies runtime changes to the application's configuration file and keeps live objects in step.
 * Many methods take a Configuration from ConfigurationFilesManager.Load, fetch the Router or
 * CleanCash section and change it. They then rebuild the matching live object on
 * CcsContext.Current (routing table, security manager or port), save, and refresh the section so
 * later reads see the file. Route, user and port changes save through SaveConfigRefreshSection,
 * which pauses the files manager's events around the write; the other section setters call
 * config.Save directly. Log4net and runtime settings are edited as raw XML in the same file.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using CleanCash.Classes.Config;
using log4net;
using log4net.Config;

namespace CleanCash.Classes
{
    public static class RuntimeConfigHelper
    {
        private const string Log4NetSection = "log4net";
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void AddRoute(string posid, string org, string unitid)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            RouterConfigSection section = config.GetSection("Router") as RouterConfigSection;
            if (section == null)
                throw new InvalidOperationException("No routes");

            // Routes.Add validates and can throw before anything is rebuilt or saved. A duplicate
            // is only logged there, so the table is still rebuilt and the file still saved.
            section.Routes.Add(posid, org, unitid);
            IRoutingTable newTable;
            // Configure builds a new table from the section's routes and the unit manager.
            // Assigning it to CcsContext.Current replaces the live table before the file is
            // written.
            section.Configure(CcsContext.Current.UnitManager, out newTable);
            CcsContext.Current.RoutingTable = newTable;

            SaveConfigRefreshSection(config, "Router");
        }

        public static void RemoveRoute(string posid, string org, string unitid)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            RouterConfigSection section = config.GetSection("Router") as RouterConfigSection;
            if (section == null)
                throw new InvalidOperationException("No routes");

            // Remove throws ArgumentException when no route matches all three values, leaving both
            // the table and the file as they were.
            section.Routes.Remove(posid, org, unitid);
            IRoutingTable newTable;
            section.Configure(CcsContext.Current.UnitManager, out newTable);
            CcsContext.Current.RoutingTable = newTable;

            SaveConfigRefreshSection(config, "Router");
        }

        /// <summary>
        /// Points every route whose UnitId equals idFrom at idTo; when none matches, it returns
        /// without rebuilding or saving.
        /// </summary>
        public static void BatchRenameRoute(string idFrom, string idTo)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            RouterConfigSection section = config.GetSection("Router") as RouterConfigSection;
            if (section == null)
                throw new InvalidOperationException("No routes");

            bool changed = false;
            foreach (RouteElement e in section.Routes)
            {
                if (e.UnitId == idFrom)
                {
                    changed = true;
                    e.UnitId = idTo;
                }
            }

            if (!changed)
                return;

            IRoutingTable newTable;
            // Several routes may change at once, but the table is rebuilt and the file saved only
            // once.
            section.Configure(CcsContext.Current.UnitManager, out newTable);
            CcsContext.Current.RoutingTable = newTable;

            SaveConfigRefreshSection(config, "Router");
        }

        /// <summary>
        /// Events are resumed in finally, so a failing Save never leaves the files manager
        /// suspended. The refresh below is then skipped because the exception propagates.
        /// </summary>
        private static void SaveConfigRefreshSection(Configuration config, string section)
        {
            CcsContext.Current.ConfigurationFilesManager.SuspendEvents();
            try
            {
                // Full: Mono's default (Modified) save writes only the changed properties of a
                // section and drops the rest of it from the file.
                config.Save(ConfigurationSaveMode.Full);
            }
            finally
            {
                CcsContext.Current.ConfigurationFilesManager.ResumeEvents();
            }
            // Without the refresh, ConfigurationManager would keep returning its cached copy of
            // the section from before the save.
            ConfigurationManager.RefreshSection(section);
        }

        /// <summary>
        /// Adds the user to the Authentication collection, then rebuilds the security manager from
        /// the section and installs it before saving.
        /// </summary>
        public static void AddUser(string username, string fullname, string password, string[] posid, string[] roles, string comment)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            section.Authentication.Add(username, fullname, password, posid, roles, comment);

            ISecurityManager sec;
            section.ConfigureAuthentication(out sec);
            CcsContext.Current.SecurityManager = sec;

            SaveConfigRefreshSection(config, "CleanCash");
        }

        /// <summary>
        /// Replaces a user by removing it and re-adding it under the same username. Only the
        /// password falls back to the stored one when null; fullname, posid, roles and comment are
        /// taken as passed.
        /// </summary>
        public static void EditUser(string username, string fullname, string password, string[] posid, string[] roles, string comment)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            AuthenticationElement e = section.Authentication.Find(username);
            // The lookup comes first, so an unknown username throws before anything is removed.
            if (e == null)
                throw new ArgumentException("Username not found");
            section.Authentication.Remove(username);
            section.Authentication.Add(username, fullname, password ?? e.Password, posid, roles, comment);

            ISecurityManager sec;
            section.ConfigureAuthentication(out sec);
            CcsContext.Current.SecurityManager = sec;

            SaveConfigRefreshSection(config, "CleanCash");
        }

        /// <summary>
        /// The security manager is rebuilt from the section after the removal and installed before
        /// the save.
        /// </summary>
        public static void RemoveUser(string username)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            section.Authentication.Remove(username);

            ISecurityManager sec;
            section.ConfigureAuthentication(out sec);
            CcsContext.Current.SecurityManager = sec;

            SaveConfigRefreshSection(config, "CleanCash");
        }

        /// <summary>
        /// The new port element is configured on the live port manager with the section's default
        /// flow and speed, and then the file is saved.
        /// </summary>
        public static void AddPort(string port, int? speed, UnitFlow flowControl)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            PortElement portElement = section.Units.Add(port, speed, flowControl.ToString());
            // Enum.Parse throws ArgumentException if the stored default flow is not a UnitFlow
            // name. By then the port has already been added to the section, but nothing has been
            // saved.
            UnitFlow flow = (UnitFlow)Enum.Parse(typeof(UnitFlow), section.UnitDefaults.Flow);
            int def = section.UnitDefaults.Speed;
            section.ConfigurePort(CcsContext.Current.PortManager, portElement, flow, def);

            SaveConfigRefreshSection(config, "CleanCash");
        }

        public static void RemovePort(string port)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            // Whatever Units.Remove throws is ignored, so the live port is still removed and the
            // file still saved.
            try
            {
                section.Units.Remove(port);
            }
            catch (Exception) {}

            CcsContext.Current.PortManager.RemovePort(port);

            SaveConfigRefreshSection(config, "CleanCash");
        }

        /// <summary>
        /// Only the file and the cached section change; no live object is rebuilt here. Returns
        /// true whenever it returns.
        /// </summary>
        public static bool ChangePortDefaults(int statusCheckInterval)
        {
            // The interval must be positive: 0 or -5 throws before the configuration is loaded.
            if (statusCheckInterval <= 0)
                throw new ArgumentOutOfRangeException("statusCheckInterval");

            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            section.UnitDefaults.StatusCheckInterval = statusCheckInterval;
            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection("CleanCash");

            return true;
        }

        public static bool ChangeHttpLogSettings(bool logging)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            // An unchanged value returns true at once, so the file is not rewritten.
            if (section.HttpListener.Logging == logging)
                return true;

            section.HttpListener.Logging = logging;
            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection("CleanCash");

            return true;
        }

        /// <summary>
        /// Returns false, with nothing written, when HTTPS is requested with a certificate file
        /// that cannot be loaded. Otherwise it stores all five values and returns true.
        /// </summary>
        public static bool ChangeHttpSettings(int port, bool https, string certfile, string password, bool adminConsole)
        {
            // The certificate is only test-loaded, and only when HTTPS is on and a file is named;
            // HTTPS with an empty file name skips the check. The loaded certificate itself is not
            // kept.
            if (https && !string.IsNullOrEmpty(certfile))
            {
                try
                {
                    X509Certificate cert = Http.LoadCertificate(certfile, password);
                    if (cert == null)
                    {
                        Log.ErrorFormat("Could not load certificate {0}", certfile);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Could not load certificate " + certfile, ex);
                    return false;
                }
            }

            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            // All five values are written even when https is false, so any certificate path and
            // password passed then are stored too.
            section.HttpListener.Port = port;
            section.HttpListener.HTTPS = https;
            section.HttpListener.X509Certificate = certfile;
            section.HttpListener.X509Password = password;
            section.HttpListener.AdminConsole = adminConsole;

            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection("CleanCash");

            return true;
        }

        /// <summary>
        /// Reads log4net appender settings straight from the configuration file's XML. Each
        /// appender is found by its exact type attribute, and only the first match of each type is
        /// read.
        /// </summary>
        public static void GetLogSettings(
            out string fileAppenderFilename,
            out string rollingFileAppenderFilename,
            out string rollingFileAppenderMaxFileSize,
            out string rollingFileAppenderMaxRollBackups,
            out string rollingFileAppenderThreshold,
            out string eventLogAppenderThreshold)
        {
            // Every output starts as an empty string, so a missing appender or child element
            // yields "" rather than null.
            fileAppenderFilename = "";
            rollingFileAppenderFilename = "";
            rollingFileAppenderMaxFileSize = "";
            rollingFileAppenderMaxRollBackups = "";
            rollingFileAppenderThreshold = "";
            eventLogAppenderThreshold = "";
            
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            
            var xdoc = new XmlDocument();
            // A null resolver stops Load from fetching external resources, such as DTDs, that the
            // file references.
            xdoc.XmlResolver = null;
            xdoc.Load(config.FilePath);

            XmlNode node = xdoc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.FileAppender']");
            XmlNode nodeV;
            if (node != null)
            {
                nodeV = node.SelectSingleNode("file/@value");
                if (nodeV != null)
                    fileAppenderFilename = nodeV.Value;
            }

            XmlNode rfnode = xdoc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.RollingFileAppender']");
            XmlNode rfnodeV;
            if (rfnode != null)
            {
                rfnodeV = rfnode.SelectSingleNode("file/@value");
                if (rfnodeV != null)
                    rollingFileAppenderFilename = rfnodeV.Value;
                rfnodeV = rfnode.SelectSingleNode("maximumFileSize/@value");
                if (rfnodeV != null)
                    rollingFileAppenderMaxFileSize = rfnodeV.Value;
                rfnodeV = rfnode.SelectSingleNode("maxSizeRollBackups/@value");
                if (rfnodeV != null)
                    rollingFileAppenderMaxRollBackups = rfnodeV.Value;
                rfnodeV = rfnode.SelectSingleNode("threshold/@value");
                if (rfnodeV != null)
                    rollingFileAppenderThreshold = rfnodeV.Value;
            }

            XmlNode eventNode = xdoc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.EventLogAppender']");
            if (eventNode != null)
            {
                XmlNode eventNodeV = eventNode.SelectSingleNode("threshold/@value");
                if (eventNodeV != null)
                    eventLogAppenderThreshold = eventNodeV.Value;
            }
        }

        private static XmlNode MakeXPath(XmlDocument doc, string xpath)
        {
            return MakeXPath(doc, doc, xpath);
        }

        /// <summary>
        /// Walks xpath one element name at a time from parent, appending any missing element, and
        /// returns the last one. For example, "/configuration/runtime/x" trims to
        /// "configuration/runtime/x"; each name is looked up or created in turn, and the final call
        /// with "" returns x. Each segment is used both as an XPath and as an element name, so only
        /// plain names work.
        /// </summary>
        private static XmlNode MakeXPath(XmlDocument doc, XmlNode parent, string xpath)
        {
            string xp = xpath.Trim(new[] { '/' });
            string[] names = xp.Split('/');
            string name = names.First();
            if (string.IsNullOrEmpty(name))
                return parent;

            XmlNode child = parent.SelectSingleNode(name);
            if (child == null)
                child = parent.AppendChild(doc.CreateElement(name));

            string newXPath = string.Join("/", names.Skip(1).ToArray());
            return MakeXPath(doc, child, newXPath);
        }

        /// <summary>
        /// Adds runtime/legacyUnhandledExceptionPolicy with enabled="1" when the element is absent.
        /// If it already exists, nothing is changed, whatever its attribute says.
        /// </summary>
        public static void UpdateConfigurationRuntimeLegacyUnhandledExceptionPolicy()
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            var xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.Load(config.FilePath);

            XmlNode node = xdoc.SelectSingleNode("/configuration/runtime/legacyUnhandledExceptionPolicy");
            if (node != null)
                return;

            // MakeXPath also creates the configuration and runtime elements if they are missing.
            var elem = MakeXPath(xdoc, "/configuration/runtime/legacyUnhandledExceptionPolicy") as XmlElement;
            if (elem == null)
                throw new InvalidOperationException("Could not create legacyUnhandledExceptionPolicy section.");

            Log.Info("Added configuration setting /configuration/runtime/legacyUnhandledExceptionPolicy");

            elem.SetAttribute("enabled", "1");
            // Saves the raw XML directly; no section is refreshed and the files manager's events
            // are not suspended.
            xdoc.Save(config.FilePath);
        }

        /// <summary>
        /// Overwrites only attributes that already exist. If an appender or child element is
        /// missing, its argument is ignored and nothing is created.
        /// </summary>
        public static void ChangeLogSettings(string fileAppenderFilename,
            string rollingFileAppenderFilename,
            string rollingFileAppenderMaxFileSize,
            string rollingFileAppenderMaxRollBackups,
            string rollingFileAppenderThreshold,
            string eventLogAppenderThreshold)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            
            var xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.Load(config.FilePath);

            XmlNode node = xdoc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.FileAppender']");
            XmlNode nodeV;
            if (node != null)
            {
                nodeV = node.SelectSingleNode("file/@value");
                if (nodeV != null)
                    nodeV.Value = fileAppenderFilename;
            }

            XmlNode rfnode = xdoc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.RollingFileAppender']");
            XmlNode rfnodeV;
            if (rfnode != null)
            {
                rfnodeV = rfnode.SelectSingleNode("file/@value");
                if (rfnodeV != null) 
                    rfnodeV.Value = rollingFileAppenderFilename;
                rfnodeV = rfnode.SelectSingleNode("maximumFileSize/@value");
                if (rfnodeV != null)
                    rfnodeV.Value = rollingFileAppenderMaxFileSize;
                rfnodeV = rfnode.SelectSingleNode("maxSizeRollBackups/@value");
                if (rfnodeV != null)
                    rfnodeV.Value = rollingFileAppenderMaxRollBackups;
                rfnodeV = rfnode.SelectSingleNode("threshold/@value");
                if (rfnodeV != null)
                    rfnodeV.Value = rollingFileAppenderThreshold;
            }
            
            XmlNode eventNode = xdoc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.EventLogAppender']");
            if (eventNode != null)
            {
                XmlNode eventNodeV = eventNode.SelectSingleNode("threshold/@value");
                if (eventNodeV != null) 
                    eventNodeV.Value = eventLogAppenderThreshold;
            }

            // Save, refresh and reconfigure run with the files manager's events suspended, and the
            // events are resumed in finally. The log4net section is refreshed first so that
            // XmlConfigurator.Configure reads the new values rather than the cached ones.
            CcsContext.Current.ConfigurationFilesManager.SuspendEvents();
            try
            {
                xdoc.Save(config.FilePath);
                ConfigurationManager.RefreshSection(Log4NetSection);
                XmlConfigurator.Configure();
            }
            finally
            {
                CcsContext.Current.ConfigurationFilesManager.ResumeEvents();
            }
        }

        /// <summary>
        /// Only the AutoDetect flag in the file changes here; the live port manager is not touched.
        /// </summary>
        public static void SetPortsOptions(bool autoDetect)
        {
            Configuration config = CcsContext.Current.ConfigurationFilesManager.Load();
            CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
            if (section == null)
                throw new InvalidOperationException("No CleanCash config");

            section.Units.AutoDetect = autoDetect;

            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection("CleanCash");
        }
    }
}
