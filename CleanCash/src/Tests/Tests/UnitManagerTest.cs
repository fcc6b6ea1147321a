/*
 * Tests UnitManager. PortManagerHelper is a minimal IPortManager with fixed defaults and a plain
 * port list, used to build a manager in SetUp. The enumeration test instead uses a real
 * PortManager with a port named by DeviceStandIn's Link. It checks that removing the port removes
 * its unit without breaking an enumeration in progress.
 */
using System;
using System.Collections.Generic;
using CleanCash.Classes;
using CleanCash.Classes.Config;
using NUnit.Framework;

namespace CleanCash.Tests.Tests {
    public class PortManagerHelper:IPortManager {
        private List<PortInfo> _ports = new List<PortInfo>();

        /// <summary>
        /// The setters of these three properties discard the value, so the getters always report
        /// auto-detection on, speed 9600 and no flow control.
        /// </summary>
        public bool AutoDetectionEnabled {
            get { return true; }
            set { }
        }

        public int DefaultSpeed {
            get { return 9600; }
            set { }
        }

        public UnitFlow DefaultFlow {
            get { return UnitFlow.None; }
            set { }
        }


        /// <summary>
        /// Yields from the live list one port at a time, as the enumeration is advanced.
        /// </summary>
        public IEnumerable<PortInfo> Ports() {
            foreach (var port in _ports) {
                yield return port;
            }
        }

        public void AutoDetectPorts() {
            
        }

        public void AddPort(PortInfo port) {
            _ports.Add(port);
        }

        public void RemovePort(string portname) {
            
        }

        public void Configure(CleanCashConfigSection section) {
            
        }

        public int PortCount {get { return _ports.Count; }}

        #region Event OnChange
        public event PortManager.OnChangeEventHandler OnChange;

        public void InvokeOnChange() {
            // Copying the event to a local first means a handler removed between the null check
            // and the call cannot leave a null to invoke.
            PortManager.OnChangeEventHandler handler = OnChange;
            if (handler != null) handler(this);
        }
        #endregion
    }


    [TestFixture]
    public class UnitManagerTest
    {
        private UnitManager _manager;

        [SetUp]
        public void SetUp() {
            // Any exception while building the manager is dropped, and _manager gets no new value.
            try {
                var portmanager = new PortManagerHelper();
                var port = new PortInfo {Portname = "COM1"};
                portmanager.AddPort(port);
                _manager = new UnitManager(portmanager);
            }
            catch (Exception) {            
            }
        }

        [Test]
        public void TestSubStr() {
            // A length equal to the string's length is allowed and returns the whole string.
            var x = "1234".Substring(0, 4);
            Assert.AreEqual("1234", x);
        }

        [Test]
        public void GetUnitById_called_returnsCorrectUnit()
        {
        }

        /// <summary>
        /// A port change that removes a unit while a caller enumerates the units does not break
        /// that enumeration.
        /// </summary>
        [Test]
        public void Units_PortRemovedWhileEnumerated_EnumerationGoesOn()
        {
            using (var device = new DeviceStandIn(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ccunitsMU"), "RIHTT000020000005"))
            {
                var portManager = new PortManager();
                portManager.AddPort(new PortInfo { Portname = device.Link, Speed = 9600 });
                using (var manager = new UnitManager(portManager))
                using (var units = manager.Units().GetEnumerator())
                {
                    // The first MoveNext yields the unit found on the port before the port is
                    // removed.
                    Assert.IsTrue(units.MoveNext());
                    portManager.RemovePort(device.Link);
                    Assert.DoesNotThrow(() => units.MoveNext());
                    // Enumerating afresh after the removal finds no units.
                    CollectionAssert.IsEmpty(manager.Units());
                }
            }
        }

    }
}
