using System.Collections.Generic;
using log4net;

namespace CleanCash.Classes {
    public static class Utility {
        /// <summary>
        /// Returns the supplied string if it is not null or empty. 
        /// Otherwise null is returned.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string NullStr(string s) {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// The reverse of NullStr: null becomes an empty string, and other values pass through.
        /// </summary>
        public static string EmptyStr(string s) {
            return s ?? string.Empty;
        }

        /// <summary>
        /// Trims every field and drops empty ones, so "a, ,b," gives ["a","b"]. A null s throws.
        /// </summary>
        public static string[] TrimSplit(string s, char separator) {
            string[] sources = s.Split(separator);
            List<string> result = new List<string>(sources.Length);
            foreach (var src in sources) {
                string field = src.Trim();
                if (field.Length > 0)
                    result.Add(field);
            }
            return result.ToArray();
        }
    }
}
