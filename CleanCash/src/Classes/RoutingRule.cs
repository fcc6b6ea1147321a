using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CleanCash.Classes {
	/// <summary>
	/// Abstract router rule
	/// </summary>
	public abstract class RoutingRule { 
		public abstract bool IsWildcardRoute { get; }

		public abstract string GetDestination(string posid, string organizationId);
	}

	/// <summary>
	/// Router rule for single POS (supports wildcards)
	/// </summary>
	public class PosRoutingRule : RoutingRule 
	{
		/// <summary>
		/// Matches an unescaped '?' or '*' in a POS id, the two wildcards that WildcardToRegex knows.
		/// </summary>
		private static readonly Regex RegWildcards = new Regex("(?:^|[^\\\\])(?:\\?|\\*)");

		private string _posId;
		private string _unitId;
		private Regex _regex;

		public string PosId {
			get { return _posId; }
			set
			{
				if (value == null) throw new ArgumentNullException();

				// Accepts 1 to 16 characters of any kind except a newline.
				if (!Regex.IsMatch(value, @"^.{1,16}$")) throw new ArgumentException( );

				_posId = value;
				// The matcher is rebuilt on every set. A rule whose PosId was never set has no
				// matcher, and GetDestination would fail.
				_regex = new Regex(WildcardToRegex(value), RegexOptions.Compiled);
			}
		}

		public string UnitId {
			get { return _unitId; }
			set {
				if (value == null) throw new ArgumentNullException();

				// Must be "RIHTT" followed by exactly 12 digits, which is 17 characters in all.
				if (!Regex.IsMatch(value, @"^RIHTT\d{12}$")) throw new ArgumentException();

				_unitId = value;
			}
		}

		public override bool IsWildcardRoute {
			get { return RegWildcards.IsMatch(_posId); }
		}

		public override string GetDestination(string posid, string organizationId)
		{
			if (!_regex.IsMatch(posid)) return null;

			return UnitId;
		}

		/// <summary>
		/// Example: "Kassa*" becomes "^Kassa.*$" and "K?" becomes "^K.$". Escape runs first, so
		/// every other character matches literally.
		/// </summary>
		public static string WildcardToRegex(string pattern)
		{
			// convert a filter which may use the wildcards '*' and '?'
			// to an anchored regex string

			const string escapedStar = @"\*";
			const string anyCharacters = @".*";

			const string escapedQuestionMark = @"\?";
			const string anyCharacter = @".";

			var sb = new StringBuilder( );
			sb.Append("^");
			// Escape turns '*' into "\*" and '?' into "\?". Those escaped forms are what the
			// Replace calls look for.
			sb.Append(Regex.Escape(pattern).
					  Replace(escapedStar, anyCharacters).
					  Replace(escapedQuestionMark, anyCharacter));
			sb.Append("$");
			return sb.ToString();
		}

	}


	/// <summary>
	/// Router rule based on organization id
	/// </summary>
	public class OrganizationRoutingRule : RoutingRule 
	{
		private string _organizationId;
		private string _unitId;

		public string OrganizationId {
			get { return _organizationId; }
			set {
				if (value == null) throw new ArgumentNullException();

				// Accepts ten digits, with an optional hyphen after the sixth. The value is stored
				// without the hyphen.
				if (!Regex.IsMatch(value, @"^\d{6}-?\d{4}$")) throw new ArgumentException();

				_organizationId = value.Replace("-", "");
			}
		}

		public string UnitId {
			get { return _unitId; }
			set {
				if (value == null) throw new ArgumentNullException();

				if (!Regex.IsMatch(value, @"^RIHTT\d{12}$")) throw new ArgumentException();

				_unitId = value;
			}
		}

		public override bool IsWildcardRoute {
			get { return false; }
		}

		public override string GetDestination(string posid, string organizationId)
		{
			// The hyphen is dropped from the input as the setter drops it from the stored value.
			if (organizationId == null || organizationId.Replace("-", "") != OrganizationId) return null;

			return UnitId;
		}
	}
}
