/*
 * Lists a server folder's images, shows the selected one on a turning 3D plane, and runs rename,
 * delete, download and upload against the server. The constructor reads the activation query and
 * starts the page's localized labels; Page_Loaded fetches the folder listing, fills the thumbnail
 * collection and starts the ImageLoader background thread. Every change of selection puts the new
 * image on the plane's back material and turns the plane 180 degrees. Delete and rename go through
 * the shared message panel, whose Yes button runs a stored callback. Upload work runs on a
 * separate thread that reports back through setProgressUpload, which marshals each report onto the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Xml;
using Microsoft.Win32;

namespace _3DGallery
{
	public partial class MainPage : Page
	{
		/// <summary>
		/// Looks up a localized string by key in the "_3DGallery.Lang" resources, in the current UI
		/// culture.
		/// </summary>
		public string getText(string t)
		{
			return rm.GetString(t, System.Globalization.CultureInfo.CurrentUICulture);
		}

		private ResourceManager rm;

		// The turn of the plane: the Storyboard x:Key="sb" in the Viewport3D's resources
		private Storyboard sb { get { return (Storyboard) vp.Resources["sb"]; } }

		private ImageLoader imgLoader;
		public string authority;
		public string path;
		private Hyperlink linkClassic;
		/// <summary>
		/// Counts listing entries without an image extension; a count above zero shows the link to
		/// the classic view.
		/// </summary>
		private int ignoredFiles;
		private Dictionary<string, string> getParams;
		/// <summary>
		/// False while a turn of the plane may still be running; changeSelection resets it and
		/// completeTransition sets it.
		/// </summary>
		private bool transitionComplete;
		private WebBrowser wb;
		/// <summary>
		/// Address held back until the hidden browser has loaded its blank page; cleared once used
		/// so that the download's own load doesn't navigate again.
		/// </summary>
		private Uri navTo;
		/// <summary>
		/// Action run by the message panel's Yes button; set by the two-button showMessage and
		/// cleared after one run.
		/// </summary>
		private noparam msgboxButtonYesCallback;
		/// <summary>
		/// Names captured when the dialog opens, so delete and rename act on the item chosen then
		/// even if the selection changes before Yes.
		/// </summary>
		private String fileToDelete;
		private String fileToRename;
		/// <summary>
		/// Stays true from the start of an upload; while it is set, the upload button reopens the
		/// panel instead of starting a new upload, and hiding the panel keeps the list.
		/// </summary>
		public bool uploading;
		private UploadManager mgr;

		/// <summary>
		/// Cleared when no activation URI is available; offline, item URLs get no query suffix and
		/// the hidden-items link is not shown.
		/// </summary>
		private bool online = true;

		public MainPage()
		{
			InitializeComponent();

			rm = new ResourceManager("_3DGallery.Lang", GetType().Assembly);
			btnDownload.Content = getText("download");
			btnUpload.Content = getText("upload");
			btnRename.Content = getText("rename");
			btnDelete.Content = getText("delete");
			fileName.Text = getText("selectafile");

			imgLoader = new ImageLoader();
			// ImageLoader keeps static references, so each new page points the loader at itself.
			ImageLoader.mainPage = this;

			// A loader thread from an earlier page may still be running; flagging its current
			// ThreadControl asks it to stop before Page_Loaded installs a new one.
			if (ImageLoader.thread != null && (ImageLoader.thread.ThreadState & ThreadState.Background) == ThreadState.Background)
			{
				ImageLoader.threadInfo.mustStop = true;
			}

			getParams = new Dictionary<string, string>();
			try
			{
				Uri uri = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.ActivationUri;
				String str = uri.ToString();
				authority = uri.Authority;

				// Only the first key=value pair after '?' is read; for "...?path=C/Pics/"
				// getParams gets "path" -> "C/Pics/".
				int j = str.IndexOf('?');
				if (j != -1)
				{
					String s = str.Substring(j + 1);
					String[] getParam = s.Split('=');
					getParams.Add(getParam[0], getParam[1]);
				}
			}
			catch (Exception ex)
			{
				// ActivationUri is not available when the application is not network-deployed, so
				// the page falls back to offline mode.
				online = false;
			}
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Default folder when no path parameter was given.
				path = "C/Windows/Web/Wallpaper/Architecture";
				if (getParams.ContainsKey("path"))
				{
					path = getParams["path"].TrimEnd('/');
				}

				ObjectDataProvider obj = (ObjectDataProvider) Resources["thumbnails"];
				ThumbnailCollection coll = obj.Data as ThumbnailCollection;

				// The server returns the folder listing as XML from /xml/ plus the encoded folder
				// path, relative to the site of origin.
				String xmlUrl = "pack://siteoforigin:,,,/xml/" + UriEncode(path);
				StreamResourceInfo sr = Application.GetRemoteStream(new Uri(xmlUrl));

				XmlTextReader reader = new XmlTextReader(sr.Stream);

				while (reader.Read())
				{
					// Every text node in the listing is treated as a file name; names are
					// lowercased, so thumbnail labels and file URLs use the lowercase form.
					if (reader.NodeType == XmlNodeType.Text)
					{
						string fileName = reader.Value.ToLower();

						if (fileName.EndsWith(".jpg") ||
						    fileName.EndsWith(".jpeg") ||
						    fileName.EndsWith(".png") ||
						    fileName.EndsWith(".bmp") ||
						    fileName.EndsWith(".gif"))
						{
							// When online, an escaped query suffix is appended, 8 characters long,
							// which btnDownload_Click strips again.
							string itemUrl = "pack://siteoforigin:,,,/fs/" + UriEncode(path) + "/" + UriEncode(fileName) + (online ? "%3Fw=600" : "");
							Thumbnail tNail = new Thumbnail(new Uri(itemUrl, UriKind.Absolute), imgLoader);
							tNail.Text = fileName;
							coll.Add(tNail);
						}
						else
						{
							ignoredFiles++;
						}
					}
				}
				reader.Close();
				// The "XX" placeholder in the localized text takes the count, so 3 skipped files
				// put "3" in its place.
				if (ignoredFiles > 0 & online)
				{
					linkClassic = new Hyperlink(new Run(getText("viewhiddenitems").Replace("XX", ignoredFiles.ToString())));
					tbLink.Inlines.Add(linkClassic);
					linkClassic.NavigateUri = new Uri("http://" + authority + "/fs/" + path.Replace('\\', '/').Trim('/') + "/?view=classic");
				}
				else
				{
					tbLink.Visibility = Visibility.Collapsed;
				}
				// A fresh ThreadControl is created before the new loader thread starts; as a
				// background thread it does not keep the process alive.
				ImageLoader.threadInfo = new ThreadControl();
				ImageLoader.thread = new Thread(imgLoader.run);
				ImageLoader.thread.IsBackground = true;
				ImageLoader.thread.Start();

				Thumbnail.lb = lbThumbs;
			}
			catch (Exception ex)
			{
				showMessage(getText("error"), "Failed to load folder content\r\n\r\n" + ex.Message);
			}

			// The pulsing ellipse starts whether or not the folder loaded.
			Storyboard pulse = (Storyboard) myEllipse.Resources["ani"];
			pulse.Begin(myEllipse, true);
		}

		private void lbThumbs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			changeSelection();
		}

		public Thumbnail getSelectedThumb()
		{
			return (lbThumbs.SelectedItem as Thumbnail);
		}

		/// <summary>
		/// The front material (mat1) takes the image currently shown and the back material (mat2)
		/// takes the new one; the storyboard then turns the plane from 0 to 180 degrees so the back
		/// face ends up facing the camera.
		/// </summary>
		public void changeSelection()
		{
			Storyboard pulse = (Storyboard) myEllipse.Resources["ani"];
			pulse.Pause(myEllipse);

			// Restarting the turn puts the angle back at 0, showing the front face, so the front
			// must first hold the image the back was showing or the old picture would flash.
			if (!transitionComplete) completeTransition();

			ListBox lb = lbThumbs;

			DiffuseMaterial dm = Resources["mat2"] as DiffuseMaterial;
			VisualBrush vbrush = dm.Brush as VisualBrush;
			Grid g = vbrush.Visual as Grid;

			Image img2 = g.Children[0] as Image;

			DiffuseMaterial dm2 = Resources["mat1"] as DiffuseMaterial;
			VisualBrush vbrush2 = dm2.Brush as VisualBrush;
			Grid g2 = vbrush2.Visual as Grid;
			Image img1 = g2.Children[0] as Image;

			if (lb.SelectedItem != null)
			{
				Thumbnail t = lb.SelectedItem as Thumbnail;
				if (t == null)
					return;

				fileName.Text = t.Text;

				// Bmp is still null until the image has loaded; the back face stays empty and
				// switchTo is set on the thumbnail.
				if (t.Bmp != null)
				{
					img2.Source = t.Bmp;
				}
				else
				{
					img2.Source = null;
					t.switchTo = true;
				}
			}
			else
			{
				img2.Source = null;
				fileName.Text = "";
			}

			// The handler is added once; sb_Completed checks the clock state first.
			transitionComplete = false;
			sb.Completed -= sb_Completed;
			sb.Completed += sb_Completed;
			sb.Begin();
		}

		/// <summary>
		/// Resumes the ellipse pulse paused in changeSelection, unless the turn storyboard is still
		/// active.
		/// </summary>
		private void sb_Completed(object sender, EventArgs e)
		{
			if (sb.GetCurrentState() == ClockState.Active)
				return;

			Storyboard pulse = (Storyboard) myEllipse.Resources["ani"];
			pulse.Resume(myEllipse);
		}

		/// <summary>
		/// Copies the back face's image to the front face and marks the turn done.
		/// </summary>
		private void completeTransition()
		{
			transitionComplete = true;

			DiffuseMaterial dm2 = Resources["mat1"] as DiffuseMaterial;
			VisualBrush vbrush2 = dm2.Brush as VisualBrush;
			Grid g2 = vbrush2.Visual as Grid;
			Image img1 = g2.Children[0] as Image;

			DiffuseMaterial dm = Resources["mat2"] as DiffuseMaterial;
			VisualBrush vbrush = dm.Brush as VisualBrush;
			Grid g = vbrush.Visual as Grid;
			Image img2 = g.Children[0] as Image;

			img1.Source = img2.Source;
		}

		/// <summary>
		/// Wheel delta is divided by 20 with integer division: one 120-unit notch scrolls 6 units,
		/// and scrolling up (positive delta) moves left.
		/// </summary>
		private void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			StackPanel ctl = (StackPanel) e.Source;

			ctl.ScrollOwner.ScrollToHorizontalOffset(ctl.ScrollOwner.HorizontalOffset - e.Delta / 20);
		}

		/// <summary>
		/// With nothing selected, the first item is chosen; otherwise the index moves forward and
		/// stops at the last item, without wrapping.
		/// </summary>
		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			if (lbThumbs.SelectedIndex == -1 && lbThumbs.Items.Count > 0)
			{
				lbThumbs.SelectedIndex = 0;
				return;
			}
			if (lbThumbs.Items.Count > (lbThumbs.SelectedIndex + 1))
			{
				lbThumbs.SelectedIndex += 1;
			}
		}

		/// <summary>
		/// Mirrors btnNext_Click: with nothing selected the first item is chosen, and the index
		/// stops at 0.
		/// </summary>
		private void btnPrevious_Click(object sender, RoutedEventArgs e)
		{
			if (lbThumbs.SelectedIndex == -1 && lbThumbs.Items.Count > 0)
			{
				lbThumbs.SelectedIndex = 0;
				return;
			}
			if ((lbThumbs.SelectedIndex - 1) >= 0)
			{
				lbThumbs.SelectedIndex -= 1;
			}
		}

		private void btnDownload_Click(object sender, RoutedEventArgs e)
		{
			if (lbThumbs.SelectedItem == null)
			{
				showMessage(getText("nofileselected"), getText("choosepicturedownload"));
				return;
			}

			String itemUrl = (lbThumbs.SelectedItem as Thumbnail).ThumbnailUri.AbsoluteUri;
			// Removes the last 8 characters, the length of the query suffix Page_Loaded appends to
			// online item URLs.
			if (online) itemUrl = itemUrl.Substring(0, itemUrl.Length - 8);
			String SIDparam = "";
			String cookieSid;
			String[] t;

			try
			{
				// A cookie of the form "SID=abc" splits into two parts and adds "&SID=abc"; any
				// other shape, or a missing cookie, which throws and is ignored, leaves the
				// parameter empty.
				cookieSid = Application.GetCookie(new Uri("http://" + authority + "/"));
				t = cookieSid.Split('=');
				if (t.Length == 2)
				{
					cookieSid = t[1];
					SIDparam = "&SID=" + cookieSid.Trim();
				}
			}
			catch (Exception ex)
			{
			}

			Uri myUri = new Uri(itemUrl + "?mode=download" + SIDparam);
			
			// A zero-size WebBrowser in wbgrid performs the download; on first use it loads a
			// blank page and the real address is navigated to from wb_LoadCompleted, while later
			// downloads reuse it directly.
			if (wbgrid.Children.Count == 0)
			{
				wb = new WebBrowser();
				wb.NavigateToString("<html><body></body></html>");
				navTo = myUri;
				wb.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(wb_LoadCompleted);
				wbgrid.Children.Add(wb);
			}
			else
			{
				navTo = null;
				wb.Navigate(myUri);
			}
		}

		/// <summary>
		/// Runs on each browser load; navTo is cleared before navigating so the download's own
		/// LoadCompleted does nothing.
		/// </summary>
		private void wb_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			if (navTo != null)
			{
				var t = navTo;
				navTo = null;
				wb.Navigate(t);
			}
		}

		//************************ open close message panel ***************

		private void openPanel()
		{
			// The ellipse pulse pauses while the panel fades in and resumes in
			// openPanel_Completed.
			Storyboard pulse = (Storyboard) myEllipse.Resources["ani"];
			pulse.Pause(myEllipse);

			pnl.Visibility = Visibility.Visible;
			(pnl.Resources["sbPnl"] as Storyboard).Completed -= openPanel_Completed;
			(pnl.Resources["sbPnl"] as Storyboard).Completed += openPanel_Completed;
			(pnl.Resources["sbPnl"] as Storyboard).Begin();
		}

		private void openPanel_Completed(object sender, EventArgs e)
		{
			Storyboard pulse = (Storyboard) myEllipse.Resources["ani"];
			pulse.Resume(myEllipse);
		}

		/// <summary>
		/// The panel is collapsed only in closePanel_Completed, after the fade-out, so the fade
		/// stays visible.
		/// </summary>
		private void closePanel()
		{
			(pnl.Resources["sbPnlOut"] as Storyboard).Completed -= closePanel_Completed;
			(pnl.Resources["sbPnlOut"] as Storyboard).Completed += closePanel_Completed;
			(pnl.Resources["sbPnlOut"] as Storyboard).Begin();
		}

		private void closePanelUpload()
		{
			(uploadPnl.Resources["sbUploadPnlOut"] as Storyboard).Completed -= closePanelUpload_Completed;
			(uploadPnl.Resources["sbUploadPnlOut"] as Storyboard).Completed += closePanelUpload_Completed;
			(uploadPnl.Resources["sbUploadPnlOut"] as Storyboard).Begin();
		}

		private void closePanel_Completed(object sender, EventArgs e)
		{
			pnl.Visibility = Visibility.Collapsed;
		}

		private void closePanelUpload_Completed(object sender, EventArgs e)
		{
			uploadPnl.Visibility = Visibility.Collapsed;
			// The upload list is kept while an upload runs so progress is still there when the
			// panel is reopened.
			if (!uploading)
			{
				ObjectDataProvider obj = (ObjectDataProvider) Resources["thumbnailsUp"];
				ThumbnailUpCollection coll = obj.Data as ThumbnailUpCollection;
				coll.Clear();
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			closePanel();
		}

		/// <summary>
		/// Runs the stored delete or rename action and clears it so a later one-button message, or
		/// a second click while the panel fades out, can't repeat it.
		/// </summary>
		private void btnMsgbox2_Click(object sender, RoutedEventArgs e)
		{
			if (msgboxButtonYesCallback != null) msgboxButtonYesCallback();
			msgboxButtonYesCallback = null;
		}

		public delegate void noparam();

		/// <summary>
		/// buttonNo = No
		/// buttonYes = Yes
		/// </summary>
		public void showMessage(string title, string txt, noparam buttonYesCallback, bool showTb)
		{
			// The same StackPanel resource is placed in vbPnl for every message; all named parts
			// are reset so nothing from an earlier message remains.
			StackPanel stack = (pnl.Resources["pnlMsgbox"] as StackPanel);
			vbPnl.Child = stack;

			(stack.FindName("msgboxTitle") as TextBlock).Text = title;
			(stack.FindName("msgboxTxt") as TextBlock).Text = txt;
			(stack.FindName("btnMsgbox1") as Button).Content = getText("no");
			(stack.FindName("btnMsgbox2") as Button).Content = getText("yes");

			(stack.FindName("btnMsgbox1") as Button).Visibility = Visibility.Visible;
			(stack.FindName("btnMsgbox2") as Button).Visibility = Visibility.Visible;
			(stack.FindName("imgError") as Image).Visibility = Visibility.Visible;
			(stack.FindName("tbRename") as TextBox).Visibility = showTb ? Visibility.Visible : Visibility.Collapsed;

			openPanel();
			// The callback is stored after the panel opens; the No button (btnMsgbox1) only closes
			// the panel.
			msgboxButtonYesCallback = buttonYesCallback;
		}

		/// <summary>
		/// buttonYes not visible, buttonNo displays "OK"
		/// </summary>
		public void showMessage(string title, string txt)
		{
			// One-button variant: the Yes button and rename box are hidden and the stored callback
			// is left untouched.
			StackPanel stack = (pnl.Resources["pnlMsgbox"] as StackPanel);
			vbPnl.Child = stack;

			(stack.FindName("msgboxTitle") as TextBlock).Text = title;
			(stack.FindName("msgboxTxt") as TextBlock).Text = txt;
			(stack.FindName("btnMsgbox1") as Button).Content = "OK";

			(stack.FindName("btnMsgbox1") as Button).Visibility = Visibility.Visible;
			(stack.FindName("btnMsgbox2") as Button).Visibility = Visibility.Collapsed;
			(stack.FindName("tbRename") as TextBox).Visibility = Visibility.Collapsed;
			(stack.FindName("imgError") as Image).Visibility = Visibility.Visible;

			openPanel();
		}

		//******* buttons : rename, delete / server

		private void btnRename_Click(object sender, RoutedEventArgs e)
		{
			// The rename box is filled with the current name after showMessage, because
			// showMessage only sets its visibility.
			if (lbThumbs.SelectedItem != null)
			{
				fileToRename = (lbThumbs.SelectedItem as Thumbnail).Text;
				showMessage(getText("filerename"), getText("typenewname") + " :", rename, true);
				StackPanel stack = (pnl.Resources["pnlMsgbox"] as StackPanel);
				(stack.FindName("tbRename") as TextBox).Text = fileToRename;
			}
			else
			{
				fileToRename = null;
				showMessage(getText("filerename"), getText("nofileselected"));
			}
		}

		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			if (lbThumbs.SelectedItem != null)
			{
				fileToDelete = (lbThumbs.SelectedItem as Thumbnail).Text;
				showMessage(getText("filedeletion"), getText("confirmdeletion") + " :\r\n" + fileToDelete, delete, false);
			}
			else
			{
				fileToDelete = null;
				showMessage(getText("filedeletion"), getText("nofileselected"));
			}
		}

		private void delete()
		{
			try
			{
				if (fileToDelete == null)
					return;

				// Folder path and item name are escaped with UriEncode so spaces, '#', ';' and '&'
				// in names don't break the query.
				HttpWebRequest request = WebRequest.Create("http://" + authority + "/fs/" + UriEncode(path.Replace('\\', '/').Trim('/')) + "/?mode=delete&action=delete&confirm=true&item=" + UriEncode(fileToDelete)) as HttpWebRequest;

				string cookieThumb;

				// The site cookie is forwarded when one exists; without a cookie GetCookie throws
				// and the request is sent without it.
				try
				{
					cookieThumb = Application.GetCookie(new Uri("http://" + authority + "/"));
					request.Headers.Add("Cookie: " + cookieThumb);
				}
				catch (Exception exc)
				{
				}

				// The call blocks the UI thread; an error status throws a WebException, which
				// skips removing the thumbnail and shows the failure message.
				HttpWebResponse response = request.GetResponse() as HttpWebResponse;
				response.Close();

				closePanel();

				ObjectDataProvider obj = (ObjectDataProvider) Resources["thumbnails"];
				ThumbnailCollection coll = obj.Data as ThumbnailCollection;

				// Only the first thumbnail whose label matches the deleted name is removed.
				for (int i = 0; i < coll.Count; i++)
				{
					Thumbnail t = coll[i];
					if (t.Text == fileToDelete)
					{
						coll.Remove(t);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				showMessage(getText("error"), getText("failedtodelete") + " \"" + fileToDelete + "\"");
			}

			// Reached on success and failure alike, so a later Yes can't delete the same name
			// again.
			fileToDelete = null;
		}

		private void rename()
		{
			try
			{
				if (fileToRename == null)
					return;

				StackPanel stack = (pnl.Resources["pnlMsgbox"] as StackPanel);
				// The new name is read from the rename box when Yes is pressed.
				String newName = (stack.FindName("tbRename") as TextBox).Text;

				HttpWebRequest request = WebRequest.Create("http://" + authority + "/fs/" + UriEncode(path.Replace('\\', '/').Trim('/')) + "/?mode=rename&action=rename&confirm=true&item=" + UriEncode(fileToRename) + "&itemname=" + UriEncode(newName)) as HttpWebRequest;

				string cookieThumb;

				try
				{
					cookieThumb = Application.GetCookie(new Uri("http://" + authority + "/"));
					request.Headers.Add("Cookie: " + cookieThumb);
				}
				catch (Exception exc)
				{
				}

				HttpWebResponse response = request.GetResponse() as HttpWebResponse;
				response.Close();

				closePanel();

				// Only the label and address of the first matching thumbnail change; the caption
				// above the plane is updated too if it showed the old name.
				foreach (Thumbnail t in lbThumbs.Items)
				{
					if (t.Text == fileToRename)
					{
						if (fileName.Text == t.Text)
						{
							fileName.Text = newName;
						}

						t.Text = newName;
						t.ThumbnailUri = new Uri("pack://siteoforigin:,,,/fs/" + UriEncode(path) + "/" + UriEncode(newName) + (online ? "%3Fw=600" : ""), UriKind.Absolute);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				showMessage(getText("error"), getText("failedtorename") + " \"" + fileToRename + "\"");
			}

			fileToRename = null;
		}

		//************* utils

		public static String UriEncode(String str)
		{
			// EscapeUriString leaves '#', ';' and '&' as they are, so they are escaped by hand: "a
			// b#1.jpg" becomes "a%20b%231.jpg".
			return Uri.EscapeUriString(str).Replace("#", "%23").Replace(";", "%3B").Replace("&", "%26");
		}

		//************ methods called by UploadManager

		private delegate void setPU(String f, int p);

		/// <summary>
		/// Called from the upload thread; Dispatcher.Invoke runs the update on the UI thread and
		/// waits for it. A file name targets that file's entry; a null name targets the overall
		/// bar. In both cases -1 means finished.
		/// </summary>
		public void setProgressUpload(String filename, int percent)
		{
			setPU d = delegate(String f, int pct)
			{
				ObjectDataProvider obj = (ObjectDataProvider) Resources["thumbnailsUp"];
				ThumbnailUpCollection coll = obj.Data as ThumbnailUpCollection;

				if (f != null) // thumbnails
				{
					//update thumbnail progress
					for (int i = 0; i < coll.Count; i++)
					{
						if (coll[i].Text == filename)
						{
							// Per file: 0 shows "preparing", -1 shows "uploaded" with the bar
							// reset to 0, and any other value shows "uploading" with that
							// percentage; the list scrolls to the updated entry.
							if (pct != -1)
							{
								coll[i].Percent = pct;
							}
							else
							{
								coll[i].Percent = 0;
							}
							StackPanel stack = (uploadPnl.Resources["pnlUploadStack"] as StackPanel);
							ListBox lb = (stack.FindName("lbThumbsUp") as ListBox);

							if (pct == 0)
							{
								coll[i].Status = getText("preparing");
							}
							else if (pct == -1)
							{
								coll[i].Status = getText("uploaded");
							}
							else
							{
								coll[i].Status = getText("uploading");
							}

							lb.ScrollIntoView(coll[i]);
							break;
						}
					}
				}
				else // progress bar
				{
					// At the end of the upload the bar returns to 0; a visible panel shows the
					// completion title and disables Cancel, and a hidden one has its list cleared.
					if (pct == -1)
					{
						progressBar.Value = 0;

						StackPanel stack = (uploadPnl.Resources["pnlUploadStack"] as StackPanel);
						if (uploadPnl.Visibility == Visibility.Visible)
						{
							(stack.FindName("title") as TextBlock).Text = getText("uploadcomplete");
							(stack.FindName("btnCancel") as Button).IsEnabled = false;
						}
						else
						{
							coll.Clear();
						}
					}
					else
					{
						progressBar.Value = pct;
					}
				}
			};

			this.Dispatcher.Invoke(d, filename, percent);
		}

		//********** buttons : upload, cancel

		private void btnUpload_Click(object sender, RoutedEventArgs e)
		{
			ObjectDataProvider obj = (ObjectDataProvider) Resources["thumbnailsUp"];
			ThumbnailUpCollection coll = obj.Data as ThumbnailUpCollection;

			// While uploading, the button only reopens the progress panel.
			if (uploading)
			{
				showUploadPanel();
			}
			else
			{
				coll.Clear();

				OpenFileDialog openFileDialog1 = new OpenFileDialog();

				openFileDialog1.Multiselect = true;
				openFileDialog1.Filter = getText("pictures") + "|*.jpg;*.png;*.gif;*.bmp|" + getText("music") + "|*.mp3;*.wma;*.asf|" + getText("allfiles") + "|*.*";

				// FilterIndex is 1-based, so 3 selects the third filter pair, all files.
				openFileDialog1.FilterIndex = 3;

				Stream[] streamFiles = null;
				try
				{
					if (openFileDialog1.ShowDialog() == true)
					{
						uploading = true;
						streamFiles = openFileDialog1.OpenFiles();
						mgr = new UploadManager(streamFiles, openFileDialog1.SafeFileNames, this);
						// The thread is created here but started only after every file has an
						// entry, since progress reports find entries by file name.
						var t = new Thread(mgr.doUpload);

						StackPanel stack = (uploadPnl.Resources["pnlUploadStack"] as StackPanel);
						vbUploadPnl.Child = stack;

						(stack.FindName("title") as TextBlock).Text = getText("uploadinprogress");
						ListBox lb = (stack.FindName("lbThumbsUp") as ListBox);
						
						(stack.FindName("btnHide") as Button).Content = getText("hide");
						(stack.FindName("btnCancel") as Button).Content = getText("cancel");
						(stack.FindName("btnCancel") as Button).IsEnabled = true;

						for (int i = 0; i < openFileDialog1.SafeFileNames.Length; i++)
						{
							ThumbnailUp tNail = new ThumbnailUp(null, openFileDialog1.SafeFileNames[i]);

							// Previews are made only for .jpg and .png. They are decoded at 120
							// pixels high; OnLoad reads the stream fully now and Freeze makes the
							// bitmap usable from other threads.
							if (openFileDialog1.SafeFileNames[i].ToLower().EndsWith(".jpg") ||
							    openFileDialog1.SafeFileNames[i].ToLower().EndsWith(".png"))
							{
								BitmapImage bmpImage = new BitmapImage();
								bmpImage.BeginInit();
								bmpImage.DecodePixelHeight = 120;
								bmpImage.CacheOption = BitmapCacheOption.OnLoad;
								bmpImage.StreamSource = streamFiles[i];
								bmpImage.EndInit();
								bmpImage.Freeze();
								tNail.Bmp = bmpImage;
							}

							// Size is rounded up to whole kilobytes: 1500 bytes gives 1.46, shown
							// as 2.
							tNail.Size = Math.Ceiling(streamFiles[i].Length / 1024f) + " " + getText("kb");

							coll.Add(tNail);
						}

						showUploadPanel();

						t.Start();
					}
				}
				catch (Exception exc)
				{
					// No upload runs: the files opened so far are closed and the button starts anew
					if (streamFiles != null) foreach (Stream s in streamFiles) s.Close();
					uploading = false;
					showMessage(getText("error"), exc.ToString());
				}
			}
		}

		// used by btnUpload
		private void showUploadPanel()
		{
			// The ellipse pulse pauses during the fade-in; openPanel_Completed resumes it.
			Storyboard pulse = (Storyboard) myEllipse.Resources["ani"];
			pulse.Pause(myEllipse);
			uploadPnl.Visibility = Visibility.Visible;
			(uploadPnl.Resources["sbUploadPnl"] as Storyboard).Completed -= openPanel_Completed;
			(uploadPnl.Resources["sbUploadPnl"] as Storyboard).Completed += openPanel_Completed;
			(uploadPnl.Resources["sbUploadPnl"] as Storyboard).Begin();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			// Sets the manager's cancel flag and disables the button so it can't be pressed again.
			mgr.cancel = true;
			(sender as Button).IsEnabled = false;
		}

		// used by btnHide
		private void btnHide_Click(object sender, RoutedEventArgs e)
		{
			closePanelUpload();
		}

		//***********************************
		private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			var width = vp.RenderSize.Width;
			var height = vp.RenderSize.Height;

			// a and b are the viewport's width and height divided by its diagonal and scaled by
			// 2.4, so the plane keeps a diagonal of 2.4 units and the window's aspect ratio: an
			// 800x600 viewport gives a = 1.92 and b = 1.44, and each brush grid becomes 192 by
			// 144.
			double a = 2.4*width/Math.Sqrt(height*height+width*width);
			double b = 2.4*height/Math.Sqrt(height*height+width*width);

			(((Resources["mat2"] as DiffuseMaterial).Brush as VisualBrush).Visual as Grid).Width = 100*a;
			(((Resources["mat2"] as DiffuseMaterial).Brush as VisualBrush).Visual as Grid).Height = 100*b;

			(((Resources["mat1"] as DiffuseMaterial).Brush as VisualBrush).Visual as Grid).Width = 100*a;
			(((Resources["mat1"] as DiffuseMaterial).Brush as VisualBrush).Visual as Grid).Height = 100*b;


			// The six positions rebuild the two triangles of the plane in the same order as the
			// XAML mesh, so its texture coordinates still match.
			MeshGeometry3D plane = this.plane3d;
			Point3DCollection points = new Point3DCollection();
			points.Add(new Point3D(-1 * a, -1 * b, 0));
			points.Add(new Point3D(1 * a, -1 * b, 0));
			points.Add(new Point3D(1 * a, 1 * b, 0));
			points.Add(new Point3D(1 * a, 1 * b, 0));
			points.Add(new Point3D(-1 * a, 1 * b, 0));
			points.Add(new Point3D(-1 * a, -1 * b, 0));
			plane.Positions = points;
		}
	}
}
