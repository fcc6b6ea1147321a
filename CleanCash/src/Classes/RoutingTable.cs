/*
 * Resolves a POS id and organization id to a unit id in three tiers: exact POS rules, then
 * organization rules, then wildcard POS rules. Within a tier the earliest added matching rule
 * wins, and null means no rule matched.
 */
using System;
using System.Collections.Generic;

namespace CleanCash.Classes {
	public class RoutingTable : IRoutingTable
	{
		private readonly List<RoutingRule> _specificRules = new List<RoutingRule>();
		private readonly List<RoutingRule> _organisationRules = new List<RoutingRule>();
		private readonly List<RoutingRule> _wildcardRules = new List<RoutingRule>();

		public void AddRoute(RoutingRule rule)
		{
			if (rule == null)
				throw new ArgumentNullException("rule");

			// The type is checked first because an organization rule reports IsWildcardRoute as
			// false and would otherwise be filed as specific.
			if (rule is OrganizationRoutingRule) 
				_organisationRules.Add(rule);
			else if (rule.IsWildcardRoute)
				_wildcardRules.Add(rule);
			else
				_specificRules.Add(rule);
		}

		/// <summary>
		/// Example: with rules for 'Kassa 1' and 'Kassa*', posid 'Kassa 1' gets the exact rule's
		/// unit even if the wildcard rule was added first.
		/// </summary>
		public string GetDestination(string posid, string organizationId)
		{
			if (posid == null) throw new ArgumentNullException("posid");

			// Always check specific rules first
			foreach (var rule in _specificRules)
			{
				var result = rule.GetDestination(posid, organizationId);
				if (result != null) return result;
			}

			// Now check orgno rules
			foreach (var rule in _organisationRules)
			{
				var result = rule.GetDestination(posid, organizationId);
				if (result != null) return result;
			}

			// Only check wildcard rules last
			foreach( var rule in _wildcardRules) {
				var result = rule.GetDestination(posid, organizationId);
				if( result != null ) return result;
			}

			return null;
		}
	}
}
