/*
 * Builds the licence-agreement dialog from res/eula.txt, which is read when the window is
 * constructed, and lends Answer, the plain dialog-result button that other windows reuse.
 */
using System.IO;
using System.Windows.Forms;
using Util;

namespace RemoteAccess2PPC
{
	/// <summary>
	/// Shows the licence agreement of res/eula.txt; Accept answers Yes, Decline No.
	/// </summary>
	public class EulaWindow : Form
	{
		public EulaWindow()
		{
			this.Text = "License Agreement";
			this.ClientSize = new System.Drawing.Size(300, 300);
			TextBox text = RemoteAccess2.HelpWindow.ReadOnlyText(File.ReadAllText(AppPath.getAppPath() + "/res/eula.txt"));
			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 32;
			buttons.Controls.Add(Answer("Accept", DialogResult.Yes));
			buttons.Controls.Add(Answer("Decline", DialogResult.No));
			this.Controls.Add(text);
			this.Controls.Add(buttons);
		}

		/// <summary>
		/// In a window shown modally, clicking such a button closes it with the given result, so no
		/// click handler is needed.
		/// </summary>
		internal static Button Answer(string text, DialogResult result)
		{
			Button button = new Button();
			button.Text = text;
			button.DialogResult = result;
			return button;
		}
	}
}
