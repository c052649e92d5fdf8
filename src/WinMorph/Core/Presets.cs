/*
 * Holds the fixed catalogue of look presets and finds one by id. Each Preset carries an id, a
 * display name, German and English tag and description texts chosen by a bool flag, an accent
 * colour, a WallKind value and an optional live wallpaper page name. Find scans the All list in
 * order and returns the first preset whose Id matches.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace WinMorph.Core
{
    /// <summary>
    /// A plain data holder with public fields; the entries are built with object initialisers in
    /// Presets.All.
    /// </summary>
    public sealed class Preset
    {
        /// <summary>
        /// This is the key Find matches on. String == compares ordinally, so case matters.
        /// </summary>
        public string Id;
        public string Name;
        public string TagDe, TagEn;
        public string DescDe, DescEn;
        /// <summary>
        /// Used only when an entry sets no accent of its own; each entry in All sets one.
        /// </summary>
        public Color Accent = Color.FromRgb(0x00, 0x78, 0xD4);
        public WallKind Wall;
        /// <summary>
        /// The win7 entry leaves this unset, so it stays null.
        /// </summary>
        public string Live; // live wallpaper page name, null = non-Live

        /// <summary>
        /// True selects the German text and false the English; there is no fallback if the chosen
        /// field is null.
        /// </summary>
        public string Tag(bool de) => de ? TagDe : TagEn;
        public string Desc(bool de) => de ? DescDe : DescEn;
    }

    public static class Presets
    {
        /// <summary>
        /// Builds an opaque colour from 0xRRGGBB; unlike PondArt's helper, it takes no alpha.
        /// </summary>
        private static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        /// <summary>
        /// List.Find returns null when no Id matches, so callers must handle a missing preset. If
        /// ids repeat, the earlier entry wins.
        /// </summary>
        public static Preset Find(string id) => All.Find(p => p.Id == id);

        /// <summary>
        /// Find searches the entries in this order.
        /// </summary>
        public static readonly List<Preset> All = new List<Preset>
        {
            new Preset
            {
                // Ids must stay unique and unchanged, since Find and its callers match on them.
                Id = "win7", Name = "Windows 7",
                TagDe = "Aero-Glas & Startkugel", TagEn = "Aero glass & start orb",
                DescDe = "Glasige Taskleiste mit leuchtender Startkugel, das zweispaltige Windows-7-Startmenü mit " +
                         "Suche, Aero-Alt+Tab mit Live-Vorschau, blaue Glas-Titelleisten und der Aero-Sperrbildschirm.",
                DescEn = "A glassy taskbar with a glowing start orb, the two-column Windows 7 Start menu with " +
                         "search, Aero Alt+Tab with live previews, blue glass title bars and the Aero lock screen.",
                Accent = C(0x2B6CB3), Wall = WallKind.Aero,
            },
            new Preset
            {
                Id = "zen", Name = "Zen",
                TagDe = "Koi-Teich unter Milchglas", TagEn = "Koi pond under frosted glass",
                DescDe = "Ein Koi-Teich als Desktop, auf dem die Koi schwimmen; Leiste, Startmenü, Panels und Apps " +
                         "aus Milchglas darüber, Lotus als Start, Alt+Tab als Teichspiegel, Fokus-Timer, Atemübung " +
                         "und ein Sperrbildschirm mit Wasserringen.",
                DescEn = "A koi pond as the desktop with swimming koi; bar, Start menu, panels and apps of frosted " +
                         "glass above it, a lotus as Start, Alt+Tab as a pond mirror, focus timer, breathing and a " +
                         "lock screen with rings of water.",
                Accent = C(0x0E7C78), Wall = WallKind.Zen, Live = "zen-desk",
            },
            new Preset
            {
                Id = "macos", Name = "macOS",
                TagDe = "Menüleiste, Dock und Glas", TagEn = "Menu bar, Dock and glass",
                DescDe = "Die Menüleiste oben mit Apple-Menü, Programm-Menüs, Kontrollzentrum und " +
                         "Mitteilungszentrale, das Dock mit Finder und Papierkorb, Launchpad, Spotlight, der " +
                         "App-Umschalter, Finder und Aktivitätsanzeige, Mac-Zeiger und der Sperrbildschirm.",
                DescEn = "The menu bar on top with the Apple menu, app menus, Control Center and Notification " +
                         "Center, the Dock with Finder and Trash, Launchpad, Spotlight, the app switcher, Finder " +
                         "and Activity Monitor, Mac pointers and the lock screen.",
                Accent = C(0x007AFF), Wall = WallKind.Mac, Live = "mac-desk",
            },
            new Preset
            {
                Id = "terminal", Name = "Hacker",
                TagDe = "Terminal-Look in deiner Farbe", TagEn = "Terminal look in your colour",
                DescDe = "Statuszeile oben mit Netz, CPU, RAM, Lautstärke, Akku und Uhr, die Windows-Taste öffnet " +
                         "ein echtes Terminal, Alt+Tab als Prozess-Tabelle mit Live-Vorschau, dunkle Fensterrahmen, " +
                         "Desktop mit Live-Systeminfos und ein Terminal-Sperrbildschirm.",
                DescEn = "A status line on top with network, CPU, RAM, volume, battery and clock, the Windows key " +
                         "opens a real terminal, Alt+Tab as a process table with live preview, dark window frames, " +
                         "a desktop with live system info and a terminal lock screen.",
                Accent = C(0x00FF41), Wall = WallKind.Matrix, Live = "hacker-desk",
            },
        };
    }
}
