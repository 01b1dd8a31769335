/*
 * Serves FTP control connections on port 21 of one IPv4 address. Start sets bRunning and runs run
 * on a background thread, which binds the listener and accepts clients until bRunning is cleared.
 * Each accepted client gets a ControlWorker on its own background thread. Stop clears the flag and
 * stops the listener to end the blocking accept, and Dispose also aborts and disposes the session
 * threads and workers still alive.
 */
namespace ftpserv {
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    internal class FtpServerWorker : IDisposable {

        public string serverIP;
        public FtpServer ftpServer;

        /// <summary>
        /// Weak references, so finished sessions can be collected. Both lists are guarded by
        /// locking threads, and Dispose touches only entries still alive.
        /// </summary>
        public List<WeakReference> threads;
        public List<WeakReference> workers;

        public bool bRunning;
        TcpListener lsn;

        public FtpServerWorker(string serverIP, FtpServer ftpServer) {
            this.serverIP = serverIP;
            this.ftpServer = ftpServer;

            threads = new List<WeakReference>();
            workers = new List<WeakReference>();

        }

        public void Dispose() {
            this.Stop();

            // Locked as in run, which may still be adding a connection it just accepted.
            lock (this.threads) {
                foreach (WeakReference weakRef in this.threads) {
                    if (weakRef.IsAlive) {
                        ((Thread)weakRef.Target).Abort();
                    }
                }

                foreach (WeakReference weakRef in this.workers) {
                    if (weakRef.IsAlive) {
                        ((ControlWorker)weakRef.Target).Dispose();
                    }
                }
            }
        }

        public void Start() {
            this.bRunning = true;

            Thread t = new Thread(new ThreadStart(this.run));
            t.IsBackground = true;
            t.Start();
        }

        public void Stop() {
            this.bRunning = false;
            // The catch also covers a call made before run has created lsn, or a listener already
            // stopped.
            try {
                this.lsn.Stop();
            } catch (Exception e) {
                e.ToString();
            }
        }

        private void run() {
            try {
                // Port 21 on the given address only; if binding fails the exception is swallowed,
                // bRunning is cleared and this worker never accepts.
                this.lsn = new TcpListener(System.Net.IPAddress.Parse(this.serverIP), 21);
                this.lsn.Start();


                while (bRunning) {
                    try {
                        TcpClient tcpClient = this.lsn.AcceptTcpClient();
                        ControlWorker worker = new ControlWorker(tcpClient, this);
                        Thread t = new Thread(new ThreadStart(worker.run));
                        t.IsBackground = true;
                        t.Start();
                        // The entries are added after the thread has started, so a session can be
                        // running briefly before it is listed.
                        lock (this.threads) {
                            this.threads.Add(new WeakReference(t));
                            this.workers.Add(new WeakReference(worker));
                        }

                    } catch (Exception e) {
                        e.ToString();
                    }
                }

                // Reached once Stop has cleared bRunning, which has already stopped the listener
                // as well.
                this.lsn.Stop();

            } catch (Exception e) {
                e.ToString();
                this.bRunning = false;
            }
        }


    }
}
