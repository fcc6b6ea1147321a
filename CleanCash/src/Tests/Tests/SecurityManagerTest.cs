/*
 * Unit tests of SecurityManager, built from arrays of SecurityRule. They check which
 * authentication method a role list needs, what DigestAuthenticate returns for known and unknown
 * users, which pos ids a principal may reach, and which roles it holds. Tests that authenticate
 * users first install the manager in a new CcsContext and clear it in a finally block, so a
 * failing assertion cannot leave the shared current context set for later tests.
 * Thread.CurrentPrincipal is set before IsInAnyRole, which takes no principal argument.
 */
using System.Security.Principal;
using System.Threading;
using CleanCash.Classes;
using NUnit.Framework;

namespace CleanCash.Tests.Tests {
    [TestFixture]
    public class SecurityManagerTest {
        [Test]
        public void NoRules() {
            // With no rules, no role list needs authentication, and every principal, even null,
            // may reach any pos.
            var manager = new SecurityManager(new SecurityRule[0]);

            // All auth methods should be available
            Assert.AreEqual(manager.GetAuthenticationMethod(new string[0]), AuthenticationMethod.None);

            // Authentication successful, but returned identity isn't authenticated
            string password;
            // Without rules, an unknown user still gets an unauthenticated principal and an empty
            // password. Once rules exist, an unknown user gets null instead.
            IPrincipal anonymous = manager.DigestAuthenticate("username", out password);
            Assert.IsNotNull(anonymous);
            Assert.IsEmpty(password);
            Assert.IsFalse(anonymous.Identity.IsAuthenticated);

            // Since there are no rules, access to all pos ids should be possible for everyone
            Assert.IsTrue(manager.CheckAccessToPos(null, "pos2"));
            Assert.IsTrue(manager.CheckAccessToPos(anonymous, "pos2"));
        }

        [Test]
        public void Authenticate() {
            // Create manager with 4 rules.
            SecurityManager manager;
            string password;
            IPrincipal ident;

            // Each rule gives a method, pos ids, user name, password and roles. The fourth rule
            // has a null pos list and no roles.
            SecurityRule[] rules = new SecurityRule[4];
            rules[0] = new SecurityRule(AuthenticationMethod.Digest, new[] {"pos1"}, "username", "password", new[] {"pos", "user"});
            rules[1] = new SecurityRule(AuthenticationMethod.Digest, new[] {"pos2"}, "username2", "password2", new[] {"pos"});
            rules[2] = new SecurityRule(AuthenticationMethod.Digest, new[] {"pos1", "pos2"}, "username3", "password3", new[] {"pos"});
            rules[3] = new SecurityRule(AuthenticationMethod.Digest, null, "username4", "password4");
            manager = new SecurityManager(rules);
            // The manager becomes the current context before any DigestAuthenticate call; the
            // finally block clears it again.
            CcsContext.SetCurrent(new CcsContext(null, null, null, null, manager, null, null));
            try {
                // We should get a Digest authentication return when querying for the pos role
                Assert.AreEqual(manager.GetAuthenticationMethod(new[] { "pos" }), AuthenticationMethod.Digest);
                // Only the pos role appears in these rules, so a role no rule mentions needs no
                // authentication. A list containing pos in any position needs digest.
                Assert.AreEqual(manager.GetAuthenticationMethod(new[] {"dummy"}), AuthenticationMethod.None);

                // Should be even if we query for one pos or another
                Assert.AreEqual(manager.GetAuthenticationMethod(new[] { "dummy", "pos" }), AuthenticationMethod.Digest);

                // Since we don't have a user with this name, we should not get any return values at all
                ident = manager.DigestAuthenticate("unknownusername", out password);
                // With rules present, an unknown user gets a null principal and an empty password,
                // which Http.OnDigestAuthenticate logs as a failure.
                Assert.IsNull(ident);
                Assert.IsEmpty(password);

                // Let's authenticate with a valid user
                ident = manager.DigestAuthenticate("username", out password);
                Assert.IsNotNull(ident);
                Assert.IsNotEmpty(password);
                Assert.AreEqual(password, "password");
                Assert.AreEqual(ident.Identity.Name, "username");

                // Let's authenticate with a valid user
                ident = manager.DigestAuthenticate("username2", out password);
                Assert.IsNotNull(ident);
                Assert.IsNotEmpty(password);
                Assert.AreEqual(password, "password2");
                Assert.AreEqual(ident.Identity.Name, "username2");

                // username2 should only have access to pos2
                Assert.IsTrue(manager.CheckAccessToPos(ident, "pos2"));
                Assert.IsFalse(manager.CheckAccessToPos(ident, "pos1"));
                // Once rules exist, a null principal is refused, unlike the case with no rules.
                Assert.IsFalse(manager.CheckAccessToPos(null, "pos1"));
                
                // and this one to pos1 and pos2
                ident = manager.DigestAuthenticate("username3", out password);
                Assert.IsTrue(manager.CheckAccessToPos(ident, "pos1"));
                Assert.IsTrue(manager.CheckAccessToPos(ident, "pos2"));
                Assert.IsFalse(manager.CheckAccessToPos(null, "pos2"));

                // username3 holds only the pos role. Role names that no rule mentions count as
                // satisfied, while user, which another rule grants but username3 lacks, does not.
                Thread.CurrentPrincipal = ident;
                Assert.IsTrue(manager.IsInAnyRole(new[] { "user", "pos" }));
                Assert.IsTrue(manager.IsInAnyRole(new[] { "pos" }));
                Assert.IsTrue(manager.IsInAnyRole(new[] { "dummy1", "dummy2" }));
                Assert.IsTrue(manager.IsInAnyRole(new[] { "dummy1" }));
                Assert.IsFalse(manager.IsInAnyRole(new[] { "user" }));

                // and this one to pos1 and pos2
                ident = manager.DigestAuthenticate("username4", out password);
                // username4's rule has a null pos list, and these asserts show that it reaches
                // every pos.
                Assert.IsTrue(manager.CheckAccessToPos(ident, "pos1"));
                Assert.IsTrue(manager.CheckAccessToPos(ident, "pos2"));
                Assert.IsFalse(manager.CheckAccessToPos(null, "pos2"));
            } finally {
                CcsContext.ClearCurrent();
            }
        }

        [Test]
        public void Roles() {
            SecurityManager manager;
            string password;
            IPrincipal ident;
            SecurityManager anonymousManager;

            SecurityRule[] rules = new SecurityRule[4];
            // Every rule but the last lists only an empty pos id, since these tests check roles,
            // not pos access.
            rules[0] = new SecurityRule(AuthenticationMethod.Digest, new[] { "" }, "username", "password", new[] { "role1", "role2" });
            rules[1] = new SecurityRule(AuthenticationMethod.Digest, new[] { "" }, "username2", "password2", new[] { "role1" });
            rules[2] = new SecurityRule(AuthenticationMethod.Digest, new[] { "" }, "username3", "password3", new[] { "role2" });
            rules[3] = new SecurityRule(AuthenticationMethod.Digest, null, "username4", "password4");
            manager = new SecurityManager(rules);
            try {
                CcsContext.SetCurrent(new CcsContext(null, null, null, null, manager, null, null));
                
                ident = manager.DigestAuthenticate("username", out password);
                Assert.IsTrue(ident.IsInRole("role1"));
                Assert.IsTrue(ident.IsInRole("role2"));

                ident = manager.DigestAuthenticate("username2", out password);
                Assert.IsTrue(ident.IsInRole("role1"));
                Assert.IsFalse(ident.IsInRole("role2"));

                ident = manager.DigestAuthenticate("username3", out password);
                Assert.IsFalse(ident.IsInRole("role1"));
                Assert.IsTrue(ident.IsInRole("role2"));

                // A rule built without roles yields a principal that is in neither role.
                ident = manager.DigestAuthenticate("username4", out password);
                Assert.IsFalse(ident.IsInRole("role1"));
                Assert.IsFalse(ident.IsInRole("role2"));

                // Test anonymous roles
                anonymousManager = new SecurityManager(new SecurityRule[] { });

                // A manager with no rules returns an anonymous principal for any name, and that
                // principal holds no role.
                ident = anonymousManager.DigestAuthenticate("username4", out password);
                Assert.IsFalse(ident.IsInRole("role1"));
                Assert.IsFalse(ident.IsInRole("role2"));
            } finally {
                CcsContext.ClearCurrent();
            }
        }
    }
}
