/*
 * Answers REST requests with XML text built in memory. Status reports live unit status from the
 * unit manager, Units lists the port entries of the CleanCash configuration section, and Routes
 * lists, adds or removes routes in the Router section. Each public action checks the HTTP method.
 * When the URL carries an Id, it hands off to a protected overload that writes only the first
 * match and no root element. Every answer goes through GetWriter, so the XML declaration names the
 * response encoding.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using CleanCash.Classes.Config;
using HttpServer;
using HttpServer.MVC.Controllers;

namespace CleanCash.Classes.Controllers
{
    public class RestController : RequestController
    {
        /// <summary>
        /// Clone uses this copying constructor, so cloned controllers have Status as their default
        /// method.
        /// </summary>
        public RestController(RequestController controller) : base(controller)
        {
            DefaultMethod = "Status";
        }

        public RestController()
        {
        }

        /// <summary>
        /// A StringWriter that reports the response encoding, so the XML declaration names the
        /// encoding that the response is sent in.
        /// </summary>
        private class EncodedStringWriter : StringWriter
        {
            private readonly Encoding _encoding;

            public EncodedStringWriter(StringBuilder sb, Encoding encoding) : base(sb)
            {
                _encoding = encoding;
            }

            public override Encoding Encoding
            {
                get { return _encoding; }
            }
        }

        /// <summary>
        /// The declaration takes the response encoding from the writer underneath.
        /// </summary>
        private XmlWriter GetWriter(StringBuilder st)
        {
            return XmlWriter.Create(new EncodedStringWriter(st, Response.Encoding));
        }

        public string Status()
        {
            // Any method other than GET is refused here, before the Id is looked at.
            if (Request.Method != "GET")
                throw new NotSupportedException("Only GET supported");

            if (!string.IsNullOrEmpty(Id))
                return Status(Id);

            var ss = new StringBuilder();
            var xw = GetWriter(ss);
            xw.WriteStartDocument();
            xw.WriteStartElement("units");

            // One unit element per unit goes inside the units root; with no units the answer is an
            // empty units element.
            foreach (var unit in CcsContext.Current.UnitManager.Units())
                WriteUnitStatus(unit, xw);

            xw.WriteEndElement(); //units
            xw.WriteEndDocument();
            xw.Flush();

            return ss.ToString();
        }

        protected string Status(string id)
        {
            if (Request.Method != "GET")
                throw new NotSupportedException("Only GET supported");

            // There is no wrapping element; an unknown id gives an empty answer.
            var ss = new StringBuilder();
            var xw = GetWriter(ss);
            xw.WriteStartDocument();
            foreach (var unit in CcsContext.Current.UnitManager.Units())
                if (unit.Id == id)
                {
                    WriteUnitStatus(unit, xw);
                    break;
                }
            // WriteStartDocument alone leaves the writer in the Prolog state, and only a written
            // unit element moves it on. Prolog here therefore means no unit had the id.
            if (xw.WriteState == WriteState.Prolog)
                return "";
            xw.WriteEndDocument();
            xw.Flush();

            return ss.ToString();
        }

        /// <summary>
        /// CheckStatus must come before reading LastMainStatus, or the value written would be the
        /// status from an earlier check. The status is written as a number in the element's text: a
        /// unit with id U1 and status value 2 gives &lt;unit id="U1"&gt;2&lt;/unit&gt;.
        /// </summary>
        private static void WriteUnitStatus(IUnit unit, XmlWriter writer)
        {
            //Status check is requested
            unit.CheckStatus();

            //Get latest (as we just asked for one)
            var mainStatus = (int) unit.LastMainStatus;

            writer.WriteStartElement("unit");
            writer.WriteAttributeString("id", unit.Id);
            writer.WriteValue(mainStatus);
            writer.WriteEndElement();
        }
        public string Units()
        {
            if (Request.Method != "GET")
                throw new NotSupportedException("Only GET supported");

            if (!string.IsNullOrEmpty(Id))
                return Units(Id);

            // The section comes from the application configuration through ConfigurationManager.
            // If it is missing or of another type, the plain text No config is returned instead of
            // XML.
            var cs = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (cs == null)
                return "No config";

            var sb = new StringBuilder();
            var xw = GetWriter(sb);
            xw.WriteStartDocument();
            xw.WriteStartElement("units");

            // Entries are written in configuration order, one unit element each with port, speed
            // and flowcontrol children.
            foreach (PortElement unit in cs.Units)
                WriteUnit(unit, xw);

            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();

            return sb.ToString();
        }

        /// <summary>
        /// The Id from the URL is matched against port name; only the first matching port is
        /// written, and an unknown port gives an empty answer.
        /// </summary>
        protected string Units(string port)
        {
            if (Request.Method != "GET")
                throw new NotSupportedException("Only GET supported");

            var cs = ConfigurationManager.GetSection("CleanCash") as CleanCashConfigSection;
            if (cs == null)
                return "No config";

            var sb = new StringBuilder();
            var xw = GetWriter(sb);
            xw.WriteStartDocument();

            foreach (PortElement pe in cs.Units)
            {
                if (pe.Port == port)
                {
                    WriteUnit(pe, xw);
                    break;
                }
            }

            if (xw.WriteState == WriteState.Prolog)
                return "";
            xw.WriteEndDocument();
            xw.Flush();

            return sb.ToString();
        }

        private static void WriteUnit(PortElement unit, XmlWriter writer)
        {
            writer.WriteStartElement("unit");
            writer.WriteElementString("port", unit.Port);
            writer.WriteElementString("speed", unit.Speed.ToString());
            writer.WriteElementString("flowcontrol", unit.FlowControl);
            writer.WriteEndElement(); //unit
        }

        public string Routes()
        {
            // Here the Id is checked before the method, so POST and DELETE reach the overload only
            // with an Id. Without one, anything but GET is refused.
            if (!string.IsNullOrEmpty(Id))
                return Routes(Id);

            if (Request.Method != "GET")
                throw new NotSupportedException("Only GET supported");

            // Routes are read from the configuration loaded by ConfigurationFilesManager on every
            // call, not from ConfigurationManager as Units does.
            var config = CcsContext.Current.ConfigurationFilesManager.Load();
            var rs = config.GetSection("Router") as RouterConfigSection;
            if (rs == null)
                return "No routes";

            var sb = new StringBuilder();
            var xw = GetWriter(sb);
            xw.WriteStartDocument();
            xw.WriteStartElement("routes");

            foreach (RouteElement pe in rs.Routes)
                WriteRoute(pe, xw);

            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();

            return sb.ToString();
        }
        /// <summary>
        /// The id is matched against either PosId or OrganizationId; the first matching route is
        /// returned, and an unknown id gives an empty answer.
        /// </summary>
        protected string Routes(string id)
        {
            switch (Request.Method)
            {
                case "GET":
                    break;
                // The route values are taken from the request's form, as AdminController.Routes
                // does.
                case "POST":
                    // The route to add comes from the form fields PosId, OrgId and UnitId, not
                    // from the URL Id. After adding, the answer is the route matching the URL Id,
                    // which can differ from the one just added.
                    var posId = Utility.NullStr(Request.Form["PosId"].Value);
                    var orgNo = Utility.NullStr(Request.Form["OrgId"].Value);
                    var unitId = Request.Form["UnitId"].Value;
                    RuntimeConfigHelper.AddRoute(posId, orgNo, unitId);
                    break;
                // DELETE removes the route named by the form fields and answers with an empty
                // string, without reading the routes back.
                case "DELETE":
                    var posId1 = Utility.NullStr(Request.Form["PosId"].Value);
                    var orgNo1 = Utility.NullStr(Request.Form["OrgId"].Value);
                    var unitId1 = Request.Form["UnitId"].Value;
                    RuntimeConfigHelper.RemoveRoute(posId1, orgNo1, unitId1);
                    return "";
                default:
                    throw new NotSupportedException(Request.Method);
            }

            var config = CcsContext.Current.ConfigurationFilesManager.Load();
            var rs = config.GetSection("Router") as RouterConfigSection;
            if (rs == null)
                return "No routes";

            var sb = new StringBuilder();
            var xw = GetWriter(sb);
            xw.WriteStartDocument();
            // A route matches if either its PosId or its OrganizationId equals the id; id
            // 1234567890 finds a route with an empty PosId and that organization id.
            foreach (RouteElement pe in rs.Routes)
                if (pe.PosId == id || pe.OrganizationId == id)
                {
                    WriteRoute(pe, xw);
                    break;
                }

            if (xw.WriteState == WriteState.Prolog)
                return "";
            xw.WriteEndDocument();
            xw.Flush();

            return sb.ToString();
        }

        /// <summary>
        /// Each route becomes one route element with posid, orgid and unitid children, in that
        /// order.
        /// </summary>
        private static void WriteRoute(RouteElement route, XmlWriter writer)
        {
            writer.WriteStartElement("route");
            writer.WriteElementString("posid", route.PosId);
            writer.WriteElementString("orgid", route.OrganizationId);
            writer.WriteElementString("unitid", route.UnitId);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new RestController(this);
        }
    }
}
