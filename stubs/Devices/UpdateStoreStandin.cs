// Stand-in for the update store: GET {api}/Versions lists the packages in its folder (each {version}.zip)
// with their change logs, GET {api}/{version}/Data serves that package.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Calmezo.Standins
{
    public class UpdateStoreStandin : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public UpdateStoreStandin(int port, string packageDirectory)
        {
            Port = port;
            PackageDirectory = packageDirectory;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public int Port { get; }
        public string PackageDirectory { get; }
        public string Address => $"http://127.0.0.1:{Port}";
        public Action<string> Output { get; set; } = Console.WriteLine;

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                var segments = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                Output($"update store: GET {context.Request.Url.AbsolutePath}");
                byte[] data = null;
                if (segments.LastOrDefault() == "Versions")
                {
                    var packages = Directory.GetFiles(PackageDirectory, "*.zip")
                        .Select(f => new { version = Path.GetFileNameWithoutExtension(f), changelog = $"Version {Path.GetFileNameWithoutExtension(f)}" });
                    data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packages));
                    context.Response.ContentType = "application/json";
                }
                else if (segments.LastOrDefault() == "Data" && segments.Length >= 2)
                {
                    var file = Path.Combine(PackageDirectory, Path.GetFileName(segments[segments.Length - 2]) + ".zip");
                    data = File.Exists(file) ? File.ReadAllBytes(file) : null;
                    context.Response.ContentType = "application/zip";
                }

                context.Response.StatusCode = data == null ? 404 : 200;
                data = data ?? new byte[0];
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }
    }
}
