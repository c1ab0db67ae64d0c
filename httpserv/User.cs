/*
 * Holds one account: name, password, admin flag and a list of named authorizations. Checks use
 * exact, case-sensitive string equality.
 */
using System;
using System.Collections.Generic;

namespace httpserv
{
	public class User
	{
		private string username;
		private string password;
		
		private List<string> authorizations = new List<string>();
		
		public User(string username, string password)
		{
			this.username = username;
			this.password = password;
		}

		private bool isAdmin;
		public bool IsAdmin
		{
			set { isAdmin = value; }
			get { return isAdmin; }
		}
		
		public void addAuthorization(string authorization)
		{
			authorizations.Add(authorization);
		}
		
		/// <summary>
		/// Linear search. Adding the same authorization twice keeps both entries.
		/// </summary>
		public bool hasAuthorization(string authorization)
		{
			return authorizations.Contains(authorization);
		}
		
		public bool isPasswordValid(string password)
		{
			return password == this.password;
		}
	}
}
