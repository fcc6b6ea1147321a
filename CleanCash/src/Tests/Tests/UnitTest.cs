/*
 * NUnit tests that run Unit against port COM42. Each test gets a fresh UnitHelper, opened in Setup
 * and disposed in Teardown, with its expected Id pinned. Before the unit is built, Setup installs
 * a CcsContext holding a counting statistics manager, which RegisterReceipt reports to. The tests
 * cover a status request, rejection of a receipt addressed to another unit Id, and two successful
 * receipt sends that must each be counted once.
 */
using CleanCash.Classes;
using CleanCash.Classes.Messages;
using NUnit.Framework;
using System;
using System.Linq;
using CleanCash.Api.Interfaces;

namespace CleanCash.Tests.Tests
{
    /// <summary>
    /// Exposes the protected Id setter, so tests can pin the unit Id without reading it from
    /// hardware.
    /// </summary>
    public class UnitHelper : Unit
    {
        public UnitHelper(string portname, int speed, UnitFlow flow) : base(portname, speed,flow)
        {
        }

        /// <summary>
        /// The new property hides the base Id but still goes through the base setter. That setter
        /// throws on null or after Dispose, ignores an unchanged value and resets the "last logged"
        /// state on a new value.
        /// </summary>
        public new string Id
        {
            get { return base.Id; }
            set { base.Id = value; }
        }
    }
    [TestFixture]
    public class UnitTest
    {
        private const string UnitId = "RIHTT000000001234";
        /// <summary>
        /// Must differ from UnitId so the routing check in RegisterReceipt rejects it.
        /// </summary>
        private const string WrongUnitId = "RIHTT999999999999";
        private UnitHelper _unit;
        /// <summary>
        /// Created once per fixture instance and shared by every test, so Count carries over
        /// between tests.
        /// </summary>
        private FakeStatisticsManager _statisticsManager = new FakeStatisticsManager();
        private DeviceStandIn _device;

        [OneTimeSetUp]
        public void StartDevice()
        {
            // Built once for the whole fixture, with the same port name and Id that Setup opens
            // and pins.
            _device = new DeviceStandIn("COM42", UnitId);
        }

        [OneTimeTearDown]
        public void StopDevice()
        {
            _device.Dispose();
        }

        [SetUp]
        public void Setup()
        {
            // Clearing first means each test starts with a fresh context around the shared
            // statistics manager.
            CcsContext.ClearCurrent();
            // Installs a fake statistics manager, because RegisterReceipt reports to
            // CcsContext.Current.StatisticsManager.
            var context = new CcsContext(null, null, null, null, null,_statisticsManager, null);
            CcsContext.SetCurrent(context);
            // Opens COM42 at 9600 baud with no flow control, so these tests need a unit on that
            // port.
            _unit = new UnitHelper("COM42",9600,UnitFlow.None);
            // Pins the expected Id. A status read that returns a different Id replaces it.
            _unit.Id = UnitId;
        }
        [TearDown]
        public void Teardown()
        {
            // Closes the communication object and clears the Id without logging a disconnect, so
            // each test opens COM42 again.
            _unit.Dispose();
        }

        [Test]
        public void StatusCheck()
        {
            // The cache window has not started yet, so this call queries the unit. A failing
            // result throws from Unit rather than returning a status.
            var res = _unit.RequestStatus(new StatusRequest{OrgNo="5566778899",PosId="TEST"});
            Assert.IsNotNull(res);
            Assert.IsTrue(res.MainStatus==(int)UnitMainStatus.Ok);
            // After the status read the Id comes from the unit, so this checks that the unit
            // reported one.
            Assert.That(_unit.Id, Is.Not.Null.And.Not.Empty);
        }

        [Test]
        public void RegisterReceipt_DifferentUnitId_Fails()
        {
            // Dates and amounts are given as strings, in the same 12-digit minute form and comma
            // decimals that Unit sends. Two VAT lines fill two of the four slots.
            var receipty = new Receipt
                               {
                                   IsNewSession = 1,
                                   __Date = "200908011015",
                                   SerialNo = 1,
                                   ReceiptId = 6937,
                                   PosId = "pos1",
                                   OrgNo = "5566778899",
                                   __ReceiptTotal = "15,00",
                                   __NegativeTotal = "0,00",
                                   __ReceiptType = "normal",
                                   VatList =
                                       new[]
                                           {
                                               new Vat {Class = 1, __Amount = "4,00", __Percentage = "25,00"},
                                               new Vat {Class = 2, __Amount = "0,54", __Percentage = "12,00"}
                                           }
                               };

            // The wrong Id fails the routing check before anything is sent, which gives
            // ServerInternalError.
            var ex = Assert.Catch(() => _unit.RegisterReceipt(WrongUnitId, receipty));
            // Assert.Catch accepts any exception type, so the type is checked separately.
            Assert.IsInstanceOf<CleanCashException>(ex);
            var cce = ex as CleanCashException;
            Assert.IsNotNull(cce);
            Assert.AreEqual(FaultCode.ServerInternalError, cce.Code);
        }

        [Test]
        public void RegsiterReceiptFirst()
        {
            // Read first because earlier tests may already have raised the shared count.
            var cnt = _statisticsManager.Count;
            var receipty = new Receipt
                               {
                                   IsNewSession = 1,
                                   __Date = "200908011015",
                                   SerialNo = 1,
                                   ReceiptId = 6937,
                                   PosId = "pos1",
                                   OrgNo = "5566778899",
                                   __ReceiptTotal = "15,00",
                                   __NegativeTotal = "0,00",
                                   __ReceiptType = "normal",
                                   VatList =
                                       new[]
                                           {
                                               new Vat {Class = 1, __Amount = "4,00", __Percentage = "25,00"},
                                               new Vat {Class = 2, __Amount = "0,54", __Percentage = "12,00"}
                                           }
                               };

            // Succeeds only if the unit, after sending, still reports UnitId. A different Id makes
            // RegisterReceipt throw.
            RegisterResult res = _unit.RegisterReceipt(UnitId, receipty);
            Assert.IsNotNull(res);
            Assert.IsTrue(res.UnitMainStatus==(int)UnitMainStatus.Ok);
            Assert.IsNotEmpty(res.Code);
            Assert.IsNotEmpty(res.UnitId);

            // A second receipt with the same ReceiptId and IsNewSession 0 must also be accepted.
            receipty = new Receipt
                           {
                               IsNewSession = 0,
                               __Date = "200908011015",
                               SerialNo = 1,
                               ReceiptId = 6937,
                               PosId = "pos1",
                               OrgNo = "5566778899",
                               __ReceiptTotal = "15,00",
                               __NegativeTotal = "0,00",
                               __ReceiptType = "normal",

                               VatList =
                                   new[]
                                       {
                                           new Vat {Class = 1, __Amount = "4,00", __Percentage = "25,00"},
                                           new Vat {Class = 2, __Amount = "0,54", __Percentage = "12,00"}
                                       }
                           };

            res = _unit.RegisterReceipt(UnitId, receipty);
            Assert.IsNotNull(res);
            Assert.IsTrue(res.UnitMainStatus==(int)UnitMainStatus.Ok);
            Assert.IsNotEmpty(res.Code);
            Assert.IsNotEmpty(res.UnitId);

            // Each successful send adds exactly one statistics entry, so two receipts raise the
            // count by two.
            Assert.AreEqual(cnt+2,_statisticsManager.Count);
        }
        /// <summary>
        /// Counts calls only, which lets the tests check that every sent receipt is reported once.
        /// </summary>
        private class FakeStatisticsManager : IStatisticsManager
        {
            public int Count;
            public void RegisterReceipt(string posid, string orgno, string unitid, ReceiptType receiptType,
                                        CommunicationResult result)
            {
                // Counts every call whatever the result, because Unit reports the statistic before
                // HandleReturnCode checks the return code.
                Count++;
            }
        }
    }
}
