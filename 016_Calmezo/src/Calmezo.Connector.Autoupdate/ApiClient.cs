/*
 * Builds request URLs for the update store's package API and fetches the list of published
 * packages. Create pairs DefaultPlatformAddress with the fixed API name. GetVersions downloads the
 * Versions JSON array and wraps it in AppPackages. GetAppPackageDataDownloadUrl only composes the
 * URL that UpdatePackageDownloader later fetches.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Threading;
using Calmezo.Connector.Autoupdate.Api.V1.GetVersions;
using Calmezo.Connector.Linq;
using Newtonsoft.Json;

namespace Calmezo.Connector.Autoupdate
{
    public class ApiClient
    {
        public string PlatformAddress { get; set; }
        public string ApiName { get; set; }

        /// <summary>
        /// The update store's address: the app setting UpdateStoreAddress, else the production store.
        /// </summary>
        public static string DefaultPlatformAddress { get; set; } =
            System.Configuration.ConfigurationManager.AppSettings["UpdateStoreAddress"] ?? "https://store.example/";

        /// <summary>
        /// DefaultPlatformAddress is read on each call, so assigning it changes the address of
        /// clients created afterwards but not of existing ones.
        /// </summary>
        public static ApiClient Create()
        {
            return new ApiClient
            {
                PlatformAddress = DefaultPlatformAddress,
                ApiName = "Package/Connector"
            };
        }

        public AppPackages GetVersions(CancellationToken cancelToken)
        {
            var url = GetApiUrl("Versions");

            using (var webClient = new WebClient())
            {
                cancelToken.Register(webClient.CancelAsync);
                // BypassCache makes each poll reach the server rather than reuse a cached copy of
                // an earlier feed.
                webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                var json = webClient.DownloadString(url);

                var serializer = JsonSerializer.Create();
                using (var stringReader = new StringReader(json))
                using (var jsonReader = new JsonTextReader(stringReader))
                {
                    // The body must be a JSON array of packages, and that array becomes Packages
                    // as deserialized.
                    var packages = serializer.Deserialize<AppPackage[]>(jsonReader);
                    return new AppPackages {Packages = packages};
                }
            }
        }

        public string GetAppPackageDataDownloadUrl(string version)
        {
            return GetApiUrl(version, "Data");
        }

        private string GetApiUrl(params string[] path)
        {
            // Trailing slashes are trimmed so a single slash joins the address and ApiName. For
            // example, PlatformAddress "root/" with path ("1.2.3", "Data") gives
            // "root/Package/Connector/1.2.3/Data".
            var url = PlatformAddress.TrimEnd('/') + '/' + ApiName;
            if (path.NonEmpty())
            {
                var appPath = string.Join("/", path);
                url = url + '/' + appPath;
            }

            return url;
        }
    }
}
