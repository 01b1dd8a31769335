/*
 * Integration tests for the embedded HTTP server. Most tests build a real HttpServer through
 * Start, which attaches a log collector and an IP approval delegate before starting it and waits
 * until its port accepts connections. The test then talks to it over raw sockets with the Net
 * helpers, checks status lines, headers, the collected log and the server's own state, and stops
 * it in a finally block. One test uses the session and user stores without a running server.
 * Another registers UploadService as a plug-in through res/config.xml and posts multipart bodies
 * to it. Files under res/ that a test rewrites are restored before the test ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using httpserv;
using httpserv.Responses;
using httpserv.Services;
using httpserv.Utils;
using Util;
using Xunit;

namespace MobileConnect.Tests
{
    /// <summary>A plug-in service, as res/config.xml can name one: stores a multipart upload.</summary>
    public class UploadService : Service
    {
        /// <summary>
        /// Target folder for stored uploads; the plug-in test sets it before posting, and Exec
        /// reads it on each request.
        /// </summary>
        public static string Folder;

        /// <summary>
        /// Parses the multipart body straight from the request's network stream into Folder, then
        /// answers with a temporary redirect to /done if ReadMultipartBody returned true, or with
        /// 404 if it returned false.
        /// </summary>
        public override bool Exec()
        {
            var form = new MultipartFormData(Request, Folder);
            bool ok = form.ReadMultipartBody(Request.ContentType, Request.ContentLength, Request.networkStream);
            var reply = new ErrorResponse(Request, ok ? Response.ResponseType.MOVED_TEMPORARILY : Response.ResponseType.NOT_FOUND);
            // newLocation is set on either outcome; the tests only look at it on the success path.
            reply.newLocation = "/done";
            return sendResponse(reply);
        }
    }

    public class WebServerTests
    {
        /// <summary>
        /// Folder the server serves files from; tests drop temporary files here and delete them in
        /// finally blocks.
        /// </summary>
        public static readonly string Public = AppPath.getAppPath() + "/res/public/";
        /// <summary>
        /// Filled through logChanged; every write and every read in the tests happens under a lock
        /// on the list itself.
        /// </summary>
        readonly List<string> log = new List<string>();

        /// <summary>An HttpServer as MainWindow.enable makes it: log and IP approval handlers, then Start.</summary>
        HttpServer Start(HttpServer.dlgIpAuth approve)
        {
            var server = new HttpServer();
            server.logChanged += s => { lock (log) log.Add(s); };
            // The approval delegate is attached before Start, so the first connection is already
            // checked against it.
            server.IpAuth += approve;
            server.Start();
            // Blocks until the port accepts connections, so the first request cannot arrive before
            // the server is listening.
            Net.WaitForPort("127.0.0.1", server.Port);
            return server;
        }

        static string Status(string response)
        {
            // Everything before the first CR, which is the status line, for example "HTTP/1.1 200
            // OK".
            return response.Split('\r')[0];
        }

        [Fact]
        public void ServesFilesAndLogsUsersIn()
        {
            var server = Start(ip => true);
            try
            {
                // 8081 is the port that WindowTests probes as well.
                Assert.Equal(8081, server.Port);
                string home = Net.Get(server.Port, "/");
                Assert.Equal("HTTP/1.1 200 OK", Status(home));
                Assert.Contains(File.ReadAllText(Public + "default.html"), home);
                Assert.Contains("name=\"pwd\"", Net.Get(server.Port, "/authent?returnurl=/style.css"));

                // A mixed-case user name is accepted and admin's password starts out empty; a
                // successful login answers 301 to returnurl.
                string login = Net.Post(server.Port, "/authent?returnurl=/style.css", "user=Admin&pwd=");
                Assert.Equal("HTTP/1.1 301 MOVED PERMANENTLY", Status(login));
                Assert.Contains("\r\nLocation: /style.css\r\n", login);
                // The session id is 32 lowercase hex digits taken from the cookie; the next line
                // checks that it is bound to the loopback client.
                string sid = Regex.Match(login, "Set-Cookie: SID=([0-9a-f]{32}); path=/").Groups[1].Value;
                Assert.NotNull(server.sessions.getSessionFromSID(sid, "127.0.0.1"));
                // Logging in by GET with the password hash and no returnurl redirects to the root.
                Assert.Contains("\r\nLocation: /\r\n", Net.Get(server.Port, "/authent?user=admin&hash=" + User.getHash("")));

                Assert.Equal("HTTP/1.1 403 FORBIDDEN", Status(Net.Post(server.Port, "/authent", "user=admin&pwd=wrong")));
                // Log entries are tab-separated: status, method, path, an empty field, then the
                // client address.
                lock (log) Assert.Contains("200\tGET\t/\t\t127.0.0.1", log);

                // A returnurl that points at another host, whether absolute or protocol-relative,
                // is replaced by the root.
                Assert.Contains("\r\nLocation: /\r\n", Net.Post(server.Port, "/authent?returnurl=http://other.example/", "user=admin&pwd="));
                Assert.Contains("\r\nLocation: /\r\n", Net.Post(server.Port, "/authent?returnurl=//other.example/", "user=admin&pwd="));
                // A raw request with a charset parameter in Content-Type is still parsed as a
                // form; Content-Length 15 is the exact length of "user=admin&pwd=" (10 + 5).
                Assert.Contains("\r\nLocation: /\r\n", Net.Http(server.Port, "POST /authent HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded; charset=UTF-8\r\nContent-Length: 15\r\n\r\nuser=admin&pwd="));
                Assert.Contains(Languages.getText("premiumexperiencehelp"), Net.Post(server.Port, "/authent", "help=1"));
                // Include files expand their placeholders into language texts; loadContentStatic
                // takes the name without its .inc extension.
                File.WriteAllText(Public + "two.inc", "<%=USERNAME%>, <%=PASSWORD%>");
                try { Assert.Equal("User name, Password", HtmlPage.loadContentStatic("two")); }
                finally { File.Delete(Public + "two.inc"); }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AnswersCachingErrorsAndDeployFiles()
        {
            var server = Start(ip => true);
            File.WriteAllBytes(Public + "tool.reversed", new byte[] { 0x00, 0x0F, 0xF0 });
            try
            {
                string css = Net.Get(server.Port, "/style.css");
                // The Last-Modified value is sent back unchanged, which must give 304; the next
                // line sends an older date and must get 200.
                string modified = Regex.Match(css, "Last-Modified: (.*)\r\n").Groups[1].Value;
                Assert.Equal("HTTP/1.1 304 NOT MODIFIED", Status(Net.Get(server.Port, "/style.css", "If-Modified-Since: " + modified + "\r\n")));
                Assert.Equal("HTTP/1.1 200 OK", Status(Net.Get(server.Port, "/style.css", "If-Modified-Since: Sat, 01 Jan 2000 00:00:00 GMT\r\n")));
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // th-TH uses a non-Gregorian calendar by default, so a format that followed the
                // thread culture would print a different year; TimeStamp.Get must ignore the
                // culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
                try { Assert.Equal("Tue, 05 Mar 2024 14:03:09 GMT", TimeStamp.Get(new DateTime(2024, 3, 5, 14, 3, 9))); }
                finally { Thread.CurrentThread.CurrentCulture = culture; }
                // A repeated query key, a cookie value that contains '=' and a duplicate cookie
                // name must not break request parsing.
                Assert.Equal("HTTP/1.1 200 OK", Status(Net.Get(server.Port, "/style.css?v=1&v=2", "Cookie: t=a==; t=b\r\n")));

                Assert.Equal("HTTP/1.1 404 NOT FOUND", Status(Net.Get(server.Port, "/missing.html")));
                // A path that climbs out of the public folder gets the same 404 as a missing file,
                // and so does a directory.
                Assert.Equal("HTTP/1.1 404 NOT FOUND", Status(Net.Get(server.Port, "/../config.xml")));
                Assert.Equal("HTTP/1.1 404 NOT FOUND", Status(Net.Get(server.Port, "/img")));
                // An unsupported method gets 500, with the method named in the body.
                string error = Net.Http(server.Port, "PUT / HTTP/1.1\r\n\r\n");
                Assert.Equal("HTTP/1.1 500 INTERNAL SERVER ERROR", Status(error));
                Assert.Contains("Unexpected HTTP method : PUT", error);

                // The body for a .exe.deploy request is produced from tool.reversed, which holds 3
                // bytes, and it must end with exactly the bytes shown; a .dll.deploy with no
                // source file gets 404.
                string deploy = Net.Get(server.Port, "/tool.exe.deploy");
                Assert.Contains("Content-Length: 3\r\n", deploy);
                Assert.EndsWith("\u00FF\u00F0\u000F", deploy);
                Assert.Equal("HTTP/1.1 404 NOT FOUND", Status(Net.Get(server.Port, "/tool.dll.deploy")));
            }
            finally
            {
                File.Delete(Public + "tool.reversed");
                server.Stop();
            }
        }
        [Fact]
        public void KeepAliveServesSeveralRequestsOnOneConnection()
        {
            var server = Start(ip => true);
            try
            {
                // Two pipelined requests on one connection must get two 200 replies; the next line
                // repeats this with the header in lowercase.
                string two = Net.Http(server.Port, "GET /style.css HTTP/1.1\r\nConnection: Keep-Alive\r\n\r\nGET /style2.css HTTP/1.1\r\n\r\n");
                Assert.Equal(2, Regex.Matches(two, "HTTP/1.1 200 OK").Count);
                Assert.Equal(2, Regex.Matches(Net.Http(server.Port, "GET /style.css HTTP/1.1\r\nConnection: keep-alive\r\n\r\nGET /style2.css HTTP/1.1\r\n\r\n"), "HTTP/1.1 200 OK").Count);

                // A client that stops sending within the header is dropped once a tick passes without a byte.
                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", server.Port))
                {
                    // The receive timeout keeps the test from hanging; Read returning 0 means the
                    // server closed the connection.
                    client.ReceiveTimeout = 20000;
                    client.GetStream().WriteByte((byte)'G');
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ClientsNeedApprovalOnce()
        {
            var asked = new List<string>();
            bool answer = false;
            // Records each address the server asks about and returns whatever answer currently
            // holds.
            var server = Start(ip => { asked.Add(ip); return answer; });
            try
            {
                // Any approval request made before the test's own requests is waited for, up to 5
                // s, and then discarded, so that only the requests below are counted.
                SpinWait.SpinUntil(() => asked.Count > 0, 5000);
                asked.Clear();
                // A refused client gets no reply at all, not even a status line.
                Assert.Equal("", Net.Get(server.Port, "/"));
                answer = true;
                Assert.Equal("HTTP/1.1 200 OK", Status(Net.Get(server.Port, "/")));
                answer = false;
                // After one approval the address is remembered: answer is false again, yet the
                // request succeeds, and only two questions were asked (the refusal and the
                // approval).
                Assert.Equal("HTTP/1.1 200 OK", Status(Net.Get(server.Port, "/")));
                Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, asked);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SessionsAreBoundToTheClientAndExpire()
        {
            // Only the session store is used here; the server is never started.
            var sessions = new HttpServer().sessions;
            Assert.Null(sessions.login("admin", "wrong", "10.0.0.2"));
            Assert.Null(sessions.login("nobody", "", "10.0.0.2"));
            Session session = sessions.login("ADMIN", "", "10.0.0.2");
            Assert.True(session.user.IsAdmin);
            Assert.Same(session, sessions.getSessionFromSID(session.sid, "10.0.0.2"));
            // A valid session id presented from another client address finds no session.
            Assert.Null(sessions.getSessionFromSID(session.sid, "10.0.0.3"));

            Session hashed = sessions.loginHash("admin", User.getHash(""), "10.0.0.2");
            // Each login creates a new session id, even for the same user and address.
            Assert.NotEqual(session.sid, hashed.sid);
            Assert.Null(sessions.loginHash("admin", User.getHash("x"), "10.0.0.2"));

            // The inactivity limit lies between 9 and 11 minutes; the last lines show that a
            // session, once expired, is not revived by touching its timestamp.
            session.dtLastActivity = DateTime.Now.AddMinutes(-9);
            Assert.Same(session, sessions.getSessionFromSID(session.sid, "10.0.0.2"));
            session.dtLastActivity = DateTime.Now.AddMinutes(-11);
            Assert.Null(sessions.getSessionFromSID(session.sid, "10.0.0.2"));
            session.dtLastActivity = DateTime.Now;
            Assert.Null(sessions.getSessionFromSID(session.sid, "10.0.0.2"));

            string users = AppPath.getAppPath() + "/res/users.xml";
            string original = File.ReadAllText(users);
            // Gives admin two named authorizations, so the check below proves that a fresh
            // HttpServer reads them from users.xml.
            File.WriteAllText(users, original.Replace("<authorizations isAdmin=\"true\" />", "<authorizations isAdmin=\"true\"><authorization name=\"a\" /><authorization name=\"b\" /></authorizations>"));
            try { Assert.True(new HttpServer().users.getUserByName("admin").hasAuthorization("b")); }
            finally { File.WriteAllText(users, original); }
        }

        [Fact]
        public void PluginServicesAnswerUnderTheirAliasAndStoreUploads()
        {
            string config = AppPath.getAppPath() + "/res/config.xml";
            string original = File.ReadAllText(config);
            HttpServer server;
            // Adds a service with alias "upload" whose dll is this test assembly, so the server
            // loads UploadService as a plug-in.
            File.WriteAllText(config, original.Replace("</config>", "  <service alias=\"upload\" dll=\"" + typeof(UploadService).Assembly.Location + "\"/>\n</config>"));
            // config.xml is restored as soon as Start returns; the test relies on the plug-in
            // being registered by then.
            try { server = Start(ip => true); }
            finally { File.WriteAllText(config, original); }
            // A fresh temp folder per run, so leftover files from earlier runs cannot affect the
            // file count.
            UploadService.Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                Assert.True(server.slServices.ContainsKey("upload"));
                string body = "--XyZ\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nhello\r\n"
                    + "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"a b.txt\"\r\nContent-Type: text/plain\r\n\r\nline 1\r\nline 2\r\n"
                    + "--XyZ--\r\n";
                // Content-Length uses the character count, which equals the byte count here
                // because the body is plain ASCII.
                string answer = Net.Http(server.Port, "POST /upload/ HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=XyZ\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                Assert.Contains("\r\nLocation: /done\r\n", answer);
                // The stored file excludes the CRLF before the next boundary and keeps the space
                // in its name; the note field produces no file.
                Assert.Equal("line 1\r\nline 2", File.ReadAllText(Path.Combine(UploadService.Folder, "a b.txt")));
                Assert.Single(Directory.GetFiles(UploadService.Folder));
                // A plain file request still succeeds after the plug-in has handled an upload.
                Assert.Equal("HTTP/1.1 200 OK", Status(Net.Get(server.Port, "/style.css")));

                // Covers an unquoted filename and an epilogue after the closing boundary; the
                // check below expects three files in total.
                body = "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=c.txt\r\n\r\nc\r\n"
                    + "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"d.txt\"\r\n\r\nd\r\n"
                    + "--XyZ--\r\nepilogue\r\n";
                Assert.Contains("\r\nLocation: /done\r\n", Net.Http(server.Port, "POST /upload/ HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=XyZ\r\nContent-Length: " + body.Length + "\r\n\r\n" + body));
                Assert.Equal(new[] { "a b.txt", "c.txt", "d.txt" }, Directory.GetFiles(UploadService.Folder).Select(Path.GetFileName).OrderBy(n => n));

                // A body that ends inside a boundary ends the request instead of keeping its worker busy.
                body = "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"e.txt\"\r\n\r\ne\r\n--Xy";
                Net.Http(server.Port, "POST /upload/ HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=XyZ\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                // An empty worker list shows that the truncated upload ended its worker; the list
                // is read under its own lock.
                Assert.True(SpinWait.SpinUntil(() => { lock (server.threads) return server.threads.Count == 0; }, 5000));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
