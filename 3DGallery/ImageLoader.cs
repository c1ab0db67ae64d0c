using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace _3DGallery
{
	/// <summary>
	/// Loads the thumbnails' images from the server, one after the other, on a background thread.
	/// </summary>
	public class ImageLoader
	{
		public static MainPage mainPage;
		public static Thread thread;
		public static ThreadControl threadInfo;

		private Queue<Thumbnail> toLoad = new Queue<Thumbnail>();

		private delegate void dlgLoaded(Thumbnail t, BitmapSource bmp);

		public void add(Thumbnail t)
		{
			lock (toLoad)
			{
				toLoad.Enqueue(t);
			}
		}

		/// <summary>
		/// Runs until the ThreadControl it started with is told to stop.
		/// </summary>
		public void run()
		{
			ThreadControl control = threadInfo;
			MainPage page = mainPage;
			while (!control.mustStop)
			{
				Thumbnail t = null;
				lock (toLoad)
				{
					if (toLoad.Count > 0) t = toLoad.Dequeue();
				}
				if (t == null)
				{
					Thread.Sleep(200);
					continue;
				}
				try
				{
					BitmapImage bmp = new BitmapImage();
					using (Stream stream = Application.GetRemoteStream(t.ThumbnailUri).Stream)
					{
						bmp.BeginInit();
						bmp.CacheOption = BitmapCacheOption.OnLoad;
						bmp.StreamSource = stream;
						bmp.EndInit();
					}
					bmp.Freeze();
					if (!control.mustStop) page.Dispatcher.Invoke(new dlgLoaded(loaded), t, bmp);
				}
				catch (Exception)
				{
					// an image that can't be loaded keeps its label alone
				}
			}
		}

		// On the UI thread: shows the image in the list, and on the plane if it was waited for
		private static void loaded(Thumbnail t, BitmapSource bmp)
		{
			t.Bmp = bmp;
			if (t.switchTo)
			{
				t.switchTo = false;
				if (Thumbnail.lb.SelectedItem == t) mainPage.changeSelection();
			}
		}
	}
}
