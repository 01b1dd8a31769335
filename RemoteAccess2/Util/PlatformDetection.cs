using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Util
{
	/// <summary>
	/// MobileConnect runs on its maker's devices only.
	/// </summary>
	public static class PlatformDetection
	{
		private const uint SPI_GETOEMINFO = 258;
		private const string Manufacturer = "Fabrikam";

		[DllImport("coredll.dll", CharSet = CharSet.Unicode)]
		private static extern int SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

		/// <summary>
		/// Reads the device's OEM info; on another maker's device shows why and returns false.
		/// </summary>
		public static bool VerifyManufacturer()
		{
			StringBuilder oemInfo = new StringBuilder(256);
			if (SystemParametersInfo(SPI_GETOEMINFO, (uint)oemInfo.Capacity * 2, oemInfo, 0) != 0
				&& oemInfo.ToString().IndexOf(Manufacturer, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			MessageBox.Show("MobileConnect runs on " + Manufacturer + " devices only. This device is \"" + oemInfo + "\".", "MobileConnect", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
			return false;
		}
	}
}
