// Stand-in for the embedded web server library that CleanCash.Classes uses (no registry serves it).
// Written from the callers in this project: a plain HTTP/1.1 server over TcpListener, optionally
// wrapped in TLS, one thread per connection, one request per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using HttpServer.Authentication;
using HttpServer.FormDecoders;
using HttpServer.HttpModules;
using HttpServer.Sessions;

namespace HttpServer
{
    public delegate void ExceptionHandler(object source, Exception exception);

    public enum LogPrio { Trace, Debug, Info, Warning, Error, Fatal }

    public interface ILogWriter
    {
        void Write(object source, LogPrio priority, string message);
    }

    public class HttpServer
    {
        private readonly FormDecoderProvider _decoders;
        private readonly List<HttpModule> _modules = new List<HttpModule>();
        private TcpListener _listener;
        private X509Certificate _certificate;
        private SslProtocols _protocols;
        private RemoteCertificateValidationCallback _validation;
        private bool _requireClientCertificate;

        public event ExceptionHandler ExceptionThrown;
        public ILogWriter LogWriter { get; set; }
        public string ServerName { get; set; }
        public List<DigestAuthentication> AuthenticationModules { get; private set; }

        public HttpServer() : this(new FormDecoderProvider())
        {
        }

        public HttpServer(FormDecoderProvider decoderProvider)
        {
            _decoders = decoderProvider;
            ServerName = "HttpServer";
            AuthenticationModules = new List<DigestAuthentication>();
        }

        public void Add(HttpModule module)
        {
            _modules.Add(module);
        }

        public void Start(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            var listener = _listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "HttpServer accept" }.Start();
            Log(LogPrio.Info, "Listening on " + address + ":" + port);
        }

        public void Start(IPAddress address, int port, X509Certificate certificate, SslProtocols protocols,
                          RemoteCertificateValidationCallback validationCallback, bool requireClientCerts)
        {
            _certificate = certificate;
            _protocols = protocols;
            _validation = validationCallback;
            _requireClientCertificate = requireClientCerts;
            Start(address, port);
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Stop();
        }

        private void Log(LogPrio prio, string message)
        {
            var writer = LogWriter;
            if (writer != null)
                writer.Write(this, prio, message);
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "HttpServer client" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var ssl = new SslStream(stream, false, _validation);
                        ssl.AuthenticateAsServer(_certificate, _requireClientCertificate, _protocols, false);
                        stream = ssl;
                    }
                    var request = HttpRequest.Parse(stream, _decoders);
                    if (request == null)
                        return;
                    request.RemoteEndPoint = client.Client.RemoteEndPoint;
                    var response = new HttpResponse(stream, ServerName);
                    Log(LogPrio.Info, request.Method + " " + request.Uri.PathAndQuery + " from " + request.RemoteEndPoint);
                    Handle(request, response);
                    stream.Flush();
                }
                catch (Exception e)
                {
                    Log(LogPrio.Error, "Connection failed: " + e.Message);
                }
            }
        }

        private void Handle(HttpRequest request, HttpResponse response)
        {
            // A new session is made for every request, so values stored in it, such as the login
            // tag, never reach the next request; the library keeps sessions across requests
            // through a session cookie and a session store.
            var session = new MemorySession();
            try
            {
                foreach (var auth in AuthenticationModules)
                {
                    if (!auth.AuthenticationRequired(request))
                        continue;
                    var header = request.Headers["Authorization"];
                    object login = null;
                    if (header != null && header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                        login = auth.Authenticate(header.Substring(7), ServerName, request.Method);
                    if (login == null)
                    {
                        Log(LogPrio.Warning, "Authentication required for " + request.UriPath);
                        response.Status = HttpStatusCode.Unauthorized;
                        response.AddHeader("WWW-Authenticate", auth.CreateChallenge(ServerName));
                        response.Send();
                        return;
                    }
                    session["__authtag"] = login;
                }
                foreach (var module in _modules)
                {
                    if (module.Process(request, response, session))
                    {
                        if (!response.Sent)
                            response.Send();
                        return;
                    }
                }
                response.Status = HttpStatusCode.NotFound;
                response.Send();
            }
            catch (Exception e)
            {
                Log(LogPrio.Error, "Request " + request.UriPath + " failed: " + e);
                var handler = ExceptionThrown;
                if (handler != null)
                    handler(this, e);
                if (!response.Sent)
                {
                    response.Status = HttpStatusCode.InternalServerError;
                    response.Send();
                }
            }
        }
    }
}
