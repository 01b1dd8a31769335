/*
 * Runs the main form of a device app that starts and stops an HTTP server and an FTP server and
 * shows whether they are running. Enabling can come from the Enable button, from auto-start, from
 * a sync start or after the device wakes. It runs a licence check, builds both servers into
 * MobileConnect.Core.AppInstance and can keep the device awake through a polling thread.
 * AppInstance holds the shared running flag, the server objects, the last-access time and the
 * status text. enable, disable, settingsChanged and the power thread all lock on the form, so
 * starting, stopping and sleep handling are serialised. Server log lines and IP authorisation
 * requests come back through server events, and painting copies a prebuilt background bitmap into
 * a back buffer made for each paint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Net;
using System.Threading;
using System.Runtime.InteropServices;

using Microsoft.Drawing;
using RemoteAccess2.UI;
using httpserv;
using Util;

using Microsoft.WindowsMobile.Status;

using System.Drawing;
using System.Drawing.Imaging;
using MobileConnect.Core;

namespace RemoteAccess2
{
	/// <summary>
	/// Keeps itself in the static windowInstance so the static exit can reach it. Until exit has
	/// run, closing the form minimizes it instead.
	/// </summary>
	public class MainWindow : Form
	{
		#region Win32 stuff

		/// <summary>
		/// Used by Minimize, with SW_MINIMIZED as the show command.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "ShowWindow")]
		private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

		private const int SW_MINIMIZED = 0x06;
		
		private const uint WM_SIZE = 0x05;
		private const uint WM_ACTIVATE = 0x06;
		private const int SIZE_RESTORED = 0;
		private const int SIZE_MINIMIZED = 1;
		private const int SIZE_MAXIMIZED = 2;
		private const int SIZE_MAXSHOW = 3;
		private const int SIZE_MAXHIDE = 4;

		#endregion

		/// <summary>
		/// Set by the Disposed handler and checked by InvalidateIsEnabled, which worker threads can
		/// still call after the form is gone.
		/// </summary>
		private bool disposed = false;
		/// <summary>
		/// While true, enable logs and returns without starting anything. The wake-up handler sets
		/// it around its disable, and the sync-start handler and the wake-up thread clear it.
		/// </summary>
		bool suppressEnable = false;
		Thread enableThread;
		public bool loaded = false;
        /// <summary>
        /// Set in MainWindow_Load from the DPI and the screen shape. Layout and paint halve their
        /// coordinates when isLowRes is true.
        /// </summary>
        public static bool isLowRes=false, isMediumRes = false,isSquareScreen=false;
        /// <summary>
        /// True only while autoEnable runs. Button states and status text are then left alone, and
        /// Paint draws the disabled icon.
        /// </summary>
        bool suppressUiButtonUpdates = false;
        
		/// <summary>
		/// Raises Changed when the system connection count changes; the handler re-reads the IP and
		/// repaints.
		/// </summary>
		SystemState connectionsCountState;

		List<ButtonEx> buttons;
		IImage imgGlowRect;
		IImage imgbg;
		IImage imgicon;
        IImage imgicondisabled;
        /// <summary>
        /// Background image plus glow image, rendered once by PrepareUI and copied first on every
        /// paint.
        /// </summary>
        Bitmap bgbitmap;

        ButtonEx btnEnable, btnDisable;
        LogWindow logWnd;

        /// <summary>
        /// Settings.preventSleep as captured by enable. disable releases power handling only if it
        /// was taken, and settingsChanged compares against this value to spot a change.
        /// </summary>
        bool mustPreventSleep = false;
        /// <summary>
        /// The power thread loops while this field is non-null. Setting it to null is how both
        /// SetPowerMgmt(false) and the thread itself end the loop.
        /// </summary>
        Thread powerMgmt = null;
        DateTime startTime = DateTime.Now;
        /// <summary>
        /// Button under the stylus at MouseDown. MouseUp clicks it only when the release point lies
        /// in the same button.
        /// </summary>
        ButtonEx pressedButton;
        /// <summary>
        /// Thread that kills the process; exit starts it at most once.
        /// </summary>
        public static Thread tExit = null;

        static MainWindow windowInstance;
        /// <summary>
        /// True once a users file exists and holds a non-empty password. While false,
        /// MainWindow_Activated sets a password on the next activation.
        /// </summary>
        private bool isConfigured = false;
        private bool hasMinimized = false;
        private System.Windows.Forms.Timer minimizeTimer;
        private bool firstShown;
        private delegate void noParamDlg();
		/// <summary>
		/// Makes exit run only once and lets MainWindow_Closing allow the close instead of
		/// minimizing. Declining the EULA sets it too.
		/// </summary>
		private static bool exitCalled = false;
        public static bool mustForceExit = false;

        private System.ComponentModel.IContainer components = null;
        private MainMenu mainMenu1;
        private MenuItem mnuExit;
        private MenuItem mnuSubmenu;

        public MainWindow()
		{
            //
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();

            // Each tick minimizes the window and then turns the timer off, so one enabling gives
            // one minimize.
            minimizeTimer = new System.Windows.Forms.Timer();
            minimizeTimer.Tick += new EventHandler(minimizeTimer_Tick);
            this.Disposed += new EventHandler(MainWindow_Disposed);

            // The item labelled About opens the settings dialog through btnSettings_Click.
            MenuItem item = new MenuItem();
            item.Text = "About";
            item.Click += new EventHandler(btnSettings_Click);
            mnuSubmenu.MenuItems.Add(item);

            MenuItem item2 = new MenuItem();
            item2.Text = Languages.getText("help");
            item2.Click += new EventHandler(btnHelp_Click);
            mnuSubmenu.MenuItems.Add(item2);

            this.MinimizeBox = true;
        }

        void MainWindow_Disposed(object sender, EventArgs e)
        {
            this.disposed = true;
        }

        bool startMinimized = false;

        public bool StartMinimized
        {
            get { return startMinimized; }
            set { startMinimized = value; }
        }

        /// <summary>
        /// Order matters here: the scale flags must be set before PrepareUI, and PrepareUI must
        /// create the buttons before IsRunning is set, because the setter updates btnEnable and
        /// btnDisable.
        /// </summary>
        private void MainWindow_Load(object sender, EventArgs e)
        {
            ControlBox = true;
            MinimizeBox = true;
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; 
            WindowState = FormWindowState.Normal;

            windowInstance = this;
            this.loaded = true;

            MobileConnect.Core.AppInstance.cleanupCab();

            // Without the users file, isConfigured stays false, so the first activation sets a
            // password.
            if (File.Exists(AppPath.getAppPath() + "/res/users.xml"))
            {
                this.isConfigured = MobileConnect.Core.AppInstance.isPasswordNotEmpty();
            }

            // Worked values: 96 DPI gives low res only, so coordinates are halved. 128 DPI sets
            // both isLowRes and isMediumRes. 192 DPI sets neither, and the full-size coordinates
            // are used.
            isLowRes = this.CurrentAutoScaleDimensions.Width == 96 || this.CurrentAutoScaleDimensions.Width == 128;
            isMediumRes = this.CurrentAutoScaleDimensions.Width == 128;
            isSquareScreen = Screen.PrimaryScreen.Bounds.Width == Screen.PrimaryScreen.Bounds.Height;

            this.mnuExit.Text = Languages.getText("exit");
            this.mnuSubmenu.Text = Languages.getText("menu");

            if (isSquareScreen && !isMediumRes)
            {
                this.mnuSubmenu.Text = Languages.getText("menu");
                // Removing a new delegate for the same method on the same instance detaches the
                // handler added in InitializeComponent, because such delegates compare equal. The
                // top item then only opens its list, which gains a Menu entry and a separator.
                this.mnuSubmenu.Click -= new EventHandler(btnSubmenu_Click);
                MenuItem item2 = new MenuItem();
                item2.Text = Languages.getText("menu");
                item2.Click += new EventHandler(btnSubmenu_Click);
                this.mnuSubmenu.MenuItems.Add(item2);
                MenuItem item3 = new MenuItem();
                item3.Text = "-";
                this.mnuSubmenu.MenuItems.Add(item3);
            }         

            PrepareUI();
            // Resets the shared running flag, which refreshes the buttons and the status text.
            IsRunning = false;

            logWnd = new LogWindow();

            MobileConnect.Core.AppInstance.refreshIP();
            this.Refresh();
            Settings.loadSettings();

            // Starting minimized without auto-start ends the app. exit is posted, so it runs only
            // after Load has returned.
            if (StartMinimized && !Settings.autoStart)
            {
                this.BeginInvoke((noParamDlg)exit);
            }

            connectionsCountState = new SystemState(SystemProperty.ConnectionsCount);
            connectionsCountState.Changed += new ChangeEventHandler(connectionsCountState_Changed);

            Settings.settingsChanged += new Settings.noParamHandler(settingsChanged);

            if (Settings.autoStart)
            {
                // Runs on its own thread because autoEnable can sleep for about ten seconds.
                this.enableThread = new Thread(this.autoEnable);
                this.enableThread.Start();
            }

            // A sync start turns the servers on and a sync end turns them off.
            MobileConnect.Core.AppInstance.syncMonitor.SyncStart += new EventHandler(syncMonitor_SyncStart);
            MobileConnect.Core.AppInstance.syncMonitor.SyncEnd += new EventHandler(syncMonitor_SyncEnd);

            MobileConnect.Core.AppInstance.sleepMonitor.WokeUp += new EventHandler(sleepMonitor_WokeUp);
        }

        /// <summary>
        /// Shows the EULA only until it has been accepted once. The answer is saved either way.
        /// </summary>
        private void showEula()
        {
            if (!Settings.isEulaAccepted)
            {
                RemoteAccess2PPC.EulaWindow eula = new RemoteAccess2PPC.EulaWindow();
                DialogResult r = eula.ShowDialog();
                if (r != DialogResult.Yes)
                {
                    // exitCalled is set before Close so that MainWindow_Closing lets the close go
                    // through instead of minimizing.
                    Settings.isEulaAccepted = false;
                    exitCalled = true;
                    this.Close();
                    Application.Exit();
                }
                else
                {
                    Settings.isEulaAccepted = true;
                }

                Settings.saveSettings();
            }
        }

        /// <summary>
        /// Uses the License Provider to check to see if a valid license is stored.
        /// </summary>
        /// <remarks>
        /// If a license does not exist, this method will show the activation dialog box
        /// for license activation.
        /// </remarks>
        private bool showActivation()
        {
            //Show the activation dialog if the license is NOT on file.
            MobileConnect.Core.AppInstance.logger.AddEntry("License File [\\Windows\\.jsimcact.dat]" + ((File.Exists(@"\Windows\.jsimcact.dat")) ? " Exists" : " Missing"));
            // With no provider, the method fails without showing the activation dialog.
            if (MobileConnect.Core.AppInstance.LicenseProvider == null)
            {
                MobileConnect.Core.AppInstance.logger.AddEntry("Error: License Provider has not been initialized.");
                MessageBox.Show("Activation Failed due to a problem with the software. Please contact Support.");
                return false;
            }

            // Returns true for a stored demo licence, for a stored licence that passes
            // IsLicenseValid, or for a successful activation. It returns false when the provider
            // is missing or activation fails.
            var license = MobileConnect.Core.AppInstance.LicenseProvider.GetStoredLicense();
            if (license != null)
            {
                // Logs the stored licence with the unlock number masked.
                MobileConnect.Core.AppInstance.logger.AddEntry(string.Format("License Details:\r\n[RegNum#: {0}]\r\n[Unlock#: {1}]\r\n[ExpDate: {2}]\r\n[PartNum: {3}]\r\n",
                    license.RegistrationNumber,
                    "****",
                    license.Expiration.HasValue ? license.Expiration.Value.ToString("yyyy-MM-dd") : "None",
                    license.PartNumber
                    ));
            }

            if (license != null && MobileConnect.Core.AppInstance.LicenseProvider.IsLicenseExpired(license))
            {
                MobileConnect.Core.AppInstance.logger.AddEntry("License Expired on " + license.Expiration.Value.ToString("yyyy-MM-dd"));
                MessageBox.Show("License has expired. Contact Northwind Devices to renew the license.", "License Expired");
                // An expired licence is treated like a missing one, so the activation dialog
                // follows.
                license = null;
            }

            // A demo licence is accepted here without the IsLicenseValid check.
            if (license != null && MobileConnect.Core.AppInstance.LicenseProvider.IsLicenseDemo(license))
            {
                //License Is valid and Demo license.
                MobileConnect.Core.AppInstance.logger.AddEntry("License is a DEMO License.");
                return true;
            }
            else if (license != null && !MobileConnect.Core.AppInstance.LicenseProvider.IsLicenseValid(license))
            {
                //License Is invalid.
                MobileConnect.Core.AppInstance.logger.AddEntry("License is not valid.");
                license = null;
            }

            // Reached when there is no stored licence, or when it expired or failed validation.
            // The modal dialog's ActivationResult decides the outcome, not its DialogResult.
            if (license == null)
            {
                MobileConnect.Core.AppInstance.logger.AddEntry("[MainWindow] Attempting License Activation");
                var licenseActivationDialog = new RemoteAccess2PPC.RegisterWindow();
                var dRet = licenseActivationDialog.ShowDialog();
                MobileConnect.Core.AppInstance.logger.AddEntry("[MainWindow] Dialog Result: " + dRet.ToString());
                MobileConnect.Core.AppInstance.logger.AddEntry("[MainWindow] Activation Result: " + licenseActivationDialog.ActivationResult.ToString());
                if (licenseActivationDialog.ActivationResult != SELVEREN.Common.Licensing.ActivationResult.Success)
                {
                    MobileConnect.Core.AppInstance.logger.AddEntry("License Activation Result: " + licenseActivationDialog.ActivationResult.ToString());
                    MessageBox.Show("License activation failed. Please contact support for assistance.", "Activation Error");
                    return false;
                }
                else
                {
                    //If the license activation is reported as a Success
                    MobileConnect.Core.AppInstance.logger.AddEntry("[MainWindow] Activation SUCCESS");
                    MessageBox.Show("License Activation Complete", "Success");
                    return true;
                }
            }
            else
            {
                return MobileConnect.Core.AppInstance.LicenseProvider.IsLicenseValid(license);
            }
        }

        void syncMonitor_SyncEnd(object sender, EventArgs e)
        {
            this.disable();
        }

        /// <summary>
        /// Does anything only if the FTP server is running. It stops both servers and then, on a
        /// new thread, waits for the USB address to come back before enabling again.
        /// </summary>
        void sleepMonitor_WokeUp(object sender, EventArgs e)
        {

            ThreadStart t = null;

            if (MobileConnect.Core.AppInstance.ftpServer != null && MobileConnect.Core.AppInstance.ftpServer.Running)
            {
                try
                {
                    // suppressEnable is true only across the disable and the thread start below;
                    // the finally clears it again.
                    this.suppressEnable = true;
                    disable();
                    if (t == null)
                    {
                        t = () =>
                        {
                            // Polls up to 20 times, one second apart, about 20 seconds in all. It
                            // re-enables on the first reading where USB_IP starts with "169".
                            // Errors are written to standard error and the poll goes on.
                            for (int loop = 0; loop < 20; loop++)
                            {
                                try
                                {
                                    IpUtils.getIPInfo();
                                    if (IpUtils.USB_IP != null && IpUtils.USB_IP.StartsWith("169"))
                                    {
                                        this.suppressEnable = false;
                                        this.enable();
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.Error.WriteLine("Error: " + ex.Message + "\r\n" + ex.StackTrace);
                                }
                                Thread.Sleep(1000);
                            }
                        };
                    }

                    // The polling runs on its own thread, so the handler returns straight away.
                    var th = new Thread(t);
                    th.Start();
                }
                finally
                {
                    this.suppressEnable = false;
                }
                
            }
        }

        void syncMonitor_SyncStart(object sender, EventArgs e)
        {
            this.suppressEnable = false;
            this.enable();
        }

		/// <summary>
		/// Makes up to 5 attempts, 2 seconds apart. It stops early once AppInstance reports a
		/// connection, or after one enable when ActiveSync is available.
		/// </summary>
		private void autoEnable()
		{
			suppressUiButtonUpdates = true;

            for (int loop = 0; loop < 5 && !MobileConnect.Core.AppInstance.isConnected; loop++)
            {
                if (MobileConnect.Core.AppInstance.syncMonitor.IsActiveSyncAvailable)
                {
                    this.enable();
                    break;
                }
                Thread.Sleep(2000);
            }

			suppressUiButtonUpdates = false;
			// Clearing the flag first lets InvalidateIsEnabled set the buttons to the real running
			// state.
			InvalidateIsEnabled();
		}

		/// <summary>
		/// Exceptions are swallowed, so a failed IP refresh does not escape the event.
		/// </summary>
		private void connectionsCountState_Changed(object sender, ChangeEventArgs args)
		{
			try
			{
                MobileConnect.Core.AppInstance.refreshIP();
				this.Refresh();
			}
			catch (Exception ex) { ex.ToString(); }
		}

		/// <summary>
		/// Loads the images from the app directory and renders the background bitmap. It then lays
		/// out any ButtonEx whose rectangle is empty.
		/// </summary>
		private void PrepareUI()
		{
			string p = AppPath.getAppPath();
			
			IImagingFactory pFact = new ImagingFactory();
			pFact.CreateImageFromFile(p + "\\ui.png", out imgGlowRect);
			pFact.CreateImageFromFile(p + "\\bgapp.png", out imgbg);
			// The icons load only on the first call. The background and glow images are loaded
			// again on every call.
			if (imgicon == null)
			{
 				pFact.CreateImageFromFile(p + "\\icon.png", out imgicon);
                pFact.CreateImageFromFile(p + "\\icondisabled.png", out imgicondisabled);				
			}

            // The bitmap matches the client area, while the background is drawn over a rectangle
            // the size of the whole window.
            bgbitmap = new Bitmap(this.ClientSize.Width, this.ClientSize.Height, PixelFormat.Format24bppRgb);
            Graphics g=Graphics.FromImage(bgbitmap);
            IntPtr hdc=g.GetHdc() ;
            Rectangle r=new Rectangle(0,0,this.Width,this.Height);
            imgbg.Draw(hdc, ref r, IntPtr.Zero);
            int skale = 1;
            if (isLowRes)
                //the original image is for high or square resolution display
                skale = 2;
            ImageInfo iv_gb;
            imgGlowRect.GetImageInfo(out iv_gb);
            r.Y = 0;
            //the image is too high for qvga so i must show half width
            r.X = (480/skale - (int)iv_gb.Width/skale) / 2;
            // and must skale too
            r.Width = (int)iv_gb.Width/skale+r.X;
            // and must skale too
            r.Height = (int) iv_gb.Height/skale+r.Y;

            imgGlowRect.Draw(hdc, ref r, IntPtr.Zero);  
            g.ReleaseHdc(hdc);
            g.Dispose();


			// Portrait starts the layout at Height - 350/skale. Landscape (wider than high) starts
			// it at Height, with spaceY = 480/skale.
			int spaceX=350/skale;
			int uiTop = this.Height - spaceX;
            int spaceY = 0;  int uiHeight = this.Width;
			if (this.Width > this.Height)
			{
				spaceX = 0;
				spaceY = 480/skale;
				uiHeight = Width-spaceY;
				uiTop = this.Height;
			}

			// On the first call the two buttons get fixed, scaled rectangles. On later calls only
			// buttons from index 2 on are cleared, so the loop lays out only those.
			if (buttons == null)
			{
				buttons = new List<ButtonEx>();

                btnEnable = new ButtonEx(Languages.getText("enable"), new Rectangle(235/skale, 110/skale, 180/skale, 70 /skale), new ButtonEx.dlgclicked(btnEnable_Click));
                buttons.Add(btnEnable);

                btnDisable = new ButtonEx(Languages.getText("disable"), new Rectangle(235/skale, 190/skale, 180/skale, 70/skale), new ButtonEx.dlgclicked(btnDisable_Click));
                buttons.Add(btnDisable);
			}
			else
			{
				for (int j = 2; j < buttons.Count; j++)
				{
					buttons[j].Rect = new Rectangle();
				}
			}

			// Two rows. An odd count is rounded up in landscape, and the row height is doubled
			// there because buttons go two to a row. For example, Height 640 at skale 1 gives
			// uiTop 290 and h = 145.
			int count = 2;

            if (spaceX == 0 && count % 2 == 1)
            {
                count++;
            }

            int h = uiTop / count;

            if (spaceX == 0)
                h *= 2;

            int offset = 0;
            int h2 = h;
            // Buttons that already have a rectangle are skipped, border and font included.
            // Portrait stacks full-width buttons. Landscape puts even indexes in the left half and
            // odd indexes in the right half, and moves down a row after each odd one.
            for (int i = 0; i < buttons.Count; i++)
            {
                ButtonEx btn = buttons[i];
                if (!btn.Rect.IsEmpty)
                {
                    continue;
                }
                if (spaceX != 0)
                {
                    btn.Rect = new Rectangle(spaceX, uiTop + offset / 2, this.Width, h2);
                    uiTop += h2 + offset;
                }
                else
                {
                    int xOffset = this.Width / 2;
                    if ((i % 2) == 0)
                    {
                        xOffset = 0;
                    }
                    btn.Rect = new Rectangle(spaceX + xOffset, uiTop + offset / 2, this.Width / 2, h2);
                    if ((i % 2) == 1)
                    {
                        uiTop += h2 + offset;
                    }
                }

                btn.borderColor = Color.Black;

                btn.fontSize = 8;
            }
		}

        private void btnViewLog_Click(object sender, EventArgs e)
        {
            logWnd.ShowDialog();
        }

        /// <summary>
        /// The first click on Enable also clears the first-start flag and saves it.
        /// </summary>
        void btnEnable_Click(object sender, EventArgs e)
        {
            this.enable();
            if (Settings.firstStart)
            {
                Settings.firstStart = false;
                Settings.saveSettings();
            }
        }

        /// <summary>
        /// Always leaves the servers either untouched or built fresh. Any exception is logged and
        /// shown in a message box rather than thrown.
        /// </summary>
        private void enable()
        {
            try
            {
                if (suppressEnable)
                {
                    MobileConnect.Core.AppInstance.logger.AddEntry("Enable Suppressed.");
                    return;
                }

                // This lock is shared with disable, settingsChanged and the power thread.
                lock (this)
                {
                    if (MobileConnect.Core.AppInstance.isRunning)
                    {
                        MobileConnect.Core.AppInstance.logger.AddEntry("Already running. Enable Canceled.");
                        return;
                    }


                    // A leftover FTP server that is still running is stopped and dropped before
                    // the new pair is built. A leftover that is not running is simply replaced
                    // below.
                    if (MobileConnect.Core.AppInstance.ftpServer != null)
                    {
                        if (MobileConnect.Core.AppInstance.ftpServer.Running)
                        {
                            MobileConnect.Core.AppInstance.logger.AddEntry("Closing existing FTP connection");
                            MobileConnect.Core.AppInstance.ftpServer.Stop();
                            MobileConnect.Core.AppInstance.ftpServer.Dispose();
                            MobileConnect.Core.AppInstance.ftpServer = null;
                        }
                    }

                    GC.Collect();

                    //Show Activation Wizard
                    if (!this.showActivation())
                    {
                        MobileConnect.Core.AppInstance.logger.AddEntry("Activation failed; Enable canceled.");
                        return;
                    }

                    // The FTP server is built around this HTTP server instance, and the HTTP port
                    // is copied into AppInstance.
                    MobileConnect.Core.AppInstance.httpServer = new HttpServer();
                    MobileConnect.Core.AppInstance.ftpServer = new ftpserv.FtpServer(MobileConnect.Core.AppInstance.httpServer);

                    MobileConnect.Core.AppInstance.port = MobileConnect.Core.AppInstance.httpServer.Port;
                    MobileConnect.Core.AppInstance.httpServer.logChanged += server_logChanged;
                    MobileConnect.Core.AppInstance.httpServer.IpAuth += server_IpAuth;

                    // The servers start only when Settings.isEvalActivated holds, and the HTTP
                    // server only when it is enabled in the settings. IsRunning is set to true
                    // either way.
                    if (Settings.isEvalActivated())
                    {
                        if (Settings.enableHttpServer)
                        {
                            MobileConnect.Core.AppInstance.logger.AddEntry("Starting HttpServer...");
                            MobileConnect.Core.AppInstance.httpServer.Start();
                        }
                        MobileConnect.Core.AppInstance.logger.AddEntry("Starting FtpServer...");
                        MobileConnect.Core.AppInstance.ftpServer.Start();
                    }


                    IsRunning = true;

                    // The sleep timeout is counted from this moment until the next server log line
                    // updates LastAccess.
                    MobileConnect.Core.AppInstance.LastAccess = DateTime.Now;

                    this.mustPreventSleep = Settings.preventSleep;

                    if (this.mustPreventSleep)
                    {
                        MobileConnect.Core.AppInstance.logger.AddEntry("Preventing sleep");
                        this.SetPowerMgmt(true);
                        DevicePower.setUnattended(true);
                    }
                }
            }
            catch (Exception ex)
            {
                MobileConnect.Core.AppInstance.logger.AddEntry("Exception: " + ex.Message + "\r\n" + ex.StackTrace);
                MessageBox.Show("Enable error: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Checks every 5 seconds under the form's lock. While the servers run, it either resets
        /// the system idle timer or, once the timeout has passed, posts disable. When they stop, it
        /// clears powerMgmt and returns.
        /// </summary>
        private void runPowerMgmt()
        {
            while (this.powerMgmt != null)
            {
                lock (this)
                {
                    if (IsRunning)
                    {
                        // Example: with sleepTimeout 10 and the last access 11 minutes ago,
                        // disable is posted. With the last access 3 minutes ago, the idle timer is
                        // reset instead.
                        if (MobileConnect.Core.AppInstance.LastAccess.AddMinutes(Settings.sleepTimeout) < DateTime.Now)
                        {
                            // Posted to the window's thread: called here, under the lock, its wait
                            // for that thread could meet the thread waiting for the lock.
                            this.BeginInvoke((noParamDlg)disable);
                        }
                        else
                        {
                            DevicePower.SystemIdleTimerReset();
                        }
                    }
                    else
                    {
                        this.powerMgmt = null;
                        break;
                    }
                }

                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Starts the background power thread only if none is recorded. Stopping only clears the
        /// field and does not wait for the thread.
        /// </summary>
        private void SetPowerMgmt(bool state)
        {
            if (state)
            {
                if (this.powerMgmt == null)
                {
                    this.powerMgmt = new Thread(this.runPowerMgmt);
                    this.powerMgmt.IsBackground = true;
                    this.powerMgmt.Start();
                }
            }
            else
            {
                if (this.powerMgmt != null)
                {
                    // The thread sees the null at its next loop check, up to 5 seconds later.
                    this.powerMgmt = null;
                }
            }
        }

        /// <summary>
        /// Does nothing unless AppInstance reports running. It disposes the FTP server, stops the
        /// HTTP server only when its tLoop is set, drops both, clears the flag and releases sleep
        /// prevention if enable took it.
        /// </summary>
        private void disable()
        {
            lock (this)
            {
                try
                {
                    if (MobileConnect.Core.AppInstance.isRunning)
                    {
                        MobileConnect.Core.AppInstance.ftpServer.Stop();
                        MobileConnect.Core.AppInstance.ftpServer.Dispose();
                        MobileConnect.Core.AppInstance.ftpServer = null;
                        if (MobileConnect.Core.AppInstance.httpServer.tLoop != null) MobileConnect.Core.AppInstance.httpServer.Stop();
                        MobileConnect.Core.AppInstance.httpServer.logChanged -= server_logChanged;
                        MobileConnect.Core.AppInstance.httpServer = null;

                        IsRunning = false;

                        if (this.mustPreventSleep)
                        {
                            this.SetPowerMgmt(false);
                            DevicePower.setUnattended(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception occurred during disable: " + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Only while the servers run does a change to preventSleep start or stop the power thread
        /// and the unattended mode. When stopped, the next enable reads the setting itself.
        /// </summary>
        private void settingsChanged()
        {
            lock (this)
            {
                if (MobileConnect.Core.AppInstance.isRunning)
                {
                    if (Settings.preventSleep != this.mustPreventSleep)
                    {
                        this.mustPreventSleep = Settings.preventSleep;
                        if (this.mustPreventSleep)
                        {
                            this.SetPowerMgmt(true);
                            DevicePower.setUnattended(true);
                        }
                        else
                        {
                            this.SetPowerMgmt(false);
                            DevicePower.setUnattended(false);
                        }
                    }
                }
            }
        }

        public delegate void txtDelegate(string s);

        /// <summary>
        /// Raised on a server thread. Invoke runs addItemToLog on the window's thread and blocks
        /// the caller until the line is added.
        /// </summary>
        private void server_logChanged(string s)
        {
            txtDelegate f = new txtDelegate(addItemToLog);
            this.Invoke(f, new object[] { s });
        }

        /// <summary>
        /// Each log line counts as access, which pushes back the sleep timeout. The list holds at
        /// most 101 rows: at 101 rows one is removed before the add, and at 100 the add brings it
        /// to 101.
        /// </summary>
        private void addItemToLog(string s)
        {
            MobileConnect.Core.AppInstance.LastAccess = DateTime.Now;

            if (logWnd.lbLog.Items.Count > 100)
            {
                logWnd.lbLog.Items.RemoveAt(0);
            }
            // Tab-separated fields become columns. A first field of 500 or 404 turns the row red.
            // A first field of -1 turns it gold and shows "---". Any other row gets image 0.
            ListViewItem lvi = new ListViewItem(s.Split('\t'));
            if (lvi.SubItems[0].Text == "500" || lvi.SubItems[0].Text == "404")
            {
                lvi.BackColor = Color.Red;
            }
            else if (lvi.SubItems[0].Text == "-1")
            {
                lvi.BackColor = Color.Gold;
                lvi.SubItems[0].Text = "---";
            }
            else
            {
                lvi.ImageIndex = 0;
            }

            logWnd.lbLog.Items.Add(lvi);

            logWnd.lbLog.Items[logWnd.lbLog.Items.Count - 1].Selected = true;
        }

        /// <summary>
        /// The flag is stored in AppInstance. Each set refreshes the buttons, the status text and
        /// the window.
        /// </summary>
        public bool IsRunning 
		{ 
			get { return MobileConnect.Core.AppInstance.isRunning; } 
			set 
			{ 
                MobileConnect.Core.AppInstance.isRunning = value;
				InvalidateIsEnabled(); 
			} 
		}

        private void btnDisable_Click(object sender, EventArgs e)
        {
            this.disable();
        }
		
		/// <summary>
		/// Callers include worker threads, so the repaint goes through Invoke onto the window's
		/// thread. Button states and status text are skipped while autoEnable runs.
		/// </summary>
		private void InvalidateIsEnabled()
		{
            if (this.disposed)
            {
                return;
            }

			if (!suppressUiButtonUpdates)
			{
				btnDisable.Enabled = IsRunning;
				btnEnable.Enabled = !IsRunning;
                if (IsRunning)
                {
                    MobileConnect.Core.AppInstance.serviceStatus = Languages.getText("isenabled");
                }
                else
                {
                    MobileConnect.Core.AppInstance.serviceStatus = Languages.getText("isdisabled");
                }
			}
			this.Invoke((noParamDlg)delegate { this.Refresh(); });
		}
		
		/// <summary>
		/// Double-buffered: background, then the enabled or disabled icon, the buttons in the clip,
		/// the status text and the USB address. Only the clip rectangle is copied to the screen.
		/// </summary>
		private void MainWindow_Paint(object sender, PaintEventArgs e)
		{
			using (Bitmap backBuffer = new Bitmap(this.ClientSize.Width, this.ClientSize.Height, PixelFormat.Format32bppRgb))
			{
				using (Graphics backGraphics = Graphics.FromImage(backBuffer))
				{
                    int skale = 1;
                    if (isLowRes)
                        //the original image is for high or square resolution display
                        skale = 2;
                    Rectangle r2 = new Rectangle();
					backGraphics.DrawImage(bgbitmap, 0,0);
					IntPtr hWnd = backGraphics.GetHdc();
					ImageInfo iv;
					imgicon.GetImageInfo(out iv);
                    int x = 50/skale;  int y = 90/skale;
                   
					// Example: an icon 64 pixels wide at skale 1 is drawn from x 50 with a Width
					// field of 128 + 50 = 178, so it appears at double size. At skale 2 it keeps
					// its own size.
					r2 = new Rectangle(x,y, (int)iv.Width/skale*2+x, (int)iv.Height / skale * 2+y);
					// The icon shows as disabled while autoEnable runs, even if the servers are
					// up.
					if (IsRunning && !suppressUiButtonUpdates)
					{
						imgicon.Draw(hWnd, ref r2, IntPtr.Zero);
					}
					else
					{
						imgicondisabled.Draw(hWnd, ref r2, IntPtr.Zero);
					}

					backGraphics.ReleaseHdc(hWnd);

					for (int i = 0; i < buttons.Count; i++)
					{
						if (buttons[i].Rect.IntersectsWith(e.ClipRectangle))
						{
							buttons[i].drawButton(backGraphics);
						}
					}

                    int fs = 9;
                    int fs2 = 8;
                    // Medium resolution uses fonts smaller by two points: 7 for the address and 6
                    // for the status.
                    if (isMediumRes)
                    {
                        fs = 7;
                        fs2 = 6;
                    }
                    // The fonts are freed after each paint; the white brush is the shared one.
                    using Font statusFont = new Font(FontFamily.GenericSerif, fs2,FontStyle.Bold );
                    using Font addressFont = new Font(FontFamily.GenericSansSerif, fs,FontStyle.Bold );
                    backGraphics.DrawString(
                    MobileConnect.Core.AppInstance.isRunning ? "Enabled" : "Disabled", statusFont, Brushes.White, new RectangleF(55/skale, 45/skale, 400/skale, 30/skale));
                    backGraphics.DrawString(MobileConnect.Core.AppInstance.isRunning ? IpUtils.USB_IP : "Disconnected", addressFont, Brushes.White, new RectangleF(65 / skale, 270 / skale, 400 / skale, 70 / skale));

                    e.Graphics.DrawImage(backBuffer, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);

				}
			}
			
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Do not call the base class on paint background to avoid flicker.
		}

        private void MainWindow_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The settings dialog is modal and disposed once it closes.
        /// </summary>
        public void btnSettings_Click(object sender, EventArgs e)
        {
            SettingsWindow wnd = new SettingsWindow();
            wnd.Owner = this;
            wnd.ShowDialog();
            wnd.Dispose();
        }

        private void btnSubmenu_Click(object sender, EventArgs e)
        {

            MessageBox.Show("Submenu");
        }

        /// <summary>
        /// The first button containing the point becomes pressedButton, even when disabled. Only an
        /// enabled button gets the translucent highlight.
        /// </summary>
        private void MainWindow_MouseDown(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                ButtonEx btn = buttons[i];
                if (btn.Rect.Contains(e.X, e.Y))
                {
                    pressedButton = btn;
                    if (pressedButton.Enabled)
                    {
                        Graphics g1 = this.CreateGraphics();
                        g1.DrawRectandleAlpha(Color.White, 1, Color.Black, btn.Rect, 100);
                        g1.Dispose();
                    }
                    return;
                }
            }
        }

        private void MainWindow_MouseUp(object sender, MouseEventArgs e)
        {
            if (pressedButton != null)
            {
                Graphics g1 = this.CreateGraphics();
                // Calls the Paint handler directly for the pressed rectangle to erase the
                // highlight.
                this.MainWindow_Paint(null, new PaintEventArgs(g1, pressedButton.Rect));
                g1.Dispose();

                for (int i = 0; i < buttons.Count; i++)
                {
                    ButtonEx btn = buttons[i];
                    if (btn.Rect.Contains(e.X, e.Y))
                    {
                        // Releasing over a different button cancels the click. Releasing outside
                        // every button also clicks nothing.
                        if (pressedButton != btn)
                        {
                            break;
                        }

                        pressedButton.click(sender, e);
                        break;
                    }
                }
                pressedButton = null;
            }
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            exit();
        }

        /// <summary>
        /// Waits 400 ms and then kills the current process.
        /// </summary>
        public static void forceExit()
        {
            System.Threading.Thread.Sleep(400);
            Process process = Process.GetCurrentProcess();
            process.Kill();
        }

		/// <summary>
		/// Runs only once. When mustForceExit is set, a foreground thread kills the process 400 ms
		/// later whatever the normal shutdown does. Servers are stopped before the window closes.
		/// </summary>
		public static void exit()
		{
			if (exitCalled)
			{
				return;
			}
			exitCalled = true;
			if (tExit == null)
            {
                if (mustForceExit)
                {
                    tExit = new Thread(forceExit);
                    tExit.IsBackground = false;
                    tExit.Start();
                }
			}
			windowInstance.disable();
			windowInstance.Close();
			Application.Exit();
		}

        /// <summary>
        /// On the first activation only, the form hides if started minimized and then shows the
        /// EULA.
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            if (!firstShown)
            {
                firstShown = true;
                if (StartMinimized)
                {
                    if (!this.hasMinimized)
                    {
                        this.Hide();
                        this.Visible = false;
                        this.hasMinimized = true;
                    }
                }

                this.showEula();
            }

            // The flag is set before changePassword, so the password is set at most once per run.
            if (!this.isConfigured && !exitCalled)
            {
                this.isConfigured = true;
                SettingsWindow.changePassword("admin");
            }
        }

        private void minimizeTimer_Tick(object sender, EventArgs e)
        {
            this.Minimize();
            this.minimizeTimer.Enabled = false;
        }

        /// <summary>
        /// Checks in order: loopback, accept-all, the "169.254" prefix, the Wi-Fi subnet when
        /// auto-accept Wi-Fi is on, the USB subnet and this host's own addresses. Otherwise a
        /// non-Wi-Fi address is refused when auto-reject is on, and in every other case the user is
        /// asked.
        /// </summary>
        private bool server_IpAuth(string ip)
        {
            if (ip == "127.0.0.1")
            {
                //loopback - trust it
                return true;
            }

            if (Settings.autoAcceptAll)
            {
                return true;
            }

            if (ip.StartsWith("169.254"))
            {
                return true;
            }

            // Computed before the Wi-Fi setting check because the auto-reject rule below also uses
            // it.
            bool wifi = this.isIpFromNetwork(IpUtils.WIFI_IP, ip);

            if (Settings.autoAcceptWifi)
            {
                if (wifi)
                {
                    return true;
                }
            }

            if (this.isIpFromNetwork(IpUtils.USB_IP, ip))
            {
                return true;
            }

            string thisHostname = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(thisHostname);
            for (int j=0;j<ipEntry.AddressList.Length;j++) 
            {
                if (ipEntry.AddressList[j].ToString() == ip)
                {
                    return true;
                }
            }

            if (Settings.autoRejectOthers && !wifi)
            {
                return false;
            }

            // Yes is the default button, so confirming at once admits the address.
            if (MessageBox.Show(Languages.getText("allowip") + " " + ip + " ?", Languages.getText("security"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches on the first three dot-separated parts only. For example, a.b.c.1 and a.b.c.99
        /// match, while a.b.x.1 does not. A null network never matches.
        /// </summary>
        private bool isIpFromNetwork(string network, string testip)
        {
            if (network == null)
            {
                return false;
            }

            string[] parts = network.Split(new char[] { '.' });
            string[] parts2 = testip.Split(new char[] { '.' });

            bool blnIsIP = true;

            for (int i = 0; i < 3; i++)
            {
                if (parts2[i] != parts[i])
                {
                    blnIsIP = false;
                }
            }

            if (blnIsIP)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Until exit has set exitCalled, closing becomes minimizing and the close is cancelled.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (exitCalled) return;
            this.Minimize();
            e.Cancel = true;
        }


        /// <summary>
        /// Win32 ShowWindow returns non-zero when the window was visible before the call.
        /// </summary>
        public bool Minimize()
        {
            return ShowWindow(this.Handle, SW_MINIMIZED) != 0;
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            HelpWindow helpWnd = new HelpWindow();
            helpWnd.ShowDialog();
            helpWnd.Dispose();
        }

        /// <summary>
        /// Disposes designer components; this form keeps none there.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a 240 by 268 client area designed at 96 DPI, which MainWindow_Load
        /// compares with the current scale. Two menu entries and all form events are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.mnuSubmenu = new MenuItem();
            this.mnuExit = new MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuSubmenu);
            this.mainMenu1.MenuItems.Add(this.mnuExit);
            // 
            // mnuSubmenu
            // 
            this.mnuSubmenu.Text = "";
            this.mnuSubmenu.Click += new EventHandler(this.btnSubmenu_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Text = "";
            this.mnuExit.Click += new EventHandler(this.mnuExit_Click);
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.Black;
            this.ClientSize = new Size(240, 268);
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Name = "MainWindow";
            this.Text = "MobileConnect";
            this.Load += new EventHandler(this.MainWindow_Load);
            this.MouseUp += new MouseEventHandler(this.MainWindow_MouseUp);
            this.Paint += new PaintEventHandler(this.MainWindow_Paint);
            this.Closed += new EventHandler(this.MainWindow_Closed);
            this.Activated += new EventHandler(this.MainWindow_Activated);
            this.MouseDown += new MouseEventHandler(this.MainWindow_MouseDown);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainWindow_Closing);
            this.ResumeLayout(false);
        }
	}
}
