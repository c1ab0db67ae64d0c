/*
 * Runs requests against the shared server from ServerFixture over loopback. It covers static files
 * with their content types, 404s, If-Modified-Since answers and the disconnection of a stalled
 * client. It then covers the login form, sessions and user rights.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
	public class WebServerTests : IClassFixture<ServerFixture>
	{
		ServerFixture fixture;

		public WebServerTests(ServerFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void StaticPagesAreServedWithTheirTypeAndCacheAnswers()
		{
			Answer home = Http.Get("/");
			Assert.Equal(200, home.Code);
			Assert.Contains("<title>Remote Access</title>", home.Text);

			Answer css = Http.Get("/style2.css");
			Assert.Equal("text/css", css.Header("Content-Type"));

			Assert.Equal(404, Http.Get("/nothere.html").Code);
			Assert.Equal(404, Http.Get("/img/nothere/x.png").Code);

			// Sending back the server's own Last-Modified yields 304, while an older date from
			// 2001 yields the full file.
			Answer notModified = Http.Get("/style2.css", null, "If-Modified-Since: " + css.Header("Last-Modified") + "\r\n");
			Assert.Equal(304, notModified.Code);
			Assert.Equal(200, Http.Get("/style2.css", null, "If-Modified-Since: Mon, 01 Jan 2001 00:00:00 GMT\r\n").Code);

			// A client that starts a request and then sends nothing more is disconnected
			using (TcpClient stalled = new TcpClient("127.0.0.1", Http.Port))
			{
				stalled.GetStream().WriteByte((byte)'G');
				// The 15 s timeout bounds the test, and the server must drop the client sooner,
				// within 14 s.
				stalled.ReceiveTimeout = 15000;
				DateTime start = DateTime.Now;
				try
				{
					// -1 means end of stream; a reset can throw IOException instead, which is also
					// accepted.
					Assert.Equal(-1, stalled.GetStream().ReadByte());
				}
				catch (IOException)
				{
				}
				Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(14));
			}
		}

		[Fact]
		public void LoginGivesASessionToTheRightPasswordOnly()
		{
			Answer page = Http.Get("/authent/");
			Assert.Equal(200, page.Code);
			Assert.Contains("name=\"pwd\"", page.Text);

			Assert.Equal(403, Http.Post("/authent/", "user=admin&pwd=wrong").Code);
			// A wrong password and an unknown user both get 403.
			Assert.Equal(403, Http.Post("/authent/", "user=nobody&pwd=admin").Code);

			// "Admin" logs in as admin, so user names match here regardless of case.
			Answer login = Http.Post("/authent/", "user=Admin&pwd=admin");
			Assert.Equal(301, login.Code);
			Assert.Equal("/", login.Header("Location"));
			Assert.StartsWith("SID=", login.Header("Set-Cookie"));

			Answer withoutSession = Http.Get("/regedit/");
			Assert.Equal("/authent/", withoutSession.Header("Location"));
			// An unknown session id is treated like no session at all.
			Assert.Equal("/authent/", Http.Get("/regedit/", "unknownsession").Header("Location"));
			// The guest account is also let into /regedit/.
			Assert.Equal(200, Http.Get("/regedit/", Http.Login("guest", "guest")).Code);
			Assert.True(fixture.Server.users.getUserByName("admin").hasAuthorization("fs"));
			Assert.True(fixture.Server.users.getUserByName("admin").hasAuthorization("regedit"));
		}
	}
}
