/*
 * Starts an HttpServer whose IpAuth handler returns a local flag and counts its calls. Over
 * loopback it checks that a refused client gets no answer and is not listed, while an allowed one
 * is asked once and then remembered.
 */
using System;
using httpserv;
using Xunit;

namespace Tests
{
	public class IpAuthorizationTests
	{
		[Fact]
		public void RefusedAddressIsDisconnectedAndAllowedOneIsAskedOnlyOnce()
		{
			Environment.CurrentDirectory = Util.AppPath.getAppPath();
			bool allow = false;
			int asked = 0;
			HttpServer server = new HttpServer();
			server.IpAuth += delegate(string ip) { asked++; return allow; };
			server.logChanged += delegate(string line) { };
			server.Start();
			try
			{
				Http.WaitListening(true);
				Assert.Null(Http.Get("/"));
				Assert.Empty(server.authorizedIPs);

				allow = true;
				asked = 0;
				Assert.Equal(200, Http.Get("/").Code);
				Assert.Equal(200, Http.Get("/").Code);
				Assert.Equal(1, asked);
				Assert.Equal(new string[] { "127.0.0.1" }, server.authorizedIPs);
			}
			finally
			{
				server.Stop();
				Http.WaitListening(false);
			}
		}
	}
}
