/*
 * Keeps the set of route entries. It builds each one as a RouteElement, keys entries by their
 * PosId and OrganizationId together, and offers checked Add and Remove. Add validates and
 * normalizes the ids and skips duplicates with a logged error. Remove finds an entry by all three
 * values and removes it by position.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;

namespace CleanCash.Classes.Config
{
    public class RoutesCollection : ConfigurationElementCollection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected override ConfigurationElement CreateNewElement()
        {
            return new RouteElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The key joins both ids and leaves out UnitId; for example, PosId "7" with no
            // organization gives "pos7;org".
            return "pos" + ((RouteElement)element).PosId + ";org" + ((RouteElement)element).OrganizationId;
        }

        /// <summary>
        /// Throws ArgumentException when no entry matches. The unit id must match exactly, while
        /// both ids are compared after passing through Utility.NullStr.
        /// </summary>
        public void Remove(string posid, string org, string unitId)
        {
            // Index ends at the first entry matching all three values, or at Count when none
            // matches.
            var index = 0;
            foreach (RouteElement e in this)
            {
                if (Utility.NullStr(e.PosId) == Utility.NullStr(posid) && Utility.NullStr(e.OrganizationId) == Utility.NullStr(org) && e.UnitId == unitId)
                    break; // match!
                index++;
            }

            if (index >= Count)
                throw new ArgumentException("Route not found");

            BaseRemoveAt(index);
        }

        public void Add(string posId, string orgNo, string unitId)
        {
            // A route needs exactly one of posId and orgNo: both empty fails here, and both
            // present fails after validation below.
            if (string.IsNullOrEmpty(posId) && string.IsNullOrEmpty(orgNo))
                throw new ArgumentException("posId and orgNo are null or empty");
            
            if (unitId == null)
                throw new ArgumentNullException("unitId");

            if ((posId != null) && (posId.Length > 0) && !Regex.Match(posId, "^.{1,16}$").Success)
                throw new ArgumentException("posId");
            if (orgNo != null)
            {
                if (orgNo.Length > 0 && !Regex.Match(orgNo, "^\\d{6}-?\\d{4}$").Success)
                    throw new ArgumentException("orgNo");
                // The hyphen is dropped before storing, so "123456-7890" is saved as "1234567890",
                // and the duplicate check below compares hyphen-free values.
                orgNo = orgNo.Replace("-", "");
            }

            if (!Regex.Match(unitId, "^RIHTT\\d{12}$").Success)
                throw new ArgumentException("unitId");

            if (!string.IsNullOrEmpty(posId) && !string.IsNullOrEmpty(orgNo))
                throw new ArgumentException("Route with posId and orgNo is not valid");

            foreach (RouteElement e in this)
            {
                // An empty posId or orgNo is no id, so it never matches another route's empty one.
                if (!string.IsNullOrEmpty(posId) && e.PosId == posId)
                {
                    Log.ErrorFormat("Duplicate route for posId '{0}' unitId='{1}'", posId, unitId);
                    // A duplicate is only logged: the method returns without throwing, so a caller
                    // cannot tell it from a successful add.
                    return;
                }
                if (!string.IsNullOrEmpty(orgNo) && e.OrganizationId == orgNo)
                {
                    Log.ErrorFormat("Duplicate route for orgNo '{0}' unitId='{1}'", orgNo, unitId);
                    return;
                }
            }

            BaseAdd(new RouteElement { PosId = posId, OrganizationId = orgNo, UnitId = unitId });
        }
    }
}
