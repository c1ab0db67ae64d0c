/*
 * Drives the web server's file-system pages end to end through Http, against the one server that
 * ServerFixture starts for the class. xUnit builds a new instance for each test, so each test logs
 * in again and gets a fresh temporary folder. The constructor fills it with sub/, an 800x400
 * big.jpg, two 50x40 PNGs and note.txt, and Dispose deletes it recursively. Tests address that
 * folder through url, which puts "/fs/My%20Device" in front of the folder's path and escapes its
 * spaces.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
	public class FileSystemTests : IClassFixture<ServerFixture>, IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so each test has a session id before
		/// its folder exists; Http sends it as the SID cookie.
		/// </summary>
		string sid = Http.Login("admin", "admin");
		/// <summary>
		/// The name holds a space on purpose, so every URL must escape it; the N format gives 32
		/// hex digits without hyphens.
		/// </summary>
		string folder = Path.Combine(Path.GetTempPath(), "fs test " + Guid.NewGuid().ToString("N"));
		string url;

		public FileSystemTests()
		{
			url = "/fs/My%20Device" + folder.Replace(" ", "%20") + "/";
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			using (Bitmap big = new Bitmap(800, 400))
			{
				big.Save(Path.Combine(folder, "big.jpg"), ImageFormat.Jpeg);
			}
			using (Bitmap small = new Bitmap(50, 40))
			{
				small.Save(Path.Combine(folder, "small.png"), ImageFormat.Png);
				small.Save(Path.Combine(folder, "third.png"), ImageFormat.Png);
			}
			File.WriteAllText(Path.Combine(folder, "note.txt"), "hello");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void HomePageShowsFoldersStorageBatteryAndSavesPreventSleep()
		{
			// Without the cookie, /fs/ redirects to the login page.
			Assert.Equal("/authent/", Http.Get("/fs/").Header("Location"));
			// The flag starts off so that the page offers the link that turns it on. The finally
			// block turns it off again and saves the settings file, so later tests start from off.
			RemoteAccess2.Settings.preventSleep = false;
			try
			{
				string home = Http.Get("/fs/", sid).Text;
				Assert.Contains("My Documents</a>", home);
				Assert.Contains("/My%20Documents/My%20Pictures/\">", home);
				Assert.Contains("<a href=\"My Device/\">", home);
				Assert.Contains("MB free of", home);
				Assert.Contains("Battery level", home);
				Assert.Contains("<a href=\"/regedit/\">", home);
				Assert.Contains("href=\"/fs/?preventsleep=on\"", home);

				// Once the flag is on, the link is gone, the static setting is set and
				// res/settings records it.
				Assert.DoesNotContain("preventsleep=on", Http.Get("/fs/?preventsleep=on", sid).Text);
				Assert.True(RemoteAccess2.Settings.preventSleep);
				Assert.Contains("preventSleep=True", File.ReadAllText(Util.AppPath.getAppPath() + "/res/settings"));
			}
			finally
			{
				RemoteAccess2.Settings.preventSleep = false;
				RemoteAccess2.Settings.saveSettings();
			}
		}

		[Fact]
		public void ListingChoosesItsViewAndLinksLeadOn()
		{
			Assert.Equal(url, Http.Get(url.TrimEnd('/'), sid).Header("Location"));

			// With images present, the default view requests 128-pixel thumbnails. The link to the
			// parent folder keeps its path unescaped.
			string pictures = Http.Get(url, sid).Text;
			Assert.Contains("src=\"big.jpg?w=128\"", pictures);
			Assert.Contains("href=\"sub/\"", pictures);
			Assert.Contains("<a href=\"note.txt\">", pictures);
			Assert.Contains("href=\"/fs/My Device" + Path.GetDirectoryName(folder) + "/\"", pictures);

			string classic = Http.Get(url + "?view=classic", sid).Text;
			Assert.Contains("<a href=\"big.jpg\">", classic);
			Assert.Contains("note.txt</a></td><td align=\"right\">1 KB", classic);

			// An empty folder.jpg is enough to become the cover image of the music view.
			File.WriteAllText(Path.Combine(folder, "folder.jpg"), "");
			string music = Http.Get(url + "?view=music", sid).Text;
			Assert.Contains("<img src=\"folder.jpg\"", music);
			Assert.Contains("id=\"audioplayer\"", music);

			File.WriteAllText(Path.Combine(folder, "song.mp3"), "");
			File.WriteAllText(Path.Combine(folder, "tune.wma"), "");
			File.WriteAllText(Path.Combine(folder, "it's.mp3"), "");
			// With every image gone and audio files present, the view the server chooses without
			// ?view must be the one with play links.
			foreach (string image in new string[] { "big.jpg", "small.png", "third.png", "folder.jpg" })
			{
				File.Delete(Path.Combine(folder, image));
			}
			string chosen = Http.Get(url, sid).Text;
			Assert.Contains("javascript:play('http://localhost/fs" + url.Substring(3).Replace("%", "\\u0025") + "song.mp3?SID=" + sid + "');", chosen);
			Assert.Contains("it\\u0027s.mp3?SID=" + sid + "');", chosen);
			Assert.Equal(404, Http.Get(url + "nothere/", sid).Code);
		}

		[Fact]
		public void FilesAreSentWithTheirTypeAsDownloadAndNotModified()
		{
			// A plain GET sends the type that goes with the file extension and is shown inline,
			// since no Content-Disposition is sent.
			Answer view = Http.Get(url + "note.txt", sid);
			Assert.Equal("text/plain", view.Header("Content-Type"));
			Assert.Equal("hello", view.Text);
			Assert.Null(view.Header("Content-Disposition"));

			Answer download = Http.Get(url + "note.txt?mode=download", sid);
			Assert.Equal("application/octet-stream", download.Header("Content-Type"));
			Assert.Equal("attachment; filename=note.txt", download.Header("Content-Disposition"));

			// Sending back the Last-Modified value as If-Modified-Since gives 304 with an empty
			// body.
			Answer notModified = Http.Get(url + "note.txt", sid, "If-Modified-Since: " + view.Header("Last-Modified") + "\r\n");
			Assert.Equal(304, notModified.Code);
			Assert.Empty(notModified.Body);
		}

		[Fact]
		public void ThumbnailsAreScaledToFitUnlessTheImageIsSmaller()
		{
			// The image scales by 128/800 = 0.16, so 400 becomes 64.
			Answer thumb = Http.Get(url + "big.jpg?w=128", sid);
			Assert.Equal("image/jpeg", thumb.Header("Content-Type"));
			using (Image image = Image.FromStream(new MemoryStream(thumb.Body)))
			{
				Assert.Equal(new Size(128, 64), image.Size);
			}
			// The question mark goes as %3F, yet the server still reads w=600 and h=100. It scales
			// by the smaller of 600/800 = 0.75 and 100/400 = 0.25, which gives 200x100.
			using (Image image = Image.FromStream(new MemoryStream(Http.Get(url + "big.jpg%3Fw=600&h=100", sid).Body)))
			{
				Assert.Equal(new Size(200, 100), image.Size);
			}

			Answer small = Http.Get(url + "small.png?w=128", sid);
			Assert.Equal("image/png", small.Header("Content-Type"));
			Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "small.png")), small.Body);

			File.WriteAllText(Path.Combine(folder, "broken.jpg"), "not an image");
			// A file that cannot be decoded as an image gives 500 rather than a thumbnail.
			Assert.Equal(500, Http.Get(url + "broken.jpg?w=128", sid).Code);
		}

		[Fact]
		public void UploadStoresTheFileAndATakenNameGetsANumber()
		{
			for (int i = 0; i < 2; i++)
			{
				string body = "--XyZ\r\nContent-Disposition: form-data; name=\"sfile\"; filename=\"C:\\docs\\up.txt\"\r\nContent-Type: text/plain\r\n\r\nupload " + i + "\r\n--XyZ--\r\n";
				Answer answer = Http.Send("POST", url + "?mode=upload", sid, "", "multipart/form-data; boundary=XyZ", Encoding.UTF8.GetBytes(body));
				Assert.Equal(302, answer.Code);
				Assert.Equal(url, answer.Header("Location"));
			}
			Assert.Equal("upload 0", File.ReadAllText(Path.Combine(folder, "up.txt")));
			Assert.Equal("upload 1", File.ReadAllText(Path.Combine(folder, "up (2).txt")));

			// A long text field beside two files of one multiple file input
			string form = "--XyZ\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\n" + new string('n', 20000)
				+ "\r\n--XyZ\r\nContent-Disposition: form-data; name=\"sfile\"; filename=\"one.txt\"\r\n\r\n1"
				+ "\r\n--XyZ\r\nContent-Disposition: form-data; name=\"sfile\"; filename=\"two.txt\"\r\n\r\n2\r\n--XyZ--\r\n";
			// The 20000-character field before the files must not stop either file of the multiple
			// input from being stored.
			Assert.Equal(302, Http.Send("POST", url + "?mode=upload", sid, "", "multipart/form-data; boundary=XyZ", Encoding.UTF8.GetBytes(form)).Code);
			Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "one.txt")));
			Assert.Equal("2", File.ReadAllText(Path.Combine(folder, "two.txt")));
		}

		[Fact]
		public void CreatesDeletesAndRenamesAfterConfirmation()
		{
			Http.Post(url + "?action=createfolder", "foldername=made", sid);
			Assert.True(Directory.Exists(Path.Combine(folder, "made")));

			// Without confirm=true, the server only asks the question and the folder stays.
			Assert.Contains("Delete this folder and everything in it?", Http.Get(url + "?mode=delete&action=delete&item=sub", sid).Text);
			Assert.True(Directory.Exists(Path.Combine(folder, "sub")));
			Assert.Equal(url, Http.Get(url + "?mode=delete&action=delete&item=sub&confirm=true", sid).Header("Location"));
			Assert.False(Directory.Exists(Path.Combine(folder, "sub")));
			Http.Get(url + "?mode=delete&action=delete&item=note.txt&confirm=true", sid);
			Assert.False(File.Exists(Path.Combine(folder, "note.txt")));

			// The rename form posts back to the same action with confirm=true, and the new name
			// arrives as itemname. The same route renames folders.
			string form = Http.Get(url + "?mode=rename&action=rename&item=small.png", sid).Text;
			Assert.Contains("action=\"?action=rename&item=small.png&confirm=true\"", form);
			Http.Post(url + "?action=rename&item=small.png&confirm=true", "itemname=renamed.png", sid);
			Assert.True(File.Exists(Path.Combine(folder, "renamed.png")));
			Http.Post(url + "?action=rename&item=made&confirm=true", "itemname=made2", sid);
			Assert.True(Directory.Exists(Path.Combine(folder, "made2")));

			// The item decodes to ../x, outside the listed folder, and the server answers 500.
			Assert.Equal(500, Http.Get(url + "?action=delete&item=..%2Fx&confirm=true", sid).Code);
		}

		[Fact]
		public void XmlListingNamesEveryEntryForTheGallery()
		{
			// The XML route takes the folder without a trailing slash and lists folders before
			// files, in name order.
			Answer xml = Http.Get("/xml/My%20Device" + folder.Replace(" ", "%20"), sid);
			Assert.Equal("text/xml; charset=utf-8", xml.Header("Content-Type"));
			Assert.EndsWith("<listing><folder>sub</folder><file>big.jpg</file><file>note.txt</file><file>small.png</file><file>third.png</file></listing>", xml.Text);
		}
	}
}
