/*
 * Calls the public Communication API against two device scripts that run for the whole fixture,
 * one started with version, status code and storage options and one with the script's defaults.
 * Each test opens the units through their pseudo-terminal links. SetUp creates a fresh
 * Communication and TearDown disposes it, so an open port never carries over from one test to the
 * next. The tests check the CommunicationResult of each call and the properties it leaves behind,
 * such as LastExtendedError, LastControlCode and the unit fields.
 */
using System.IO;
using CleanCash.Api;
using CleanCash.Api.Interfaces;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    /// <summary>
    /// The API library's public calls against the device stand-in, through the real serial path.
    /// </summary>
    [TestFixture]
    public class CommunicationTest
    {
        private const string MultiUserId = "RIHTT000030000001";
        private const string TypeAId = "RIHTT000000000001";
        private DeviceStandIn _multiUser;
        private DeviceStandIn _typeA;
        private Communication _comm;

        [OneTimeSetUp]
        public void StartDevices()
        {
            // These options are what CheckStatus_FillsUnitProperties reads back: version 2.1.0,
            // code list W1, and storage option 1, reported as STORAGE_STATUS_HIGH.
            _multiUser = new DeviceStandIn(Path.Combine(Path.GetTempPath(), "ccapiMU"), MultiUserId, "--version 2.1.0 --codes W1 --storage 1");
            _typeA = new DeviceStandIn(Path.Combine(Path.GetTempPath(), "ccapiA"), TypeAId);
        }

        [OneTimeTearDown]
        public void StopDevices()
        {
            _multiUser.Dispose();
            _typeA.Dispose();
        }

        [SetUp]
        public void SetUp()
        {
            _comm = new Communication();
        }

        [TearDown]
        public void TearDown()
        {
            _comm.Dispose();
        }

        /// <summary>
        /// Sends a normal receipt that carries an organisation number and a pos id, with amounts
        /// that use a comma as the decimal sign. Passing "15.00" as the total makes the call fail,
        /// as in ErrorResults.
        /// </summary>
        private CommunicationResult SendReceiptEx(string total = "15,00")
        {
            return _comm.SendReceiptEx("5566778899", "pos1", "200908011015", "17", CommunicationReceipt.RECEIPT_NORMAL, total, "0,00", "25,00;3,00", null, null, null);
        }

        /// <summary>
        /// Sends without organisation number or pos id, so the test has to call RegisterPos first.
        /// </summary>
        private CommunicationResult SendReceipt(CommunicationReceipt type)
        {
            return _comm.SendReceipt("200908011015", "17", type, "15,00", "0,00", "25,00;3,00", null, null, null);
        }

        [Test]
        public void OpenAndClose()
        {
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Open(_multiUser.Link + ":9600,None"));
            // A second Open on an open object, or a Close on a closed one, gives RC_E_ILLEGAL and
            // not an exception.
            Assert.AreEqual(CommunicationResult.RC_E_ILLEGAL, _comm.Open(_multiUser.Link + ":9600,None"));
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Close());
            Assert.AreEqual(CommunicationResult.RC_E_ILLEGAL, _comm.Close());
            // The same link then reopens at 19200 baud with RTS flow control and answers a status
            // check.
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Open(_multiUser.Link + ":19200,RTS"));
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.CheckStatus());
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Close());
        }

        [Test]
        public void Open_BadConnection_Fails()
        {
            // A connection string without the ":" separator gives invalid parameter with extended
            // error 1. A path with nothing behind it gives invalid port.
            Assert.AreEqual(CommunicationResult.RC_E_INVALID_PARAMETER, _comm.Open(_multiUser.Link + "-9600"));
            Assert.AreEqual(1, _comm.LastExtendedError);
            Assert.AreEqual(CommunicationResult.RC_E_INVALID_PORT, _comm.Open(Path.Combine(Path.GetTempPath(), "ccapiNone") + ":9600,None"));
        }

        [Test]
        public void SendReceipt_TypeAUnit_UsesCcspV1()
        {
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Open(_typeA.Link + ":9600,None"));
            // StartReceipt is refused until RegisterPos has supplied the ids.
            Assert.AreEqual(CommunicationResult.RC_E_ILLEGAL, _comm.StartReceipt());
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.RegisterPos("5566778899", "pos1"));
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.StartReceipt());
            Assert.AreEqual(CommunicationUnitType.UNIT_TYPE_A, _comm.UnitType);
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, SendReceipt(CommunicationReceipt.RECEIPT_NORMAL));
            // Normal and copy receipts each get a control code of exactly 40 upper-case hex
            // digits. A training receipt leaves LastControlCode empty.
            StringAssert.IsMatch("^[0-9A-F]{40}$", _comm.LastControlCode);
            Assert.AreEqual(CommunicationStatus.STATUS_OK, _comm.LastUnitStatus);
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, SendReceipt(CommunicationReceipt.RECEIPT_COPY));
            StringAssert.IsMatch("^[0-9A-F]{40}$", _comm.LastControlCode);
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, SendReceipt(CommunicationReceipt.RECEIPT_TRAINING));
            Assert.AreEqual("", _comm.LastControlCode);
        }

        [Test]
        public void SendReceiptEx_MultiUserUnit_UsesRegisterReceipt()
        {
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Open(_multiUser.Link + ":9600,None"));
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, SendReceiptEx());
            var first = _comm.LastControlCode;
            StringAssert.IsMatch("^[0-9A-F]{40}$", first);
            Assert.AreEqual(CommunicationStorage.STORAGE_STATUS_HIGH, _comm.LastStorageStatus);
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, SendReceiptEx("16,00"));
            // Two receipts that differ only in total get different control codes.
            Assert.AreNotEqual(first, _comm.LastControlCode);
        }

        [Test]
        public void CheckStatus_FillsUnitProperties()
        {
            // Before Open, CheckStatus gives RC_E_ILLEGAL while CheckPortStatus gives
            // RC_E_FAILURE.
            Assert.AreEqual(CommunicationResult.RC_E_ILLEGAL, _comm.CheckStatus());
            Assert.AreEqual(CommunicationResult.RC_E_FAILURE, _comm.CheckPortStatus());
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Open(_multiUser.Link + ":9600,None"));
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.CheckPortStatus());
            // An empty organisation number, the first argument, is rejected with extended error 1.
            Assert.AreEqual(CommunicationResult.RC_E_INVALID_PARAMETER, _comm.CheckStatusEx("", "pos1"));
            Assert.AreEqual(1, _comm.LastExtendedError);
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.CheckStatusEx("5566778899", "pos1"));
            Assert.AreEqual(MultiUserId, _comm.UnitId);
            Assert.AreEqual(CommunicationUnitType.UNIT_TYPE_MU, _comm.UnitType);
            Assert.AreEqual("2.1.0", _comm.UnitVersion);
            Assert.AreEqual(10, _comm.LicensesInstalled);
            Assert.AreEqual(CommunicationStatus.STATUS_OK, _comm.LastUnitStatus);
            Assert.AreEqual("W1", _comm.LastUnitStatusCodeList);
            Assert.AreEqual(CommunicationStorage.STORAGE_STATUS_HIGH, _comm.LastStorageStatus);
        }

        [Test]
        public void ErrorResults()
        {
            // Sending before Open is refused as illegal.
            Assert.AreEqual(CommunicationResult.RC_E_ILLEGAL, SendReceiptEx());
            Assert.AreEqual(CommunicationResult.RC_SUCCESS, _comm.Open(_multiUser.Link + ":9600,None"));
            // An eight-digit organisation number is rejected as invalid before anything is sent.
            Assert.AreEqual(CommunicationResult.RC_E_INVALID_PARAMETER, _comm.RegisterPos("55667788", "pos1"));
            Assert.AreEqual(CommunicationResult.RC_E_INVALID_PARAMETER, SendReceiptEx("15.00"));
            Assert.AreEqual(6, _comm.LastExtendedError); // ReceiptTotal, the 4th receipt field, after two ids
            Assert.AreEqual(CommunicationResult.RC_E_INVALID_PARAMETER, _comm.SendReceiptEx("5566778899", "pos1", "200908011015", "17",
                (CommunicationReceipt)9, "15,00", "0,00", "25,00;3,00", null, null, null));
            Assert.AreEqual(5, _comm.LastExtendedError); // ReceiptType, the 3rd receipt field
            // The finally block resets the script to its normal answers, so later tests and
            // fixtures are not left with errors.
            try
            {
                _multiUser.Command("nak 9");
                // Each "nak" command sets the error the script returns. With 9 the call gives
                // RC_E_LICENSE_EXCEEDED, and with 10 it gives RC_E_FAILURE with extended error
                // 994.
                Assert.AreEqual(CommunicationResult.RC_E_LICENSE_EXCEEDED, SendReceiptEx());
                _multiUser.Command("nak 10");
                Assert.AreEqual(CommunicationResult.RC_E_FAILURE, SendReceiptEx());
                Assert.AreEqual(994, _comm.LastExtendedError);
                _multiUser.Command("nak 0");
                _multiUser.Command("silent on");
                // After "silent on" the call gives RC_E_FAILURE with extended error 305 and clears
                // the last control code.
                Assert.AreEqual(CommunicationResult.RC_E_FAILURE, SendReceiptEx());
                Assert.AreEqual(305, _comm.LastExtendedError);
                Assert.AreEqual("", _comm.LastControlCode);
            }
            finally
            {
                _multiUser.Command("silent off");
                _multiUser.Command("nak 0");
            }
        }
    }
}
