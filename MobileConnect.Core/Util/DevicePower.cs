using System.Runtime.InteropServices;

namespace Util
{
	/// <summary>
	/// Keeps the device awake through coredll.
	/// </summary>
	public static class DevicePower
	{
		private const int PPN_UNATTENDEDMODE = 3;

		[DllImport("coredll.dll")]
		public static extern void SystemIdleTimerReset();

		[DllImport("coredll.dll")]
		private static extern bool PowerPolicyNotify(int dwMessage, int dwData);

		/// <summary>
		/// In unattended mode the device keeps running while its screen is off.
		/// </summary>
		public static void setUnattended(bool unattended)
		{
			PowerPolicyNotify(PPN_UNATTENDEDMODE, unattended ? 1 : 0);
		}
	}
}
