namespace ftpserv {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Outbound data channel: the server connects to the endpoint the client supplied, either
    /// inline via Open or on a background thread via BeginOpen.
    /// </summary>
    internal class ActiveConnection : IDataConnection, IDisposable {
        private TcpClient _client;
        private bool _connected;
        private Thread _connectThread;
        private IPEndPoint _endpoint;
        private NetworkStream _stream;

        public ActiveConnection(IPEndPoint endpoint) {
            this._endpoint = endpoint;
        }
        #region IDataConnection Members

        public void Dispose() {
            this.Close();
        }
        public void Close() {
            if ((this._client != null) && (this._client.Client != null)) {
                // A connect still pending has nothing to shut down.
                if (this._client.Client.Connected) {
                    this._client.Client.Shutdown(SocketShutdown.Both);
                }
                this._client.Client.Close();
            }
            if (this._stream != null) {
                this._stream.Close();
            }
            // Aborting the connect thread stops a Connect still blocked on an unreachable
            // endpoint; closing the socket first lets the stream and thread teardown follow
            // without a live connection.
            if (this._connectThread != null) {
                this._connectThread.Abort();
            }
        }
        public void BeginOpen() {
            // A failed connect ends the thread quietly; WaitForConnection then answers false.
            this._connectThread = new Thread(() => { try { this.Open(); } catch (Exception) { } });
            this._connectThread.Start();
        }
        /// <summary>
        /// Runs on the connect thread when started through BeginOpen; _connected is set only after
        /// the stream exists, so Read and Write are usable once WaitForConnection sees it.
        /// </summary>
        public void Open() {
            this._client = new TcpClient();
            this._client.Connect(this._endpoint);
            this._stream = this._client.GetStream();
            this._connected = true;
        }
        public int Read(byte[] data) {
            return this.Read(data, 0, data.Length);
        }
        public int Read(byte[] data, int index, int length) {
            return this._stream.Read(data, index, length);
        }
        /// <summary>
        /// Returns true without waiting once connected and the stream is set; returns false at once
        /// if neither Open nor BeginOpen has run. Otherwise it waits for the connect thread and
        /// answers whether it connected.
        /// </summary>
        public bool WaitForConnection(int timeout) {
            if (this._connected) {
                return true;
            }
            if ((this._client != null) && (this._client.Client != null) && this._client.Client.Connected && (this._stream != null)) {
                return true;
            }
            if (this._connectThread == null) {
                return false;
            }
            return this._connectThread.Join(timeout) && this._connected;
        }
        public void Write(byte[] data) {
            this.Write(data, 0, data.Length);
        }
        public void Write(byte[] data, int index, int length) {
            this._stream.Write(data, index, length);
        }

        #endregion
    }
}
