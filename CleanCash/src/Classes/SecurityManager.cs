/*
 * Holds a fixed list of user rules (username, password, roles, allowed POS ids) and answers
 * authentication and authorization questions from it. GetAuthenticationMethod returns Digest when
 * any rule grants any of the requested roles, else None. CheckAccessToPos uses that answer, and so
 * does CleanCashPrincipal.IsInRole, which treats a role that no rule grants as held by everyone.
 * DigestAuthenticate finds a user case-insensitively and returns the stored password for the
 * digest check. With no rules at all, every caller becomes an anonymous Guest. Role checks on
 * CleanCashPrincipal need CcsContext.Current.SecurityManager to be set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;

namespace CleanCash.Classes
{
    public class SecurityRule
    {
        public readonly AuthenticationMethod AuthenticationMethod;
        public readonly string[] PosId;
        public readonly string Username;
        public readonly string Password;
        public readonly string[] Roles;

        /// <summary>
        /// Username and password are required. posId is stored as given: a null or empty array, or
        /// a single "*" or "", means any POS in CheckAccessToPos.
        /// </summary>
        public SecurityRule(AuthenticationMethod authenticationMethod, string[] posId, string username, string password, params string[] roles)
        {
            if (null == username)
            {
                throw new ArgumentNullException("username");
            }

            if (null == password)
            {
                throw new ArgumentNullException("password");
            }

            this.AuthenticationMethod = authenticationMethod;
            Roles = roles;
            PosId = posId;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Exact, case-sensitive comparison. Example: Roles {"pos","admin"} against {"admin"}
        /// returns true, and against {"Admin"} returns false.
        /// </summary>
        public bool HasAnyOfRoles(string[] roles)
        {
            foreach (var r1 in Roles)
            {
                foreach (var r2 in roles)
                {
                    if (r1 == r2) return true;
                }
            }
            return false;
        }
    }
    
    public class SecurityManager : ISecurityManager
    {
        private readonly ICollection<SecurityRule> _rules;

        public SecurityManager(IEnumerable<SecurityRule> rules)
        {
            // The rules are copied into a new list, so later changes to the caller's collection do
            // not change which rules apply.
            _rules = new List<SecurityRule>(rules);
        }

        protected SecurityRule FindUsername(string username)
        {
            if (null == username)
            {
                throw new ArgumentNullException("username");
            }

            foreach (var rule in _rules)
            {
                // Matching ignores case via ToLower, so "Pos1" finds a rule for "pos1". The first
                // matching rule in list order wins.
                if (rule.Username.ToLower() == username.ToLower()) return rule;
            }
            return null;
        }

        public AuthenticationMethod GetAuthenticationMethod(string[] anyOfRequiredRoles)
        {
            // A null role list means no authentication is required.
            if (null == anyOfRequiredRoles) return AuthenticationMethod.None;

            foreach (var rule in _rules)
            {
                if (rule.HasAnyOfRoles(anyOfRequiredRoles))
                {
                    // Digest is the only method this returns besides None.
                    return AuthenticationMethod.Digest;
                }
            }
            return AuthenticationMethod.None;
        }

        public IPrincipal DigestAuthenticate(string username, out string password)
        {
            var rule = FindUsername(username);
            if (null == rule)
            {
                password = string.Empty;
                // When rules exist, an unknown user gets null and authentication fails. When there
                // are no rules, everyone is accepted as Guest.
                return _rules.Count > 0 ? null : AnonymousAuthenticate();
            }

            // The stored password is handed out so the caller can compute and compare the digest
            // itself.
            password = rule.Password;
            return new CleanCashPrincipal(new CleanCashIdentity(rule.Username, "Digest", true), rule.Roles);
        }

        public IPrincipal AnonymousAuthenticate()
        {
            // IsAuthenticated is false, so once the "pos" role is protected, CheckAccessToPos
            // rejects this Guest.
            var identity = new CleanCashIdentity("Guest", "None", false);

            // Guest is a default role that is always supported without any requirements
            return new CleanCashPrincipal(identity, new[] { "Guest" });
        }

        public bool CheckAccessToPos(IPrincipal principal, string posId)
        {
            // if no web user authentication is used, no check can be performed:
            if (AuthenticationMethod.None == GetAuthenticationMethod(new[] { "pos" }))
            {
                return true;
            }

            // From here on, at least one rule grants "pos", so a missing principal is refused.
            if (null == principal) return false;

            if (null == posId)
            {
                throw new ArgumentNullException("posId");
            }

            if (!principal.Identity.IsAuthenticated)
            {
                return false;
            }

            // The rule is looked up again by name, so the POS list comes from the current rules,
            // not from the principal.
            var rule = FindUsername(principal.Identity.Name);

            if (null == rule) return false;

            // No limitations on posId?
            if (null == rule.PosId || rule.PosId.Length == 0 || (1 == rule.PosId.Length && (rule.PosId[0] == "*" || rule.PosId[0] == "")))
            {
                return true;
            }

            // Exact, case-sensitive match. Example: PosId {"1","2"} with posId "2" returns true,
            // and with posId "3" returns false.
            if (null != rule.PosId && null != Array.Find(rule.PosId, (pi) =>
            {
                return pi == posId;
            }))
            {
                return true;
            }
            return false;
        }

        public bool IsInAnyRole(params string[] roles)
        {
            // With no principal on the thread, every role check is false.
            if (Thread.CurrentPrincipal == null) return false;

            foreach (var role in roles)
            {
                // Goes through the principal's IsInRole; for a CleanCashPrincipal, a role that no
                // rule grants counts as held.
                if (Thread.CurrentPrincipal.IsInRole(role)) return true;
            }
            return false;
        }
        
        public bool IsInRole(string role)
        {
            if (Thread.CurrentPrincipal == null) return false;
            return Thread.CurrentPrincipal.IsInRole(role);
        }

        /// <summary>
        /// Overridden to prevent the IsInRole method returning true for all 
        /// roles if no authentication method is setup for any of the roles.
        /// </summary>
        private class CleanCashPrincipal : GenericPrincipal
        {
            public CleanCashPrincipal(IIdentity identity, string[] roles)
                : base(identity, roles)
            {
            }

            /// <summary>
            /// Example: if no rule grants "admin", IsInRole("admin") is true for any
            /// CleanCashPrincipal, Guest included. If some rule grants it, only principals created
            /// with "admin" in their roles pass.
            /// </summary>
            public override bool IsInRole(string role)
            {
                if (CcsContext.Current == null || CcsContext.Current.SecurityManager == null)
                {
                    throw new InvalidOperationException("CCContext.SecurityManager is null");
                }

                // Only use role assignment if an authentication method is used for 'role'
                if (AuthenticationMethod.None != CcsContext.Current.SecurityManager.GetAuthenticationMethod(new[] { role }))
                {
                    return base.IsInRole(role);
                }
                return true;
            }
        }

        /// <summary>
        /// Its values are fixed at construction; the private setters are only reachable inside this
        /// class.
        /// </summary>
        private class CleanCashIdentity : IIdentity
        {
            public CleanCashIdentity(string name, string authenticationType,
                                     bool isAuthenticated)
            {
                Name = name;
                AuthenticationType = authenticationType;
                IsAuthenticated = isAuthenticated;
            }

            public string Name { get; private set; }

            public string AuthenticationType { get; private set; }

            public bool IsAuthenticated { get; private set; }
        }
    }
}
