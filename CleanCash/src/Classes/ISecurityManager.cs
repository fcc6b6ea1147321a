using System.Security.Principal;

namespace CleanCash.Classes
{
	public interface ISecurityManager 
	{
		/// <summary>
		/// Takes an array of role names and returns the authentication method that applies to them.
		/// </summary>
		AuthenticationMethod GetAuthenticationMethod(string[] role);

		/// <summary>
		/// Digest authenticate the username, by first calculating the password, and then authenticate.
		/// Principal will contain username and roles assigned to the user.
		/// </summary>
		/// <param name="username">Username to authenticate.</param>
		/// <param name="password">Password that was looked up from server.</param>
		/// <returns>Principal that specifies name and roles.</returns>
		IPrincipal DigestAuthenticate(string username, out string password);

		IPrincipal AnonymousAuthenticate();
		/// <summary>
		/// Decides whether a principal may use the given POS.
		/// </summary>
		bool CheckAccessToPos(IPrincipal principal, string posId);
		bool IsInAnyRole(params string[] roles);
		bool IsInRole(string role);
	}
}
