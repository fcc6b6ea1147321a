/*
 * Handles XCCSP requests whose path starts with /xccsp. Each request must pass the "pos" role
 * check; then the body is read, a RequestEnvelope is deserialized and validated through
 * RequestRouter, and the session principal's access to the message's PosId is checked. The router
 * then handles the request, and a serialized ResponseEnvelope is written to the response. Failures
 * become XML fault envelopes built by CreateFault. _posInErrorSet records, per POS id, the request
 * type of its last logged failure, so repeats of that failure drop to debug level and a success
 * clears the entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security.Principal;
using log4net;
using System.Reflection;
using CleanCash.Classes.Messages;
using HttpServer;
using HttpServer.HttpModules;

namespace CleanCash.Classes
{
    public class XccspHttpModule : HttpModule
    {
        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Same 16-character limit that CleanCashException applies to its short message.
        /// </summary>
        private const int MaxShortMessageLength = 16;

        private readonly RequestRouter _router;

        // Keep track of posid's in errors state to only log the error once
        private readonly Dictionary<string, string> _posInErrorSet = new Dictionary<string, string>();

        /// <summary>
        /// Processes XCCSP requests through registered command handlers.
        /// </summary>
        /// <param name="router">The router handling known commands and where to send them.</param>
        /// <exception cref="ArgumentNullException"><c>router</c> is <c>null</c>.</exception>
        public XccspHttpModule(RequestRouter router)
        {
            if (router == null)
            {
                throw new ArgumentNullException("router");
            }

            _router = router;
        }

        /// <summary>
        /// Returns false only for paths outside /xccsp. Every /xccsp request returns true, even
        /// when processing throws.
        /// </summary>
        public override bool Process(IHttpRequest request, IHttpResponse response, HttpServer.Sessions.IHttpSession session)
        {
            try
            {
                Log.DebugFormat("Request received: {0}", request.Uri);
                // Other paths are left for other modules.
                if (!request.UriPath.StartsWith("/xccsp"))
                    return false;

                // Through CleanCashPrincipal.IsInRole, this passes for anyone when no rule grants
                // "pos".
                if (!CcsContext.Current.SecurityManager.IsInRole("pos"))
                {
                    // Caught by the outer catch, which only logs it; no fault body is written for
                    // this case.
                    throw new System.Security.SecurityException("Pos role required");
                }

                string requestXml;
                RequestEnvelope requestEnvelope = null;
                try
                {
                    // Rewinds the body so the whole payload is read, whatever the stream's current
                    // position.
                    request.Body.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(request.Body))
                    {
                        requestXml = sr.ReadToEnd();
                    }
                    using (var reader = XmlReader.Create(new StringReader(requestXml)))
                    {
                        requestEnvelope = RequestEnvelope.Deserialize(reader);
                    }
                }
                catch (Exception e)
                {
                    // Any read or parse failure yields an InvalidData fault. CreateFault cuts the
                    // exception message to 16 characters for the short message, and the full
                    // exception text becomes the message.
                    Log.Warn("Invalid data", e);
                    XccspHttpModule.CreateFault(response, FaultCode.InvalidData, e.Message, e.ToString());
                    response.Send();
                    return true;
                }
                // Declared outside the try so the CleanCashException handler can use them; they
                // stay null if GetRequestMessage throws.
                string posid = null;
                string requestType = null;
                try
                {
                    var requestMessage = requestEnvelope.GetRequestMessage();
                    posid = requestMessage.PosId;
                    requestType = requestEnvelope.Type;

                    Log.DebugFormat("Envelope type: {0} from PosId: {1}", requestEnvelope.Type, requestMessage.PosId);

                    // Validation runs before the access check, so invalid requests fail even for
                    // users allowed on the POS.
                    _router.ValidateRequest(requestEnvelope.Type, requestMessage);

                    // The principal comes from the session under "__authtag" and may be null.
                    var principal = session["__authtag"] as IPrincipal;

                    if (!CcsContext.Current.SecurityManager.CheckAccessToPos(principal, requestMessage.PosId))
                    {
                        string message;

                        if (null == principal || !principal.Identity.IsAuthenticated)
                        {
                            message = string.Format("Access denied for unauthenticated user to posid {0}", requestMessage.PosId);
                        }
                        else
                        {
                            message = string.Format("Access denied for user {0} to posid {1}",
                                                    principal.Identity.Name, requestMessage.PosId);
                        }

                        Log.Warn(message);
                        // Access denial uses the InvalidData code with a fixed short message.
                        XccspHttpModule.CreateFault(response, FaultCode.InvalidData, "Access denied", message);
                        response.Send();
                        return true;
                    }

                    string sessionId;
                    // The session id comes back through the out parameter and goes into the
                    // response envelope.
                    var responseMessage = _router.HandleRequest(requestEnvelope.Type, requestMessage, out sessionId);

                    // create response
                    var responseEnvelope = new ResponseEnvelope(sessionId, responseMessage);

                    // convert response to XCCS string
                    using (var sw = XmlWriter.Create(new StreamWriter(response.Body), new XmlWriterSettings { Encoding = response.Encoding }))
                    {
                        responseEnvelope.Serialize(sw);
                    }
                    // A success after logged failures clears the POS's entry, so its next failure
                    // is logged at error level again.
                    if (_posInErrorSet.ContainsKey(posid))
                    {   // This POS is now back in action - don't expect further error responses from it
                        _posInErrorSet.Remove(requestMessage.PosId);
                    }
                }
                catch (CleanCashException e)
                {
                    // The fault is only written here; it is sent by response.Send() after this try
                    // block.
                    XccspHttpModule.CreateFault(response, e.Code, e.ShortMessage, e.Message);

                    bool errorLoggingOn = true;
                    // Example: POS "12" fails request type A, which is logged as an error and
                    // recorded as 12→A. A second A failure logs at debug. A B failure logs as an
                    // error and replaces the entry with 12→B.
                    if (!string.IsNullOrEmpty(posid) && !string.IsNullOrEmpty(requestType)
                        && _posInErrorSet.ContainsKey(posid) && _posInErrorSet[posid] == requestType)
                    {   // We already log this error the last time this POS sent this request type.
                        // Lets no logspam that info again...keeping the log useful
                        errorLoggingOn = false;
                    }
                    if (errorLoggingOn)
                    {
                        Log.ErrorFormat("Request failed: Code={0}, ShortMessage={1}, Message={2}\nRequest={3}", e.Code, e.ShortMessage, e.Message, requestXml ?? "");
                        if (!string.IsNullOrEmpty(posid))
                        {
                            if (_posInErrorSet.ContainsKey(posid))
                            {
                                // Remove-then-Add, because Dictionary.Add throws on an existing
                                // key.
                                _posInErrorSet.Remove(posid);
                            }
                            if (!string.IsNullOrEmpty(requestType))
                            {
                                _posInErrorSet.Add(posid, requestType);
                            }
                        }
                    }
                    else
                    {
                        Log.DebugFormat("Request failed: Code={0}, ShortMessage={1}, Message={2}\nRequest={3}", e.Code, e.ShortMessage, e.Message, requestXml ?? "");
                    }
                }
                catch (Exception e)
                {
                    // Unexpected exceptions send a ServerInternalError fault, then rethrow to the
                    // outer catch, which logs them and returns true.
                    XccspHttpModule.CreateFault(response, FaultCode.ServerInternalError, "SERVER_EXCEPTION", e.ToString());
                    response.Send();
                    throw;
                }

                response.Send();
            }
            catch (Exception e)
            {
                // Only logs; nothing further is sent from here.
                Log.Error("Request failed", e);
            }
            return true;
        }

        /// <summary>
        /// Prepares a fault structure
        /// </summary>
        public static void CreateFault(IHttpResponse response, FaultCode code, string shortMessage, string message)
        {
            // ShortMessage can only be no longer than 16 characters
            var adjustedShortMessage = shortMessage ?? "";
            // Example: a 20-character short message keeps its first 16 characters.
            if (adjustedShortMessage.Length > MaxShortMessageLength)
            {
                adjustedShortMessage = adjustedShortMessage.Substring(0, MaxShortMessageLength);
            }

            // Create response with fault
            var responseEnvelope = new ResponseEnvelope("Fault", new FaultInfo { Code = code, ShortMessage = adjustedShortMessage, Message = message });

            // Serialize response to response body
            using (var sw = XmlWriter.Create(new StreamWriter(response.Body), new XmlWriterSettings { Encoding = response.Encoding }))
            {
                // Writes the fault envelope into response.Body using the response's encoding; the
                // caller sends it.
                responseEnvelope.Serialize(sw);
            }
        }
    }
}
