using System;
using System.Collections.Generic;
using System.Threading;
using HttpServer;
using HttpServer.Authentication;

namespace CleanCash.Classes
{
    /// <summary>
    /// Does Authentication using Digest Method
    /// </summary>
    public class DigestAuthenticationThatWorksBetterWithIE : DigestAuthentication
    {
        // This exists because DigestAuth stupidly only does one nonce at a time, which works for most clients
        // but not for IE. IE has to simultaneously fetch .css, .png, .js, and the root html page and that
        // invalidates all previous nonces.
        //
        // For a better implementation, see RFC
        // HTTP Authentication: Basic and Digest Access Authentication
        // http://www.ietf.org/rfc/rfc2617.txt
        private static readonly Dictionary<string, DateTime> Nonces = new Dictionary<string, DateTime>();
        /// <summary>
        /// One shared timer for all instances, started by whichever constructor runs first.
        /// </summary>
        private static Timer _timer;

        /// <summary>
        /// Both constructors take the lock so two instances made at once cannot start two timers.
        /// </summary>
        public DigestAuthenticationThatWorksBetterWithIE(AuthenticationHandler authenticator, AuthenticationRequiredHandler authenticationRequiredHandler) : base(authenticator, authenticationRequiredHandler)
        {
            // Clean up old nonces every 15 seconds
            lock (Nonces)
            {
                if (_timer == null)
                    _timer = new Timer(ManageNonces, null, 15000, 15000);
            }
        }

        public DigestAuthenticationThatWorksBetterWithIE(AuthenticationHandler authenticator)
            : base(authenticator)
        {
            // Clean up old nonces every 15 seconds
            lock (Nonces)
            {
                if (_timer == null)
                    _timer = new Timer(ManageNonces, null, 15000, 15000);
            }
        }

        /// <summary>
        /// Removes all expired nonces
        /// </summary>
        private static void ManageNonces(object state)
        {
            // The same lock as issue and check, since the timer runs on a pool thread.
            lock (Nonces)
            {
                // Keys are gathered first because removing inside the foreach would break the
                // enumeration.
                var expired = new List<string>();
                foreach (var pair in Nonces)
                {
                    if (pair.Value < DateTime.Now)
                        expired.Add(pair.Key);
                }
                foreach (var key in expired)
                    Nonces.Remove(key);
            }
        }

        /// <summary>
        /// Get a one time identification hash
        /// </summary>
        /// <returns>Identification hash</returns>
        protected override string GetCurrentNonce()
        {
            // Every challenge gets a new nonce, and older ones stay valid, so parallel requests
            // from one browser all pass.
            string nonce = Guid.NewGuid().ToString().Replace("-", string.Empty);
            lock (Nonces)
            {
                // Each nonce lives 60 minutes; the timer drops it within 15 seconds after that.
                Nonces.Add(nonce, DateTime.Now.AddMinutes(60));
            }

            return nonce;
        }

        protected override bool IsValidNonce(string nonce)
        {
            lock (Nonces)
            {
                // A nonce stays valid until it expires; it is not removed on use, so it can be
                // used more than once.
                if (Nonces.ContainsKey(nonce))
                {
                    if (Nonces[nonce] < DateTime.Now)
                    {
                        Nonces.Remove(nonce);
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        
    }
}
