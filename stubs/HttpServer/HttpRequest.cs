// Stand-in for the web server library's request, input and response types (see HttpServer.cs).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using HttpServer.FormDecoders;

namespace HttpServer
{
    /// <summary>
    /// One named input field; Value is the first value, or null when the field is absent.
    /// </summary>
    public class HttpInputItem
    {
        public HttpInputItem(string name)
        {
            Name = name;
            Values = new List<string>();
        }

        public string Name { get; private set; }
        public List<string> Values { get; private set; }

        public string Value
        {
            get { return Values.Count > 0 ? Values[0] : null; }
        }
    }

    /// <summary>
    /// Form or query string fields; a repeated field collects all its values in one item.
    /// </summary>
    public class HttpInput
    {
        private readonly Dictionary<string, HttpInputItem> _items = new Dictionary<string, HttpInputItem>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, string value)
        {
            HttpInputItem item;
            if (!_items.TryGetValue(name, out item))
                _items[name] = item = new HttpInputItem(name);
            item.Values.Add(value);
        }

        public HttpInputItem this[string name]
        {
            get
            {
                HttpInputItem item;
                return _items.TryGetValue(name, out item) ? item : new HttpInputItem(name);
            }
        }

        public static HttpInput ParseUrlEncoded(string text, Encoding encoding)
        {
            var input = new HttpInput();
            foreach (var pair in (text ?? "").Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                input.Add(HttpUtility.UrlDecode(name, encoding), HttpUtility.UrlDecode(value, encoding));
            }
            return input;
        }
    }

    public interface IHttpRequest
    {
        string Method { get; }
        Uri Uri { get; }
        string UriPath { get; }
        NameValueCollection Headers { get; }
        Stream Body { get; }
        HttpInput Form { get; }
        HttpInput QueryString { get; }
    }

    public class HttpRequest : IHttpRequest
    {
        public string Method { get; private set; }
        public Uri Uri { get; private set; }
        public string UriPath { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public Stream Body { get; private set; }
        public HttpInput Form { get; private set; }
        public HttpInput QueryString { get; private set; }
        public EndPoint RemoteEndPoint { get; set; }

        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                    return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Reads the request line, the headers and a body of Content-Length bytes. Returns null
        /// when the client closed the connection without sending a request.
        /// </summary>
        public static HttpRequest Parse(Stream stream, FormDecoderProvider decoders)
        {
            var line = ReadLine(stream);
            if (string.IsNullOrEmpty(line))
                return null;
            var parts = line.Split(' ');
            if (parts.Length < 2)
                throw new InvalidDataException("Bad request line");

            var request = new HttpRequest { Method = parts[0].ToUpperInvariant(), Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase) };
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    request.Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }

            request.Uri = new Uri("http://" + (request.Headers["Host"] ?? "localhost") + parts[1]);
            request.UriPath = Uri.UnescapeDataString(request.Uri.AbsolutePath);
            request.QueryString = HttpInput.ParseUrlEncoded(request.Uri.Query.TrimStart('?'), Encoding.UTF8);

            int length;
            int.TryParse(request.Headers["Content-Length"], out length);
            var body = new byte[Math.Max(length, 0)];
            int read = 0;
            while (read < body.Length)
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                    break;
                read += n;
            }
            request.Body = new MemoryStream(body, 0, read, false, true);
            request.Form = (decoders != null ? decoders.Decode(request.Headers["Content-Type"], request.Body, Encoding.UTF8) : null) ?? new HttpInput();
            request.Body.Seek(0, SeekOrigin.Begin);
            return request;
        }
    }

    public interface IHttpResponse
    {
        Stream Body { get; }
        Encoding Encoding { get; set; }
        string ContentType { get; set; }
        HttpStatusCode Status { get; set; }
        void AddHeader(string name, string value);
        void Send();
    }

    /// <summary>
    /// Collects the body in memory and writes status line, headers and body once on Send. The body
    /// stream may be closed by the caller before Send; what was written is still sent.
    /// </summary>
    public class HttpResponse : IHttpResponse
    {
        private readonly Stream _connection;
        private readonly string _serverName;
        private readonly NameValueCollection _headers = new NameValueCollection();
        private readonly MemoryStream _body = new MemoryStream();

        public HttpResponse(Stream connection, string serverName)
        {
            _connection = connection;
            _serverName = serverName;
            Encoding = Encoding.UTF8;
            ContentType = "text/html";
            Status = HttpStatusCode.OK;
        }

        public Stream Body { get { return _body; } }
        public Encoding Encoding { get; set; }
        public string ContentType { get; set; }
        public HttpStatusCode Status { get; set; }
        public bool Sent { get; private set; }

        public void AddHeader(string name, string value)
        {
            _headers.Add(name, value);
        }

        public void Send()
        {
            if (Sent)
                throw new InvalidOperationException("Response already sent");
            Sent = true;
            var body = _body.ToArray();
            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", (int)Status, Status);
            head.AppendFormat("Server: {0}\r\n", _serverName);
            head.AppendFormat("Content-Type: {0}; charset={1}\r\n", ContentType, Encoding.WebName);
            head.AppendFormat("Content-Length: {0}\r\n", body.Length);
            // This stub always closes the connection after one response, while the library can
            // keep a connection open for further requests when the client asks for keep-alive.
            head.Append("Connection: close\r\n");
            foreach (string name in _headers)
                head.AppendFormat("{0}: {1}\r\n", name, _headers[name]);
            head.Append("\r\n");
            var bytes = Encoding.ASCII.GetBytes(head.ToString());
            _connection.Write(bytes, 0, bytes.Length);
            _connection.Write(body, 0, body.Length);
            _connection.Flush();
        }
    }
}
