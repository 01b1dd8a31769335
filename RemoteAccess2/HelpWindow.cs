using System.Windows.Forms;
using httpserv;

namespace RemoteAccess2
{
	/// <summary>
	/// Shows the help text of the language file.
	/// </summary>
	public class HelpWindow : Form
	{
		public HelpWindow()
		{
			this.Text = Languages.getText("help");
			TextBox text = ReadOnlyText(Languages.getText("helptext"));
			Button ok = RemoteAccess2PPC.EulaWindow.Answer("OK", DialogResult.OK);
			ok.Dock = DockStyle.Bottom;
			this.Controls.Add(text);
			this.Controls.Add(ok);
			this.AcceptButton = ok;
		}

		/// <summary>
		/// A read-only text that fills its window.
		/// </summary>
		internal static TextBox ReadOnlyText(string content)
		{
			TextBox text = new TextBox();
			text.Multiline = true;
			text.ReadOnly = true;
			text.TabStop = false;
			text.ScrollBars = ScrollBars.Vertical;
			text.Dock = DockStyle.Fill;
			text.Text = content;
			return text;
		}
	}
}
