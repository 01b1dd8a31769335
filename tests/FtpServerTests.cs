/*
 * Runs the FTP server on the USB link address and drives it through the raw FtpClient, checking
 * exact reply lines. xUnit builds a new instance for each test, so every test gets its own server
 * and its own temporary directory, which Dispose deletes. The server is built over an HttpServer
 * that is never started; it supplies the IP check and the login sessions. The tests cover login
 * modes, rejected sources, directory commands, reply codes, PORT address checks, ownership of the
 * passive channel and resumed or aborted transfers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ftpserv;
using httpserv;
using Xunit;

namespace MobileConnect.Tests
{
    public class FtpServerTests : IDisposable
    {
        /// <summary>
        /// Throws when no 169.254 address exists, so the whole class fails outside the prepared
        /// network namespace.
        /// </summary>
        readonly string usb = Net.UsbAddress();
        /// <summary>
        /// Format N gives 32 hex digits with no hyphens.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly HttpServer http = new HttpServer();
        readonly FtpServer ftp;

        /// <summary>The servers as MainWindow.enable makes them; the FTP server alone is started.</summary>
        public FtpServerTests()
        {
            Directory.CreateDirectory(dir);
            // Only loopback and link-local sources pass this handler.
            http.IpAuth += ip => ip == "127.0.0.1" || ip.StartsWith("169.254");
            ftp = new FtpServer(http);
            ftp.Start();
            // Waits until the listener accepts connections so the first test does not race it; it
            // gives up silently after about five seconds.
            Net.WaitForPort(usb, 21);
        }

        public void Dispose()
        {
            ftp.Stop();
            ftp.Dispose();
            Directory.Delete(dir, true);
        }

        FtpClient LoggedIn()
        {
            var client = new FtpClient(usb);
            client.Login();
            // Every test that uses this helper starts inside its own temporary directory.
            Assert.StartsWith("200", client.Cmd("CWD " + dir));
            return client;
        }

        [Fact]
        public void AdminsTransferFilesOverTheUsbLink()
        {
            using (var client = new FtpClient(usb))
            {
                Assert.StartsWith("220 MobileConnect FTP Server", client.Greeting);
                Assert.Equal("331 Password required.", client.Cmd("USER admin"));
                // User admin with an empty password is accepted.
                Assert.Equal("230 User logged in.", client.Cmd("PASS "));
                Assert.Equal("200 CWD command successful.", client.Cmd("CWD " + dir));
                Assert.Equal("257 \"" + dir + "\" is current directory.", client.Cmd("PWD"));
                Assert.Equal("226 Transfer complete", client.Store("STOR a.txt", "hello"));
                Assert.Equal("213 5", client.Cmd("SIZE a.txt"));
                string reply;
                // A LIST line ends with the file size and name; here "hello" gives 5.
                Assert.EndsWith(" 5 a.txt\r\n", client.Retrieve("LIST", out reply));
                Assert.Equal("226 Transfer complete", reply);
                Assert.Equal("hello", client.Retrieve("RETR a.txt", out reply));
                // MKD answers with the full path, joined with a forward slash.
                Assert.Equal("257 \"" + dir + "/sub\" created", client.Cmd("MKD sub"));
                // These renames move a file out to sub and back, with relative and absolute paths
                // each used as both source and target.
                Assert.StartsWith("350", client.Cmd("RNFR a.txt"));
                Assert.StartsWith("250", client.Cmd("RNTO sub/b.txt"));
                Assert.StartsWith("350", client.Cmd("RNFR " + dir + "/sub/b.txt"));
                Assert.StartsWith("250", client.Cmd("RNTO c.txt"));
                Assert.StartsWith("350", client.Cmd("RNFR c.txt"));
                Assert.StartsWith("250", client.Cmd("RNTO " + dir + "/sub/b.txt"));
                Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
                // NLST marks directories with <DIR>.
                Assert.Contains(" <DIR> sub\r\n", client.Retrieve("NLST", out reply));
                Assert.StartsWith("350", client.Cmd("RNFR sub"));
                Assert.StartsWith("250", client.Cmd("RNTO box"));
                Assert.StartsWith("250", client.Cmd("DELE box/b.txt"));
                Assert.StartsWith("250", client.Cmd("RMD box"));
                // The delete and remove steps leave the directory empty again.
                Assert.Empty(Directory.GetFileSystemEntries(dir));
                Assert.Equal("221 Closing connection", client.Cmd("QUIT"));
            }
            using (var client = new FtpClient(usb))
            {
                // PASS before USER fails, and so does a wrong password; after such a failure even
                // NOOP is answered 503.
                Assert.Equal("530 Invalid user name or password.", client.Cmd("PASS wrong"));
                client.Cmd("USER admin");
                Assert.Equal("530 Invalid user name or password.", client.Cmd("PASS wrong"));
                Assert.Equal("503 Bad sequence of commands.", client.Cmd("NOOP"));
            }
        }

        [Fact]
        public void OnlyApprovedCableClientsAreServed()
        {
            using (var client = new FtpClient(usb, "127.0.0.1"))
                Assert.Null(client.Greeting);
            // A multicast delegate returns its last handler's result, so this handler overrides
            // the constructor's one; with authorizedIPs also emptied, the USB-side client is
            // refused too.
            http.IpAuth += ip => false;
            http.authorizedIPs.Clear();
            using (var client = new FtpClient(usb))
                Assert.Null(client.Greeting);
        }

        [Fact]
        public void LoginsBySessionHashAndAnonymous()
        {
            using (var client = new FtpClient(usb))
                Assert.StartsWith("230", client.Cmd("USER anonymous"));
            // A session opened through the HTTP session manager lets its sid serve as the FTP
            // password for user "session"; an unknown sid gets 530.
            Session session = http.sessions.login("admin", "", usb);
            using (var client = new FtpClient(usb))
            {
                client.Cmd("USER session");
                Assert.StartsWith("230", client.Cmd("PASS " + session.sid));
            }
            using (var client = new FtpClient(usb))
            {
                client.Cmd("USER session");
                Assert.StartsWith("530", client.Cmd("PASS 0123"));
            }
            using (var client = new FtpClient(usb))
            {
                client.Cmd("USER admin");
                // The admin password can also be given as its hash.
                Assert.StartsWith("230", client.Cmd("PASS " + User.getHash("")));
            }
            // With anonymous access off, USER anonymous asks for a password and an empty one is
            // refused.
            ftp.AllowAnonymousAccess = false;
            using (var client = new FtpClient(usb))
            {
                Assert.StartsWith("331", client.Cmd("USER anonymous"));
                Assert.StartsWith("530", client.Cmd("PASS "));
            }
        }

        [Fact]
        public void CommandsAnswerTheirCodes()
        {
            File.WriteAllText(Path.Combine(dir, "f.txt"), "x");
            // A fixed UTC time makes the MDTM reply predictable: 2020-05-06 07:08:09 is reported
            // as 20200506070809.
            File.SetLastWriteTimeUtc(Path.Combine(dir, "f.txt"), new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc));
            using (var client = LoggedIn())
            {
                // LIST and STOR fail with 550 when no data connection is open.
                Assert.StartsWith("550", client.Cmd("LIST"));
                Assert.StartsWith("550", client.Cmd("STOR g.txt"));
                // A second PASV makes the server close the first data connection, so Read returns
                // 0 at end of stream; the five-second timeout makes a hang fail the test instead
                // of blocking it.
                using (var unused = client.Pasv())
                {
                    client.Cmd("PASV");
                    unused.ReceiveTimeout = 5000;
                    Assert.Equal(0, unused.GetStream().Read(new byte[1], 0, 1));
                }
                Assert.StartsWith("200", client.Cmd("OPTS UTF8 ON"));
                // An unsupported OPTS or an unknown command gets 202, and RNTO without RNFR gets
                // 503.
                Assert.StartsWith("202", client.Cmd("OPTS MODE Z"));
                Assert.StartsWith("200", client.Cmd("NOOP"));
                Assert.Equal("200 TYPE set to I.", client.Cmd("TYPE I"));
                Assert.Equal("504 Not implemented", client.Cmd("TYPE E"));
                Assert.Equal("215 Windows_NT", client.Cmd("SYST"));
                Assert.Equal("211 END", client.Cmd("FEAT"));
                Assert.Equal("213 20200506070809", client.Cmd("MDTM f.txt"));
                Assert.StartsWith("202", client.Cmd("XYZ"));
                Assert.StartsWith("503", client.Cmd("RNTO g.txt"));
                // RETR of a missing file fails with 550 even when a data connection is open.
                using (client.Pasv())
                    Assert.StartsWith("550", client.Cmd("RETR missing.txt"));
                Assert.StartsWith("550", client.Cmd("SIZE missing.txt"));
                Assert.StartsWith("550", client.Cmd("DELE missing.txt"));
                Assert.StartsWith("550", client.Cmd("RMD missing"));
                Assert.StartsWith("550", client.Cmd("RNFR missing.txt"));
                // Paths going up with ".." are refused, while CDUP still moves one level up and
                // its reply ends with "/".
                Assert.StartsWith("550", client.Cmd("MKD ../escape"));
                Assert.StartsWith("550", client.Cmd("CWD ../.."));
                Assert.StartsWith("550", client.Cmd("CWD missing"));
                string parent = Path.GetDirectoryName(dir);
                Assert.Equal("200 CDUP command successful : " + parent + "/", client.Cmd("CDUP"));
                Assert.Equal("257 \"" + parent + "\" is current directory.", client.Cmd("PWD"));
            }
        }

        [Fact]
        public void PortAcceptsOnlyTheClientsOwnAddress()
        {
            File.WriteAllText(Path.Combine(dir, "f.txt"), "x");
            // Port 0 lets the system pick a free port on the USB address for active-mode
            // transfers.
            var listener = new TcpListener(IPAddress.Parse(usb), 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var client = LoggedIn())
            {
                // Malformed PORT arguments get 501: too few numbers, an octet above 255, or text
                // that is not a number.
                Assert.StartsWith("501", client.Cmd("PORT 1,2,3"));
                Assert.StartsWith("501", client.Cmd("PORT 169,254,2,300,1,1"));
                Assert.StartsWith("501", client.Cmd("PORT a,254,2,1,1,1"));
                // PORT splits the port into high and low bytes, for example 50000 is sent as
                // 195,80; a well-formed PORT to any address other than the client's gets 500.
                Assert.Equal("500 Illegal PORT command.", client.Cmd("PORT 10,1,2,3," + port / 256 + "," + port % 256));
                Assert.Equal("200 Port accepted", client.Cmd("PORT " + usb.Replace('.', ',') + "," + port / 256 + "," + port % 256));
                // The accept is made before LIST, so the server must connect back already when
                // PORT is accepted.
                using (var data = listener.AcceptTcpClient())
                {
                    Assert.StartsWith("150", client.Cmd("LIST"));
                    Assert.EndsWith(" 1 f.txt\r\n", new StreamReader(data.GetStream()).ReadToEnd());
                    Assert.StartsWith("226", client.Reply());
                }

                // A passive channel is the control client's, even when another address connects first.
                Match m = Regex.Match(client.Cmd("PASV"), @",(\d+),(\d+)\)");
                // The port is rebuilt from the last two numbers of the PASV reply, as high times
                // 256 plus low.
                int pasv = int.Parse(m.Groups[1].Value) * 256 + int.Parse(m.Groups[2].Value);
                // A socket bound to loopback connects first, yet the listing goes to the
                // connection from the control client's address and the other one gets end of
                // stream.
                using (var other = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                using (var data = new TcpClient())
                {
                    other.Connect(usb, pasv);
                    data.Connect(usb, pasv);
                    Assert.StartsWith("150", client.Cmd("LIST"));
                    Assert.EndsWith(" 1 f.txt\r\n", new StreamReader(data.GetStream()).ReadToEnd());
                    Assert.Equal(0, other.GetStream().Read(new byte[1], 0, 1));
                }
            }
            listener.Stop();
        }

        [Fact]
        public void RestResumesDownloadsAndUploads()
        {
            File.WriteAllText(Path.Combine(dir, "r.txt"), "0123456789");
            using (var client = LoggedIn())
            {
                string reply;
                // REST applies only to the next transfer: the RETR after it starts at offset 4,
                // and the one after that starts from the beginning again.
                Assert.Equal("350 Restarting at 4", client.Cmd("REST 4"));
                Assert.Equal("456789", client.Retrieve("RETR r.txt", out reply, 4));
                Assert.Equal("0123456789", client.Retrieve("RETR r.txt", out reply));
                // STOR at offset 2 writes "ab" there and cuts the rest, so "0123456789" becomes
                // "01ab".
                Assert.StartsWith("226", client.Store("STOR r.txt", "ab", 2));
                Assert.Equal("01ab", File.ReadAllText(Path.Combine(dir, "r.txt")));

                // A transfer that the client breaks off leaves its file free for the next one.
                File.WriteAllBytes(Path.Combine(dir, "big.bin"), new byte[8 << 20]);
                using (var data = client.Pasv())
                {
                    Assert.StartsWith("150", client.Cmd("RETR big.bin"));
                    data.GetStream().Read(new byte[1], 0, 1);
                    // A zero linger timeout makes the close reset the connection, so the server
                    // ends the transfer with 550 and a new STOR to the same file then succeeds.
                    data.LingerState = new LingerOption(true, 0);
                }
                Assert.StartsWith("550", client.Reply());
                Assert.StartsWith("226", client.Store("STOR big.bin", "new"));
                using (client.Pasv())
                {
                    // With a negative restart position, STOR starts with 150 and then fails with
                    // 550, and the file keeps its earlier content.
                    client.Cmd("REST -1");
                    Assert.StartsWith("150", client.Cmd("STOR big.bin"));
                    Assert.StartsWith("550", client.Reply());
                }
                Assert.Equal("new", client.Retrieve("RETR big.bin", out reply));
            }
        }
    }
}
