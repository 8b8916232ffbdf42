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
    public class UpdateStoreStandin : HttpStandin
    {
        public UpdateStoreStandin(int port, string packageDirectory) : base(port)
        {
            PackageDirectory = packageDirectory;
        }

        public string PackageDirectory { get; }
        public string Address => $"http://127.0.0.1:{Port}";

        protected override Tuple<int, string, byte[]> Answer(HttpListenerRequest request, string body)
        {
            var segments = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Output($"update store: GET {request.Url.AbsolutePath}");
            if (segments.LastOrDefault() == "Versions")
            {
                // Each package's change log is the fixed text "Version" followed by its version,
                // not the real release notes the store serves.
                var packages = Directory.GetFiles(PackageDirectory, "*.zip")
                    .Select(f => new { version = Path.GetFileNameWithoutExtension(f), changelog = $"Version {Path.GetFileNameWithoutExtension(f)}" });
                return Tuple.Create(200, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packages)));
            }

            var file = segments.LastOrDefault() == "Data" && segments.Length >= 2
                ? Path.Combine(PackageDirectory, Path.GetFileName(segments[segments.Length - 2]) + ".zip")
                : null;
            return File.Exists(file)
                ? Tuple.Create(200, "application/zip", File.ReadAllBytes(file))
                : Tuple.Create(404, "application/zip", new byte[0]);
        }
    }
}
