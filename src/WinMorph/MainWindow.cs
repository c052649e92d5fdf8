/*
 * Main window of a WPF app in which the user picks one of the Presets, sees a rendered preview on
 * a paper sheet, applies it, and on a second page reviews, undoes or resets what was changed.
 * BuildSheet runs once in the constructor. BuildAll then builds the tiles, the ticket card and the
 * preview, and it runs again whenever the language changes. The ticket card's rows (passes), the
 * apply button parts and status are replaced on every BuildTicket, and Step, FinishPass and
 * Apply_Click act on whatever the last build created. The shared flags busy and working block tile
 * selection, keys, page and language switches and dialogs while an apply or restore runs on the
 * thread pool. printVersion makes sure only the newest preview request draws. Update checking and
 * downloading run in the background and only drive the update button text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinMorph.Core;
using WinMorph.Live;
using WinMorph.Shell;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Point = System.Windows.Point;
using Path = System.Windows.Shapes.Path;

namespace WinMorph
{
    public partial class MainWindow : Window
    {
        // ============================================================ Haltung
        //
        // Wenn "Animationen" am System aus ist, laufen alle Bewegungen in höchstens 120 ms.

        static readonly bool Calm = !SystemParameters.ClientAreaAnimation;

        // --- Bewegung: sanfte Kurven, kein Gefeder
        static readonly IEasingFunction Out = new QuinticEase { EasingMode = EasingMode.EaseOut };
        static readonly IEasingFunction OutSoft = new CubicEase { EasingMode = EasingMode.EaseOut };
        /// <summary>
        /// Ease-in curve, used where an element fades out to nothing: the blade and wash after a
        /// pull, and dialog children in CloseDialog.
        /// </summary>
        static readonly IEasingFunction In = new CubicEase { EasingMode = EasingMode.EaseIn };
        /// Für das Einziehen des Vorschaublatts und die Arbeitsanzeige
        static readonly IEasingFunction Pull = new CubicEase { EasingMode = EasingMode.EaseInOut };

        // --- Durchgänge: Schritt, (Anteil an der Arbeit, Dauer in ms). Pro Look kommen die
        //     passenden vor, siehe Passes().
        static readonly string[] Order = { "reset", "desktop", "lock", "shell" };
        /// <summary>
        /// The four shares add up to exactly 1.0 (0.12 + 0.30 + 0.18 + 0.40), so the apply button's
        /// fill reaches its full width only when every step has run. The duration is how long Step
        /// animates the fill for that step. DoneBefore walks Order, so Order and these keys must
        /// stay in step with each other.
        /// </summary>
        static readonly Dictionary<string, (double share, double dur)> Weights = new()
        {
            ["reset"] = (0.12, 600), ["desktop"] = (0.30, 1600), ["lock"] = (0.18, 900), ["shell"] = (0.40, 2600)
        };

        /// <summary>
        /// Read anew on every call, so text is only translated when it is rebuilt. Elements built
        /// before a language switch keep the old language until BuildAll or the page builders run
        /// again.
        /// </summary>
        static bool De => Loc.De;
        /// <summary>
        /// Every visible string goes through this two-way choice. Both the German and English text
        /// sit side by side at each call site.
        /// </summary>
        static string L(string de, string en) => De ? de : en;
        /// Deutsche Schreibweise mit Dezimalkomma
        static CultureInfo Ci => De ? new CultureInfo("de-DE") : CultureInfo.InvariantCulture;

        /// <summary>
        /// Unpacks a 0xRRGGBB integer. Shifting right by 16 or 8 and casting to byte keeps just
        /// that channel. For example, 0xD6006F gives R=0xD6, G=0x00, B=0x6F, and alpha defaults to
        /// opaque.
        /// </summary>
        static Color C(uint rgb, byte a = 255) => Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared by many elements and
        /// no change tracking is kept for it.
        /// </summary>
        static SolidColorBrush B(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
        /// <summary>
        /// Shortcut from a packed RGB integer straight to a frozen brush, with optional alpha.
        /// </summary>
        static SolidColorBrush B(uint rgb, byte a = 255) => B(C(rgb, a));
        /// <summary>
        /// Keeps the colour and swaps only the alpha. ShowPrint uses it to fade the ink colours
        /// inside the wash gradient.
        /// </summary>
        static Color A(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

        /// <summary>
        /// Resource lookup by key through the element tree and application resources. FindResource
        /// throws if a key such as "Paper" or "Magenta" is missing.
        /// </summary>
        Brush R(string key) => (Brush)FindResource(key);
        FontFamily Display => (FontFamily)FindResource("Display");
        FontFamily Mono => (FontFamily)FindResource("Mono");

        /// <summary>
        /// Every duration built with Ms is capped when Calm is on. For example, 640 ms becomes 120
        /// ms, while 80 ms stays 80 ms.
        /// </summary>
        static Duration Ms(double ms) => TimeSpan.FromMilliseconds(Calm ? Math.Min(ms, 120) : ms);

        /// <summary>
        /// Single helper behind most motion here. BeginAnimation replaces any animation already
        /// running on that property. Without a from value the animation starts at the current
        /// animated value, so an interrupted hover or lift continues smoothly instead of jumping.
        /// With Calm on, delays are dropped and every animation starts at once. done runs from the
        /// Completed event.
        /// </summary>
        static void Anim(IAnimatable el, DependencyProperty p, double to, double ms,
            IEasingFunction? ease = null, double? from = null, double delay = 0, Action? done = null)
        {
            var a = new DoubleAnimation(to, Ms(ms)) { EasingFunction = ease ?? Out, BeginTime = TimeSpan.FromMilliseconds(Calm ? 0 : delay) };
            if (from != null) a.From = from;
            if (done != null) a.Completed += (_, _) => done();
            el.BeginAnimation(p, a);
        }

        // ============================================================ Zustand

        Preset selected;
        /// <summary>
        /// True while an apply or a restore is running. Select, OnKey, SetHackerColor, SetLanguage,
        /// Update_Click, Apply_Click and RunRestore all check it, so a second operation cannot
        /// start on top of the first.
        /// </summary>
        bool busy;
        /// <summary>
        /// Preset id to its tile and its lift transform. BuildScreens refills it on every rebuild,
        /// and Select reads it to lift one tile and lower the others.
        /// </summary>
        readonly Dictionary<string, (RadioButton btn, TranslateTransform lift)> screens = new();
        /// <summary>
        /// In-memory preview cache keyed by preset id. SetLanguage clears it, SetHackerColor drops
        /// the terminal entry, and provisional entries are dropped once AppCatalog reports loaded,
        /// so each of those cases renders again.
        /// </summary>
        readonly Dictionary<string, BitmapSource> previews = new();

        // ============================================================ Seite Looks
        Image printOld = null!, printNew = null!;
        /// <summary>
        /// printArea stacks the backing, both images, the wash, the blade and the loading text.
        /// blade is the dark bar that runs down over the sheet during a pull.
        /// </summary>
        Grid printArea = null!, blade = null!;
        /// <summary>
        /// Coloured band that trails directly above the blade while the new preview is revealed.
        /// </summary>
        Rectangle wash = null!;
        TranslateTransform bladeMove = null!, washMove = null!;
        /// <summary>
        /// Clip on printNew. Its Rect height is animated from 0 to the full height, which is how
        /// the new image appears from the top down.
        /// </summary>
        RectangleGeometry reveal = null!;
        /// <summary>
        /// sheetCaption is declared but not assigned in the code shown. sheetLoading is shown
        /// whenever PreviewOf returns no bitmap.
        /// </summary>
        TextBlock sheetCaption = null!, sheetLoading = null!;
        StackPanel colorBar = null!;
        /// <summary>
        /// True between the start and the completion of a pull. While set, FitPrint leaves the
        /// reveal clip alone so a resize does not cut the running animation short.
        /// </summary>
        bool pulling;
        /// <summary>
        /// Counter handed out per ShowPrint call. Queued callbacks and animation completions
        /// compare their own copy against it and do nothing if a newer request has started.
        /// </summary>
        int printVersion;
        /// <summary>
        /// Ids whose cached preview came from WallpaperArt because the shell theme was missing or
        /// the app catalog was not loaded yet. When the catalog loads they are removed from the
        /// cache so the next request renders the full preview.
        /// </summary>
        readonly HashSet<string> provisional = new();
        /// <summary>
        /// Set once, in the AppCatalog.Loaded handler. Until then PreviewOf takes the WallpaperArt
        /// path for every look.
        /// </summary>
        bool catalogReady;

        // ============================================================ Zettel
        readonly List<Pass> passes = new();
        /// <summary>
        /// Recreated on every BuildTicket together with applyText, applyFill and applyScale. Code
        /// that touches them always reaches the ticket built last.
        /// </summary>
        Button applyBtn = null!;
        TextBlock applyText = null!, status = null!;
        Border applyFill = null!;
        ScaleTransform applyScale = null!;
        /// <summary>
        /// Step whose pass rows are currently filling, or null before the first progress report and
        /// after an apply ends. Step closes the previous one before it opens the next.
        /// </summary>
        string? currentStep;
        /// <summary>
        /// Restarted in Step. FinishPass reads it to print how long that step took.
        /// </summary>
        Stopwatch? stepClock;

        // ============================================================ Änderungen
        RestoreResult? lastRestore;
        /// <summary>
        /// Chooses the undo or the reset wording and success rule in Banner.
        /// </summary>
        bool lastWasUndo;
        /// <summary>
        /// -1 means nothing has been counted yet, so the first RefreshCount sets the badge without
        /// the bump animation.
        /// </summary>
        int lastCount = -1;

        /// <summary>
        /// True while the ShowWorking overlay covers the window. CloseDialog and Escape do nothing
        /// then, so the progress cover cannot be dismissed.
        /// </summary>
        bool working;

        // ============================================================ Update
        Updater.Release? update;
        /// <summary>
        /// Download task that yields the path of the update file. ShowUpdate, Update_Click and
        /// OnClosed read its Status to decide whether it is ready.
        /// </summary>
        Task<string>? updateFile;

        /// <summary>
        /// UI handles for one row of the ticket list. Several rows can share a Step ("shell" has
        /// two or three), and Step and FinishPass act on all rows with the same key together.
        /// </summary>
        sealed class Pass
        {
            public string Step = null!;
            public Border Fill = null!;
            public ScaleTransform FillScale = null!;
            public TextBlock State = null!;
            public Path Check = null!;
        }

        // ============================================================
        public MainWindow()
        {
            // Must run first: the named XAML elements (Mark, SheetHost, Overlay, the tabs) only
            // exist after it.
            InitializeComponent();
            RenderGuard.Watch(this);
            // If the embedded icon cannot be loaded, the window keeps its default icon and the
            // error is swallowed.
            try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/WinMorph.ico")); } catch { }
            // Registration mark in the header, 34 px with a 2.4 px stroke.
            Mark.Children.Add(RegMark(34, C(0xD6006F), 2.4));
            // Starts on the look that is currently applied. With none applied, Find gets an empty
            // string, and the first preset is used if nothing matches.
            selected = Presets.Find(ShellControl.CurrentPreset ?? "") ?? Presets.All[0];
            // The sheet has to exist before BuildAll, because ShowPrint writes into printArea, the
            // images and the reveal clip.
            BuildSheet();
            // The handler is posted to the dispatcher, so catalogReady, the cache and the preview
            // are changed on the UI thread.
            AppCatalog.Loaded += () => Dispatcher.BeginInvoke(() =>
            {
                catalogReady = true;
                // Dropping these entries makes PreviewOf render them again with the real theme on
                // their next request.
                foreach (var id in provisional) previews.Remove(id);
                // Only the look on screen is redrawn right away, and without the pull animation.
                if (provisional.Contains(selected.Id)) ShowPrint(selected, pull: false);
                // Once the catalog is ready no new ids are added, so the set stays empty after
                // this.
                provisional.Clear();
            });
            // The Loaded handler is attached before loading starts, so its completion cannot be
            // missed.
            AppCatalog.LoadAsync(Dispatcher);
            Task.Run(History.EnsureShortcuts);
            // First build, with the staggered entrance animations for tiles, ticket card and
            // preview.
            BuildAll(entrance: true);
            // The title bar colours need a window handle, and that handle only exists from
            // SourceInitialized on.
            SourceInitialized += (_, _) => LightTitleBar();
            // Below 1160 px of window width the ticket column narrows to 350 px, otherwise it is
            // 390 px.
            SizeChanged += (_, _) => TicketCol.Width = new GridLength(ActualWidth < 1160 ? 350 : 390);
            PreviewKeyDown += OnKey;
            Updater.MarkUiOpen();
            // Aufräumen im Hintergrund, wenn die Oberfläche aufgeht
            _ = Task.Run(() =>
            {
                // Runs on the thread pool together with the preview cleanup, so the window does
                // not wait for either.
                Updater.Cleanup();
                try
                {
                    // Deletes preview files untouched for more than seven days. Any IO error ends
                    // the sweep silently.
                    foreach (var f in Directory.GetFiles(PreviewDir))
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromDays(7)) File.Delete(f);
                }
                catch { }
            });
            // Fire and forget. CheckUpdate catches its own exceptions, so nothing escapes
            // unobserved.
            _ = CheckUpdate();
        }

        /// <summary>
        /// Read from ShellThemes each time, so tiles, inks and the ticket follow SetHackerColor
        /// without a separate copy.
        /// </summary>
        static Color Hacker => ShellThemes.HackerColor;

        /// Flächenfarben je Look, der Hacker frei wählbar
        static Color[] Inks(Preset p) => p.Id switch
        {
            "win7" => new[] { C(0x0A62C9), C(0x37B4F2), C(0x7ED957) },
            "zen" => new[] { C(0x0E7C78), C(0xF0621F), C(0x4A8A3E) },
            "macos" => new[] { C(0x1E6FE0), C(0x3FA9F5), C(0xFF9F0A) },
            _ => new[] { C(0x0B0F0C), Hacker, Applier.Mix(Hacker, Colors.Black, 0.55) },
        };

        /// <summary>
        /// Background gradient for a look's tile and ticket header, at 45 degrees. terminal, zen
        /// and macos have fixed gradients. Every other id runs from its first ink to a mix of the
        /// first and second ink at 0.35.
        /// </summary>
        static Brush Field(Preset p)
        {
            var ink = Inks(p);
            var b = p.Id switch
            {
                "terminal" => new LinearGradientBrush(C(0x050806), C(0x142019), 45),
                "zen" => new LinearGradientBrush(C(0x13958F), C(0x0B4F5C), 45),
                "macos" => new LinearGradientBrush(C(0x3A82EA), C(0x0E318E), 45),
                _ => new LinearGradientBrush(ink[0], Applier.Mix(ink[0], ink[1], 0.35), 45),
            };
            // Frozen like the brushes from B, because the same brush instance is built anew per
            // call and never changed.
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Text colour on top of Field: the terminal look writes in the chosen hacker colour, and
        /// every other look in white.
        /// </summary>
        static Color OnField(Preset p) => p.Id == "terminal" ? Hacker : Colors.White;

        // ============================================================ Aufbau

        void BuildAll(bool entrance = false)
        {
            // BuildAll rewrites every language-dependent piece, both at startup and after
            // SetLanguage.
            TLooks.Text = L("Looks", "Looks");
            TChanges.Text = L("Änderungen", "Changes");
            // Sprachwahl: die gewählte Seite leuchtet, die andere tritt zurück
            LangDe.Opacity = De ? 1 : 0.55;
            // The active language button is fully opaque on paper, while the other fades to 0.55
            // on a transparent background.
            LangEn.Opacity = De ? 0.55 : 1;
            LangDe.Background = De ? R("Paper") : Brushes.Transparent;
            LangEn.Background = De ? Brushes.Transparent : R("Paper");
            // Keeps the update button text in the current language.
            ShowUpdate();
            BuildScreens(entrance);
            BuildTicket(entrance);
            ShowPrint(selected, pull: true, entrance);
            RefreshCount();
            // The changes page is rebuilt only when visible. Otherwise Tab_Checked builds it fresh
            // when the page is opened.
            if (ChangesPage.Visibility == Visibility.Visible) BuildChanges();
        }

        /// <summary>
        /// Draws a registration mark. The ring is 62% of size, two full-length lines as thick as
        /// the stroke form the cross, and a solid dot is 24% of size. For size 34 the ring is about
        /// 21 px and the dot about 8 px. It ignores hit testing, so clicks pass through it.
        /// </summary>
        static FrameworkElement RegMark(double size, Color c, double stroke = 1.2)
        {
            var g = new Grid { Width = size, Height = size, IsHitTestVisible = false };
            var br = B(c);
            g.Children.Add(new Ellipse { Width = size * 0.62, Height = size * 0.62, Stroke = br, StrokeThickness = stroke,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            g.Children.Add(new Rectangle { Width = stroke, Fill = br, HorizontalAlignment = HorizontalAlignment.Center });
            g.Children.Add(new Rectangle { Height = stroke, Fill = br, VerticalAlignment = VerticalAlignment.Center });
            g.Children.Add(new Ellipse { Width = size * 0.24, Height = size * 0.24, Fill = br,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            return g;
        }

        // ---------- Bilder

        void BuildScreens(bool entrance)
        {
            // Both the panel and the map are emptied so no tile or handler from an earlier build
            // stays reachable.
            ScreenRow.Children.Clear();
            screens.Clear();
            // The preset id that is applied on the system, which gets the Active stamp.
            var current = ShellControl.CurrentPreset;
            int i = 0;
            foreach (var p in Presets.All)
            {
                var fg = OnField(p);
                var inner = new Grid { Margin = new Thickness(16, 10, 14, 12) };
                // Der Name läuft nicht außerhalb der Kachel, sondern schrumpft, bis er hineinpasst
                var title = new Viewbox
                {
                    StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -2, 70, 0),
                    Child = new TextBlock
                    {
                        Text = p.Name,
                        FontFamily = Display,
                        FontWeight = FontWeights.ExtraBold,
                        FontSize = 34,
                        Foreground = B(fg),
                    },
                };
                // The title sits top left with 70 px kept free on the right, where the Active
                // stamp goes.
                inner.Children.Add(title);
                if (p.Id == current) inner.Children.Add(ActiveStamp());

                var lift = new TranslateTransform();   // hebt sich beim Überfahren und bei der Auswahl
                var slot = new TranslateTransform();   // für das Einblenden beim Start
                // GroupName makes the tiles a single choice. The first and last tiles keep a 4 px
                // outer margin and all inner gaps are 9 px. The tooltip's key number i + 1 matches
                // the digit OnKey maps to this tile.
                var rb = new RadioButton
                {
                    Style = (Style)FindResource("Screen"),
                    GroupName = "look",
                    Background = Field(p),
                    BorderBrush = R("Magenta"),
                    Content = inner,
                    IsChecked = p == selected,
                    Margin = new Thickness(i == 0 ? 4 : 9, 6, i == Presets.All.Count - 1 ? 4 : 9, 2),
                    ToolTip = L("Taste ", "Key ") + (i + 1),
                    RenderTransform = new TransformGroup { Children = { lift, slot } },
                };
                // The look's name becomes the tile's accessible name, since its visible content is
                // only a layout grid.
                AutomationProperties.SetName(rb, p.Name);
                // Shadow opacity 0.28 on the selected tile and 0.08 on the rest. Select animates
                // between these two values.
                rb.Effect = new DropShadowEffect
                {
                    Color = C(0x16171B), BlurRadius = 22, ShadowDepth = 8, Direction = 270,
                    Opacity = p == selected ? 0.28 : 0.08,
                };
                // The selected tile starts lifted to the same -5 px that Select animates to.
                if (p == selected) lift.Y = -5;
                var preset = p;
                // Checking a tile runs Select, which returns at once when that look is already
                // selected.
                rb.Checked += (_, _) => Select(preset);
                // Hover lifts by 2 px only on tiles that are not selected, so the selected tile
                // stays at -5 px.
                rb.MouseEnter += (_, _) => { if (preset != selected) Anim(lift, TranslateTransform.YProperty, -2, 160, OutSoft); };
                rb.MouseLeave += (_, _) => { if (preset != selected) Anim(lift, TranslateTransform.YProperty, 0, 220, OutSoft); };
                // The map entry is replaced on every rebuild, and the old RadioButton left the
                // panel with the Clear above.
                screens[p.Id] = (rb, lift);
                ScreenRow.Children.Add(rb);

                // Staggered entrance. Each tile starts 26 px low and transparent, and starts
                // moving after 160 + i·60 ms. The fourth tile (i = 3) begins at 340 ms.
                if (entrance)
                {
                    // auffächern, jede Karte kommt etwas später und setzt sich hin
                    slot.Y = 26;
                    rb.Opacity = 0;
                    Anim(slot, TranslateTransform.YProperty, 0, 640, Out, delay: 160 + i * 60);
                    Anim(rb, UIElement.OpacityProperty, 1, 380, OutSoft, delay: 160 + i * 60);
                }
                i++;
            }
        }

        /// <summary>
        /// Magenta label in the tile's top right corner, turned 4 degrees about its centre.
        /// </summary>
        FrameworkElement ActiveStamp() => new Border
        {
            Child = new TextBlock { Text = L("Aktiv", "Active"), FontFamily = Display, FontWeight = FontWeights.ExtraBold, FontSize = 13, Foreground = R("Paper") },
            Background = R("Magenta"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 1, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = new RotateTransform(4), RenderTransformOrigin = new Point(0.5, 0.5),
        };

        /// <summary>
        /// Moves the selection to another look, lifting its tile and rebuilding the ticket and
        /// preview.
        /// </summary>
        void Select(Preset p)
        {
            if (p == selected) return;
            // The RadioButton has already changed its own check state. While busy, the check goes
            // back to the look being applied and the selection stays put.
            if (busy) { screens[selected.Id].btn.IsChecked = true; return; }
            selected = p;
            foreach (var kv in screens)
            {
                bool on = kv.Key == p.Id;
                var (btn, lift) = kv.Value;
                // The new tile rises to -5 px over 480 ms with a BackEase of amplitude 0.6, which
                // overshoots slightly. The others settle to 0 over 260 ms.
                Anim(lift, TranslateTransform.YProperty, on ? -5 : 0, on ? 480 : 260, on ? new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 } : OutSoft);
                if (btn.Effect is DropShadowEffect ds) Anim(ds, DropShadowEffect.OpacityProperty, on ? 0.28 : 0.08, 260, OutSoft);
                // When called from a key press, the tile is not checked yet. Checking it raises
                // Checked, which calls Select again, and that call returns because selected
                // already equals p.
                if (on && btn.IsChecked != true) btn.IsChecked = true;
            }
            // The ticket is rebuilt before the preview, so its rows and label belong to the new
            // look while the pull starts.
            BuildTicket(false);
            ShowPrint(p, pull: true);
        }

        /// <summary>
        /// Runs as PreviewKeyDown on the window, before focused controls see the key.
        /// </summary>
        void OnKey(object sender, KeyEventArgs e)
        {
            // im offenen Dialog schließt Escape ihn, sonst gelten keine Tasten
            if (Overlay.Visibility == Visibility.Visible)
            {
                // With a dialog open, only Escape is handled, and not while the working cover is
                // up. Every other key falls through unhandled.
                if (e.Key == Key.Escape && !working) { CloseDialog(); e.Handled = true; }
                return;
            }
            // Auf der Änderungen-Seite gelten keine Tasten für den Bildschirm-Wähler, STRG+Enter ebenso nicht
            if (LooksPage.Visibility != Visibility.Visible || busy || e.OriginalSource is TextBox) return;
            // Maps the top-row digits 1 to 9 and the numpad digits 1 to 9 to a zero-based index.
            // NumPad3 gives 2, the third look. Any other key gives -1.
            int idx = e.Key >= Key.D1 && e.Key <= Key.D9 ? e.Key - Key.D1
                    : e.Key >= Key.NumPad1 && e.Key <= Key.NumPad9 ? e.Key - Key.NumPad1 : -1;
            // Digits beyond the number of presets are ignored.
            if (idx >= 0 && idx < Presets.All.Count) { Select(Presets.All[idx]); e.Handled = true; return; }
            // Ctrl+Enter applies the selected look. The null arguments are never read by
            // Apply_Click.
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control) { Apply_Click(null!, null!); e.Handled = true; }
        }

        // ============================================================ Hauptseite

        void BuildSheet()
        {
            // Built once. The host is cleared only so the sheet is never added twice.
            SheetHost.Children.Clear();
            // Das Papierblatt, auf dem die Vorschau liegt
            var sheet = new Border
            {
                Background = R("Paper"),
                Margin = new Thickness(18, 16, 18, 16),
                Padding = new Thickness(8, 6, 8, 14),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Direction = 270, Opacity = 0.14, Color = C(0x16171B) },
            };
            // Only child of the sheet, holding the centring grid.
            var stack = new DockPanel();

            // Starting size in 16:9. FitPrint overwrites it with the largest whole-pixel 16:9 box
            // that fits.
            printArea = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true,
                Width = 640, Height = 360,   // wird in FitPrint dem Rahmen angepasst
            };
            // Two stacked images. printOld shows the current preview, and printNew lies on top
            // with the reveal clip during a pull.
            printOld = new Image { Stretch = Stretch.Uniform };
            printNew = new Image { Stretch = Stretch.Uniform };
            // High-quality scaling, since the stored previews (1440×810 or 1280×720) are shown
            // smaller.
            RenderOptions.SetBitmapScalingMode(printOld, BitmapScalingMode.HighQuality);
            RenderOptions.SetBitmapScalingMode(printNew, BitmapScalingMode.HighQuality);
            // The clip starts empty, so printNew shows nothing until FitPrint or a pull gives it a
            // size.
            reveal = new RectangleGeometry(new Rect());
            printNew.Clip = reveal;
            // Light grey backing, seen whenever no preview is loaded or the uniform stretch leaves
            // bars.
            printArea.Children.Add(new Border
            {
                Background = B(0xF1F2F5),
            });
            printArea.Children.Add(printOld);
            printArea.Children.Add(printNew);
            // 90 px high, invisible until a pull. Its fill is set per look in ShowPrint.
            wash = new Rectangle
            {
                Height = 90, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false, Opacity = 0,
            };
            washMove = new TranslateTransform();
            wash.RenderTransform = washMove;
            printArea.Children.Add(wash);
            // 26 px in total: a 16 px light rounded bar on top and a 10 px dark strip below it.
            blade = new Grid { Height = 26, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Opacity = 0 };
            blade.Children.Add(new Border
            {
                Height = 16, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(3),
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(C(0xE9ECF1), 0), new GradientStop(C(0xA7ADB7), 0.6), new GradientStop(C(0x80868F), 1),
                }, 90),
            });
            blade.Children.Add(new Border
            {
                Height = 10, VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(0, 0, 2, 2),
                Background = new LinearGradientBrush(C(0x2B2C31), C(0x101114), 90),
            });
            blade.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 5, Direction = 270, Opacity = 0.35 };
            bladeMove = new TranslateTransform();
            blade.RenderTransform = bladeMove;
            printArea.Children.Add(blade);
            // Shown only while PreviewOf has no bitmap for the look.
            sheetLoading = new TextBlock
            {
                Text = L("Vorschau lädt …", "Loading preview …"), FontSize = 14, Foreground = R("Faint"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            printArea.Children.Add(sheetLoading);
            // The 8 px margin here is one of the amounts FitPrint subtracts.
            printArea.Margin = new Thickness(8);
            var center = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            center.Children.Add(printArea);
            stack.Children.Add(center);
            sheet.Child = stack;
            SheetHost.Children.Add(sheet);
            // Every size change of the host refits the print area.
            SheetHost.SizeChanged += (_, _) => FitPrint();
        }

        /// Das Bild auf die Seite im Rahmen einpassen, 16:9 in ganzen Pixeln
        void FitPrint()
        {
            // Rahmen, Polster und etwas Luft abziehen
            var w = SheetHost.ActualWidth - 36 - 16 - 16 - 4;
            // The width loses 36 (the sheet's margin of 18 on each side), 16 (its padding of 8 +
            // 8), 16 (printArea's margin of 8 + 8) and 4 spare. The height loses 32 (16 + 16), 20
            // (padding 6 + 14), 16 and 4.
            var h = SheetHost.ActualHeight - 32 - 20 - 16 - 4;
            // Before layout, or in a tiny window, the current size is kept.
            if (w <= 0 || h <= 0) return;
            // k is the largest unit that fits both ways. With w = 800 and h = 400, k = min(50,
            // 44.4) = 44.4, so the area becomes floor(711.1) × floor(400) = 711 × 400.
            var k = Math.Min(w / 16, h / 9);
            printArea.Width = Math.Floor(16 * k);
            printArea.Height = Math.Floor(9 * k);
            // Outside a pull, the clip is released from any held animation and set to the new full
            // size, so printNew is never cut. During a pull the Completed handler does this at the
            // end.
            if (!pulling) { reveal.BeginAnimation(RectangleGeometry.RectProperty, null); reveal.Rect = new Rect(0, 0, printArea.Width, printArea.Height); }
        }

        /// <summary>
        /// Shows a look's preview, either at once or with the pull animation that slides the new
        /// sheet in under the blade.
        /// </summary>
        void ShowPrint(Preset p, bool pull, bool entrance = false)
        {
            // This call's ticket. Any later ShowPrint makes it stale.
            int v = ++printVersion;
            var inks = Inks(p);
            // The work is posted. At entrance, Background priority lets the window draw first,
            // because PreviewOf may render synchronously. Otherwise Input priority keeps it ahead
            // of idle work.
            Dispatcher.BeginInvoke(entrance ? DispatcherPriority.Background : DispatcherPriority.Input, () =>
            {
                // A newer request has been queued since, so this one draws nothing.
                if (v != printVersion) return;
                var bmp = PreviewOf(p);
                sheetLoading.Visibility = bmp == null ? Visibility.Visible : Visibility.Collapsed;
                // Without animation the bitmap goes straight into printOld. A null bitmap also
                // empties printOld, leaving the grey backing and the loading text.
                if (!pull || Calm || bmp == null)
                {
                    printOld.Source = bmp; printNew.Source = null;
                    return;
                }
                // das Blatt zieht sich aus dem Schacht, darüber läuft die Schiene mit
                printNew.Source = bmp;
                // Snapshot of the current size. A resize during the pull does not change these
                // targets.
                double w = printArea.Width, h = printArea.Height;
                // 900 ms and a 240 ms delay at entrance, otherwise 620 ms with no delay. These are
                // plain TimeSpans, not Ms, because the Calm case has already returned above.
                var dur = TimeSpan.FromMilliseconds(entrance ? 900 : 620);
                var delay = TimeSpan.FromMilliseconds(entrance ? 240 : 0);
                // Vertical gradient: fully transparent at the top, the first ink at alpha 110 at
                // 72% down, and the second ink at alpha 170 at the bottom edge, which touches the
                // blade.
                wash.Fill = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(A(inks[0], 0), 0), new GradientStop(A(inks[0], 110), 0.72), new GradientStop(A(inks[1], 170), 1),
                }, 90);
                pulling = true;
                // The clip grows from height 0 to the full height, revealing printNew top down in
                // step with the blade.
                var ra = new RectAnimation(new Rect(0, 0, w, 0), new Rect(0, 0, w, h), dur) { EasingFunction = Pull, BeginTime = delay };
                ra.Completed += (_, _) =>
                {
                    // A newer pull owns the images and the clip now, so this completion leaves
                    // them alone.
                    if (v != printVersion) return;
                    pulling = false;
                    // The new image becomes the old one and the top layer is emptied, ready for
                    // the next pull.
                    printOld.Source = printNew.Source;
                    printNew.Source = null;
                    // Removing the animation lets the local Rect value apply. Otherwise the
                    // animation's held final Rect would win, and it may hold an old size if the
                    // window was resized.
                    reveal.BeginAnimation(RectangleGeometry.RectProperty, null);
                    reveal.Rect = new Rect(0, 0, printArea.Width, printArea.Height);
                    // Blade and wash fade out where they stopped at the bottom edge.
                    Anim(blade, UIElement.OpacityProperty, 0, 180, In);
                    Anim(wash, UIElement.OpacityProperty, 0, 260, In);
                };
                reveal.BeginAnimation(RectangleGeometry.RectProperty, ra);
                // The blade starts at -26, exactly its own height above the top, so it enters
                // unseen and ends at h, just below the area.
                bladeMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-26, h, dur) { EasingFunction = Pull, BeginTime = delay });
                // The wash runs from -116 (-26 - 90) to h - 90, so its 90 px bottom edge always
                // sits on the blade's top edge.
                washMove.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-116, h - 90, dur) { EasingFunction = Pull, BeginTime = delay });
                // The blade and wash fade in within 80 and 120 ms, once the shared delay has
                // passed.
                blade.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(80)) { BeginTime = delay });
                wash.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)) { BeginTime = delay });
            });
        }

        /// Die Vorschau eines Looks, aus dem Speicher, aus der Datei oder frisch gerechnet
        BitmapSource? PreviewOf(Preset p)
        {
            // Lookup order: memory cache, then the disk file, then a fresh render.
            if (previews.TryGetValue(p.Id, out var cached)) return cached;
            var file = PreviewFile(p);
            // A disk hit is cached in memory too, so later requests skip the file.
            var disk = LoadPreview(file);
            if (disk != null) return previews[p.Id] = disk;
            var theme = ShellThemes.For(p.Id);
            BitmapSource bmp;
            try
            {
                // Without a shell theme or before the catalog loads, a plain 1280×720 wallpaper
                // render is used and the id is marked for a later redraw.
                if (theme == null || !catalogReady)
                {
                    provisional.Add(p.Id);   // vorläufig, später neu mit dem echten Bild
                    bmp = WallpaperArt.Render(p, 1280, 720, false);
                }
                else
                {
                    // Full preview at 1440×810 through a ShellHost. DisposePreview runs in
                    // finally, so it is released even if rendering throws.
                    var host = new ShellHost(theme, true);
                    try { bmp = host.RenderPreview(p, 1440, 810, true, 0.85); }
                    finally { host.DisposePreview(); }
                    // Frozen before the background task reads it. A frozen BitmapSource may be
                    // used from another thread.
                    if (!bmp.IsFrozen) bmp.Freeze();
                    // The PNG is written to a .tmp file first and then copied over the real name,
                    // so a half-written file never has the name LoadPreview looks for. Any IO
                    // error is swallowed, and the preview then simply stays memory-only.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            var enc = new PngBitmapEncoder();
                            enc.Frames.Add(BitmapFrame.Create(bmp));
                            using (var f = File.Create(file + ".tmp")) enc.Save(f);
                            File.Copy(file + ".tmp", file, true);
                            File.Delete(file + ".tmp");
                        }
                        catch { }
                    });
                }
            }
            catch { return null; }
            // Covers the WallpaperArt path, which the theme branch has already frozen. Any render
            // exception has already returned null, and ShowPrint then shows the loading text.
            if (!bmp.IsFrozen) bmp.Freeze();
            // Provisional previews are cached as well, until the catalog's Loaded handler removes
            // them.
            return previews[p.Id] = bmp;
        }

        /// <summary>
        /// Creates the folder on every access, so callers can write or list right away.
        /// </summary>
        static string PreviewDir
        {
            get { var d = System.IO.Path.Combine(Backup.DataDir, "previews"); Directory.CreateDirectory(d); return d; }
        }

        /// Dateiname mit Look, Sprache, Terminalfarbe und Version, damit kein alter Cache passt
        static string PreviewFile(Preset p)
        {
            // Example: zen in German gives "zen-print-de--" plus Updater.Version and ".png". The
            // variant is empty, hence the double dash. A change of look, language, terminal colour
            // or version therefore misses the old file.
            var fg = ShellThemes.HackerColor;
            // Two hex digits per channel, six in all. Only the terminal look's preview depends on
            // the colour.
            var variant = p.Id == "terminal" ? fg.R.ToString("X2") + fg.G.ToString("X2") + fg.B.ToString("X2") : "";
            return System.IO.Path.Combine(PreviewDir, $"{p.Id}-print-{(De ? "de" : "en")}-{variant}-{Updater.Version}.png");
        }

        /// <summary>
        /// Returns null on any failure, so PreviewOf falls back to rendering.
        /// </summary>
        static BitmapSource? LoadPreview(string file)
        {
            try
            {
                var fi = new FileInfo(file);
                // Files missing, smaller than 1000 bytes, or written more than one day ago are
                // rejected.
                if (!fi.Exists || fi.Length < 1000 || DateTime.UtcNow - fi.LastWriteTimeUtc > TimeSpan.FromDays(1)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;   // die Datei bleibt frei, nicht gesperrt
                bmp.UriSource = new Uri(file);
                bmp.EndInit();
                // Frozen so it can be cached and shared like the rendered previews.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        // ============================================================ Zettel

        /// Die Durchgänge pro Look, jeder mit eigenem Haken. Diese Texte sagen, was an deinem Rechner zusätzlich
        /// zum Hintergrund wirklich passiert.
        static (string step, string de, string en, string detailDe, string detailEn)[] Passes(Preset p) => p.Id switch
        {
            "win7" => new[]
            {
                ("desktop", "Desktop", "Desktop", "Aero-Hintergrund", "Aero wallpaper"),
                ("lock", "Sperrbildschirm", "Lock screen", "Windows-7-Anmeldung mit Kontobild, auch bei Win+L", "Windows 7 sign-in with your account picture, also on Win+L"),
                ("shell", "Taskleiste, Startmenü, Alt+Tab", "Taskbar, Start menu, Alt+Tab", "Glasleiste mit Startkugel, Aero-Alt+Tab, blaue Titelleisten", "Glass bar with start orb, Aero Alt+Tab, blue title bars"),
                ("shell", "WLAN, Ton, Akku, Uhr", "Wi-Fi, sound, battery, clock", "Die Windows-7-Panels und Sprechblasen", "The Windows 7 panels and balloon tips"),
                ("shell", "Explorer, Task-Manager, Ausführen", "Explorer, Task Manager, Run", "Im Windows-7-Stil; Ordner öffnen sich immer darin; Aero-Mauszeiger", "In Windows 7 style; folders always open in it; Aero pointers"),
            },
            "zen" => new[]
            {
                ("desktop", "Desktop", "Desktop", "Koi-Teich, die Koi schwimmen", "Koi pond, the koi swim"),
                ("lock", "Sperrbildschirm", "Lock screen", "Uhr und Glasfeld über dem Teich, auch bei Win+L", "Clock and glass field over the pond, also on Win+L"),
                ("shell", "Leiste, Startmenü, Alt+Tab", "Bar, Start menu, Alt+Tab", "Milchglas über dem Teich, Lotus-Start, Teichspiegel", "Frosted glass over the pond, lotus start, pond mirror"),
                ("shell", "WLAN, Klang, Akku, Kalender, Ruhe", "Wi-Fi, sound, battery, calendar, calm", "Glas-Panels, Fokus-Timer, Atmen, Nicht stören", "Glass panels, focus timer, breathing, do not disturb"),
                ("shell", "Dateien, Aktivität, Ausführen", "Files, Activity, Run", "Eigene Zen-Apps statt Explorer und Task-Manager; Zen-Mauszeiger", "Own Zen apps instead of Explorer and Task Manager; Zen pointers"),
            },
            "macos" => new[]
            {
                ("desktop", "Desktop", "Desktop", "Glaswellen unter dem Morgenhimmel, sie ziehen langsam", "Glass waves under the morning sky, drifting slowly"),
                ("lock", "Sperrbildschirm", "Lock screen", "Große Uhr, Konto und Passwortfeld wie am Mac, auch bei Win+L", "Large clock, account and password field like on a Mac, also on Win+L"),
                ("shell", "Menüleiste, Dock, Launchpad", "Menu bar, Dock, Launchpad", "Apple-Menü, Programm-Menüs, Dock mit Finder und Papierkorb, App-Umschalter", "Apple menu, app menus, Dock with Finder and Trash, app switcher"),
                ("shell", "Kontrollzentrum, WLAN, Batterie, Mitteilungen", "Control Center, Wi-Fi, battery, notifications", "Die Menüs der Menüleiste und die Mitteilungszentrale mit Widgets", "The menu bar menus and Notification Center with widgets"),
                ("shell", "Finder, Aktivitätsanzeige, Spotlight", "Finder, Activity Monitor, Spotlight", "Eigene Mac-Apps statt Explorer, Task-Manager und Ausführen; Mac-Zeiger", "Own Mac apps instead of Explorer, Task Manager and Run; Mac pointers"),
            },
            _ => new[]
            {
                ("desktop", "Desktop", "Desktop", "Live-Systeminfos neben deinen Symbolen", "Live system info next to your icons"),
                ("lock", "Sperrbildschirm", "Lock screen", "Terminal-Anmeldung im Code-Regen, auch bei Win+L", "Terminal sign-in in the code rain, also on Win+L"),
                ("shell", "Statuszeile, Terminal, Alt+Tab", "Status line, terminal, Alt+Tab", "Netz, CPU, RAM, Akku, Uhr; Windows-Taste öffnet das Terminal", "Network, CPU, RAM, battery, clock; the Windows key opens the terminal"),
                ("shell", "Dateien, Task-Manager, Ausführen", "Files, task manager, run", "Terminal-Apps; Ordner öffnen sich immer darin; Mauszeiger in deiner Farbe", "Terminal apps; folders always open in them; pointers in your colour"),
            },
        };

        /// <summary>
        /// Builds the card on the right: a head with the look name, a scrolling list of passes and
        /// the apply block at the bottom. It refills passes and replaces every apply-button field.
        /// </summary>
        void BuildTicket(bool entrance)
        {
            var p = selected;   // fest einfangen, Select() kann während des Aufbaus weiterlaufen
            var inks = Inks(p);
            // Both are emptied, so Step and FinishPass only reach rows of this card.
            TicketHost.Children.Clear();
            passes.Clear();
            var card = new Border
            {
                Background = R("Paper"),
                CornerRadius = new CornerRadius(14),
                BorderBrush = R("Rule"),
                BorderThickness = new Thickness(1.2),
                ClipToBounds = true,
            };
            // The list is added last so it fills the space between the head docked at the top and
            // the body docked at the bottom. Changing the add order breaks that.
            var panel = new DockPanel { LastChildFill = true };

            var head = new Border
            {
                Background = Field(p), Padding = new Thickness(26, 18, 26, 18),
                CornerRadius = new CornerRadius(13, 13, 0, 0),
            };
            var titles = new StackPanel();
            titles.Children.Add(new TextBlock
            {
                Text = p.Name, FontFamily = Display, FontWeight = FontWeights.ExtraBold, FontSize = 46,
                Foreground = B(OnField(p)),
            });
            head.Child = titles;
            DockPanel.SetDock(head, Dock.Top);
            panel.Children.Add(head);

            var body = new StackPanel { Margin = new Thickness(26, 4, 26, 22) };

            // When this look is already applied, the label says "again".
            var applyLabel = ShellControl.CurrentPreset == p.Id
                ? L(p.Name + " neu anwenden", "Apply " + p.Name + " again")
                : L(p.Name + " anwenden", "Apply " + p.Name);
            // Three layers in one cell: the button, a fill drawn over it that grows left to right
            // as progress, and the label on top. Fill and label ignore hit testing, so clicks
            // still reach the button.
            applyBtn = new Button
            {
                Style = (Style)FindResource("Btn"), HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetName(applyBtn, applyLabel);
            applyBtn.Click += Apply_Click;
            // ScaleX 0 keeps the fill invisible. The default origin of 0 makes it grow from the
            // left edge.
            applyScale = new ScaleTransform(0, 1);
            applyFill = new Border
            {
                Background = R("MagentaDeep"), CornerRadius = new CornerRadius(8),
                RenderTransform = applyScale, IsHitTestVisible = false,
            };
            applyText = new TextBlock
            {
                Text = applyLabel, FontSize = 15.5, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
            };
            var applyWrap = new Grid();
            applyWrap.Children.Add(applyBtn);
            applyWrap.Children.Add(applyFill);
            applyWrap.Children.Add(applyText);
            body.Children.Add(applyWrap);

            // Status line under the button, written by Step, Apply_Click and SetHackerColor.
            status = new TextBlock
            {
                FontSize = 13, Foreground = R("Sub"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 11, 0, 0), LineHeight = 19,
            };
            body.Children.Add(status);
            // Docked at the bottom before the list is added, as the LastChildFill layout needs.
            DockPanel.SetDock(body, Dock.Bottom);
            panel.Children.Add(body);

            // die Liste darüber scrollt, wenn sie nicht in die Karte passt
            var listHost = new StackPanel { Margin = new Thickness(26, 16, 26, 8) };
            // Counts the rows to pick their colour.
            int k = 0;
            foreach (var pass in Passes(p))
            {
                // Terminal: the first row uses the hacker colour mixed toward black at 0.55, and
                // the rest use the pure colour. Other looks use inks[k] capped at 2, so for zen's
                // five rows the inks are 0, 1, 2, 2, 2.
                var c = p.Id == "terminal" ? (k == 0 ? Applier.Mix(Hacker, Colors.Black, 0.55) : Hacker) : inks[Math.Min(k, 2)];
                // True for light colours, whose channels add up to more than 600. White is 765.
                // Such rows get a dark check and a fixed beige border, because a border in their
                // own colour would barely show on paper. The check is also dark when green alone
                // is above 200.
                var darkInk = c.R + c.G + c.B > 600;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Kästchen mit Haken, füllt sich von unten, während der Schritt läuft
                var check = new Path
                {
                    Data = Geometry.Parse("M4,10 L8,14 L15,5"), Stroke = B(darkInk || c.G > 200 ? C(0x16171B) : C(0xFFFFFF)), StrokeThickness = 2.2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                    StrokeDashArray = new DoubleCollection { 20, 20 }, StrokeDashOffset = 20, Width = 19, Height = 19, Opacity = 0,
                };
                // The fill starts a quarter full and grows from the bottom edge, since its origin
                // is y = 1. The check above starts with dash offset 20, the full dash length, so
                // nothing is drawn until FinishPass animates the offset to 0.
                var fillScale = new ScaleTransform(1, 0.25);
                var fill = new Border { Background = B(c), RenderTransformOrigin = new Point(0.5, 1), RenderTransform = fillScale };
                var marker = new Grid();
                marker.Children.Add(fill);
                marker.Children.Add(check);
                // ClipToBounds keeps the growing fill inside the 22 px box.
                var mark = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(3),
                    BorderBrush = B(darkInk ? C(0xB9AC98) : c), BorderThickness = new Thickness(1.6),
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0),
                    ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left,
                    Child = marker,
                };
                row.Children.Add(mark);

                var texts = new StackPanel();
                // Bold step name. The detail below uses the other language's field only when that
                // language is active.
                texts.Children.Add(new TextBlock { Text = De ? pass.de : pass.en, FontSize = 14, FontWeight = FontWeights.Bold });
                texts.Children.Add(new TextBlock
                {
                    // Wortverbinder um das "+", damit etwa Win+L nicht umbricht
                    Text = (De ? pass.detailDe : pass.detailEn).Replace("+", "\u2060+\u2060"), FontSize = 12.5, Foreground = R("Sub"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0),
                });
                Grid.SetColumn(texts, 1);
                row.Children.Add(texts);

                // Right-hand column: empty, then "running", then the seconds or "error" or
                // "skipped".
                var statusText = new TextBlock
                {
                    FontFamily = Mono, FontSize = 11.5, Foreground = R("Faint"),
                    Margin = new Thickness(10, 3, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                };
                Grid.SetColumn(statusText, 2);
                row.Children.Add(statusText);

                listHost.Children.Add(row);
                // The pass keeps the step key from Passes, which Step and FinishPass match
                // against.
                passes.Add(new Pass { Step = pass.step, Fill = fill, FillScale = fillScale, State = statusText, Check = check });
                k++;
            }
            // Terminal: die Schriftfarbe am Desktop, gleich hier änderbar
            if (p.Id == "terminal") listHost.Children.Add(ColorPicker());
            // Scrolls only when the rows and the terminal colour picker are taller than the card.
            // It takes no keyboard focus itself.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = listHost, Focusable = false };
            panel.Children.Add(scroll);
            card.Child = panel;
            TicketHost.Children.Add(card);

            // einsetzen: die Liste kommt von unten, der Kopf rollt von oben ins Bild
            var move = new TranslateTransform(0, entrance ? 24 : 10);
            // The list starts 24 px low at entrance and 10 px otherwise, and eases up while fading
            // in after 260 or 60 ms.
            listHost.RenderTransform = move;
            listHost.Opacity = 0;
            Anim(move, TranslateTransform.YProperty, 0, 520, Out, delay: entrance ? 260 : 60);
            Anim(listHost, UIElement.OpacityProperty, 1, 340, OutSoft, delay: entrance ? 260 : 60);
            // The header drops in from 8 px above on every build.
            var headMove = new TranslateTransform(0, -8);
            head.RenderTransform = headMove;
            Anim(headMove, TranslateTransform.YProperty, 0, 420, Out);
            // Only at startup: the whole card slides 28 px in from the right and fades in after 80
            // ms.
            if (entrance)
            {
                // der ganze Zettel gleitet beim Start herein
                var slide = new TranslateTransform(28, 0);
                card.RenderTransform = slide;
                card.Opacity = 0;
                Anim(slide, TranslateTransform.XProperty, 0, 700, Out, delay: 80);
                Anim(card, UIElement.OpacityProperty, 1, 420, OutSoft, delay: 80);
            }
            // The new apply button, tiles and tabs take on the current busy state.
            SetBusyUi(busy);
        }

        // ---------- Terminal: die Schriftfarbe, die du am Desktop siehst
        FrameworkElement ColorPicker()
        {
            // Colour row under the terminal passes: one swatch per named colour, then a Custom
            // button.
            var box = new StackPanel();
            box.Children.Add(new TextBlock { Text = L("Farbe", "Colour"), FontFamily = Mono, FontSize = 11.5, Foreground = R("Faint"), Margin = new Thickness(0, 8, 0, 8) });
            var wrap = new WrapPanel();
            // Compared with each swatch to mark the active one.
            var cur = Hacker;
            bool known = false;
            // known ends true when the current colour equals any named colour.
            foreach (var (name, en, rgb) in ShellThemes.HackerColors)
            {
                var c = C(rgb);
                bool on = c == cur;
                known |= on;
                wrap.Children.Add(Swatch(c, De ? name : en, on));
            }
            // If no swatch matches, the Custom button gets a "● " mark and text in the current
            // colour darkened by a 0.35 mix with black, showing that a custom colour is in use.
            var own = new Button
            {
                Style = (Style)FindResource("Outline"), Height = 34, FontSize = 12.5,
                Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 8),
                Content = (known ? "" : "● ") + L("Eigene …", "Custom …"),
                ToolTip = L("Eigene Farbe wählen", "Pick your own colour"),
            };
            if (!known) own.Foreground = B(Applier.Mix(cur, Colors.Black, 0.35));
            own.Click += (_, _) =>
            {
                // Windows Forms colour dialog, fully opened and preset to the current colour.
                // using disposes it once the handler ends.
                using var d = new Forms.ColorDialog { FullOpen = true, Color = Drawing.Color.FromArgb(cur.R, cur.G, cur.B) };
                if (d.ShowDialog() == Forms.DialogResult.OK) SetHackerColor(Color.FromRgb(d.Color.R, d.Color.G, d.Color.B));
            };
            wrap.Children.Add(own);
            box.Children.Add(wrap);
            return box;
        }
        Button Swatch(Color c, string name, bool on)
        {
            // Square button whose only look is the frame: magenta when on, transparent otherwise.
            var b = new Button
            {
                Width = 34, Height = 34, Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand, ToolTip = name, FocusVisualStyle = (Style)FindResource("Focus"),
            };
            AutomationProperties.SetName(b, name);
            var frame = new Border
            {
                CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(2.5),
                BorderBrush = on ? R("Magenta") : Brushes.Transparent, Padding = new Thickness(3),
            };
            // Each swatch shows a gradient from the terminal's near-black background to the colour
            // itself.
            frame.Child = new Border { CornerRadius = new CornerRadius(2), Background = new LinearGradientBrush(C(0x0B0F0C), c, 45) };
            // A bare ContentPresenter template removes the standard button chrome, leaving just
            // the frame.
            b.Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
            b.Content = frame;
            b.Click += (_, _) => SetHackerColor(c);
            return b;
        }
        /// <summary>
        /// Stores a new terminal text colour and redraws everything that shows it.
        /// </summary>
        void SetHackerColor(Color c)
        {
            if (busy) return;
            // Near-black picks whose channels add up to less than 120 are mixed with white at
            // 0.35. For example, (20, 20, 20) adds up to 60 and gets lightened.
            if (c.R + c.G + c.B < 120) c = Applier.Mix(c, Colors.White, 0.35);   // nicht fast unsichtbar, lieber aufhellen
            ShellThemes.HackerColor = c;
            // The terminal preview is dropped from memory. Its file name includes the colour, so
            // the disk cache misses too and a fresh render follows.
            previews.Remove("terminal");
            // Tiles, ticket and preview are rebuilt in that order, so the new status line exists
            // before it is written below.
            BuildScreens(false);
            BuildTicket(false);
            ShowPrint(selected, pull: true);
            // Ist der Terminal-Look aktiv, gleich neu anwenden, sonst nur merken
            if (ShellControl.CurrentPreset == "terminal") Apply_Click(null!, null!);
            else status.Text = L("Farbe gespeichert.", "Colour saved.");
        }

        /// <summary>
        /// Share of the total that the steps before this one take up. For "lock": 0.12 + 0.30 =
        /// 0.42. For "reset": 0.
        /// </summary>
        static double DoneBefore(string step)
        {
            double sum = 0;
            foreach (var s in Order)
            {
                if (s == step) break;
                sum += Weights[s].share;
            }
            return sum;
        }

        /// <summary>
        /// Called on the UI thread for each progress report from Applier.Apply.
        /// </summary>
        void Step(string step)
        {
            // Reaching a new step counts the previous step as done successfully.
            if (currentStep != null) FinishPass(currentStep, true);
            currentStep = step;
            stepClock = Stopwatch.StartNew();
            // The button fill moves to DoneBefore + 90% of this step's share. For shell: 0.60 +
            // 0.36 = 0.96 over 2600 ms. It never reaches full width until Apply_Click completes
            // it.
            var w = Weights[step];
            // der Knopf füllt sich bis kurz vor das Ende dieses Durchgangs
            applyScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(DoneBefore(step) + w.share * 0.9, Ms(w.dur)) { EasingFunction = OutSoft });
            // Every row with this step fills together. The shell step drives two or three rows.
            foreach (var x in passes.Where(x => x.Step == step))
            {
                // Rows fill from a quarter to 90% over the same duration as the button.
                x.FillScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.25, 0.9, Ms(w.dur)) { EasingFunction = OutSoft });
                x.State.Text = L("läuft", "running");
                x.State.Foreground = R("Magenta");
            }
            status.Text = (step switch
            {
                "reset" => L("Vorherigen Look abbauen", "Taking down the previous look"),
                "desktop" => L("Desktop", "Desktop"),
                "lock" => L("Sperrbildschirm", "Lock screen"),
                _ => L("Leiste, Alt+Tab und Apps", "Bar, Alt+Tab and apps"),
            }) + " …";
        }

        /// <summary>
        /// Marks every row of a step as finished or failed.
        /// </summary>
        void FinishPass(string step, bool ok)
        {
            // Seconds since Step started this step, or 0 if no clock runs.
            var took = stepClock?.Elapsed.TotalSeconds ?? 0;
            int i = 0;
            foreach (var x in passes.Where(x => x.Step == step))
            {
                // The fill completes to full height in 200 ms, capped at 120 ms when Calm.
                x.FillScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, Ms(200)) { EasingFunction = Out });
                x.Check.Opacity = ok ? 1 : 0;
                // The check draws itself as the dash offset falls from 20 to 0. The rows of one
                // step are staggered at 120 + i·60 ms. On failure it stays hidden at offset 20.
                Anim(x.Check, Shape.StrokeDashOffsetProperty, ok ? 0 : 20, 360, OutSoft, delay: 120 + (i++) * 60);
                // One decimal in the UI culture: "1,4 s" in German, "1.4 s" in English.
                x.State.Text = ok ? took.ToString("0.0", Ci) + " s" : L("Fehler", "error");
                x.State.Foreground = ok ? R("GoInk") : R("Stop");
                // On failure the fill switches to the Stop colour.
                if (!ok) x.Fill.Background = R("Stop");
            }
        }

        /// <summary>
        /// Locks or unlocks everything that could start another operation or change the page during
        /// apply or restore.
        /// </summary>
        void SetBusyUi(bool on)
        {
            // The null check covers any call before the first ticket exists.
            if (applyBtn != null) applyBtn.IsEnabled = !on;
            // Tiles stop taking mouse input but stay fully visible.
            foreach (var (btn, _) in screens.Values) btn.IsHitTestVisible = !on;
            // kein Seitenwechsel, solange der Zettel läuft
            TabChanges.IsEnabled = !on;
            TabLooks.IsEnabled = !on;
            // Switching the language would rebuild the card whose rows the running apply updates.
            LangDe.IsEnabled = LangEn.IsEnabled = !on;
        }

        /// <summary>
        /// async void event handler. Failures inside the try become the error text, so they are not
        /// raised on the dispatcher.
        /// </summary>
        async void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            busy = true;
            SetBusyUi(true);
            // The look being applied, fixed for the whole run and compared with selected at the
            // end.
            var p = selected;
            // Every row is reset to a quarter fill, hidden check, empty state and faint text. Each
            // animation is cleared first, or its held value would hide the reset local value.
            foreach (var x in passes)
            {
                x.FillScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                x.FillScale.ScaleY = 0.25;
                x.Check.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
                x.Check.StrokeDashOffset = 20;
                x.Check.Opacity = 0;
                x.State.Text = "";
                x.State.Foreground = R("Faint");
            }
            // The button fill restarts at zero width and full opacity, clearing the fade-out left
            // by a previous run.
            applyScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            applyScale.ScaleX = 0;
            applyFill.BeginAnimation(UIElement.OpacityProperty, null);
            applyFill.Opacity = 1;
            status.Text = L("Wird vorbereitet …", "Preparing …");
            var clock = Stopwatch.StartNew();
            // die Laufzeit zählt im Knopf mit
            var ticker = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
                (_, _) => applyText.Text = L("Wird angewendet …", "Applying …") + "  " + clock.Elapsed.TotalSeconds.ToString("0.0", Ci) + " s",
                Dispatcher);
            // The ticker was created with a callback, which starts it at once. Every 100 ms it
            // rewrites this text with the elapsed seconds.
            applyText.Text = L("Wird angewendet …", "Applying …");
            // null tells Step there is no earlier pass to close.
            currentStep = null;
            // einmal zeichnen lassen, bevor die Arbeit beginnt
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            // Kept outside the try so the Problems list can be read after a failure.
            Applier? ap = null;
            string? error = null;
            try
            {
                // Options for this look. A fresh Backup file is opened with a new Mirror step, so
                // each apply can be undone on its own.
                var o = ApplyOptions.For(p);
                // jeder Anwendungsschritt bekommt seinen eigenen Stand, damit er einzeln rückgängig geht
                var backup = new Backup(Backup.DefaultFile) { Mirror = Backup.NewStep() };
                // Applier gets the language flag as well.
                ap = new Applier(backup, De);
                // Apply runs on the thread pool. Each progress callback is posted to the UI
                // thread, and step names not in Weights are ignored.
                await Task.Run(() => ap.Apply(p, o, step => Dispatcher.BeginInvoke(() =>
                {
                    if (Weights.ContainsKey(step)) Step(step);
                })));
                // Posted progress callbacks have Normal priority, which is higher than Background,
                // so they all run before this await returns and the last Step has been shown.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                // einmalige Freigabe für den echten Sperrbildschirm
                await LockSetupOnce();
            }
            catch (Exception ex) { error = ex.Message; }
            // Stopping the ticker first keeps it from overwriting the final button text.
            ticker.Stop();
            // Cleared before the UI updates, so the timer below and SetBusyUi see the finished
            // state.
            busy = false;
            // Counts as success only with no exception and no problems reported by Applier.
            bool allOk = error == null && ap != null && ap.Problems.Count == 0;
            // The last running step is closed with the overall result.
            if (currentStep != null) FinishPass(currentStep, allOk);
            // After a failure, rows whose step comes later in Order than the last one started are
            // marked skipped. If no step ever started, "reset" (index 0) is the mark, so every
            // desktop, lock and shell row is skipped.
            if (!allOk) foreach (var x in passes.Where(x => Array.IndexOf(Order, x.Step) > Array.IndexOf(Order, currentStep ?? "reset")))
            {
                x.State.Text = L("übersprungen", "skipped");
                x.State.Foreground = R("Stop");
            }
            currentStep = null;
            // The fill runs to full width and fades away after 1.2 s.
            applyScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, Ms(260)) { EasingFunction = Out });
            Anim(applyFill, UIElement.OpacityProperty, 0, 500, OutSoft, delay: 1200);
            // Rebuilt so the Active stamp moves to the look now applied.
            BuildScreens(false);
            if (selected == p)
            {
                // The button text reports success, or else offers a retry.
                applyText.Text = allOk ? "✓  " + L(p.Name + " ist aktiv", p.Name + " is active") : L(p.Name + " erneut anwenden", "Apply " + p.Name + " again");
                // The status shows, in order of preference, the exception message, the time taken,
                // or up to three problems, with " …" when more were reported.
                status.Text = error != null ? error
                    : allOk ? string.Format(Ci, L("Angewendet in {0:0.0} s.", "Applied in {0:0.0} s."), clock.Elapsed.TotalSeconds)
                    : L("Angewendet, mit Problemen: ", "Applied with problems: ") + string.Join(", ", ap!.Problems.Take(3)) + (ap.Problems.Count > 3 ? " …" : "");
                // nach einem Moment den Knopf wieder zum Ausgangstext, damit man seinen Zustand erkennt
                var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                // Four seconds later the label returns to "apply again", unless another run has
                // started or the selection changed.
                back.Tick += (_, _) => { back.Stop(); if (!busy && selected == p) applyText.Text = L(p.Name + " neu anwenden", "Apply " + p.Name + " again"); };
                back.Start();
            }
            SetBusyUi(false);
            // The change badge is updated from the backup file.
            RefreshCount();
            // Brings the window back to the foreground at the end.
            Activate();
        }

        /// Der echte Sperrbildschirm braucht eine einmalige Freigabe mit Administratorrechten.
        /// Lehnt man sie ab, wird das in der Registry festgehalten.
        async Task LockSetupOnce()
        {
            // The guard is needed when LockGuard is not ready and the user has not declined
            // before. A decline is stored as an int (DWORD) value.
            bool needGuard = !LockGuard.Ready && !(Reg.Get(@"HKCU\Software\WinMorph", "LockSetupDeclined") is int);
            // Checks whether the lock screen override belongs to Applier.
            bool ourLock = Applier.LockScreenOverrideIsOurs();
            // With neither condition the elevated run is skipped and nothing is asked.
            if (!needGuard && !ourLock) return;
            status.Text = L("Einmalige Freigabe für den Sperrbildschirm bei Win+L …", "One-time permission for the lock screen on Win+L …");
            // Arguments: "--lock-setup", then the user SID, or "-" when no guard is needed or the
            // SID is null, then the quoted backup path.
            string args = $"--lock-setup {(needGuard ? LockGuard.UserSid ?? "-" : "-")} \"{Backup.DefaultFile}\"";
            // The elevated tool runs on the thread pool. If it returns false while the guard was
            // needed, the decline is stored, so this dialog is not shown after every apply.
            if (!await Task.Run(() => Tools.RunElevated(args)) && needGuard)
                using (var k = Reg.Create(@"HKCU\Software\WinMorph")) k.SetValue("LockSetupDeclined", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }

        // ============================================================ Seite & Änderungen

        void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // The Checked event can fire while the XAML is still loading, before both pages are
            // assigned.
            if (LooksPage == null || ChangesPage == null) return;   // vor dem Aufbau
            bool toChanges = TabChanges.IsChecked == true;
            var enter = toChanges ? ChangesPage : LooksPage;
            var leave = toChanges ? LooksPage : ChangesPage;
            // The changes page is rebuilt each time it opens, so it always reflects the backup
            // file as it is now.
            if (toChanges) BuildChanges();
            leave.Visibility = Visibility.Collapsed;
            enter.Visibility = Visibility.Visible;
            // The entering page slides in from the right when going to Changes and from the left
            // when going back, fading from 0.
            var move = new TranslateTransform(toChanges ? 30 : -30, 0);
            enter.RenderTransform = move;
            Anim(move, TranslateTransform.XProperty, 0, 440, Out);
            Anim(enter, UIElement.OpacityProperty, 1, 280, OutSoft, from: 0);
        }

        /// <summary>
        /// Counts the active changes recorded in the backup. Any read error counts as zero.
        /// </summary>
        void RefreshCount()
        {
            int n;
            try { n = Changes.Read(new Backup(Backup.DefaultFile)).Count(c => c.Active); } catch { n = 0; }
            ChangeCount.Text = n.ToString();
            // nur sichtbar, wenn tatsächlich etwas geändert ist
            ChangeBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The badge bumps only on a real change of a count already known, and only while it is
            // visible.
            if (n != lastCount && lastCount >= 0 && n > 0)
            {
                // The cast depends on the badge's RenderTransform being a ScaleTransform in XAML.
                var st = (ScaleTransform)ChangeBadge.RenderTransform;
                // Scale from 1.5 back to 1 with a BackEase, so the badge pops briefly.
                var bump = new DoubleAnimation(1.5, 1, Ms(480))
                { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.9 } };
                st.BeginAnimation(ScaleTransform.ScaleXProperty, bump);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, bump);
            }
            lastCount = n;
        }

        /// <summary>
        /// Builds the changes page: header with undo and reset, optional result banner, change
        /// table and footer.
        /// </summary>
        void BuildChanges()
        {
            ChangesPage.Children.Clear();
            var backup = new Backup(Backup.DefaultFile);
            List<Change> rows;
            try
            {
                rows = Changes.Read(backup);
            }
            catch
            {
                // An unreadable backup shows as an empty table instead of failing the page.
                rows = new List<Change>();
            }
            int active = rows.Count(c => c.Active);
            // Any trace of the app counts as changed: backup data, a taken taskbar, an applied
            // preset or an active change.
            bool taken = backup.HasData || ShellControl.TaskbarTaken || ShellControl.CurrentPreset != null || active > 0;

            var outer = new Grid();
            // Rows: header, banner, table (which takes the remaining height), footer.
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition());
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Kopf
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Undo is enabled only when History reports a step to undo.
            var undoBtn = new Button
            {
                Style = (Style)FindResource("Outline"), Content = L("Letzten Schritt rückgängig", "Undo last step"),
                Margin = new Thickness(0, 0, 12, 0), IsEnabled = History.CanUndo,
            };
            // The handler awaits the restore. RunRestore returns at once if busy.
            undoBtn.Click += async (_, _) => await RunRestore(undo: true);
            var resetBtn = new Button
            {
                Style = (Style)FindResource("Btn"), Height = 44, FontSize = 14,
                Content = L("Alles zurücksetzen", "Reset everything"), IsEnabled = taken,
            };
            // Reset goes through a confirm dialog first. Only its yes button starts RunRestore.
            resetBtn.Click += (_, _) => Confirm(
                L("Alles auf das Original zurücksetzen?", "Reset everything to the original?"),
                L("Taskleiste, Startmenü, Alt+Tab, Fensterrahmen, Mauszeiger, Hintergrund und Sperrbildschirm werden wieder wie vor WinMorph. Danach wird jeder Wert einzeln geprüft.",
                  "Taskbar, Start menu, Alt+Tab, window frames, pointers, wallpaper and lock screen go back to how they were before WinMorph. Every value is checked afterwards."),
                L("Zurücksetzen", "Reset"), async () => await RunRestore(undo: false));
            btns.Children.Add(undoBtn);
            btns.Children.Add(resetBtn);
            DockPanel.SetDock(btns, Dock.Right);
            head.Children.Add(btns);
            var titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = L("Änderungen", "Changes"), FontFamily = Display, FontWeight = FontWeights.ExtraBold, FontSize = 44, Margin = new Thickness(0, -6, 0, 0) });
            // Three subtitles: nothing changed, changed but every value matches again, or the
            // count of differing areas plus the date the original was saved. The date is shown as
            // day.month.year in German and year-month-day in English.
            var sub = !taken
                ? L("Nichts geändert: Windows ist im Originalzustand.", "Nothing changed: Windows is in its original state.")
                : active == 0 ? L("Alle Werte entsprechen dem Original.", "Every value matches the original.")
                : string.Format(L("{0} Bereiche weichen vom Original ab", "{0} areas differ from the original"), active)
                  + (backup.Created is DateTime t ? string.Format(L(" · Original gesichert am {0:dd.MM.yyyy, HH:mm}", " · original saved on {0:yyyy-MM-dd, HH:mm}"), t) : "");
            titles.Children.Add(new TextBlock { Text = sub, FontSize = 14, Foreground = R("Sub") });
            head.Children.Add(titles);
            outer.Children.Add(head);

            // Ergebnis des letzten Rückgängig
            if (lastRestore != null)
            {
                // The last undo or reset result stays visible on every rebuild until the next
                // restore replaces it.
                var ban = Banner(lastRestore, lastWasUndo);
                Grid.SetRow(ban, 1);
                outer.Children.Add(ban);
            }

            // Tabelle der Änderungen
            var card = new Border
            {
                Background = R("Paper"), CornerRadius = new CornerRadius(12),
                BorderBrush = R("Rule"), BorderThickness = new Thickness(1.2),
                Padding = new Thickness(0, 4, 0, 4),
            };
            Grid.SetRow(card, 2);
            // The empty state shows only when nothing is changed and no restore result exists.
            // After a reset, the banner and table are still shown.
            if (!taken && lastRestore == null)
            {
                var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var mark = RegMark(46, C(0xD6006F), 2);
                mark.Margin = new Thickness(0, 0, 0, 14);
                empty.Children.Add(mark);
                empty.Children.Add(new TextBlock { Text = L("Noch kein Look angewendet.", "No look applied yet."), FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
                empty.Children.Add(new TextBlock
                {
                    Text = L("Sobald du einen Look anwendest, steht hier jede einzelne Änderung mit dem Originalwert.", "Once you apply a look, every single change is listed here with its original value."),
                    FontSize = 14, Foreground = R("Sub"), Margin = new Thickness(0, 6, 0, 18), HorizontalAlignment = HorizontalAlignment.Center,
                });
                // The button switches back to the looks tab, which raises Tab_Checked.
                var go = new Button { Style = (Style)FindResource("Btn"), Height = 44, FontSize = 14, Content = L("Look auswählen", "Choose a look"), HorizontalAlignment = HorizontalAlignment.Center };
                go.Click += (_, _) => TabLooks.IsChecked = true;
                empty.Children.Add(go);
                card.Child = empty;
            }
            else
            {
                var sheetStack = new StackPanel();
                sheetStack.Children.Add(SheetRow("Nº", L("BEREICH", "AREA"), L("VORHER (ORIGINAL)", "BEFORE (ORIGINAL)"), L("JETZT", "NOW"), null, header: true));
                int i = 1;
                // Active changes come first. OrderByDescending is stable, so the order within each
                // group is kept.
                foreach (var c in rows.OrderByDescending(x => x.Active))
                {
                    // Numbers are two digits, "01", "02" and so on, counting from 1.
                    var line = SheetRow(i.ToString("00"), c.Title, c.Before, c.Now, c.Active, header: false, group: c.Group, index: i);
                    sheetStack.Children.Add(line);
                    // Zeile für Zeile einziehen
                    var lt = new TranslateTransform(0, 12);
                    line.RenderTransform = lt;
                    line.Opacity = 0;
                    // Rows slide up 12 px one after another, starting at 40 + i·32 ms. Row 10
                    // starts at 360 ms.
                    Anim(lt, TranslateTransform.YProperty, 0, 460, Out, delay: 40 + i * 32);
                    Anim(line, UIElement.OpacityProperty, 1, 300, OutSoft, delay: 40 + i * 32);
                    i++;
                }
                card.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sheetStack, Focusable = false };
            }
            outer.Children.Add(card);

            // Fuß
            var foot = new DockPanel { Margin = new Thickness(4, 16, 4, 0) };
            // The switch writes Updater.Auto on each click. OnClosed reads it to decide whether to
            // install.
            var auto = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = Updater.Auto, Content = new TextBlock { Text = L("Updates automatisch installieren", "Install updates automatically"), FontSize = 13, Foreground = R("Sub") } };
            auto.Click += (_, _) => Updater.Auto = auto.IsChecked == true;
            DockPanel.SetDock(auto, Dock.Left);
            foot.Children.Add(auto);
            // Version in monospace plus a magenta link text. A click opens the website through
            // OpenSite.
            var site = new TextBlock { FontSize = 13, Foreground = R("Sub"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "https://winmorph.example" };
            // Versionsnummer in Monospace
            site.Inlines.Add(new Run("WinMorph " + Updater.Version + "   ") { FontFamily = Mono });
            site.Inlines.Add(new Run("Website ↗") { Foreground = R("Magenta"), FontWeight = FontWeights.Bold });
            site.MouseLeftButtonUp += (_, _) => OpenSite();
            foot.Children.Add(site);
            Grid.SetRow(foot, 3);
            outer.Children.Add(foot);
            ChangesPage.Children.Add(outer);
        }

        /// Dieselben Spalten für Kopf und Zeilen der Änderungstabelle.
        FrameworkElement SheetRow(string q, string title, string before, string now, bool? active, bool header, string? group = null, int index = 0)
        {
            // Five columns shared by header and rows: 64 px number, 1.25 star area, 1 star before,
            // 1 star now, 140 px status. Header rows are at least 38 px high, data rows 54 px.
            var g = new Grid { Margin = new Thickness(22, 0, 22, 0), MinHeight = header ? 38 : 54 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });

            // Text cell with ellipsis trimming. Data cells that are not empty also get the full
            // text as a tooltip, since long values are cut off.
            TextBlock cell(string s, int col, double size, bool mono = false, Brush? fg = null, FontWeight? w = null)
            {
                var t = new TextBlock
                {
                    Text = s ?? "", FontSize = size, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 14, 0),
                    Foreground = fg ?? R("Ink"), FontWeight = w ?? FontWeights.Normal,
                };
                if (!header && !string.IsNullOrEmpty(s)) t.ToolTip = s;
                if (mono) t.FontFamily = Mono;
                Grid.SetColumn(t, col);
                g.Children.Add(t);
                return t;
            }

            // The header uses the same columns in small faint monospace and has no number dot.
            if (header)
            {
                cell(q, 0, 11, true, R("Faint"));
                cell(title, 1, 11, true, R("Faint"));
                cell(before, 2, 11, true, R("Faint"));
                cell(now, 3, 11, true, R("Faint"));
                cell("STATUS", 4, 11, true, R("Faint"));
                return new Border { Child = g, BorderBrush = R("Rule"), BorderThickness = new Thickness(0, 0, 0, 1) };
            }

            // Number cell with a coloured dot that marks the change's group.
            var num = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Farbpunkt je Gruppe
            num.Children.Add(new Border
            {
                Width = 12, Height = 12, Margin = new Thickness(0, 0, 10, 0),
                Background = GroupBrush(group),
            });
            num.Children.Add(new TextBlock { Text = q, FontFamily = Mono, FontSize = 13, Foreground = R("Faint"), VerticalAlignment = VerticalAlignment.Center });
            g.Children.Add(num);
            cell(title, 1, 14, w: FontWeights.SemiBold);
            cell(before, 2, 13, true, R("Sub"));
            // The current value is drawn dark only when it differs from the original.
            cell(now, 3, 13, true, active == true ? R("Ink") : R("Sub"));
            // A null active counts as not changed.
            bool a = active == true;
            var status = new Border
            {
                CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(2),
                Padding = new Thickness(8, 1, 8, 2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = a ? R("Magenta") : R("Go"),
                Background = a ? R("MagentaSoft") : R("GoSoft"),
                RenderTransformOrigin = new Point(0.5, 0.5),
                Child = new TextBlock { Text = a ? L("GEÄNDERT", "CHANGED") : "ORIGINAL", FontFamily = Display, FontWeight = FontWeights.ExtraBold, FontSize = 12.5, Foreground = a ? R("Magenta") : R("GoInk") },
            };
            // Stempel mit Überschlag, danach ruhig stehen
            var stampScale = new ScaleTransform(1, 1);
            // Stamps tilt -3 degrees on even rows and 2.5 on odd rows, for a hand-stamped look.
            status.RenderTransform = new TransformGroup { Children = { stampScale, new RotateTransform(index % 2 == 0 ? -3 : 2.5) } };
            // With Calm on, stamps appear at once, without the scale or fade.
            if (!Calm)
            {
                // Each stamp lands 180 + index·40 ms after the build, shrinking from 1.7 to 1 with
                // a slight overshoot. Row 5 lands at 380 ms.
                var dt = TimeSpan.FromMilliseconds(180 + index * 40);
                var appear = new DoubleAnimation(1.7, 1, Ms(380)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }, BeginTime = dt };
                stampScale.BeginAnimation(ScaleTransform.ScaleXProperty, appear);
                stampScale.BeginAnimation(ScaleTransform.ScaleYProperty, appear);
                status.Opacity = 0;
                status.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, Ms(120)) { BeginTime = dt });
            }
            Grid.SetColumn(status, 4);
            g.Children.Add(status);
            return new Border { Child = g, BorderBrush = R("Rule"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        /// <summary>
        /// Dot colour per group. Shell uses the theme's Magenta, desktop and lock have fixed
        /// colours, and any other or null group is grey.
        /// </summary>
        Brush GroupBrush(string? group) => group switch
        {
            "shell" => R("Magenta"),
            "desktop" => B(0x0A62C9),
            "lock" => B(0xFFC21A),
            _ => B(0xA7AAB2),
        };

        /// <summary>
        /// Result card for the last restore. An undo counts as ok when Complete. A reset also needs
        /// Different to be 0.
        /// </summary>
        FrameworkElement Banner(RestoreResult r, bool undo)
        {
            bool ok = undo ? r.Complete : r.Complete && r.Different == 0;
            var wrap = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            var card = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(20, 16, 22, 16),
                Background = ok ? R("GoSoft") : B(0xFDE7E8), BorderBrush = ok ? R("Go") : R("Stop"), BorderThickness = new Thickness(1.5),
            };
            var stack = new DockPanel();
            // Haken oder Kreuz zeichnen sich mit dem Stift
            var mark = new Path
            {
                Data = Geometry.Parse(ok ? "M4,15 L11,22 L25,7" : "M6,6 L22,22 M22,6 L6,22"),
                Stroke = ok ? R("Go") : R("Stop"), StrokeThickness = 3.4,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Width = 30, Height = 30, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                StrokeDashArray = new DoubleCollection { 14, 14 }, StrokeDashOffset = 14,
            };
            Anim(mark, Shape.StrokeDashOffsetProperty, 0, 640, OutSoft, delay: 160);
            DockPanel.SetDock(mark, Dock.Left);
            stack.Children.Add(mark);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Four headlines: undo ok, undo incomplete, reset verified, reset not finished.
            string head = undo ? (ok ? L("Der vorherige Stand ist zurück.", "The previous state is back.") : L("Rückgängig unvollständig.", "Undo incomplete.")) : ok ? L("Zurückgesetzt und geprüft: Windows ist wie vor WinMorph.", "Reset and checked: Windows is as it was before WinMorph.") : L("Noch nicht alles zurückgesetzt.", "Not everything is reset yet.");
            text.Children.Add(new TextBlock { Text = head, FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = ok ? R("GoInk") : R("Stop") });
            // Failures list up to four problems, joined with " · ". Success shows the restored
            // count for undo, or the checked count for reset.
            string detail = !ok ? string.Join(" · ", r.Problems.Take(4)) + " " + L("Das Backup bleibt erhalten, einfach erneut versuchen.", "The backup is kept, just try again.")
                : undo ? string.Format(L("{0} Werte wiederhergestellt.", "{0} values restored."), r.Restored)
                : string.Format(L("{0} Werte einzeln mit dem Original verglichen, alle gleich. Taskleiste sichtbar, Mauszeiger und Win+L wieder von Windows.", "{0} values compared with the original one by one, all equal. Taskbar visible, pointers and Win+L back with Windows."), r.Checked);
            text.Children.Add(new TextBlock { Text = detail, FontSize = 13, Foreground = R("Sub"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            stack.Children.Add(text);
            card.Child = stack;
            wrap.Children.Add(card);
            // kommt wie ein frischer Stempel von oben
            var move = new TranslateTransform(0, -14);
            wrap.RenderTransform = move;
            wrap.Opacity = 0;
            // Drops in from 14 px above with a slight BackEase overshoot.
            Anim(move, TranslateTransform.YProperty, 0, 560, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 });
            Anim(wrap, UIElement.OpacityProperty, 1, 260, OutSoft);
            return wrap;
        }

        /// <summary>
        /// Runs either an undo of the last step or a full reset, behind the working cover.
        /// </summary>
        async Task RunRestore(bool undo)
        {
            if (busy) return;
            busy = true;
            SetBusyUi(true);
            ShowWorking(undo ? L("Vorheriger Stand wird wiederhergestellt …", "Restoring the previous state …") : L("Alles wird zurückgesetzt und geprüft …", "Resetting and checking everything …"));
            RestoreResult r;
            // The restore runs on the thread pool. An exception becomes a result with Failed = 1
            // and the message as its problem, so the banner reports failure.
            try { r = await Task.Run(() => undo ? History.UndoLast(true) : History.RestoreOriginal(true)); }
            catch (Exception ex) { r = new RestoreResult { Failed = 1 }; r.Problems.Add(ex.Message); }
            HideWorking();
            // A null result is replaced by an empty one, so Banner always has an object.
            lastRestore = r ?? new RestoreResult();
            lastWasUndo = undo;
            busy = false;
            SetBusyUi(false);
            // After a restore, the selection follows the look that is applied now, or stays where
            // it was when none is found.
            selected = Presets.Find(ShellControl.CurrentPreset ?? "") ?? selected;
            // Everything that shows the applied state is rebuilt, and the changes page gets the
            // new banner.
            BuildScreens(false);
            BuildTicket(false);
            BuildChanges();
            RefreshCount();
            Activate();
        }

        /// <summary>
        /// Modal confirm dialog on the Overlay. onYes runs only after the user presses the yes
        /// button.
        /// </summary>
        void Confirm(string title, string text, string yes, Func<Task> onYes)
        {
            // von einem frischen Zustand ausgehen
            Overlay.Children.Clear();
            // The Overlay's opacity may still be animated or faded from an earlier use, so it is
            // set back to 1 first.
            Overlay.Opacity = 1;
            // Dark cover at alpha 120. Clicking it cancels like the Cancel button.
            var dim = new Border { Background = B(0x16171B, 120), Opacity = 0 };
            dim.MouseLeftButtonUp += (_, _) => CloseDialog();
            Overlay.Children.Add(dim);
            var box = new Border
            {
                Background = R("Paper"), CornerRadius = new CornerRadius(14), Padding = new Thickness(30, 26, 30, 24),
                Width = 500, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { BlurRadius = 50, ShadowDepth = 18, Direction = 270, Opacity = 0.3 },
            };
            var stack = new StackPanel();
            var mark = RegMark(30, C(0xD6006F), 2); mark.HorizontalAlignment = HorizontalAlignment.Left;
            mark.Margin = new Thickness(0, 0, 0, 14); stack.Children.Add(mark);
            stack.Children.Add(new TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(new TextBlock { Text = text, FontSize = 14, Foreground = R("Sub"), TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 8, 0, 22) });
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var no = new Button { Style = (Style)FindResource("Outline"), Content = L("Abbrechen", "Cancel"), Margin = new Thickness(0, 0, 10, 0) };
            no.Click += (_, _) => CloseDialog();
            var yesBtn = new Button { Style = (Style)FindResource("Btn"), Height = 44, FontSize = 14, Content = yes };
            // Yes hides the overlay at once, without the fade, before awaiting the action, so the
            // action can put its own working cover up.
            yesBtn.Click += async (_, _) => { Overlay.Visibility = Visibility.Collapsed; Overlay.Children.Clear(); await onYes(); };
            btns.Children.Add(no);
            btns.Children.Add(yesBtn);
            stack.Children.Add(btns);
            box.Child = stack;
            // The box pops from 94% to full size with a slight overshoot while fading in.
            var pop = new ScaleTransform(0.94, 0.94);
            box.RenderTransformOrigin = new Point(0.5, 0.5);
            box.RenderTransform = pop;
            box.Opacity = 0;
            Overlay.Children.Add(box);
            Overlay.Visibility = Visibility.Visible;
            Anim(dim, UIElement.OpacityProperty, 1, 220, OutSoft);
            Anim(box, UIElement.OpacityProperty, 1, 200, OutSoft);
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };
            Anim(pop, ScaleTransform.ScaleXProperty, 1, 340, ease);
            Anim(pop, ScaleTransform.ScaleYProperty, 1, 340, ease);
            // Fokus auf Abbrechen, sobald der Dialog steht
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { no.Focus(); Keyboard.Focus(no); });
        }

        /// <summary>
        /// Fades the dialog out and then removes it. It does nothing while the working cover is
        /// shown.
        /// </summary>
        void CloseDialog()
        {
            if (Overlay.Visibility != Visibility.Visible || working) return;
            // Every child, dim layer and box alike, fades out over 150 ms.
            foreach (UIElement el in Overlay.Children) Anim(el, UIElement.OpacityProperty, 0, 150, In);
            // Collapses after 160 ms (1 ms when Calm). working is checked again, because
            // ShowWorking may have taken over the overlay in the meantime.
            var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Calm ? 1 : 160) };
            tm.Tick += (_, _) =>
            {
                tm.Stop();
                if (!working) { Overlay.Visibility = Visibility.Collapsed; Overlay.Children.Clear(); }
            };
            tm.Start();
        }

        /// Deckt das Fenster ab, solange wiederhergestellt wird.
        void ShowWorking(string text)
        {
            // Blocks Escape and CloseDialog until HideWorking.
            working = true;
            Overlay.Children.Clear();
            // Near-opaque white, alpha 228, covering the whole window.
            Overlay.Children.Add(new Border { Background = B(0xFFFFFF, 228) });
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Width = 360 };
            // eine Schiene wandert über das pulsierende Farbband
            var track = new Grid { Height = 44, ClipToBounds = true, Margin = new Thickness(0, 0, 0, 18) };
            var amber = new Border
            {
                Background = new LinearGradientBrush(C(0xD6006F), C(0xFFC21A), 0), CornerRadius = new CornerRadius(4),
            };
            track.Children.Add(amber);
            var arm = new Border
            {
                Width = 10, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2),
                Background = new LinearGradientBrush(C(0x2B2C31), C(0x101114), 0),
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 3, Direction = 0, Opacity = 0.35 },
            };
            var sweep = new TranslateTransform();
            arm.RenderTransform = sweep;
            track.Children.Add(arm);
            if (!Calm)
            {
                // The 10 px arm sweeps from 0 to 350 and back in the 360 px wide track, so at 350
                // its right edge meets the track's end. It repeats until the overlay is cleared.
                sweep.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, 350, TimeSpan.FromMilliseconds(900))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = Pull });
                // The colour band pulses between full opacity and 0.35 over 1.8 s each way.
                amber.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(1800))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
            }
            stack.Children.Add(track);
            stack.Children.Add(new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = L("Das dauert nur ein paar Sekunden.", "This only takes a few seconds."), FontSize = 13, Foreground = R("Sub"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            Overlay.Children.Add(stack);
            Overlay.Visibility = Visibility.Visible;
            // The whole overlay fades in from 0 over 200 ms.
            Anim(Overlay, UIElement.OpacityProperty, 1, 200, OutSoft, from: 0);
        }

        /// <summary>
        /// Removed at once, without a fade. Clearing the children also removes the endless
        /// animations.
        /// </summary>
        void HideWorking()
        {
            working = false;
            Overlay.Visibility = Visibility.Collapsed;
            Overlay.Children.Clear();
        }

        // ============================================================ Update

        async Task CheckUpdate()
        {
            // Any failure in checking or downloading leaves the button in whatever state
            // ShowUpdate finds.
            try
            {
                // The check runs on the thread pool. With no release the button stays hidden.
                update = await Task.Run(() => Updater.Check());
                if (update == null) return;
                // vorab laden, damit es beim Schließen bereitliegt
                if (Updater.Installed) updateFile = Updater.Download(update, null);
                // Shown at once, with "loading" text for installed copies or a download link
                // otherwise.
                ShowUpdate();
                // After the download ends the text switches to "install".
                if (updateFile != null)
                {
                    await updateFile;
                    ShowUpdate();
                }
            }
            catch { ShowUpdate(); }
        }

        /// <summary>
        /// Hidden without a release. Otherwise one of three texts: download (not installed),
        /// install (file ready) or loading.
        /// </summary>
        void ShowUpdate()
        {
            UpdBtn.Visibility = update == null ? Visibility.Collapsed : Visibility.Visible;
            if (update == null) return;
            // Ready only when the download task finished successfully, not when it failed or is
            // still running.
            bool ready = updateFile != null && updateFile.Status == TaskStatus.RanToCompletion;
            TUpd.Text = !Updater.Installed ? L("Version " + update.Version + " herunterladen", "Download version " + update.Version)
                : ready ? L("Update " + update.Version + " installieren", "Install update " + update.Version)
                : L("Update " + update.Version + " lädt …", "Update " + update.Version + " loading …");
        }

        /// <summary>
        /// Installs the downloaded update and shuts the app down, or opens the website when this
        /// copy is not installed.
        /// </summary>
        async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (busy || update == null) return;
            // A copy that is not installed cannot update itself, so the website opens instead.
            if (!Updater.Installed) { OpenSite(); return; }
            // Disabled during the install, which also stops OnClosed from installing a second
            // time.
            UpdBtn.IsEnabled = false;
            // No download yet, or a failed one, so a new download starts with percent progress in
            // the button text.
            if (updateFile == null || updateFile.IsFaulted)
                updateFile = Updater.Download(update, pct => Dispatcher.BeginInvoke(() => TUpd.Text = pct + " %"));
            try
            {
                var file = await updateFile;
                TUpd.Text = L("Wird installiert …", "Installing …");
                // After a short pause the app shuts down so the update can replace it.
                Updater.Install(file, true);
                await Task.Delay(400);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // The error is shown in the button, a fresh download starts in the background, and
                // the button is enabled for another try.
                TUpd.Text = ex.Message;
                updateFile = Updater.Download(update, null);
                UpdBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// On close, a finished download is installed when auto-update is on, the copy is
        /// installed, and no install was started by the button. Errors are ignored.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (Updater.Auto && Updater.Installed && UpdBtn.IsEnabled && updateFile != null && updateFile.Status == TaskStatus.RanToCompletion)
            {
                try { Updater.Install(updateFile.Result, false); } catch { }
            }
        }

        static void OpenSite()
        {
            // Opens the website with the default handler. Any failure is ignored.
            try { Process.Start(new ProcessStartInfo("https://winmorph.example") { UseShellExecute = true }); } catch { }
        }

        // ============================================================ Sprache

        void LangDe_Click(object sender, RoutedEventArgs e) => SetLanguage(true);
        /// <summary>
        /// Both language buttons route to SetLanguage.
        /// </summary>
        void LangEn_Click(object sender, RoutedEventArgs e) => SetLanguage(false);

        /// Die Sprache schaltet sofort um, alle Texte werden neu gebaut.
        void SetLanguage(bool de)
        {
            // Nothing happens for the language already active or during an operation.
            if (de == De || busy) return;
            Loc.SaveLanguage(de);
            // The previews contain text and their file names contain the language, so all are
            // rendered again.
            previews.Clear();
            // In the background, shortcuts are renewed, and a running shell and a live wallpaper
            // are restarted so they pick up the new language.
            _ = Task.Run(() =>
            {
                History.EnsureShortcuts();
                // laufende Oberfläche und Live-Hintergrund in der neuen Sprache neu starten
                if (ShellControl.IsRunning) ShellControl.Start();
                if (!string.IsNullOrEmpty(LiveWall.Spec)) { LiveWall.Stop(); LiveWall.Start(); }
            });
            // Every visible text is rebuilt without the entrance animation.
            BuildAll(entrance: false);
        }

        // ============================================================ Chrome

        void LightTitleBar()
        {
            // Sets a light caption through DWM. Any failure is swallowed and the default title bar
            // stays.
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int dark = 0, cap = 0x00F2EEEC;   // helle Titelleiste in Papierfarbe
                // 0 turns the immersive dark mode off. DWM reads the caption value as a COLORREF,
                // which keeps red in the lowest byte.
                Native.DwmSetWindowAttribute(hwnd, W32.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
                Native.DwmSetWindowAttribute(hwnd, W32.DWMWA_CAPTION_COLOR, ref cap, 4);
            }
            catch { }
        }

        /// <summary>
        /// Opens a given look or the changes page, waits, saves the window as a PNG and closes.
        /// </summary>
        public void ScreenshotMode(string file, string? presetId, bool de)
        {
            // Sets the language directly, without storing it the way SetLanguage does.
            Loc.De = de;
            // Waits for the first rendered frame so named elements and sizes exist.
            ContentRendered += async (_, _) =>
            {
                if (presetId == "changes") TabChanges.IsChecked = true;
                else if (presetId != null && Presets.Find(presetId) != null)
                {
                    selected = Presets.Find(presetId)!;
                    BuildAll();
                }
                // Six seconds let entrance animations and preview renders finish.
                await Task.Delay(6000);
                // Rendered at 192 DPI, twice the pixel size: a 1280×800 root gives a 2560×1600
                // image.
                var rtb = new RenderTargetBitmap((int)(Root.ActualWidth * 2), (int)(Root.ActualHeight * 2), 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(Root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (var f = File.Create(file)) enc.Save(f);
                // Closing the window runs OnClosed as well.
                Close();
            };
        }
    }
}
