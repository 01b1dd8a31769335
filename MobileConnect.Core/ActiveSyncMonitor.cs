using System;
using System.Threading;
using Util;

namespace MobileConnect.Core
{
	/// <summary>
	/// Watches the ActiveSync link, the USB 169.254 network: polls it from the state at start and
	/// raises SyncStart when it appears and SyncEnd when it goes.
	/// </summary>
	public class ActiveSyncMonitor
	{
		private const int PollInterval = 2000;

		public event EventHandler SyncStart;
		public event EventHandler SyncEnd;

		private bool available;

		public ActiveSyncMonitor()
		{
			available = IsActiveSyncAvailable;
			Thread poll = new Thread(this.run);
			poll.IsBackground = true;
			poll.Start();
		}

		public bool IsActiveSyncAvailable
		{
			get
			{
				IpUtils.getIPInfo();
				return IpUtils.USB_IP != null;
			}
		}

		private void run()
		{
			while (true)
			{
				Thread.Sleep(PollInterval);
				bool now = IsActiveSyncAvailable;
				if (now == available)
					continue;
				available = now;
				EventHandler handler = now ? SyncStart : SyncEnd;
				if (handler != null)
					handler(this, EventArgs.Empty);
			}
		}
	}
}
