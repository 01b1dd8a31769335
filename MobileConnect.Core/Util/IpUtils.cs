using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Util
{
	public static class IpUtils
	{
		/// <summary>
		/// IPv4 address of a wireless interface, or null.
		/// </summary>
		public static string WIFI_IP;
		/// <summary>
		/// The ActiveSync USB link's 169.254.x.x address, or null.
		/// </summary>
		public static string USB_IP;
		/// <summary>
		/// Wireless signal from 0 to 255, where the platform reports it.
		/// </summary>
		public static int wifiSignal;

		/// <summary>
		/// Returns true when a wireless or a USB address is found.
		/// </summary>
		public static bool getIPInfo()
		{
			string wifi = null, usb = null;
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus == OperationalStatus.Down)
					continue;
				foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
				{
					if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
						continue;
					string ip = ua.Address.ToString();
					if (ip.StartsWith("169.254"))
					{
						if (usb == null) usb = ip;
					}
					else if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && wifi == null)
					{
						wifi = ip;
						wifiSignal = readSignal(ni.Name);
					}
				}
			}
			WIFI_IP = wifi;
			USB_IP = usb;
			return wifi != null || usb != null;
		}

		/// <summary>
		/// Link quality from /proc/net/wireless (0 to 70), scaled to 0-255.
		/// </summary>
		private static int readSignal(string name)
		{
			try
			{
				foreach (string line in File.ReadAllLines("/proc/net/wireless"))
				{
					string[] fields = line.Trim().Split(new char[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
					if (fields.Length > 2 && fields[0] == name)
						return Math.Min(255, (int)(float.Parse(fields[2].TrimEnd('.'), System.Globalization.CultureInfo.InvariantCulture) * 255 / 70));
				}
			}
			catch (Exception) { }
			return 0;
		}
	}
}
