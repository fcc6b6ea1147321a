/*
 * Checks the validation rules of RoutesCollection.Add(posId, orgNo, unitId), which the collection
 * initializers below also call once per braced triple. A route names either a POS id or an
 * organization number, never both and not neither, plus a unit id. A second route with the same
 * non-empty POS id or organization number is dropped silently. Bad arguments throw
 * ArgumentException whose message is the argument's name or a fixed sentence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CleanCash.Classes;
using CleanCash.Classes.Config;
using NUnit.Framework;

namespace CleanCash.Tests.Tests {
    [TestFixture]
    public class RoutesCollectionTest {
        
        [Test]
        public void Add_MultipleRoutesSamePosId_OnlyFirstAccepted() {
            var rc = new RoutesCollection() {
                {"POS", "", "RIHTT123456789012"}, {"POS", "", "RIHTT123456789012"}
            };
            Assert.AreEqual(1, rc.Count);
        }

        [Test]
        public void Add_MultipleRoutesSameOrgId_OnlyFirstAccepted() {
            var rc = new RoutesCollection() {
                {"", "1234567890", "RIHTT123456789012"}, {"", "1234567890", "RIHTT123456789012"}
            };
            Assert.AreEqual(1, rc.Count);
        }
        /// <summary>
        /// The id a route leaves empty is no id, so routes of one kind do not clash on it.
        /// </summary>
        [Test]
        public void Add_RoutesSharingOnlyAnEmptyId_AllAccepted() {
            var rc = new RoutesCollection() {
                {"", "1234567890", "RIHTT123456789012"}, {"", "0987654321", "RIHTT123456789012"},
                {"POS1", "", "RIHTT123456789012"}, {"POS2", "", "RIHTT123456789012"}
            };
            Assert.AreEqual(4, rc.Count);
        }

        [Test]
        public void Add_NullUnitId_Throws() {
            var rc = new RoutesCollection();
            // A missing unit id throws ArgumentNullException, unlike the other failures, which
            // throw exactly ArgumentException.
            Assert.Throws<ArgumentNullException>(() => rc.Add("POS", "", null));
        }

        [Test]
        public void Add_NullPosIdAndNullOrgNo_Throws() {
            var rc = new RoutesCollection();
            // Null for both ids gives its own sentence as the message, rather than one naming an
            // argument.
            var ae = Assert.Throws<ArgumentException>(() => rc.Add(null, null, "RIHTT123456789012"));
            Assert.AreEqual("posId and orgNo are null or empty", ae.Message);
        }

        [Test]
        public void Add_ShortUnitId_Throws() {
            var rc = new RoutesCollection();
            // The unit id used everywhere has 17 characters. This one has 16 and the next test's
            // has 18, and both are rejected.
            var ae = Assert.Throws<ArgumentException>(() => rc.Add("POS", "", "RIHTT12345678901"));
            Assert.AreEqual("unitId", ae.Message);
        }
        [Test]
        public void Add_LongUnitId_Throws() {
            var rc = new RoutesCollection();
            var ae = Assert.Throws<ArgumentException>(() => rc.Add("", "1234567890", "RIHTT1234567890123"));
            Assert.AreEqual("unitId", ae.Message);
        }

        [Test]
        public void Add_InvalidPosId_Throws() {
            var rc = new RoutesCollection();
            // Seventeen letters are too many for a POS id, while the sixteen-letter
            // ABCDEFGHIJKLMNOP in the valid cases is accepted.
            var ae = Assert.Throws<ArgumentException>(() => rc.Add("ABCDEFGHIJKLMNOPQ", "", "RIHTT123456789012"));
            Assert.AreEqual("posId", ae.Message);
        }

        [Test]
        public void Add_InvalidOrgNo_Throws() {
            var rc = new RoutesCollection();
            // Nine digits are refused, while the valid cases accept ten digits with or without a
            // dash after the sixth.
            var ae = Assert.Throws<ArgumentException>(() => rc.Add("", "123456789", "RIHTT123456789012"));
            Assert.AreEqual(ae.Message, "orgNo");
        }

        [Test]
        public void Add_PosIdAndOrgNo_Throws() {
            var rc = new RoutesCollection();
            var ae = Assert.Throws<ArgumentException>(() => rc.Add("POS", "1234567890", "RIHTT123456789012"));
            Assert.AreEqual("Route with posId and orgNo is not valid", ae.Message);
        }

        [Test]
        [TestCaseSource(typeof(RoutesCollectionTestFactory), "AddValidDataCases")]
        public void Add_ValidData_DoesNotThrow(string posId, string orgNo, string unitId) {
            var rc = new RoutesCollection();
            Assert.DoesNotThrow(() => rc.Add(posId, orgNo, unitId));
            Assert.AreEqual(1, rc.Count);
        }

    }

    /// <summary>
    /// Supplies the cases for Add_ValidData_DoesNotThrow through the static property named in its
    /// TestCaseSource attribute; each case is posId, orgNo, unitId.
    /// </summary>
    public class RoutesCollectionTestFactory {
        public static IEnumerable AddValidDataCases {
            get {
                yield return new TestCaseData("", "1234567890", "RIHTT123456789012");
                yield return new TestCaseData("", "123456-7890", "RIHTT123456789012");
                yield return new TestCaseData("ABCDEFGHIJKLMNOP", "", "RIHTT123456789012");
            }
        }
    }
}
