/*
 * Holds application-wide state in static members: lazily built licensing objects, the HTTP and FTP
 * server references, a logger, and sync and sleep monitors. The static constructor runs before
 * first use. It creates the logger and monitors, wires their events to log entries, and hooks
 * Settings.activated so that it starts the FTP server. refreshIP fills Ipaddress and isConnected
 * from adapter info. LastAccess merges in the FTP server's own last-access time so idle time can
 * be tracked.
 */
using System;
using System.Net;
using System.Net.Sockets;
using httpserv;
using ftpserv;
using Util;
using SELVEREN.Common.Licensing;
using DebugLogger = SELVEREN.Common.Logging.SimpleLogger;

namespace MobileConnect.Core
{
	public static class AppInstance
	{
		private static UniqueIdRegistrationProvider _registrationProvider;
		private static LocalLicenseServer _licenseServer;
        private static MobileConnectLicenseProvider _licenseProvider;

		public static UniqueIdRegistrationProvider RegistrationProvider
		{
            // Created on first read and reused afterwards; the token and salt literals equal
            // Config.LicenseToken and Config.LicenseSalt.
            get { return _registrationProvider ?? (_registrationProvider = new UniqueIdRegistrationProvider("JSMC", "LICENSE_SALT_PLACEHOLDER")); }
		}

		public static LocalLicenseServer LicenseServer
		{
            get { return _licenseServer ?? (_licenseServer = new LocalLicenseServer()); }
		}

	    public static MobileConnectLicenseProvider LicenseProvider
		{
            // The first read also builds LicenseServer and RegistrationProvider through their
            // getters, and uses Config.LicenseFilePath as the license file.
            get { return _licenseProvider ?? (_licenseProvider = new MobileConnectLicenseProvider(Config.LicenseFilePath, LicenseServer, RegistrationProvider)); }
		}

		public static HttpServer httpServer;
		public static FtpServer ftpServer;
		public static DebugLogger logger;
		public static ActiveSyncMonitor syncMonitor;
		public static SleepMonitor sleepMonitor;
		private static DateTime lastAccess;
		private static String ipaddress;

		/**
		 * IS CONNECTED / PORT FOR VISUAL TEST
		 */
		public static bool isConnected = false;
		public static bool isRunning;
		/// <summary>
		/// Stays -1 until something assigns a port.
		/// </summary>
		public static int port = -1;
		public static String serviceStatus;

		private static EventHandler refreshLog;
		private static EventHandler refreshStatus;
		private static EventHandler refreshCred;

		static AppInstance()
		{
			// activateFtp runs on each activation; it does nothing while ftpServer is still null.
			Settings.activated += activateFtp;
			logger = new DebugLogger();
			logger.AddEntry("Starting instance.");

			syncMonitor = new ActiveSyncMonitor();
			syncMonitor.SyncStart += new EventHandler(
				delegate(object sender, EventArgs eventArgs)
				{
					logger.AddEntry("Sync started.");
				});

			syncMonitor.SyncEnd += new EventHandler(
				delegate(object sender, EventArgs eventArgs)
				{
					logger.AddEntry("Sync ended.");
				});

			sleepMonitor = new SleepMonitor();
			sleepMonitor.Enable();
			sleepMonitor.WokeUp += new EventHandler(
				delegate(object sender, EventArgs eventArgs)
				{
					logger.AddEntry("Woke up.");
				});
		}

		public static void activateFtp()
		{
			if(ftpServer != null)
				ftpServer.Start();
		}

		/**
		 * Latest action (from either/or ftp/web), to autokill on idle
		 */
		public static DateTime LastAccess
		{
			get
			{
				// Returns the later of the two times and keeps it: if the setter stored 10:03 and
				// the FTP server last saw 10:05, a read returns 10:05 and stores it.
				if (FtpServer.lastAccess > lastAccess)
				{
					lastAccess = FtpServer.lastAccess;
				}

				return lastAccess;
			}
			set
			{
				lastAccess = value;
			}
		}

		/**
		 * URL(S) FULL 
		 */
		public static String Ipaddress
		{
			get
			{
				return ipaddress;
			}
			set
			{
				ipaddress = value;
			}
		}

		public static bool isPasswordNotEmpty()
		{
			// Defaults to true, so a missing or unreadable users.xml counts as having a password. The
			// file is only read, so a read-only file or one another reader holds open is read too.
			bool notEmpty = true;
	
			try
			{
				System.IO.FileStream fs = System.IO.File.Open(AppPath.getAppPath() + "/res/users.xml", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
				System.IO.StreamReader sr = new System.IO.StreamReader(fs);
				string data = sr.ReadToEnd();
				// A single user entry with an empty password attribute anywhere in the file makes
				// the result false.
				notEmpty = data.IndexOf("password=\"\"") == -1;
				sr.Close();		
				fs.Close(); 
			}
			catch(Exception)
			{
			}

			return notEmpty;
		}

		// clean up leftover .cab files
		public static void cleanupCab()
		{			
			try 
			{
				// The app path is converted to backslashes; a missing file is skipped and any
				// delete failure is ignored.
				string cabPath = AppPath.getAppPath().Replace('/', '\\') + "\\WIFI_Remote_Access.cab";
				if (System.IO.File.Exists(cabPath)) {
					System.IO.File.Delete(cabPath);
				}
			}
			catch (Exception) 
			{
			}
		}

		// refresh IP of wifi adapter
		public static void refreshIP() 
		{
			// Reset first so text from a previous call never remains.
			isConnected = false;
			ipaddress = "";

			if(IpUtils.getIPInfo())
			{
				// Dividing by 2.55 maps 255 to 100, so a signal of 204 gives 80.
				int perc = (int)(IpUtils.wifiSignal / 2.55);
				// Set true whenever getIPInfo succeeds, even if both addresses are null and
				// ipaddress stays empty.
				isConnected = true;
				if(IpUtils.WIFI_IP != null)
				{
					logger.AddEntry("Wifi IP: "+IpUtils.WIFI_IP);
					// The Wi-Fi address wins over USB, so at most one of the two is shown.
					ipaddress += "WIFI ("+perc+"%): " + IpUtils.WIFI_IP + " ";
				}
				else if(IpUtils.USB_IP != null)
				{
					logger.AddEntry("USB IP: "+IpUtils.USB_IP);
					ipaddress +=  "USB: " + IpUtils.USB_IP;
				}
			} else {
				// Fallback: scans the host's addresses for the first IPv4 link-local 169.254.x.x
				// one; other addresses are never shown.
				string hostName = Dns.GetHostName();
				IPHostEntry localhost = Dns.GetHostEntry(hostName);
				ipaddress = "";
				isConnected = false;

				for(int i=0; i<localhost.AddressList.Length; i++)
				{
					if(localhost.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
					{
						if(localhost.AddressList[i].ToString().StartsWith("169.254"))
						{
							ipaddress += localhost.AddressList[i].ToString()+" ";
							isConnected = true;
							break;
						}
					}
				}
				if(!isConnected)
				{
					ipaddress = Languages.getText("notconnected");
				}
			}
		}

		public static bool isWLANSettingsAvailable() 
		{
			return System.IO.File.Exists("\\windows\\WLANSettings.exe");
		}		

	}
}
