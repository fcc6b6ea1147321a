using System;

namespace CleanCash.Api.Interfaces
{
    /// <summary>
    /// RTS selects the RequestToSend handshake in Rs232Communicator.Open; None keeps RTS
    /// permanently raised instead.
    /// </summary>
    public enum CommunicatorFlow
    {
        None,
        RTS
    }

    public interface ICommunicator : IDisposable
	{	
		bool IsOpen { get; }
		
		void CheckPortStatus();
		
		// Opens the communication channel
		void Open(string portName, int speed, CommunicatorFlow flow);
		
		// Closes the communication channel
		void Close();
		
		// Recieves a response from a CleanCash unit
		string ReadResponse();
		
		// Sends a request to a CleanCash unit
		void SendMessage(string message);
		
		// Sends a message to the CleanCash unit and returns the result.
		string SendMessageReadResponse(string message);
	}
}
