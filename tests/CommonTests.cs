/*
 * Exercises the shared library: the registration number's form and its dependence on the salt, and
 * licence activation against a server that refuses every request. It also covers HTTP checking and
 * posting against a local listener, the logger chain, file and folder hashing, and listing enum
 * values. Tests that touch disk or network use a fresh temporary name or a random port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using SELVEREN.Common.IO;
using SELVEREN.Common.Licensing;
using SELVEREN.Common.Logging;
using SELVEREN.Common.Web;
using Xunit;

namespace MobileConnect.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Minimal concrete License, so the generic provider can be instantiated; it supplies no
        /// XML namespaces.
        /// </summary>
        public class PlainLicense : License
        {
            public override XmlSerializerNamespaces GetXmlNamespaces() { return null; }
        }

        /// <summary>A licence server that refuses every request with the given error code.</summary>
        class RefusingServer : IHttpServer
        {
            readonly int code;
            public RefusingServer(int code) { this.code = code; }
            public bool IsAvailable(Uri serverUri) { return true; }
            public string PostData(Uri postUri, byte[] data, int timeout, string contentType)
            {
                // The reply imitates an error message from the server, wrapping the code so the
                // client can map it to a request status.
                return "<MessageXML><error><errorcode>" + code + "</errorcode></error></MessageXML>";
            }
        }

        [Fact]
        public void RegistrationNumberIsStableAndRefusesMadeUpCodes()
        {
            var provider = new UniqueIdRegistrationProvider("JSMC", "SALTVALUE");
            string reg = provider.GetRegistrationNumber();
            // A four-letter token plus 12 upper-case hex digits, 16 characters in all.
            Assert.Matches("^JSMC[0-9A-F]{12}$", reg);
            Assert.Equal(reg, new UniqueIdRegistrationProvider("JSMC", "SALTVALUE").GetRegistrationNumber());
            Assert.NotEqual(reg, new UniqueIdRegistrationProvider("JSMC", "OTHERSALT").GetRegistrationNumber());
            // The id generator rejects the salt "abc" with ArgumentException, and the test pins
            // that input as invalid.
            Assert.Throws<ArgumentException>(() => new UniqueIdRegistrationProvider("JSMC", "abc").GetRegistrationNumber());
        }

        [Theory]
        [InlineData(1, LicenseCloudRequestStatus.SerialNumberIsBlank, ActivationResult.InvalidSerialNumber)]
        [InlineData(99, LicenseCloudRequestStatus.Error, ActivationResult.Error)]
        public void LicenseServerRefusalFailsActivation(int code, LicenseCloudRequestStatus status, ActivationResult result)
        {
            var server = new LicenseServer(new RefusingServer(code));
            var registration = new UniqueIdRegistrationProvider("JSMC", "SALTVALUE");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");

            // The status comes straight from the refused request, before any licence file is
            // involved.
            Assert.Equal(status, server.GetLicenseInfoFromServer("123456", registration.GetRegistrationNumber()).RequestResult.Status);
            var provider = new LocalLicenseProvider<PlainLicense>(file, server, registration);
            // Activation must translate the refusal: code 1 becomes InvalidSerialNumber, and code
            // 99 falls back to Error.
            Assert.Equal(result, provider.ActivateLicense(new PlainLicense { SerialNumber = "123456" }, new Version(1, 0)));
            // A failed activation must not leave a licence file behind.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void HttpServerChecksAndPostsToALocalListener()
        {
            var listener = new HttpListener();
            // Random.Next(1000) gives 0 to 999, so the port lies between 18000 and 18999, which
            // makes clashes between runs less likely.
            int port = 18000 + new Random().Next(1000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var serve = new Thread(() =>
            {
                // Serves exactly two requests, the availability check and the post, and then the
                // thread ends, which the Join below confirms.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Echoes method, content type and body, so one assertion checks that all three
                    // reached the listener.
                    byte[] answer = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.ContentType + " " + body);
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            serve.Start();
            try
            {
                var http = new HttpServer();
                var uri = new Uri("http://127.0.0.1:" + port + "/check");
                Assert.True(http.IsAvailable(uri));
                Assert.Equal("POST text/plain serial=1", http.PostData(uri, Encoding.UTF8.GetBytes("serial=1"), 5000, "text/plain"));
                Assert.True(serve.Join(5000));
            }
            finally
            {
                listener.Close();
            }
            // Once the listener is closed, the same port must read as unavailable instead of
            // throwing.
            Assert.False(new HttpServer().IsAvailable(new Uri("http://127.0.0.1:" + port + "/")));
        }

        [Fact]
        public void SimpleLoggerThroughErrorLoggerWritesFileAndRaisesEvent()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            var logger = new SimpleLogger(file);
            string raised = null;
            logger.EntryAdded += (s, e) => raised = e.Entry;
            // The logger is attached to ErrorLogger but has no inner logger yet, so info is
            // dropped and reported as disabled.
            ErrorLogger.Logger = logger;

            ErrorLogger.Info("before switch");
            Assert.Empty(logger.Entries);
            Assert.False(ErrorLogger.IsInfoEnabled);

            // Pointing the logger at itself enables its levels; from here each entry reaches the
            // file, the entry list and the event.
            logger.Logger = logger;
            ErrorLogger.Warn("disk low", new IOException("full"));
            Assert.True(ErrorLogger.IsWarnEnabled);
            // Entry shape as asserted: the level in brackets, two spaces, the message, then " --
            // Ex: " and the exception's message.
            Assert.EndsWith("[Warn]  disk low -- Ex: full", raised);
            Assert.Equal(new[] { raised }, File.ReadAllLines(file));
            Assert.Equal(new[] { raised }, logger.Entries);

            ErrorLogger.DebugFormatted("copied {0} of {1}", 3, 4);
            Assert.EndsWith("[Debug]  copied 3 of 4", raised);
            // 200 concurrent entries plus the two already logged make 202 lines in both the list
            // and the file, so no entry may be lost under contention.
            System.Threading.Tasks.Parallel.For(0, 200, i => logger.AddEntry("entry " + i));
            Assert.Equal(202, logger.Entries.Count);
            Assert.Equal(202, File.ReadAllLines(file).Length);
            // Resets the shared static logger so later tests start without it.
            ErrorLogger.Logger = null;
        }

        [Fact]
        public void FileIntegrityHashesFilesAndFolders()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "beta");

            byte[] fileHash = FileIntegrity.GetFileHash(Path.Combine(dir, "a.txt"));
            byte[] tree = FileIntegrity.GetDirectoryHash(dir, true);
            byte[] flat = FileIntegrity.GetDirectoryHash(dir, false);
            // A file hash is 20 bytes.
            Assert.Equal(20, fileHash.Length);
            // The recursive and flat hashes differ because only the recursive one covers
            // sub/b.txt.
            Assert.NotEqual(tree, flat);
            Assert.Equal(tree, FileIntegrity.GetDirectoryHash(dir, true));

            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "gamma");
            Assert.NotEqual(tree, FileIntegrity.GetDirectoryHash(dir, true));
            // Editing a file in the subfolder changes the tree hash, but the hash of the untouched
            // a.txt stays the same.
            Assert.Equal(fileHash, FileIntegrity.GetFileHash(Path.Combine(dir, "a.txt")));
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            // A folder with no files hashes to null, not to an empty array.
            Assert.Null(FileIntegrity.GetDirectoryHash(Path.Combine(dir, "empty"), true));
        }

        [Fact]
        public void EnumExtensionsListValues()
        {
            // Values come back in declaration order.
            Assert.Equal(new[] { LicenseState.NotLicensed, LicenseState.InvalidSerialNumber, LicenseState.Expired, LicenseState.Active },
                EnumExtensions.GetValues<LicenseState>().ToArray());
            // Called on a value, GetValues lists every value of that value's enum type, which here
            // is two.
            Assert.Equal(2, LicenseSource.Development.GetValues().Count());
        }
    }
}
