/*
 * Checks UpdateCheck.NewerVersionAsync against a one-shot local HTTP server whose address goes
 * into IZ_UPDATE_URL. This class does not use Sandbox, so Dispose restores only that variable.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PdfToJpg.Tests
{
    public class UpdateCheckTests : IDisposable
    {
        readonly string old = Environment.GetEnvironmentVariable("IZ_UPDATE_URL");

        public void Dispose() => Environment.SetEnvironmentVariable("IZ_UPDATE_URL", old);

        static int FreePort()
        {
            // Binding port 0 lets the OS pick an unused port, which is released at once so the
            // test's own listener can take it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Serves body once on 127.0.0.1 and returns what NewerVersionAsync made of it.</summary>
        static string Ask(string body)
        {
            // HttpListener prefixes must end in "/", so the folder is the prefix and version.json
            // is appended only for the URL the check requests.
            string url = "http://127.0.0.1:" + FreePort() + "/pdftojpg/";
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", url + "version.json");
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Answers only the first request; the task is never awaited, and leaving the using
                // block stops the listener.
                var serve = server.GetContextAsync().ContinueWith(t =>
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    t.Result.Response.Close();
                });
                return UpdateCheck.NewerVersionAsync().GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void OnlyANewerVersionIsAnnounced()
        {
            Assert.Equal("1.2.0.0", Ask("{\"version\": \"1.2.0.0\"}"));
            Assert.Null(Ask("{\"version\": \"" + AppInfo.Version + "\"}"));
            Assert.Null(Ask("<html>not json</html>"));
            // A fresh port with no listener checks that a failed request gives null instead of an
            // exception.
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "http://127.0.0.1:" + FreePort() + "/version.json");
            Assert.Null(UpdateCheck.NewerVersionAsync().GetAwaiter().GetResult());
        }
    }
}
