/*
 * Tests PortManager through a subclass whose GetCleanCashPorts returns a list the test fills, so
 * auto-detection sees exactly the ports listed. The tests check that a port name is added only
 * once whether configured or auto-detected, and that an enumeration survives a port added
 * meanwhile. They also check that configuring from the CleanCash section does not throw. Setup
 * gives each test a new manager.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using CleanCash.Classes;
using CleanCash.Classes.Config;

namespace CleanCash.Tests.Tests
{
    public class PortManagerTestHelper : PortManager
    {
        public List<string> CleanCashPorts = new List<string>();

        /// <summary>
        /// Returns the public list itself, so names added to CleanCashPorts after creation are seen
        /// by the next auto-detection.
        /// </summary>
        protected override List<string> GetCleanCashPorts()
        {
            return CleanCashPorts;
        }
    }

    [TestFixture]
    public class PortManagerTest
    {
        private PortManagerTestHelper _manager;
        private ConfigurationSection _config;

        [SetUp]
        public void Setup()
        {
            _manager = new PortManagerTestHelper();
            // OpenExeConfiguration opens the file named by the path plus .config, so this reads
            // CleanCash.Classes.dll.config. If the section there is not a CleanCashConfigSection,
            // Configure below gets null.
            var c = ConfigurationManager.OpenExeConfiguration("CleanCash.Classes.dll");
            _config = c.GetSection("CleanCash");
        }

        [Test]
        public void Configure()
        {
            Assert.DoesNotThrow(()=>
                _manager.Configure(_config as CleanCashConfigSection));
        }

        [Test]
        public void AddPort_DuplicateAutodetectAdded_DuplicateIgnored()
        {
            var port1 = new PortInfo { IsAutoDetected = true, Portname = "COM1" };
            _manager.AddPort(port1);
            Assert.AreEqual(1, _manager.PortCount);
            _manager.AddPort(port1);
            Assert.AreEqual(1, _manager.PortCount);
        }
        [Test]
        public void AddPort_DuplicateConfiguredAdded_DuplicateIgnored()
        {
            var port1 = new PortInfo {Portname = "COM1" };
            _manager.AddPort(port1);
            Assert.AreEqual(1, _manager.PortCount);
            _manager.AddPort(port1);
            Assert.AreEqual(1, _manager.PortCount);
        }
        [Test]
        public void AddPort_DuplicateConfiguredAddedWhenDetected_DuplicateIgnored()
        {
            // Duplicates are judged by Portname alone: a configured COM1 after an auto-detected
            // COM1 still leaves one port.
            var port1 = new PortInfo { IsAutoDetected = true, Portname = "COM1" };
            _manager.AddPort(port1);
            Assert.AreEqual(1, _manager.PortCount);
            var port2 = new PortInfo { Portname = "COM1" };
            _manager.AddPort(port2);
            Assert.AreEqual(1, _manager.PortCount);
        }

        /// <summary>
        /// A port added while a caller enumerates the ports, as the auto-detect timer may, does not
        /// break that enumeration.
        /// </summary>
        [Test]
        public void Ports_ChangedWhileEnumerated_EnumerationGoesOn()
        {
            _manager.AddPort(new PortInfo { Portname = "COM1" });
            using (var ports = _manager.Ports().GetEnumerator())
            {
                Assert.IsTrue(ports.MoveNext());
                _manager.AddPort(new PortInfo { Portname = "COM2" });
                Assert.DoesNotThrow(() => ports.MoveNext());
            }
        }

        [Test]
        public void AutoDetectPorts()
        {
            var m = _manager;
            Assert.IsNotNull(m);
            m.CleanCashPorts.Add("COM1");
            m.CleanCashPorts.Add("COM2");
            m.CleanCashPorts.Add("COM3");
            m.CleanCashPorts.Add("COM4");
            // With four names listed, auto-detection is expected to add four ports, one per name.
            m.AutoDetectPorts();
            Assert.AreEqual(m.CleanCashPorts.Count, m.PortCount);
        }
    }
}
