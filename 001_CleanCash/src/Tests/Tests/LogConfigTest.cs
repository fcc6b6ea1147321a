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
        [Test]
        public void TestGetAppender()
        {
            // Reads and changes the XML in memory only; the config file on disk is never saved.
            var config = CcsContext.Current.ConfigurationFilesManager.Load();
            var d = config.GetSection("log4net") as DefaultSection;
            Assert.IsNotNull(d);

            var doc = new XmlDocument();
            doc.Load(config.FilePath);
            var xmll = doc.SelectSingleNode("/configuration/log4net/appender[@type='log4net.Appender.FileAppender']");
            Assert.IsNotNull(xmll);
            var xmln = xmll.SelectSingleNode("file/@value");
            if (xmln != null)
                xmln.Value = "tjena";

            Console.WriteLine(xmll.InnerXml);
        }
    }
}
