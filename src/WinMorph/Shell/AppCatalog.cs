/*
 * Builds the shell's list of installed apps and the user's pinned apps, and loads a cached account
 * picture. LoadAsync walks the shell's Apps folder on a background STA thread through late-bound
 * COM calls, then filters and sorts the entries. It publishes them to Apps on the UI dispatcher
 * and raises Loaded before it prefetches icons. Pins are stored as PinKey strings in a registry
 * multi-string, and Pinned resolves each key against the defaults and Apps. That result stays
 * cached until the app count changes or PinsChanged marks it dirty. Defaults seed the pins from
 * File Explorer, the user's taskbar shortcuts, or the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WinMorph.Core;

namespace WinMorph.Shell {
    /// <summary>
    /// Loads the current user's account picture from image files listed in the registry. It caches
    /// one result per requested size, including a null result when nothing is found or loading
    /// throws.
    /// </summary>
    internal static class AccountPicture {

        /// <summary>
        /// Keyed by requested pixel size; null values are stored too, so a failed lookup is not
        /// retried for that size.
        /// </summary>
        private static readonly Dictionary<int, ImageSource> cache = new Dictionary<int, ImageSource>();

        public static ImageSource Get(int size) {
            if (cache.TryGetValue(size, out var hit)) return hit;
            ImageSource img = null;
            try {
                var sid = WindowsIdentity.GetCurrent().User?.Value;
                // The per-user registry key ends with the current user's SID string.
                var key = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\" + sid;
                // Collects the image files recorded under the key for the listed sizes, in
                // ascending order, keeping only values that name an existing file.
                var paths = new[] { 32, 40, 48, 64, 96, 192, 208, 240, 424, 448, 1080 }
                    .Select(n => (n, Reg.Get(key, "Image" + n) as string))
                    .Where(x => x.Item2 != null && System.IO.File.Exists(x.Item2))
                    .ToList();
                // Picks the smallest listed size at or above the request, else the largest one
                // found; e.g. a request of 50 takes the 64 entry if present, while 2000 takes the
                // largest existing file. With no entries, both lookups yield default tuples whose
                // path is null.
                var file = paths.FirstOrDefault(x => x.n >= size).Item2 ?? paths.LastOrDefault().Item2;
                if (file == null) {
                    // Falls back to the common user-picture folder, using the 48 image for
                    // requests up to 48 and the 192 image otherwise.
                    var legacy = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"Microsoft\User Account Pictures", size <= 48 ? "user-48.png" : "user-192.png");
                    if (System.IO.File.Exists(legacy)) file = legacy;
                }
                if (file != null) {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads the whole file during EndInit so the file is not held open, and
                    // Freeze lets the bitmap be used from other threads.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(file);
                    // Decode width never drops below 64, so a request of 32 still decodes at 64
                    // pixels wide.
                    bi.DecodePixelWidth = Math.Max(size, 64);
                    bi.EndInit();
                    bi.Freeze();
                    img = bi;
                }
            } catch { }
            // Any exception leaves img null; the assignment stores and returns the value either
            // way.
            return cache[size] = img;
        }

        /// <summary>
        /// Maps the EditionID prefix to a label: Core gives Home Premium, Enterprise stays
        /// Enterprise, Education gives Ultimate, and any other or missing value gives Professional.
        /// </summary>
        public static string SevenEdition {
            get {
                var id = Reg.Get(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") as string ?? "";
                if (id.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) return "Home Premium";
                if (id.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)) return "Enterprise";
                if (id.StartsWith("Education", StringComparison.OrdinalIgnoreCase)) return "Ultimate";
                return "Professional";
            }
        }
    }

    /// <summary>
    /// One launchable app. ParsingPath is the Apps-folder parsing name, ExePath an executable used
    /// for icons and window matching, and Launch an optional command that takes precedence when
    /// starting.
    /// </summary>
    public sealed class AppEntry {
        public string Name;
        public string ParsingPath;
        public string ExePath;
        public string Launch;
        private ImageSource icon;
        private bool loaded;

        /// <summary>
        /// Resolves the icon only on first read, trying the shell item for the parsing path and
        /// then the executable's file icon. The loaded flag stops repeat lookups even when both
        /// give null, after which FallbackIcon is returned.
        /// </summary>
        public ImageSource Icon {
            get {
                if (!loaded) {
                    loaded = true;
                    if (ParsingPath != null) icon = W32.ShellItemIcon("shell:AppsFolder\\" + ParsingPath, 64);
                    if (icon == null && ExePath != null && System.IO.File.Exists(ExePath)) icon = W32.FileIcon(ExePath, large: true);
                }
                return icon ?? FallbackIcon;
            }
        }
        public ImageSource FallbackIcon;
        /// <summary>
        /// Forces the lazy icon load; the loader thread calls this after the list has been
        /// published.
        /// </summary>
        public void Prefetch() { var _ = Icon; }
        /// <summary>
        /// Identity used for pinning: Apps-folder entries are keyed "app:" plus the parsing path,
        /// others "exe:" plus Launch or, failing that, ExePath.
        /// </summary>
        public string PinKey => ParsingPath != null ? "app:" + ParsingPath : "exe:" + (Launch ?? ExePath);

        /// <summary>
        /// True when any of the entry's paths names the given executable, as its whole file name or
        /// a trailing backslash segment; explorer.exe also matches the built-in Explorer
        /// Apps-folder entry.
        /// </summary>
        public bool Is(string exe) {
            bool Same(string p) => p != null && (System.IO.Path.GetFileName(p).Equals(exe, StringComparison.OrdinalIgnoreCase)
                || p.EndsWith("\\" + exe, StringComparison.OrdinalIgnoreCase));
            return Same(ExePath) || Same(Launch) || Same(ParsingPath)
                || (exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ParsingPath, "Microsoft.Windows.Explorer", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>returns true when the entry was handled in-process and should not be launched</summary>
        public static Func<AppEntry, bool> OwnApp;
        /// <summary>
        /// Gives the OwnApp hook first refusal, then starts Launch through the shell or opens the
        /// Apps-folder item via explorer.exe; start failures are swallowed.
        /// </summary>
        public void Start() {
            if (OwnApp?.Invoke(this) == true) return;
            try {
                if (Launch != null) Process.Start(new ProcessStartInfo(Launch) { UseShellExecute = true });
                else Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + ParsingPath) { UseShellExecute = true });
            } catch { }
        }
        /// <summary>
        /// Matches a window by app ID against the parsing path, otherwise by comparing bare
        /// executable file names without case.
        /// </summary>
        public bool Matches(WinInfo w) {
            if (ParsingPath != null && w.AppId != null && string.Equals(ParsingPath, w.AppId, StringComparison.OrdinalIgnoreCase)) return true;
            return ExePath != null && w.ExePath != null
                && string.Equals(System.IO.Path.GetFileName(ExePath), System.IO.Path.GetFileName(w.ExePath), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class AppCatalog {
        /// <summary>
        /// Any entry whose lowercased name contains one of these substrings is skipped while
        /// loading.
        /// </summary>
        static readonly string[] junk = { "uninstall", "deinstall", "readme", "liesmich", "website", "help", "hilfe", "documentation", "release notes" };
        public static List<AppEntry> Apps { get; private set; } = new List<AppEntry>();
        public static event Action Loaded;

        /// <summary>
        /// The COM walk runs off the UI thread, and Apps is replaced only through the dispatcher,
        /// so UI code sees either the old list or the complete new one.
        /// </summary>
        public static void LoadAsync(Dispatcher ui) {
            var t = new Thread(() => {
                var list = new List<AppEntry>();
                try {
                    // Late-bound calls on Shell.Application enumerate shell:AppsFolder item by
                    // item; an exception ends the loop but keeps the entries already added.
                    var shellType = Type.GetTypeFromProgID("Shell.Application");
                    var shell = Activator.CreateInstance(shellType);
                    var folder = shellType.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { "shell:AppsFolder" });
                    var items = folder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.InvokeMethod, null, folder, null);
                    int n = (int)items.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, items, null);
                    for (int i = 0; i < n; i++) {
                        var it = items.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { i });
                        string name = (string)it.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, it, null);
                        string path = (string)it.GetType().InvokeMember("Path", System.Reflection.BindingFlags.GetProperty, null, it, null);
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        if (junk.Any(j => name.ToLowerInvariant().Contains(j))) continue;
                        var e = new AppEntry { Name = name, ParsingPath = path };
                        // Exe-style parsing paths may begin with a known-folder GUID, which is
                        // expanded so the file can be found later for icons and matching.
                        if (path != null && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) e.ExePath = ResolveKnownFolder(path);
                        list.Add(e);
                    }
                } catch { }
                // For duplicate names only the first entry is kept, then the list is sorted by
                // name with the current culture, ignoring case.
                list = list.GroupBy(a => a.Name).Select(g => g.First()).OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                // demo mode: WINMORPH_DEMO_APPS = a ';'-separated whitelist of app names
                var demo = Environment.GetEnvironmentVariable("WINMORPH_DEMO_APPS");
                if (!string.IsNullOrEmpty(demo)) {
                    // A name must equal a whitelist item apart from case.
                    var keep = new HashSet<string>(demo.Split(';'), StringComparer.OrdinalIgnoreCase);
                    list = list.Where(a => keep.Contains(a.Name)).ToList();
                    // show the whitelisted entries under their German names
                    if (Loc.De) {
                        var rename = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                            ["File Explorer"] = "Datei-Explorer", ["Calculator"] = "Rechner", ["Command Prompt"] = "Eingabeaufforderung",
                            ["Notepad"] = "Editor", ["Task Manager"] = "Task-Manager", ["Control Panel"] = "Systemsteuerung",
                            ["Snipping Tool"] = "Ausschneiden und skizzieren", ["Settings"] = "Einstellungen", ["Character Map"] = "Zeichentabelle",
                            ["Remote Desktop Connection"] = "Remotedesktopverbindung", ["Photos"] = "Fotos", ["Camera"] = "Kamera",
                            ["Clock"] = "Uhr", ["Weather"] = "Wetter", ["Mail"] = "E-Mail", ["Calendar"] = "Kalender", ["Maps"] = "Karten"
                        };
                        // Renaming runs after filtering, so the whitelist uses the names as
                        // enumerated.
                        foreach (var a in list) if (rename.TryGetValue(a.Name, out var de)) a.Name = de;
                    }
                }
                // Publishing is queued before prefetching, so the list appears without waiting for
                // icons; the prefetch then fills the same entry objects the UI already holds.
                ui.BeginInvoke(new Action(() => { Apps = list; Loaded?.Invoke(); }));
                foreach (var a in list) { try { a.Prefetch(); } catch { } }
            });
            // Shell COM objects need a single-threaded apartment, and a background thread does not
            // keep the process alive.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Swaps a leading braced GUID for its special-folder path, e.g. the ProgramFiles GUID
        /// followed by \App\app.exe becomes the Program Files path plus \App\app.exe. Unknown or
        /// unbraced prefixes are returned unchanged.
        /// </summary>
        static string ResolveKnownFolder(string p) {
            int end = p.IndexOf('}');
            if (p.StartsWith("{") && end > 0 && known.TryGetValue(p.Substring(0, end + 1), out var folder))
                return Environment.GetFolderPath(folder) + p.Substring(end + 1);
            return p;
        }

        /// <summary>
        /// Known-folder GUIDs that ResolveKnownFolder can expand, compared without case.
        /// </summary>
        static readonly Dictionary<string, Environment.SpecialFolder> known = new Dictionary<string, Environment.SpecialFolder>(StringComparer.OrdinalIgnoreCase) {
            ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = Environment.SpecialFolder.ProgramFiles,
            ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = Environment.SpecialFolder.ProgramFilesX86,
            ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = Environment.SpecialFolder.System,
            ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = Environment.SpecialFolder.Windows,
        };

        const string PinsKey = @"HKCU\Software\WinMorph";
        /// <summary>
        /// Pinned caches its result here and records Apps.Count when it builds it, so a reload with
        /// a different count forces a rebuild.
        /// </summary>
        static List<AppEntry> pinCache;
        static int pinCacheCount = -1;
        /// <summary>
        /// Set by the static constructor's handler whenever PinsChanged is raised, and cleared when
        /// Pinned rebuilds.
        /// </summary>
        static bool dirty;

        static AppCatalog() { PinsChanged += () => dirty = true; }

        /// <summary>
        /// Returns the stored pin keys, or null if none were ever saved, which callers treat as
        /// "use defaults". On the first read without the PinsV4 marker, keys containing a fixed
        /// host substring are removed and written back, and the marker is set so this runs once.
        /// </summary>
        static List<string> PinKeys() {
            var a = Reg.Get(PinsKey, "Pins") as string[];
            var l = a?.ToList();
            if (l != null && Reg.Get(PinsKey, "PinsV4") == null) {
                // one-time migration: drop any ChatGPT pin
                l.RemoveAll(k => k.IndexOf("chatgpt.com", StringComparison.OrdinalIgnoreCase) >= 0);
                SavePins(l);
                using (var k = Reg.Create(PinsKey)) k.SetValue("PinsV4", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            return l;
        }

        static void SavePins(List<string> keys) {
            using (var k = Reg.Create(PinsKey)) k.SetValue("Pins", keys.ToArray(), Microsoft.Win32.RegistryValueKind.MultiString);
        }

        /// <summary>
        /// Compares PinKey strings against the resolved list, so an entry counts as pinned only if
        /// its key resolves in Pinned.
        /// </summary>
        public static bool IsPinned(AppEntry a) => Pinned().Any(p => p.PinKey == a.PinKey);

        /// <summary>
        /// With no stored list yet, the default pins are saved along with the new one, so pinning
        /// keeps the defaults; a key already present is not added twice.
        /// </summary>
        public static void Pin(AppEntry a) {
            var keys = PinKeys() ?? Defaults().Select(p => p.PinKey).ToList();
            if (!keys.Contains(a.PinKey)) keys.Add(a.PinKey);
            SavePins(keys);
            PinsChanged?.Invoke();
        }

        public static void Unpin(AppEntry a) {
            // As in Pin, a missing stored list is first filled with the defaults, so unpinning one
            // default keeps the rest.
            var keys = PinKeys() ?? Defaults().Select(p => p.PinKey).ToList();
            keys.Remove(a.PinKey);
            SavePins(keys);
            PinsChanged?.Invoke();
        }

        public static event Action PinsChanged;

        /// <summary>
        /// Rebuilds on first call, after a pin change, or when the app count differs. Each stored
        /// key is looked up in the defaults, then in Apps; an unresolved exe: key becomes a
        /// synthetic entry launching that path, and other unresolved keys are skipped but stay in
        /// storage.
        /// </summary>
        public static List<AppEntry> Pinned() {
            if (pinCache != null && pinCacheCount == Apps.Count && !dirty) return pinCache;
            dirty = false;
            var keys = PinKeys();
            List<AppEntry> pinned;
            if (keys == null) pinned = Defaults();
            else {
                var all = Defaults();
                pinned = new List<AppEntry>();
                foreach (var k in keys) {
                    var p = all.FirstOrDefault(d => d.PinKey == k) ?? Apps.FirstOrDefault(a => a.PinKey == k);
                    if (p == null && k.StartsWith("exe:")) {
                        var exe = k.Substring(4);
                        // The display name is the file's version description, or its bare file
                        // name when that is blank or unreadable.
                        p = new AppEntry { Name = WinInfoName(exe), ExePath = exe, Launch = exe };
                    }
                    if (p != null) pinned.Add(p);
                }
            }
            pinCacheCount = Apps.Count;
            return pinCache = pinned;
        }

        /// <summary>
        /// Prefers an installed app with this exact name, ignoring case; otherwise returns a new
        /// entry that opens a fixed URL and uses the generated icon as fallback.
        /// </summary>
        public static AppEntry ChatGpt() {
            var hit = Apps.FirstOrDefault(a => a.Name.Equals("ChatGPT", StringComparison.OrdinalIgnoreCase));
            return hit ?? new AppEntry { Name = "ChatGPT", Launch = "https://chatgpt.com/", FallbackIcon = AiIcon() };
        }

        static ImageSource aiIcon;
        /// <summary>
        /// Draws a 64-pixel rounded tile with a glyph once, then reuses the frozen bitmap.
        /// </summary>
        public static ImageSource AiIcon() {
            if (aiIcon != null) return aiIcon;
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen()) {
                dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(16, 163, 127), Color.FromRgb(11, 110, 88), 90), null, new Rect(0, 0, 64, 64), 16, 16);
                var ft = new FormattedText("✦", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI Symbol"), 38, Brushes.White, 1.0);
                // Centers the glyph using its measured width and height.
                dc.DrawText(ft, new Point((64 - ft.Width) / 2, (64 - ft.Height) / 2));
            }
            var rtb = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v); rtb.Freeze();
            return aiIcon = rtb;
        }

        /// <summary>
        /// Cached against Apps.Count in the same way as the pin cache.
        /// </summary>
        static List<AppEntry> taskbarPins;
        static int taskbarPinsFor = -1;

        /// <summary>
        /// File Explorer always comes first, then taskbar pins in creation order, skipping any
        /// whose name or executable file name repeats an entry already listed. If none were added,
        /// the default browser is appended when one resolves.
        /// </summary>
        static List<AppEntry> Defaults() {
            var ex = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var fileExplorer = new AppEntry {
                Name = Loc.De ? "Explorer" : "File Explorer",
                ExePath = System.IO.Path.Combine(ex, "explorer.exe"),
                Launch = System.IO.Path.Combine(ex, "explorer.exe")
            };
            var list = new List<AppEntry> { fileExplorer };
            // take over the user's taskbar pins
            foreach (var p in TaskbarPins()) {
                if (!list.Any(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase)
                    || (x.ExePath != null && p.ExePath != null && string.Equals(System.IO.Path.GetFileName(x.ExePath),
                        System.IO.Path.GetFileName(p.ExePath), StringComparison.OrdinalIgnoreCase))))
                    list.Add(p);
            }
            // no taskbar pins to take over: pin the user's default browser instead
            if (list.Count == 1) {
                var browser = DefaultBrowser();
                if (browser != null) list.Add(new AppEntry { Name = WinInfoName(browser), ExePath = browser, Launch = browser });
            }
            return list;
        }

        /// <summary>the user's taskbar pins, oldest first</summary>
        static List<AppEntry> TaskbarPins() {
            if (taskbarPins != null && taskbarPinsFor == Apps.Count) return taskbarPins;
            var result = new List<AppEntry>();
            try {
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
                if (System.IO.Directory.Exists(dir)) foreach (var lnk in System.IO.Directory.GetFiles(dir, "*.lnk")
                    .OrderBy(System.IO.File.GetCreationTimeUtc)) {
                    // Shortcuts named for File Explorer are skipped because Defaults adds it
                    // itself. A shortcut named like an indexed app reuses that entry; otherwise
                    // the entry launches the .lnk and uses its target only as ExePath.
                    var name = System.IO.Path.GetFileNameWithoutExtension(lnk);
                    if (name.Equals("File Explorer", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Explorer", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Datei-Explorer", StringComparison.OrdinalIgnoreCase)) continue;
                    // match the indexed app first
                    var known = Apps.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (known != null) { result.Add(known); continue; }
                    var target = LinkTarget(lnk);
                    result.Add(new AppEntry {
                        Name = name,
                        ExePath = target != null && System.IO.File.Exists(target) ? target : null,
                        Launch = lnk
                    });
                }
            } catch { }
            // The count is recorded even after a failure, so an empty result stays cached until
            // Apps changes size.
            taskbarPinsFor = Apps.Count;
            return taskbarPins = result;
        }

        /// <summary>
        /// Reads a shortcut's target path through the late-bound WScript.Shell object; any failure
        /// gives null.
        /// </summary>
        static string LinkTarget(string lnk) {
            try {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                var shell = Activator.CreateInstance(t);
                var sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
            } catch { return null; }
        }

        /// <summary>
        /// Returns the Apps entry with this parsing path, filling a missing ExePath on that shared
        /// entry with the fallback; otherwise builds an entry that launches the fallback
        /// executable.
        /// </summary>
        static AppEntry FindOr(string aumid, string name, string fallbackExe) {
            var hit = Apps.FirstOrDefault(a => string.Equals(a.ParsingPath, aumid, StringComparison.OrdinalIgnoreCase));
            if (hit != null) { if (hit.ExePath == null) hit.ExePath = fallbackExe; return hit; }
            return new AppEntry { Name = name, ExePath = fallbackExe, Launch = fallbackExe };
        }

        internal static string WinInfoName(string exe) {
            try {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                if (!string.IsNullOrWhiteSpace(fvi.FileDescription)) return fvi.FileDescription;
            } catch { }
            return System.IO.Path.GetFileNameWithoutExtension(exe);
        }

        /// <summary>
        /// Follows the https UserChoice ProgId to its open command and takes the executable: the
        /// quoted text when the command starts with a quote, else the text before the first space.
        /// A command of a quoted path followed by arguments yields just that path. Returns null
        /// unless the file exists.
        /// </summary>
        static string DefaultBrowser() {
            try {
                var progId = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice", "ProgId", null) as string;
                if (progId == null) return null;
                var cmd = Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\" + progId + @"\shell\open\command", "", null) as string;
                if (cmd == null) return null;
                cmd = cmd.Trim();
                string exe = cmd.StartsWith("\"") ? cmd.Substring(1, cmd.IndexOf('"', 1) - 1) : cmd.Split(' ')[0];
                return System.IO.File.Exists(exe) ? exe : null;
            } catch { return null; }
        }
    }
}
