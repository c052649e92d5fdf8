/*
 * Shows a borderless, topmost popup with one of six monospace panels: volume, a run box, network
 * and Wi-Fi, a system monitor, a calendar with recent notifications, or a power menu. Toggle
 * closes any open panel, builds the requested one into the shared body StackPanel through the
 * Head, Line and Buttons helpers, then shows it and forces it to the foreground. Static fields
 * track the open panel, so at most one exists at a time. Done closes the window when it loses
 * activation or on Escape, and records the close time. Periodic refreshes registered with Every
 * are stopped on Closed. Slow work runs on Task.Run, and its results are posted back through
 * Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>
    /// Terminal-Panel: geometrisch, all-Mono, exakt 38 Zeichen breit. Alles was
    /// technologisch ist, darf so aussehen — eine Mixer-Oberfläche, ein
    /// Netzwerk-Diagnosetool, ein Systemmonitor.
    /// </summary>
    public sealed class HackerPanel : Window
    {
        /// <summary>
        /// One shared instance, so MonoAll can tell by reference whether a TextBlock has already
        /// been switched.
        /// </summary>
        static readonly FontFamily MonoFont = new FontFamily("Consolas");

        /// <summary>
        /// L chooses between the German and English string on every call, so each label follows
        /// Loc.De at the moment it is built.
        /// </summary>
        static bool De => Loc.De;
        static string L(string de, string en) => De ? de : en;
        /// <summary>
        /// G and D read the instance's theme field, so each panel takes its accent and dim colours
        /// from the theme passed to Toggle.
        /// </summary>
        Color G => t.Accent;
        Color D => t.BarFgDim;

        /// <summary>
        /// Process-wide panel state. openKind is not cleared when a panel closes, so it still names
        /// the last kind for the reopen check in Toggle.
        /// </summary>
        static HackerPanel? open;
        static string? openKind;
        static DateTime closedAt;

        public static void Toggle(string kind, ShellTheme t, Rect anchor)
        {
            // Asking again for the kind that is already open acts as a toggle and closes it.
            if (open is not null && openKind == kind) { open.Done(); return; }
            // gerade geschlossen wegen loslassen — nicht sofort neu öffnen
            if (openKind == kind && (DateTime.Now - closedAt).TotalMilliseconds < 300) return;
            // A panel of another kind is closed first. Done clears open, so only the new panel is
            // tracked.
            open?.Done();
            var p = new HackerPanel(t, anchor);
            switch (kind)
            {
                case "vol": p.BuildVolume(); break;
                case "net": p.BuildNet(); break;
                case "sys": p.BuildSys(); break;
                case "cal": p.BuildCal(); break;
                // centered must be set before Show, because Place reads it when Loaded fires.
                case "run": p.centered = true; p.BuildRun(); break;
                default: p.BuildPower(); break;
            }
            open = p;
            openKind = kind;
            // The window handle exists only after Show. Forcing foreground lets Deactivated fire
            // once the user clicks elsewhere, which dismisses the panel.
            p.Show();
            p.Activate();
            W32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(p).Handle);
        }

        public static void CloseAll() => open?.Done();

        /// <summary>
        /// t is the theme for this panel. anchor is the rectangle the panel is aligned under,
        /// unless the panel is centered.
        /// </summary>
        readonly ShellTheme t;
        readonly Rect anchor;   // Bildschirm-DIP, wird rechtsbündig darunter gesetzt
        readonly StackPanel body = new StackPanel();
        readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        /// <summary>
        /// done makes Done run once. askingPassword stops Wi-Fi redraws while a password is being
        /// typed. confirming stops a second confirmation view from being built.
        /// </summary>
        bool done, centered, askingPassword, confirming;

        HackerPanel(ShellTheme theme, Rect anchorDip)
        {
            t = theme;
            anchor = anchorDip;
            // No chrome and sized to content, so the width comes from the fixed-width text rows
            // (at least 340 DIP from the border).
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false; Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true;
            Background = Brushes.Black;
            // all-mono, eine Größe: das ist die Oberfläche
            FontFamily = new FontFamily("Consolas"); FontSize = 13;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Content = new Border
            {
                BorderBrush = Ui.B(0x2A2A2A), BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 12), Child = body,
                MinWidth = 340,
            };
            // Losing activation closes the panel, so clicking anywhere else dismisses it.
            Deactivated += (_, _) => Done();
            // The builders attach more PreviewKeyDown handlers to the window. All of them run, and
            // this one closes the panel on Escape.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Done(); };
            RenderGuard.Watch(this);
            SourceInitialized += (_, _) =>
            {
                // keine abgerundeten ecken
                var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // The last argument is the byte size of the int passed by reference.
                int c = W32.DWMWCP_DONOTROUND;
                W32.DwmSetWindowAttribute(h, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref c, 4);
            };
            // Placement waits for Loaded, because ActualWidth and ActualHeight are known only
            // after the first layout.
            Loaded += (_, _) =>
            {
                MonoAll(this);
                Place();
            };
            // Timers rebuild rows later with fresh TextBlocks, so the font is applied again after
            // each layout pass.
            LayoutUpdated += (_, _) => MonoAll(body);
            // Rows that grow or shrink change the window size, so the panel is placed again to
            // stay inside the work area.
            SizeChanged += (_, _) => Place();
            // Without stopping the timers, their callbacks would keep firing against a closed
            // window.
            Closed += (_, _) => { foreach (var x in timers) x.Stop(); };
        }

        /// <summary>
        /// Walks the logical tree recursively and stops at each TextBlock without descending into
        /// its inlines. Blocks that already carry MonoFont are skipped, so LayoutUpdated passes do
        /// not assign the font again.
        /// </summary>
        static void MonoAll(DependencyObject root)
        {   // alle TextBlocks auf mono
            if (root is TextBlock tb) { if (!ReferenceEquals(tb.FontFamily, MonoFont)) tb.FontFamily = MonoFont; return; }
            foreach (var child in LogicalTreeHelper.GetChildren(root))
                if (child is DependencyObject d) MonoAll(d);
        }

        void Place()
        {
            // The monitor under the cursor is used, not the anchor's monitor. The work-area pixels
            // are divided by the scale s to get DIP.
            var work = W32.Monitor(W32.MonitorAtCursor(), out double s);
            double left = work.rcWork.Left / s, top = work.rcWork.Top / s, right = work.rcWork.Right / s, bottom = work.rcWork.Bottom / s;
            // A centered panel sits 22% down the work area. Example: a work area 1080 DIP tall
            // with its top at 0 puts Top at 237.6.
            if (centered) { Left = left + (right - left - ActualWidth) / 2; Top = top + (bottom - top) * 0.22; return; }
            // The panel is right-aligned to the anchor when the anchor has a width, otherwise 8
            // DIP from the right edge of the work area. It drops below the anchor only when the
            // anchor's bottom lies within 4 DIP of the work-area top.
            double x = anchor.Width > 0 ? anchor.Right - ActualWidth : right - ActualWidth - 8;
            double y = anchor.Height > 0 && anchor.Bottom <= top + 4 ? anchor.Bottom + 2 : top + 2;
            // Keeps the panel at least 4 DIP inside both side edges. Example: right 1920, width
            // 370 and anchor.Right 2000 give x 1630, which is clamped to 1546.
            Left = Math.Max(left + 4, Math.Min(x, right - ActualWidth - 4));
            Top = Math.Max(top, Math.Min(y, bottom - ActualHeight));
        }

        /// <summary>
        /// Idempotent. open is cleared only when this instance is the one recorded, and closedAt
        /// feeds the 300 ms check in Toggle.
        /// </summary>
        void Done()
        {
            if (done) return;
            done = true;
            if (ReferenceEquals(open, this)) { open = null; closedAt = DateTime.Now; }
            // Exceptions from Close are swallowed, because Done can be reached from Deactivated
            // and key handlers while the window is already closing.
            try { Close(); } catch { }
        }

        /// <summary>
        /// The first call runs outside the try, so an exception there reaches the builder. Later
        /// ticks swallow their exceptions, so one failed sample does not stop the timer. The local
        /// t shadows the theme field.
        /// </summary>
        void Every(double seconds, Action a)
        {
            a();   // vorgezogen — nicht eine ganze Sekunde leere Zeit
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            t.Tick += (_, _) => { try { a(); } catch { } };
            t.Start();
            timers.Add(t);
        }

        // ───────── Textgeometrie: alles ist eine Zeile mit fester Breite ─────────

        void Head(string title)
        {
            // Pads the title with rules to the 38-character width: 3 + title + 1 + (34 − length).
            // Example: "audio" gives 3 + 5 + 1 + 29 = 38. Titles longer than 30 characters keep 4
            // dashes and run past the width.
            body.Children.Add(new TextBlock
            {
                Text = "── " + title + " " + new string('─', Math.Max(4, 34 - title.Length)),
                Foreground = Ui.B(D), Margin = new Thickness(0, 0, 0, 8),
            });
        }

        /// <summary>
        /// Returns the TextBlock so that callers can update its Text later. NoWrap keeps the fixed
        /// column layout.
        /// </summary>
        TextBlock Line(string text = "", Color? c = null, double size = 13, Thickness? margin = null)
        {
            var lb = new TextBlock
            {
                Text = text, Foreground = Ui.B(c ?? G), FontSize = size,
                Margin = margin ?? new Thickness(0, 1, 0, 1),
                TextWrapping = TextWrapping.NoWrap,
            };
            body.Children.Add(lb);
            return lb;
        }

        /// <summary>
        /// Wraps the bracketed label in a Ui.Click border that runs a. The label turns black on
        /// hover and returns to the accent colour when the pointer leaves.
        /// </summary>
        Border Btn(string text, Action a)
        {
            var lb = new TextBlock { Text = "[ " + text + " ]", Foreground = Ui.B(G) };
            var b = Ui.Click(lb, a, G, null, null, new Thickness(0, 2, 0, 2));
            b.MouseEnter += (_, _) => lb.Foreground = Ui.B(0x000000);
            b.MouseLeave += (_, _) => lb.Foreground = Ui.B(G);
            b.Margin = new Thickness(0, 0, 8, 0);
            return b;
        }

        /// <summary>
        /// Each tuple becomes one button. With MaxWidth 420, long button rows wrap onto further
        /// lines.
        /// </summary>
        WrapPanel Buttons(params (string, Action)[] items)
        {
            var wp = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), MaxWidth = 420 };
            foreach (var (text, a) in items) wp.Children.Add(Btn(text, a));
            body.Children.Add(wp);
            return wp;
        }

        /// <summary>
        /// A full 38-character rule in the dim colour at alpha 160.
        /// </summary>
        void Sep() => body.Children.Add(new TextBlock
        {
            Text = new string('─', 38), Foreground = Ui.B(Ui.A(D, 160)),
            Margin = new Thickness(0, 6, 0, 6),
        });

        /// <summary>
        /// Puts brackets around SysInfo.Bar, which is drawn with '|' and '·'.
        /// </summary>
        static string Bar(double pct, int cells) =>
            "[" + SysInfo.Bar(pct, cells, '|', '·') + "]";

        // ───────── VOLUME ─────────

        void BuildVolume()
        {
            Head(L("audio", "audio"));
            Line("dev  " + Short(Audio.DeviceName, 32), D);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 4), Cursor = Cursors.Hand, Background = Brushes.Transparent };
            var parts = new List<Border>();
            TextBlock? info = null;
            // Segment i is lit when (i+1)*4 ≤ level. Example: level 50 lights 12 segments, because
            // 48 ≤ 50 but 52 is not. Lit segments turn dim when muted. A negative level is
            // reported as no output device. Each call also drives the OSD, including every timer
            // tick.
            void Refresh()
            {
                int v = Audio.Level; bool m = Audio.Muted;
                for (int i = 0; i < parts.Count; i++)
                    parts[i].Background = Ui.B((i + 1) * 4 <= v ? (m ? Ui.A(D, 200) : G) : Ui.A(D, 60));
                // info is assigned after this local function is declared. It is set before the
                // first call, which Every makes at the end of the builder.
                info!.Text = (v < 0 ? L("kein Ausgabegerät", "no output device")
                              : (m ? "muted  " : "vol    ") + v + "%");
                Osd.Volume(t, v, m, false);
            }
            // 25 segments of 4% each cover 0–100.
            for (int i = 0; i < 25; i++)
            {
                // Copied per segment so each click handler keeps its own value. Example: the fifth
                // segment sets 20.
                int level = (i + 1) * 4;
                var seg = new Border { Width = 11, Height = 20, Margin = new Thickness(0, 0, 2, 0) };
                seg.MouseLeftButtonDown += (_, _) => { Audio.Level = level; Refresh(); };
                parts.Add(seg);
                bar.Children.Add(seg);
            }
            body.Children.Add(bar);
            info = Line("", G, 15);
            // Each wheel event changes the volume by 2, whatever its Delta magnitude.
            bar.MouseWheel += (_, e) => { Audio.Change(e.Delta > 0 ? 2 : -2); Refresh(); };
            // Marked Handled so the arrow keys and M are not passed on. Escape still reaches the
            // constructor's handler.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Left || e.Key == Key.Down) { Audio.Change(-5); Refresh(); e.Handled = true; }
                else if (e.Key == Key.Right || e.Key == Key.Up) { Audio.Change(5); Refresh(); e.Handled = true; }
                else if (e.Key == Key.M) { Audio.Muted = !Audio.Muted; Refresh(); e.Handled = true; }
            };

            Buttons(("-5", () => { Audio.Change(-5); Refresh(); }),
                    ("+5", () => { Audio.Change(5); Refresh(); }),
                    (L("stumm", "mute"), () => { Audio.Muted = !Audio.Muted; Refresh(); }),
                    ("0", () => { Audio.Level = 0; Refresh(); }),
                    ("50", () => { Audio.Level = 50; Refresh(); }),
                    ("100", () => { Audio.Level = 100; Refresh(); }));
            Line(L("← → ändern · M stumm · Mausrad", "← → change · M mute · mouse wheel"), D, 11.5, new Thickness(0, 8, 0, 0));
            // The panel closes before the mixer starts, so it does not sit on top of it.
            Buttons((L("mixer", "mixer"), () => { Done(); ShellActions.Run("sndvol.exe"); }));
            // Refreshing every second follows volume changes made outside the panel.
            Every(1.0, Refresh);
        }

        // ───────── RUN ─────────

        internal static string RunHistoryFile => Path.Combine(Backup.DataDir, "run-history.txt");

        /// <summary>
        /// Blank history lines are dropped. A missing or unreadable file leaves the history empty.
        /// </summary>
        void BuildRun()
        {
            Head(L("ausführen", "run"));
            Line(L("programm, ordner, dokument oder internetadresse", "program, folder, document or internet address"), D, 12);

            var hist = new List<string>();
            try { if (File.Exists(RunHistoryFile)) hist = File.ReadAllLines(RunHistoryFile).Where(x => x.Trim().Length > 0).ToList(); } catch { }

            // pos == hist.Count means past the newest entry, which is shown as an empty box.
            int pos = hist.Count;
            var field = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Width = 460 };
            // prompt fest am linken rand, input füllt den rest; FontSize auf dem input
            // allein hebt die Textbox baseline vom prompt ab, deshalb 15 auf beiden
            var prompt = new TextBlock { Text = "run> ", Foreground = Ui.B(G), VerticalAlignment = VerticalAlignment.Center, FontSize = 15 };
            DockPanel.SetDock(prompt, Dock.Left);
            field.Children.Add(prompt);
            // Prefilled with the last command. The Loaded handler selects it, so typing replaces
            // it.
            var box = new TextBox
            {
                Background = Brushes.Transparent, Foreground = Ui.B(G), CaretBrush = Ui.B(G),
                BorderThickness = new Thickness(0), FontFamily = MonoFont, FontSize = 15,
                SelectionBrush = Ui.B(Ui.A(G, 120)),
                Text = hist.LastOrDefault() ?? "",
            };
            field.Children.Add(box);
            body.Children.Add(new Border
            {
                BorderBrush = Ui.B(Ui.A(G, 140)), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = field, Padding = new Thickness(0, 0, 0, 4),
            });
            // The error line wraps within 460 DIP, unlike the other NoWrap lines, so long
            // exception messages stay readable.
            var err = Line("", Ui.C(0xFF4D4D), 12);
            err.TextWrapping = TextWrapping.Wrap;
            err.MaxWidth = 460;
            Line(L("enter = ausführen · strg+umschalt+enter = als admin · ↑↓ verlauf · esc",
                   "enter = run · ctrl+shift+enter = as admin · ↑↓ history · esc"), D, 11.5, new Thickness(0, 6, 0, 0));

            // Empty input does nothing. On failure the message is shown and the text is selected
            // for editing. On success the command moves to the end of the history and only the
            // newest 30 lines are written. Example: 35 entries skip 5.
            void Execute(bool admin)
            {
                string text = box.Text.Trim(); if (text.Length == 0) return;
                string? why = RunCommand(text, admin);
                if (why is not null) { err.Text = why; box.SelectAll(); return; }
                hist.Remove(text); hist.Add(text);
                try { File.WriteAllLines(RunHistoryFile, hist.Skip(Math.Max(0, hist.Count - 30))); } catch { }
                Done();
            }
            box.PreviewKeyDown += (_, e) =>
            {
                // Elevation needs both Ctrl and Shift. Example with history [a,b,c] and pos 3: Up
                // shows c at pos 2, and Down returns to pos 3 with an empty box.
                if (e.Key == Key.Return) { e.Handled = true; Execute(Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); }
                else if (e.Key == Key.Up && hist.Count > 0) { e.Handled = true; pos = Math.Max(0, pos - 1); box.Text = hist[pos]; box.CaretIndex = box.Text.Length; }
                else if (e.Key == Key.Down && hist.Count > 0) { e.Handled = true; pos = Math.Min(hist.Count, pos + 1); box.Text = pos < hist.Count ? hist[pos] : ""; box.CaretIndex = box.Text.Length; }
            };
            // Editing clears a stale error.
            box.TextChanged += (_, _) => err.Text = "";
            Buttons(("ok", () => Execute(false)),
                    (L("als admin", "as admin"), () => Execute(true)),
                    (L("abbrechen", "cancel"), Done));
            Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        }

        /// <summary>
        /// Returns null on success or on a cancelled UAC prompt, otherwise an error message.
        /// Environment variables such as %USERPROFILE% are expanded first.
        /// </summary>
        internal static string? RunCommand(string text, bool admin)
        {
            string expanded = Environment.ExpandEnvironmentVariables(text.Trim());
            string file = expanded, args = "";

            if (expanded.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) file = "https://" + expanded;
            else if (!File.Exists(expanded) && !Directory.Exists(expanded)
                     && !expanded.Contains("://") && !expanded.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                     && !expanded.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase))
            {   // variante: "programm" argumente — datei erst versuchen
                // A leading quoted part becomes the file. Example: "C:\Program Files\x.exe" -v
                // gives file C:\Program Files\x.exe with args -v. Without quotes the split is at
                // the first space, so notepad a.txt gives notepad with a.txt.
                if (expanded.StartsWith("\""))
                {
                    int q = expanded.IndexOf('"', 1);
                    if (q > 0) { file = expanded.Substring(1, q - 1); args = expanded.Substring(q + 1).Trim(); }
                }
                else
                {
                    int sp = expanded.IndexOf(' ');
                    if (sp > 0) { file = expanded.Substring(0, sp); args = expanded.Substring(sp + 1).Trim(); }
                }
            }
            try
            {
                // Shell execution resolves programs, documents and URLs through their
                // associations, and starts them in the user profile folder.
                var psi = new ProcessStartInfo(file, args) { UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
                if (admin) psi.Verb = "runas";
                // The returned Process is disposed at once, because the panel does not track the
                // program it started.
                Process.Start(psi)?.Dispose();
                return null;
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { return null; }  // UAC abgebrochen
            catch (Exception e) { return "\"" + text + "\": " + e.Message; }
        }

        // ───────── NETZ ─────────

        void BuildNet()
        {
            // The rate line and sparkline update each second. The adapter list is built once, when
            // the panel opens.
            Head(L("netzwerk", "network"));
            var rate = Line("", G, 15);
            var spark = Line("", D);
            var down = new Queue<double>();

            var box = new StackPanel();
            body.Children.Add(box);
            var wifi = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            body.Children.Add(wifi);
            var output = Line("", D);
            output.TextWrapping = TextWrapping.Wrap;
            output.MaxWidth = 420;

            Every(1, () =>
            {
                SysInfo.NetRate(out double d, out double u);
                rate.Text = "↓ " + SysInfo.Bytes(d).PadLeft(6) + "/s     ↑ " + SysInfo.Bytes(u).PadLeft(6) + "/s";
                // Keeps the last 40 download samples. They are scaled to the largest one (at least
                // 1, which avoids dividing by zero) as a 0–100 series.
                down.Enqueue(d);
                while (down.Count > 40) down.Dequeue();
                double max = Math.Max(1, down.Max());
                spark.Text = SysInfo.Sparkline(down.Select(v => v / max * 100));
            });

            // One block per adapter from SysInfo.Adapters: first IPv4 address, first gateway, and
            // up to two IPv4 DNS servers. "-" marks a missing value.
            void Refresh()
            {
                box.Children.Clear();
                var up = SysInfo.Adapters().ToList();
                foreach (var nic in up)
                {
                    var ip4 = nic.GetIPProperties();
                    string inet = ip4.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "-";
                    string gw = ip4.GatewayAddresses.FirstOrDefault()?.Address.ToString() ?? "-";
                    string dns = string.Join(" ", ip4.DnsAddresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Take(2));
                    // 2,500,000,000 gives "2.5 Gbit/s". 100,000,000 gives "100 Mbit/s" through
                    // integer division. A speed of 0 or less shows nothing.
                    string spd = nic.Speed > 0 ? (nic.Speed >= 1_000_000_000 ? (nic.Speed / 1e9).ToString("0.#") + " Gbit/s" : (nic.Speed / 1_000_000).ToString() + " Mbit/s") : "";
                    box.Children.Add(new TextBlock { Text = "", Margin = new Thickness(0, 4, 0, 0) });
                    box.Children.Add(new TextBlock { Text = Short(nic.Name.ToLowerInvariant(), 20) + "  " + spd, Foreground = Ui.B(G) });
                    box.Children.Add(new TextBlock { Text = "  inet " + inet + "   gw " + gw, Foreground = Ui.B(D) });
                    if (dns.Length > 0) box.Children.Add(new TextBlock { Text = "  dns  " + dns, Foreground = Ui.B(D) });
                }
                if (up.Count == 0) box.Children.Add(new TextBlock { Text = L("offline – keine Verbindung", "offline – no connection"), Foreground = Ui.B(0xFF3B3B) });
            }
            Refresh();
            BuildWifi(wifi);
            // The network calls run on the thread pool, so the panel stays responsive. Ping sends
            // three probes with a 1500 ms timeout each and shows either the round-trip time or the
            // status. The public-IP lookup adds TLS 1.2 to the process-wide protocol flags. Flush
            // shows only the last line of the ipconfig output.
            Buttons(("ping 1.1.1.1", () => { output.Text = "ping …"; Task.Run(() => { try { var p = new Ping(); var parts = new List<string>(); for (int i = 0; i < 3; i++) { var r = p.Send("1.1.1.1", 1500); parts.Add(r.Status == IPStatus.Success ? r.RoundtripTime + " ms" : r.Status.ToString()); } Out("1.1.1.1: " + string.Join(" · ", parts)); } catch (Exception e) { Out(e.Message); } }); }),
                    (L("öffentliche ip", "public ip"), () => { output.Text = "…"; Task.Run(() => { try { using var wc = new WebClient(); ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; Out("public ip: " + wc.DownloadString("https://api.ipify.org").Trim()); } catch (Exception e) { Out(e.Message); } }); }),
                    ("flush dns", () => Task.Run(() => Out(RunQuiet("ipconfig", "/flushdns").Trim().Split('\n').Last()))),
                    (L("adapter", "adapters"), () => { Done(); ShellActions.Run("ncpa.cpl"); }));

            // Posts to the UI thread, because every caller runs on a pool thread.
            void Out(string s) => Dispatcher.BeginInvoke(new Action(() => output.Text = s));
        }

        void BuildWifi(StackPanel box)
        {
            // Rebuilds the whole Wi-Fi section: null means no adapter, and at most 8 networks are
            // shown. A message starting with "!" is drawn in red as an error.
            void Draw(List<Wlan.Net>? nets, string? msg = null)
            {
                if (askingPassword) return;   // sonst wirft die Scan-Schleife das eingetippte PW weg
                box.Children.Clear();
                box.Children.Add(new TextBlock { Text = "── wlan " + new string('─', 30), Foreground = Ui.B(D), Margin = new Thickness(0, 4, 0, 4) });
                if (nets is null) { box.Children.Add(new TextBlock { Text = L("kein wlan-adapter", "no wi-fi adapter"), Foreground = Ui.B(D) }); return; }
                foreach (var n in nets.Take(8))
                {
                    var rowp = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                    var b = n.Connected ? Btn(L("trennen", "disconnect"), () => { Wlan.Disconnect(); WaitThen(L("getrennt", "disconnected")); })
                                        : Btn(L("verbinden", "connect"), () => Pick(n));
                    b.Margin = new Thickness(8, 0, 0, 0);
                    DockPanel.SetDock(b, Dock.Right);
                    rowp.Children.Add(b);
                    // Signal is shown as four bars from thresholds 75, 50 and 25. Example: 60
                    // gives three bars. A star marks a saved profile that is not connected.
                    string bar = n.Signal >= 75 ? "▂▄▆█" : n.Signal >= 50 ? "▂▄▆ " : n.Signal >= 25 ? "▂▄  " : "▂   ";
                    rowp.Children.Add(new TextBlock
                    {
                        Text = (n.Connected ? "● " : "  ") + Short(n.Ssid, 22).PadRight(22) + " "
                             + bar + " " + n.Signal.ToString().PadLeft(3) + "%"
                             + (n.Secured ? "  🔒" : "") + (n.Profile != null && !n.Connected ? "  ★" : ""),
                        Foreground = Ui.B(n.Connected ? G : Applier.Mix(G, D, 0.4)), VerticalAlignment = VerticalAlignment.Center,
                    });
                    box.Children.Add(rowp);
                }
                if (nets.Count == 0) box.Children.Add(new TextBlock { Text = L("keine netze gefunden", "no networks found"), Foreground = Ui.B(D) });
                if (msg != null) box.Children.Add(new TextBlock { Text = msg, Foreground = Ui.B(msg.StartsWith("!") ? Ui.C(0xFF4D4D) : D), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 440 });
                var wp = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                wp.Children.Add(Btn(L("suchen", "scan"), () => { Wlan.Scan(); WaitThen(L("suche …", "scanning …"), 3500); }));
                wp.Children.Add(Btn(L("wlan-einstellungen", "wi-fi settings"), () => { Done(); ShellActions.Run("ms-settings:network-wifi"); }));
                box.Children.Add(wp);
            }
            // verbinden
            void Pick(Wlan.Net n)
            {
                // A saved profile connects directly. An open network connects without a key. A
                // secured network that is not Personal goes to Settings. Only a secured Personal
                // network asks for a password.
                if (n.Profile != null) { string? e = Wlan.Connect(n.Profile); WaitThen(e == null ? L("verbinde mit ", "connecting to ") + n.Ssid + " …" : "! " + e, 4000); return; }
                if (!n.Personal) { Done(); ShellActions.Run("ms-settings:network-wifi"); return; }   // Unternehmensnetz: 802.1X
                if (!n.Secured) { string? e = Wlan.ConnectNew(n, null); WaitThen(e == null ? L("verbinde …", "connecting …") : "! " + e, 4000); return; }
                // Passwort: direkt im Panel, nicht zum Settings-Dialog verweisen
                askingPassword = true;
                box.Children.Clear();
                box.Children.Add(new TextBlock { Text = "── wlan " + new string('─', 30), Foreground = Ui.B(D), Margin = new Thickness(0, 4, 0, 4) });
                box.Children.Add(new TextBlock { Text = L("passwort für ", "password for ") + n.Ssid + ":", Foreground = Ui.B(G) });
                var pw = new PasswordBox
                {
                    Background = Brushes.Transparent, Foreground = Ui.B(G), CaretBrush = Ui.B(G),
                    BorderBrush = Ui.B(Ui.A(G, 140)), BorderThickness = new Thickness(0, 0, 0, 1),
                    FontFamily = MonoFont, FontSize = 14, Margin = new Thickness(0, 4, 0, 4), Width = 300,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                };
                box.Children.Add(pw);
                // Enter = verbinden, Esc = abbrechen
                pw.PreviewKeyDown += (_, e2) =>
                {
                    if (e2.Key == Key.Return) { e2.Handled = true; Go(); }
                    else if (e2.Key == Key.Escape) { e2.Handled = true; askingPassword = false; WaitThen("", 1500); }
                };
                // The flag is cleared before WaitThen so that its Draw is no longer blocked. The
                // box is cleared once the password has been passed on.
                void Go()
                {
                    askingPassword = false;
                    string? e = Wlan.ConnectNew(n, pw.Password);
                    pw.Clear();
                    WaitThen(e == null ? L("verbinde mit ", "connecting to ") + n.Ssid + " …" : "! " + e, 5000);
                }
                var row = new WrapPanel();
                row.Children.Add(Btn("ok", Go));
                row.Children.Add(Btn(L("abbrechen", "cancel"), () => { askingPassword = false; WaitThen("", 1500); }));
                box.Children.Add(row);
                pw.Focus();
            }
            // A non-null msg, even an empty one, redraws at once with that message. After delayMs
            // the list is read again on a pool thread and redrawn without a message, which removes
            // the message. Example: after a connect, the status line stays 4 s.
            void WaitThen(string? msg = null, int delayMs = 1500)
            {
                if (msg != null) Draw(Wlan.Available ? Wlan.Networks() : null, msg);
                Task.Delay(delayMs).ContinueWith(_ => { var n = Wlan.Available ? Wlan.Networks() : null; Dispatcher.BeginInvoke(new Action(() => Draw(n))); });
            }
            // Shows the cached list at once, starts a scan in the background, and redraws after
            // 3.5 s to pick up its results.
            Draw(Wlan.Available ? Wlan.Networks() : null);
            Task.Run(() => Wlan.Scan());
            WaitThen(null, 3500);

            // alle 6 s neu einlesen, außer während der Passworteingabe
            var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            // Networks are read off the UI thread. The timer goes into timers so Closed stops it.
            tick.Tick += (_, _) =>
            {
                if (!askingPassword)
                Task.Run(() => { var n = Wlan.Available ? Wlan.Networks() : null; Dispatcher.BeginInvoke(new Action(() => Draw(n))); });
            };
            tick.Start();
            timers.Add(tick);
        }

        // Läuft außerhalb des UI-Threads.
        internal static string RunQuiet(string exe, string args)
        {
            try
            {
                // Standard output is redirected with no console window, and decoded with the OEM
                // code page of the current culture.
                var si = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                // Konsolen-Ausgabe ist auf deutschen Windows CP850 — Encoding.Default (ANSI) raet falsch
                si.StandardOutputEncoding = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                using var p = Process.Start(si)!;
                // Reads until the stream closes, then waits at most 5 s for the exit. On any
                // exception the message is returned as the result, so callers always get a string.
                string all = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                return all;
            }
            catch (Exception e) { return e.Message; }
        }

        // ───────── SYSTEM ─────────

        void BuildSys()
        {
            // The upper lines refresh every second. The process table refreshes every 2 s below
            // the PID/NAME/CPU%/MEM header.
            Head(L("system", "system"));
            var cpu = Line(); var hist = Line("", D);
            var mem = Line();
            var disks = Line();
            var up = Line("", D);
            Line();
            Line("  PID  " + "NAME".PadRight(20) + "  CPU%     MEM", D);
            var rows = new StackPanel(); body.Children.Add(rows);
            var status = Line("", D, 11.5);

            Every(1, () =>
            {
                double c = SysInfo.CpuSample(), m = SysStats.Mem();
                cpu.Text = "cpu  " + Bar(c, 22) + " " + c.ToString("0").PadLeft(3) + "%";
                // The sparkline covers the last 24 samples of the CPU history.
                hist.Text = "     " + SysInfo.Sparkline(SysInfo.CpuHistory.Skip(Math.Max(0, SysInfo.CpuHistory.Count - 24)));
                mem.Text = "mem  " + Bar(m, 22) + " " + m.ToString("0").PadLeft(3) + "%";
                disks.Text = string.Join("\n", SysInfo.Disks().Take(3).Select(d =>
                {
                    // Used share = 100 − free·100/total, with the total forced to at least 1.
                    // Example: 125 GB free of 500 GB gives 75%. The first two characters of the
                    // name, such as "c:", label up to three drives.
                    double u = 100 - d.TotalFreeSpace * 100.0 / Math.Max(1, d.TotalSize);
                    return d.Name.Substring(0, 2).ToLower() + "   " + Bar(u, 22) + " " + u.ToString("0").PadLeft(3) + "%";
                }));
                up.Text = "up " + SysInfo.UptimeText + "   " + SysInfo.Os.ToLowerInvariant();
            });

            // prozessliste: CPU-Deltas brauchen zwei Messungen
            Dictionary<int, TimeSpan>? lastCpu = null; DateTime lastAt = DateTime.Now;
            // busy skips a tick while the previous sample is still running, so slow enumerations
            // cannot overlap. It is cleared on the UI thread after the rows are rebuilt.
            bool busy = false;
            Every(2, () =>
            {
                if (busy) return;
                busy = true;
                // Prozessliste im Hintergrund erheben, Zeilen danach auf dem UI-Thread bauen
                Task.Run(() =>
                {
                    var now = DateTime.Now;
                    var current = new Dictionary<int, TimeSpan>();
                    var info = new List<(int Id, string Name, double Cpu, long Mem)>();
                    // At least 0.2 s, so a very short interval cannot inflate the percentages.
                    double span = Math.Max(0.2, (now - lastAt).TotalSeconds);
                    foreach (var p in Process.GetProcesses())
                    {
                        try
                        {
                            var tt = p.TotalProcessorTime;
                            current[p.Id] = tt;
                            // CPU% = CPU-time delta / wall seconds × 100 / cores. Example: 0.8 s
                            // over 2 s on 4 cores gives 10%. On the first pass, and for new PIDs,
                            // the value is 0.
                            double use = lastCpu is not null && lastCpu.TryGetValue(p.Id, out var prev)
                                ? (tt - prev).TotalSeconds / span * 100 / Environment.ProcessorCount : 0;
                            info.Add((p.Id, p.ProcessName, use, p.WorkingSet64));
                        }
                        catch { try { info.Add((p.Id, p.ProcessName, 0, p.WorkingSet64)); } catch { } }
                        finally { p.Dispose(); }
                    }
                    // Written on the pool thread. busy keeps two samples from using these fields
                    // at once.
                    lastCpu = current; lastAt = now;
                    // The 12 busiest processes by CPU, ties broken by memory.
                    var top = info.OrderByDescending(x => x.Cpu).ThenByDescending(x => x.Mem).Take(12).ToList();

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        busy = false;
                        rows.Children.Clear();
                        foreach (var x in top)
                        {
                            var rowp = new DockPanel();
                            // Copied so each kill button keeps its own row's values.
                            int pid = x.Id; string name = x.Name;
                            var kb = Btn("kill", () => { status.Text = Kill(pid, name); });
                            kb.Margin = new Thickness(8, 0, 0, 0);
                            DockPanel.SetDock(kb, Dock.Right);
                            rowp.Children.Add(kb);
                            rowp.Children.Add(new TextBlock
                            {
                                Text = x.Id.ToString().PadLeft(5) + "  " + Short(x.Name, 20).PadRight(20) + "  " + x.Cpu.ToString("0.0").PadLeft(5) + "  " + SysInfo.Bytes(x.Mem).PadLeft(6),
                                Foreground = Ui.B(x.Cpu > 20 ? Ui.C(0xFFB000) : G), VerticalAlignment = VerticalAlignment.Center,
                            });
                            rows.Children.Add(rowp);
                        }
                        // Shows the process count until a kill result is set. After that, later
                        // refreshes keep the kill message.
                        status.Text = status.Text.Length == 0 ? info.Count + L(" Prozesse", " processes") : status.Text;
                    }));
                });
            });

            Buttons((L("task-manager", "task manager"), () => { Done(); ShellActions.TaskManager(); }),
                    (L("ressourcen", "resources"), () => { Done(); ShellActions.Run("resmon.exe"); }));
        }

        /// <summary>
        /// Lower-case process names that Kill refuses to end.
        /// </summary>
        static readonly string[] Protected =
        {
            "system", "idle", "csrss", "wininit", "winlogon", "lsass", "smss", "services",
            "svchost", "dwm", "fontdrvhost", "registry", "memory compression", "secure system"
        };

        /// <summary>
        /// Returns a status line in every case. The name check ignores case, the panel's own
        /// process is refused, and failures such as access denied come back as text.
        /// </summary>
        internal static string Kill(int pid, string name)
        {
            if (Protected.Contains(name.ToLowerInvariant())) return L("geschützt: ", "protected: ") + name;
            if (pid == Process.GetCurrentProcess().Id) return L("das bin ich", "that's me");
            try { using var p = Process.GetProcessById(pid); p.Kill(); return "killed " + name + " (" + pid + ")"; }
            catch (Exception e) { return "kill " + name + ": " + e.Message; }
        }

        // ───────── KALENDER ─────────

        void BuildCal()
        {
            // This culture sets month and weekday names and the week-number calendar.
            var ci = De ? new System.Globalization.CultureInfo("de-DE") : new System.Globalization.CultureInfo("en-US");
            Head(L("zeit", "time"));
            var big = Line("", G, 38);
            big.FontWeight = FontWeights.Bold;
            var date = Line("", D, 13);
            Line();
            DateTime month = DateTime.Today;
            var cal = new TextBlock { FontSize = 14, Margin = new Thickness(0, 2, 0, 2), LineHeight = 21 };
            body.Children.Add(cal);
            // Redraws the grid for the month held in month, which the buttons change. Each day
            // cell is four characters wide (space, two digits, space), matching the doubled-space
            // header.
            void MonthView()
            {
                cal.Inlines.Clear();
                string ttl = month.ToString("MMMM yyyy", ci).ToLowerInvariant();
                // Centers the title over about 27 columns. Example: a 9-character title is padded
                // to 18, which adds 9 leading spaces.
                cal.Inlines.Add(new Run(ttl.PadLeft((27 + ttl.Length) / 2) + "\n") { Foreground = Ui.B(G) });
                string header = De ? "mo di mi do fr sa so" : "mo tu we th fr sa su";
                cal.Inlines.Add(new Run(" " + header.Replace(" ", "  ") + "\n") { Foreground = Ui.B(D) });
                var first = new DateTime(month.Year, month.Month, 1);
                // Shifts DayOfWeek so that Monday is column 0 and Sunday is column 6.
                int lead = ((int)first.DayOfWeek + 6) % 7;
                cal.Inlines.Add(new Run(new string(' ', lead * 4)));
                int days = DateTime.DaysInMonth(month.Year, month.Month);
                for (int d = 1; d <= days; d++)
                {
                    bool today = month.Year == DateTime.Today.Year && month.Month == DateTime.Today.Month && d == DateTime.Today.Day;
                    // Columns 5 and 6 are Saturday and Sunday. Example: with lead 2, day 5 lands
                    // in column 6, and (2+5)%7 == 0 breaks the line after it.
                    bool weekend = (lead + d - 1) % 7 >= 5;
                    string cell = d.ToString().PadLeft(2);
                    cal.Inlines.Add(new Run(" "));
                    // Today's cell is drawn inverted: black text on the accent colour.
                    cal.Inlines.Add(new Run(cell)
                    {
                        Foreground = Ui.B(today ? Ui.C(0x000000) : (weekend ? D : G)),
                        Background = today ? Ui.B(G) : null,
                    });
                    cal.Inlines.Add(new Run(" "));
                    if ((lead + d) % 7 == 0 && d < days) cal.Inlines.Add(new Run("\n"));
                }
            }
            MonthView();
            Buttons(("<", () => { month = month.AddMonths(-1); MonthView(); }),
                    (L("heute", "today"), () => { month = DateTime.Today; MonthView(); }),
                    (">", () => { month = month.AddMonths(1); MonthView(); }));

            // Mitteilungen: die letzten aus dem Verlauf
            Sep();
            // Shows the first five entries with the full count in brackets. The title falls back
            // to the body, then to empty.
            var hist = Notify.History.Take(5).ToList();
            Line(L("mitteilungen", "notifications") + (hist.Count > 0 ? " (" + Notify.History.Count + ")" : ""), D);
            if (hist.Count == 0) Line("  " + L("keine", "none"), Ui.A(D, 200));
            foreach (var h in hist)
                Line("  " + h.When.ToString("HH:mm") + "  " + Short((h.App ?? "").ToLowerInvariant(), 10).PadRight(10) + "  " + Short(h.Title ?? h.Body ?? "", 26), G);
            // Clearing the history also closes the panel.
            if (hist.Count > 0) Buttons((L("leeren", "clear"), () => { Notify.ClearHistory(); Done(); }));

            Sep();
            var up = Line("", D);

            Every(1, () =>
            {
                var n = DateTime.Now;
                big.Text = n.ToString("HH:mm:ss");
                // Week number with Monday as first day and the first four-day week rule.
                int kw = ci.Calendar.GetWeekOfYear(n, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                date.Text = n.ToString(De ? "dddd, d. MMMM yyyy" : "dddd, MMMM d yyyy", ci).ToLowerInvariant()
                          + L("  · kw ", "  · wk ") + kw;
                up.Text = "uptime " + SysInfo.UptimeText + "   utc " + DateTime.UtcNow.ToString("HH:mm");
            });
        }

        // ───────── ENERGIE ─────────

        static bool? hib;
        /// <summary>
        /// Read once and cached for the process lifetime. A missing value defaults to 0 and counts
        /// as off, as does a failed registry read.
        /// </summary>
        static bool Hibernate
        {
            get
            {
                if (hib is not null) return hib.Value;
                try { hib = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled", 0) is int i && i == 1; }
                catch { hib = false; }
                return hib.Value;
            }
        }

        void BuildPower()
        {
            Head(L("energie", "power"));
            var list = new StackPanel();
            body.Children.Add(list);
            // A row with a confirm text opens the Confirm view. Without one, the panel closes
            // first and then runs the action.
            void Row(string key, string text, Action a, string? confirm = null)
            {
                var tb = new TextBlock
                { Text = " > " + text.PadRight(26) + key, Foreground = Ui.B(G), FontSize = 14 };
                void Fire()
                {
                    if (confirm is null) { Done(); a(); }
                    else Confirm(confirm, a);
                }
                var b = Ui.Click(tb, Fire, G, null, null, new Thickness(2, 4, 8, 4));
                b.MouseEnter += (_, _) => tb.Foreground = Ui.B(0x000000);
                b.MouseLeave += (_, _) => tb.Foreground = Ui.B(G);
                list.Children.Add(b);
            }
            Row("[l]", L("sperren", "lock"), ShellActions.Lock);
            Row("[s]", L("energie sparen", "sleep"), ShellActions.Sleep);
            if (Hibernate) Row("[h]", L("ruhezustand", "hibernate"), () => ShellActions.Run("shutdown.exe", "/h"));
            Row("[o]", L("abmelden", "sign out"), () => ShellActions.Run("shutdown.exe", "/l"), L("abmelden?", "sign out?"));
            Row("[r]", L("neu starten", "restart"), () => ShellActions.Run("shutdown.exe", "/r /t 0"), L("neu starten?", "restart?"));
            Row("[p]", L("herunterfahren", "shut down"), () => ShellActions.Run("shutdown.exe", "/s /t 0"), L("herunterfahren?", "shut down?"));
            list.Children.Add(new TextBlock { Text = new string('─', 38), Foreground = Ui.B(Ui.A(D, 160)), Margin = new Thickness(0, 6, 0, 6) });
            Row("", L("winmorph (looks)", "winmorph (looks)"), ShellActions.WinMorphApp);
            Row("", L("original-windows zurück", "restore original windows"), ShellActions.Restore);

            // Shown only when SysStats.Battery reports a battery. Red means below 20% and not
            // charging.
            if (SysStats.Battery(out int p, out bool ch))
                Line((ch ? L("netzteil · ", "plugged in · ") : L("akku · ", "battery · ")) + p + "%  " + Bar(p, 20), p < 20 && !ch ? Ui.C(0xFF3B3B) : D, 13, new Thickness(0, 10, 0, 0));
            Line(L("taste drücken: l s o r p", "press a key: l s o r p"), D, 11.5, new Thickness(0, 8, 0, 0));
            // L and S act at once, and H acts only when hibernation is enabled. O, R and P go
            // through Confirm. This handler stays attached during confirmation, where the
            // confirming guard ignores repeats.
            PreviewKeyDown += (s, e) =>
            {
                switch (e.Key)
                {
                    case Key.L: Done(); ShellActions.Lock(); break;
                    case Key.S: Done(); ShellActions.Sleep(); break;
                    case Key.H: if (Hibernate) { Done(); ShellActions.Run("shutdown.exe", "/h"); } break;
                    case Key.O: Confirm(L("abmelden?", "sign out?"), () => ShellActions.Run("shutdown.exe", "/l")); break;
                    case Key.R: Confirm(L("neu starten?", "restart?"), () => ShellActions.Run("shutdown.exe", "/r /t 0")); break;
                    case Key.P: Confirm(L("herunterfahren?", "shut down?"), () => ShellActions.Run("shutdown.exe", "/s /t 0")); break;
                }
            };
        }

        /// <summary>
        /// Replaces the whole body with the question. confirming makes a second request return
        /// early, so views and key handlers do not stack.
        /// </summary>
        void Confirm(string question, Action a)
        {
            if (confirming) return;
            confirming = true;
            body.Children.Clear();
            Head(L("bestätigen", "confirm"));
            Line(question, Ui.C(0xFFB000), 16);
            Line(L("offene programme werden geschlossen. ungespeichertes geht verloren.",
                   "open programs will close. unsaved work is lost."), D, 12);
            Buttons((L("ja [y]", "yes [y]"), () => { Done(); a(); }),
                    (L("nein [n]", "no [n]"), Done));
            // y/z/j/enter = ja, n = nein
            PreviewKeyDown += (_, e) =>
            {
                // Y, Z, J or Enter confirm and N cancels. The panel closes before the action runs.
                if (e.Key == Key.Y || e.Key == Key.Z || e.Key == Key.J || e.Key == Key.Return)
                { e.Handled = true; Done(); a(); }
                else if (e.Key == Key.N) { e.Handled = true; Done(); }
            };
        }

        /// <summary>
        /// Truncates to n characters including the ellipsis. Example: "abcdefgh" with n 5 gives
        /// "abcd…". Null and empty give "".
        /// </summary>
        static string Short(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n - 1) + "…");
    }
}
