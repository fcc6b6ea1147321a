/*
 * Wraps SerialPort so the stream taken right after opening is kept out of finalization while the
 * port lives and is disposed together with it; exceptions from either dispose are swallowed.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace CleanCash.Api.Classes
{
public class DisposeableSerialPort: SerialPort
{
	private Stream _baseStream;
	private bool _disposed;
	public DisposeableSerialPort(string portName) : base(portName)	{ }
	
	public new void Open()
	{
		if(_disposed)
			throw new ObjectDisposedException(GetType().FullName);
		base.Open();
		_baseStream = BaseStream;
		GC.SuppressFinalize(_baseStream);
	}
	
	// Overrides the port's own dispose, so a using block, an IDisposable reference and Close()
	// come here as well.
	protected override void Dispose(bool disposing)
	{
		if(disposing)
		{
			try { base.Dispose(disposing); }
			catch(Exception) {}
			if(_baseStream != null)
			{
				try { _baseStream.Dispose(); }
				catch(Exception) { }
				_baseStream = null;
			}
		}
		else if(_baseStream != null)
		{
			// On the finalizer path the stream is handed back to its own finalizer instead of
			// being disposed here.
			GC.ReRegisterForFinalize(_baseStream);
			_baseStream = null;
		}
		_disposed = true;
	}
	
	public new void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	~DisposeableSerialPort() { Dispose(false); }
}
}
