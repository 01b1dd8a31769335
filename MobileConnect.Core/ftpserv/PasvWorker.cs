/*
 * Provides the passive-mode data connection of an FTP session. The constructor claims a free port
 * between 15000 and 15200 on the given interface. The caller sets clientIP and t, with t running
 * run, and waits with WaitForConnection before reading or writing. run takes the first connection
 * from the control client's address as the data stream. Close undoes whatever stage was reached.
 */
namespace ftpserv {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    class PasvWorker : IDataConnection, IDisposable {

        private static readonly int MINPORT = 15000;
        private static readonly int MAXPORT = 15200;

        /// <summary>
        /// Shared by all instances under lockObj, so successive workers try successive ports rather
        /// than all starting at 15000.
        /// </summary>
        private static int portDelta = 0;
        private static object lockObj = new object();

        private int port;
        public int Port {
            get {
                return port;
            }
        }

        TcpListener lsn;

        public Thread t;
        public NetworkStream ns;
        public TcpClient tcpClient;

        /// <summary>
        /// The control client's address: only a connection from it is taken as the data channel.
        /// </summary>
        public string clientIP;

        bool isRunning;

        public PasvWorker(string listeningInterfaceIP) {
            lock (lockObj) {
                bool bOk = false;
                int counter = 0;
                while (!bOk) {
                    // One try per port: the range holds 201 ports, and after the 201st failed
                    // attempt counter is 201 and the next pass throws, so each port was tried
                    // once.
                    if (counter > 200) {
                        throw new Exception();
                    }
                    counter++;

                    try {
                        this.port = MINPORT + portDelta;
                        this.lsn = new TcpListener(IPAddress.Parse(listeningInterfaceIP), this.port);
                        this.lsn.Start();
                        bOk = true;
                    } catch (Exception e) {
                        e.ToString();
                    }

                    // Advanced even on success, so the next worker starts one port higher. For
                    // example, after port 15200 portDelta becomes 201; 15000 + 201 exceeds 15200,
                    // so it wraps to 0.
                    portDelta++;
                    if (MINPORT + portDelta > MAXPORT) {
                        portDelta = 0;
                    }
                }
            }
        }

        public void Dispose() {
            this.Close();
        }

        /// <summary>
        /// Meant for thread t; connections from other addresses than clientIP are closed, and the
        /// listener is stopped right after the control client's so no second client can attach on
        /// this port.
        /// </summary>
        public void run() {
            isRunning = true;
            try {
                TcpClient client = this.lsn.AcceptTcpClient();
                while (httpserv.Utils.ClientIP.getClientIP(client) != this.clientIP) {
                    client.Close();
                    client = this.lsn.AcceptTcpClient();
                }
                this.tcpClient = client;
                this.ns = this.tcpClient.GetStream();
                this.lsn.Stop();
            } catch (Exception e) {
                e.ToString();
            }
            // Cleared on both success and failure, so Close aborts t only while it may still be
            // blocked in accept.
            isRunning = false;
        }

        public void Close() {
            try {
                this.lsn.Stop();
            } catch (Exception e) {
                e.ToString();
            }
            // Each step has its own try, so a Close before any client arrived (tcpClient still
            // null) still reaches the stream and the thread.
            try {
                this.tcpClient.Client.Shutdown(SocketShutdown.Both);
                this.tcpClient.Client.Close();
            } catch (Exception e) {
                e.ToString();
            }
            try {
                if (this.ns != null) {
                    this.ns.Close();
                    // Nulled so a second Close skips it and WaitForConnection no longer reports a
                    // usable stream.
                    this.ns = null;
                }

                if (this.isRunning) {
                    this.t.Abort();
                }
            } catch (Exception e) {
                e.ToString();
            }
        }

        #region IDataConnection Members

        public int Read(byte[] data) {
            return this.Read(data, 0, data.Length);
        }

        public int Read(byte[] data, int index, int length) {
            return this.ns.Read(data, index, length);
        }

        /// <summary>
        /// Waits for the accept thread, then answers whether it left a stream to use: false when the
        /// accept failed.
        /// </summary>
        public bool WaitForConnection(int timeout) {
            if ((this.tcpClient != null) && (this.tcpClient.Client != null) && this.tcpClient.Client.Connected && (this.ns != null)) {
                return true;
            }
            if (this.t == null) {
                return false;
            }
            // Join answers false when the timeout passes first; ns is set only after an accept
            // from clientIP succeeded.
            return this.t.Join(timeout) && (this.ns != null);
        }

        public void Write(byte[] data) {
            this.Write(data, 0, data.Length);
        }

        public void Write(byte[] data, int index, int length) {
            this.ns.Write(data, index, length);
        }

        #endregion
    }
}
