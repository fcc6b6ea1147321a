/*
 * Keeps the user entries of a configuration section as AuthenticationElement items keyed by
 * username, with lookup, removal and adding from plain values.
 */
using System;
using System.Configuration;

namespace CleanCash.Classes.Config {
	
	public class AuthenticationCollection : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new AuthenticationElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((AuthenticationElement)element).Username;
		}

		/// <summary>
		/// Linear scan using case-sensitive string equality; returns the first match, or null when
		/// no username matches.
		/// </summary>
		public AuthenticationElement Find(string username)
		{
			foreach (AuthenticationElement element in this)
			{
				if (element.Username == username) return element;
			}
			return null;
		}

		public void Remove(string username)
		{
			if (username == null) throw new ArgumentNullException("username");

			// Counts the elements before the first match. If none matches, index ends equal to
			// Count (for example 3 for three users), which signals not found.
			var index = 0;
			foreach (AuthenticationElement element in this)
			{
				if (element.Username == username) break;
				index++;
			}
			if( index >= Count ) throw new ArgumentException("User not found");

			BaseRemoveAt(index);
		}

		public void Add( string username, string fullname, string password, string[] posid, string[] roles, string comment )
		{
			// An empty username is also rejected, with ArgumentNullException as well; an empty
			// password is allowed.
			if (String.IsNullOrEmpty( username )) throw new ArgumentNullException( "username" );
			if (password == null) throw new ArgumentNullException("password");

			// Null arrays stay null; otherwise an array such as {"1","2"} is stored as "1,2".
			BaseAdd(new AuthenticationElement
			        	{
			        		Username = username,
			        		FullName = fullname,
			        		Password = password,
			        		PosId = (posid != null) ? String.Join(",", posid) : null,
							Roles = (roles != null) ? String.Join(",", roles) : null,
			        		Comment = comment			        		
			        	});
		}
	}
}
