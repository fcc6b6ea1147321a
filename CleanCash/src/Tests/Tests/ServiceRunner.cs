/*
 * Runs the service as a separate process for end-to-end tests. The constructor makes a unique temp
 * folder, starts two DeviceStandIn scripts linked inside it, and backs up any existing
 * /etc/ccserver.d/CCServer.exe.config. It then writes a config that points at the two links and at
 * a log file in the folder, runs ccserver.sh through bash, and waits until the log reports the
 * start on the chosen port. Tests send XCCSP bodies with Post and wait for results with
 * WaitForLog. Dispose stops the service and the devices, restores or removes the system config,
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    /// <summary>
    /// Runs CCServer.exe through the README's start command (CleanCashService/ccserver.sh)
    /// with a config of its own and two device stand-ins: a multi-user unit and a type A unit.
    /// </summary>
    public sealed class ServiceRunner : IDisposable
    {
        public const string MultiUserId = "RIHTT000020000001";
        public const string TypeAId = "RIHTT000000000002";
        public const string ConfigPath = "/etc/ccserver.d/CCServer.exe.config";

        /// <summary>
        /// _backup stays null when no system config existed, and Dispose then deletes the config
        /// instead of restoring it.
        /// </summary>
        private readonly string _dir;
        private readonly string _backup;
        private Process _process;

        public int Port { get; private set; }
        public string LogFile { get; private set; }
        public DeviceStandIn MultiUser { get; private set; }
        public DeviceStandIn TypeA { get; private set; }

        public ServiceRunner()
        {
            // A new GUID in "N" form gives each runner its own folder, so the links and logs of
            // two runners never collide.
            _dir = Path.Combine(Path.GetTempPath(), "ccservice" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(_dir);
            LogFile = Path.Combine(_dir, "ccserver.log");
            MultiUser = new DeviceStandIn(Path.Combine(_dir, "ttyMU"), MultiUserId);
            TypeA = new DeviceStandIn(Path.Combine(_dir, "ttyA"), TypeAId);
            System.IO.Directory.CreateDirectory("/etc/ccserver.d");
            // Any existing system config is copied aside before this runner overwrites it.
            if (File.Exists(ConfigPath))
                File.Copy(ConfigPath, _backup = Path.Combine(_dir, "backup.config"));
            Port = HttpTest.FreePort();
            File.WriteAllText(ConfigPath, Config(Port, ""));

            var root = DeviceStandIn.RepositoryRoot;
            // Takes the name of the folder above the test directory, so a test directory ending in
            // bin/Debug/net48 gives "Debug". TrimEnd keeps a trailing slash from making
            // GetDirectoryName return the test directory itself.
            var configuration = Path.GetFileName(Path.GetDirectoryName(TestContext.CurrentContext.TestDirectory.TrimEnd('/')));
            // exec makes the started process run the script itself, so its Id is the one Stop
            // signals. The script's output and errors go to console.log, which WaitForLog shows on
            // failure.
            var info = new ProcessStartInfo("bash", string.Format("-c 'exec bash \"{0}\" > \"{1}\" 2>&1'",
                Path.Combine(root, "CleanCashService", "ccserver.sh"), Path.Combine(_dir, "console.log"))) { UseShellExecute = false };
            // The service gets a home folder inside the temp folder and the service build output
            // of the same configuration. LD_PRELOAD is not passed on to it.
            info.EnvironmentVariables["CCSERVER_HOME"] = Path.Combine(_dir, "home");
            info.EnvironmentVariables["CCSERVER_BIN"] = Path.Combine(root, "CleanCashService", "bin", configuration, "net48");
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            _process = Process.Start(info);
            // Construction returns only once the service has logged its start on this port.
            WaitForLog("Service started at port " + Port);
        }

        /// <summary>
        /// The service's config: user "kassa" (role pos) may use pos1, pos2, pos3 and pos9; pos1
        /// routes to the multi-user unit, pos2 to the type A unit, pos9 to a unit that is not
        /// there, and organisation 5566778899 to the multi-user unit.
        /// </summary>
        public string Config(int port, string https)
        {
            // The https argument is inserted as raw attribute text into HttpListener. The log4net
            // appender writes to LogFile at INFO level, the file that WaitForLog reads.
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""CleanCash"" type=""CleanCash.Classes.Config.CleanCashConfigSection, CleanCash.Classes"" />
    <section name=""Router"" type=""CleanCash.Classes.Config.RouterConfigSection, CleanCash.Classes"" />
    <section name=""log4net"" type=""log4net.Config.Log4NetConfigurationSectionHandler, log4net"" />
  </configSections>
  <CleanCash>
    <HttpListener Port=""" + port + @""" Logging=""true"" " + https + @" />
    <UnitDefaults Speed=""9600"" FlowControl=""None"" StatusCheckInterval=""1"" />
    <Authentication>
      <add Username=""kassa"" Password=""secret"" Roles=""pos"" PosId=""pos1,pos2,pos3,pos9"" />
    </Authentication>
    <Units AutoDetect=""false"">
      <add Port=""" + MultiUser.Link + @""" />
      <add Port=""" + TypeA.Link + @""" />
    </Units>
  </CleanCash>
  <Router>
    <Routes>
      <add PosId=""pos1"" UnitId=""" + MultiUserId + @""" />
      <add PosId=""pos2"" UnitId=""" + TypeAId + @""" />
      <add PosId=""pos9"" UnitId=""RIHTT000000000099"" />
      <add OrganizationId=""5566778899"" UnitId=""" + MultiUserId + @""" />
    </Routes>
  </Router>
  <log4net>
    <appender name=""File"" type=""log4net.Appender.FileAppender"">
      <file value=""" + LogFile + @""" />
      <layout type=""log4net.Layout.PatternLayout""><conversionPattern value=""%date %-5level %logger - %message%newline"" /></layout>
    </appender>
    <root><level value=""INFO"" /><appender-ref ref=""File"" /></root>
  </log4net>
  <runtime><legacyUnhandledExceptionPolicy enabled=""1"" /></runtime>
</configuration>
";
        }

        public string Log()
        {
            // FileShare.ReadWrite allows reading while the service still holds the file open for
            // writing. OpenOrCreate gives an empty text, rather than an exception, before the
            // first line exists.
            using (var stream = new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Waits until the log holds the text the given number of times.
        /// </summary>
        public void WaitForLog(string text, int times = 1)
        {
            // 300 tries with 100 ms pauses, so the wait lasts about 30 seconds at most.
            for (int i = 0; i < 300; i++)
            {
                var log = Log();
                int found = 0;
                // The search restarts one char after each match, so overlapping matches count. For
                // example, "aa" is found twice in "aaa".
                for (int at = log.IndexOf(text); at >= 0; at = log.IndexOf(text, at + 1))
                    found++;
                if (found >= times)
                    return;
                Thread.Sleep(100);
            }
            Assert.Fail("Not logged: " + text + "\n" + Log() + File.ReadAllText(Path.Combine(_dir, "console.log")));
        }

        /// <summary>
        /// The password is always "secret". The port and scheme parameters let a test reach another
        /// listener, such as an https one. The body is returned whatever the status.
        /// </summary>
        public string Post(string xml, string posUser = "kassa", int? port = null, string scheme = "http")
        {
            string answer;
            HttpTest.Send("POST", scheme + "://127.0.0.1:" + (port ?? Port) + "/xccsp", xml, posUser, "secret", out answer);
            return answer;
        }

        /// <summary>
        /// Sends SIGTERM, as a service host does, and waits for the start command to end.
        /// </summary>
        public void Stop()
        {
            // A second call does nothing, because the first one clears _process.
            if (_process == null)
                return;
            // mono-service installs its signal handlers only after OnStart has returned.
            Thread.Sleep(1000);
            // Sends SIGTERM with the kill command and waits up to 30 seconds for the start command
            // to end.
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            _process.WaitForExit(30000);
            _process = null;
        }

        public void Dispose()
        {
            Stop();
            MultiUser.Dispose();
            TypeA.Dispose();
            // Restores the saved system config, or deletes the one this runner wrote when none
            // existed before.
            if (_backup != null)
                File.Copy(_backup, ConfigPath, true);
            else
                File.Delete(ConfigPath);
            // Deleted last, once the devices are stopped, taking the links, logs and backup with
            // it.
            System.IO.Directory.Delete(_dir, true);
        }
    }
}
