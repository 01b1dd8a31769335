using System;
using System.Drawing;
using Microsoft.Drawing;

namespace RemoteAccess2.UI
{
	/// <summary>
	/// A button that the main window paints itself: a lightened rectangle with a centred label.
	/// </summary>
	public class ButtonEx
	{
		public delegate void dlgclicked(object sender, EventArgs e);

		private string text;
		private dlgclicked clicked;

		public Rectangle Rect;
		public bool Enabled = true;
		public Color borderColor = Color.White;
		public int fontSize = 8;

		public ButtonEx(string text, Rectangle rect, dlgclicked clicked)
		{
			this.text = text;
			this.Rect = rect;
			this.clicked = clicked;
		}

		public void drawButton(Graphics g)
		{
			g.DrawRectandleAlpha(borderColor, 1, Color.White, Rect, Enabled ? 80 : 30);
			using (Font font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Bold))
			using (Brush brush = new SolidBrush(Enabled ? Color.White : Color.Gray))
			{
				StringFormat format = new StringFormat();
				format.Alignment = StringAlignment.Center;
				format.LineAlignment = StringAlignment.Center;
				g.DrawString(text, font, brush, Rect, format);
			}
		}

		/// <summary>
		/// Runs the button's handler, unless the button is disabled.
		/// </summary>
		public void click(object sender, EventArgs e)
		{
			if (Enabled)
				clicked(sender, e);
		}
	}
}
