// WinMorph v6 – Putting a look on.
//
// Four passes, in the order the window animates them: "reset" (the previous
// look comes down), "desktop" (picture + live desktop), "lock" (lock screen
// picture, screen saver, last look) and "shell" (the design shell).
// Every setting is offered to the backup before it changes, and only the ones
// Restorer and the Changes page know: WinMorph's own values, the Run key,
// wallpaper style, screen saver, Spotlight, start-up delay, WALL and LOCKIMG.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using Microsoft.Win32;
using WinMorph.Live;
using WinMorph.Shell;

namespace WinMorph.Core
{
    public sealed class Applier
    {
        const string Desktop = @"HKCU\Control Panel\Desktop";
        const string Wallpapers = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers";
        const string Spotlight = @"HKCU\Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings";
        const string Cdm = @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        const string Serialize = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize";
        const string Csp = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP";

        readonly Backup backup;
        readonly bool de;

        /// <summary>What did not work, short and in the user's language.</summary>
        public List<string> Problems { get; } = new List<string>();

        public Applier(Backup backup, bool de)
        {
            this.backup = backup;
            this.de = de;
        }

        string L(string de, string en) => this.de ? de : en;

        // ============================================================ apply

        public void Apply(Preset p, ApplyOptions o, Action<string>? progress)
        {
            progress?.Invoke("reset");
            Snapshot();
            var r = Restorer.Run(backup, false, false, reset: true);
            if (r.Failed > 0) Problems.Add(L("vorheriger Look nicht ganz abgebaut", "previous look not fully removed"));
            backup.Save();

            progress?.Invoke("desktop");
            DesktopPass(p, o);
            backup.Save();

            progress?.Invoke("lock");
            LockPass(p);
            backup.Save();

            progress?.Invoke("shell");
            ShellPass(p);
            backup.Save();
        }

        /// <summary>The step file gets the state before the reset, so undo brings back the
        /// previous look and not the original (main already has these keys: mirror only).
        /// HKLM stays out: the reset runs unelevated and leaves it alone, and undo would
        /// ask for administrator rights for nothing.</summary>
        void Snapshot()
        {
            foreach (var e in backup.Entries.ToList())
            {
                var parts = e.Key.Split('\t');
                if (parts[0] != "REG" && parts[0] != "KEY") continue;   // VAL: WALL / LOCKIMG stay through the reset, older settings are not undone per step
                if (parts[1].StartsWith("HKLM", StringComparison.OrdinalIgnoreCase)) continue;
                if (parts[0] == "REG") backup.Reg(parts[1], parts[2]);
                else backup.Key(parts[1]);
            }
        }

        void DesktopPass(Preset p, ApplyOptions o)
        {
            string poster = "";
            try { poster = WallpaperArt.RenderForScreen(p); }   // renders on its own STA thread
            catch { }
            if (!File.Exists(poster)) Problems.Add(L("Hintergrundbild", "wallpaper"));
            LiveWall.Apply(backup, o.LiveSpec, poster, true);
        }

        void LockPass(Preset p)
        {
            // record everything first, then change it
            backup.Reg(Cdm, "RotatingLockScreenEnabled");
            backup.Reg(Cdm, "RotatingLockScreenOverlayEnabled");
            backup.Reg(Desktop, "SCRNSAVE.EXE");
            backup.Reg(Desktop, "ScreenSaverIsSecure");
            backup.Reg(Desktop, "ScreenSaveActive");
            backup.Reg(ShellControl.SettingsKey, "LastPreset");
            bool kept;
            if (!backup.Has("VAL\tLOCKIMG"))
            {
                string f = Path.Combine(Backup.DataDir, "lockscreen-original.png");
                kept = LockImage.SaveCurrent(f);
                if (kept) backup.Value("LOCKIMG", f);
            }
            else
            {
                // the original is kept already; the step keeps the previous look's picture
                kept = true;
                if (backup.Mirror != null)
                {
                    string f = StepExtra(backup.Mirror, "lock.png");
                    if (LockImage.SaveCurrent(f)) backup.Mirror.ValueOnly("LOCKIMG", f);
                }
            }
            backup.Save();

            // Spotlight would put its own pictures (and ads) over ours
            using (var k = Reg.Create(Cdm))
            {
                k.SetValue("RotatingLockScreenEnabled", 0, RegistryValueKind.DWord);
                k.SetValue("RotatingLockScreenOverlayEnabled", 0, RegistryValueKind.DWord);
            }
            // without a copy of the user's picture it is not replaced
            if (!kept) Problems.Add(L("Sperrbildschirm-Bild (dein Bild ließ sich nicht sichern)", "lock screen picture (yours could not be saved)"));
            else
            {
                string? f = WallpaperArt.Sta(() => LockScreen.RenderForWindows(p));   // WPF needs an STA thread; null on failure
                if (f == null || !LockImage.Set(f)) Problems.Add(L("Sperrbildschirm-Bild", "lock screen picture"));
            }
            try { InstallLockSaver(); }
            catch { Problems.Add(L("Bildschirmschoner", "screen saver")); }
            using (var k = Reg.Create(ShellControl.SettingsKey)) k.SetValue("LastPreset", p.Id);
        }

        void ShellPass(Preset p)
        {
            backup.Reg(ShellControl.SettingsKey, "ShellPreset");
            backup.Reg(ShellControl.RunKey, ShellControl.RunValue);
            backup.Reg(Serialize, "StartupDelayInMSec");
            backup.Save();
            // the design shows at once after sign-in
            using (var k = Reg.Create(Serialize)) k.SetValue("StartupDelayInMSec", 0, RegistryValueKind.DWord);
            try { ShellControl.Enable(p.Id); }
            catch { Problems.Add(L("Aufgabe für den Start bei der Anmeldung", "task for the start at sign-in")); }
            if (!ShellControl.Start()) Problems.Add(L("Design-Shell startet nicht", "design shell did not start"));
        }

        /// <summary>A file next to the step, deleted along with it by undo ("&lt;step&gt;-&lt;suffix&gt;").</summary>
        static string StepExtra(Backup step, string suffix)
        {
            return Path.Combine(Path.GetDirectoryName(step.File)!, Path.GetFileNameWithoutExtension(step.File) + "-" + suffix);
        }

        // ============================================================ colours

        /// <summary>Channel-wise blend, alpha too; t = 0 gives a, t = 1 gives b.</summary>
        public static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            byte M(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
            return Color.FromArgb(M(a.A, b.A), M(a.R, b.R), M(a.G, b.G), M(a.B, b.B));
        }

        // ============================================================ taskbar

        const uint ABM_GETSTATE = 0x04, ABM_SETSTATE = 0x0A;
        const int ABS_AUTOHIDE = 0x01, ABS_ALWAYSONTOP = 0x02;

        static W32.APPBARDATA TrayData()
        {
            return new W32.APPBARDATA { cbSize = Marshal.SizeOf(typeof(W32.APPBARDATA)), hWnd = W32.FindWindow("Shell_TrayWnd", null) };
        }

        /// <summary>Taskbar auto-hide on/off, straight away and without a backup record.</summary>
        public static void SetAutoHideRaw(bool on)
        {
            if (GetAutoHide() == on) return;   // called on every session switch and Explorer restart
            var d = TrayData();
            d.lParam = (IntPtr)(on ? ABS_AUTOHIDE : ABS_ALWAYSONTOP);
            W32.SHAppBarMessage(ABM_SETSTATE, ref d);
        }

        public static bool GetAutoHide()
        {
            var d = TrayData();
            return ((ulong)W32.SHAppBarMessage(ABM_GETSTATE, ref d) & ABS_AUTOHIDE) != 0;
        }

        // ============================================================ settings of older versions

        // "VAL\tSPI:<name>" entries: codes from 0x1000 take the value in pvParam, the others in uiParam.
        static readonly Dictionary<string, uint> SpiCodes = new Dictionary<string, uint>
        {
            ["DRAGFULLWINDOWS"] = 0x0025, ["FONTSMOOTHING"] = 0x004B, ["MENUSHOWDELAY"] = 0x006B,
            ["MENUANIMATION"] = 0x1003, ["COMBOBOXANIMATION"] = 0x1005, ["LISTBOXSMOOTHSCROLLING"] = 0x1007,
            ["SELECTIONFADE"] = 0x1015, ["TOOLTIPANIMATION"] = 0x1017, ["CURSORSHADOW"] = 0x101B,
            ["DROPSHADOW"] = 0x1025, ["UIEFFECTS"] = 0x103F, ["CLIENTAREAANIMATION"] = 0x1043,
        };

        public static void SetSpi(string name, int value)
        {
            uint code;
            string n = name.Trim().ToUpperInvariant();
            if (n.StartsWith("0X")) code = uint.Parse(n.Substring(2), NumberStyles.HexNumber);
            else if (!SpiCodes.TryGetValue(n.StartsWith("SPI_SET") ? n.Substring(7) : n, out code))
                return;   // a name no version wrote knowingly: failing here would keep the backup forever
            if (code >= 0x1000) Native.SystemParametersInfo(code, 0, (IntPtr)value, Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
            else Native.SystemParametersInfo(code, (uint)value, IntPtr.Zero, Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
        }

        // ============================================================ wallpaper

        /// <summary>The wallpaper file in force; "" for a plain colour. Never throws.</summary>
        public static string CurrentWallpaper()
        {
            try
            {
                var sb = new StringBuilder(1024);
                if (Native.SystemParametersInfo(0x0073 /* SPI_GETDESKWALLPAPER */, (uint)sb.Capacity, sb, 0)) return sb.ToString();
            }
            catch { }
            try { return Reg.Get(Desktop, "Wallpaper") as string ?? ""; }
            catch { return ""; }
        }

        /// <summary>Offers the wallpaper and its registry values to the backup (and its step)
        /// before a picture of ours goes down, and switches slideshow and desktop Spotlight
        /// off, which would otherwise replace it.</summary>
        public static void RecordWallpaper(Backup b)
        {
            b.Reg(Desktop, "WallpaperStyle");       // before the picture: restored in this order
            b.Reg(Desktop, "TileWallpaper");
            string cur = CurrentWallpaper();
            string themes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Themes") + "\\";
            if (cur.StartsWith(themes, StringComparison.OrdinalIgnoreCase) && File.Exists(cur))
            {
                // TranscodedWallpaper / CachedFiles: Windows overwrites that file with our picture
                string ext = Path.GetExtension(cur);
                if (ext == "") ext = ".jpg";
                if (!b.Has("VAL\tWALL"))
                {
                    string f = Path.Combine(Backup.DataDir, "wallpaper-original" + ext);
                    File.Copy(cur, f, true);
                    b.Value("WALL", f);               // one copy serves the step too
                }
                else if (b.Mirror != null && !b.Mirror.Has("VAL\tWALL"))
                {
                    string f = StepExtra(b.Mirror, "wall" + ext);
                    File.Copy(cur, f, true);
                    b.Mirror.ValueOnly("WALL", f);
                }
            }
            else b.Value("WALL", cur);
            b.Reg(Wallpapers, "BackgroundType");
            b.Reg(Spotlight, "EnabledState");
            using (var k = Reg.Open(Wallpapers, true)) k?.SetValue("BackgroundType", 0, RegistryValueKind.DWord);   // picture
            using (var k = Reg.Open(Spotlight, true)) k?.SetValue("EnabledState", 0, RegistryValueKind.DWord);
        }

        // ============================================================ lock screen

        static bool IsOurs(object? v, string dataDir)
        {
            return v is string s && s.Length > 0
                && (s.StartsWith(dataDir, StringComparison.OrdinalIgnoreCase) || s.IndexOf(@"\WinMorph\", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Whether the machine-wide lock screen picture (which hides the user's own) is one of ours.</summary>
        public static bool LockScreenOverrideIsOurs()
        {
            try
            {
                string dir = Backup.DataDir;
                return IsOurs(Reg.Get(Csp, "LockScreenImagePath"), dir) || IsOurs(Reg.Get(Csp, "LockScreenImageUrl"), dir);
            }
            catch { return false; }
        }

        /// <summary>Elevated (--lock-setup), maybe under another administrator's profile: takes
        /// our machine-wide lock screen picture away, recorded in the given backup only.
        /// 0 when done, 2 on failure.</summary>
        public static int ClearLockScreen(string backupFile)
        {
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(backupFile))!;
                // nothing of ours there: record nothing, or every reset would need administrator rights
                using (var k0 = Reg.Open(Csp))
                    if (k0 == null || !(IsOurs(k0.GetValue("LockScreenImagePath"), dir) || IsOurs(k0.GetValue("LockScreenImageUrl"), dir))) return 0;
                var b = new Backup(backupFile);
                b.Key(Csp);
                b.Reg(Csp, "LockScreenImagePath");
                b.Reg(Csp, "LockScreenImageUrl");
                b.Reg(Csp, "LockScreenImageStatus");
                b.Save();
                using (var k = Reg.Open(Csp, true))
                {
                    if (k != null)
                    {
                        foreach (var n in new[] { "LockScreenImagePath", "LockScreenImageUrl" })
                            if (IsOurs(k.GetValue(n), dir)) k.DeleteValue(n, false);
                        if (k.GetValue("LockScreenImagePath") == null && k.GetValue("LockScreenImageUrl") == null)
                            k.DeleteValue("LockScreenImageStatus", false);
                    }
                }
                // a key that did not exist before WinMorph goes once it is empty
                bool created = b.Entries.Any(e => e.Key == "KEY\t" + Csp && e.Value == "0");
                if (created)
                {
                    bool empty;
                    using (var k = Reg.Open(Csp)) empty = k != null && k.ValueCount == 0 && k.SubKeyCount == 0;
                    if (empty) { string sub; Reg.Root(Csp, out sub).DeleteSubKey(sub, false); }
                }
                return 0;
            }
            catch { return 2; }
        }

        /// <summary>Makes WinMorph the screen saver: a WinMorph.scr copy of this program next to
        /// it (Windows starts it with /s and it shows the look's lock screen). The caller records
        /// SCRNSAVE.EXE, ScreenSaveActive and ScreenSaverIsSecure; the last stays as the user had it.</summary>
        public static void InstallLockSaver()
        {
            string exe = Process.GetCurrentProcess().MainModule!.FileName;
            string scr = Path.Combine(Path.GetDirectoryName(exe)!, "WinMorph.scr");
            if (!string.Equals(exe, scr, StringComparison.OrdinalIgnoreCase))
            {
                var from = new FileInfo(exe);
                var to = new FileInfo(scr);
                if (!to.Exists || to.Length != from.Length || to.LastWriteTimeUtc != from.LastWriteTimeUtc)
                {
                    try { File.Copy(exe, scr, true); }
                    catch (IOException) when (to.Exists) { }   // in use right now: the saver is running
                }
            }
            bool changed = !string.Equals(Reg.Get(Desktop, "SCRNSAVE.EXE") as string, scr, StringComparison.OrdinalIgnoreCase);
            if (changed)
                using (var k = Reg.Create(Desktop)) k.SetValue("SCRNSAVE.EXE", scr, RegistryValueKind.String);
            if (changed || Reg.Get(Desktop, "ScreenSaveActive") as string != "1")
                Native.SystemParametersInfo(0x0011 /* SPI_SETSCREENSAVEACTIVE */, 1, IntPtr.Zero, Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
        }
    }
}
