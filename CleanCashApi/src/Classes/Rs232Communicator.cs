using System;
using System.IO;
using System.IO.Ports;
using CleanCash.Api.Interfaces;

namespace CleanCash.Api.Classes
{
    // This class encapculates a communication mechanism with a CleanCash Unit over a COM port.
    // It only transports message strings and does not compose or interpret CCSP messages itself.
    public class Rs232Communicator : ICommunicator
    {
        // Port configurations.
        private const int ReadTimeout = 500;
        private const int WriteTimeout = 500;

        private bool _disposed;
        /// <summary>
        /// _port is null whenever no port is held, including after any failure disposed it; IsOpen
        /// and every operation rely on that.
        /// </summary>
        protected DisposeableSerialPort _port;

        public bool IsOpen
        {
            get
            {
                return _port != null && _port.IsOpen;
            }
        }
        
        public Rs232Communicator()
        {
            _disposed = false;
            _port = null;
        }

        // Destroys this communicator and frees any resources held by it.
        // An iocp port might no be freed otherwise.
        private void Dispose(bool disposing)
        {
            // Skip if already disposed.
            if (_disposed)
                return;

            // The port is closed only when disposing; from the finalizer it is left alone.
            if (disposing)
            {
                Close();
            }
            // Set after Close, because Close throws once _disposed is true.
            _disposed = true;
        }

        ~Rs232Communicator()
        {
            Dispose(false);
        }

        public void CheckPortStatus()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);

            // If port is null, it is considered not to be open.
            if (_port == null)
                throw new IOException("Port is closed.");
            
            // Toggling DTR fails with an IOException when the port is no longer available.
            try
            {
                // Ends with DTR raised, the state Open leaves it in.
                _port.DtrEnable = false;
                _port.DtrEnable = true;
            }
            catch (IOException)
            {
                // Dropping the port makes IsOpen false and lets the next Open build a fresh one.
                DisposePort();
                throw;
            }
        }

        // Opens a port and sets the name and speed.
        public void Open(string portName, int speed, CommunicatorFlow flow)
        {
            if (_disposed)
                throw new ObjectDisposedException(this.ToString());
            if (portName == null)
                throw new ArgumentNullException("portName");

            if (IsOpen)
                throw new InvalidOperationException("Port already open.");

            // A port that exists but is not open is stale and is disposed before being replaced.
            if (_port != null)
                DisposePort();

            // Set up the port.
            DisposeableSerialPort port = null;
            try
            {
                // NewLine "\r" makes ReadLine stop at the carriage return ending every CCSP
                // message; the returned string excludes it. Timeouts are in milliseconds.
                port = new DisposeableSerialPort(portName)
                {
                    BaudRate = speed,
                    DataBits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    Handshake = flow == CommunicatorFlow.RTS
                        ? Handshake.RequestToSend
                        : Handshake.None,
                    ReadTimeout = ReadTimeout,
                    WriteTimeout = WriteTimeout,
                    NewLine = "\r"
                };

                port.Open();
                port.DtrEnable = true;
                // Under the RequestToSend handshake the driver controls RTS itself; without a
                // handshake RTS is held raised.
                if (flow == CommunicatorFlow.None)
                    port.RtsEnable = true;
            }
            catch (Exception)
            {
                // port is still null if the constructor threw.
                if (port != null)
                {
                    try { port.Dispose(); }
                    catch (Exception) { }
                }
                
                throw;
            }

            // The port is stored only after every setup step succeeded, so a failed Open leaves
            // the communicator without a port.
            _port = port;
        }

        // Closes the port, if none has been opened, this has no effect.
        public void Close()
        {
            if (_disposed)
                throw new ObjectDisposedException(this.GetType().FullName);

            // In case method is called pre-emptively and
            // port has not been created, it is ok to just exit method.
            if (_port == null)
                return;

            // Try to close the port serial and port.
            try
            {
                // DTR is dropped before disposing; a failure here is ignored so the port is
                // disposed regardless.
                if (_port.IsOpen)
                    _port.DtrEnable = false;
            }
            catch (Exception)
            {
                // Really not much to do here, just discard and let it die.
            }

            DisposePort();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Attempts to dispose of the port object, suppressing any exceptions.
        private void DisposePort()
        {
            // Callers check _port for null before calling this.
            try
            {
                _port.Dispose();
            }
            catch (Exception)
            {
                // Really not much to do here, just discard and let it die.
            }
            
            _port = null;
        }

        // Receives data from a CleanCash unit.
        public virtual string ReadResponse()
        {
            if (_disposed)
                throw new ObjectDisposedException(this.GetType().FullName);
            if (_port == null || !_port.IsOpen)
                throw new InvalidOperationException("Attempting operation on closed port.");

            // A TimeoutException from ReadLine is not caught here, so a slow reply leaves the port
            // open for another attempt.
            try
            {
                // Reads through the carriage return ending the message.
                return _port.ReadLine();
            }
            // Port must have been disposed unexpectedly.
            catch (ObjectDisposedException e)
            {
                // The port is already disposed, so it is only dropped, not disposed again.
                _port = null;
                throw new IOException("ReadResponse failed: ", e);
            }
            // Port cannot take access for some reason.
            catch (UnauthorizedAccessException e)
            {
                DisposePort();
                throw new IOException("ReadResponse could not access port", e);
            }
            // Port threw a file cannot be accessed exception, which is converted to IO excpetion.
            // This covers exceptions of both the IO and FileNotFound types. This only happens
            // when the QU is unreachable due to that it has been turned off, unplugged,
            // or the COM-port was otherwise changed.
            catch (IOException)
            {
                DisposePort();
                throw;
            }
        }

        // Sends a message string to a CleanCash unit. 
        public void SendMessage(string message)
        {
            if (_disposed)
                throw new ObjectDisposedException(this.GetType().FullName);
            if (message == null)
                throw new ArgumentNullException("message");
            if (_port == null || !_port.IsOpen)
                throw new InvalidOperationException("Attempting operation on closed port.");

            try
            {
                // Unread input is discarded first so stale bytes are not taken as the reply to
                // this message.
                _port.DiscardInBuffer(); // Clear buffer from any junk data or control characters.
                _port.Write(message);
            }
            // Port must have been disposed unexpectedly.
            catch (ObjectDisposedException e)
            {
                _port = null;
                throw new IOException("SendMessage failed: ", e);
            }
            // Port cannot take access for some reason.
            catch (UnauthorizedAccessException e)
            {
                DisposePort();
                throw new IOException("SendMessage could not access port", e);
            }
            // Port threw a file cannot be accessed exception, which is converted to IO excpetion.
            // This covers exceptions of both the IO and FileNotFound types. This only happens
            // when the QU is unreachable due to that it has been turned off, unplugged,
            // or the COM-port was otherwise changed.
            catch (IOException)
            {
                DisposePort();
                throw;
            }
        }

        // Sends a message and reads a response in a single operation.
        public string SendMessageReadResponse(string message)
        {
            if (_disposed)
                throw new ObjectDisposedException(this.GetType().FullName);
            if (message == null)
                throw new ArgumentNullException("message");

            if (_port == null || !_port.IsOpen)
                throw new InvalidOperationException("Attempting operation on closed port.");

            // ReadResponse is virtual, so a subclass override also changes the read half of this
            // call.
            SendMessage(message);
            return ReadResponse();
        }

    }
}
