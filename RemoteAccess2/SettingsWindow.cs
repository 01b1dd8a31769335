/*
 * Builds the settings form from the current Settings values, with one check box per flag and a
 * minute counter. On Save it copies every control back, writes the file and raises
 * settingsChanged, then closes with OK. It also lends Line, the auto-sized label that other
 * windows use. changePassword is a small modal prompt that rewrites a user's password in
 * res/users.xml.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Util;

namespace RemoteAccess2
{
	/// <summary>
	/// Edits and saves the settings; saving raises Settings.settingsChanged.
	/// </summary>
	public class SettingsWindow : Form
	{
		private CheckBox autoStart, preventSleep, autoAcceptAll, autoAcceptWifi, autoRejectOthers, enableHttpServer;
		private NumericUpDown sleepTimeout;

		public SettingsWindow()
		{
			this.Text = "Settings";
			this.ClientSize = new Size(260, 300);
			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.Dock = DockStyle.Fill;
			panel.FlowDirection = FlowDirection.TopDown;
			panel.Controls.Add(Line("MobileConnect " + Settings.VERSION));
			autoStart = Check(panel, "Start automatically", Settings.autoStart);
			enableHttpServer = Check(panel, "Web server", Settings.enableHttpServer);
			autoAcceptAll = Check(panel, "Accept all clients", Settings.autoAcceptAll);
			autoAcceptWifi = Check(panel, "Accept WiFi clients", Settings.autoAcceptWifi);
			autoRejectOthers = Check(panel, "Reject other clients", Settings.autoRejectOthers);
			preventSleep = Check(panel, "Prevent sleep", Settings.preventSleep);
			panel.Controls.Add(Line("Disable after idle minutes:"));
			sleepTimeout = new NumericUpDown();
			sleepTimeout.Minimum = 1;
			sleepTimeout.Maximum = 1440;
			// The counter takes 1 to 1440 minutes, a full day, so a stored 0 or negative timeout
			// is shown as 1; for example, 0 becomes 1.
			sleepTimeout.Value = Math.Max(1, Settings.sleepTimeout);
			panel.Controls.Add(sleepTimeout);
			Button save = new Button();
			save.Text = "Save";
			save.Click += new EventHandler(save_Click);
			panel.Controls.Add(save);
			this.Controls.Add(panel);
			this.AcceptButton = save;
		}

		internal static Label Line(string text)
		{
			Label label = new Label();
			label.Text = text;
			label.AutoSize = true;
			return label;
		}

		/// <summary>
		/// Adds the box to the panel itself, so callers only keep the returned reference.
		/// </summary>
		private static CheckBox Check(Panel panel, string text, bool value)
		{
			CheckBox box = new CheckBox();
			box.Text = text;
			box.AutoSize = true;
			box.Checked = value;
			panel.Controls.Add(box);
			return box;
		}

		private void save_Click(object sender, EventArgs e)
		{
			Settings.autoStart = autoStart.Checked;
			Settings.enableHttpServer = enableHttpServer.Checked;
			Settings.autoAcceptAll = autoAcceptAll.Checked;
			Settings.autoAcceptWifi = autoAcceptWifi.Checked;
			Settings.autoRejectOthers = autoRejectOthers.Checked;
			Settings.preventSleep = preventSleep.Checked;
			// The cast loses nothing, because the counter has no decimal places.
			Settings.sleepTimeout = (int)sleepTimeout.Value;
			// The file is saved first, so handlers of settingsChanged find it already updated.
			Settings.saveSettings();
			if (Settings.settingsChanged != null)
				Settings.settingsChanged();
			this.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Asks for a new password of the user and writes it into res/users.xml.
		/// </summary>
		public static void changePassword(string user)
		{
			Form dialog = new Form();
			dialog.Text = "Password";
			dialog.ClientSize = new Size(240, 90);
			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.Dock = DockStyle.Fill;
			panel.FlowDirection = FlowDirection.TopDown;
			panel.Controls.Add(Line("New password for " + user + ":"));
			TextBox password = new TextBox();
			password.PasswordChar = '*';
			password.Width = 220;
			panel.Controls.Add(password);
			Button ok = RemoteAccess2PPC.EulaWindow.Answer("OK", DialogResult.OK);
			panel.Controls.Add(ok);
			dialog.Controls.Add(panel);
			dialog.AcceptButton = ok;
			// Nothing is written unless the prompt closes with OK; closing it any other way leaves
			// the file untouched.
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				string path = AppPath.getAppPath() + "/res/users.xml";
				XmlDocument doc = new XmlDocument();
				doc.Load(path);
				foreach (XmlElement element in doc.GetElementsByTagName("user"))
				{
					// Names are compared without case, so every matching user element gets the new
					// password, stored exactly as typed.
					if (element.GetAttribute("name").ToLower() == user.ToLower())
						element.SetAttribute("password", password.Text);
				}
				// The whole document is saved even when no user matched.
				doc.Save(path);
			}
			// ShowDialog does not dispose the form, so it is disposed here on both paths.
			dialog.Dispose();
		}
	}
}
