/*
 * Tests the auto-update service's HTTP helper against a local echo server, and its file-based
 * helpers: proxy settings, log level, old log cleanup, and update copying with backup.
 * HttpControllerTests starts a fresh HttpListener on a free loopback port for each test, and its
 * replies echo the request, so every assertion sees exactly what HttpController sent.
 * AutoUpdateFilesTests writes real files into the application base directory, where Configuration,
 * LogWriter and Utils read, and removes them afterwards.
 */
using detect_agent_auto_update_service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace detect_agent.Tests
{
    public class HttpControllerTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string prefix;

        /// <summary>Answers "METHOD PATH?QUERY CONTENT-TYPE BODY"; /fail answers it with status 500.</summary>
        public HttpControllerTests()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // that HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Serves one request at a time; when Dispose closes the listener, GetContext ends and
            // so does the loop.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // For a GET the content type and body are empty, so the echo ends in two
                    // spaces, as in "GET /ok?a=1&b=2  ".
                    byte[] reply = Encoding.UTF8.GetBytes($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {context.Request.ContentType} {body}");
                    // Only the path decides the status, so any query after /fail still gets 500.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/fail" ? 500 : 200;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();

        [Fact]
        public void GetAnswersOkWithTheBodyAndAppendsQueryStrings()
        {
            var query = new Dictionary<string, string> { { "a", "1" }, { "b", "2" } };
            // Query pairs are appended in dictionary order and joined with &.
            FQResult result = HttpController.SendGetRequest(prefix + "ok", query);
            Assert.Equal(RESULT_ENUM.RS_OK, result.Result);
            Assert.Equal("GET /ok?a=1&b=2  ", result.Data);

            // When the URL already has a query, the new pairs follow it after &, giving
            // ?x=0&a=1&b=2.
            Assert.Equal("GET /ok?x=0&a=1&b=2  ", HttpController.SendGetRequest(prefix + "ok?x=0", query).Data);
        }

        [Fact]
        public void ProtocolErrorAnswersExceptionWithTheServersBody()
        {
            // A 500 reply surfaces as a ProtocolError, which SendGetRequest reports as
            // RS_EXCEPTION while still returning the server's body as Data.
            FQResult result = HttpController.SendGetRequest(prefix + "fail");
            Assert.Equal(RESULT_ENUM.RS_EXCEPTION, result.Result);
            Assert.Equal(WebExceptionStatus.ProtocolError, result.Status);
            Assert.StartsWith("GET /fail  ", (string)result.Data);
        }

        [Fact]
        public void PostSendsJsonOrFormUrlencodedBody()
        {
            var body = new { a = 1, b = "x" };
            // The object is sent as compact JSON labelled application/json.
            Assert.Equal("POST /post application/json {\"a\":1,\"b\":\"x\"}", HttpController.SendPostRequest(prefix + "post", body).Data);
            // The form variant writes the same properties as name=value pairs joined with &.
            Assert.Equal("POST /post application/x-www-form-urlencoded a=1&b=x",
                HttpController.SendPostRequestWithContentType(prefix + "post", HTTP_CONTENT_TYPE.FORM_URLENCODED, HTTP_CONTENT_ENCODING.UTF8, body).Data);
        }
    }

    public class AutoUpdateFilesTests
    {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void ProxySettingFeedsCreateWebProxy()
        {
            string ini = Path.Combine(BaseDir, "proxy_setting.ini");
            try
            {
                // A one-line file gives an address with no user name or password, so
                // CreateWebProxy falls back to the shared default credentials instance.
                File.WriteAllLines(ini, new[] { "http://proxy.test:3128" });
                Assert.True(Configuration.LoadProxy());
                WebProxy proxy = Configuration.CreateWebProxy();
                Assert.Equal(new Uri("http://proxy.test:3128"), proxy.Address);
                Assert.Same(CredentialCache.DefaultCredentials, proxy.Credentials);

                // Spaces around the user name and password are trimmed when the file is read.
                File.WriteAllLines(ini, new[] { "http://proxy.test:3128", " user ", " secret " });
                Assert.True(Configuration.LoadProxy());
                NetworkCredential credential = (NetworkCredential)Configuration.CreateWebProxy().Credentials;
                Assert.Equal("user", credential.UserName);
                Assert.Equal("secret", credential.Password);

                File.Delete(ini);
                // LoadProxy clears first, so once the file is gone the address is empty and
                // CreateWebProxy returns null.
                Assert.False(Configuration.LoadProxy());
                Assert.Null(Configuration.CreateWebProxy());
            }
            finally
            {
                File.Delete(ini);
                // Configuration's properties are static, so the proxy is cleared here to keep
                // later tests in the process free of it.
                Configuration.ClearProxy();
            }
        }

        [Theory]
        [InlineData("LogType:error", LOG_TYPE_ENUM.ERROR)]
        [InlineData("LogType:verbose", LOG_TYPE_ENUM.DEBUG)]
        public void LogTypeIsReadFromAutoUpdateCfg(string line, LOG_TYPE_ENUM expected)
        {
            string cfg = Path.Combine(BaseDir, "auto_update.cfg");
            // The "# settings" line does not start with the key and leaves LogType alone; only the
            // second line can set it.
            File.WriteAllLines(cfg, new[] { "# settings", line });
            Configuration.Load();
            File.Delete(cfg);
            // For "LogType:verbose", no enum name matches, so the DEBUG that ReadConfig starts
            // from stays.
            Assert.Equal(expected, Configuration.LogType);
        }

        [Fact]
        public void DeleteOldLogFileRemovesOnlyEntriesPastTheLimit()
        {
            string logs = Path.Combine(BaseDir, "Logs");
            // 31 days back is past a 30-day limit while 30 days back is not, so the boundary day
            // is kept.
            string old = DateTime.Now.AddDays(-31).ToString("yyyy_MM_dd");
            string kept = DateTime.Now.AddDays(-30).ToString("yyyy_MM_dd");
            string[] removed = { Path.Combine(logs, old), Path.Combine(logs, "ServiceLog_" + old + ".txt") };
            // A file with another prefix stays even when its date is old, so only day directories
            // and ServiceLog_ files are removed.
            string[] stay = { Path.Combine(logs, kept), Path.Combine(logs, "ServiceLog_" + kept + ".txt"), Path.Combine(logs, "other_" + old + ".txt") };
            Directory.CreateDirectory(removed[0]);
            Directory.CreateDirectory(stay[0]);
            File.WriteAllText(removed[1], "");
            File.WriteAllText(stay[1], "");
            File.WriteAllText(stay[2], "");

            // Deletes the old entries under the Logs folder of the base directory.
            new LogWriter().DeleteOldLogFile(30);

            Assert.All(removed, path => Assert.False(File.Exists(path) || Directory.Exists(path), path));
            Assert.All(stay, path => Assert.True(File.Exists(path) || Directory.Exists(path), path));
        }

        [Fact]
        public void CopyFilesBacksUpEachReplacedFileAndRemoveDirDeletesTheBackup()
        {
            // GUID-named temp directories keep this run's source and backup apart from any others.
            string source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string backup = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Directory.CreateDirectory(Path.Combine(source, "update_dir", "deep"));
            // CopyFiles places source files into the base directory at the same relative paths, so
            // matching folders are made there.
            Directory.CreateDirectory(Path.Combine(BaseDir, "update_dir", "deep"));
            File.WriteAllText(Path.Combine(source, "update_a.txt"), "new a");
            File.WriteAllText(Path.Combine(source, "update_dir", "deep", "b.txt"), "new b");
            File.WriteAllText(Path.Combine(source, "update_dir", "c.txt"), "new c");
            File.WriteAllText(Path.Combine(BaseDir, "update_a.txt"), "old a");
            File.WriteAllText(Path.Combine(BaseDir, "update_dir", "deep", "b.txt"), "old b");
            // c.txt is removed first so that the copy creates it new, with nothing to back up.
            File.Delete(Path.Combine(BaseDir, "update_dir", "c.txt"));
            try
            {
                // Each source file overwrites the base directory copy, and any file it replaces is
                // first saved under the backup directory at the same relative path.
                Utils.CopyFiles(source, backup);

                Assert.Equal("new a", File.ReadAllText(Path.Combine(BaseDir, "update_a.txt")));
                Assert.Equal("new b", File.ReadAllText(Path.Combine(BaseDir, "update_dir", "deep", "b.txt")));
                Assert.Equal("new c", File.ReadAllText(Path.Combine(BaseDir, "update_dir", "c.txt")));
                Assert.Equal("old a", File.ReadAllText(Path.Combine(backup, "update_a.txt")));
                Assert.Equal("old b", File.ReadAllText(Path.Combine(backup, "update_dir", "deep", "b.txt")));
                // A file that did not exist before the copy leaves no backup entry.
                Assert.False(File.Exists(Path.Combine(backup, "update_dir", "c.txt")));

                Utils.RemoveDir(backup);
                // RemoveDir deletes the backup directory together with its nested contents.
                Assert.False(Directory.Exists(backup));
            }
            finally
            {
                // Removes the source tree and the files the copy placed in the base directory, so
                // other tests start without them.
                Directory.Delete(source, true);
                File.Delete(Path.Combine(BaseDir, "update_a.txt"));
                Directory.Delete(Path.Combine(BaseDir, "update_dir"), true);
            }
        }
    }
}
