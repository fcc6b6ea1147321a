using CleanCash.Classes;
using NUnit.Framework;

namespace CleanCash.Tests.Tests {
    [TestFixture]
    public class RoutingTableTest {
        private RoutingTable _routingTable;

        /// <summary>
        /// pos1/pos12 and pos2/pos22 show that pos ids match exactly, not by prefix. One
        /// organisation rule is written with a hyphen and the other without.
        /// </summary>
        [SetUp]
        public void SetUp() {
            _routingTable = new RoutingTable();
            _routingTable.AddRoute(new PosRoutingRule {PosId = "pos1", UnitId = "RIHTT000000000001"});
            _routingTable.AddRoute(new PosRoutingRule {PosId = "pos12", UnitId = "RIHTT000000000002"});
            _routingTable.AddRoute(new PosRoutingRule {PosId = "pos2", UnitId = "RIHTT000000000003"});
            _routingTable.AddRoute(new PosRoutingRule {PosId = "pos22", UnitId = "RIHTT000000000004"});
            // GetDestination_ValidRoutes expects this hyphenated rule to match the plain number
            // "5566778899".
            _routingTable.AddRoute(new OrganizationRoutingRule {OrganizationId = "556677-8899", UnitId = "RIHTT000000000005" });
            _routingTable.AddRoute(new OrganizationRoutingRule {OrganizationId = "5566779900", UnitId = "RIHTT000000000006" });
        }

        /// <summary>
        /// Lookup priority: an exact pos id first, then the organisation number, then the "*" pos
        /// rule as a catch-all.
        /// </summary>
        [Test]
        public void GetDestination_PriorityOfRoutesWithMultipleTypes_Correct() {
            // Add route for all pos ids
            _routingTable.AddRoute(new PosRoutingRule { PosId = "*", UnitId = "RIHTT000000000007" });
            
            // An existing pos id should result in the correct match
            string unitId = _routingTable.GetDestination("pos1", "5566779900");
            Assert.AreEqual("RIHTT000000000001", unitId);

            // A non-existing pos id with an existing org id should result in the org match
            unitId = _routingTable.GetDestination("pos3", "5566779900");
            Assert.AreEqual("RIHTT000000000006", unitId);

            // A non-existing pos id with a non-existing org id should result in the "catch all" pos match
            unitId = _routingTable.GetDestination("pos4", "1111111111");
            Assert.AreEqual("RIHTT000000000007", unitId);
        }

        /// <summary>
        /// '?' makes a wildcard rule, checked after the organisation rules; '.' is a plain
        /// character, so a dotted id is a specific rule.
        /// </summary>
        [Test]
        public void GetDestination_QuestionMarkAndDotRules_FiledByKind() {
            _routingTable.AddRoute(new PosRoutingRule { PosId = "pos?", UnitId = "RIHTT000000000007" });
            _routingTable.AddRoute(new PosRoutingRule { PosId = "pos.1", UnitId = "RIHTT000000000008" });
            _routingTable.AddRoute(new PosRoutingRule { PosId = "pos*", UnitId = "RIHTT000000000009" });

            Assert.AreEqual("RIHTT000000000006", _routingTable.GetDestination("pos3", "5566779900"));
            Assert.AreEqual("RIHTT000000000007", _routingTable.GetDestination("pos3", "1111111111"));
            Assert.AreEqual("RIHTT000000000008", _routingTable.GetDestination("pos.1", "5566779900"));
        }

        [Test]
        public void GetDestination_ValidRoutes_ReturnsCorrectRoute() {
            // Test given POS-ID
            string unitId = _routingTable.GetDestination("pos1", "1111111111");
            Assert.AreEqual("RIHTT000000000001", unitId);

            unitId = _routingTable.GetDestination("pos12", "1111111111");
            Assert.AreEqual("RIHTT000000000002", unitId);

            unitId = _routingTable.GetDestination("pos2", "1111111111");
            Assert.AreEqual("RIHTT000000000003", unitId);

            unitId = _routingTable.GetDestination("pos22", "1111111111");
            Assert.AreEqual("RIHTT000000000004", unitId);

            // Test given ORG-NO
            unitId = _routingTable.GetDestination("posxx", "5566778899");
            Assert.AreEqual("RIHTT000000000005", unitId);

            unitId = _routingTable.GetDestination("posxx", "5566779900");
            Assert.AreEqual("RIHTT000000000006", unitId);

            // The hyphenated form that the rule itself accepts
            unitId = _routingTable.GetDestination("posxx", "556677-8899");
            Assert.AreEqual("RIHTT000000000005", unitId);
        }

        /// <summary>
        /// With no "*" rule, a lookup that matches nothing returns null. HandleRequest reports that
        /// as ROUTE_NOT_FOUND.
        /// </summary>
        [Test]
        public void GetDestination_NonExistantRoutes_ReturnsNull() {
            // No pos nor org-id match
            string unitId = _routingTable.GetDestination("pos3", "1111111111");
            Assert.IsNull(unitId);

            unitId = _routingTable.GetDestination("posxx", "2222222222");
            Assert.IsNull(unitId);
        }
    }
}
