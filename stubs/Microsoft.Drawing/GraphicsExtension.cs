// Stand-in for the phone's Microsoft.Drawing graphics extensions, drawing with System.Drawing.
using System.Drawing;

namespace Microsoft.Drawing
{
	public static class GraphicsExtension
	{
		// Fills the rectangle with the background at the given opacity, then draws its border.
		public static void DrawRectandleAlpha(this Graphics g, Color border, int borderWidth, Color background, Rectangle rect, byte alpha)
		{
			using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, background)))
			{
				g.FillRectangle(brush, rect);
			}
			using (Pen pen = new Pen(border, borderWidth))
			{
				g.DrawRectangle(pen, rect);
			}
		}
	}
}
