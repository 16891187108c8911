/*
 * Tests FileCopy's resumable upload and download against an HttpListener on a random local port
 * that serves files from m_dir + "server/". The constructor starts the listener and a background
 * accept loop, and Answer handles each request on a thread-pool thread. Answer reports the size
 * already held for any method other than POST or GET, appends POST bodies, and serves GET from an
 * open "bytes=N-" range, so each test can preload a partial file on either side. Dispose closes
 * the listener, which ends the loop, and then deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using HyperVBackup;
using Xunit;

namespace HVBackup.Tests
{
    /// <summary>
    /// FileCopy's resumable transfers through libcurl, against a small HTTP server of the test's
    /// own: HEAD tells how many bytes it holds, POST appends, GET honours an open range.
    /// </summary>
    public sealed class FileCopyTests : IDisposable
    {
        private readonly string m_dir = Agent.NewDir(Path.GetTempPath());
        private readonly HttpListener m_server = new HttpListener();
        private readonly string m_url;
        /// <summary>
        /// 3145745 bytes, deliberately not a round size; byte i is (i * 131) % 253.
        /// </summary>
        private readonly byte[] m_content = Enumerable.Range(0, 3 * 1024 * 1024 + 17).Select(i => (byte)(i * 131 % 253)).ToArray();

        public FileCopyTests()
        {
            HVBLog.LogInit();
            // Ports are drawn from 20000 to 29999, and the listener is bound only to the loopback
            // address.
            int port = new Random().Next(20000, 30000);
            m_url = "http://127.0.0.1:" + port + "/";
            m_server.Prefixes.Add(m_url);
            m_server.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_server.Close();
            Directory.Delete(m_dir, true);
        }

        private void Serve()
        {
            while (m_server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_server.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, and that exception ends
                    // the loop.
                    return;
                }
                // Answering on the pool leaves the loop free to accept FileCopy's next request.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // The URL path maps directly to a file under server/, so "/disk.vhd" becomes
            // server/disk.vhd.
            string file = m_dir + "server/" + context.Request.Url.AbsolutePath.TrimStart('/');
            long held = File.Exists(file) ? new FileInfo(file).Length : 0;
            if (context.Request.HttpMethod == "POST")
            {
                // Appending means an upload that sends only the missing tail leaves the whole file
                // on the server.
                using (FileStream stored = new FileStream(file, FileMode.Append))
                    context.Request.InputStream.CopyTo(stored);
            }
            else if (context.Request.HttpMethod == "GET")
            {
                string range = context.Request.Headers["Range"];
                // Only the open form "bytes=N-" is understood; "bytes=1000000-" gives from =
                // 1000000.
                long from = range == null ? 0 : long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                // A start at or past the end gives 416 with a text body; for example, from =
                // 3145745 on a 3145745-byte file. No Range gives 200, and any other range gives
                // 206.
                context.Response.StatusCode = from >= held ? 416 : range == null ? 200 : 206;
                if (context.Response.StatusCode == 206)
                    context.Response.Headers["Content-Range"] = "bytes " + from + "-" + (held - 1) + "/" + held;
                byte[] rest = from >= held ? System.Text.Encoding.ASCII.GetBytes("Requested Range Not Satisfiable") : File.ReadAllBytes(file).Skip((int)from).ToArray();
                context.Response.ContentLength64 = rest.Length;
                context.Response.OutputStream.Write(rest, 0, rest.Length);
            }
            else
            {
                // Any other method, such as HEAD, gets only the held length as Content-Length and
                // no body.
                context.Response.ContentLength64 = held;
            }
            context.Response.Close();
        }

        [Fact]
        public void UploadResumesFromTheBytesTheServerHolds()
        {
            Directory.CreateDirectory(m_dir + "server");
            File.WriteAllBytes(m_dir + "disk.vhd", m_content);
            // The server already holds the first 1000000 bytes, so the upload has to send only the
            // rest.
            File.WriteAllBytes(m_dir + "server/disk.vhd", m_content.Take(1000000).ToArray());

            FileCopy copy = new FileCopy();
            Assert.True(copy.UploadFile(m_url + "disk.vhd", m_dir + "disk.vhd", "disk.vhd"));
            Assert.Equal(m_content, File.ReadAllBytes(m_dir + "server/disk.vhd"));
            // The copied size is expected to equal the whole file length, not just the part that
            // was sent.
            Assert.Equal(m_content.Length, copy.GetCopiedSize());
        }

        [Fact]
        public async Task DownloadResumesFromTheBytesAlreadyHere()
        {
            Directory.CreateDirectory(m_dir + "server");
            File.WriteAllBytes(m_dir + "server/disk.vhd", m_content);
            File.WriteAllBytes(m_dir + "disk.vhd", m_content.Take(1000000).ToArray());

            FileCopy copy = new FileCopy();
            Assert.True(copy.DownloadFile(m_url + "disk.vhd", m_dir + "disk.vhd"));
            Assert.Equal(m_content, File.ReadAllBytes(m_dir + "disk.vhd"));
            Assert.Equal(m_content.Length, copy.GetCopiedSize());

            // Resuming a file that is already whole: the server's error page is not appended.
            Assert.True(new FileCopy().DownloadFile(m_url + "disk.vhd", m_dir + "disk.vhd"));
            Assert.Equal(m_content, File.ReadAllBytes(m_dir + "disk.vhd"));

            // A destination that cannot be written fails the download instead of retrying it.
            Task<bool> missing = Task.Run(() => new FileCopy().DownloadFile(m_url + "disk.vhd", m_dir + "missing/disk.vhd"));
            // The 10-second delay catches a download that keeps retrying: if the delay wins,
            // Assert.Same fails.
            Assert.Same(missing, await Task.WhenAny(missing, Task.Delay(10000)));
            Assert.False(await missing);
        }
    }
}
