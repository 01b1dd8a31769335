using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Xml;

namespace httpserv
{
    public class HttpServer
    {
        private Dictionary<string, Assembly> slservices = new Dictionary<string,Assembly>(10);

        private ushort port;
        private TcpListener lstnSocket;
        private bool bRunning = false;
        public Thread tLoop;

        public Users users;
        public Sessions sessions;

        public List<String> authorizedIPs;

        public List<Thread> threads = new List<Thread>(10);

        public static int batteryLevel = -1;

        public ushort Port { get { return this.port; } }

        public Dictionary<string, Assembly> slServices
        {
            get
            {
                return slservices;
            }
        }

        public HttpServer()
        {
            ReadSettings();

            users = new Users(this);
            sessions = new Sessions(this);

            authorizedIPs = new List<string>();
        }

        private void ReadSettings()
        {
            // Default port, kept if the settings file has no port element.
            this.port = 8081;
            string s = Util.AppPath.getAppPath();
            // Disposed when ReadSettings is left, by an exception as well.
            using XmlTextReader rdr = new XmlTextReader(s + "/res/config.xml");
            rdr.XmlResolver = null;
            while (rdr.Read())
            {
                if (rdr.NodeType == XmlNodeType.Element)
                {
                    switch (rdr.Name)
                    {
                        case "port":
                            // The cast keeps only the low 16 bits, so values outside 0 to 65535
                            // wrap to a different port instead of failing.
                            port = (ushort)rdr.ReadElementContentAsInt();
                            break;
                        case "service":
                            // Only service elements with exactly two attributes are read; any
                            // other shape is skipped without an error.
                            if (rdr.AttributeCount == 2)
                            {
                                String alias = null;
                                String dll = null;
                                rdr.MoveToFirstAttribute();
                                do
                                {
                                    if (rdr.Name == "alias")
                                    {
                                        alias = rdr.ReadContentAsString();
                                    }
                                    else if (rdr.Name == "dll")
                                    {
                                        dll = rdr.ReadContentAsString();
                                    }
                                    // Runs after each attribute, so the assembly is added once
                                    // both alias and dll are known, whatever their order.
                                    if (alias != null && dll != null)
                                    {
                                        Assembly a = null;
                                        // A dll already loaded under another alias is reused
                                        // rather than loaded a second time, so several aliases can
                                        // share one assembly. File names are compared without
                                        // case.
                                        foreach (KeyValuePair<string, Assembly> kvp in slservices)
                                        {
                                            string d = Path.GetFileName(kvp.Value.GetName().CodeBase).ToLower();
                                            if (d == dll.ToLower()) a = kvp.Value;
                                        }
                                        if (a == null) a = Assembly.LoadFrom(dll);
                                        this.slServices.Add(alias, a);
                                    }
                                }
                                while (rdr.MoveToNextAttribute());
                            }
                            break;
                    }
                }
            }
            rdr.Close();
        }

        public event dlgLogChanged logChanged;

        public void WriteToEventLog(int code, string message, bool important = false)
        {
        }

        /// <summary>
        /// Event for writing main request logging.
        /// </summary>
        public void WriteLog(int httpcode, string method, string requestedPath, string useragent, string ip)
        {
            if (logChanged != null) logChanged.Invoke(httpcode + "\t" + method + "\t" + requestedPath + "\t" + useragent + "\t" + ip);
        }

        /// <summary>
        /// Kill the server by stopping/aborting all the threads running it.
        /// </summary>
        public void Stop()
        {
            bRunning = false;

            // Stopping the listener makes the blocked AcceptTcpClient in run throw, which ends the
            // accept loop; clearing bRunning alone would not wake it.
            lstnSocket.Stop();

            Thread t;

            WriteToEventLog(2, "Stopping server", true);

            while (true)
            {
                // Only the list is locked: a worker ending while it is aborted takes the same lock.
                lock (threads)
                {
                    if (threads.Count == 0) break;
                    t = threads[0];
                    threads.Remove(t);
                }
                try
                {
                    // Aborting can throw, for example on a thread that was never started; the
                    // thread is already off the list, so it is not tried again.
                    t.Abort();
                }
                catch (Exception) { }
            }
        }

        public delegate void dlgLogChanged(String s);

        public void Start()
        {
            this.tLoop = new Thread(new ThreadStart(this.run));
            tLoop.IsBackground = true;
            tLoop.Start();
        }

        private void run()
        {
            WriteToEventLog(1, "Server started", true);

            try
            {
                lstnSocket = new TcpListener(IPAddress.Any, port);
                lstnSocket.Start();
                bRunning = true;
                while (bRunning)
                {
                    WriteToEventLog(100, "Awaiting connection", false);
                    TcpClient clnSocket = lstnSocket.AcceptTcpClient();

                    string ip = ((IPEndPoint)clnSocket.Client.RemoteEndPoint).Address.ToString();

                    WriteToEventLog(101, "Connected with " + ip, false);

                    HttpServerWorker sw = new HttpServerWorker(this, clnSocket);
                    Thread tSub = new Thread(new ThreadStart(sw.run));
                    // Locked as in Stop; a worker accepted while Stop ran is not started.
                    lock (threads)
                    {
                        if (!bRunning) { clnSocket.Close(); break; }
                        threads.Add(tSub);
                    }
                    sw.t = tSub;

                    tSub.IsBackground = true;
                    tSub.Start();
                }
                lstnSocket.Stop();
                WriteToEventLog(3, "Server stopped", true);
            }
            catch (SocketException)
            {
                WriteToEventLog(0, "Port " + port + " inaccessible", true);
            }
        }

        public delegate bool dlgIpAuth(String ip);

        private dlgIpAuth ipAuth;

        public event dlgIpAuth IpAuth
        {

            // Synchronized accessors lock on this instance, so adding and removing handlers from
            // different threads cannot lose an update to ipAuth.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { ipAuth += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { ipAuth -= value; }
        }

        public bool isAuthorizedIp(string ip)
        {
            // The list is locked only while it is read or written, so already approved addresses
            // never wait for a pending question; the questions are asked one at a time under the
            // server's lock, and the second check stops two threads for the same address from both
            // asking subscribers and adding it twice.
            lock (this.authorizedIPs) if (this.authorizedIPs.Contains(ip)) return true;
            lock (this)
            {
                lock (this.authorizedIPs) if (this.authorizedIPs.Contains(ip)) return true;
                // Throws if no IpAuth handler is attached. With several handlers, only the last
                // handler's return value decides.
                if (ipAuth(ip))
                {
                    lock (this.authorizedIPs) this.authorizedIPs.Add(ip);
                    return true;
                }
            }
            return false;
        }
    }
}
