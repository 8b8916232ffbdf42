// Shared by the HTTP stand-ins: an HttpListener on 127.0.0.1 answering each request with what Answer returns.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Calmezo.Standins
{
    public abstract class HttpStandin : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        protected HttpStandin(int port, string path = "/")
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}{path}");
        }

        public int Port { get; }
        public Action<string> Output { get; set; } = Console.WriteLine;

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        /// <summary>The status, content type and content answering one request.</summary>
        protected abstract Tuple<int, string, byte[]> Answer(HttpListenerRequest request, string body);

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                var answer = Answer(context.Request, new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.StatusCode = answer.Item1;
                context.Response.ContentType = answer.Item2;
                context.Response.ContentLength64 = answer.Item3.Length;
                context.Response.OutputStream.Write(answer.Item3, 0, answer.Item3.Length);
                context.Response.Close();
            }
        }
    }
}
