// Stand-in for the gen204 JSON endpoint that single metrics are posted to: an HTTP server on
// 127.0.0.1 that keeps and logs the JSON body of each POST and answers StatusCode.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Box.GlobalLibrary;

namespace Box.Metrics.Stubs
{
    public class Gen204Endpoint : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public string Url { get; }

        public ConcurrentQueue<string> Bodies { get; } = new ConcurrentQueue<string>();

        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public Gen204Endpoint()
        {
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            this.Url = $"http://127.0.0.1:{port}/index.php?rm=gen204_json_record";
            this.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            this.listener.Start();
            this.listener.BeginGetContext(this.OnRequest, null);
        }

        private void OnRequest(IAsyncResult asyncResult)
        {
            HttpListenerContext context;
            try
            {
                context = this.listener.EndGetContext(asyncResult);
                this.listener.BeginGetContext(this.OnRequest, null);
            }
            catch (Exception)
            {
                // The listener was stopped.
                return;
            }

            using (var reader = new StreamReader(context.Request.InputStream))
            {
                string body = reader.ReadToEnd();
                this.Bodies.Enqueue(body);
                Logging.LogInfo("Gen204 endpoint received: " + body);
            }
            context.Response.StatusCode = (int)this.StatusCode;
            context.Response.Close();
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }
}
