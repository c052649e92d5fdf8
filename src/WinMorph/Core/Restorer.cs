/*
 * Restores Windows appearance settings from a Backup whose entries are keyed by tab-separated
 * strings: "REG\tpath\tname" for registry values, "KEY\tpath" for whole keys, and "VAL\tname" for
 * settings applied through system calls. Reg turns "HKCU\..." or "HKLM\..." paths into registry
 * keys and stores each value as a typed "Kind\tbase64" snapshot, which can later be written back
 * exactly. Restorer.Run writes back every differing value first, then deletes keys, then
 * re-applies a few late paths. After that it refreshes the UI and restarts Explorer, and only then
 * re-applies taskbar auto-hide, so that order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using DWORD = System.UInt32;
using static WinMorph.Core.Tools;
using static WinMorph.Core.CoreMath;
using static WinMorph.Core.Native;
using static WinMorph.Core.NativeThemes;
namespace WinMorph.Core
{
    // ==== restorer ====
    internal static class Reg
    {
        public const string Cu = "HKCU";
        public static RegistryKey Root(string fullPath, out string sub)
        {
            // The hive is the text before the first backslash, so a path with no backslash makes
            // IndexOf return -1, and Substring then throws.
            int i = fullPath.IndexOf('\\');
            string hive = fullPath.Substring(0, i).ToUpperInvariant();
            sub = fullPath.Substring(i + 1);
            // HKLM is opened in the 64-bit view, so a 32-bit process still reaches the native
            // machine keys. Any other hive name throws.
            return hive == "HKCU" ? Registry.CurrentUser
                : hive == "HKLM" ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : throw new ArgumentException("Unknown hive " + hive);
        }
        public static RegistryKey Open(string fullPath, bool write = false)
        {
            string sub; var root = Root(fullPath, out sub);
            // Returns null when the subkey does not exist, and KeyExists and Get rely on that.
            return root.OpenSubKey(sub, write);
        }
        public static RegistryKey Create(string fullPath)
        {
            string sub; var root = Root(fullPath, out sub);
            // CreateSubKey opens the key if it already exists and creates any missing parent keys
            // otherwise.
            return root.CreateSubKey(sub, true);
        }
        public static bool KeyExists(string fullPath)
        {
            using (var k = Open(fullPath)) return k != null;
        }
        public static object Get(string fullPath, string name)
        {
            using (var k = Open(fullPath))
                return k == null ? null : k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }
        public static int? GetDword(string fullPath, string name)
        {
            object v = Get(fullPath, name);
            // Only DWORD values come back boxed as int, so a string or QWORD value under the same
            // name yields null.
            return v is int ? (int)v : (int?)null;
        }
        // Typed snapshot: "Kind\tbase64" – preserves REG_SZ / REG_EXPAND_SZ / DWORD / QWORD / binary exactly.
        public static string Snapshot(string fullPath, string name)
        {
            using (var k = Open(fullPath))
            {
                // "ABSENT" covers both a missing key and a missing value, and RestoreSnapshot
                // turns it back into a delete.
                if (k == null) return "ABSENT";
                object v = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (v == null) return "ABSENT";
                var kind = k.GetValueKind(name);
                byte[] bytes;
                switch (kind)
                {
                    // Little-endian bytes on Windows. For example, DWORD 1 becomes bytes 01 00 00
                    // 00, so the snapshot is "DWord\tAQAAAA==".
                    case RegistryValueKind.DWord:   bytes = BitConverter.GetBytes((int)v); break;
                    case RegistryValueKind.QWord:   bytes = BitConverter.GetBytes((long)v); break;
                    case RegistryValueKind.Binary:  bytes = (byte[])v; break;
                    // Multi-strings are joined with NUL characters, and RestoreSnapshot splits
                    // them on NUL again.
                    case RegistryValueKind.MultiString: bytes = System.Text.Encoding.UTF8.GetBytes(string.Join("\0", (string[])v)); break;
                    // String and ExpandString both land here and keep their kind in the prefix, so
                    // the expand flag survives the round trip.
                    default: bytes = System.Text.Encoding.UTF8.GetBytes(v.ToString()); break;
                }
                return kind.ToString() + "\t" + System.Convert.ToBase64String(bytes);
            }
        }
        public static void RestoreSnapshot(string fullPath, string name, string snap)
        {
            if (snap == "ABSENT")
            {
                // Deleting does not throw when the value is already gone, and nothing happens if
                // the key itself is missing.
                using (var k = Open(fullPath, true)) if (k != null) k.DeleteValue(name, false);
                return;
            }
            string[] parts = snap.Split('\t');
            // Enum.Parse accepts the names written by Snapshot, such as "DWord" or "ExpandString".
            // Any other text throws, and Run counts that entry as failed.
            var kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), parts[0]);
            byte[] bytes = Convert.FromBase64String(parts.Length > 1 ? parts[1] : "");
            object v;
            switch (kind)
            {
                case RegistryValueKind.DWord:   v = BitConverter.ToInt32(bytes, 0); break;
                case RegistryValueKind.QWord:   v = BitConverter.ToInt64(bytes, 0); break;
                case RegistryValueKind.Binary:  v = bytes; break;
                case RegistryValueKind.MultiString:
                    v = System.Text.Encoding.UTF8.GetString(bytes).Split('\0'); break;
                default:
                    v = System.Text.Encoding.UTF8.GetString(bytes);
                    break;
            }
            // Creates the key when needed, because a value may have existed in a key that has
            // since been deleted.
            using (var k = Create(fullPath)) k.SetValue(name, v, kind);
        }
    }
    /// <summary>
    /// Tally returned by Run, where Problems holds one "entry: message" line for each failed entry.
    /// </summary>
    public sealed class RestoreResult
    {
        public int Restored, Failed, Checked, Different;
        public bool NeedsElevation;
        public List<string> Problems = new List<string>();
        /// <summary>
        /// True only when nothing threw and no HKLM entry was skipped for lack of admin rights.
        /// </summary>
        public bool Complete => Failed == 0 && !NeedsElevation;
    }
    public static class Restorer
    {
        // HKCU\..\Explorer mutates the moment the shell process starts, so those entries wait
        // until after settings (which may order an Explorer restart) are applied at the end.
        private static bool IsLate(string path) =>
            path.Equals(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", StringComparison.OrdinalIgnoreCase)
            || path.Equals(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers", StringComparison.OrdinalIgnoreCase)
            || path.Equals(@"HKCU\Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// machineOnly restores HKLM entries only and returns before any user-side refresh. reset
        /// skips the wallpaper and lock-image values and returns before the Explorer restart.
        /// Unless machineOnly is set, the shell and the live wallpaper are stopped first, so they
        /// cannot overwrite restored values while restoration runs.
        /// </summary>
        public static RestoreResult Run(Backup b, bool machineOnly = false, bool restartExplorer = true, bool reset = false)
        {
            var result = new RestoreResult();
            if (!machineOnly)
            {
                // Reset tears the shell down outright; otherwise just release it.
                if (reset) Shell.ShellControl.Stop(true); else Shell.ShellControl.Release();
                Live.LiveWall.Stop();
            }
            bool admin = IsAdmin;
            var late = new List<string[]>();
            string cachedAutoHide = null;
            var keyResets = new List<KeyValuePair<string, string>>();
            foreach (var entry in b.Entries)
            {
                // Path-less values carry a "VAL\t<name>" key: a legacy OS setting, no registry path.
                var parts = entry.Key.Split('\t');
                try
                {
                    if (parts[0] == "REG")
                    {
                        bool hklm = parts[1].StartsWith("HKLM", StringComparison.OrdinalIgnoreCase);
                        if (machineOnly && !hklm) continue;
                        if (hklm && !admin) { result.NeedsElevation = true; continue; }
                        string now = null;
                        // If the snapshot read throws, now stays null, which never equals a stored
                        // snapshot, so the value is written anyway.
                        try { now = Reg.Snapshot(parts[1], parts[2]); } catch { }
                        // Skips the write when the value already matches, yet the entry still
                        // counts as Restored.
                        if (now != entry.Value) Reg.RestoreSnapshot(parts[1], parts[2], entry.Value);
                        // Late paths are written now and queued again, because an Explorer restart
                        // later can change them.
                        if (IsLate(parts[1])) late.Add(new[] { parts[1], parts[2], entry.Value });
                        result.Restored++;
                    }
                    else if (parts[0] == "KEY")
                    {
                        // Existed at install and we changed it; the value snapshots above already
                        // restored tuned entries, so non-empty keys are left alone.
                        keyResets.Add(new KeyValuePair<string, string>(parts[1], entry.Value));
                    }
                    else if (parts[0] == "VAL" && !machineOnly)
                    {
                        // Reset only needs the OS design back; the wallpaper is handed to the
                        // desktop below and the lock screen press restores it itself.
                        if (reset && (parts[1] == "WALL" || parts[1] == "LOCKIMG")) continue;
                        // Unknown VAL names do nothing in RestoreValue but still count as
                        // Restored. A throw there, such as a non-numeric SPI value, is counted as
                        // Failed.
                        RestoreValue(parts[1], entry.Value, ref cachedAutoHide);
                        result.Restored++;
                    }
                }
                catch (Exception ex) { result.Failed++; result.Problems.Add(entry.Key.Replace('\t', ' ') + ": " + ex.Message); }
            }
            foreach (var kv in keyResets)
            {
                bool hklm = kv.Key.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase);
                if (machineOnly && !hklm) continue;
                if (hklm && !admin) { result.NeedsElevation = true; continue; }
                // Only a stored "0" deletes the whole subkey tree; a missing tree is not an error.
                if (kv.Value != "0") continue; // was populated: tuned values restored above
                try { string sub; Reg.Root(kv.Key, out sub).DeleteSubKeyTree(sub, false); }
                catch (Exception ex) { result.Failed++; result.Problems.Add(kv.Key + ": " + ex.Message); }
            }

            if (machineOnly) return result;

            // Second write of the late entries, and failures here are ignored and not counted.
            foreach (var l in late) { try { Reg.RestoreSnapshot(l[0], l[1], l[2]); } catch { } }

            // Only backups with more than wallpaper, screensaver and design keys trigger the
            // cursor reload, broadcasts and Explorer restart below.
            bool uiChanged = HasLegacySettings(b);
            if (uiChanged)
            {
                // SPI_SETCURSORS with a zero parameter reloads the cursor set from the
                // already-restored registry values.
                SystemParametersInfo(0x0057 /* SPI_SETCURSORS */, 0, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
                // Restore the original accent colour if we ever applied one
                try
                {
                    object raw = Reg.Get(@"HKCU\Software\Microsoft\Windows\DWM", "ColorizationColor");
                    // The registry ColorizationColor has just been restored, so it is pushed into
                    // DWM's live parameters, with the glow set to the same colour.
                    if (raw is int orig && DwmGetColorizationParameters(out var dp) == 0)
                    {
                        dp.clrColor = unchecked((uint)orig); dp.clrAfterGlow = unchecked((uint)orig);
                        DwmSetColorizationParameters(ref dp, 0);
                    }
                }
                catch { }
                // Each broadcast names one settings area, followed by a broadcast with no area, so
                // windows listening for either form refresh.
                foreach (string area in new[] { "ImmersiveColorSet", "TraySettings", "WindowsThemeElement", "Policy" }) Broadcast(area);
                Broadcast(null);
                // Association-changed notification makes the shell reload icons and their caches.
                SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            // On reset the auto-hide flag is still applied, but the shell and live wallpaper are
            // not restarted.
            if (reset) { if (cachedAutoHide != null) Applier.SetAutoHideRaw(cachedAutoHide == "1"); return result; } // explorer is already running, settings are all back
            // Open-Shell is cycled after Explorer returns, because it attaches to the new Explorer
            // instance.
            if (restartExplorer && uiChanged) { RestartExplorer(); if (OpenShellRunning) { StopOpenShell(); StartOpenShell(); } }
            if (cachedAutoHide != null) Applier.SetAutoHideRaw(cachedAutoHide == "1"); // after explorer is back so it keeps the value

            // If a preset is active, start the shell again so the taskbar stays redesigned.
            string pr = Shell.ShellControl.CurrentPreset;
            // A preset whose theme no longer resolves is treated like no preset, and the autostart
            // entry is removed.
            if (pr != null && Shell.ShellThemes.For(pr) != null) Shell.ShellControl.Start();
            else Autostart.Remove();
            // Likewise, bring the live wallpaper back if that was what was last on the desktop.
            if (!string.IsNullOrEmpty(Live.LiveWall.Spec)) Live.LiveWall.Start();
            return result;
        }

        // Entries that mean something other than "just my wallpaper and ordinary registry values".
        internal static bool HasLegacySettings(Backup b) => b.Entries.Any(e =>
        {
            // VAL entries only count when they are neither WALL nor LOCKIMG. For example,
            // "VAL\tSPI:..." returns true.
            var p = e.Key.Split('\t');
            if (p[0] == "VAL") return p[1] != "WALL" && p[1] != "LOCKIMG"; // legacy OS setting
            if (p[0] == "KEY") // key that did not exist at install: drop it when the backup ends
                return !p[1].Equals(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP", StringComparison.OrdinalIgnoreCase);
            // Under Control Panel\Desktop only the wallpaper and screensaver value names are
            // exempt. For example, WallpaperStyle gives false, while any other name there gives
            // true.
            if (p[1].Equals(@"HKCU\Control Panel\Desktop", StringComparison.OrdinalIgnoreCase))
                return p[2] != "WallpaperStyle" && p[2] != "TileWallpaper" && p[2] != "SCRNSAVE.EXE"
                    && p[2] != "ScreenSaverIsSecure" && p[2] != "ScreenSaveTimeOut" && p[2] != "ScreenSaveActive";
            // Any REG path outside DesignKeys counts as a legacy setting, for example a value
            // under HKCU\Software\Microsoft\Windows\DWM.
            return !DesignKeys.Any(k => p[1].Equals(k, StringComparison.OrdinalIgnoreCase));
        });

        static readonly string[] DesignKeys = new[]{
            @"HKCU\Software\WinMorph", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
            @"HKCU\Control Panel\Desktop", @"HKCU\Control Panel\Colors",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP" };

        /// <summary>
        /// The backup value is parsed by kind: an integer for SPI: names and ANIM, base64 structure
        /// bytes for NCM and ICONFONT, and a file path for LOCKIMG and WALL.
        /// </summary>
        static void RestoreValue(string name, string value, ref string autoHide)
        {
            // The text after "SPI:" is passed to Applier.SetSpi unchanged, so "SPI:X" hands over
            // "X".
            if (name.StartsWith("SPI:")) { Applier.SetSpi(name.Substring(4), int.Parse(value)); return; }
            switch (name)
            {
                case "ANIM":
                    var a = new ANIMATIONINFO { cbSize = (uint)Marshal.SizeOf(typeof(ANIMATIONINFO)), iMinAnimate = int.Parse(value) };
                    SystemParametersInfo(SPI_SETANIMATION, a.cbSize, ref a, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE); break;
                case "NCM":
                    var ncm = FromBytes<NONCLIENTMETRICS>(Convert.FromBase64String(value));
                    // cbSize is reset to this process's struct size before the call, whatever size
                    // the stored bytes carried.
                    ncm.cbSize = Marshal.SizeOf(typeof(NONCLIENTMETRICS));
                    SystemParametersInfo(SPI_SETNONCLIENTMETRICS, (uint)ncm.cbSize, ref ncm, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE); break;
                case "ICONFONT":
                    var lf = FromBytes<LOGFONT>(Convert.FromBase64String(value));
                    SystemParametersInfo(SPI_SETICONTITLELOGFONT, (uint)Marshal.SizeOf(typeof(LOGFONT)), ref lf, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE); break;
                // A lock-screen file that no longer exists is skipped silently. Only a failed set
                // on an existing file throws.
                case "LOCKIMG": if (File.Exists(value) && !LockImage.Set(value)) throw new InvalidOperationException("lock screen picture"); break;
                // A failed call throws only when the value is empty or the file exists, so a
                // missing wallpaper file is passed over without an error.
                case "WALL": if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, value ?? "", SPIF_UPDATEINIFILE | SPIF_SENDCHANGE) && (string.IsNullOrEmpty(value) || File.Exists(value))) throw new InvalidOperationException("wallpaper"); break;
                // Stored through the ref parameter and applied by Run after Explorer has
                // restarted.
                case "AUTOHIDE": autoHide = value; break; // applied later via Applier.SetAutoHideRaw
            }
        }
    }
}
