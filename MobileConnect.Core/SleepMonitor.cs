using System;
using System.Threading;

namespace MobileConnect.Core
{
	/// <summary>
	/// Ticks about once a second; a wall-clock gap of more than 10 seconds between two ticks
	/// means the device slept, and WokeUp is raised.
	/// </summary>
	public class SleepMonitor
	{
		private static readonly TimeSpan SleepGap = TimeSpan.FromSeconds(10);

		public event EventHandler WokeUp;

		private Thread tick;

		public void Enable()
		{
			if (tick != null)
				return;
			tick = new Thread(this.run);
			tick.IsBackground = true;
			tick.Start();
		}

		private void run()
		{
			DateTime last = DateTime.Now;
			while (true)
			{
				Thread.Sleep(1000);
				DateTime now = DateTime.Now;
				bool slept = now - last > SleepGap;
				last = now;
				if (slept && WokeUp != null)
					WokeUp(this, EventArgs.Empty);
			}
		}
	}
}
