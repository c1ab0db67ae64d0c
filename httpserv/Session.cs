/*
 * Keeps sessions in memory, keyed by ids made from GUIDs. login checks the name and password
 * through Users and opens a session bound to the client IP. Sessions expire 10 minutes after
 * creation, measured from dtConnectionTime, which this code never refreshes. Expired sessions are
 * purged on every lookup. Access to the dictionary happens under a lock on sessionList.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace httpserv
{
	public class Sessions
	{
		protected HttpServer serverInstance;
		
		private Dictionary<string, Session> sessionList = new Dictionary<string, Session >(10);
		
		public Sessions(HttpServer parent)
		{
			this.serverInstance = parent;
			
		}
		
		protected Session openSession(User user, string IP)
		{
			// A GUID with hyphens removed: 32 hex characters.
			string sid = Guid.NewGuid().ToString().Replace("-", "");
			Session session = new Session(sid, IP, user);
			lock(sessionList)
			{
				sessionList.Add(sid, session);
			}
			return session;
		}
		
		public Session login(string username, string password, string IP)
		{
			// A null result here, or a wrong password, makes login return null.
			User u = serverInstance.users.getUserByName(username);
			if (u == null) return null;
			if (!u.isPasswordValid(password)) return null;

			return openSession(u, IP);
		}

		public void cleanUp()
		{
		    Session[] a;
			lock(sessionList)
			{
				a = new Session[sessionList.Count];
				// Values are copied into an array first, because removing entries while
				// enumerating the dictionary would throw.
				sessionList.Values.CopyTo(a, 0);
				for(int i = 0; i < a.Length; i++)
				{
					// Age is measured from creation, with a limit of 600 seconds.
					if ((DateTime.Now - a[i].dtConnectionTime) > TimeSpan.FromSeconds(60 * 10))
					{
						sessionList.Remove(a[i].sid);
					}
				}
			}
		}
		
		public Session getSessionFromSID(string sid, string IP)
		{
			cleanUp();
			Session s = null;
			lock(sessionList)
			{
				if(sessionList.ContainsKey(sid)) s = sessionList[sid];
			}
			// The sid must exist and the caller's IP must equal the one recorded at login.
			// Otherwise the result is null.
			if (s != null && s.IP == IP) return s;
			else return null;
		}
	}
	
	public class Session
	{
		public User user;
		public DateTime dtConnectionTime;
		public string sid;
		public string IP;
		public string token = Guid.NewGuid().ToString("N");	// asked back by a confirmed delete in the registry editor
		
		public Session(string sid, string IP, User user)
		{
			this.user = user;
			this.sid = sid;
			this.IP = IP;
			dtConnectionTime = DateTime.Now;
		}
	}	
}
