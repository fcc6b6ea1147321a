/*
 * Tests OrganizationRoutingRule's setters: null throws ArgumentNullException, a unit id of the
 * wrong length or prefix throws ArgumentException, and organization numbers with or without a
 * hyphen are accepted. SetUp makes a fresh rule before every test.
 */
using System;
using System.Collections;
using CleanCash.Classes;
using NUnit.Framework;

namespace CleanCash.Tests.Tests {
	[TestFixture]
	public class OrganizationRoutingRuleTest
	{
		private OrganizationRoutingRule _rule;

		[SetUp]
		public void SetUp() {
			_rule = new OrganizationRoutingRule();
		}

		[Test]
		public void SetUnitId_IsNull_Throws()
		{
			Assert.Throws<ArgumentNullException>( delegate { _rule.UnitId = null; });
		}


		[Test]
		public void SetUnitId_LongId_Throws()
		{
			// RIHTT plus 13 digits, one more than the 17-character format allows.
			Assert.Throws<ArgumentException>(delegate { _rule.UnitId = "RIHTT1234567890123"; });
		}


		[Test]
		public void SetUnitId_ShortId_Throws()
		{
			// RIHTT plus 11 digits, one digit short.
			Assert.Throws<ArgumentException>(delegate { _rule.UnitId = "RIHTT12345678901"; });
		}
		

		[Test]
		public void SetUnitId_BadFormat_Throws()
		{
			// Fails only because the prefix is not RIHTT.
			Assert.Throws<ArgumentException>(delegate { _rule.UnitId = "FOOBA123456789012"; });
		}


		[Test]
		public void SetOrgId_IsNull_Throws()
		{
			Assert.Throws<ArgumentNullException>(delegate { _rule.OrganizationId = null; });
		}

		/// <summary>
		/// Runs once per case from ValidDataCases, passing that case's two strings as arguments.
		/// </summary>
		[TestCaseSource( typeof( OrganizationRuleTestFactory ), "ValidDataCases" )]
		[Test]
		public void ValidData_DoesNotThrow( string orgNo, string unitId)
		{
			Assert.DoesNotThrow(delegate { _rule.OrganizationId = orgNo; });
			Assert.DoesNotThrow(delegate { _rule.UnitId = unitId; });
		}
	}

	public class OrganizationRuleTestFactory
	{
		public static IEnumerable ValidDataCases
		{
			get
			{
				yield return new TestCaseData( "1234567890", "RIHTT123456789012" );
				// The same number with a hyphen after the first six digits, which the setter
				// strips.
				yield return new TestCaseData("123456-7890", "RIHTT123456789012");
			}
		}
	}
}
