using System;
using System.Security.Cryptography.X509Certificates;
using HttpServer;

namespace CleanCash.Classes
{
	/// <summary>
	/// Represent a HTTP server.
	/// </summary>
	public interface IHttp : IDisposable
	{
		/// <summary>
		/// Returns the certificate the server uses.
		/// </summary>
		X509Certificate GetCertificate();
		void Start();
		void Stop();
	}
}
