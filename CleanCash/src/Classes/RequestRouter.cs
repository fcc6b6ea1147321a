using System;
using CleanCash.Classes.Messages;

namespace CleanCash.Classes {
    /// <summary>
    /// Dispatches a request message to the appropriate unit (CleanCash device).
    /// </summary>
    public class RequestRouter {
        /// <summary>
        /// One logger for this class, named after its declaring type.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Validates a message's fundamental, technology-independent aspects.
        /// An XccspMessage must have some properties filled in to be of any
        /// use. These checks are relevant for both SOAP and HTTP issued
        /// messages, so it's best to do them here.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <exception cref="CleanCashException">If the message is invalid.</exception>
        public void ValidateRequest(string type, RequestMessage message)
        {
            // The checks run in this order and the first failure is the one reported. OrgNo is
            // required here even though routing can match on PosId alone.
            if (string.IsNullOrEmpty(type)) {
                throw new CleanCashException(FaultCode.InvalidData, "INVALID_DATA", "Type is null or empty");
            }
            if (message == null) {
                throw new CleanCashException(FaultCode.InvalidData, "INVALID_DATA", "No message body");
            }
            if (string.IsNullOrEmpty(message.PosId)) {
                throw new CleanCashException(FaultCode.InvalidData, "INVALID_DATA", "PosId is null or empty");
            }
            if (string.IsNullOrEmpty(message.OrgNo)) {
                throw new CleanCashException(FaultCode.InvalidData, "INVALID_DATA", "OrgNo is null or empty");
            }
        }

        /// <summary>
        /// Accepts a request from a pos, makes sure that identities are OK,
        /// and that it's aimed at a unit that we're expecting. The messages
        /// are dispatched to the unit and the response is handed back.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message">An XccspMessage of the right different
        /// classes depending on the request type that arrived.</param>
        /// <param name="responseType">Returns the name of the response type
        /// that should accompany the returned object.</param>
        /// <returns>The response from the unit</returns>
        /// <exception cref="CleanCashException">If the message is invalid.</exception>
        public ResponseMessage HandleRequest(string type, RequestMessage message, out string responseType)
        {
            // These are argument errors from the calling code. Bad client data is reported as
            // CleanCashException by ValidateRequest instead.
            if (string.IsNullOrEmpty(type)) {
                throw new ArgumentNullException("type");
            }
            if (message == null) {
                throw new ArgumentNullException("message");
            }

            // Null means no rule matched either the PosId or the OrgNo. The destination id is used
            // in the log and error texts, and is passed on to RegisterReceipt.
            string destination = CcsContext.Current.RoutingTable.GetDestination(message.PosId, message.OrgNo);
            if (destination == null) {
                throw new CleanCashException(FaultCode.RouteNotFound, "ROUTE_NOT_FOUND",
                                             string.Format("Route not found for PosId {0} OrgNo {1}", message.PosId,
                                                           message.OrgNo));
            }
            Log.DebugFormat("Route {0} request to unit {1}", type, destination);

            // Fetch the configured unit with the specific id
            IUnit unit = GetUnitForMessage(message);
            if (unit == null) {
                throw new CleanCashException(FaultCode.NoConnectionWithUnit, "UNIT_NOT_FOUND", string.Format("Unit {0} not available", destination));
            }
            ResponseMessage response;
            // Locking on the unit object means only one request talks to a given unit at a time,
            // while requests to different units can run in parallel. Any other code that uses a
            // unit has to lock on the same object to keep this rule.
            lock (unit) {
                try {
                    // Type names must match exactly, including case. Every branch must either set
                    // responseType, which is an out parameter, or throw.
                    switch (type) {
                        case "RequestStatus":
                            response = unit.RequestStatus(message as StatusRequest);
                            Log.DebugFormat("RequestStatus succeeded");
                            responseType = "StatusResponse";
                            break;
                        case "RegisterReceipt":
                            // RegisterReceipt is the only call that is given the destination unit
                            // id.
                            response = unit.RegisterReceipt(destination, message as Receipt);
                            Log.DebugFormat("RegisterReceipt succeeded");
                            responseType = "RegisterReceiptResponse";
                            break;
                        case "RequestIdentity":
                            response = unit.RequestIdentity(message as IdentityRequest);
                            Log.DebugFormat("RequestIdentity succeeded");
                            responseType = "IdentityResponse";
                            break;
                        case "RequestLicenseInformation":
                            response = unit.RequestLicenseInformation(message as LicenseRequest);
                            Log.DebugFormat("RequestLicenseInformation succeeded");
                            responseType = "LicenseResponse";
                            break;
                        default:
                            throw new CleanCashException(FaultCode.UnknownRequest, "UNKNOWN_REQUEST", "Unknown request " + type);
                    }
                } catch (ObjectDisposedException e) {
                    throw new CleanCashException(FaultCode.NoConnectionWithUnit, "UNIT_NOT_FOUND",
                        string.Format("Unit {0} disposed during {1}.\nDispose info: {2}", destination, type, e.Message));
                }
            }
            return response;
        }

        /// <summary>
        /// Gets the unit configured for the pos id in the provided message
        /// </summary>
        /// <param name="message">An object of some class deriving from XccspMessage</param>
        /// <returns>The unit</returns>
        /// <exception cref="CleanCashException">If no route or no configured unit was found.</exception>
        protected IUnit GetUnitForMessage(RequestMessage message) {
            // Does its own route lookup, so it can be called without going through HandleRequest.
            if (message == null)
                throw new ArgumentNullException("message");

            // Reports the fault code "PosIdNullOrEmpty", not "INVALID_DATA" as ValidateRequest
            // does.
            if (string.IsNullOrEmpty(message.PosId)) {
                throw new CleanCashException(FaultCode.InvalidData, "PosIdNullOrEmpty", "PosId is null or empty");
            }

            // Find what unit this message should go to
            string destinationUnit = CcsContext.Current.RoutingTable.GetDestination(message.PosId, message.OrgNo);

            // Is this pos known?
            if (destinationUnit == null) {
                throw new CleanCashException(FaultCode.RouteNotFound, "PosId " + message.PosId + " not found");
            }

            // Then check if we have any unit at all with that serial
            IUnit unit = CcsContext.Current.UnitManager.GetUnitById(destinationUnit);
            if (unit == null) {
                throw new CleanCashException(FaultCode.NoConnectionWithUnit, "UNIT_NOT_FOUND", "Unit " + destinationUnit + " not found.");
            }

            return unit;
        }
    }
}
