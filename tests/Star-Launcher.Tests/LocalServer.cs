/*
 * Serves canned bytes over loopback HTTP for tests. The constructor starts an HttpListener and a
 * background thread. The thread takes one request at a time, looks up its path without the leading
 * slash in a shared dictionary, and answers 200 with the stored bytes or 404 with an empty body.
 * Add may run while the thread serves, since both sides lock the dictionary. The loop ends when
 * GetContext fails, as it does once Dispose stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace StarLauncher.Tests
{
    /// <summary>An HTTP server on 127.0.0.1:48213 (the address in the tests' App.config) that answers fixed paths with fixed bodies.</summary>
    internal sealed class LocalServer : IDisposable
    {
        public const string Address = "http://127.0.0.1:48213/";
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys carry no leading slash and compare ordinally, so case matters, e.g.
        /// "star-launcher/feed.json".
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly Thread _thread;

        public LocalServer()
        {
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // A background thread cannot keep the test process alive while it blocks in
            // GetContext.
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Replacing a body takes effect on the next request, so a test can swap a feed while the
        /// server runs.
        /// </summary>
        public void Add(string path, byte[] body) { lock (_files) _files[path] = body; }

        public void Add(string path, string body) { Add(path, System.Text.Encoding.UTF8.GetBytes(body)); }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                byte[] body;
                lock (_files) _files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out body);
                // An unknown path gets a 404 with a zero-length body rather than an exception.
                context.Response.StatusCode = body == null ? 404 : 200;
                body = body ?? new byte[0];
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
