/*
 * Loads accounts from res/users.xml at construction into a sorted list keyed by lowercased name.
 * Each user element supplies name and password attributes. An optional authorizations child can
 * carry an isAdmin attribute and contain authorization elements with name attributes. A repeated
 * name stops the load with an exception. getUserByName does no lowercasing, so a mixed-case name
 * never matches a key.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using System.Security.Cryptography;

namespace httpserv
{
	public class Users
	{
		private HttpServer serverInstance;
		
		private SortedList<string, User> userList = new SortedList<string, User>();
		
		public Users(HttpServer parent)
		{
			serverInstance = parent;
			
			XmlTextReader textReader = new XmlTextReader(Util.AppPath.getAppPath() + "/res/users.xml");
			textReader.XmlResolver = null;
			while (textReader.Read()) 
  			{
				if (textReader.NodeType == XmlNodeType.Element)
				{
					switch(textReader.Name)
					{
						case "user":
							string username = null;
							string password = null;
							
							// Attributes may come in any order. Attributes other than name and
							// password are ignored.
							textReader.MoveToFirstAttribute();
							do
							{
								if (textReader.Name == "name") username = textReader.ReadContentAsString().ToLower();
								else if (textReader.Name == "password") password = textReader.ReadContentAsString();
							}while (textReader.MoveToNextAttribute());

							// Moves back to the element so that ReadToDescendant searches this
							// user's children.
							textReader.MoveToElement();
							
							if (username != null && password != null)
							{
								// The check runs on the lowercased name, so "Bob" and "bob" count
								// as the same user.
								if (userList.ContainsKey(username))
								{	
									throw new Exception("User name defined more than once : " + username);
								}
								
								userList.Add(username, new User(username, password));
								
								if (textReader.ReadToDescendant("authorizations"))
								{
									// Only the first attribute of authorizations is checked, and
									// it counts only when it is named isAdmin and reads as true.
									if (textReader.MoveToFirstAttribute())
									{
										if (textReader.Name == "isAdmin" && textReader.ReadContentAsBoolean())
										{
											userList[username].IsAdmin = true;
										}
										textReader.MoveToElement();
									}
									// Visits every authorization element among the children of
									// authorizations and records its name attribute when that is
									// the first attribute.
									for (bool found = textReader.ReadToDescendant("authorization"); found; found = textReader.ReadToNextSibling("authorization"))
									{
										if (textReader.MoveToFirstAttribute())
										{
											if (textReader.Name == "name") userList[username].addAuthorization(textReader.ReadContentAsString());
											textReader.MoveToElement();
										}
									}
								}
						     }
                         break;
				      }
				  }
			  }
			  textReader.Close();
		}
		
		public User getUserByName(string name)
		{
			if (!userList.ContainsKey(name)) return null;
			
			return userList[name];
		}
	}
}
