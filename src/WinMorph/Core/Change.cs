// WinMorph v6 – Change tracking ("what does WinMorph do right now").
//
// WinMorph saves the original of every setting it touches (backup.txt).
// This class turns the current state and those saved offers into a list
// of groups for the window: taskbar / wallpaper / lock screen /
// start at sign-in, each with "normal → your setting" and an on/off state.
//
// Registry offers ("REG") and key offers ("KEY") are compared with the
// LIVE state; the wallpaper is compared with the current file.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WinMorph.Shell;

namespace WinMorph.Core
{
    public sealed class Change
    {
        public string Group;      // shell / desktop / lock
        public string Title;      // what the user sees
        public string Before;     // what Windows had (original)
        public string Now;        // what WinMorph sets
        public bool Active;       // really ON on the machine right now
        public int Values = 1;    // how many offers make up this group
    }

    public static class Changes
    {
        const string Run = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";

        static bool De
        {
            get { return Loc.De; }
        }
        static string L(string de, string en)
        {
            return De ? de : en;
        }

        /// <summary>The controlled list + how many individual offers it covers.</summary>
        public static List<Change> Read(Backup b)
        {
            var list = new List<Change>();
            var preset = ShellControl.CurrentPreset;
            var lookName = Presets.Find(preset ?? "")?.Name ?? preset;

            bool taskbarTaken = ShellControl.TaskbarTaken || ShellControl.NativeHidden;
            list.Add(new Change
            {
                Group = "shell", Title = L("Windows-Taskleiste", "Windows taskbar"), Active = taskbarTaken,
                Before = L("sichtbar", "visible"),
                Now = taskbarTaken ? L("ausgeblendet, ersetzt durch ", "hidden, replaced by ") + (lookName ?? "WinMorph")
                                   : L("sichtbar", "visible"),
            });
            // Win+L counts as changed only while LockGuard reports itself armed; this row never
            // comes from the backup, so it shows even when backup.txt is empty.
            bool lockOn = LockGuard.Armed;
            list.Add(new Change
            {
                Group = "lock", Title = L("Win+L", "Win+L"), Active = lockOn,
                Before = L("Windows sperrt direkt", "Windows locks directly"),
                Now = lockOn ? L("erst WinMorph-Sperrbildschirm, dann Windows-Sperre", "WinMorph lock screen first, then the Windows lock")
                             : L("Windows sperrt direkt", "Windows locks directly"),
            });
            // Frames are styled only when the shell process runs with a chosen preset. A running
            // shell without a preset shows the Windows colours.
            bool frames = ShellControl.IsRunning && preset != null;
            list.Add(new Change
            {
                Group = "shell", Title = L("Fensterrahmen", "Window frames"), Active = frames,
                Before = L("Windows-Farben", "Windows colours"),
                Now = frames ? L("Titelleisten im Stil von ", "title bars styled as ") + lookName
                             : L("Windows-Farben", "Windows colours"),
            });
            // Cursors switch with every look (CursorSkin.Apply ships a scheme for each).
            bool cur = frames;
            // Only the looks "win7" and "terminal" get their own pointer wording. Any other preset
            // id is shown through lookName, which falls back to the raw id when Presets.Find has
            // no match.
            list.Add(new Change
            {
                Group = "shell", Title = L("Mauszeiger", "Mouse pointers"), Active = cur,
                Before = L("dein Zeigerschema", "your pointer scheme"),
                Now = cur
                    ? (preset == "win7"
                        ? L("Aero-Zeiger (nur solange der Look läuft)", "Aero pointers (only while the look runs)")
                        : preset == "terminal"
                        ? L("Hacker-Zeiger (nur solange der Look läuft)", "hacker pointers (only while the look runs)")
                        : L("Zeiger im Stil von " + lookName + " (nur solange der Look läuft)", "pointers styled as " + lookName + " (only while the look runs)"))
                    : L("dein Zeigerschema", "your pointer scheme"),
            });
            // The sign-in task is read live from Autostart.Exists. It is separate from the Run-key
            // group that Describe may add later from backup entries.
            bool auto = Autostart.Exists;
            list.Add(new Change
            {
                Group = "shell", Title = L("Start bei der Anmeldung (Aufgabe)", "Start at sign-in (task)"), Active = auto,
                Before = L("keine Aufgabe", "no task"),
                Now = auto ? L("Aufgabe „WinMorph Shell“", "task “WinMorph Shell”")
                           : L("keine Aufgabe", "no task"),
            });

            // Backup offers: known keys are folded into groups, the rest is
            // counted as settings of older versions.
            var imp = new Dictionary<string, Change>();
            // oldLeft counts backup entries that get no row of their own, and oldOn counts how
            // many of those still differ live. Both feed the single legacy row at the end.
            int oldLeft = 0, oldOn = 0;
            foreach (var kv in b.Entries)
            {
                // The keys split by tab: "REG\tpath\tname" gives three parts, while "KEY\tpath"
                // and "VAL\tname" give two. So parts[1] always exists for these formats, and
                // parts[2] is read only for REG.
                var parts = kv.Key.Split('\t');
                bool active;
                // Any exception from the live check counts as not active, so one unreadable entry
                // cannot stop Read from returning the list.
                try { active = IsActive(parts, kv.Value); } catch { active = false; }
                var c = Describe(parts, lookName);
                if (c == null)
                {
                    // The wallpaper and lock screen values (WALL / LOCKIMG)
                    // get their own rows below and are not counted here.
                    bool currentStep = parts[0] == "VAL" && (parts[1] == "WALL" || parts[1] == "LOCKIMG");
                    if (!currentStep)
                    {
                        oldLeft++;
                        if (active) oldOn++;
                    }
                    continue;
                }
                Change g;
                // Entries are merged by their visible Title. For example, WallpaperStyle and
                // TileWallpaper both map to "Wallpaper": the second raises Values to 2 and makes
                // the row active if either one differs live.
                if (imp.TryGetValue(c.Title, out g))
                {
                    g.Active = g.Active || active;
                    g.Values++;
                    continue;
                }
                c.Active = active;
                // An inactive first entry shows its Before text as Now, so the row reads as
                // unchanged.
                if (!active) c.Now = c.Before;
                imp[c.Title] = c;
                list.Add(c);
            }

            // Wallpaper: compare the saved original (WALL) with the current file.
            if (b.Has("VAL\tWALL"))
            {
                var w1 = b.GetValue("WALL") ?? "";
                var curWall = Applier.CurrentWallpaper();
                // Norm turns a null or empty path into the same placeholder under the temp folder.
                // Path.GetFullPath throws on an empty string, and this way two "solid colour"
                // states compare equal. For example, a saved "" and a current "" both become the
                // placeholder, so on is false.
                bool on = !string.Equals(Path.GetFullPath(Norm(w1)), Path.GetFullPath(Norm(curWall)),
                                          StringComparison.OrdinalIgnoreCase);
                Change wg;
                // The Title must be built with the same L call as in Describe, so that the file
                // comparison merges into a row already made from wallpaper registry entries.
                var existing = imp.TryGetValue(L("Hintergrundbild", "Wallpaper"), out wg) ? wg : null;
                if (existing == null)
                {
                    list.Add(existing = new Change { Group = "desktop", Title = L("Hintergrundbild", "Wallpaper"), Before = Short(w1) });
                }
                existing.Active = existing.Active || on;
                // Rows made by Describe carry an empty Before, so here it is overwritten with the
                // saved file name.
                existing.Before = Short(w1);
                existing.Now = on ? Short(curWall) : existing.Before;
            }
            if (b.Has("VAL\tLOCKIMG"))
            {
                // The lock screen picture is not compared with any file; it counts as active
                // whenever a preset is current.
                bool on = preset != null;
                list.Add(new Change
                {
                    Group = "lock", Title = L("Sperrbildschirm-Bild", "Lock screen picture"), Active = on,
                    Before = L("dein Bild", "your picture"), Now = on ? L("Bild des Looks", "picture of the look") : L("dein Bild", "your picture"),
                });
            }
            if (oldLeft > 0)
            {
                // Values is set to oldLeft so that Verify counts each ungrouped offer separately.
                // The Now text gives the live ratio, for example "2 of 5 values changed".
                list.Add(new Change
                {
                    Group = "legacy", Title = L("Windows-Einstellungen älterer WinMorph-Versionen", "Windows settings from older WinMorph versions"),
                    Active = oldOn > 0, Values = oldLeft,
                    Before = L("Original", "original"),
                    Now = oldOn > 0 ? string.Format(L("{0} von {1} Werten geändert", "{0} of {1} values changed"), oldOn, oldLeft) : L("Original", "original"),
                });
            }
            return list;
        }

        static string Norm(string path)
        {
            return string.IsNullOrEmpty(path) ? Path.GetTempPath() + "\u0001none" : path;
        }
        static string Short(string path)
        {
            return string.IsNullOrEmpty(path) ? L("einfarbig", "solid colour") : Path.GetFileName(path);
        }

        /// <summary>Live-truth per kind (compared with Windows, not with memory).</summary>
        static bool IsActive(string[] p, string orig)
        {
            // A REG entry is active when the live snapshot differs from the saved original. A KEY
            // entry is active only when the key did not exist before ("0") and exists now. VAL
            // entries are never active by this test.
            switch (p[0])
            {
                case "REG": return Reg.Snapshot(p[1], p[2]) != orig;
                case "KEY": return orig == "0" && Reg.KeyExists(p[1]);
                default: return false;
            }
        }

        /// <summary>Controlled group for a backup entry; null = no group of its own.</summary>
        static Change Describe(string[] p, string look)
        {
            // Only REG keys can form a group. A null result sends the entry to the legacy count in
            // Read, unless it is WALL or LOCKIMG.
            if (p[0] != "REG") return null;
            var name = p[2];
            // Values under WinMorph's own key are mapped by name. Any other name there returns
            // null.
            if (p[1].Equals(@"HKCU\Software\WinMorph", StringComparison.OrdinalIgnoreCase))
            {
                if (name == "ShellPreset")
                    return new Change { Group = "shell", Title = L("Design-Shell", "Design shell"), Before = L("aus", "off"), Now = L("an: ", "on: ") + (look ?? "?") + L(" (Taskleiste, Startmenü, Alt+Tab, Fensterrahmen)", " (taskbar, Start menu, Alt+Tab, window frames)") };
                if (name == "LiveWall")
                    return new Change { Group = "desktop", Title = L("Live-Desktop", "Live desktop"), Before = L("aus", "off"), Now = L("an", "on") };
                if (name == "LastPreset")
                {
                    // the look the user picked last (used for the lock screen)
                    var sel = Reg.Get(p[1], name) as string;
                    // The Now text shows the preset stored live in the registry, not the saved
                    // original. It falls back from the display name to the raw value, then to
                    // "none".
                    return new Change { Group = "shell", Title = L("Zuletzt gewählter Look (für den Sperrbildschirm)", "Last chosen look (for the lock screen)"),
                                          Before = L("keiner", "none"), Now = Presets.Find(sel ?? "")?.Name ?? sel ?? L("keiner", "none") };
                }
                return null;
            }
            // Registry paths are compared case-insensitively, so "hkcu\..." and "HKCU\..." both
            // match.
            bool Is(string k) { return p[1].Equals(k, StringComparison.OrdinalIgnoreCase); }
            if (Is(Run))
                return new Change { Group = "shell", Title = L("Autostart bei der Anmeldung", "Start at sign-in"), Before = L("ohne WinMorph", "without WinMorph"), Now = L("Design-Shell und Live-Desktop", "design shell and live desktop") };
            if (Is(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize"))
                return new Change { Group = "shell", Title = L("Autostart-Verzögerung", "Start-up delay"), Before = L("Windows-Standard", "Windows default"), Now = L("keine, Design erscheint sofort", "none, the design shows at once") };
            if (Is(@"HKCU\Control Panel\Desktop"))
            {
                if (name == "WallpaperStyle" || name == "TileWallpaper")
                    return new Change { Group = "desktop", Title = L("Hintergrundbild", "Wallpaper"), Before = "", Now = "" };
                if (name == "SCRNSAVE.EXE" || name == "ScreenSaverIsSecure" || name == "ScreenSaveActive")
                    return new Change { Group = "lock", Title = L("Bildschirmschoner-Bild", "Screen saver picture"), Before = L("dein Bildschirmschoner", "your screen saver"), Now = L("WinMorph-Sperrbildschirm", "WinMorph lock screen") };
                // Other values under Control Panel\Desktop fall through to the legacy count.
                return null;
            }
            if (Is(@"HKCU\Control Panel\Colors") || Is(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers") || Is(@"HKCU\Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings"))
                return new Change { Group = "desktop", Title = L("Hintergrundbild", "Wallpaper"), Before = "", Now = "" };
            if (Is(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager"))
                return new Change { Group = "lock", Title = L("Windows-Blickpunkt (Werbung) am Sperrbildschirm", "Windows Spotlight (ads) on the lock screen"), Before = L("wie vorher", "as before"), Now = L("aus", "off") };
            return null;
        }

        /// <summary>(values total, values really ON on the disk) for the diagnosis.</summary>
        public static ValueTuple<int, int> Verify(Backup b)
        {
            // Verify sums Values over all rows, the five live rows included. For example, with a
            // backup holding WallpaperStyle and TileWallpaper where only TileWallpaper differs,
            // the total is 5 + 2 = 7, and the ON count is 2 plus one for each live row that is
            // currently active.
            var list = Read(b);
            return new ValueTuple<int, int>(list.Sum(c => c.Values), list.Where(c => c.Active).Sum(c => c.Values));
        }
    }
}
