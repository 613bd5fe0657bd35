/*
 * Runs a background thread that answers each request from the Files dictionary by path. It records
 * the path in Requests and calls OnRequest before replying, which lets tests block or cancel in
 * the middle of a download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace LinnenbachLauncher.Tests
{
    // A local update server on the address of the tests' App.config; it serves Files and notes each request.
    public sealed class TestServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public Action<string> OnRequest = _ => { };
        private readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            listener.Prefixes.Add("http://127.0.0.1:8391/");
            listener.Start();
            // A background thread doesn't keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch { return; }
                // The leading slash is dropped, so "/files/Daten/a.dat" becomes
                // "files/Daten/a.dat".
                string path = c.Request.Url.AbsolutePath.Substring(1);
                lock (Requests) Requests.Add(path);
                OnRequest(path);
                byte[] data;
                try
                {
                    if (Files.TryGetValue(path, out data)) c.Response.OutputStream.Write(data, 0, data.Length);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
                catch (IOException) { } // the client gave up
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
