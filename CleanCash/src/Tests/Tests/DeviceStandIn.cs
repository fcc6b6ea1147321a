/*
 * Starts the python3 device script as a child process, passing it the link path and identity, and
 * waits until its first output line begins with "ready". Tests then send it command lines through
 * standard input. RepositoryRoot walks up from the test directory to the first folder that holds
 * stubs/device. Dispose kills the process and deletes the link, ignoring an
 * InvalidOperationException from Kill and an IOException from the delete.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    /// <summary>
    /// Runs the control-unit stand-in (stubs/device/ccsp_unit.py) with its pseudo-terminal linked
    /// at a port path, and stops it on Dispose.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        private readonly Process _process;

        public string Link { get; private set; }

        public static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
                while (dir != null && !System.IO.Directory.Exists(Path.Combine(dir.FullName, "stubs", "device")))
                    dir = dir.Parent;
                if (dir == null)
                    throw new DirectoryNotFoundException("stubs/device not found above the test directory");
                return dir.FullName;
            }
        }

        public DeviceStandIn(string link, string identity, string options = "")
        {
            // Made absolute so the script, the config files and the asserts all use the same path.
            Link = Path.GetFullPath(link);
            var script = Path.Combine(RepositoryRoot, "stubs", "device", "ccsp_unit.py");
            var info = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --identity {2} {3}", script, Link, identity, options))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            _process = Process.Start(info);
            // Blocks until the script prints its first line. A null line means the script ended
            // before it was ready.
            var ready = _process.StandardOutput.ReadLine();
            if (ready == null || !ready.StartsWith("ready"))
                throw new InvalidOperationException("Device stand-in did not start");
        }

        /// <summary>
        /// Sends a line such as "status 3 E1" to the stand-in.
        /// </summary>
        public void Command(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Flushed at once so the command reaches the script before the test's next call.
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            try
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            try
            {
                File.Delete(Link);
            }
            catch (IOException)
            {
            }
        }
    }
}
