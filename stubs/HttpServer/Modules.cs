// Stand-in for the web server library's sessions, form decoders, modules and digest
// authentication (see HttpServer.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace HttpServer.Sessions
{
    public interface IHttpSession
    {
        object this[string name] { get; set; }
    }

    /// <summary>
    /// Lives for one request.
    /// </summary>
    public class MemorySession : IHttpSession
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object this[string name]
        {
            get { object value; return _values.TryGetValue(name, out value) ? value : null; }
            set { _values[name] = value; }
        }
    }
}

namespace HttpServer.FormDecoders
{
    public interface IFormDecoder
    {
        bool CanParse(string contentType);
        HttpInput Decode(Stream stream, string contentType, Encoding encoding);
    }

    /// <summary>
    /// Decodes application/x-www-form-urlencoded bodies.
    /// </summary>
    public class UrlDecoder : IFormDecoder
    {
        public bool CanParse(string contentType)
        {
            return contentType != null && contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
        }

        public HttpInput Decode(Stream stream, string contentType, Encoding encoding)
        {
            var text = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            return HttpInput.ParseUrlEncoded(text, encoding);
        }
    }

    public class FormDecoderProvider
    {
        private readonly List<IFormDecoder> _decoders = new List<IFormDecoder>();

        public void Add(IFormDecoder decoder)
        {
            _decoders.Add(decoder);
        }

        /// <summary>
        /// Returns null when no decoder takes the content type.
        /// </summary>
        public HttpInput Decode(string contentType, Stream stream, Encoding encoding)
        {
            foreach (var decoder in _decoders)
                if (decoder.CanParse(contentType))
                    return decoder.Decode(stream, contentType, encoding);
            return null;
        }
    }
}

namespace HttpServer.HttpModules
{
    using global::HttpServer.Sessions;

    public abstract class HttpModule
    {
        /// <summary>
        /// Returns true when this module handled the request.
        /// </summary>
        public abstract bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session);
    }

    /// <summary>
    /// Serves embedded resources: "/prefix/dir/file.css" is the resource "namespace.dir.file.css".
    /// </summary>
    public class ResourceFileModule : HttpModule
    {
        private readonly List<Tuple<string, Assembly, string>> _sources = new List<Tuple<string, Assembly, string>>();

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".css", "text/css" }, { ".js", "application/javascript" }, { ".png", "image/png" },
            { ".gif", "image/gif" }, { ".jpg", "image/jpeg" }, { ".ico", "image/x-icon" }, { ".html", "text/html" }
        };

        public void AddResources(string prefix, Assembly assembly, string resourceNamespace)
        {
            _sources.Add(Tuple.Create(prefix, assembly, resourceNamespace));
        }

        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
        {
            foreach (var source in _sources)
            {
                if (!request.UriPath.StartsWith(source.Item1))
                    continue;
                var name = source.Item3 + "." + request.UriPath.Substring(source.Item1.Length).Trim('/').Replace('/', '.');
                using (var stream = source.Item2.GetManifestResourceStream(name))
                {
                    if (stream == null)
                        continue;
                    string type;
                    response.ContentType = ContentTypes.TryGetValue(Path.GetExtension(name), out type) ? type : "application/octet-stream";
                    stream.CopyTo(response.Body);
                    return true;
                }
            }
            return false;
        }
    }
}

namespace HttpServer.Authentication
{
    public delegate void AuthenticationHandler(string realm, string userName, ref string password, out object login);

    public delegate bool AuthenticationRequiredHandler(IHttpRequest request);

    /// <summary>
    /// RFC 2617 digest authentication with MD5, qop "auth" (or none).
    /// </summary>
    public class DigestAuthentication
    {
        private readonly AuthenticationHandler _authenticator;
        private readonly AuthenticationRequiredHandler _authenticationRequired;
        private string _nonce;

        public DigestAuthentication(AuthenticationHandler authenticator, AuthenticationRequiredHandler authenticationRequiredHandler)
        {
            _authenticator = authenticator;
            _authenticationRequired = authenticationRequiredHandler;
        }

        public DigestAuthentication(AuthenticationHandler authenticator) : this(authenticator, null)
        {
        }

        public bool AuthenticationRequired(IHttpRequest request)
        {
            return _authenticationRequired == null || _authenticationRequired(request);
        }

        /// <summary>
        /// One nonce at a time: each challenge replaces the previous one.
        /// </summary>
        protected virtual string GetCurrentNonce()
        {
            // The library keeps several nonces, each with an expiry time. Here a new challenge
            // makes every earlier nonce invalid, so two clients that log in at the same time can
            // reject each other.
            _nonce = Guid.NewGuid().ToString("N");
            return _nonce;
        }

        protected virtual bool IsValidNonce(string nonce)
        {
            return nonce != null && nonce == _nonce;
        }

        public string CreateChallenge(string realm)
        {
            return string.Format("Digest realm=\"{0}\", nonce=\"{1}\", qop=\"auth\", algorithm=MD5", realm, GetCurrentNonce());
        }

        private static Dictionary<string, string> ParseHeader(string header)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            while (i < header.Length)
            {
                int eq = header.IndexOf('=', i);
                if (eq < 0)
                    break;
                string name = header.Substring(i, eq - i).Trim(' ', ',');
                string value;
                i = eq + 1;
                if (i < header.Length && header[i] == '"')
                {
                    int end = header.IndexOf('"', i + 1);
                    if (end < 0) end = header.Length;
                    value = header.Substring(i + 1, end - i - 1);
                    i = end + 1;
                }
                else
                {
                    int end = header.IndexOf(',', i);
                    if (end < 0) end = header.Length;
                    value = header.Substring(i, end - i).Trim();
                    i = end;
                }
                values[name] = value;
            }
            return values;
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Checks the Authorization header's parameters; returns the login object that the
        /// authentication handler gave, or null when the nonce, user or response is wrong.
        /// </summary>
        public object Authenticate(string authorization, string realm, string httpMethod)
        {
            var p = ParseHeader(authorization);
            string user, nonce, uri, response;
            if (!p.TryGetValue("username", out user) || !p.TryGetValue("nonce", out nonce) ||
                !p.TryGetValue("uri", out uri) || !p.TryGetValue("response", out response))
                return null;
            if (!IsValidNonce(nonce))
                return null;

            string password = null;
            object login;
            _authenticator(realm, user, ref password, out login);
            if (login == null || password == null)
                return null;

            string ha1 = Md5(user + ":" + realm + ":" + password);
            string ha2 = Md5(httpMethod + ":" + uri);
            string qop, nc, cnonce;
            string expected = p.TryGetValue("qop", out qop) && p.TryGetValue("nc", out nc) && p.TryGetValue("cnonce", out cnonce)
                ? Md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2)
                : Md5(ha1 + ":" + nonce + ":" + ha2);
            return string.Equals(expected, response, StringComparison.OrdinalIgnoreCase) ? login : null;
        }
    }
}
