/*
 * Contract for adding routing rules and resolving a POS and organization to a destination.
 */
namespace CleanCash.Classes
{
	public interface IRoutingTable
	{
		void AddRoute(RoutingRule rule);
		string GetDestination(string posid, string organizationId);
	}
}
