using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace FendeTor.Tests
{
    /// <summary>
    /// Stand-in for the payload server (a CDN) that InstallerDownloader fetches from. Listens on
    /// 127.0.0.1 at the port the test gives and serves one file: /file/NAME honours a
    /// "bytes=N-" Range with 206, /norange/NAME ignores the Range and sends the whole file,
    /// /slow/NAME sends it in small delayed chunks, and anything else is 404. Every answer carries
    /// the CDN headers the download telemetry reads.
    /// </summary>
    internal sealed class DownloadStub : IDisposable
    {
        internal const string Via = "1.1 edge-fra3 (Cdn Cache Server)";
        internal const string XCache = "HIT TCP_HIT";

        private readonly HttpListener listener = new HttpListener();
        private readonly byte[] content;

        internal readonly string Url;
        /// <summary>The Range header of the last request, or null.</summary>
        internal string LastRange;

        internal DownloadStub(int port, byte[] content)
        {
            this.content = content;
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Task.Run(() =>
                {
                    try { Handle(c.Request, c.Response); }
                    catch (Exception) { }
                    finally { try { c.Response.Close(); } catch (Exception) { } }
                });
            }
        }

        private void Handle(HttpListenerRequest q, HttpListenerResponse a)
        {
            string path = q.Url.AbsolutePath;
            LastRange = q.Headers["Range"];
            a.Headers["Via"] = Via;
            a.Headers["X-Cache"] = XCache;
            a.Headers["EagleId"] = "7b2e1f";
            a.Headers["Cache-Status"] = "edge; hit";
            a.Headers["X-Request-Id"] = "req-1";
            a.Headers["X-Akamai-Request-ID"] = "ak-1";
            if (!path.StartsWith("/file/") && !path.StartsWith("/norange/") && !path.StartsWith("/slow/"))
            {
                a.StatusCode = 404;
                return;
            }
            long from = 0;
            if (!path.StartsWith("/norange/") && LastRange != null && LastRange.StartsWith("bytes=") && LastRange.EndsWith("-"))
                from = long.Parse(LastRange.Substring(6, LastRange.Length - 7));
            if (from >= content.Length && from > 0)
            {
                a.StatusCode = 416;
                return;
            }
            if (from > 0)
            {
                a.StatusCode = 206;
                a.Headers["Content-Range"] = "bytes " + from + "-" + (content.Length - 1) + "/" + content.Length;
            }
            a.ContentLength64 = content.Length - from;
            Stream output = a.OutputStream;
            int chunk = path.StartsWith("/slow/") ? 1024 : content.Length;
            for (long at = from; at < content.Length; at += chunk)
            {
                output.Write(content, (int)at, (int)Math.Min(chunk, content.Length - at));
                output.Flush();
                if (path.StartsWith("/slow/")) Thread.Sleep(50);
            }
        }
    }
}
