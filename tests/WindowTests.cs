/*
 * UI tests for the main window. Each test builds a TestWindow, drives handlers on the window's
 * thread through Click and Call, replies to the dialogs it opens by swapping the Answer delegate,
 * and checks the texts recorded in Dialogs.Shown. Results are checked through static state in
 * AppInstance and Settings, through probes of the web and FTP ports, and through fields read by
 * reflection. Link changes come from CoreTests.Link, which removes or adds the USB address; sleep
 * and wake come from raising the monitor's events directly. The constructor deletes the licence
 * file, so each test starts unlicensed, and tests that need a licence call StoreDemoLicence first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ftpserv;
using httpserv;
using MobileConnect.Core;
using MainWindow = RemoteAccess2.MainWindow;
using LogWindow = RemoteAccess2.LogWindow;
using RemoteAccess2.UI;
using RemoteAccess2PPC;
using Util;
using Xunit;

namespace MobileConnect.Tests
{
    public class WindowTests
    {
        static readonly string Users = AppPath.getAppPath() + "/res/users.xml";

        public WindowTests()
        {
            // xUnit creates a new instance for every test, so this runs before each one.
            File.Delete(Path.GetFullPath(Config.LicenseFilePath));
        }

        /// <summary>
        /// A server counts as running when a TCP connection to it succeeds; a refused connection
        /// means it is not.
        /// </summary>
        static bool Serving(string host, int port)
        {
            try { new TcpClient(host, port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        static bool WebServing()
        {
            return Serving("127.0.0.1", 8081);
        }

        static bool FtpServing()
        {
            // The FTP server is probed on the USB address, not on loopback.
            return Serving(Net.UsbAddress(), 21);
        }

        /// <summary>Answers the activation dialog with the code given, or with Demo when it is null.</summary>
        static Action<Form> Activate(string code)
        {
            // Dialogs other than the activation window are confirmed with OK; the unlock code goes
            // into the form's first TextBox.
            return form =>
            {
                if (!(form is RegisterWindow))
                    Dialogs.Press(form, "OK");
                else if (code == null)
                    Dialogs.Press(form, "Demo");
                else
                {
                    Dialogs.Find<TextBox>(form).Text = code;
                    Dialogs.Press(form, "Activate");
                }
            };
        }

        [Fact]
        public void StartChecksTheManufacturerThenShowsTheWindow()
        {
            var shown = new List<string>();
            var main = new Thread(() =>
            {
                using (var dialogs = new Dialogs(form => Dialogs.Press(form, "OK")))
                {
                    // Runs the program's own entry point with no arguments; it must show exactly
                    // one message and return within 20 s.
                    typeof(MainWindow).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                    shown.AddRange(dialogs.Shown);
                }
            });
            main.Start();
            Assert.True(main.Join(20000));
            Assert.Single(shown);
            Assert.StartsWith("MobileConnect runs on Fabrikam devices only.", shown[0]);

            string cab = AppPath.getAppPath() + "/WIFI_Remote_Access.cab";
            // A leftover cab file in the application folder must be deleted when the window
            // starts.
            File.WriteAllText(cab, "old");
            using (var window = new TestWindow())
            {
                Assert.False(File.Exists(cab));
                Assert.Equal(new[] { "Menu", "Exit" }, window.Window.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
                Assert.Equal(new[] { "About", "Help" }, window.Window.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().Select(m => m.Text));
                // A fresh window offers Enable only, and the service status reports that it is
                // disabled.
                Assert.True(window.Get<ButtonEx>("btnEnable").Enabled);
                Assert.False(window.Get<ButtonEx>("btnDisable").Enabled);
                Assert.Equal("MobileConnect is disabled.", AppInstance.serviceStatus);
            }
            // Loading the language texts during startup must not have set an error.
            Assert.Null(Languages.lastError);
        }

        [Fact]
        public void StartMinimizedEndsUnlessAutoStartIsOn()
        {
            // Starting minimized without autoStart ends the application on its own.
            using (var window = new TestWindow(startMinimized: true))
                Assert.True(window.Ended());
            // autoStart needs a licence in order to enable.
            TestWindow.StoreDemoLicence();
            using (var window = new TestWindow(startMinimized: true, autoStart: true))
            {
                // With autoStart on, activation keeps the window hidden, and the application is
                // still running after 500 ms.
                window.Call("MainWindow_Activated", window.Window, EventArgs.Empty);
                Assert.False(window.Window.Visible);
                Assert.False(window.Ended(500));
            }
        }

        [Fact]
        public void DuplicateLanguageKeysWarn()
        {
            string file = Path.GetTempFileName();
            // "exit" duplicates a key that is already loaded; keys are compared in upper case, and
            // the first definition ("Exit") is kept.
            File.WriteAllText(file, "exit=Quit\n");
            typeof(Languages).GetMethod("LoadLang", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { file });
            Assert.Equal("\"EXIT\" is defined more than once in translation file : " + file, Languages.lastError);
            Assert.Equal("Exit", Languages.getText("exit"));
            // Cleared because the startup test expects no language error.
            Languages.lastError = null;
        }

        [Fact]
        public void FirstRunAsksForTheEulaOnceThenForThePassword()
        {
            // Keeps users.xml so the finally block can restore it after the password change.
            string users = File.ReadAllText(Users);
            // Opened read-only with read sharing, so isPasswordNotEmpty has to work while another
            // reader holds the file; admin's password starts out empty.
            using (new FileStream(Users, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.False(AppInstance.isPasswordNotEmpty());
            try
            {
                using (var window = new TestWindow(eulaAccepted: false))
                {
                    // Accepts the licence agreement and types a new admin password into whatever
                    // other dialog appears.
                    window.Answer = form =>
                    {
                        if (form is EulaWindow)
                            Dialogs.Press(form, "Accept");
                        else
                        {
                            Dialogs.Find<TextBox>(form).Text = "s3cret";
                            Dialogs.Press(form, "OK");
                        }
                    };
                    window.Call("MainWindow_Activated", window.Window, EventArgs.Empty);
                    // A second activation must not ask again: across both calls only the agreement
                    // and the password dialog are shown.
                    window.Call("MainWindow_Activated", window.Window, EventArgs.Empty);
                    Assert.Equal(2, window.Dialogs.Shown.Count);
                    Assert.StartsWith("MobileConnect - License Agreement", window.Dialogs.Shown[0]);
                    Assert.StartsWith("New password for admin:", window.Dialogs.Shown[1]);
                }
                // Reloading from disk shows that acceptance was saved, and the next line shows the
                // new password works for a web login.
                Settings.loadSettings();
                Assert.True(Settings.isEulaAccepted);
                Assert.NotNull(new HttpServer().sessions.login("admin", "s3cret", "127.0.0.1"));

                using (var window = new TestWindow(eulaAccepted: false))
                {
                    window.Answer = form => Dialogs.Press(form, "Decline");
                    // Queued with BeginInvoke instead of Call's Invoke, so the test thread can
                    // wait on Ended while declining closes the window; the sender is null.
                    window.Window.BeginInvoke((Action)(() => typeof(MainWindow).GetMethod("MainWindow_Activated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window.Window, new object[] { null, EventArgs.Empty })));
                    Assert.True(window.Ended());
                }
                Settings.loadSettings();
                // Declining saves the agreement as not accepted.
                Assert.False(Settings.isEulaAccepted);
            }
            finally
            {
                File.WriteAllText(Users, users);
            }
        }

        [Fact]
        public void EnableActivatesTheDemoThenStartsTheServers()
        {
            using (var window = new TestWindow())
            {
                // Pressing Demo on the activation window activates the demo licence during Enable.
                window.Answer = Activate(null);
                window.Click("btnEnable_Click");
                Assert.Equal("License Activation Complete", window.Dialogs.Shown.Last());
                Assert.True(AppInstance.isRunning);
                Assert.True(TestWindow.Until(() => WebServing() && FtpServing()));
                Assert.False(window.Get<ButtonEx>("btnEnable").Enabled);
                Assert.True(window.Get<ButtonEx>("btnDisable").Enabled);
                Assert.Equal("Enabled", AppInstance.serviceStatus);
                Assert.Equal(Net.UsbAddress(), IpUtils.USB_IP);
                // One request that succeeds and one that gets 404, so both show up as rows in the
                // window's log.
                Net.Get(8081, "/");
                Net.Get(8081, "/missing");
                var rows = new List<ListViewItem>();
                // The log list is read on the window's thread.
                window.Window.Invoke((Action)(() => rows.AddRange(window.Get<LogWindow>("logWnd").lbLog.Items.Cast<ListViewItem>())));
                // A row's cells joined with tabs match the server's log line, and a 404 row is
                // colored red.
                Assert.Contains(rows, row => string.Join("\t", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text)) == "200\tGET\t/\t\t127.0.0.1");
                Assert.Equal(System.Drawing.Color.Red, rows.Single(row => row.SubItems[2].Text == "/missing").BackColor);
                // FTP rows use their own color.
                Assert.Equal(System.Drawing.Color.Gold, rows.First(row => row.SubItems[1].Text == "FTP").BackColor);
            }
            // Dispose exits the window, and that stops the service.
            Assert.False(AppInstance.isRunning);
        }

        [Fact]
        public void ClientsAreApprovedByTheSettingsElseAsked()
        {
            using (var window = new TestWindow())
            {
                // Runs the window's approval handler on its thread and returns its answer.
                Func<string, bool> approve = ip => (bool)window.Call("server_IpAuth", ip);
                // Loopback and link-local clients are approved without a question.
                Assert.True(approve("127.0.0.1"));
                Assert.True(approve("169.254.7.7"));
                window.Answer = form => Dialogs.Press(form, "Yes");
                // Any other address is asked about on every call; the answer is not remembered at
                // this level.
                Assert.True(approve("10.2.3.4"));
                window.Answer = form => Dialogs.Press(form, "No");
                Assert.False(approve("10.2.3.4"));
                Assert.Equal(new[] { "Allow access from 10.2.3.4 ?", "Allow access from 10.2.3.4 ?" }, window.Dialogs.Shown);
                // autoRejectOthers refuses without asking; with autoAcceptAll also on, the client
                // is accepted, and no new dialog appears (the count stays at 2).
                Settings.autoRejectOthers = true;
                Assert.False(approve("10.2.3.4"));
                Settings.autoAcceptAll = true;
                Assert.True(approve("10.2.3.4"));
                Assert.Equal(2, window.Dialogs.Shown.Count);
            }
        }

        [Theory]
        [InlineData("0123-4567-89AB", "License activation failed. Please contact support for assistance.")]
        [InlineData("", "Please enter the unlock code.")]
        [InlineData("cancel", "License activation failed. Please contact support for assistance.")]
        public void FailedActivationStartsNothing(string code, string message)
        {
            using (var window = new TestWindow())
            {
                // cancel presses Cancel on the activation window. An empty code presses Activate
                // with no text, confirms the complaint, then cancels every open activation window
                // so that Enable returns.
                window.Answer = code == "cancel" ? (Action<Form>)(form => { if (form is RegisterWindow) Dialogs.Press(form, "Cancel"); else Dialogs.Press(form, "OK"); })
                    : code == "" ? form =>
                    {
                        Dialogs.Press(form, form is RegisterWindow ? "Activate" : "OK");
                        if (!(form is RegisterWindow))
                            foreach (RegisterWindow register in Application.OpenForms.OfType<RegisterWindow>())
                                Dialogs.Press(register, "Cancel");
                    }
                    : Activate(code);
                window.Click("btnEnable_Click");
                // Shown[0] is the activation window, so the message being checked is the second
                // dialog.
                Assert.Equal(message, window.Dialogs.Shown[1]);
                Assert.False(AppInstance.isRunning);
                Assert.False(WebServing());
                // A failed activation stores no licence and starts no server.
                Assert.Null(AppInstance.LicenseProvider.GetStoredLicense());
            }
        }

        [Fact]
        public void ExpiredLicenceIsRefusedAndOffersNoNewDemo()
        {
            TestWindow.StoreDemoLicence();
            MobileConnectLicense license = AppInstance.LicenseProvider.GetStoredLicense();
            // Moves the stored demo licence's expiration back one day, making it expired.
            license.Expiration = DateTime.Now.AddDays(-1);
            AppInstance.LicenseProvider.SaveLicense(license);
            bool demoOffered = true;
            using (var window = new TestWindow())
            {
                window.Answer = form =>
                {
                    if (form is RegisterWindow)
                    {
                        // Records whether the activation window still offers a demo, then cancels
                        // it.
                        demoOffered = Dialogs.Find<Button>(form, "Demo").Enabled;
                        Dialogs.Press(form, "Cancel");
                    }
                    else Dialogs.Press(form, "OK");
                };
                window.Click("btnEnable_Click");
                // The expiry message comes before the activation window.
                Assert.Equal("License has expired. Contact Northwind Devices to renew the license.", window.Dialogs.Shown[0]);
                Assert.False(demoOffered);
                Assert.False(AppInstance.isRunning);
                // No new demo is activated.
                Assert.False(Settings.isEvalActivated());
            }
        }

        [Fact]
        public void DisableStopsBothServers()
        {
            TestWindow.StoreDemoLicence();
            using (var window = new TestWindow())
            {
                window.Click("btnEnable_Click");
                Assert.True(TestWindow.Until(() => WebServing() && FtpServing()));
                window.Click("btnDisable_Click");
                Assert.False(AppInstance.isRunning);
                Assert.False(WebServing());
                Assert.False(FtpServing());
                Assert.Equal("MobileConnect is disabled.", AppInstance.serviceStatus);
                // Enabling again after Disable must bring both ports back up.
                window.Click("btnEnable_Click");
                Assert.True(TestWindow.Until(() => WebServing() && FtpServing()));
            }
        }

        [Fact]
        public void WithoutTheWebServerOnlyFtpRuns()
        {
            TestWindow.StoreDemoLicence();
            using (var window = new TestWindow(http: false))
            {
                window.Click("btnEnable_Click");
                Assert.True(TestWindow.Until(() => FtpServing()));
                Assert.False(WebServing());
                window.Click("btnDisable_Click");
                // With the web server off, enabling and disabling show no dialog at all.
                Assert.Empty(window.Dialogs.Shown);
                Assert.False(FtpServing());
            }
        }

        [Fact]
        public void SettingsWindowSavesAndPreventSleepTakesEffect()
        {
            TestWindow.StoreDemoLicence();
            using (var window = new TestWindow())
            {
                window.Click("btnEnable_Click");
                window.Answer = form =>
                {
                    // Controls are found by their caption; the only NumericUpDown sets the sleep
                    // timeout to 3.
                    Dialogs.Find<CheckBox>(form, "Prevent sleep").Checked = true;
                    Dialogs.Find<CheckBox>(form, "Accept WiFi clients").Checked = true;
                    Dialogs.Find<NumericUpDown>(form).Value = 3;
                    Dialogs.Press(form, "Save");
                };
                window.Click("btnSettings_Click");
                // Saving with preventSleep on while the service runs starts the power-management
                // thread.
                Assert.True(window.Get<bool>("mustPreventSleep"));
                Assert.NotNull(window.Get<Thread>("powerMgmt"));

                // Cleared in memory before reloading, so the checks below read the values saved on
                // disk.
                Settings.preventSleep = false;
                Settings.loadSettings();
                Assert.True(Settings.preventSleep && Settings.autoAcceptWifi);
                Assert.Equal(3, Settings.sleepTimeout);
                bool shownChecked = false;
                // The second opening must show the saved state; closing the form without saving
                // keeps it.
                window.Answer = form => { shownChecked = Dialogs.Find<CheckBox>(form, "Prevent sleep").Checked; form.Close(); };
                window.Click("btnSettings_Click");
                Assert.True(shownChecked);
            }
        }

        [Fact]
        public void HelpWindowAndSubmenuMessage()
        {
            using (var window = new TestWindow())
            {
                window.Click("btnHelp_Click");
                window.Click("btnSubmenu_Click");
                // The help window's recorded text ends with its OK caption; the submenu button
                // shows a plain "Submenu" message.
                Assert.Equal(new[] { Languages.getText("helptext") + "\nOK", "Submenu" }, window.Dialogs.Shown);
            }
        }

        [Fact]
        public void CloseBoxMinimizesAndExitEnds()
        {
            TestWindow.StoreDemoLicence();
            using (var window = new TestWindow())
            {
                window.Click("btnEnable_Click");
                // Closing the window does not end the application or stop the service; only Exit
                // does both.
                window.Window.Invoke((Action)window.Window.Close);
                Assert.False(window.Ended(500));
                Assert.True(AppInstance.isRunning);
                window.Click("mnuExit_Click");
                Assert.True(window.Ended());
                Assert.False(AppInstance.isRunning);
                Assert.False(WebServing());
                Assert.False(FtpServing());
            }
        }

        [Fact]
        public void AutoStartEnablesWhenTheLinkComesUpSoonAfterStart()
        {
            TestWindow.StoreDemoLicence();
            string usb = Net.UsbAddress();
            // Removes the USB address so the link is down when the window starts.
            Assert.True(CoreTests.Link("del", usb));
            try
            {
                using (var window = new TestWindow(autoStart: true))
                {
                    // With SyncStart detached, the sync event cannot enable the service, so
                    // enabling must come from the autoStart path watching for the link.
                    window.Detach(AppInstance.syncMonitor, "SyncStart");
                    // Nothing is enabled while the link stays down for a second.
                    Thread.Sleep(1000);
                    Assert.False(AppInstance.isRunning);
                    Assert.True(CoreTests.Link("add", usb));
                    Assert.True(TestWindow.Until(() => AppInstance.isRunning));
                }
            }
            finally
            {
                // Puts the USB address back if the test ended while it was still removed.
                if (!AppInstance.syncMonitor.IsActiveSyncAvailable)
                    CoreTests.Link("add", usb);
            }
        }

        [Fact]
        public void UsbLinkEnablesAndDisables()
        {
            TestWindow.StoreDemoLicence();
            string usb = Net.UsbAddress();
            using (var window = new TestWindow())
            {
                try
                {
                    Assert.True(CoreTests.Link("del", usb));
                    // Adding the link enables the service before Link returns, and removing it
                    // disables the service the same way.
                    Assert.True(CoreTests.Link("add", usb));
                    Assert.True(AppInstance.isRunning);
                    Assert.True(TestWindow.Until(() => FtpServing()));
                    Assert.True(CoreTests.Link("del", usb));
                    Assert.False(AppInstance.isRunning);
                }
                finally
                {
                    if (!AppInstance.syncMonitor.IsActiveSyncAvailable)
                        CoreTests.Link("add", usb);
                }
            }
        }

        [Fact]
        public void WakingDisablesThenEnablesOnceTheLinkIsBack()
        {
            TestWindow.StoreDemoLicence();
            string usb = Net.UsbAddress();
            using (var window = new TestWindow())
            {
                window.Click("btnEnable_Click");
                // Kept so the wake check can tell that the FTP server was replaced by a new
                // instance.
                FtpServer before = AppInstance.ftpServer;
                TestWindow.Raise(AppInstance.sleepMonitor, "WokeUp");
                Assert.True(TestWindow.Until(() => AppInstance.isRunning && AppInstance.ftpServer != before));

                // Detached so the link change below cannot trigger enable or disable through the
                // sync events.
                window.Detach(AppInstance.syncMonitor, "SyncStart");
                window.Detach(AppInstance.syncMonitor, "SyncEnd");
                Assert.True(CoreTests.Link("del", usb));
                try
                {
                    // A wake while the link is down disables the service, and it stays disabled
                    // for 2.5 s.
                    TestWindow.Raise(AppInstance.sleepMonitor, "WokeUp");
                    Thread.Sleep(2500);
                    Assert.False(AppInstance.isRunning);
                }
                finally
                {
                    CoreTests.Link("add", usb);
                }
                // Once the link is back the service is enabled again, without any sync event.
                Assert.True(TestWindow.Until(() => AppInstance.isRunning));
            }
        }

        [Fact]
        public void PreventSleepDisablesAnIdleServer()
        {
            TestWindow.StoreDemoLicence();
            using (var window = new TestWindow(preventSleep: true))
            {
                Settings.sleepTimeout = 1;
                window.Click("btnEnable_Click");
                // Recent access keeps the service running past the first 1.5 s.
                Thread.Sleep(1500);
                Assert.True(AppInstance.isRunning);
                // Holding the window's lock lets the idle check run while Disable is queued behind
                // it.
                lock (window.Window)
                {
                    // Moves both access times back past the sleep timeout set above, so the power
                    // thread treats the server as idle.
                    AppInstance.LastAccess = FtpServer.lastAccess = DateTime.Now.AddMinutes(-2);
                    Thread.Sleep(6000);
                    // The power thread now waits for the window's lock; Disable, pressed meanwhile, waits too.
                    window.Window.BeginInvoke((Action)(() => typeof(MainWindow).GetMethod("btnDisable_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window.Window, new object[] { null, EventArgs.Empty })));
                    Thread.Sleep(500);
                }
                // After the lock is released the service ends up disabled, and the next line shows
                // the window's message loop still answers, so neither disable blocked the other
                // for good.
                Assert.True(TestWindow.Until(() => !AppInstance.isRunning, 8000));
                Assert.True(window.Window.BeginInvoke((Action)(() => { })).AsyncWaitHandle.WaitOne(5000));
                Assert.False(WebServing());
            }
        }

        [Fact]
        public void ConnectionChangeRefreshesTheAddress()
        {
            using (var window = new TestWindow())
            {
                // A marker value, so any refresh of the address can be seen.
                AppInstance.Ipaddress = "stale";
                // Creating and raising a veth pair is a connection change; the window must rewrite
                // the address as the USB address with its "USB: " prefix.
                foreach (string command in new[] { "link add mctest0 type veth peer name mctest1", "link set mctest0 up", "link set mctest1 up" })
                    Process.Start("ip", command).WaitForExit();
                try
                {
                    Assert.True(TestWindow.Until(() => AppInstance.Ipaddress == "USB: " + Net.UsbAddress()), AppInstance.Ipaddress);
                }
                finally
                {
                    // Deleting one end of a veth pair removes both ends.
                    Process.Start("ip", "link del mctest0").WaitForExit();
                }
            }
        }
    }
}
