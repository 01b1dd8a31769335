using System;

namespace SELVEREN.Common.Logging
{
	public class LogEntryEventArgs : EventArgs
	{
		#region Constructor

		/// <summary>
		/// Holds the timestamped text exactly as SimpleLogger stored it.
		/// </summary>
		public LogEntryEventArgs(string entry)
		{
			Entry = entry;
		}

		#endregion

		#region Core Properties

		/// <summary>
		/// Text for the log entry.
		/// </summary>
		public string Entry { get; set; }

		#endregion
	}
}
