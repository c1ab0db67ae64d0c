using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace _3DGallery
{
	/// <summary>
	/// A picture of the folder: its label and, once the ImageLoader has fetched it, its image.
	/// </summary>
	public class Thumbnail : INotifyPropertyChanged
	{
		/// <summary>
		/// The page's thumbnail list, set in Page_Loaded.
		/// </summary>
		public static ListBox lb;

		/// <summary>
		/// Set by changeSelection when the thumbnail is selected before its image has loaded; the
		/// ImageLoader then shows the image on the plane.
		/// </summary>
		public bool switchTo;

		public event PropertyChangedEventHandler PropertyChanged;

		private Uri thumbnailUri;
		public Uri ThumbnailUri
		{
			get { return thumbnailUri; }
			set { thumbnailUri = value; }
		}

		private string text;
		public string Text
		{
			get { return text; }
			set { text = value; changed("Text"); }
		}

		private BitmapSource bmp;
		public BitmapSource Bmp
		{
			get { return bmp; }
			set { bmp = value; changed("Bmp"); }
		}

		protected Thumbnail(Uri thumbnailUri)
		{
			this.thumbnailUri = thumbnailUri;
		}

		public Thumbnail(Uri thumbnailUri, ImageLoader loader) : this(thumbnailUri)
		{
			loader.add(this);
		}

		protected void changed(string property)
		{
			if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
		}
	}

	public class ThumbnailCollection : ObservableCollection<Thumbnail>
	{
	}

	/// <summary>
	/// A file being uploaded: its name, preview, size, and the progress that setProgressUpload reports.
	/// </summary>
	public class ThumbnailUp : Thumbnail
	{
		private string size;
		public string Size
		{
			get { return size; }
			set { size = value; changed("Size"); }
		}

		private string status;
		public string Status
		{
			get { return status; }
			set { status = value; changed("Status"); }
		}

		private int percent;
		public int Percent
		{
			get { return percent; }
			set { percent = value; changed("Percent"); }
		}

		public ThumbnailUp(Uri thumbnailUri, string fileName) : base(thumbnailUri)
		{
			Text = fileName;
		}
	}

	public class ThumbnailUpCollection : ObservableCollection<ThumbnailUp>
	{
	}
}
