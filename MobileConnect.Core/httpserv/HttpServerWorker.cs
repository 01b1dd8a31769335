/*
 * Serves one accepted TCP connection on its own thread: it checks the client IP, reads request
 * headers byte by byte up to the blank line, parses them into an HttpRequest and runs the Service
 * chosen for it. A Timer watchdog shares a PendingTimeOut flag with the reading thread and aborts
 * that thread, closing the socket, when a whole period passes with no byte received. On keep-alive
 * connections the loop repeats, and every exit from the try ends in closeConnection and removal of
 * t from the server's thread list.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using httpserv.Utils;
using httpserv.Services;
using httpserv.Responses;

namespace httpserv
{
    /// <summary>
    /// Worker pour chaque requete
    /// </summary>
    class HttpServerWorker
    {
        // Maximum receive timeout, in milliseconds
        static int RECEIVE_TIMEOUT = 5000;
        /// <summary>
        /// Static counter shared by all workers; each worker copies its current value into threadId
        /// when constructed, so the first worker gets 0.
        /// </summary>
        static int threadNb = 0;
        HttpServer ServerInstance;
        TcpClient cltSocket;
        NetworkStream strmClient;
        public Thread t;
        Timer tim;
        int threadId = threadNb++;

        public HttpServerWorker(HttpServer parent, TcpClient cltSocket)
        {
            this.cltSocket = cltSocket;
            this.ServerInstance = parent;
        }
        /// <summary>
        /// Activity flag shared between the worker thread, which sets it on every byte, and the
        /// timer callback, which reads and clears it.
        /// </summary>
        private class PendingTimeOut
        {
            public Boolean reportedAsActive;
            public Thread t;
            public PendingTimeOut(Thread t)
            {
                this.t = t;
                reportedAsActive = false;
            }
            public void ReportAsActive()
            {
                this.reportedAsActive = true;
            }
        }
        /// <summary>
        /// Watchdog, fired every RECEIVE_TIMEOUT. If no byte arrived since the last tick, it aborts
        /// the worker thread and closes the socket.
        /// </summary>
        public void TimerTimeOut(object o)
        {
            PendingTimeOut pto = (PendingTimeOut)o;
            if (!pto.reportedAsActive)
            {
                // Aborting raises ThreadAbortException inside the worker thread, which then goes
                // through the catch and finally blocks of run.
                pto.t.Abort();
                if (cltSocket!=null)
                {
                    closeConnection();
                    ServerInstance.WriteToEventLog(-1, "Connection closed (TIMEOUT)");
                }
            }
            else
            {
                // Bytes arrived since the last tick: the next tick checks again.
                pto.reportedAsActive = false;
                return;
            }
        }

        public void run() {
            ServerInstance.WriteToEventLog(110, "Processing request (thread #" + threadId + ")");

            // An unauthorized address gets no reply: the socket is closed before the stream is
            // taken and outside the try, so the finally cleanup does not run.
            String cIP = Utils.ClientIP.getClientIP(this.cltSocket);
            if (!ServerInstance.isAuthorizedIp(cIP))
            {
                cltSocket.Close();
                return;
            }

            this.strmClient = this.cltSocket.GetStream();
            HttpRequest hr = null;
            Services.Service resp = null;
            try
            {
                try
                {
                    do
                    {
                        hr = new HttpRequest(ServerInstance, this.cltSocket);
                        hr.threadId = this.threadId;

                        // GET request are terminated by an empty line
                        int endOfStream;

                        // List of line breaks
                        int lb = 0;

                        PendingTimeOut pto = new PendingTimeOut(Thread.CurrentThread);
                        // Fires every 5000 ms while the header is read, so a client that stops
                        // sending is dropped. It is re-armed for each request on a kept-alive
                        // connection.
                        tim = new Timer(TimerTimeOut, pto, RECEIVE_TIMEOUT, RECEIVE_TIMEOUT);

                        // lb counts consecutive bytes of the "\r\n\r\n" terminator: even values
                        // expect '\r', odd values expect '\n', and any other byte resets it to 0.
                        // For "Host: x\r\n\r\n" the last four bytes take lb to 1, 2, 3, 4 and end
                        // the loop.
                        while (lb != 4)
                        {
                            endOfStream = this.strmClient.ReadByte();
                            if (endOfStream == -1)
                                throw new Exception("End of stream reached");

                            pto.ReportAsActive();

                            if (lb % 2 == 0)
                            {
                                // a \r is expected
                                if ((ushort)endOfStream == '\r')
                                    ++lb;
                                else
                                    lb = 0;
                            }
                            else
                            {
                                if ((ushort)endOfStream == '\n')
                                    ++lb;
                                else
                                    lb = 0;
                            }

                            // Every byte, the terminator included, goes into the request buffer
                            // that Process decodes.
                            hr.ms.WriteByte((byte)endOfStream);
                        }

                        // The header is complete, so the timer is stopped before disposal; any
                        // POST body is read later by Process with no watchdog running.
                        tim.Change(-1, -1);
                        tim.Dispose();


                        // Process request
                        try
                        {
                            hr.Process();
                        }
                        catch (Exception e)
                        {
                            // A header that Process rejects gets a 500 reply carrying the
                            // exception text, and break leaves the keep-alive loop so the
                            // connection is closed.
                            ErrorResponse eresp = new ErrorResponse(hr, Response.ResponseType.INTERNAL_SERVER_ERROR);
                            eresp.message = "Error when processing http request header :\r\n" + e.ToString();
                            eresp.Send();
                            break;
                        }

                        // Service for requests
                        resp = Services.Service.getService(hr);

                        resp.Exec();

                        ServerInstance.WriteToEventLog(111, "Request processed");
                        // généralement on quitte tout de suite, sauf si keep-alive.
                    } while (hr.KeepAlive && !resp.response.mustCloseConnection);
                }
                catch (IOException e)
                {
                    // A closed socket or stream ends the connection without logging; any other
                    // exception logs only its message.
                    e.ToString();
                    // socket closed.
                }
                catch (InvalidOperationException e) {
                    // stream closed
                    e.ToString();
                } 
                catch (Exception e)
                {
                    ServerInstance.WriteToEventLog(-1, e.Message);
                }
            }
            catch (ThreadAbortException e)
            {
                e.ToString();
                // The runtime raises ThreadAbortException again after this block, but the finally
                // below still runs.
                lock (ServerInstance.threads) ServerInstance.threads.Remove(t);
            }
            finally
            {
                // The watchdog of a header read that ended early is stopped here.
                if (tim != null) tim.Dispose();
                closeConnection();
                ServerInstance.WriteToEventLog(-1, "Connection closed (CLOSE)");
                lock (ServerInstance.threads) ServerInstance.threads.Remove(t);
            }
        }

        /// <summary>
        /// Called from both the worker thread and the timer callback; the lock and the nulled
        /// fields turn a second call into a no-op. The socket is closed only while the stream is
        /// still open.
        /// </summary>
        void closeConnection()
        {
            lock (this)
            {
                if (this.strmClient != null)
                {
                    this.strmClient.Close();
                    this.strmClient = null;

                    if (this.cltSocket != null)
                    {
                        this.cltSocket.Close();
                        this.cltSocket = null;
                    }
                }
            }
        }
    }
}
