/*
 * A keyboard-driven launcher window that ranks suggestions on every keystroke and runs the
 * highlighted one when Enter is pressed. Suggestions can be app matches, registered commands,
 * shell fallbacks, web searches or AI questions; when there are none, the typed line goes through
 * Execute and Run instead. One table of Cmd entries (name, aliases, German and English
 * description, handler) is read by the dispatcher, the suggestion builder, help and tab
 * completion. Output is appended as coloured runs to a single TextBlock and trimmed to roughly 700
 * lines, and background work marshals its lines back through the Dispatcher. Shared state includes
 * the current folder, the history, a single running child process and a pending yes/no callback
 * that takes over the next entered line; Open positions and shows the window, and SafeHide hides
 * it and raises Hidden once per opening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinMorph.Core;
using WinMorph.Live;

namespace WinMorph.Shell
{
    /// <summary>A black console over the desktop. Type an app name and hit ENTER to launch it,
    /// `!cmd` for a real command, `?question` for ChatGPT, `=2+2` to calculate. esc hides it again.</summary>
    public sealed class HackerConsole : Window
    {
        /// <summary>
        /// Raised by SafeHide right after hiding; the closing flag makes it fire at most once
        /// between two calls to Open.
        /// </summary>
        public event Action Hidden;

        private static bool De { get { return Loc.De; } }
        /// <summary>
        /// Picks the German text when De is set and the English text otherwise; every user-facing
        /// message goes through it, so the language follows Loc.De at the moment of printing.
        /// </summary>
        private static string L(string de, string en) { return De ? de : en; }

        private readonly ShellTheme t;
        /// <summary>
        /// Callback that supplies the current open windows; Windows calls it to number them, and
        /// WinAct calls it only when no numbered list exists yet.
        /// </summary>
        private readonly Func<List<WinInfo>> windows;
        private readonly ScrollViewer scroll;
        private readonly TextBox input;
        private readonly TextBlock prompt, hints, clock;
        /// <summary>
        /// The whole scrollback lives in this one TextBlock as Run and LineBreak inlines; Print
        /// appends to it and drops inlines from the front.
        /// </summary>
        private readonly TextBlock output = new TextBlock();

        private readonly List<string> history = new List<string>();
        /// <summary>
        /// -1 means history is not being browsed; otherwise it indexes history, where the value
        /// history.Count stands for the empty line after the newest entry.
        /// </summary>
        private int histPos = -1;
        /// <summary>
        /// Running estimate of printed lines, which Print counts by embedded newlines; once it
        /// passes 700, Print starts dropping the oldest inlines.
        /// </summary>
        private int lineCount;
        /// <summary>
        /// The single child process started by Shell. It is set only after a successful start and
        /// cleared in its Exited handler; while it is non-null, Shell refuses new commands and
        /// ctrl+C kills it.
        /// </summary>
        private Process running;
        /// <summary>
        /// While set, Execute hands the next entered line to this callback instead of running it,
        /// the prompt shows "? " and the suggestion list stays empty.
        /// </summary>
        private Action<string> answer;               // pending y/n confirmation
        /// <summary>
        /// closing is set by SafeHide and cleared by Open, so Esc and Deactivated together cannot
        /// hide twice; bannerShown makes the banner appear only on the first Open.
        /// </summary>
        private bool closing, bannerShown;
        /// <summary>
        /// Non-null means a Tab cycle is in progress; the TextChanged handler keeps it only while
        /// the text equals one of its entries.
        /// </summary>
        private List<string> tabList;                // tab-completion cycle
        private int tabIndex;
        private string tabBase;
        private readonly List<Cmd> cmds = new List<Cmd>();
        /// <summary>
        /// The snapshot numbered by the last 'windows' command; focus, min, max and closewin index
        /// it by the printed 1-based number, even if windows have opened or closed since.
        /// </summary>
        private List<WinInfo> wins = new List<WinInfo>();
        /// <summary>
        /// Ranked candidates from Resolve for the current input; sel indexes them, and Enter or a
        /// click runs cands[sel].
        /// </summary>
        private List<Cand> cands = new List<Cand>();
        private int sel;
        /// <summary>
        /// Caps both the rows drawn and the range the arrow keys cycle through, so candidates past
        /// the seventh are kept in cands but cannot be selected.
        /// </summary>
        private const int MaxSuggest = 7;

        private System.Windows.Media.Color G { get { return t.Accent; } }                     // the theme's accent colour
        /// <summary>
        /// Dim foreground from the theme, used for hints, status lines and other secondary text.
        /// </summary>
        private System.Windows.Media.Color D { get { return t.BarFgDim; } }
        /// <summary>
        /// Fixed colours that do not follow the theme: White for echoed input and headings, Amber
        /// for warnings and confirmations, Red for errors, Cyan for keys and folder names.
        /// </summary>
        private static readonly Color White = Color.FromRgb(216, 255, 224), Amber = Color.FromRgb(255, 176, 0),
            Red = Color.FromRgb(255, 77, 77), Cyan = Color.FromRgb(0, 229, 255);
        private static readonly FontFamily Mono = new FontFamily("Consolas");
        /// <summary>
        /// Commands that need an argument. Resolve offers them as candidates only once text follows
        /// the name, so typing "ping" alone does not offer an empty ping as the top row.
        /// </summary>
        private static readonly HashSet<string> NeedsArgs = new HashSet<string>(
            new[] { "open", "ping", "dns", "kill", "find", "hash", "edit", "calc", "note", "timer",
                    "focus", "min", "max", "closewin", "web", "sh", "ps1", "ask", "cat" }, StringComparer.OrdinalIgnoreCase);
        // common alternate names so 'calc' also finds Rechner and vice versa
        private static readonly Dictionary<string, string[]> Synonyms = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["calc"] = new[] { "rechner", "calculator" }, ["calculator"] = new[] { "rechner" }, ["rechner"] = new[] { "calculator" },
            ["notepad"] = new[] { "editor", "notepad" }, ["editor"] = new[] { "notepad" },
            ["cmd"] = new[] { "eingabeaufforderung", "command prompt" }, ["powershell"] = new[] { "windows powershell", "powershell" },
            ["settings"] = new[] { "einstellungen" }, ["einstellungen"] = new[] { "settings" },
            ["taskmgr"] = new[] { "task-manager", "task manager" }, ["photos"] = new[] { "fotos" }, ["fotos"] = new[] { "photos" },
            ["store"] = new[] { "microsoft store" }, ["snip"] = new[] { "snipping tool", "ausschneiden" },
            ["camera"] = new[] { "kamera" }, ["kamera"] = new[] { "camera" }, ["mail"] = new[] { "outlook", "mail" },
            ["word"] = new[] { "word" }, ["excel"] = new[] { "excel" }, ["vscode"] = new[] { "visual studio code" },
            ["clock"] = new[] { "uhr", "clock" }, ["uhr"] = new[] { "clock" }, ["paint"] = new[] { "paint" },
            ["terminal"] = new[] { "terminal" },
        };

        /// <summary>
        /// Builds the layout from top to bottom: a header with user@host and a clock, the scrolling
        /// output, and a bottom stack holding the input row, suggestion rows and hints. The event
        /// hooks and the command table are set up last.
        /// </summary>
        public HackerConsole(ShellTheme theme, Func<List<WinInfo>> windows)
        {
            t = theme;
            this.windows = windows;
            WindowStyle = WindowStyle.None;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Background = Ui.B(0x000000);
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Consolas");
            FontSize = 14;
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            // The window is parked far off screen with a default size; Open computes the real
            // position and size from the monitor before showing it.
            Left = -20000; Top = -20000;
            Width = 900; Height = 520;

            var root = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
            clock = new TextBlock { Foreground = Ui.B(D), FontFamily = Mono };
            DockPanel.SetDock(clock, Dock.Right);
            root.Children.Add(clock);
            root.Children.Add(new TextBlock
            {
                Text = "winmorph-sh  ·  " + User + "@" + Host + "  ·  " + L("esc schließt · help zeigt alles", "esc closes · help lists everything"),
                Foreground = Ui.B(D), FontFamily = Mono,
            });
            var bar = new Border { Child = root,
                BorderBrush = Ui.B(Ui.A(G, 90)), BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(bar, Dock.Top);

            output.FontFamily = Mono; output.FontSize = 14; output.Foreground = Ui.B(G);
            output.TextWrapping = TextWrapping.Wrap; output.Margin = new Thickness(14, 8, 14, 4);
            output.LineHeight = 19;
            scroll = new ScrollViewer { Content = output, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };

            prompt = new TextBlock { Foreground = Ui.B(G), VerticalAlignment = VerticalAlignment.Center,
                FontFamily = Mono, FontSize = 15 };
            input = new TextBox
            {
                Background = Brushes.Transparent, Foreground = Ui.B(White), CaretBrush = Ui.B(G),
                BorderThickness = new Thickness(0), FontFamily = new FontFamily("Consolas"), FontSize = 15,
                VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
            };
            input.SelectionBrush = Ui.B(Ui.A(G, 120));
            var inputRow = new DockPanel { Margin = new Thickness(14, 4, 14, 2) };
            DockPanel.SetDock(prompt, Dock.Left);
            inputRow.Children.Add(prompt);
            inputRow.Children.Add(input);

            hints = new TextBlock { FontFamily = Mono, Foreground = Ui.B(D),
                Margin = new Thickness(14, 0, 14, 8), TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12.5 };

            var bottom = new StackPanel();
            bottom.Children.Add(new Border { Height = 1, Background = Ui.B(Ui.A(G, 60)) });
            // suggest is null until BuildSuggest runs, so it has to run before the panel is added
            // to bottom; RefreshSuggest also returns early while it is null.
            BuildSuggest();
            bottom.Children.Add(inputRow);
            bottom.Children.Add(suggest);
            bottom.Children.Add(hints);
            DockPanel.SetDock(bottom, Dock.Bottom);

            var card = new DockPanel();
            card.Children.Add(bar);
            card.Children.Add(bottom);
            // A DockPanel gives the remaining space to its last child, so scroll is added after
            // the docked bar and bottom and fills the middle.
            card.Children.Add(scroll);
            var frame = new Border { Child = card, BorderBrush = Ui.B(Ui.C(0x808080, 70)), BorderThickness = new Thickness(1) };
            TextElement.SetFontFamily(frame, new FontFamily("Consolas"));
            TextElement.SetFontSize(frame, 14);
            Content = frame;

            input.PreviewKeyDown += OnKey;
            // Any edit that does not land exactly on an entry of the Tab list ends the cycle. The
            // highlight returns to the top row, and suggestions and hints are rebuilt on every
            // keystroke.
            input.TextChanged += (_, __) => { if (tabList == null || !tabList.Contains(input.Text)) tabList = null; sel = 0; RefreshSuggest(); UpdateHints(); };
            // Losing activation hides the console, so clicking another window dismisses it just
            // like Esc.
            Deactivated += (_, __) => SafeHide();
            RenderGuard.Watch(this);
            SourceInitialized += (_, __) =>
            {
                // Once a window handle exists, DWM is asked not to round the corners; the 4 is the
                // byte size of the int passed by reference.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int on = W32.DWMWCP_DONOTROUND;
                W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref on, 4);
            };
            // Ticks every second but writes the time only while the window is visible; Open also
            // sets the time at once so it is never stale when the window appears.
            new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
                (_, __) => { if (IsVisible) clock.Text = DateTime.Now.ToString("HH:mm:ss"); }, Dispatcher);
            // Register fills cmds before anything reads it, including Resolve, help and the
            // dispatcher.
            Register();
            UpdatePrompt();
        }

        /// <summary>
        /// False in the short span after SafeHide has set closing, even if the window still reports
        /// being visible.
        /// </summary>
        public bool IsOpen { get { return IsVisible && !closing; } }

        /// <summary>
        /// Sizes the window to 62% of the work-area width, clamped to 760..1180, and 60% of its
        /// height, clamped to 420..720, then centres it horizontally at the top of the monitor
        /// under the cursor. For example, a 1920x1040 work area at scale 1 gives a width of 1190.4
        /// capped to 1180, a height of 624 and a left edge of (1920-1180)/2 = 370.
        /// </summary>
        public void Open(string text = null)
        {
            closing = false;
            var m = W32.Monitor(W32.MonitorAtCursor(), out double sc);
            // The work-area bounds come in physical pixels; dividing by the returned scale
            // converts them to the device-independent units that Left, Top, Width and Height use.
            double left = m.rcWork.Left / sc, top = m.rcWork.Top / sc;
            double w = (m.rcWork.Right - m.rcWork.Left) / sc, h = (m.rcWork.Bottom - m.rcWork.Top) / sc;
            Width = Math.Min(1180, Math.Max(760, w * 0.62));
            Height = Math.Min(720, Math.Max(420, h * 0.6));
            Left = left + (w - Width) / 2;
            Top = top;
            if (!IsVisible) Show();
            Activate();
            // Activate is backed by SetForegroundWindow on the raw handle, and both logical and
            // keyboard focus go to the input box so typing lands there immediately.
            W32.SetForegroundWindow(new WindowInteropHelper(this).Handle);
            input.Focus(); Keyboard.Focus(input);
            if (!bannerShown) { bannerShown = true; Banner(); }
            // Prefilled text puts the caret at the end, and the TextChanged handler then builds
            // suggestions for it as if it had been typed.
            if (!string.IsNullOrEmpty(text)) { input.Text = text; input.CaretIndex = text.Length; }
            clock.Text = DateTime.Now.ToString("HH:mm:ss");
            // The drop-in slide runs only when RenderGuard does not report software rendering; the
            // frame starts 18 units higher and eases to 0 over 120 ms.
            if (!RenderGuard.Software && Content is FrameworkElement fe)        // quick dropdown
            {
                var slide = new TranslateTransform(0, -18);
                fe.RenderTransform = slide;
                slide.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(120)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            ScrollEnd();
        }

        public void SafeHide()
        {
            // Hiding is idempotent: a second call during the same opening does nothing. Exceptions
            // from Hide are swallowed so that Hidden still fires.
            if (closing || !IsVisible) return;
            closing = true;
            try { Hide(); } catch { }
            Hidden?.Invoke();
        }

        /// <summary>Fills the console with a sample session: banner, neofetch and a typed line.</summary>
        public void PreviewFill()
        {
            // Marks the banner as shown so that a later Open does not print it a second time on
            // top of the sample session.
            bannerShown = true;
            Banner();
            Print(PromptText + "neofetch", White);
            Neofetch();
            input.Text = "fire";
            clock.Text = DateTime.Now.ToString("HH:mm:ss");
            UpdateHints();
        }

        // ---- output ----
        private void Print(string text, Color? c = null)
        {
            // Each call adds exactly one Run followed by a LineBreak, and newlines inside the text
            // count as extra lines; for example, "a\nb" adds 2 to lineCount.
            output.Inlines.Add(new Run(text) { Foreground = Ui.B(c ?? G) });
            output.Inlines.Add(new LineBreak());
            lineCount += 1 + text.Count(ch => ch == '\n');
            // Drops the oldest inlines while the estimate exceeds 700 and more than two inlines
            // remain. Each pass removes the first inline, plus a LineBreak if one now comes first,
            // so a Run and its break leave together.
            while (lineCount > 700 && output.Inlines.Count > 2)
            {
                var first = output.Inlines.FirstInline;
                // Only Runs subtract from the estimate, so lines built by PrintParts out of
                // several Runs reduce it once per Run.
                if (first is Run r) lineCount -= 1 + r.Text.Count(ch => ch == '\n');
                output.Inlines.Remove(first);
                if (output.Inlines.FirstInline is LineBreak) output.Inlines.Remove(output.Inlines.FirstInline);
            }
            ScrollEnd();
        }

        /// <summary>
        /// Builds one visual line out of several coloured segments; it always counts as a single
        /// line and never triggers trimming.
        /// </summary>
        private void PrintParts(params (string text, Color c)[] parts)
        {
            foreach (var (text, c) in parts) output.Inlines.Add(new Run(text) { Foreground = Ui.B(c) });
            output.Inlines.Add(new LineBreak());
            lineCount++;
            ScrollEnd();
        }

        private void Async(string text, Color? c = null)
        {
            // Queues the Print on the UI thread; Task.Run bodies and process event handlers use
            // this because inlines may only be touched on the Dispatcher thread, and lines queued
            // by one worker arrive in order.
            Dispatcher.BeginInvoke((Action)(() => Print(text, c)));
        }

        private void ScrollEnd()
        {
            // Runs at Background priority, after pending layout, so ScrollToEnd sees a height that
            // already includes the newly added lines.
            Dispatcher.BeginInvoke((Action)(() => scroll.ScrollToEnd()), DispatcherPriority.Background);
        }

        // ---- prompt ----
        private static string User { get { return Environment.UserName.ToLowerInvariant().Replace(' ', '_'); } }
        private static string Host { get { return Environment.MachineName.ToLowerInvariant(); } }
        /// <summary>
        /// Current folder used by cd, ls, find, cat, Tab path completion, relative paths and
        /// Shell's working directory; it starts at the user profile and changes only through Cd.
        /// </summary>
        private string cwd = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        private string PromptText { get { return User + "@" + Host + ":" + ShortPath(cwd) + "$ "; } }
        /// <summary>
        /// Shows "? " while a confirmation is pending, and the normal user@host:path prompt
        /// otherwise.
        /// </summary>
        private void UpdatePrompt() { prompt.Text = answer != null ? "? " : PromptText; }

        /// <summary>
        /// Replaces the profile prefix with ~, turns backslashes into slashes and keeps only the
        /// last 39 characters behind an ellipsis when the result is longer than 40; with the
        /// profile at C:\Users\me, C:\Users\me\Documents becomes "~/Documents".
        /// </summary>
        private static string ShortPath(string p)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (p.StartsWith(home, StringComparison.OrdinalIgnoreCase)) p = "~" + p.Substring(home.Length);
            p = p.Replace('\\', '/');
            return p.Length > 40 ? "…" + p.Substring(p.Length - 39) : p;
        }

        /// <summary>
        /// Prints the logo in the accent colour, a version and OS line, then two usage lines; it
        /// runs on the first Open or from PreviewFill.
        /// </summary>
        private void Banner()
        {
            string[] logo = { "██╗    ██╗███╗   ███╗", "██║    ██║████╗ ████║", "██║ █╗ ██║██╔████╔██║",
                "██║███╗██║██║╚██╔╝██║", "╚███╔███╔╝██║ ╚═╝ ██║", " ╚══╝╚══╝ ╚═╝     ╚═╝" };
            foreach (string l in logo) Print(" " + l, G);
            Print("");
            PrintParts((" winmorph-sh " + Updater.Version, White), ("  ·  " + SysInfo.Os.ToLowerInvariant(), D));
            Print(L(" App-Namen tippen + Enter = starten · die Liste zeigt, was Enter macht · ↑↓ wählen · 'help' = alle Befehle",
                    " type an app name + enter to launch · the list shows what enter does · ↑↓ choose · 'help' = all commands"), D);
            Print(L(" !befehl = echter cmd-Befehl · '?' + Frage → ChatGPT · =2+2 rechnet", " !command = real cmd command · '?' + question → ChatGPT · =2+2 calculates"), D);
            Print("");
        }

        // ---- input ----
        private void OnKey(object sender, KeyEventArgs e)
        {
            // Handles keys in PreviewKeyDown and marks them handled, so the TextBox never sees
            // Enter, Esc, the arrow keys, Tab or the ctrl shortcuts handled here.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            switch (e.Key)
            {
                case Key.Return:
                    // Enter always goes through RunSelected, which decides between running the
                    // highlighted candidate and handing the raw line to Execute.
                    e.Handled = true; RunSelected();
                    break;
                case Key.Escape:
                    e.Handled = true;
                    // With a question pending, Esc cancels only that question and leaves the
                    // console open; otherwise it hides the console.
                    if (answer != null) { answer = null; UpdatePrompt(); Print(L("abgebrochen", "cancelled"), D); }
                    else SafeHide();
                    break;
                case Key.Up:
                    e.Handled = true;
                    // The arrow keys move the highlight only when there is text, more than one
                    // candidate and no history browsing; once browsing has started, they keep
                    // walking history even though the recalled text has candidates of its own.
                    if (input.Text.Trim().Length > 0 && cands.Count > 1 && histPos < 0) MoveSelection(-1);
                    else History(-1);
                    break;
                case Key.Down:
                    e.Handled = true;
                    if (input.Text.Trim().Length > 0 && cands.Count > 1 && histPos < 0) MoveSelection(1);
                    else History(1);
                    break;
                case Key.Tab:
                    e.Handled = true;
                    // Tab first tries the selected candidate's completion when the line has no
                    // space and no cycle is running. Otherwise it cycles name or path completion;
                    // for example, Tab on "pin" can give "ping ", and a second Tab then completes
                    // paths.
                    if (input.Text.Contains(" ") || tabList != null || !CompleteSelected()) Complete();
                    break;
                case Key.L when ctrl: e.Handled = true; Clear(); break;
                // Applies only when no text is selected, so ctrl+C still copies a selection. It
                // kills the running child process if there is one, and otherwise abandons the
                // typed line with a dim ^C echo.
                case Key.C when ctrl && input.SelectionLength == 0:
                    e.Handled = true;
                    if (running != null) { try { running.Kill(); } catch { } Print("^C", Amber); }
                    else { Print(PromptText + input.Text + "^C", D); input.Text = ""; }
                    break;
            }
        }

        /// <summary>
        /// Moves through history and clamps to 0..Count, where Count is the empty line. With 3
        /// entries, the first Up sets histPos to 3 and then 2 and shows history[2]; a Down then
        /// goes to 3 and clears the input.
        /// </summary>
        private void History(int dir)
        {
            if (history.Count == 0) return;
            if (histPos < 0) histPos = history.Count;
            histPos = Math.Max(0, Math.Min(history.Count, histPos + dir));
            input.Text = histPos < history.Count ? history[histPos] : "";
            input.CaretIndex = input.Text.Length;
        }

        // ---- autocomplete: commands + installed apps ----
        private IEnumerable<string> CommandNames()
        {
            // Yields every command name followed by its aliases, in registration order; Complete
            // relies on these being lowercase.
            return cmds.SelectMany(c => new[] { c.Name }.Concat(c.Alias ?? new string[0]));
        }

        private void UpdateHints()
        {
            string text = input.Text;
            // A pending confirmation overrides all other hints; empty input shows example
            // commands, and any other text shows the key help.
            if (answer != null) { hints.Text = L("antwort eingeben (y/n)", "type your answer (y/n)"); return; }
            if (text.Trim().Length == 0) { hints.Text = L("tipps: neofetch · top · apps · net · wall matrix · timer 5m · ? frage · !ipconfig", "tips: neofetch · top · apps · net · wall matrix · timer 5m · ? question · !ipconfig"); return; }
            hints.Text = L("enter = markierte zeile ausführen · ↑↓ wählen · tab ergänzen · !befehl = cmd · esc schließt",
                                "enter = run the highlighted line · ↑↓ choose · tab completes · !command = cmd · esc closes");
        }

        /// <summary>
        /// The first Tab builds the list of options and later Tabs step through it; any edit that
        /// leaves the list ends the cycle, as the TextChanged handler decides.
        /// </summary>
        private void Complete()
        {
            string text = input.Text;
            if (tabList == null)
            {
                tabIndex = -1;
                int space = text.LastIndexOf(' ');
                // With no space, the command word is completed: command names and aliases by
                // lowercase ordinal prefix first, then catalogue app names by case-insensitive
                // prefix, up to 40 in total.
                if (space < 0)
                {
                    tabBase = "";
                    tabList = CommandNames().Where(n => n.StartsWith(text.ToLowerInvariant())).Distinct()
                        .Concat(AppCatalog.Apps.Where(a => a.Name.StartsWith(text, StringComparison.CurrentCultureIgnoreCase)).Select(a => a.Name))
                        .Take(40).ToList();
                }
                else
                {
                    // With a space, only the last word is completed as a file-system entry, and
                    // tabBase keeps everything up to and including that space.
                    tabBase = text.Substring(0, space + 1);
                    string part = text.Substring(space + 1).Replace('/', '\\');
                    string dir = cwd, prefix = part;
                    int slash = part.LastIndexOf('\\');
                    // When the word has a folder part, that part is resolved against cwd and only
                    // the last segment is matched; "cat docs\re" lists cwd\docs and keeps names
                    // that start with "re", each prefixed with "docs\".
                    if (slash >= 0)
                    {
                        dir = ResolvePath(part.Substring(0, slash + 1));
                        prefix = part.Substring(slash + 1);
                    }
                    try
                    {
                        // Names with spaces are wrapped in quotes and folders get a trailing
                        // backslash, so the next Tab descends into them; any enumeration error
                        // gives an empty list.
                        tabList = Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName)
                            .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Take(60)
                            .Select(n => (slash >= 0 ? part.Substring(0, slash + 1) : "") + (n.Contains(" ") ? "\"" + n + "\"" : n)
                                + (Directory.Exists(Path.Combine(dir, n)) ? "\\" : "")).ToList();
                    }
                    catch { tabList = new List<string>(); }
                }
                // With nothing to offer, the text stays as it is; with several options, the first
                // 30 are printed once, when the cycle starts.
                if (tabList.Count == 0) { tabList = null; return; }
                if (tabList.Count > 1) Print(string.Join("   ", tabList.Take(30)), D);
            }
            var list = tabList;                          // the text change below drops tabList
            // tabIndex starts at -1, so the first Tab picks entry 0; later Tabs wrap around modulo
            // the count.
            tabIndex = (tabIndex + 1) % list.Count;
            input.Text = tabBase + list[tabIndex];
            input.CaretIndex = input.Text.Length;
            // Setting input.Text fired TextChanged, which drops tabList whenever tabBase is not
            // empty; restoring a copy lets the next Tab continue the same cycle.
            tabList = new List<string>(list);
        }

        private void Clear()
        {
            output.Inlines.Clear();
            lineCount = 0;
        }

        // ---- execution ----
        private void Execute(string line)
        {
            // A pending confirmation takes this line. The callback is cleared before it runs, so
            // it can set a new question, and it receives the answer trimmed and lowercased.
            if (answer != null)
            {
                var yn = answer;
                answer = null;
                Print("? " + line, White);
                UpdatePrompt();
                yn(line.Trim().ToLowerInvariant());
                return;
            }
            Print(PromptText + line, White);
            line = line.Trim();
            if (line.Length == 0) return;
            // Only a line that differs from the last history entry is added, so repeating a
            // command does not fill the history with copies.
            if (history.Count == 0 || history[history.Count - 1] != line) history.Add(line);
            histPos = -1;
            // Exceptions from any command handler are printed in red instead of escaping into the
            // key handler.
            try { Run(line); }
            catch (Exception ex) { Print(L("fehler: ", "error: ") + ex.Message, Red); }
            UpdatePrompt();
        }

        /// <summary>
        /// Dispatch order: the prefixes !, ? and = first; then a command or alias matching the
        /// lowercased first word; then an app whose name equals or begins with the whole line; and
        /// finally the line as a cmd command.
        /// </summary>
        private void Run(string line)
        {
            if (line.StartsWith("!"))
            {
                Shell("cmd", line.Substring(1));
                return;
            }
            if (line.StartsWith("?"))
            {
                Ask(line.Substring(1));
                return;
            }
            if (line.StartsWith("="))
            {
                Calc(line.Substring(1));
                return;
            }
            int sp = line.IndexOf(' ');
            string name = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();

            // The first word is lowercased and compared ordinally with names and aliases, so these
            // must be registered in lowercase; when two commands share a name, the earlier
            // registration wins.
            Cmd cmd = cmds.FirstOrDefault(c => c.Name == name || (c.Alias ?? new string[0]).Contains(name));
            if (cmd != null) { cmd.Run(arg); return; }
            // no command with that name: if it's an installed app (or the start of one you typed), launch it
            var match = Intents.Match(line).FirstOrDefault();
            // Only the top Intents match counts, and only if its name equals or begins with the
            // whole typed line, compared case-insensitively; the console then hides after starting
            // the app.
            if (match != null && (match.Name.Equals(line, StringComparison.CurrentCultureIgnoreCase) ||
                match.Name.StartsWith(line, StringComparison.CurrentCultureIgnoreCase)))
            {
                Print("→ " + L("starte ", "starting ") + match.Name, D);
                match.Start();
                SafeHide();
                return;
            }
            Shell("cmd", line);
        }

        private void Shell(string kind, string command)
        {
            // Only one child process at a time: a second command is refused until the first exits
            // or is stopped with ctrl+C.
            if (running != null) { Print(L("es läuft schon ein Befehl – Strg+C bricht ab", "a command is already running – ctrl+c stops it"), Amber); return; }
            // cmd writes its output in the console OEM code page of the current culture, so both
            // output streams are decoded with that encoding.
            Encoding oem = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            // For PowerShell, the output encoding is switched to UTF-8 before the command runs,
            // and double quotes are escaped with a backslash so the command survives being wrapped
            // in -Command "…".
            ProcessStartInfo psi = kind == "ps"
                ? new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
                    "[Console]::OutputEncoding=[Text.Encoding]::UTF8; " + command.Replace("\"", "\\\"") + "\"")
                    { StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 }
                : new ProcessStartInfo("cmd.exe", "/d /s /c \"" + command + "\"")
                    { StandardOutputEncoding = oem, StandardErrorEncoding = oem };
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            // Standard input is redirected and closed right after the start, so a command that
            // waits for input reads end-of-file instead of blocking forever.
            psi.RedirectStandardOutput = psi.RedirectStandardError = psi.RedirectStandardInput = true;
            psi.WorkingDirectory = Directory.Exists(cwd) ? cwd : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Standard output lines print in the accent colour and standard error lines in red,
            // each passed through Async; a null Data marks the end of a stream and is skipped.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) Async(e.Data, G); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Async(e.Data, Red); };
            // Exited fires off the UI thread; the cleanup is marshalled so that running is cleared
            // on the UI thread. Only a nonzero exit code is printed, and a failing ExitCode read
            // counts as 0.
            p.Exited += (_, __) => Dispatcher.BeginInvoke((Action)(() =>
                {
                    int code = 0;
                    try { code = p.ExitCode; } catch { }
                    if (code != 0) Print("[exit " + code + "]", D);
                    running = null;
                    p.Dispose();
                }));
            try
            {
                p.Start(); p.StandardInput.Close();
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // running is set only after Start succeeds, so a failed launch prints its message
                // and leaves the console free for the next command.
                running = p;
            }
            catch (Exception ex) { Print(ex.Message, Red); }
        }

        /// <summary>
        /// Prints the question with a default of no and installs a one-shot answer handler; y, yes,
        /// j and ja run the action, and any other reply prints a cancellation.
        /// </summary>
        private void Confirm(string question, Action yes)
        {
            Print(question + " [y/N]", Amber);
            answer = a =>
            {
                if (a == "y" || a == "yes" || a == "j" || a == "ja") yes();
                else Print(L("abgebrochen", "cancelled"), D);
            };
            UpdatePrompt();
            UpdateHints();
        }

        // ---- command implementations ----
        private string ResolvePath(string p)
        {
            // Trims whitespace and surrounding quotes; empty input or "~" means the user profile,
            // so "cd" with no argument goes home.
            p = (p ?? "").Trim().Trim('"');
            if (p.Length == 0 || p == "~") return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // "~/x" becomes the profile plus "/x"; slashes then become backslashes and %VARIABLES%
            // are expanded.
            if (p.StartsWith("~")) p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p.Substring(1);
            p = Environment.ExpandEnvironmentVariables(p.Replace('/', '\\'));
            // A bare drive such as "d:" gets a backslash so it means the drive root, not that
            // drive's current folder.
            if (p.Length == 2 && p[1] == ':') p += "\\";
            // Relative paths are resolved against cwd. If GetFullPath throws, the expanded text is
            // returned as it is, and the callers' Exists checks then report it as not found.
            try { return Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(cwd, p)); }
            catch { return p; }
        }

        /// <summary>
        /// Aliases are passed as params, so a command with none gets an empty array.
        /// </summary>
        private void Add(string name, string de, string en, Action<string> run, params string[] alias)
        {
            cmds.Add(new Cmd { Name = name, De = de, En = en, Run = run, Alias = alias });
        }

        /// <summary>
        /// Registration order sets the order of 'help', of the command prefix suggestions in
        /// Resolve and of Tab completion for command names.
        /// </summary>
        private void Register()
        {
            Add("help", "alle Befehle", "all commands", _ => Help(), "hilfe", "man");
            Add("clear", "Bildschirm leeren", "clear the screen", _ => Clear(), "cls");
            Add("exit", "Terminal schließen", "close the terminal", _ => SafeHide(), "quit");

            Add("apps", "Apps auflisten [filter]", "list apps [filter]", Apps, "programs");
            Add("open", "App, Datei, Ordner oder URL öffnen", "open app, file, folder or URL", OpenTarget, "run", "start", "xdg-open");
            Add("neofetch", "Systeminfo mit Logo", "system info with logo", _ => Neofetch(), "fetch", "sysinfo", "info");
            Add("top", "Prozesse nach CPU/RAM", "processes by CPU/RAM", _ => TopCmd(), "htop");
            Add("ps", "Prozesse [filter]", "processes [filter]", Ps);
            Add("kill", "Prozess beenden (pid oder name)", "end a process (pid or name)", Kill, "pkill", "taskkill");
            Add("sys", "System-Monitor öffnen", "open system monitor", _ => Panel("sys"), "monitor");
            Add("net", "Netzwerk-Panel öffnen", "open network panel", _ => Panel("net"), "network");
            Add("vol", "Lautstärke [0-100|up|down|mute]", "volume [0-100|up|down|mute]", Vol, "volume", "sound");
            Add("power", "Energie-Menü", "power menu", _ => Panel("power"), "pwr");
            Add("cal", "Kalender", "calendar", _ => Panel("cal"), "date-panel");

            Add("ip", "Netzwerkadressen", "network addresses", _ => Ip(), "ifconfig", "ipconfig");
            Add("myip", "öffentliche IP", "public IP", _ => Fetch("https://api.ipify.org", "public ip: "));
            Add("ping", "ping <host> [anzahl]", "ping <host> [count]", Ping);
            Add("dns", "DNS-Auflösung <host>", "DNS lookup <host>", Dns, "nslookup", "host");
            Add("wifi", "WLAN: wifi · wifi connect <name> · wifi off", "Wi-Fi: wifi · wifi connect <name> · wifi off", Wifi, "wlan");
            // The city is escaped into the request path, and the reply language follows the
            // console language; an empty city leaves the location to the service.
            Add("weather", "Wetter [stadt]", "weather [city]", p => Fetch("https://wttr.in/" + Uri.EscapeDataString(p) + "?format=%l:+%c+%t+(feels+%f)+%w+%h&lang=" + (De ? "de" : "en"), ""), "wetter");

            Add("df", "Laufwerke", "drives", _ => Df(), "disks");
            Add("uptime", "Laufzeit", "uptime", _ => Print("up " + SysInfo.UptimeText));
            Add("whoami", "Benutzer", "user", _ => Print(Environment.UserDomainName.ToLowerInvariant() + "\\" + Environment.UserName.ToLowerInvariant()));
            Add("hostname", "PC-Name", "PC name", _ => Print(Environment.MachineName));
            Add("date", "Datum und Uhrzeit", "date and time",
                _ => Print(DateTime.Now.ToString("dddd, dd.MM.yyyy HH:mm:ss", De ? new System.Globalization.CultureInfo("de-DE") : System.Globalization.CultureInfo.InvariantCulture)), "time");

            Add("cd", "Ordner wechseln", "change folder", Cd);
            Add("pwd", "aktueller Ordner", "current folder", _ => Print(cwd));
            Add("ls", "Ordnerinhalt [pfad]", "list folder [path]", Ls, "ll", "la");
            Add("cat", "Datei anzeigen", "show a file", Cat, "type", "less", "more");
            Add("find", "Dateien suchen <muster>", "find files <pattern>", Find, "search-files");
            // Without an argument, the file manager opens at cwd; otherwise the argument is
            // resolved like any other path.
            Add("files", "Dateimanager öffnen [pfad] (Win+E)", "open the file manager [path] (Win+E)", a => { ShellActions.Files(a.Length > 0 ? ResolvePath(a) : cwd); SafeHide(); }, "explore", "explorer", "fm");
            Add("edit", "Datei bearbeiten", "edit a file", a => ShellActions.Run("notepad.exe", "\"" + ResolvePath(a) + "\""), "nano", "vim", "vi", "notepad");
            Add("hash", "Prüfsumme <datei> [md5|sha1|sha256]", "checksum <file> [md5|sha1|sha256]", Hash, "sha256sum", "md5sum");
            Add("clip", "Zwischenablage zeigen / clip <text> setzen", "show clipboard / clip <text> sets it", Clip, "pbcopy");
            Add("note", "Notiz speichern", "save a note", Note);
            Add("notes", "Notizen zeigen (notes clear = löschen)", "show notes (notes clear = delete)", Notes);
            Add("timer", "timer 5m [text] / 30s", "timer 5m [text] / 30s", Timer, "alarm");

            Add("calc", "rechnen, z. B. calc 2*(3+4)", "calculate, e.g. calc 2*(3+4)", Calc, "rechne");
            Add("ask", "ChatGPT fragen", "ask ChatGPT", Ask, "gpt", "chatgpt", "frag", "ai", "ki");

            Add("web", "im Web suchen", "search the web", a => { ShellActions.WebSearch(a); SafeHide(); }, "google", "suche");

            Add("windows", "offene Fenster", "open windows", _ => Windows(), "wins", "lsw");
            // The console hides only when WinAct accepted the number, so a bad number leaves it
            // open with the error visible.
            Add("focus", "Fenster nach vorne <nr>", "bring window to front <no>", a => { if (WinAct(a, w => W32.Activate(w.Hwnd))) SafeHide(); }, "fg");
            Add("min", "Fenster minimieren <nr>", "minimise window <no>", a => WinAct(a, w => W32.Minimize(w.Hwnd)));
            Add("max", "Fenster maximieren <nr>", "maximise window <no>", a => WinAct(a, w => W32.ShowWindow(w.Hwnd, W32.SW_MAXIMIZE)));
            Add("closewin", "Fenster schließen <nr>", "close window <no>", a => WinAct(a, w => W32.Close(w.Hwnd)), "xkill");

            Add("wall", "Live-Hintergrund: wall list | wall <name> | wall off", "live wallpaper: wall list | wall <name> | wall off", Wall, "wallpaper", "bg");
            Add("matrix", "Matrix-Sperrbildschirm jetzt", "Matrix lock screen now", _ => { SafeHide(); LockScreen.Show(t.Id, null, false); }, "screensaver");
            Add("hack", "Hollywood-Hacker-Show (nur Spaß)", "Hollywood hacker show (just for fun)", _ => Hack(), "hollywood");

            Add("history", "Befehlsverlauf", "command history", _ =>
            { for (int i = 0; i < history.Count; i++) Print((i + 1).ToString().PadLeft(4) + "  " + history[i], D); });
            Add("sh", "Befehl in cmd", "run in cmd", a => Shell("cmd", a), "cmd");
            Add("ps1", "Befehl in PowerShell", "run in PowerShell", a => Shell("ps", a), "pwsh", "powershell");
            Add("terminal", "echtes Windows-Terminal öffnen", "open a real terminal", _ => { OpenTerminal(); SafeHide(); }, "wt", "term");
            Add("taskmgr", "Task-Manager (Strg+Umschalt+Esc)", "task manager (Ctrl+Shift+Esc)", _ => { ShellActions.TaskManager(); SafeHide(); }, "tm");
            Add("settings", "Windows-Einstellungen", "Windows settings", _ => ShellActions.Settings());
            Add("lock", "sperren", "lock", _ => ShellActions.Lock());
            Add("sleep", "Energie sparen", "sleep", _ => ShellActions.Sleep(), "suspend");
            // Signing out, restarting and shutting down all go through Confirm, so they need a
            // second line answering yes.
            Add("logout", "abmelden", "sign out", _ => Confirm(L("wirklich abmelden?", "really sign out?"), () => ShellActions.Run("shutdown.exe", "/l")), "logoff", "signout");
            Add("reboot", "neu starten", "restart", _ => Confirm(L("wirklich neu starten?", "really restart?"), () => ShellActions.Run("shutdown.exe", "/r /t 0")), "restart", "neustart");
            Add("shutdown", "herunterfahren", "shut down", _ => Confirm(L("wirklich herunterfahren?", "really shut down?"), () => ShellActions.Run("shutdown.exe", "/s /t 0")), "poweroff", "halt", "aus");
            Add("winmorph", "WinMorph-App (Looks)", "WinMorph app (looks)", _ => { ShellActions.WinMorphApp(); SafeHide(); }, "theme", "looks");
            Add("restore", "Original-Windows wiederherstellen", "restore original Windows", _ => { ShellActions.Restore(); SafeHide(); });
            // Starts this program's own executable again with --undo-ui, then hides the console.
            Add("undo", "letzten Look rückgängig", "undo last look", _ => { ShellActions.Run(Process.GetCurrentProcess().MainModule.FileName, "--undo-ui"); SafeHide(); });
        }

        /// <summary>
        /// Prints each command in three columns (name padded to 10, description padded to 46, then
        /// up to three aliases), followed by the prefix forms and key help.
        /// </summary>
        private void Help()
        {
            Print(L("befehle (aliase in klammern):", "commands (aliases in brackets):"), White);
            foreach (var c in cmds)
            {
                PrintParts(("  " + c.Name.PadRight(10), G), ((De ? c.De : c.En).PadRight(46), D),
                    (c.Alias != null && c.Alias.Length > 0 ? "(" + string.Join(", ", c.Alias.Take(3)) + ")" : "", Ui.A(D, 170)));
            }
            Print("");
            Print(L("  !befehl   = direkt in cmd      ?frage = ChatGPT      =2+2 = rechnen", "  !command  = straight to cmd    ?question = ChatGPT   =2+2 = calculate"), D);
            Print(L("  app-name tippen: die liste zeigt, was enter macht (oberste zeile) · unbekanntes wird nie als befehl ausgeführt",
                                "  type an app name: the list shows what enter does (top line) · unknown words never run as commands"), D);
            Print(L("  tasten: win = terminal · win+enter = windows-terminal · win+1..9 = fenster · win+shift+q = fenster schließen", "  keys: win = terminal · win+enter = windows terminal · win+1..9 = windows · win+shift+q = close window"), D);
        }

        /// <summary>
        /// The console hides first, then the panel of the given kind is toggled with an empty
        /// rectangle as its position argument.
        /// </summary>
        private void Panel(string kind)
        {
            SafeHide();
            HackerPanel.Toggle(kind, t, new Rect(0, 0, 0, 0));
        }

        private void Apps(string filter)
        {
            // Without a filter the whole catalogue is listed, otherwise the Intents matches. At
            // most 200 names are printed, but the count covers them all.
            var list = string.IsNullOrWhiteSpace(filter) ? AppCatalog.Apps.ToList() : Intents.Match(filter).ToList();
            foreach (var a in list.Take(200)) Print("  " + a.Name, G);
            Print(list.Count + " apps" + (list.Count > 200 ? L(" (200 gezeigt)", " (200 shown)") : ""), D);
        }

        private void OpenTarget(string a)
        {
            if (a.Length == 0) { Print(L("open <app|datei|ordner|url>", "open <app|file|folder|url>"), D); return; }
            string path = ResolvePath(a);
            if (File.Exists(path) || Directory.Exists(path)) { ShellActions.Run(path, null); Print("→ " + path, D); SafeHide(); return; }
            if (a.Contains("://") || a.StartsWith("www.")) { ShellActions.Run(a.StartsWith("www.") ? "https://" + a : a, null); SafeHide(); return; }
            var match = Intents.Match(a).FirstOrDefault();
            if (match != null) { Print("→ " + L("starte ", "starting ") + match.Name, D); match.Start(); SafeHide(); return; }
            ShellActions.Run(a, null);
        }

        private void Wifi(string a)
        {
            string[] parts = a.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string sub = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
            // Subcommands are checked only after confirming that an adapter exists; "off",
            // "disconnect" and "trennen" all disconnect.
            if (!Wlan.Available) { Print(L("kein wlan-adapter", "no wi-fi adapter"), Red); return; }
            if (sub == "off" || sub == "disconnect" || sub == "trennen") { Print(Wlan.Disconnect() ? L("getrennt", "disconnected") : L("fehler", "error"), D); return; }
            if (sub == "connect" || sub == "verbinden")
            {
                string name = parts.Length > 1 ? parts[1].Trim() : "";
                // An exact SSID match, ignoring case, is preferred; otherwise the first network
                // whose SSID starts with the given name is used.
                var net = Wlan.Networks().FirstOrDefault(n => string.Equals(n.Ssid, name, StringComparison.OrdinalIgnoreCase))
                    ?? Wlan.Networks().FirstOrDefault(n => n.Ssid.StartsWith(name, StringComparison.OrdinalIgnoreCase));
                if (net == null) { Print(L("netz nicht gefunden – 'wifi' zeigt alle", "network not found – 'wifi' lists all"), Red); return; }
                // A secured network with no saved profile needs a password, which this console
                // does not ask for, so the net panel is opened instead.
                if (net.Profile == null && net.Secured) { Print(L("neues netz mit passwort: im netz-panel verbinden", "new network with password: connect in the net panel"), Amber); Panel("net"); return; }
                // A saved profile is reused when present, otherwise a new connection is made
                // without a key; null means success and any other value is printed as the error.
                string err = net.Profile != null ? Wlan.Connect(net.Profile) : Wlan.ConnectNew(net, null);
                Print(err == null ? L("verbinde mit ", "connecting to ") + net.Ssid + " …" : err, err == null ? D : Red);
                return;
            }
            // With no subcommand, up to 12 networks are listed; the connected one is marked and
            // shown in white, with signal, security and saved state in dim text.
            foreach (var n in Wlan.Networks().Take(12))
                PrintParts((((n.Connected ? "● " : "  ") + n.Ssid.PadRight(28)), n.Connected ? White : G),
                    ((n.Signal + "%").PadLeft(5) + (n.Secured ? "  wpa" : "  open") + (n.Profile != null ? L("  gespeichert", "  saved") : ""), D));
            Print(L("wifi connect <name> · wifi off · 'net' öffnet das panel", "wifi connect <name> · wifi off · 'net' opens the panel"), D);
        }

        private void Neofetch()
        {
            // The logo is padded with blank rows to 13 rows so every fact gets its own line; the
            // 13 facts below match that count.
            string[] logo = { "██╗    ██╗███╗   ███╗", "██║    ██║████╗ ████║", "██║ █╗ ██║██╔████╔██║", "██║███╗██║██║╚██╔╝██║",
                "╚███╔███╔╝██║ ╚═╝ ██║", " ╚══╝╚══╝ ╚═╝     ╚═╝", "", "", "", "", "", "", "" };
            ulong total, used; SysStats.MemTotals(out total, out used);
            var drive = SysInfo.Disks().FirstOrDefault();
            var m = W32.PrimaryMonitor(out _);
            // The first two facts have empty values and print as a white heading and rule, without
            // a key column.
            var facts = new List<(string, string)>
            {
                (User + "@" + Host, ""),
                (new string('─', User.Length + Host.Length + 1), ""),
                ("os", SysInfo.Os),
                ("kernel", Environment.OSVersion.Version.ToString()),
                (L("laufzeit", "uptime"), SysInfo.UptimeText),
                ("shell", "winmorph-sh " + Updater.Version),
                (L("design", "theme"), t.Name.ToLowerInvariant() + " · " + (LiveWall.Spec ?? L("statisch", "static"))),
                (L("auflösung", "resolution"), (m.rcMonitor.Right - m.rcMonitor.Left) + "x" + (m.rcMonitor.Bottom - m.rcMonitor.Top)),
                ("cpu", SysInfo.Cpu),
                ("gpu", SysInfo.Gpu),
                (L("speicher", "memory"), SysInfo.Bytes(total - used) + " / " + SysInfo.Bytes(total)),
                (L("laufwerk", "disk"), drive != null ? drive.Name.Substring(0, 2) + " " + SysInfo.Bytes(drive.TotalSize - drive.TotalFreeSpace) + " / " + SysInfo.Bytes(drive.TotalSize) : "-"),
                ("ip", SysInfo.LocalIp),
            };
            // Iterates to the longer of the two lists, padding each logo cell to 24 characters so
            // the key column lines up.
            for (int i = 0; i < Math.Max(logo.Length, facts.Count); i++)
            {
                string l = " " + (i < logo.Length ? logo[i] : "").PadRight(24);
                if (i >= facts.Count) { Print(l, G); continue; }
                var (k, v) = facts[i];
                if (v == "") PrintParts((l, G), (k, White));
                else PrintParts((l, G), (k.PadRight(12), Cyan), (v, G));
            }
            // colour bar
            var cols = new[] { Ui.C(0x000000, 255), Ui.C(0xFF4D4D, 255), Ui.C(0x00FF41, 255),
                Ui.C(0xFFB000, 255), Ui.C(0x3D8BFF, 255), Ui.C(0xB45CFF, 255),
                Ui.C(0x00E5FF, 255), Ui.C(0xFFFFFF, 255) };
            // 25 spaces line up with the fact column: one leading space plus the logo padded to
            // 24. The bar is added straight to the inlines and counted as one line.
            output.Inlines.Add(new Run(new string(' ', 25)));
            foreach (var cc in cols) output.Inlines.Add(new Run("███") { Foreground = Ui.B(cc) });
            output.Inlines.Add(new LineBreak());
            lineCount++;
        }

        /// <summary>
        /// The header prints at once; the process snapshot is taken on a pool thread and its rows
        /// are printed back on the UI thread.
        /// </summary>
        private void TopCmd()
        {
            Print("  PID    " + "NAME".PadRight(26) + "    MEM      CPU-TIME", White);
            Task.Run(() =>
            {
                var list = new List<(int Id, string Name, long Mem, TimeSpan Cpu)>();
                foreach (var p in Process.GetProcesses())
                {
                    // Processes that refuse access are skipped, and every Process object is
                    // disposed whether or not it was read.
                    try { list.Add((p.Id, p.ProcessName, p.WorkingSet64, SafeCpu(p))); } catch { }
                    p.Dispose();
                }
                // Keeps the 18 largest working sets and formats CPU time as hours:minutes:seconds;
                // for example, 1 h 5 min 3 s prints as "1:05:03".
                var lines = list.OrderByDescending(x => x.Mem).Take(18)
                    .Select(x => x.Id.ToString().PadLeft(6) + "   " + Cut(x.Name, 26).PadRight(26) +
                        SysInfo.Bytes(x.Mem).PadLeft(8) + "   " + ((int)x.Cpu.TotalHours).ToString("0") + ":" + x.Cpu.Minutes.ToString("00") + ":" + x.Cpu.Seconds.ToString("00")).ToList();
                Dispatcher.BeginInvoke((Action)(() =>
                    { foreach (var l in lines) Print(l, G); Print(list.Count + L(" Prozesse · 'sys' für Live-Ansicht · 'kill <pid>' beendet", " processes · 'sys' for live view · 'kill <pid>' ends one"), D); }));
            });
        }

        /// <summary>
        /// Returns zero CPU time when the process refuses access or has exited, so one process
        /// cannot abort the listing.
        /// </summary>
        private static TimeSpan SafeCpu(Process p) { try { return p.TotalProcessorTime; } catch { return TimeSpan.Zero; } }
        /// <summary>
        /// Shortens to exactly n characters with an ellipsis as the last one; Cut("abcdef", 4)
        /// gives "abc…".
        /// </summary>
        private static string Cut(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        /// <summary>
        /// Runs on the UI thread. The filter is a case-insensitive substring of the process name;
        /// at most 150 rows are printed but all matches are counted, and rows with a window title
        /// are drawn in the accent colour.
        /// </summary>
        private void Ps(string filter)
        {
            var procs = Process.GetProcesses().Where(p => filter.Length == 0 || p.ProcessName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(p => p.ProcessName).ToList();
            foreach (var p in procs.Take(150))
            {
                string title = "";
                try { title = p.MainWindowTitle; } catch { }
                long mem = 0; try { mem = p.WorkingSet64; } catch { }
                Print(p.Id.ToString().PadLeft(6) + "  " + Cut(p.ProcessName, 28).PadRight(28) + SysInfo.Bytes(mem).PadLeft(7) + "  " + Cut(title, 50),
                    title.Length > 0 ? G : D);
            }
            Print(procs.Count + L(" Prozesse", " processes"), D);
            foreach (var p in procs) p.Dispose();
        }

        private void Kill(string a)
        {
            if (a.Length == 0) { Print("kill <pid|name>", D); return; }
            // A numeric argument is treated as a PID and ended without confirmation, after looking
            // up its name; an unknown PID is reported and stops here.
            if (int.TryParse(a, out int pid))
            {
                string name = "?";
                try { using (var p0 = Process.GetProcessById(pid)) name = p0.ProcessName; } catch { Print(L("kein prozess ", "no process ") + pid, Red); return; }
                Print(HackerPanel.Kill(pid, name), Amber);
                return;
            }
            // A trailing ".exe" is dropped because process names have no extension; every process
            // with that name is ended only after a yes.
            string pname = a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a.Substring(0, a.Length - 4) : a;
            var list = Process.GetProcessesByName(pname);
            if (list.Length == 0) { Print(L("kein prozess namens ", "no process named ") + pname, Red); return; }
            Confirm(list.Length + "× " + pname + L(" beenden?", " end?"), () =>
            {
                foreach (var p in list) Print(HackerPanel.Kill(p.Id, p.ProcessName), Amber);
            });
        }

        private void Vol(string a)
        {
            // up/+ and down/- step the volume by 10, mute/stumm toggles muting, and a number (with
            // an optional %) sets the level; any other text only shows the current state.
            a = a.ToLowerInvariant();
            if (a == "up" || a == "+") Audio.Change(10);
            else if (a == "down" || a == "-") Audio.Change(-10);
            else if (a == "mute" || a == "stumm") Audio.Muted = !Audio.Muted;
            else if (int.TryParse(a.TrimEnd('%'), out int v)) Audio.Level = v;
            int level = Audio.Level;
            // A negative level means there is no output device; otherwise a 30-character bar, the
            // percentage and the device name are printed.
            Print(level < 0 ? L("kein ausgabegerät", "no output device") : ((Audio.Muted ? "muted " : "vol   ") + "[" + SysInfo.Bar(level, 30, '|', '·') + "] " + level + "%   " + Audio.DeviceName.ToLowerInvariant()), G);
        }

        private void Ip()
        {
            bool any = false;
            foreach (var nif in SysInfo.Adapters())
            {
                any = true;
                var p = nif.GetIPProperties();
                // The MAC address is printed as lowercase hex bytes joined with colons, after the
                // adapter name and type.
                PrintParts((nif.Name.ToLowerInvariant(), White), ("  " + nif.NetworkInterfaceType.ToString().ToLowerInvariant() + "  " + string.Join(":", nif.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2"))), D));
                foreach (var u in p.UnicastAddresses) Print("    " + (u.Address.AddressFamily == AddressFamily.InterNetwork ? "inet  " : "inet6 ") + u.Address, G);
                foreach (var g in p.GatewayAddresses) Print("    gw    " + g.Address, D);
                foreach (var d in p.DnsAddresses.Take(3)) Print("    dns   " + d, D);
            }
            // "offline" appears only when SysInfo.Adapters yields nothing at all.
            if (!any) Print("offline", Red);
        }

        private void Fetch(string url, string prefix)
        {
            // Prints a placeholder at once; the download then runs on a pool thread, and its
            // trimmed reply or error comes back through Async.
            Print("…", D);
            Task.Run(() =>
            {
                try
                {
                    // TLS 1.2 is added to whatever protocols are already enabled, not substituted
                    // for them.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                    { wc.Headers["User-Agent"] = "curl/8"; Async(prefix + wc.DownloadString(url).Trim(), G); }
                }
                catch (Exception ex) { Async(ex.Message, Red); }
            });
        }

        private void Ping(string a)
        {
            var p = a.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) { Print("ping <host> [count]", D); return; }
            string host = p[0];
            // The count defaults to 4 and is capped at 50 when a number follows the host.
            int count = p.Length > 1 && int.TryParse(p[1], out int c) ? Math.Min(50, c) : 4;
            Task.Run(() =>
            {
                var ping = new Ping();
                int ok = 0; long sum = 0;
                // Each ping waits up to 2000 ms and the loop pauses 600 ms between attempts; an
                // exception prints its innermost message and ends the run.
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        var r = ping.Send(host, 2000);
                        if (r.Status == IPStatus.Success) { ok++; sum += r.RoundtripTime; Async("reply from " + r.Address + "  time=" + r.RoundtripTime + "ms  ttl=" + (r.Options?.Ttl ?? 0), G); }
                        else Async(r.Status.ToString().ToLowerInvariant(), Amber);
                    }
                    catch (Exception ex) { Async((ex.InnerException ?? ex).Message, Red); break; }
                    Thread.Sleep(600);
                }
                // The average covers successful replies only; 3 of 4 replies taking 10, 20 and 30
                // ms print "3/4 ok, avg 20ms".
                Async("--- " + host + ": " + ok + "/" + count + " ok" + (ok > 0 ? ", avg " + (sum / ok) + "ms" : ""), D);
            });
        }

        private void Dns(string a)
        {
            if (a.Length == 0) { Print("dns <host>", D); return; }
            Task.Run(() =>
            {
                // Every address the name resolves to is printed on its own line; a lookup failure
                // prints the exception message in red.
                try { foreach (var ip in System.Net.Dns.GetHostAddresses(a)) Async(a + "  →  " + ip, G); }
                catch (Exception ex) { Async(ex.Message, Red); }
            });
        }

        private void Df()
        {
            foreach (var d in SysInfo.Disks())
            {
                // The used share is 100 minus the free share, and Math.Max(1, …) avoids dividing
                // by zero on drives that report no size; 30 GB free of 200 GB gives 85%.
                double used = 100 - d.TotalFreeSpace * 100.0 / Math.Max(1, d.TotalSize);
                string label = "";
                try { label = d.VolumeLabel; } catch { }
                Print(d.Name.Substring(0, 2).ToLower() + "  [" + SysInfo.Bar(used, 30, '|', '·') + "] " + used.ToString("0").PadLeft(3) + "%  " +
                    SysInfo.Bytes(d.TotalSize - d.TotalFreeSpace) + " / " + SysInfo.Bytes(d.TotalSize) + "  " + label.ToLowerInvariant(),
                    used > 90 ? Amber : G);
            }
        }

        private void Cd(string a)
        {
            string p = ResolvePath(a);
            // cwd changes only to a folder that exists; anything else is reported with the
            // argument as it was typed.
            if (Directory.Exists(p)) cwd = p; else Print("cd: " + L("nicht gefunden: ", "not found: ") + a, Red);
        }

        private void Ls(string a)
        {
            // An argument starting with "-" is read as a flag and ignored, so "ls -la" lists cwd.
            string dir = a.Length > 0 && !a.StartsWith("-") ? ResolvePath(a) : cwd;
            if (!Directory.Exists(dir)) { Print("ls: " + L("nicht gefunden: ", "not found: ") + a, Red); return; }
            try
            {
                var di = new DirectoryInfo(dir);
                int n = 0;
                // Folders are listed before files, each sorted by name and capped at 300, and the
                // total covers both; .exe, .bat and .cmd files are shown in white.
                foreach (var sub in di.EnumerateDirectories().OrderBy(x => x.Name).Take(300))
                {
                    PrintParts(("  " + sub.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + "        <dir>  ", D), (sub.Name + "/", Cyan));
                    n++;
                }
                foreach (var fi in di.EnumerateFiles().OrderBy(x => x.Name).Take(300))
                {
                    PrintParts(("  " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + "  " + SysInfo.Bytes(fi.Length).PadLeft(11) + "  ", D),
                        (fi.Name, fi.Extension == ".exe" || fi.Extension == ".bat" || fi.Extension == ".cmd" ? White : G));
                    n++;
                }
                Print(n + L(" einträge", " entries"), D);
            }
            catch (Exception ex) { Print(ex.Message, Red); }
        }

        private void Cat(string a)
        {
            string p = ResolvePath(a);
            if (!File.Exists(p)) { Print("cat: " + L("nicht gefunden: ", "not found: ") + a, Red); return; }
            // Reads up to the first 4096 bytes, and a zero byte among them marks the file as
            // binary, so it is refused.
            var bytes = new byte[Math.Min(4096, new FileInfo(p).Length)];
            using (var fs = File.OpenRead(p)) fs.Read(bytes, 0, bytes.Length);
            if (bytes.Contains((byte)0)) { Print(L("binärdatei – 'hash' oder 'open' verwenden", "binary file – use 'hash' or 'open'"), Amber); return; }
            int n = 0;
            foreach (var line in File.ReadLines(p))
            {
                // Prints at most 400 lines and then a truncation note.
                if (++n > 400) { Print(L("… gekürzt (400 zeilen)", "… truncated (400 lines)"), D); break; }
                Print(line, G);
            }
        }

        private void Find(string a)
        {
            if (a.Length == 0) { Print("find <pattern>", D); return; }
            string root = cwd, pattern = a.Trim('"');
            Print(L("suche in ", "searching ") + ShortPath(root) + " …", D);
            // A depth-first search from cwd using an explicit stack, on a pool thread; it stops at
            // 200 hits or after 20 seconds, whichever comes first.
            Task.Run(() =>
            {
                int hits = 0;
                var stack = new Stack<string>(); stack.Push(root);
                var sw = Stopwatch.StartNew();
                while (stack.Count > 0 && hits < 200 && sw.Elapsed.TotalSeconds < 20)
                {
                    string dir = stack.Pop();
                    try
                    {
                        foreach (var d in Directory.EnumerateDirectories(dir))
                        {
                            string dn = Path.GetFileName(d);
                            // Dot folders, node_modules and AppData are not entered, but their own
                            // names can still match.
                            if (!dn.StartsWith(".") && dn != "node_modules" && dn != "AppData") stack.Push(d);
                            if (Match(dn, pattern)) { hits++; Async(ShortPath(d) + "/", Cyan); }
                        }
                        foreach (var f in Directory.EnumerateFiles(dir))
                            if (Match(Path.GetFileName(f), pattern)) { hits++; Async(ShortPath(f), G); if (hits >= 200) break; }
                    }
                    catch { }
                }
                Async(hits + L(" treffer", " hits") + (hits >= 200 ? L(" (limit)", " (limit)") : ""), D);
            });
        }

        /// <summary>
        /// With * or ?, the pattern becomes an anchored case-insensitive regex, so "*.txt" becomes
        /// ^.*\.txt$; without them, any case-insensitive substring matches.
        /// </summary>
        private static bool Match(string name, string pattern)
        {
            if (pattern.Contains("*") || pattern.Contains("?"))
                return Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            return name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Hash(string a)
        {
            var parts = a.Split(' ');
            // The last word names the algorithm only if it is md5, sha1 or sha256. "hash my
            // file.iso md5" hashes "my file.iso" with md5, while "hash my file.iso" hashes the
            // whole argument with sha256.
            string algo = parts.Length > 1 ? parts[parts.Length - 1].ToLowerInvariant() : "sha256";
            string file = ResolvePath(algo == "md5" || algo == "sha1" || algo == "sha256"
                ? string.Join(" ", parts.Take(parts.Length - (parts.Length > 1 ? 1 : 0))) : a);
            if (algo != "md5" && algo != "sha1" && algo != "sha256") algo = "sha256";
            if (!File.Exists(file)) { Print("hash: " + L("nicht gefunden", "not found"), Red); return; }
            Print(algo + " …", D);
            // Hashing streams the file on a pool thread and prints lowercase hex without
            // separators, followed by the file name.
            Task.Run(() =>
            {
                try
                {
                    using (var h = algo == "md5" ? (System.Security.Cryptography.HashAlgorithm)System.Security.Cryptography.MD5.Create()
                        : algo == "sha1" ? System.Security.Cryptography.SHA1.Create() : System.Security.Cryptography.SHA256.Create())
                    using (var fs = File.OpenRead(file))
                        Async(BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant() + "  " + Path.GetFileName(file), G);
                }
                catch (Exception ex) { Async(ex.Message, Red); }
            });
        }

        private void Clip(string a)
        {
            try
            {
                // With text, the text is copied to the clipboard; without text, up to 100 lines of
                // the clipboard are printed, with the \r of each line removed.
                if (a.Length > 0) { System.Windows.Clipboard.SetText(a); Print(L("in die zwischenablage kopiert", "copied to clipboard"), D); }
                else
                {
                    string text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : L("(keine text-daten)", "(no text)");
                    foreach (string line in text.Split('\n').Take(100)) Print(line.TrimEnd('\r'), G);
                }
            }
            catch (Exception ex) { Print(ex.Message, Red); }
        }

        /// <summary>
        /// The notes live in one text file in the Backup data folder; Note appends to it and Notes
        /// reads or deletes it.
        /// </summary>
        private static string NotesFile { get { return Path.Combine(Backup.DataDir, "notes.txt"); } }

        private void Note(string a)
        {
            if (a.Length == 0) { Print("note <text>", D); return; }
            // Each note is appended as one line, prefixed with a minute-precision timestamp.
            File.AppendAllText(NotesFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + a + Environment.NewLine);
            Print(L("gespeichert", "saved"), D);
        }

        private void Notes(string a)
        {
            // Deletion goes through Confirm; a failed delete is ignored and "deleted" is printed
            // either way.
            if (a == "clear") { Confirm(L("alle notizen löschen?", "delete all notes?"), () => { try { File.Delete(NotesFile); } catch { } Print(L("gelöscht", "deleted"), D); }); return; }
            if (!File.Exists(NotesFile)) { Print(L("noch keine notizen – note <text>", "no notes yet – note <text>"), D); return; }
            // Shows the last 60 lines in their original order by reversing, taking and reversing
            // again.
            foreach (var l in File.ReadAllLines(NotesFile).Reverse().Take(60).Reverse()) Print(l, G);
        }

        private void Timer(string a)
        {
            var parts = a.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) { Print("timer 5m [text] · timer 30s · timer 1h", D); return; }
            string span = parts[0].ToLowerInvariant();
            // The suffix h multiplies by 3600, s by 1, and anything else, including m or no
            // suffix, by 60; "1.5h" gives 5400 s and "5" gives 300 s.
            double mul = span.EndsWith("h") ? 3600 : span.EndsWith("s") ? 1 : 60;
            // TrimEnd removes every trailing h, m or s before parsing with the invariant culture,
            // so the decimal separator is always a dot; zero and negative values are rejected.
            if (!double.TryParse(span.TrimEnd('h', 'm', 's'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n) || n <= 0)
            { Print(L("ungültige zeit", "invalid time"), Red); return; }
            string label = parts.Length > 1 ? parts[1] : "timer";
            TimeSpan ts = TimeSpan.FromSeconds(n * mul);
            DateTime end = DateTime.Now + ts;
            Print("⏱ " + label + " → " + end.ToString("HH:mm:ss"), G);
            // A one-shot timer on the Dispatcher: it stops itself on its first tick and still
            // fires after the console has been hidden.
            var tm = new DispatcherTimer { Interval = ts };
            tm.Tick += (_, __) =>
            {
                tm.Stop();
                Print("⏰ " + label + L(" – zeit ist um!", " – time is up!"), Amber);
                Notify.Show("timer", "⏰ " + label + L(" – zeit ist um!", " – time is up!"), null, 15);
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            };
            tm.Start();
        }

        private void Calc(string a)
        {
            string expr = a.Trim();
            if (expr.Length == 0) { Print("calc 2*(3+4)", D); return; }
            // SpotCalc.Eval returns null for text it cannot evaluate, which is reported as an
            // invalid expression.
            double? v = SpotCalc.Eval(expr);
            if (v == null) { Print("calc: " + L("kein gültiger ausdruck", "not a valid expression"), Red); return; }
            Print("= " + SpotCalc.Format(v.Value), White);
        }

        /// <summary>
        /// Passes the trimmed question, possibly empty, to ShellActions.AskAi and hides the
        /// console.
        /// </summary>
        private void Ask(string q)
        {
            q = q.Trim();
            Print("→ ChatGPT" + (q.Length > 0 ? ": " + q : ""), D);
            ShellActions.AskAi(q);
            SafeHide();
        }

        private void Windows()
        {
            // Refreshes the numbered snapshot that focus, min, max and closewin use, and prints it
            // 1-based.
            wins = windows();
            for (int i = 0; i < wins.Count; i++)
                PrintParts(((i + 1).ToString().PadLeft(3) + "  ", White), (Cut((wins[i].AppName ?? "").ToLowerInvariant(), 18).PadRight(18) + "  ", Cyan), (Cut(wins[i].Title, 70), G));
            Print(L("focus <nr> · min <nr> · max <nr> · closewin <nr>", "focus <no> · min <no> · max <no> · closewin <no>"), D);
        }

        private bool WinAct(string a, Action<WinInfo> act)
        {
            // Takes a snapshot only when none exists yet. The number is 1-based, and false means
            // it was rejected, which lets the callers skip hiding.
            if (wins.Count == 0) wins = windows();
            if (!int.TryParse(a, out int i) || i < 1 || i > wins.Count) { Print(L("nummer aus 'windows' angeben", "give a number from 'windows'"), Red); return false; }
            act(wins[i - 1]);
            return true;
        }

        private void Wall(string a)
        {
            a = a.Trim().ToLowerInvariant();
            // An empty argument, "list" or "ls" prints each group with its entries, and an
            // asterisk marks the entry whose Spec equals the current LiveWall.Spec.
            if (a.Length == 0 || a == "list" || a == "ls")
            {
                string current = LiveWall.Spec;
                foreach (string group in WallCatalog.Groups)
                {
                    Print(group, White);
                    foreach (var item in WallCatalog.All.Where(x => x.Group == group))
                        PrintParts(("  " + (item.Spec == current ? "* " : "  ") + item.Id.PadRight(18), item.Spec == current ? White : G),
                            (item.Name(De) + " – " + item.Tag(De), D));
                }
                Print(L("wall <name> setzt · wall off schaltet aus", "wall <name> sets · wall off turns it off"), D);
                return;
            }
            var bk = new Backup(Backup.DefaultFile) { Mirror = Backup.NewStep() };
            if (a == "off" || a == "aus") { LiveWall.Apply(bk, "", null, true); Print(L("live-hintergrund aus", "live wallpaper off"), D); return; }
            // An exact lookup through WallCatalog.Find comes first, then the first entry whose id
            // or localised name starts with the argument.
            var item2 = WallCatalog.Find(a) ?? WallCatalog.All.FirstOrDefault(x => x.Id.StartsWith(a) || x.Name(De).ToLowerInvariant().StartsWith(a));
            if (item2 == null) { Print(L("unbekannt – 'wall list' zeigt alle", "unknown – 'wall list' shows all"), Red); return; }
            // For still images the poster is made on the UI thread at the primary monitor's size;
            // for videos a thumbnail is fetched on a pool thread. LiveWall.Apply then runs off the
            // UI thread.
            Action apply = () =>
            {
                var m = W32.PrimaryMonitor(out _);
                string poster = item2.IsVideo ? null : LiveWall.Poster(item2, m.rcMonitor.Right - m.rcMonitor.Left, m.rcMonitor.Bottom - m.rcMonitor.Top);
                Task.Run(async () =>
                {
                    if (item2.IsVideo) poster = await WallCatalog.Thumb(item2, true);
                    LiveWall.Apply(bk, item2.Spec, poster, true);
                    Async("✓ " + item2.Name(De), G);
                });
            };
            // A video that is not yet downloaded is fetched first, with progress printed every 20
            // points; lastPct starts at -10, so the first report comes at 10% or later.
            if (item2.IsVideo && !item2.Downloaded)
            {
                Print(L("lade ", "downloading ") + item2.Name(De) + " (" + item2.SizeMb + " MB) …", D);
                int lastPct = -10;
                // The continuation runs off the UI thread and marshals back; a true Result applies
                // the wallpaper, and anything else reports the failed download.
                WallCatalog.EnsureDownloaded(item2, pct => { if (pct >= lastPct + 20) { lastPct = pct; Async("  " + pct + "%", D); } })
                    .ContinueWith(r => Dispatcher.BeginInvoke((Action)(() => { if (r.Result) apply(); else Print(L("download fehlgeschlagen", "download failed"), Red); })));
            }
            else apply();
        }

        private void Hack()
        {
            // Canned lines for a cosmetic show; the hex strings come from fresh GUIDs, so they
            // differ on every run.
            var steps = new List<(string, Color)>
            {
                ("[*] initialising exploit framework …", D),
                ("[*] loading modules: recon, crypto, stealth", D),
                ("[+] target acquired: mainframe.local (10.13.37.1)", G),
                ("[*] bypassing firewall  [" + new string('|', 30) + "] 100%", G),
                ("[*] injecting payload 0x" + Guid.NewGuid().ToString("N").Substring(0, 8), D),
                ("[*] brute-forcing 4096-bit key …", D),
                ("    " + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), Ui.A(G, 160)),
                ("    " + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), Ui.A(G, 160)),
                ("[+] key found", G),
                ("[*] downloading the internet … 3%", Amber),
                ("[*] reticulating splines … done", D),
                ("", G),
                ("    ▄▀▄ ▄▀▀ ▄▀▀ ██▀ ▄▀▀ ▄▀▀    ▄▀  █▀▄ ▄▀▄ █▄ █ ▀█▀ ██▀ █▀▄", White),
                ("    █▀█ ▀▄▄ ▀▄▄ █▄▄ ▄██ ▄██    ▀▄█ █▀▄ █▀█ █ ▀█  █  █▄▄ █▄▀", White),
                ("", G),
                (L("(nur Show – es wurde nichts gehackt)", "(just a show – nothing was hacked)"), D),
            };
            int i = 0;
            // Prints one line per 260 ms tick; the counter is captured by the tick handler, which
            // stops the timer after the last line.
            var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
            tm.Tick += (_, __) =>
            {
                if (i >= steps.Count) { tm.Stop(); return; }
                Print(steps[i].Item1, steps[i].Item2);
                i++;
            };
            tm.Start();
        }

        public static void OpenTerminal()
        {
            // Uses wt.exe from the per-user WindowsApps folder if that file exists, and falls back
            // to cmd.exe otherwise.
            string wt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\wt.exe");
            if (File.Exists(wt)) { ShellActions.Run(wt, null); return; }
            ShellActions.Run("cmd.exe", null);
        }
        // ---- autocomplete suggestions ----
        private StackPanel suggest;

        private void BuildSuggest()
        {
            suggest = new StackPanel { Margin = new Thickness(14, 0, 14, 4) };
        }

        /// <summary>
        /// Splits a name into words on spaces and common punctuation; "Snipping Tool" gives
        /// "Snipping" and "Tool", whose initials "st" the initials tier compares with the query.
        /// </summary>
        private static string[] Words(string s)
        {
            return s.Split(new[] { ' ', '-', '.', '(', ')', '_', '/', '&', '+' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// True when the letters of q appear in text in order, not necessarily adjacent; "clc" is a
        /// subsequence of "calculator".
        /// </summary>
        private static bool Subsequence(string text, string q)
        {
            int qi = 0;
            foreach (char ch in text) if (qi < q.Length && ch == q[qi]) qi++;
            return qi == q.Length;
        }

        /// <summary>
        /// Scores every catalogue app against the lowercased query, and the first tier that applies
        /// sets the score. 0.02 per character of the name is then subtracted so shorter names win
        /// ties; "Notepad" queried as "notepad" scores 100 - 0.14 = 99.86.
        /// </summary>
        private static List<AppEntry> AppMatches(string q, int max)
        {
            string ql = q.Trim().ToLowerInvariant();
            if (ql.Length == 0) return new List<AppEntry>();
            string[] syns;
            Synonyms.TryGetValue(ql, out syns);
            var scored = new List<(AppEntry a, double s)>();
            foreach (var a in AppCatalog.Apps)
            {
                string name = a.Name.ToLowerInvariant();
                string file = null;
                // The exe file name is a second key, so typing the program's file name finds an
                // app whose display name differs.
                try { if (a.ExePath != null) file = Path.GetFileNameWithoutExtension(a.ExePath).ToLowerInvariant(); } catch { }
                double s = 0;
                if (name == ql) s = 100;
                else if (file == ql) s = 95;
                else if (syns != null && syns.Any(x => name == x)) s = 92;
                else if (name.StartsWith(ql)) s = 85;
                else if (syns != null && syns.Any(x => name.StartsWith(x))) s = 80;
                else if (Words(name).Any(w => w.StartsWith(ql))) s = 75;
                else if (file != null && ql.Length >= 2 && file.StartsWith(ql)) s = 70;
                else if (ql.Length >= 2 && new string(Words(name).Select(w => w[0]).ToArray()).StartsWith(ql)) s = 62;
                else if (ql.Length >= 3 && name.Contains(ql)) s = 50;
                else if (ql.Length >= 3 && !ql.Contains(' ') && Subsequence(name, ql)) s = 22;
                if (s > 0) scored.Add((a, s - name.Length * 0.02));
            }
            // The cut-off applies after the length penalty, so once any real match reaches 50,
            // subsequence hits at 22 disappear.
            if (scored.Any(x => x.s >= 50)) scored.RemoveAll(x => x.s < 45);   // a real match beats far-fetched ones
            // Duplicates by lowercase name keep only the highest-scoring entry, and at most max
            // apps are returned.
            return scored.OrderByDescending(x => x.s).Select(x => x.a).GroupBy(a => a.Name.ToLowerInvariant()).Select(g => g.First())
                .Take(max).ToList();
        }

        /// <summary>
        /// cmd internal commands have no executable on PATH, so they are listed here and still
        /// count as programs for the shell candidates.
        /// </summary>
        private static readonly HashSet<string> CmdBuiltins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "dir", "echo", "set", "ver", "vol", "copy", "del", "erase", "move", "ren", "rename", "mkdir", "md",
              "rd", "rmdir", "path", "title", "color", "mklink", "pushd", "popd", "assoc", "ftype" };
        /// <summary>
        /// Remembers each lookup for the life of the process, so the PATH is searched at most once
        /// per name.
        /// </summary>
        private static readonly Dictionary<string, bool> exeCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True for cmd built-ins, an existing rooted path, or a name found in any PATH folder with
        /// one of the PATHEXT extensions or with the extension it already has.
        /// </summary>
        private static bool IsProgram(string name)
        {
            name = name.ToLowerInvariant();
            if (CmdBuiltins.Contains(name)) return true;
            bool v;
            if (exeCache.TryGetValue(name, out v)) return v;
            bool found = false;
            try
            {
                if (File.Exists(name) && Path.IsPathRooted(name)) found = true;
                else
                {
                    // Without PATHEXT, a fixed list of four executable extensions is tried.
                    string[] ext = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT;.COM").Split(';');
                    foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                    {
                        if (dir.Length == 0) continue;
                        foreach (string e in ext)
                            if (File.Exists(Path.Combine(dir, name + e.ToLowerInvariant())) || (Path.HasExtension(name) && File.Exists(Path.Combine(dir, name))))
                            { found = true; break; }
                        if (found) break;
                    }
                }
            }
            catch { }
            exeCache[name] = found;
            return found;
        }

        /// <summary>
        /// Builds the candidate rows in priority order. An exact app name comes first, then a
        /// usable command, then a shell line for a PATH program with arguments, then other app
        /// matches, then a shell line for a bare PATH program, then up to three command prefix hits
        /// for a single word; web search and the AI question always come last.
        /// </summary>
        private List<Cand> Resolve(string text)
        {
            // Command rows complete to the name plus a space, so Tab moves on to the argument; app
            // rows complete to the full app name.
            Cand CmdCand(Cmd c, string m) => new Cand { Kind = "cmd", Label = c.Name + (m.Length > 0 ? " " + m : "") + "   – " + (De ? c.De : c.En), Run = () => c.Run(m), Complete = c.Name + " " };
            Cand App(AppEntry a) => new Cand { Kind = "app", Label = a.Name, Run = () => { Print("→ " + L("starte ", "starting ") + a.Name, D); a.Start(); SafeHide(); }, Complete = a.Name };
            var q = (text ?? "").Trim();
            var res = new List<Cand>();
            if (q.Length == 0) return res;
            // Each prefix form produces a single candidate and nothing else, so Enter always runs
            // that form.
            if (q.StartsWith("!")) { res.Add(new Cand { Kind = "shell", Label = "cmd: " + q.Substring(1).Trim(), Run = () => Shell("cmd", q.Substring(1)) }); return res; }
            if (q.StartsWith("?")) { res.Add(new Cand { Kind = "ask", Label = L("ChatGPT fragen: ", "ask ChatGPT: ") + q.Substring(1).Trim(), Run = () => Ask(q.Substring(1)) }); return res; }
            if (q.StartsWith("=")) { res.Add(new Cand { Kind = "special", Label = L("rechnen: ", "calculate: ") + q.Substring(1).Trim(), Run = () => Calc(q.Substring(1)) }); return res; }

            int sp = q.IndexOf(' ');
            string name = (sp < 0 ? q : q.Substring(0, sp)).ToLowerInvariant();
            string arg = sp < 0 ? "" : q.Substring(sp + 1).Trim();
            Cmd cmd = cmds.FirstOrDefault(c => c.Name == name || (c.Alias ?? new string[0]).Contains(name));
            var matches = AppMatches(q, 6);
            // An app whose name equals the whole input goes above any command of the same name.
            if (matches.Count > 0 && matches[0].Name.Equals(q, StringComparison.CurrentCultureIgnoreCase)) res.Add(App(matches[0]));
            // A command is offered when an argument follows it or when it works without one, as
            // NeedsArgs decides.
            if (cmd != null && (arg.Length > 0 || !NeedsArgs.Contains(cmd.Name))) res.Add(CmdCand(cmd, arg));
            bool ext = IsProgram(name);
            // When the first word is not a command but a program on PATH and arguments follow,
            // running the whole line in cmd comes before the looser app matches.
            if (cmd == null && ext && arg.Length > 0) res.Add(new Cand { Kind = "shell", Label = "cmd: " + q, Run = () => Shell("cmd", q) });
            // The exact app already added is skipped so it does not show twice.
            foreach (var a in matches) if (!res.Any(c => c.Kind == "app" && c.Label == a.Name)) res.Add(App(a));
            if (cmd == null && ext && arg.Length == 0) res.Add(new Cand { Kind = "shell", Label = "cmd: " + q, Run = () => Shell("cmd", q) });
            if (sp < 0)
            {
                // For a single word, up to three other commands are suggested whose name starts
                // with it, or whose alias does once at least two characters are typed.
                foreach (var c in cmds.Where(c => c != cmd && (c.Name.StartsWith(name) || (name.Length >= 2 && (c.Alias ?? new string[0]).Any(x => x.StartsWith(name))))).Take(3))
                    res.Add(CmdCand(c, ""));
            }
            res.Add(new Cand { Kind = "web", Label = L("im Web suchen: ", "search the web: ") + q, Run = () => { ShellActions.WebSearch(q); SafeHide(); } });
            res.Add(new Cand { Kind = "ask", Label = L("ChatGPT fragen: ", "ask ChatGPT: ") + q, Run = () => Ask(q) });
            return res;
        }

        private void RefreshSuggest()
        {
            if (suggest == null) return;
            // No candidates are built while a confirmation is pending, so Enter goes to Execute
            // and answers the question.
            cands = answer != null ? new List<Cand>() : Resolve(input.Text);
            // Keeps sel inside the new list; a shorter list puts the highlight back on the top
            // row.
            if (sel >= cands.Count) sel = 0;
            suggest.Children.Clear();
            if (cands.Count == 0) { suggest.Visibility = Visibility.Collapsed; return; }
            suggest.Visibility = Visibility.Visible;
            for (int i = 0; i < Math.Min(MaxSuggest, cands.Count); i++)
            {
                var c = cands[i];
                bool on = i == sel;
                // The badge names the source of each row; the "special" kind used for calculation
                // gets no badge.
                string tag = c.Kind == "app" ? "app" : c.Kind == "cmd" ? "winmorph" : c.Kind == "shell" ? "cmd" : c.Kind == "web" ? "web" : c.Kind == "ask" ? "ai" : "";
                var line = new TextBlock { FontFamily = Mono, FontSize = 14, Padding = new Thickness(6, 1, 6, 1), TextTrimming = TextTrimming.CharacterEllipsis };
                line.Inlines.Add(new Run(on ? "▶ " : "  ") { Foreground = Ui.B(G) });
                line.Inlines.Add(new Run(c.Label) { Foreground = Ui.B(on ? White : (c.Kind == "web" || c.Kind == "ask") ? D : G) });
                var row = new DockPanel { Background = on ? Ui.B(Ui.A(G, 46)) : Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                var badge = new TextBlock { Text = tag, FontFamily = Mono, FontSize = 12, Foreground = Ui.B(D),
                    Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(badge, Dock.Right);
                row.Children.Add(badge);
                row.Children.Add(line);
                // The loop variable is shared by every iteration of a for loop, so each click
                // handler captures its own copy of the index.
                int idx = i;
                row.MouseLeftButtonUp += (_, __) => { sel = idx; RunSelected(); };
                suggest.Children.Add(row);
            }
        }

        private void MoveSelection(int dir)
        {
            if (cands.Count == 0) return;
            int n = Math.Min(MaxSuggest, cands.Count);
            // Wraps within the visible rows; with 5 rows, moving up from 0 gives ((-1 % 5) + 5) %
            // 5 = 4.
            sel = ((sel + dir) % n + n) % n;
            RefreshSuggest();
        }

        /// <summary>
        /// Falls back to Execute when a question is pending, the input is blank or there are no
        /// candidates; otherwise it runs the chosen candidate directly while echoing and recording
        /// history the way Execute does.
        /// </summary>
        private void RunSelected()
        {
            string text = input.Text;
            if (answer != null || text.Trim().Length == 0 || cands.Count == 0)
            { input.Text = ""; Execute(text); return; }
            // The candidate is taken before the input is cleared, because clearing fires
            // TextChanged, which resets sel and rebuilds cands from the empty text.
            var c = cands[Math.Min(sel, cands.Count - 1)];
            input.Text = "";
            tabList = null;
            sel = 0;
            Print(PromptText + text, White);
            string tl = text.Trim();
            if (history.Count == 0 || history[history.Count - 1] != tl) history.Add(tl);
            histPos = -1;
            try { c.Run(); }
            catch (Exception ex) { Print("error: " + ex.Message, Red); }
            UpdatePrompt();
            // Rebuilds the list after the run because the command may have set a pending question,
            // which empties the suggestions.
            RefreshSuggest();
        }

        private bool CompleteSelected()
        {
            // Does nothing once the line has a space or the chosen row has no completion, and
            // returns false so that Tab falls back to Complete.
            if (cands.Count == 0 || input.Text.Contains(" ")) return false;
            var c = cands[Math.Min(sel, cands.Count - 1)];
            if (c.Complete == null) return false;
            input.Text = c.Complete;
            input.CaretIndex = input.Text.Length;
            return true;
        }

        /// <summary>
        /// One registered command; Run receives the text after the first space, trimmed, or an
        /// empty string, and De and En feed help and the candidate labels.
        /// </summary>
        private sealed class Cmd
        {
            public string Name;
            public string De;
            public string En;
            public string[] Alias;
            public Action<string> Run;
        }

        /// <summary>
        /// One suggestion row; Kind picks the badge and colour and marks app rows for the duplicate
        /// check, and a null Complete makes Tab fall back to name or path completion.
        /// </summary>
        private sealed class Cand
        {
            public string Label;
            public string Kind;
            public Action Run;
            public string Complete;
        }
    }
}
