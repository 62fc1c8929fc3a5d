/*
 * Talks to the Gallery over HTTP. It fetches the wallpaper manifest, downloads single pictures
 * into the current folder and reads the file that announces new releases. One HttpClient with a
 * two-minute timeout serves every request. The last manifest and its Last-Modified time are kept
 * so that later fetches can be conditional.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace CyteTec.WallChanger
{
    sealed class Gallery
    {
        /// <summary>The Gallery's address; CYTETEC_GALLERY points it elsewhere.</summary>
        public static readonly Uri Site;
        public static readonly Version AppVersion;

        private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(2) };

        static Gallery()
        {
            var configured = Environment.GetEnvironmentVariable("CYTETEC_GALLERY");
            // Trailing slashes are trimmed and exactly one is added back, so relative paths
            // resolve beneath the address instead of replacing its last segment.
            Site = new Uri((string.IsNullOrEmpty(configured) ? "https://cytetec.wtf" : configured).TrimEnd('/') + "/");
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        }

        public Gallery()
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TheWallChanger/" + AppVersion.ToString(3));
        }

        /// <summary>
        /// The leading slash is dropped for the same reason, since a rooted path would resolve from
        /// the host's root.
        /// </summary>
        public static Uri Absolute(string url) => new(Site, url.TrimStart('/'));

        /// <summary>The latest manifest, or the one held if this one has not changed.</summary>
        public async Task<Manifest> FetchManifest()
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Absolute("/assets/manifest.json"));
            // Sends If-Modified-Since only when a manifest is held to fall back on, because a 304
            // without one fails at EnsureSuccessStatusCode.
            if (Last is not null && lastModified is { } since)
            {
                req.Headers.IfModifiedSince = since;
            }
            using var resp = await http.SendAsync(req);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotModified && Last is not null) return Last;
            resp.EnsureSuccessStatusCode();

            var manifest = Manifest.Parse(await resp.Content.ReadAsStringAsync());
            Last = manifest;
            lastModified = resp.Content.Headers.LastModified;
            return manifest;
        }

        private DateTimeOffset? lastModified;
        public Manifest? Last { get; private set; }

        /// <summary>Saves the file to current/ and returns where it is.</summary>
        public async Task<string> Download(Wallpaper w)
        {
            Directory.CreateDirectory(Store.CurrentDir);
            // The key becomes the file name, with characters Windows forbids in file names
            // replaced by underscores, and it is always saved as .png.
            var name = new string(w.Key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".png";
            var path = Path.Combine(Store.CurrentDir, name);

            // A size of 0 in the manifest means any existing file is taken as complete.
            if (File.Exists(path) && (w.Size == 0 || new FileInfo(path).Length == w.Size))
            {
                return path;
            }

            // Written to a .part file and renamed, so Windows never reads half a file.
            var part = path + ".part";
            using (var resp = await http.GetAsync(Absolute(w.File), HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                using (var file = File.Create(part))
                {
                    await resp.Content.CopyToAsync(file);
                }
            }
            File.Move(part, path, overwrite: true);
            return path;
        }

        /// <summary>The newer Wall Changer the Gallery offers, if there is one.</summary>
        public async Task<(Version Version, Uri Url)?> FetchUpdate()
        {
            using var doc = JsonDocument.Parse(await http.GetStringAsync(Absolute("/wallchanger/wallchanger.json")));
            var version = Normalise(Version.Parse(doc.RootElement.GetProperty("version").GetString()!));
            var url = new Uri(Site, doc.RootElement.GetProperty("url").GetString()!);
            // Compares with the build number filled in and the revision ignored. For example, 1.2
            // and 1.2.0 both become 1.2.0 and count as equal, while 1.3 is newer.
            return version > Normalise(AppVersion) ? (version, url) : null;
        }

        /// <summary>Gives every version a build number, so ones written without it compare alike.</summary>
        private static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
    }
}
