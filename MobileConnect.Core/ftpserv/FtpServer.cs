/*
 * Runs the FTP service on the device's link-local IPv4 addresses (those starting 169.254), with
 * one FtpServerWorker per address. Start marks the server running, disposes any workers left from
 * an earlier run, then calls refreshListeningIP. That method resolves the host's addresses and
 * starts a worker for one address not yet served. It can be called again later to pick up a newly
 * assigned address, and does nothing while stopped. Stop halts every worker's listener, and all
 * three methods lock on the instance.
 */
namespace ftpserv {
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    using httpserv;

    public class FtpServer : IDisposable {

        public static DateTime lastAccess = DateTime.Now;
        public HttpServer httpServer = null;

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern bool CeRunAppAtEvent(string pwszAppName, int lWhichEvent);
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int WaitForMultipleObjects(int nCount, IntPtr[] lpHandles, bool fWaitAll, int dwMilliseconds);
        const int NOTIFICATION_EVENT_WAKEUP = 11;
        const int NOTIFICATION_EVENT_SYNC_END = 2;
        const int NOTIFICATION_EVENT_RS232_DETECTED = 9;
        const int WAIT_TIMEOUT = 258;

        /// <summary>
        /// Null until the first Start, which is why Dispose checks it. Each worker's serverIP is
        /// the key refreshListeningIP uses to avoid two listeners on one address.
        /// </summary>
        List<FtpServerWorker> ftpServerWorkers;

        public FtpServer(HttpServer httpServer) {
            this.httpServer = httpServer;
            this.AllowAnonymousAccess = true;
        }

        public void Dispose() {
            if (this.ftpServerWorkers != null) {
                foreach (FtpServerWorker ftpServerWorker in this.ftpServerWorkers) {
                    ftpServerWorker.Dispose();
                }
            }
        }

        bool allowAnonymousAccess;
        public bool AllowAnonymousAccess {
            get {
                return this.allowAnonymousAccess;
            }
            set {
                this.allowAnonymousAccess = value;
            }
        }

        bool bRunning;
        public bool Running {
            get {
                return this.bRunning;
            }
        }

        public void Start() {
            lock (this) {
                if (this.bRunning) {
                    return;
                }
                this.bRunning = true;

                // Workers from an earlier Start/Stop cycle are already stopped; disposing them
                // here also aborts their open sessions before the list is replaced.
                if (this.ftpServerWorkers != null) {
                    foreach (FtpServerWorker ftpServerWorker in this.ftpServerWorkers) {
                        ftpServerWorker.Dispose();
                    }
                }
                this.ftpServerWorkers = new List<FtpServerWorker>();

                this.refreshListeningIP();
            }
        }



        public void refreshListeningIP() {
            lock (this) {
                if (!this.bRunning) {
                    return;
                }


                string strHostName = System.Net.Dns.GetHostName();
                IPHostEntry ipEntry = System.Net.Dns.GetHostEntry(strHostName);
                List<IPAddress> ipList = new List<IPAddress>();
                ipList.AddRange(ipEntry.AddressList);
                // With no address resolved, the fixed link-local address is tried instead; if the
                // device does not own it, the worker's bind fails and is swallowed in its own
                // thread.
                if (ipList.Count == 0) {
                    ipList.Add(IPAddress.Parse("169.254.2.1"));
                }

                // Only IPv4 addresses whose text starts with 169.254 qualify. The break after
                // starting a worker means one call adds at most one listener: with two unserved
                // addresses, the first in lookup order starts and the second waits for a later
                // call.
                foreach (IPAddress ip in ipList) {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString().StartsWith("169.254")) {
                        bool existing = false;
                        for (int i = 0; i < this.ftpServerWorkers.Count; i++) {
                            if (this.ftpServerWorkers[i].serverIP == ip.ToString()) {
                                existing = true;
                                break;
                            }
                        }
                        if (!existing) {
                            FtpServerWorker ftpServerWorker = new FtpServerWorker(ip.ToString(), this);
                            this.ftpServerWorkers.Add(ftpServerWorker);
                            ftpServerWorker.Start();
                            break;
                        }
                    }
                }
            }
        }

        public void Stop() {
            lock (this) {
                if (!this.bRunning) {
                    return;
                }

                // Each worker's Stop clears its flag and stops its listener, so its blocked accept
                // throws and its loop ends; the workers stay listed until the next Start or
                // Dispose.
                for (int i = 0; i < this.ftpServerWorkers.Count; i++) {
                    this.ftpServerWorkers[i].Stop();
                }

                this.bRunning = false;
            }
        }
    }
}
