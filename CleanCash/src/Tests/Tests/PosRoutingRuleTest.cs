/*
 * Unit tests for the PosRoutingRule property setters, with a fresh rule built before each test. A
 * null UnitId or PosId must throw ArgumentNullException. A UnitId of the wrong length or with the
 * wrong prefix must throw ArgumentException. A data-driven test fed by PosRuleTestFactory checks
 * that a well-formed unit id and pos ids containing wildcard characters, or only one character,
 * are accepted.
 */
using System;
using CleanCash.Classes;
using NUnit.Framework;

namespace CleanCash.Tests.Tests {
    [TestFixture]
    public class PosRoutingRuleTest {
        private PosRoutingRule _rule;

        [SetUp]
        public void SetUp() {
            _rule = new PosRoutingRule();
        }

        #region Test routing rule setters

        [Test]
        public void SetUnitId_IsNull_Throws() {
            Assert.Throws<ArgumentNullException>(() => {
                                                     _rule.UnitId = null;
                                                 });
        }

        /// <summary>
        /// Valid unit ids have seventeen characters; this one has eighteen, and the next test uses
        /// sixteen.
        /// </summary>
        [Test]
        public void SetUnitId_LongId_Throws() {
            Assert.Throws<ArgumentException>(() => {
                                                 _rule.UnitId = "RIHTT1234567890123";
                                             });
        }

        [Test]
        public void SetUnitId_ShortId_Throws() {
            Assert.Throws<ArgumentException>(() => {
                                                 _rule.UnitId = "RIHTT12345678901";
                                             });
        }

        /// <summary>
        /// The length is right at seventeen characters, but the prefix differs from that of the
        /// valid ids, so only the format check can reject it.
        /// </summary>
        [Test]
        public void SetUnitId_BadFormat_Throws() {
            Assert.Throws<ArgumentException>(() => {
                                                 _rule.UnitId = "FOOBA123456789012";
                                             });
        }




        [Test]
        public void SetPosId_IsNull_Throws() {
            Assert.Throws<ArgumentNullException>(() => {
                                                     _rule.PosId = null;
                                                 });
        }

        [Test, TestCaseSource(typeof(PosRuleTestFactory), "ValidDataCases")]
        public void ValidData_DoesNotThrow(string posId, string unitId) {
            Assert.DoesNotThrow(() => {
                                    _rule.PosId = posId;
                                });
            Assert.DoesNotThrow(() => {
                                    _rule.UnitId = unitId;
                                });
        }
        #endregion


    }

    /// <summary>
    /// Supplies the pos id and unit id pairs for ValidData_DoesNotThrow; the property name must
    /// match the string given to TestCaseSource.
    /// </summary>
    public class PosRuleTestFactory {
        public static System.Collections.IEnumerable ValidDataCases {
            get {
                yield return new NUnit.Framework.TestCaseData("1234567890123456", "RIHTT123456789012");
                yield return new NUnit.Framework.TestCaseData("Kassa1*", "RIHTT123456789012");
                yield return new NUnit.Framework.TestCaseData("Kassa?", "RIHTT123456789012");
                yield return new NUnit.Framework.TestCaseData("1", "RIHTT123456789012");
            }
        }
    }
}
