using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace WinMorph.Shell
{
    /// <summary>
    /// Ein Vorschlag der Befehlsleiste für Freitext: App, Systembefehl
    /// („herunterfahren", „Desktop", „leiser"), Websuche oder Frage an die KI.
    /// </summary>
    public sealed class Intent
    {
        public string Glyph, Title, Sub;
        public ImageSource Icon;
        public Action Run;
    }
    public static class Intents
    {
        private static bool De => WinMorph.Core.Loc.De;
        private static string L(string de, string en) => De ? de : en;
        private static readonly string[] OpenWords = { "öffne ", "oeffne ", "starte ", "start ", "open ", "launch ", "run " };
        private static readonly string[] SearchWords = { "suche ", "such ", "google ", "search ", "web " };
        private static readonly string[] AskWords = { "frag ", "frage ", "ask ", "chatgpt ", "ki ", "ai " };
        private static bool Has(string q, params string[] words)
            => words.Any(w => q == w || q.StartsWith(w + " ") || q.EndsWith(" " + w) || q.Contains(" " + w + " ") || q == w.Trim());

        /// <summary>Vorschläge für eine Eingabezeile, bereits in Reihenfolge der Trefferliste.</summary>
        public static List<Intent> For(string text, int maxApps = 5)
        {
            var list = new List<Intent>();
            string raw = (text ?? "").Trim();
            if (raw.Length == 0) return list;
            string q = raw.ToLowerInvariant();

            // Frage an die KI
            string ask = AskWords.FirstOrDefault(w => q.StartsWith(w));
            if (ask != null) list.Add(AskGpt(raw.Substring(ask.Length)));

            // App
            string open = OpenWords.FirstOrDefault(w => q.StartsWith(w));
            string query = open != null ? raw.Substring(open.Length) : raw;
            var apps = Match(query).Take(maxApps).ToList();
            foreach (var a in apps)
                list.Add(new Intent { Icon = a.Icon, Title = (open != null ? L("Öffne ", "Open ") : "") + a.Name, Sub = L("App", "App"),
                                      Run = a.Start });

            // Systembefehle
            void sys(string glyph, string title, Action run, params string[] words)
            {
                if (words.Any(w => q == w || q.StartsWith(w) || (w.Length > 4 && q.Contains(w))))
                    list.Insert(Math.Min(list.Count, apps.Count > 0 && open != null ? 1 : 0),
                        new Intent { Glyph = glyph, Title = title, Sub = L("Systembefehl", "System command"), Run = run });
            }
            sys("\uE72E", L("Bildschirm sperren", "Lock screen"), ShellActions.Lock, "sperr", "lock");
            sys("\uE777", L("Neu starten", "Restart"), ShellActions.Restart, "neustart", "neu starten", "restart", "reboot");
            sys("\uE7E8", L("Herunterfahren", "Shut down"), ShellActions.Shutdown, "herunterfahren", "ausschalten", "shutdown", "shut down");
            sys("\uE77B", L("Abmelden", "Sign out"), ShellActions.SignOut, "abmelden", "sign out", "logout", "log out");
            sys("\uE708", L("Energie sparen", "Sleep"), ShellActions.Sleep, "energie sparen", "schlaf", "sleep");
            sys("\uE713", L("Einstellungen öffnen", "Open Settings"), ShellActions.Settings, "einstellung", "settings");
            sys("\uEC50", L("Dateien öffnen", "Open files"), () => ShellActions.Files(), "dateien", "explorer", "files", "ordner");
            sys("\uE995", L("Lauter", "Volume up"), () => ShellActions.Volume(1), "lauter", "volume up", "louder");
            sys("\uE993", L("Leiser", "Volume down"), () => ShellActions.Volume(-1), "leiser", "volume down", "quieter");
            sys("\uE74F", L("Ton aus/an", "Mute/unmute"), () => ShellActions.Volume(0), "stumm", "mute", "ton aus");
            sys("\uE722", L("Bildschirmfoto", "Screenshot"), ShellActions.Screenshot, "screenshot", "bildschirmfoto", "screen shot");
            sys("\uE7F4", L("Desktop anzeigen", "Show desktop"), ShellActions.ShowDesktop, "desktop");
            sys("\uE9D9", L("Task-Manager", "Task Manager"), ShellActions.TaskManager, "task", "taskmanager");
            sys("\uE777", L("WinMorph öffnen (Looks & Wiederherstellen)", "Open WinMorph (looks & restore)"), ShellActions.WinMorphApp, "winmorph", "wiederherstell", "restore", "design");

            // Websuche mit Präfix kommt ganz nach oben
            string search = SearchWords.FirstOrDefault(w => q.StartsWith(w));
            if (search != null) list.Insert(0, Web(raw.Substring(search.Length)));

            // Fallback: Frage an die KI und Websuche stehen immer am Ende
            if (ask == null) list.Add(AskGpt(raw));
            if (search == null) list.Add(Web(raw));
            return list;
        }

        public static Intent AskGpt(string q) => new Intent
        {
            Icon = AppCatalog.AiIcon(), Title = L("ChatGPT fragen: ", "Ask ChatGPT: ") + q.Trim(), Sub = "ChatGPT",
            Run = () => ShellActions.AskAi(q.Trim())
        };
        public static Intent Web(string q) => new Intent
        {
            Glyph = "\uE774", Title = L("Im Web suchen: ", "Search the web: ") + q.Trim(), Sub = "Web",
            Run = () => ShellActions.WebSearch(q.Trim())
        };

        public static IEnumerable<AppEntry> Match(string f)
        {
            f = (f ?? "").Trim();
            if (f.Length == 0) return Enumerable.Empty<AppEntry>();
            return AppCatalog.Apps.Where(a => a.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .OrderBy(a => a.Name.Equals(f, StringComparison.CurrentCultureIgnoreCase) ? 0 :
                              a.Name.StartsWith(f, StringComparison.CurrentCultureIgnoreCase) ? 1 : 2)
                .ThenBy(a => a.Name.Length);
        }
    }
}
