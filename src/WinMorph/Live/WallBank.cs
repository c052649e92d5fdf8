// WinMorph Live – the catalogue of live wallpapers to choose from.
//
// Two kinds:
//   • MOTION DESIGNS   – the pieces built into WinMorph (koi pond,
//                        glass waves, Matrix, …): drawn live.
//   • VIDEOS           – video loops from the internet (Mixkit, free
//                        licence). Each one is downloaded ONCE and then
//                        played on loop from the local file.
//
// Nothing is downloaded until it is asked for; all network errors are caught.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WinMorph.Core;

namespace WinMorph.Live
{
    /// <summary>The catalogue of wallpapers.</summary>
    public static class WallCatalog
    {
        /// <summary>Where the downloaded videos are kept (in WinMorph's own folder).</summary>
        public static string VideoDir
        {
            // Each access creates the folder if needed, so callers can write to the returned path
            // at once.
            get { var d = Path.Combine(Backup.DataDir, "videos"); Directory.CreateDirectory(d); return d; }
        }
        public static string ThumbDir
        {
            get { var d = Path.Combine(Backup.DataDir, "thumbs"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary>
        /// Built-in scenes: Scene equals Id, and no download or thumbnail URLs are set.
        /// </summary>
        static WallItem S(string id, string group, string de, string en, string tagDe, string tagEn,
                          bool interactive = true)
        {
            // interactivity defaults to ON: a picture without mouse reaction
            // must say so explicitly.
            return new WallItem { Id = id, Scene = id, Group = group, NameDe = de, NameEn = en,
                                  TagDe = tagDe, TagEn = tagEn, Interactive = interactive };
        }
        // Mixkit clips come from fixed URL patterns.
        static WallItem M(int id, string group, string de, string en, int mb)
        {
            // Example: M(123, …) gives Id "mixkit-123", video ".../videos/123/123-720.mp4" and
            // thumb ".../videos/123/123-thumb-360-0.jpg". SizeMb only appears in the tag and is
            // not checked against the download.
            return new WallItem
            {
                Id = "mixkit-" + id, Group = group, NameDe = de, NameEn = en, SizeMb = mb,
                TagDe = "Video aus dem Internet · " + mb + " MB",
                TagEn = "Video from the internet · " + mb + " MB",
                VideoUrl = "https://assets.mixkit.co/videos/" + id + "/" + id + "-720.mp4",
                ThumbUrl = "https://assets.mixkit.co/videos/" + id + "/" + id + "-thumb-360-0.jpg",
                Credit = "Mixkit (mixkit.co) – free licence",
            };
        }

        public static readonly string[] Groups = { "calm", "hacker", "abstract" };

        /// <summary>
        /// Ids must be unique: Find returns the first match, so a later duplicate could never be
        /// selected.
        /// </summary>
        public static readonly List<WallItem> All = new List<WallItem>
        {
            // ---- calm: Windows themes + quiet scenes ----
            S("zen-desk",   "calm",    "Koi-Teich",        "Koi pond",       "Koi schwimmen unter den Seerosen",
              "Koi swim beneath the lily pads", interactive: false),
            S("mac-desk",   "calm",    "Glaswellen",       "Glass waves",    "Blaue Glasbahnen ziehen langsam unter dem Morgenhimmel",
              "Blue sheets of glass drift slowly under the morning sky", interactive: false),

            // ---- hacker: matrix + moving data currents ----
            S("hacker-desk","hacker",  "Hacker-Desktop",   "Hacker desktop", "Ruhig, mit Live-Systeminfos · spart Akku",
              "Calm, with live system info · saves battery", interactive: false),
            S("matrix-hud", "hacker",  "Matrix + System-HUD", "Matrix + system HUD",
              "Code-Regen mit Live-Systemmonitor · interaktiv",
              "Code rain with live system monitor · interactive"),
            S("matrix",     "hacker",  "Matrix",            "Matrix",
              "Digitaler Regen · Maus beschleunigt, Klick = Ausbruch",
              "Digital rain · mouse speeds up, click = burst"),
            S("matrix-red", "hacker",  "Matrix Rot",        "Matrix red",
              "Roter Alarm-Code · interaktiv", "Red alert code · interactive"),
            S("matrix-cyan","hacker",  "Matrix Cyan",       "Matrix cyan",
              "Kühler Cyber-Code · interaktiv", "Cool cyber code · interactive"),
            S("terminal-log","hacker", "Terminal-Log",      "Terminal log",
              "Endlose Hacker-Sitzung tippt live", "Endless hacker session typing live"),
            S("radar",      "hacker",  "Radar",            "Radar",
              "Radarschirm · Maus wird verfolgt, Klick = Ziel markieren",
              "Radar scope · tracks the mouse, click = lock target"),
            S("plexus-green","hacker", "Netzwerk Grün",     "Network green",
              "Knoten-Netz · Maus zieht Linien, Klick = Schockwelle",
              "Node network · mouse pulls lines, click = shock wave"),

            // ---- abstract: interactive light worlds ----
            S("starfield",  "abstract","Sternenflug",       "Star flight",
              "Flug durchs All · Maus lenkt, Klick = Warp",
              "Flight through space · mouse steers, click = warp"),
            S("bokeh",      "abstract","Lichter",           "Lights",
              "Weiche Lichter steigen auf · weichen der Maus aus",
              "Soft lights rise · avoid the mouse"),
            S("plexus",     "abstract","Netzwerk",          "Network",
              "Knoten-Netz · Maus zieht Linien", "Node network · mouse pulls lines"),
        };

        /// <summary>Finds one entry by its ID – or null.</summary>
        public static WallItem Find(string id)
        {
            return All.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>Resolves a stored wallpaper spec to its catalogue item, if any.</summary>
        public static WallItem FromSpec(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            var arg = LiveView.Arg(spec);
            // Specs starting with "scene:" are looked up by Id. All others are compared, ignoring
            // case, with the local video path of the video items.
            if (spec.StartsWith("scene:")) return Find(arg);
            // A null LocalVideo becomes empty so the comparison never sees null.
            return All.FirstOrDefault(x => x.IsVideo && string.Equals(
                       x.LocalVideo ?? string.Empty, arg, StringComparison.OrdinalIgnoreCase));
        }

        static WebClient Client()
        {
            // |= adds TLS 1.2 to the process-wide setting without dropping protocols already
            // enabled, and it applies to every later connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "WinMorph/" + Updater.Version;
            return c;
        }

        /// <summary>
        /// Downloads a video if it is not there yet. Returns false on any error
        /// (no network, etc.) – the caller then just tells the user.
        /// </summary>
        public static async Task<bool> EnsureDownloaded(WallItem it, Action<int> progress)
        {
            if (!it.IsVideo) return true;
            if (it.Downloaded) return true;
            // The download goes to a ".part" file and is renamed only when complete, so an
            // interrupted transfer never sits under the final name.
            var tmp = it.LocalVideo + ".part";
            // On any error the partial file is removed (a failing delete is ignored), and false
            // tells the caller to inform the user.
            try
            {
                using (var c = Client())
                {
                    // progress may be null; when given, it gets the 0–100 percentages WebClient
                    // reports.
                    c.DownloadProgressChanged += (s, e) => { if (progress != null) { progress(e.ProgressPercentage); } };
                    await c.DownloadFileTaskAsync(new Uri(it.VideoUrl), tmp);
                }
                // File.Move throws when the target exists, so an old file is removed first.
                if (File.Exists(it.LocalVideo)) File.Delete(it.LocalVideo);
                File.Move(tmp, it.LocalVideo);
                return true;
            }
            catch { try { File.Delete(tmp); } catch { } return false; }
        }

        /// <summary>Loads the preview thumbnail (cached on disk), or null.</summary>
        public static async Task<string> Thumb(WallItem it, bool large = false)
        {
            // Items without a thumbnail URL get no preview.
            if (it.ThumbUrl == null) return null;
            // The large preview asks for the 720-px version (same URL pattern)
            // and keeps its own cache file next to the small thumb.
            string url = large ? it.ThumbUrl.Replace("-thumb-360-", "-thumb-720-") : it.ThumbUrl;
            // Example: the large preview of "mixkit-123" is cached as "mixkit-123-720.jpg", the
            // small one as "mixkit-123.jpg".
            var file = Path.Combine(ThumbDir, it.Id + (large ? "-720" : "") + ".jpg");
            // Files of 1000 bytes or less are treated as not cached and are fetched again.
            if (File.Exists(file) && new FileInfo(file).Length > 1000) return file;
            try
            {
                // This downloads straight to the cache name. A failed transfer is deleted in the
                // catch, and the size check covers any leftovers.
                using (var c = Client()) { await c.DownloadFileTaskAsync(new Uri(url), file); }
                return file;
            }
            catch { try { File.Delete(file); } catch { } return null; }
        }
    }
}
