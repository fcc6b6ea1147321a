using System.Collections.Generic;
using System.IO.Ports;
using CleanCash.Api;
using CleanCash.Api.Interfaces;

namespace CleanCash.Classes.API
{
    /// <summary>
    /// Finds the serial ports that have a CleanCash unit attached.
    /// </summary>
    public static class CleanCashEnumerator
    {
        /// <summary>
        /// Returns every port name from the system on which a unit answers a status check at
        /// 9600 baud without flow control.
        /// </summary>
        public static List<string> GetCleanCashPorts()
        {
            var ports = new List<string>();
            foreach (var portname in SerialPort.GetPortNames())
            {
                var comm = new Communication();
                try
                {
                    if (comm.Open(portname + ":9600,None") != CommunicationResult.RC_SUCCESS)
                        continue;
                    if (comm.CheckStatus() == CommunicationResult.RC_SUCCESS)
                        ports.Add(portname);
                    comm.Close();
                }
                finally
                {
                    comm.Dispose();
                }
            }
            return ports;
        }
    }
}
