/*
 * Exposes one user entry's attributes as string properties, each stored through the
 * ConfigurationElement indexer under an attribute name equal to the property name. Only Username
 * and Password are required. When AuthenticationCollection.Add fills an entry, PosId and Roles
 * hold comma-separated lists.
 */
using System.Configuration;

namespace CleanCash.Classes.Config {
	public class AuthenticationElement : ConfigurationElement
	{
		/// <summary>
		/// Kept as plain text; no conversion to AuthenticationMethod happens in this class.
		/// </summary>
		[ConfigurationProperty("Method", IsRequired = false)]
		public string Method
		{
			get { return (string)base["Method"]; }
			set { this["Method"] = value; }
		}

		[ConfigurationProperty("PosId", IsRequired = false)]
		public string PosId
		{
			get { return (string)base["PosId"]; }
			set { this["PosId"] = value; }
		}

		[ConfigurationProperty("Roles", IsRequired = false)]
		public string Roles
		{
			get { return (string)base["Roles"]; }
			set { this["Roles"] = value; }
		}


		/// <summary>
		/// This is also the key AuthenticationCollection uses to identify entries.
		/// </summary>
		[ConfigurationProperty("Username", IsRequired = true)]
		public string Username
		{
			get { return (string)base["Username"]; }
			set { this["Username"] = value; }
		}


		[ConfigurationProperty("Password", IsRequired = true)]
		public string Password
		{
			get { return (string)base["Password"]; }
			set { this["Password"] = value; }
		}


		[ConfigurationProperty("FullName", IsRequired = false)]
		public string FullName
		{
			get { return (string)base["FullName"]; }
			set { this["FullName"] = value; }
		}


		[ConfigurationProperty("Comment", IsRequired = false)]
		public string Comment
		{
			get { return (string)base["Comment"]; }
			set { this["Comment"] = value; }
		}
	}
}
