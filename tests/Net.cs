/*
 * Provides raw TCP helpers for the server tests: HTTP requests to loopback, waiting for a
 * listening port, and finding the USB link address. FtpClient holds one control connection and
 * reads each reply through to its final line. Transfers open a PASV data connection first and then
 * send the command, so the server finds the channel already connected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Util;

namespace MobileConnect.Tests
{
    /// <summary>Raw HTTP and FTP clients, so the tests see exactly what the servers send.</summary>
    static class Net
    {
        /// <summary>Sends a raw request; the answer's bytes come back one char each.</summary>
        public static string Http(int port, string request, string from = null)
        {
            // Binding a source address with port 0 lets a test appear to come from that address on
            // any free port.
            using (var client = from == null ? new TcpClient() : new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                client.Connect("127.0.0.1", port);
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // Code page 28591 is ISO-8859-1, which maps each byte to exactly one char; reading
                // runs until the server closes, and an IOException such as a timeout gives an
                // empty string.
                try { return new StreamReader(stream, Encoding.GetEncoding(28591)).ReadToEnd(); }
                catch (IOException) { return ""; }
            }
        }

        public static string Get(int port, string path, string headers = "")
        {
            // Each extra header must end with CRLF; the final CRLF ends the request head.
            return Http(port, "GET " + path + " HTTP/1.1\r\nHost: localhost\r\n" + headers + "\r\n");
        }

        public static string Post(int port, string path, string body)
        {
            // Content-Length counts chars, which matches the UTF-8 byte count only for ASCII
            // bodies.
            return Http(port, "POST " + path + " HTTP/1.1\r\nHost: localhost\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
        }

        /// <summary>Waits until a server that was just started accepts connections.</summary>
        public static void WaitForPort(string host, int port)
        {
            // Tries 100 times, 50 ms apart, which is about five seconds in all.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient(host, port).Close(); return; }
                catch (SocketException) { System.Threading.Thread.Sleep(50); }
            }
        }

        /// <summary>The 169.254 address of the USB link (test.sh puts one in the tests' network namespace).</summary>
        public static string UsbAddress()
        {
            // A null USB_IP after this call means no 169.254 address was found.
            IpUtils.getIPInfo();
            if (IpUtils.USB_IP == null)
                throw new InvalidOperationException("No 169.254 address: run the tests through test.sh");
            return IpUtils.USB_IP;
        }
    }

    class FtpClient : IDisposable
    {
        readonly TcpClient control;
        readonly StreamReader reader;
        readonly string host;
        public string Greeting;

        public FtpClient(string host, string from = null)
        {
            this.host = host;
            control = from == null ? new TcpClient() : new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
            control.Connect(host, 21);
            // With a ten-second timeout, a stalled server makes reads throw instead of hanging.
            control.ReceiveTimeout = 10000;
            reader = new StreamReader(control.GetStream(), Encoding.UTF8);
            // The greeting is null when the server closes without sending a line.
            Greeting = Reply();
        }

        /// <summary>The last line of the reply, multi-line replies read through.</summary>
        public string Reply()
        {
            string line = reader.ReadLine();
            // A multi-line reply starts with its code followed by "-", so lines are read until one
            // starts with the code followed by a space, such as "211 END"; end of stream returns
            // null.
            if (line != null && line.Length > 3 && line[3] == '-')
                for (string code = line.Substring(0, 3) + " "; line != null && !line.StartsWith(code); )
                    line = reader.ReadLine();
            return line;
        }

        public string Cmd(string command)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(command + "\r\n");
            control.GetStream().Write(bytes, 0, bytes.Length);
            return Reply();
        }

        public void Login(string user = "admin", string password = "")
        {
            Cmd("USER " + user);
            string reply = Cmd("PASS " + password);
            // Throws with the server's reply unless it starts with 230.
            if (!reply.StartsWith("230")) throw new InvalidOperationException(reply);
        }

        /// <summary>Opens a passive data connection; the command runs with it open.</summary>
        public TcpClient Pasv()
        {
            // The address in the PASV reply is ignored and the constructor's host is used; the
            // port comes from the last two numbers, for example 195,80 gives 50000.
            Match m = Regex.Match(Cmd("PASV"), @"\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
            var data = new TcpClient();
            data.Connect(host, int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value));
            return data;
        }

        /// <summary>Runs a transfer command over PASV, after REST when a restart position is given.</summary>
        public string Retrieve(string command, out string reply, int rest = -1)
        {
            using (var data = Pasv())
            {
                // REST is sent after the data connection opens and before the command, and its
                // reply is not checked.
                if (rest >= 0) Cmd("REST " + rest);
                Assert150(Cmd(command));
                // The data is read until the server closes the channel, and only then is the final
                // reply read from the control connection.
                string text = new StreamReader(data.GetStream(), Encoding.UTF8).ReadToEnd();
                reply = Reply();
                return text;
            }
        }

        public string Store(string command, string content, int rest = -1)
        {
            using (var data = Pasv())
            {
                if (rest >= 0) Cmd("REST " + rest);
                Assert150(Cmd(command));
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                data.GetStream().Write(bytes, 0, bytes.Length);
                // Shutting down the send side marks the end of the upload, so the server can
                // finish and send its final reply.
                data.Client.Shutdown(SocketShutdown.Send);
                return Reply();
            }
        }

        static void Assert150(string reply)
        {
            // Transfer helpers stop here when the server does not open the transfer with 150.
            if (!reply.StartsWith("150")) throw new InvalidOperationException(reply);
        }

        public void Dispose()
        {
            control.Close();
        }
    }
}
