/*
 * Checks that a new ConfigurationFilesManager reports an ExeConfigurationFileNameBase other than
 * the empty string.
 */
using NUnit.Framework;
using CleanCash.Classes;

namespace CleanCash.Classes.Tests
{
    [TestFixture]
    public class ConfigurationFilesManagerTest
    {
        [Test]
        public void Test()
        {
            var cfm = new ConfigurationFilesManager();
            Assert.AreNotEqual("", cfm.ExeConfigurationFileNameBase);
        }
    }
}
