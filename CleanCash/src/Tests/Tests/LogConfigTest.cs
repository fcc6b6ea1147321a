/*
 * Checks that the configuration loaded through ConfigurationFilesManager has a log4net section
 * with a FileAppender whose file value can be edited in memory. SetUp copies the test config to
 * the manager's file name, makes sure the base file exists, and installs a context holding only
 * that manager. TearDown clears the context and disposes the manager.
 */
using System;
using System.Configuration;
using System.Xml;
using CleanCash.Classes;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    [TestFixture]
    public class LogConfigTest
    {
        private ConfigurationFilesManager _manager;

        /// <summary>
        /// Installs the test configuration where ConfigurationFilesManager.Load reads it, and a
        /// context holding that manager.
        /// </summary>
        [SetUp]
        public void SetUp()
        {
            _manager = new ConfigurationFilesManager();
            System.IO.File.Copy(System.IO.Path.Combine(TestContext.CurrentContext.TestDirectory, "CleanCash.Classes.dll.config"), _manager.ExeConfigurationFileName, true);
            if (!System.IO.File.Exists(_manager.ExeConfigurationFileNameBase))
                System.IO.File.WriteAllText(_manager.ExeConfigurationFileNameBase, "");
            // Clears any context left by an earlier test before this one is installed.
            CcsContext.ClearCurrent();
            CcsContext.SetCurrent(new CcsContext(null, null, null, null, null, null, _manager));
        }

        [TearDown]
        public void TearDown()
        {
            CcsContext.ClearCurrent();
            _manager.Dispose();
        }

        [Test]
        public void TestGetAppender()
        {
            // Reads and changes the XML in memory only; the config file on disk is never saved.
            var config = CcsContext.Current.ConfigurationFilesManager.Load();
            // The log4net section comes back as DefaultSection, so its contents are read from the
            // raw XML below.
            var d = config.GetSection("log4net") as DefaultSection;
            Assert.IsNotNull(d);

            var doc = new XmlDocument();
            doc.Load(config.FilePath);
            var xmll = doc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.FileAppender']");
            Assert.IsNotNull(xmll);
            var xmln = xmll.SelectSingleNode("file/@value");
            // The file attribute is optional; without it, the appender is only printed.
            if (xmln != null)
                xmln.Value = "tjena";

            Console.WriteLine(xmll.InnerXml);
        }
    }
}
