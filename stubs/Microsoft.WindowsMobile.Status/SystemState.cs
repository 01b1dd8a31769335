// Stand-in for Windows Mobile's state and notification broker (outside code; see README): the
// number of network connections is the number of interfaces that are up, polled each second;
// Changed is raised on the thread that made the SystemState, as the broker does, while that
// thread lives.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Status
{
    public enum SystemProperty
    {
        ConnectionsCount
    }

    public class ChangeEventArgs : EventArgs
    {
    }

    public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

    public class SystemState
    {
        private readonly Control owner = new Control();
        private int count;

        public event ChangeEventHandler Changed;

        public SystemState(SystemProperty property)
        {
            owner.CreateControl();
            count = ConnectionsCount();
            var poll = new Thread(this.run);
            poll.IsBackground = true;
            poll.Start();
        }

        private static int ConnectionsCount()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Count(ni => ni.OperationalStatus != OperationalStatus.Down);
        }

        private void run()
        {
            while (true)
            {
                Thread.Sleep(1000);
                int now = ConnectionsCount();
                if (now == count)
                    continue;
                count = now;
                try
                {
                    owner.BeginInvoke((MethodInvoker)delegate
                    {
                        ChangeEventHandler handler = Changed;
                        if (handler != null)
                            handler(this, new ChangeEventArgs());
                    });
                }
                catch (InvalidOperationException)
                {
                    return; // the thread that made it is gone
                }
            }
        }
    }
}
