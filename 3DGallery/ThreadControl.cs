namespace _3DGallery
{
	/// <summary>
	/// Tells one ImageLoader thread to stop.
	/// </summary>
	public class ThreadControl
	{
		public volatile bool mustStop;
	}
}
