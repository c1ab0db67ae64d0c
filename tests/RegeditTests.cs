/*
 * Drives the /regedit/ pages over HTTP with a logged-in admin session. Each test works on its own
 * uniquely named subkey of HKEY_CURRENT_USER, which the constructor creates and Dispose removes
 * with its whole tree. The tests browse, add and edit values of each kind, and delete through the
 * confirmation link. Results are checked directly in the registry through Microsoft.Win32.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class RegeditTests : IClassFixture<ServerFixture>, IDisposable
	{
		/// <summary>
		/// The login runs once per test instance, and every request below passes this session id.
		/// </summary>
		string sid = Http.Login("admin", "admin");
		/// <summary>
		/// The random suffix keeps runs from colliding with each other or with existing keys.
		/// </summary>
		string keyName = "regedittest" + Guid.NewGuid().ToString("N");
		string keyPath;

		public RegeditTests()
		{
			// This path has no slash before the hive, while the browse test puts one there; both
			// forms reach the same key.
			keyPath = "/regedit/?key=HKEY_CURRENT_USER/" + keyName;
			Registry.CurrentUser.CreateSubKey(keyName).Close();
		}

		public void Dispose()
		{
			// Passing false keeps Dispose from throwing if a test has already removed the key.
			Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
		}

		// The confirmation page's Yes link
		static string YesLink(string page)
		{
			// Group 1 is the href value that carries &confirm=true; if the page has no such link,
			// an empty string comes back.
			return Regex.Match(page, "href=\"([^\"]*&confirm=true[^\"]*)\"").Groups[1].Value;
		}

		[Fact]
		public void BrowsesRootKeysSubkeysAndValues()
		{
			string roots = Http.Get("/regedit/", sid).Text;
			foreach (string root in new string[] { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" })
			{
				Assert.Contains("href=\"/regedit/?key=/" + root + "\"", roots);
			}
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true))
			{
				key.CreateSubKey("child").Close();
				key.SetValue("Bytes", new byte[] { 1, 0xAB }, RegistryValueKind.Binary);
				key.SetValue("Big", -1L, RegistryValueKind.QWord);
			}
			string page = Http.Get("/regedit/?key=/HKEY_CURRENT_USER/" + keyName, sid).Text;
			Assert.Contains("href=\"/regedit/?key=HKEY_CURRENT_USER/" + keyName + "/child\"", page);
			// Binary values show as dash-separated hex, so bytes 1 and 0xAB appear as 01-AB.
			Assert.Contains("Bytes</a> = 01-AB", page);
			// The QWord -1 is shown unsigned, as 2^64 - 1 = 18446744073709551615.
			Assert.Contains("Big</a> = 18446744073709551615", page);

			string missing = Http.Get("/regedit/?key=HKEY_CURRENT_USER/" + keyName + "/nothere/deeper", sid).Text;
			Assert.Contains("This key does not exist.", missing);
			// A missing nested key still gets a complete page that ends in </html>.
			Assert.EndsWith("</html>", missing);
		}

		[Fact]
		public void AddsSubkeysAndValuesOfEachKindAndEditsThem()
		{
			Assert.Contains("The key was added.", Http.Post(keyPath, "newkey=added", sid).Text);
			// 4294967295 fits a DWORD only as unsigned, so reading it back through GetValue gives
			// the int -1.
			Assert.Contains("The value was added.", Http.Post(keyPath, "regvalue=dw&valuedata=4294967295&datatype=DWord", sid).Text);
			Http.Post(keyPath, "regvalue=qw&valuedata=5&datatype=QWord", sid);
			Http.Post(keyPath, "regvalue=bin&valuedata=0A-ff&datatype=Binary", sid);
			Http.Post(keyPath, "regvalue=s&valuedata=text&datatype=String", sid);
			// %0D%0A decodes to CRLF, which splits the posted text into the two strings "one" and
			// "two".
			Http.Post(keyPath, "regvalue=ms&valuedata=one%0D%0Atwo&datatype=MultiString", sid);
			// %25PATH%25 posts %PATH%. Only the kind is checked, because GetValue would expand an
			// ExpandString.
			Http.Post(keyPath, "regvalue=es&valuedata=%25PATH%25&datatype=ExpandString", sid);
			// "x" is not a number, so the DWord write returns an error page and no value named
			// "bad" is created.
			Assert.Contains("Error : ", Http.Post(keyPath, "regvalue=bad&valuedata=x&datatype=DWord", sid).Text);

			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
			{
				Assert.Equal(new string[] { "added" }, key.GetSubKeyNames());
				Assert.Equal(-1, key.GetValue("dw"));
				Assert.Equal(5L, key.GetValue("qw"));
				Assert.Equal(new byte[] { 0x0A, 0xFF }, key.GetValue("bin"));
				Assert.Equal("text", key.GetValue("s"));
				Assert.Equal(new string[] { "one", "two" }, key.GetValue("ms"));
				Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("es"));
				Assert.Null(key.GetValue("bad"));
			}

			string edit = Http.Get(keyPath + "&value=ms&datatype=MultiString", sid).Text;
			// The edit form shows the parts of a MultiString joined by CRLF inside the textarea.
			Assert.Contains("name=\"valuedata\">one\r\ntwo</textarea>", edit);
			// Posting value= instead of regvalue= updates the existing value and replaces both
			// strings.
			Assert.Contains("The value was updated.", Http.Post(keyPath, "value=ms&valuedata=three&datatype=MultiString", sid).Text);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
			{
				Assert.Equal(new string[] { "three" }, key.GetValue("ms"));
			}
		}

		[Fact]
		public void DeletesKeysAndValuesOnlyOnceConfirmed()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true))
			{
				key.CreateSubKey("child").CreateSubKey("grandchild").Close();
				key.SetValue("v", "x");
			}
			string valueUrl = "/regedit/?mode=delete&action=delete&key=HKEY_CURRENT_USER/" + keyName + "&item=v&target=value";
			string ask = Http.Get(valueUrl, sid).Text;
			Assert.Contains("Delete this value?", ask);
			string yes = YesLink(ask);
			// The Yes link repeats the original query and adds confirm=true and a token.
			Assert.Contains("&item=v&target=value&confirm=true&token=", yes);
			Assert.Equal("x", Registry.CurrentUser.OpenSubKey(keyName).GetValue("v"));

			// A confirmation that the page did not give deletes nothing
			Http.Get(valueUrl + "&confirm=true", sid);
			// With confirm=true but without the page's token, v stays in place.
			Assert.Equal("x", Registry.CurrentUser.OpenSubKey(keyName).GetValue("v"));

			Answer done = Http.Get("/regedit/" + yes, sid);
			// After the deletion the server redirects back to the key's listing in delete mode.
			Assert.Equal("/regedit/?mode=delete&key=HKEY_CURRENT_USER/" + keyName, done.Header("Location"));
			Assert.Null(Registry.CurrentUser.OpenSubKey(keyName).GetValue("v"));

			string keyUrl = "/regedit/?mode=delete&action=delete&key=HKEY_CURRENT_USER/" + keyName + "&item=child&target=key";
			ask = Http.Get(keyUrl, sid).Text;
			Assert.Contains("Delete this key and all its subkeys?", ask);
			Http.Get("/regedit/" + YesLink(ask), sid);
			// Deleting "child" also removes "grandchild", so no subkeys remain.
			Assert.Empty(Registry.CurrentUser.OpenSubKey(keyName).GetSubKeyNames());
		}
	}
}
