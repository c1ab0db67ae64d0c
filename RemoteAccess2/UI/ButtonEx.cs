/*
 * A button drawn in code. It holds a rectangle, text, colors and an enabled flag, paints itself
 * onto a Graphics passed by its owner, and forwards clicks to the handler given at construction.
 * The owner does the hit-testing and calls click and drawButton. Border width and font size shrink
 * when MainWindow reports a low or medium resolution.
 */
using System;
using System.Drawing;
using Microsoft.Drawing;

namespace RemoteAccess2.UI {
  class ButtonEx {

    private Rectangle rect = new Rectangle();
    
    public int borderWidth;
    public Color borderColor;
    public Color backgroundColor;
    bool enabled;
    public bool Enabled {
      get { return enabled; }
      set { enabled = value; }
    }
    public Rectangle Rect {
      get { return rect; }
      set { rect = value; }
    }

    string text = "";
    public string Text {
      get { return text; }
      set { text = value; }
    }

    public delegate void dlgclicked(Object sender, EventArgs e);
    public event dlgclicked clicked;

    public ButtonEx(String text, Rectangle rect, dlgclicked clickevent) {
      this.text = text;
      this.rect = rect;
      this.clicked = clickevent;
      this.backgroundColor = Color.FromArgb(100, 100, 100);
      this.borderColor =Color.White;
      this.borderWidth=2;
      if (MainWindow.isLowRes) this.borderWidth = 1;
      this.enabled = true;
    }
    /// <summary>
    /// Leaves rect empty, so Rect must be set before drawing.
    /// </summary>
    public ButtonEx(String text, dlgclicked clickevent) {
      this.text = text;
      this.clicked = clickevent;
      this.backgroundColor = Color.FromArgb(100, 100, 100);
      this.borderColor = Color.White;
      this.borderWidth = 2;
      if (MainWindow.isLowRes) this.borderWidth = 1;
      this.enabled = true;
    }
    public void click(object sender, EventArgs e) {
      // A disabled button ignores clicks.
      if (enabled) clicked(sender, e);
    }
    public void drawButton(Graphics gbuff) {
      // Alpha passed to DrawRectandleAlpha: 50 when disabled, 120 when enabled.
      byte translevel = 50;
      if (Enabled) translevel = 120;
      gbuff.DrawRectandleAlpha(borderColor, borderWidth, backgroundColor, rect, translevel);
      int usefontSize = fontSize;
      if (MainWindow.isMediumRes)
      {
        // For example, a font size of 10 gives 10 / 1.3 = 7.69, which is truncated to 7.
        usefontSize = (int)(fontSize / 1.3);
      }
      Font useFont = new Font(FontFamily.GenericSerif, usefontSize, FontStyle.Regular);     
      SizeF drawsize=gbuff.MeasureString(text, useFont);
      Rectangle drawrect = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
      // Centers the text: a width of 100 with 40-wide text moves X by 30. The offset is negative
      // if the text is wider than the button.
      drawrect.X += (int)((drawrect.Width-drawsize.Width)/2);
      drawrect.Y += (int)((drawrect.Height - drawsize.Height) / 2);
      Color fontColor = Color.Gray;
      if (Enabled) fontColor = Color.White;
      using (SolidBrush brush = new SolidBrush(fontColor)) gbuff.DrawString(text, useFont, brush, drawrect);
      // The font is created on each draw and disposed here.
      useFont.Dispose();
    }

    /// <summary>
    /// Point size used for drawing; the medium-resolution flag scales it down.
    /// </summary>
    public int fontSize = 10;


  }
}
