/*
 * Holds process-wide static state shared by the HTTP and FTP servers: running and connected flags,
 * the listening port, the displayed address text and the last access time. refreshIP fills the
 * address text and the connected flag, and BtnOpenIE_Click reads both flags before opening the
 * local browser on the port. server_IpAuth decides whether a client address may connect. It checks
 * settings flags and the device's own networks, then falls back to a Yes/No prompt. The static
 * constructor ties activateFtp to Util.Settings.activated, so the FTP server starts on that event
 * once ftpServer is assigned.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Status;
using Util;

namespace RemoteAccess2
{
    public class AppInstance
    {
        public static httpserv.HttpServer httpServer;
        public static ftpserv.FtpServer ftpServer;
        /// <summary>
        /// Local copy of the last access time, merged with the FTP server's own static time by the
        /// LastAccess getter.
        /// </summary>
        private static DateTime lastAccess;
        private static string ipaddress;
        public static bool isConnected = false;
        public static bool isRunning;
        /// <summary>
        /// Stays -1 until assigned; the browser URL is built from it as is.
        /// </summary>
        public static int port = -1;
        public static string serviceStatus;
        static AppInstance() 
        {
            
            // A static constructor runs once, before the first use of any member, so the handler
            // is subscribed only once.
            Util.Settings.activated += activateFtp;
        }
        public static void activateFtp()
        {
            if (ftpServer != null)
            {
                ftpServer.Start();
            }
        }
        public static DateTime LastAccess
        {
            get
            {
                // The getter returns the later of the stored time and the FTP server's time, and
                // keeps it. For example, a stored 10:00 and an FTP time of 10:05 yield 10:05, so a
                // value set earlier can be replaced by later FTP activity.
                if (ftpserv.FtpServer.lastAccess > lastAccess)
                {
                    lastAccess = ftpserv.FtpServer.lastAccess;
                }
                return lastAccess;
            }
            set
            {
                lastAccess = value;
            }
        }

        public static string Ipaddress
        {
            get { return ipaddress; }
            set { ipaddress = value; }
        }

        public static void BtnOpenIE_Click(object sender, EventArgs e)
        {
            if (isRunning)
            {
                if (isConnected)
                {
                    // Only reached when the service is running and a network was found; the
                    // browser is pointed at the loopback address on the configured port.
                    Process.Start(new ProcessStartInfo("iexplore.exe", "http://127.0.0.1:" + AppInstance.port));
                }
                else
                {
                    MessageBox.Show(httpserv.Languages.getText("isnotconnected"), "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                }
            }
            else
            {
                MessageBox.Show(httpserv.Languages.getText("isdisabled"), "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            }
        }
        public static bool isPasswordNotEmpty()
        {
            // Starts true, so a missing or unreadable users file is reported as having no empty
            // password.
            bool b = true;
            try
            {
                FileStream fs = File.Open(Util.AppPath.getAppPath() + "/res/users.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                StreamReader fileReader = new StreamReader(fs);
                String content = fileReader.ReadToEnd();
                // Plain text search: any single user entry with an empty password attribute makes
                // the result false.
                b = content.IndexOf("password=\"\"") == -1;
                fileReader.Close();
                fs.Close();

            }
            catch (Exception) { }
            return b;
        }

        public static void cleanupCab()
        {
            try
            {
                // The application path may use forward slashes; they are turned into backslashes
                // before the file name is appended.
                string cabPath = (AppPath.getAppPath()).Replace('/','\\') + "\\WIFI_Remote_Access.cab";
                if (File.Exists(cabPath))
                {
                    File.Delete(cabPath);
                }
            }
            catch (Exception) { }
        }
        public static void refreshIP()
        {
            isConnected = false;
            ipaddress = "";

            if (IpUtils.getIPInfo())
            {
                // Scales the raw signal value to a percentage with integer truncation. For
                // example, 255 gives 100 and 128 gives 50, since 128 / 2.55 is about 50.2.
                int wifiSignal = (int)(IpUtils.wifiSignal / 2.55);
                isConnected = true;
                // WIFI takes precedence over USB. If both are null, isConnected stays true while
                // the address text stays empty.
                if (IpUtils.WIFI_IP != null)
                {
                    ipaddress += "WIFI (" + wifiSignal + "%): " + IpUtils.WIFI_IP + " ";
                }
                else if (IpUtils.USB_IP != null)
                {
                    ipaddress += "USB: " + IpUtils.USB_IP;
                }
            }
            else
            {
                string strHostName = Dns.GetHostName();
                IPHostEntry hostEntry = Dns.GetHostEntry(strHostName);
                ipaddress = "";
                // Only IPv4 entries other than loopback are counted; the not-connected text is shown
                // only when there is none.
                for (int i = 0; i < hostEntry.AddressList.Length; i++)
                {
                    if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (hostEntry.AddressList[i].ToString() != "127.0.0.1")
                        {
                            ipaddress += hostEntry.AddressList[i].ToString() + " ";
                            isConnected = true;
                        }
                    }
                }
                if (!isConnected)
                {
                    ipaddress += httpserv.Languages.getText("notconnected");
                }
            }
        }
        public static void btnConfigWifi_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("wrlsmgr.exe", ""));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        public static void LaunchWLANSettings()
        {
            try
            {
                // When the settings program is absent, nothing is launched and no message is
                // shown.
                if (isWLANSettingsAvailable())
                {
                    Process.Start(new ProcessStartInfo("WLANSettings.exe", ""));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        public static bool isWLANSettingsAvailable()
        {
            return File.Exists("\\windows\\WLANSettings.exe");
        }
        public static bool isIpFromNetwork(string network, string testip)
        {
            if (network == null)
            {
                return false;
            }
            string[] pair1 = network.Split('.');
            string[] pair2 = testip.Split('.');
            bool b = true;
            for (int x = 0; x < 3; x++)
            {
                if (pair2[x] != pair1[x])
                {
                    b = false;
                }
            }
            if (b)
            {
                return true;
            }
            return false;
            
        }
        public static bool server_IpAuth(string ip) 
        {
            // Checks run in order: loopback, accept-all, WIFI subnet when autoAcceptWifi is set,
            // USB subnet, the device's own addresses, the reject rule, and finally the prompt.
            if (ip == "127.0.0.1")
            {
                return true;
            }
            if (Util.Settings.autoAcceptAll)
            {
                return true;
            }
            // Computed even when autoAcceptWifi is off, because the reject rule below reuses it. A
            // WIFI-subnet client is then prompted rather than rejected.
            bool bWifi = isIpFromNetwork(IpUtils.WIFI_IP, ip);
            if (Util.Settings.autoAcceptWifi) 
            {
                if (bWifi) return true;
            }
            if (isIpFromNetwork(IpUtils.USB_IP, ip)) return true;
            string strHostName = Dns.GetHostName();
            IPHostEntry hostEntry = Dns.GetHostEntry(strHostName);
            for (int i = 0; i < hostEntry.AddressList.Length; i++)
            {
                if (hostEntry.AddressList[i].ToString() == ip) return true;
            }
            if (Util.Settings.autoRejectOthers && !bWifi)
            {
                return false;
            }
            // The modal dialog blocks the calling thread until answered; only Yes admits the
            // client.
            DialogResult r = MessageBox.Show(httpserv.Languages.getText("allowip") + " "+ ip +" ?", httpserv.Languages.getText("security"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (r == DialogResult.Yes)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
