// Stand-in for the update server, used by the tests: a small HttpListener server on 127.0.0.1 that
// serves a release zip and the feed JSON computed from it (its size, its SHA-256 and a downloadUrl
// pointing back at this server).
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CameraPrompter.Stubs
{
    public sealed class UpdateServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly byte[] archive;
        readonly string feed;

        public UpdateServer(byte[] archive, string version)
        {
            this.archive = archive;
            // A port the system has just handed out is free to listen on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string root = "http://127.0.0.1:" + port + "/";
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(archive)).Replace("-", "").ToLowerInvariant();
            feed = new JavaScriptSerializer().Serialize(new
            {
                version, downloadUrl = root + "release.zip", sha256 = hash, bytes = archive.LongLength
            });
            Feed = root + "feed.json";
            listener.Prefixes.Add(root);
            listener.Start();
            Task.Run(Serve);
        }

        public string Feed { get; }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; } // the listener was closed
                using (var response = context.Response)
                {
                    byte[] body = null;
                    if (context.Request.Url.AbsolutePath == "/feed.json")
                    {
                        response.ContentType = "application/json";
                        body = System.Text.Encoding.UTF8.GetBytes(feed);
                    }
                    else if (context.Request.Url.AbsolutePath == "/release.zip")
                    {
                        response.ContentType = "application/zip";
                        body = archive;
                    }
                    if (body == null)
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    response.ContentLength64 = body.LongLength;
                    await response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
