/*
 * Downloads a JSON version manifest and returns update details only when its latest_version is
 * newer than the version built into the code. Any network, status, parse or type error gives null,
 * as does an up-to-date version.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace MosaicCensorSystem.Services
{
    public static class UpdateChecker
    {
        /// <summary>
        /// The environment variable is read on every access and overrides the default address when
        /// it is set.
        /// </summary>
        private static string VersionUrl => Environment.GetEnvironmentVariable("IXLAVIO_UPDATE_URL") ?? "https://updates.example/raw/version.json";

        public struct UpdateInfo
        {
            public string Version;
            public string Url;
            public string ChangelogKo;
            public string ChangelogEn;
        }

        public static async Task<UpdateInfo?> CheckAsync()
        {
            try
            {
                using var http = new HttpClient();
                // A new client is made and disposed for each check, and an 8-second timeout ends
                // in the catch block, returning null.
                http.Timeout = TimeSpan.FromSeconds(8);
                http.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaVio-UpdateChecker/2.0");
                var response = await http.GetAsync(VersionUrl);
                if (!response.IsSuccessStatusCode) return null;

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // GetString throws if the property is present but not a string, and the outer
                // catch turns that into null.
                string latest = root.TryGetProperty("latest_version", out var vElem) ? vElem.GetString() : null;
                string url = root.TryGetProperty("download_url", out var uElem) ? uElem.GetString() : null;
                string ko = root.TryGetProperty("changelog_ko", out var kElem) ? kElem.GetString() : null;
                string en = root.TryGetProperty("changelog_en", out var eElem) ? eElem.GetString() : null;

                if (string.IsNullOrEmpty(latest)) return null;

                // The local version is fixed here, so the check compares against this value and
                // not the assembly version.
                string local = "5.6.0";
                if (IsNewer(latest, local))
                {
                    return new UpdateInfo
                    {
                        Version = latest,
                        Url = url ?? "",
                        ChangelogKo = ko ?? "",
                        ChangelogEn = en ?? ""
                    };
                }
                return null;
            }
            catch { return null; }
        }

        private static bool IsNewer(string remote, string local)
        {
            // When both parse as versions, components are compared numerically, so 5.10.0 is newer
            // than 5.6.0. Otherwise ordinal string order decides; for example, v5.7 counts as
            // newer because v sorts after 5.
            if (Version.TryParse(remote, out var r) && Version.TryParse(local, out var l)) return r > l;
            return string.Compare(remote, local, StringComparison.Ordinal) > 0;
        }
    }
}
