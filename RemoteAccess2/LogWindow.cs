using System.Windows.Forms;

namespace RemoteAccess2
{
	/// <summary>
	/// The servers' request log: a column for each tab-separated field of an entry.
	/// </summary>
	public class LogWindow : Form
	{
		public ListView lbLog;

		public LogWindow()
		{
			this.Text = "Log";
			this.lbLog = new ListView();
			this.lbLog.Dock = DockStyle.Fill;
			this.lbLog.View = View.Details;
			this.lbLog.FullRowSelect = true;
			foreach (string column in new string[] { "Code", "Method", "Path", "User agent", "IP" })
			{
				this.lbLog.Columns.Add(column, 80);
			}
			this.Controls.Add(this.lbLog);
		}
	}
}
