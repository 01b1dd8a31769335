/*
 * Shows the registration number and an unlock-code box, then asks the shared licence provider to
 * activate either a full licence built for this device or the demo. Both paths end in finish,
 * which stores the outcome, raises Settings.activated on success and closes the dialog with OK on
 * success or Abort otherwise.
 */
using System;
using System.Windows.Forms;
using MobileConnect.Core;
using SELVEREN.Common.Licensing;
using Util;

namespace RemoteAccess2PPC
{
	/// <summary>
	/// Activates a licence: the unlock code for this device's registration number, or, while no
	/// licence is stored, the demo. ActivationResult tells the outcome.
	/// </summary>
	public class RegisterWindow : Form
	{
		private TextBox code;
		/// <summary>
		/// Starts as Error, so a window closed with Cancel reports a failure.
		/// </summary>
		private ActivationResult activationResult = ActivationResult.Error;

		public ActivationResult ActivationResult
		{
			get { return activationResult; }
		}

		public RegisterWindow()
		{
			this.Text = "Activation";
			this.ClientSize = new System.Drawing.Size(260, 190);
			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.Dock = DockStyle.Fill;
			panel.FlowDirection = FlowDirection.TopDown;
			panel.Controls.Add(RemoteAccess2.SettingsWindow.Line("Registration number:"));
			panel.Controls.Add(RemoteAccess2.SettingsWindow.Line(AppInstance.RegistrationProvider.GetRegNumberFormatted()));
			panel.Controls.Add(RemoteAccess2.SettingsWindow.Line("Unlock code:"));
			code = new TextBox();
			code.Width = 240;
			panel.Controls.Add(code);
			panel.Controls.Add(Action("Activate", new EventHandler(activate_Click)));
			Button demo = Action("Demo", new EventHandler(demo_Click));
			// The demo can only be started while no licence of any kind is stored.
			demo.Enabled = AppInstance.LicenseProvider.GetStoredLicense() == null;
			panel.Controls.Add(demo);
			panel.Controls.Add(EulaWindow.Answer("Cancel", DialogResult.Cancel));
			this.Controls.Add(panel);
		}

		private static Button Action(string text, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.Click += click;
			return button;
		}

		private void activate_Click(object sender, EventArgs e)
		{
			string unlockCode = code.Text.Trim();
			// An empty or whitespace-only code is turned away here, before the provider is called.
			if (unlockCode == "")
			{
				MessageBox.Show("Please enter the unlock code.", "Activation");
				return;
			}
			MobileConnectLicense license = new MobileConnectLicense();
			license.RegistrationNumber = AppInstance.RegistrationProvider.GetRegistrationNumber();
			license.SerialNumber = Config.LicenseDefaultSerialNumber;
			license.PartNumber = Config.LicenseDefaultPartNumber;
			finish(AppInstance.LicenseProvider.ActivateLicense(license, unlockCode, null));
		}

		private void demo_Click(object sender, EventArgs e)
		{
			AppInstance.LicenseProvider.ActivateDemoLicense();
			// The outcome is reported as Success whatever ActivateDemoLicense did.
			finish(ActivationResult.Success);
		}

		private void finish(ActivationResult result)
		{
			activationResult = result;
			if (result == ActivationResult.Success && Settings.activated != null)
				Settings.activated();
			// Only Success closes with OK; every other result, such as InvalidUnlockCode, closes
			// with Abort, and the caller reads ActivationResult for the reason.
			this.DialogResult = result == ActivationResult.Success ? DialogResult.OK : DialogResult.Abort;
		}
	}
}
