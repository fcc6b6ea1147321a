/*
 * Wraps an embedded HTTP server that accepts POS requests on one port, over TLS 1.2 when a
 * certificate is given, and can also serve an admin console. The constructor only records
 * settings. Start builds the server, wires a digest authentication module and registers the
 * request module with a new RequestRouter. The module's two callbacks consult the current
 * CcsContext security manager and set Thread.CurrentPrincipal for each request. Stop and Dispose
 * both stop the server, logging rather than rethrowing errors. LoadCertificate is a static helper
 * that loads a certificate file and logs problems with its validity period.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using CleanCash.Classes.Controllers;
using HttpServer;
using HttpServer.Authentication;
using HttpServer.FormDecoders;
using HttpServer.HttpModules;
using HttpServer.MVC;
using HttpServer.MVC.Rendering;
using HttpServer.MVC.Rendering.Tiny;
using Exception = System.Exception;

namespace CleanCash.Classes {
    public class Http : IHttp, IDisposable {
        private RequestRouter _router;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Certificates that expire within this many days trigger a warning in LoadCertificate;
        /// being static, one change applies to every instance.
        /// </summary>
        protected static int DaysToWarnBeforeCertExpiry = 30;

        HttpServer.HttpServer _server;
        readonly int _port;
        readonly X509Certificate _x509Certificate;
        readonly bool _logging;
        readonly bool _adminConsole;
        private bool _disposed;


        /// <summary>
        /// cert may be null, in which case Start listens without TLS; a port of zero or below is
        /// rejected.
        /// </summary>
        public Http(int port, X509Certificate cert, bool logging, bool adminConsole) {
            if (port <= 0)
                throw new ArgumentOutOfRangeException("port");

            _x509Certificate = cert;
            _port = port;
            _logging = logging;

            if (Environment.OSVersion.Platform == PlatformID.Unix ||
                Environment.OSVersion.Platform == PlatformID.MacOSX) {
                // Mono MVC controllers don't seem to support configuration from webconfig. Disable for Mono.
                adminConsole = false;
            }
            _adminConsole = adminConsole;
        }

        public X509Certificate GetCertificate() {
            return _x509Certificate;
        }

        /// <summary>
        /// Start must run before Stop, because Stop dereferences _server and only Start assigns it.
        /// </summary>
        public void Start() {
            FormDecoderProvider decoders = new FormDecoderProvider();
            decoders.Add(new UrlDecoder());

            _server = new HttpServer.HttpServer(decoders);
            _server.ExceptionThrown += ServerExceptionThrown;
            if (_logging) {
                _server.LogWriter = new HttpLogWriter();
            }
            _server.ServerName = "CleanCash Server";
            _router = new RequestRouter();

            // Its two callbacks run per request: one decides whether credentials are needed, the
            // other supplies the expected password and principal.
            _server.AuthenticationModules.Add(new DigestAuthenticationThatWorksBetterWithIE(OnDigestAuthenticate, OnDigestAuthenticationRequired));
            _server.Add(new XccspHttpModule(_router));

            // The console's templates and static files are embedded resources under this
            // namespace's views and public folders, both mounted at the root path.
            if (_adminConsole) {
                ResourceTemplateLoader resLoader = new ResourceTemplateLoader();
                resLoader.LoadTemplates("/", System.Reflection.Assembly.GetExecutingAssembly(), GetType().Namespace + ".views");
                TemplateManager mgr = new TemplateManager(new ITemplateLoader[] { resLoader });
                mgr.AddType(typeof(HttpServer.Helpers.WebHelper)); // add built-in functions into the rendering context so templates can use them
                mgr.Add("asp", new TinyGenerator());

                ControllerModule controllerModule = new ControllerModule();
                controllerModule.Add(new AdminController(mgr));
                controllerModule.Add(new RestController());
                _server.Add(controllerModule);

                ResourceFileModule fileModule = new ResourceFileModule();
                fileModule.AddResources("/", System.Reflection.Assembly.GetExecutingAssembly(), GetType().Namespace + ".public");
                _server.Add(fileModule);
            }

            if (_x509Certificate != null) {
                // With a certificate, TLS 1.2 is the only protocol passed to the server.
                _server.Start(IPAddress.Any, _port, _x509Certificate, SslProtocols.Tls12, null, false);
            } else {
                _server.Start(IPAddress.Any, _port);
            }
        }

        /// <summary>
        /// Errors from stopping are logged, not rethrown, and _server is cleared either way so a
        /// later Dispose finds nothing to stop.
        /// </summary>
        public void Stop() {
            try {
                _server.Stop();
            } catch (Exception exception) {
                Log.Error("Exception when stopping server", exception);
            }
            _server = null;
        }

        private static void ServerExceptionThrown(object source, Exception exception) {
            Log.Error("HttpServer threw an exception", exception);
        }

        /// <summary>
        /// Maps a path prefix to roles, any one of which is enough: /admin accepts admin or user,
        /// /xccsp accepts pos, and every other path yields null. Matching is by prefix, so
        /// /administration also counts as an admin path.
        /// </summary>
        private static string[] GetAnyOfRolesRequiredForRequest(IHttpRequest request) {
            string[] roles = null;
            if (request.UriPath.StartsWith("/admin"))
                roles = new[] { "admin", "user" };
            else if (request.UriPath.StartsWith("/xccsp"))
                roles = new [] { "pos" };

            return roles;
        } 

        /// <summary>
        /// Called when a digest authentication is being constructed. Invokes the CcsContext security manager.
        /// </summary>
        /// <param name="request">Incoming request</param>
        /// <returns>True if authentication is required</returns>
        private static bool OnDigestAuthenticationRequired(IHttpRequest request) {
            Log.DebugFormat("OnDigestAuthenticationRequired for UriPath {0}", request.UriPath);

            // Do we need authentication?
            Thread.CurrentPrincipal = null;
            // The principal was just cleared so that a value left on this thread by an earlier
            // request cannot carry over. When the security manager answers None for these roles,
            // the request continues under the anonymous principal set below.
            string[] roles = GetAnyOfRolesRequiredForRequest(request);
            bool authenticationRequired = CcsContext.Current.SecurityManager.GetAuthenticationMethod(roles) != AuthenticationMethod.None;
            if (!authenticationRequired) {
                Thread.CurrentPrincipal = CcsContext.Current.SecurityManager.AnonymousAuthenticate();
            }
            return authenticationRequired;
        }

        /// <summary>
        /// The security manager returns the principal and the expected password through out
        /// parameters; the digest module uses that password to check the client's response. A
        /// failed lookup is only logged, and a null or unauthenticated principal is still handed
        /// back as login and set on the thread.
        /// </summary>
        private static void OnDigestAuthenticate(string realm, string username, ref string password, out object login) {
            Log.Debug("OnDigestAuthenticate");

            var ident = CcsContext.Current.SecurityManager.DigestAuthenticate(username, out password);
            if (ident == null || !ident.Identity.IsAuthenticated) {
                Log.WarnFormat("Digest authentication failed for user {0}", username);
            }

            login = ident;
            Thread.CurrentPrincipal = ident;
        }

        /// <summary>
        /// Passes false, so the finalizer never touches _server; only an explicit Dispose stops the
        /// server.
        /// </summary>
        ~Http() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes every call after the first do nothing.
        /// </summary>
        private void Dispose(bool disposing) {
            if (_disposed) return;
            if (disposing) {
                if (_server != null) {
                    try {
                        _server.Stop();
                    } catch (Exception exception) {
                        Log.Error("Error in Dispose() while stopping server", exception);
                    }
                    _server = null;
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// A null or empty password loads the file without one. A certificate without a private key
        /// cannot serve TLS and is rejected, while validity-window problems are only logged.
        /// Example with the default 30 days: a certificate expiring in 10 days logs a warning, one
        /// that expired yesterday logs an error, and both are still returned.
        /// </summary>
        public static X509Certificate LoadCertificate(string x509Certificate, string x509Password) {
            Log.DebugFormat("Loading certificate {0}", x509Certificate);
            var cert = string.IsNullOrEmpty(x509Password) ?
                new X509Certificate2(x509Certificate) :
                new X509Certificate2(x509Certificate, x509Password);

            if (!cert.HasPrivateKey)
                throw new NotSupportedException("X509Certificate has no private key");

            Log.DebugFormat("Certificate Subject={0} Issuer={1} Expires={2} Effective={3}", cert.Subject, cert.Issuer, cert.GetExpirationDateString(), cert.GetEffectiveDateString());
            // NotBefore and NotAfter are in local time, matching DateTime.Now.
            if (DateTime.Now < cert.NotBefore) {
                Log.ErrorFormat("Certificate {0} has an invalid start date {1}.", x509Certificate, cert.GetEffectiveDateString());
            }
            if (DateTime.Now > cert.NotAfter) {
                Log.ErrorFormat("Certificate {0} expired on {1}.", x509Certificate, cert.GetExpirationDateString());
            } else if (cert.NotAfter - DateTime.Now < new TimeSpan(DaysToWarnBeforeCertExpiry, 0, 0, 0)) {
                Log.WarnFormat("Certificate {0} will expire on {1}.", x509Certificate, cert.GetExpirationDateString());
            }
            return cert;
        }
    }
}
