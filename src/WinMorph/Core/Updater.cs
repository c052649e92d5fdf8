// WinMorph – updates from the program's site.
//
// The site serves update.json: { "version": "6.1.0", "url": "...", "sha256": "..." }.
// The site's address is a setting: WINMORPH_SITE in the environment, else
// the value "UpdateSite" under HKCU\Software\WinMorph, else winmorph.example.

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WinMorph.Core
{
    public static class Updater
    {
        const string Key = Reg.Cu + @"\Software\WinMorph";
        const string UiMutexName = "WinMorphUi_v1";
        static Mutex uiMutex;
        static string L(string de, string en) => Loc.De ? de : en;

        /// <summary>An update the site offers.</summary>
        public sealed class Release
        {
            public string Version, Url, Sha256;
        }

        /// <summary>This program's version, "major.minor.build".</summary>
        public static string Version
        {
            get { return typeof(Updater).Assembly.GetName().Version.ToString(3); }
        }

        public static string Site
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("WINMORPH_SITE");
                if (string.IsNullOrEmpty(s) && OperatingSystem.IsWindows()) s = Reg.Get(Key, "UpdateSite") as string;
                return (string.IsNullOrEmpty(s) ? "https://winmorph.example" : s).TrimEnd('/');
            }
        }

        /// <summary>An installed copy (with its uninstaller), not a portable one.</summary>
        public static bool Installed
        {
            get { return File.Exists(Path.Combine(AppContext.BaseDirectory, "Uninstall.exe")); }
        }

        /// <summary>"Install updates automatically" (on unless switched off).</summary>
        public static bool Auto
        {
            get { return Reg.GetDword(Key, "AutoUpdate") != 0; }
            set { using (var k = Reg.Create(Key)) k.SetValue("AutoUpdate", value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord); }
        }

        static string Dir
        {
            get { var d = Path.Combine(Backup.DataDir, "updates"); Directory.CreateDirectory(d); return d; }
        }

        static HttpClient Client()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("WinMorph/" + Version);
            return c;
        }

        /// <summary>The newer release the site offers, or null (nothing newer, offline, broken answer).</summary>
        public static Release Check()
        {
            try
            {
                using (var c = Client())
                using (var doc = JsonDocument.Parse(c.GetStringAsync(Site + "/update.json").Result))
                {
                    var root = doc.RootElement;
                    var r = new Release
                    {
                        Version = root.GetProperty("version").GetString(),
                        Url = root.GetProperty("url").GetString(),
                        Sha256 = root.TryGetProperty("sha256", out var h) ? h.GetString() : null,
                    };
                    return Newer(r.Version) && Uri.IsWellFormedUriString(r.Url, UriKind.Absolute) ? r : null;
                }
            }
            catch { return null; }
        }

        static bool Newer(string v)
        {
            return System.Version.TryParse(v, out var nv) && nv > System.Version.Parse(Version);
        }

        /// <summary>Downloads the installer (checked against its SHA-256) and returns its path.</summary>
        public static async Task<string> Download(Release r, Action<int> percent)
        {
            string file = Path.Combine(Dir, "WinMorph-" + r.Version + "-setup.exe");
            if (File.Exists(file)) return file;
            string part = file + ".part";
            using (var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                c.DefaultRequestHeaders.UserAgent.ParseAdd("WinMorph/" + Version);
                using (var resp = await c.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    long total = resp.Content.Headers.ContentLength ?? -1, done = 0;
                    using (var src = await resp.Content.ReadAsStreamAsync())
                    using (var dst = File.Create(part))
                    {
                        var buf = new byte[81920];
                        int n, last = -1;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n);
                            done += n;
                            int pct = total > 0 ? (int)(done * 100 / total) : 0;
                            if (pct != last) { last = pct; percent?.Invoke(pct); }
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(r.Sha256))
            {
                string hash;
                using (var s = File.OpenRead(part)) hash = Convert.ToHexString(SHA256.HashData(s));
                if (!hash.Equals(r.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(part);
                    throw new InvalidDataException(L("Das Update ist beschädigt.", "The update is damaged."));
                }
            }
            File.Move(part, file, true);
            return file;
        }

        /// <summary>Starts the installer: restart = the user asked (the program starts again), else silent on close.</summary>
        public static void Install(string file, bool restart)
        {
            string args = (restart ? "/SILENT" : "/VERYSILENT") + " /SUPPRESSMSGBOXES /NORESTART" + (restart ? " /RESTARTAPPLICATIONS" : "");
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
        }

        /// <summary>The window is open: the shell's quiet update waits until it is closed.</summary>
        public static void MarkUiOpen()
        {
            if (uiMutex == null) uiMutex = new Mutex(true, UiMutexName);
        }

        static bool UiOpen
        {
            get
            {
                if (!Mutex.TryOpenExisting(UiMutexName, out var m)) return false;
                m.Dispose();
                return true;
            }
        }

        /// <summary>Deletes partial downloads and installers that are installed or older than a week.</summary>
        public static void Cleanup()
        {
            foreach (var f in Directory.GetFiles(Dir))
            {
                try
                {
                    string name = Path.GetFileName(f);
                    string v = name.StartsWith("WinMorph-") && name.EndsWith("-setup.exe") ? name.Substring(9, name.Length - 19) : null;
                    if (name.EndsWith(".part") || v == null || !Newer(v) || File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7))
                        File.Delete(f);
                }
                catch { }
            }
        }

        /// <summary>The shell's quiet daily check: installs when Auto is on and no window is open. Returns at once.</summary>
        public static void RunInShell()
        {
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMinutes(3));
                while (true)
                {
                    try
                    {
                        var last = Reg.Get(Key, "UpdateChecked") as string;
                        if (!DateTime.TryParse(last, out var t) || t < DateTime.Now.AddDays(-1))
                        {
                            using (var k = Reg.Create(Key)) k.SetValue("UpdateChecked", DateTime.Now.ToString("o"));
                            if (Auto && Installed && !UiOpen)
                            {
                                var r = Check();
                                if (r != null)
                                {
                                    string file = await Download(r, null);
                                    if (!UiOpen) Install(file, false);
                                }
                            }
                        }
                    }
                    catch { }
                    await Task.Delay(TimeSpan.FromHours(1));
                }
            });
        }
    }
}
