using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using static WinMorph.Core.Loc;

namespace WinMorph.Shell;

/// <summary>The start menu of the Windows 7, Zen and macOS looks (the Hacker look
/// has its console). Built once, then only hidden between uses, like the console:
/// Seven = the two-column Windows 7 menu, Zen = a frosted card, Launchpad = a
/// full-screen grid of apps.</summary>
internal sealed class StartMenu : Window
{
    public event Action? Hidden;

    private const int PerPage = 35;                 // launchpad: 7 x 5
    private readonly ShellTheme t;
    private TextBox box = null!;
    private readonly StackPanel results = new();
    private readonly List<(Border row, Action run)> picks = new();   // what arrows and enter walk
    private int sel = -1, gen;
    private bool closing, stale;
    // seven and zen
    private ScrollViewer? scroll;
    private FrameworkElement? home, all, card, allFoot;
    private TextBlock? allText, allArrow;
    private bool allMode;
    private Popup? power;
    // launchpad
    private UniformGrid? grid;
    private StackPanel? dots;
    private List<AppEntry> apps = new();
    private int page;

    private static string L(string de, string en) => De ? de : en;

    public StartMenu(ShellTheme t, Rect anchor, Edge edge)
    {
        this.t = t;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        UseLayoutRounding = true;
        FontFamily = new FontFamily(t.Font);
        FontSize = t.FontSize;
        Left = -20000; Top = -20000;                // the warm-up paints off-screen
        if (IsFullScreen) { Width = 1280; Height = 800; }
        else SizeToContent = SizeToContent.WidthAndHeight;
        Content = t.Menu switch
        {
            MenuKind.Zen => BuildZen(),
            MenuKind.Launchpad => BuildLaunchpad(),
            _ => BuildSeven(),
        };
        box.TextChanged += (_, _) => Filter();
        Filter();
        PreviewKeyDown += OnKey;
        Deactivated += (_, _) => CloseMenu();
        RenderGuard.Watch(this);
        // only a shown menu follows the catalogue; the preview's copy never shows
        SourceInitialized += (_, _) => { AppCatalog.Loaded += Refill; AppCatalog.PinsChanged += Refill; };
        Closed += (_, _) => { AppCatalog.Loaded -= Refill; AppCatalog.PinsChanged -= Refill; };
    }

    public bool IsOpen => IsVisible && !closing;

    public bool IsFullScreen => t.MenuFullScreen;

    public void Open(Rect at, Edge edge, string? search)
    {
        closing = false;
        gen++;
        if (stale) { stale = false; Filter(); }
        var fe = (FrameworkElement)Content;
        fe.BeginAnimation(OpacityProperty, null);
        fe.Opacity = 1;
        var m = W32.Monitor(W32.MonitorAtCursor(), out double sc);
        if (IsFullScreen)
        {
            Left = m.rcMonitor.Left / sc; Top = m.rcMonitor.Top / sc;
            Width = (m.rcMonitor.Right - m.rcMonitor.Left) / sc;
            Height = (m.rcMonitor.Bottom - m.rcMonitor.Top) / sc;
        }
        else
        {
            // above a bottom bar, below a top one, beside a side one; the work area clamps
            double wl = m.rcWork.Left / sc, wt = m.rcWork.Top / sc, wr = m.rcWork.Right / sc, wb = m.rcWork.Bottom / sc;
            fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = fe.DesiredSize.Width, h = fe.DesiredSize.Height;
            bool anchored = at.Width > 0 || at.Height > 0;
            double x = anchored ? at.Left : wl, y = anchored ? at.Top - h : wb - h;
            if (edge == Edge.Top) y = anchored ? at.Bottom : wt;
            else if (edge == Edge.Left) { x = anchored ? at.Right : wl; y = anchored ? at.Top : wt; }
            else if (edge == Edge.Right) { x = anchored ? at.Left - w : wr - w; y = anchored ? at.Top : wt; }
            if (t.Layout == BarLayout.Floating) x = wl + (wr - wl - w) / 2;   // the pill sits centred, so does its card
            Left = Math.Max(wl, Math.Min(x, wr - w));
            Top = Math.Max(wt, Math.Min(y, wb - h));
        }
        if (!IsVisible) Show();
        Activate();
        W32.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        box.Text = search ?? "";
        box.CaretIndex = box.Text.Length;
        box.Focus();
        Keyboard.Focus(box);
        if (RenderGuard.Software || !SystemParameters.ClientAreaAnimation) return;
        switch (t.Menu)
        {
            case MenuKind.Zen: ZenStyle.Ripple(card!, new Point(0.5, 1.0), 420); break;
            case MenuKind.Launchpad: MacStyle.Pop(fe, new Point(0.5, 0.5), 1.06, 260); break;
            default: fe.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130))); break;
        }
    }

    /// <summary>Fades away and hides; the window stays for the next open.</summary>
    public void CloseMenu()
    {
        if (closing || !IsVisible) return;
        closing = true;
        if (power is not null) power.IsOpen = false;
        Hidden?.Invoke();                           // the bar's re-open guard counts from the closing click
        if (RenderGuard.Software || !SystemParameters.ClientAreaAnimation) { Finish(); return; }
        int g = ++gen;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(t.Menu == MenuKind.Launchpad ? 160 : 110));
        fade.Completed += (_, _) => { if (closing && g == gen) Finish(); };
        ((FrameworkElement)Content).BeginAnimation(OpacityProperty, fade);
    }

    private void Finish()
    {
        try { Hide(); } catch { }
        ((FrameworkElement)Content).BeginAnimation(OpacityProperty, null);
        allMode = false;
        box.Text = "";
        Filter();
    }

    private void Refill()
    {
        home = all = null;
        if (IsOpen) Filter(); else stale = true;
    }

    private void Go(Action? run)
    {
        CloseMenu();
        run?.Invoke();
    }

    // ----- search and keys -------------------------------------------

    private void Filter()
    {
        string q = box.Text.Trim();
        picks.Clear();
        sel = -1;
        if (t.Menu == MenuKind.Launchpad)
        {
            apps = q.Length == 0 ? AppCatalog.Apps : Intents.Match(q).ToList();
            if (q.Length > 0 && apps.Count > 0) sel = 0;
            ShowPage(0, 0);
            return;
        }
        if (q.Length == 0)
            scroll!.Content = allMode ? (all ??= AppList(16)) : (home ??= t.Menu == MenuKind.Zen ? ZenHome() : Pinned());
        else
        {
            results.Children.Clear();
            Results(Intents.For(q, 8));
            scroll!.Content = results;
            if (picks.Count > 0) sel = 0;
        }
        if (allFoot is not null) allFoot.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (allText is not null && allArrow is not null)
        {
            allText.Text = allMode ? L("Zurück", "Back") : L("Alle Programme", "All Programs");
            allArrow.Text = allMode ? "\uE76B" : "\uE76C";
        }
        scroll.ScrollToTop();
        Mark();
    }

    /// <summary>Suggestions for the typed text; Windows 7 groups them under headers.</summary>
    private void Results(List<Intent> hits)
    {
        bool seven = t.Menu == MenuKind.Seven;
        string? group = null;
        foreach (var h in seven ? hits.GroupBy(x => x.Sub).SelectMany(x => x) : hits)
        {
            if (seven && h.Sub != group)
            {
                group = h.Sub;
                int n = hits.Count(x => x.Sub == group);
                results.Children.Add(Header((group == "App" ? L("Programme", "Programs") : group) + " (" + n + ")"));
            }
            Action go = () => Go(h.Run);
            var row = Row(h.Icon, h.Glyph, h.Title, seven ? null : h.Sub, go, seven ? 16 : 22);
            picks.Add((row, go));
            results.Children.Add(row);
        }
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        bool grid = t.Menu == MenuKind.Launchpad;
        switch (e.Key)
        {
            case Key.Escape:
                if (box.Text.Length > 0) box.Text = "";
                else CloseMenu();
                break;
            case Key.Enter:
                if (sel >= 0 && sel < picks.Count) picks[sel].run();
                break;
            case Key.Down: Move(grid ? 7 : 1); break;
            case Key.Up: Move(grid ? -7 : -1); break;
            case Key.Right when grid: Move(1); break;
            case Key.Left when grid: Move(-1); break;
            default: return;
        }
        e.Handled = true;
    }

    private void Move(int d)
    {
        if (t.Menu != MenuKind.Launchpad)
        {
            if (picks.Count == 0) return;
            sel = Math.Max(0, Math.Min(picks.Count - 1, sel + d));
            Mark();
            return;
        }
        if (apps.Count == 0) return;
        int at = sel < 0 ? page * PerPage : Math.Max(0, Math.Min(apps.Count - 1, page * PerPage + sel + d));
        sel = at % PerPage;
        if (at / PerPage != page) ShowPage(at / PerPage, Math.Sign(d));
        else Mark();
    }

    private void Mark()
    {
        var on = t.Menu == MenuKind.Launchpad ? Ui.B(0xFFFFFF, 0x30) : Ui.B(t.MenuHover);
        for (int i = 0; i < picks.Count; i++)
        {
            var b = i == sel ? on : Brushes.Transparent;
            picks[i].row.Background = b; picks[i].row.Tag = b;   // Ui.Click restores Tag on mouse leave
        }
        if (sel >= 0 && sel < picks.Count) picks[sel].row.BringIntoView();
    }

    // ----- shared parts ----------------------------------------------

    /// <summary>One line: icon (or glyph), title, and the kind on the right.</summary>
    private Border Row(ImageSource? icon, string? glyph, string title, string? sub, Action run, double size)
    {
        var d = new DockPanel();
        var pic = new Grid { Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0) };
        if (icon is not null) pic.Children.Add(Ui.Img(icon, size));
        else if (glyph is not null) pic.Children.Add(Ui.Glyph(glyph, size * 0.8, t.MenuFg));
        DockPanel.SetDock(pic, Dock.Left);
        d.Children.Add(pic);
        if (sub is not null)
        {
            var s = Ui.T(sub, t, t.FontSize - 1.5, t.MenuSub);
            s.Margin = new Thickness(8, 0, 2, 0);
            DockPanel.SetDock(s, Dock.Right);
            d.Children.Add(s);
        }
        d.Children.Add(Ui.T(title, t, null, t.MenuFg));
        bool zen = t.Menu == MenuKind.Zen;
        return Ui.Click(d, run, t.MenuHover, radius: new CornerRadius(zen ? 12 : 3),
            padding: zen ? new Thickness(10, 5, 10, 5) : new Thickness(6, 3, 6, 3));
    }

    private FrameworkElement Header(string text)
    {
        var tb = t.Menu == MenuKind.Zen ? Ui.T(text, t, 12.5, t.MenuSub, FontWeights.SemiBold) : Ui.T(text, t, null, t.Accent);
        tb.Margin = new Thickness(0, 0, 6, 0);
        var d = new DockPanel { Margin = t.Menu == MenuKind.Zen ? new Thickness(10, 10, 10, 4) : new Thickness(6, 6, 6, 2) };
        DockPanel.SetDock(tb, Dock.Left);
        d.Children.Add(tb);
        if (t.Menu == MenuKind.Seven)
            d.Children.Add(new Border { Height = 1, Background = Ui.B(Ui.A(t.MenuSub, 70)), VerticalAlignment = VerticalAlignment.Center });
        return d;
    }

    private FrameworkElement AppList(double size)
    {
        var sp = new StackPanel();
        foreach (var a in AppCatalog.Apps) sp.Children.Add(Row(a.Icon, null, a.Name, null, () => Go(a.Start), size));
        return sp;
    }

    /// <summary>The search box and its hint; it becomes <see cref="box"/>.</summary>
    private Grid Field(double size, FontStyle style)
    {
        box = new TextBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            FontFamily = new FontFamily(t.Font), FontSize = size, Foreground = Ui.B(t.MenuFg),
            CaretBrush = Ui.B(t.Menu == MenuKind.Zen ? t.Accent : t.MenuFg), VerticalContentAlignment = VerticalAlignment.Center,
        };
        var hint = Ui.T(t.SearchHint ?? L("Suchen", "Search"), t, size, t.MenuSub);
        hint.FontStyle = style;
        hint.IsHitTestVisible = false;
        hint.Margin = new Thickness(2, 0, 0, 0);
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var g = new Grid();
        g.Children.Add(hint);
        g.Children.Add(box);
        return g;
    }

    private static ScrollViewer Scroller() => new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
    };

    // ----- windows 7 -------------------------------------------------

    private FrameworkElement BuildSeven()
    {
        Resources.MergedDictionaries.Add(SevenWindow.Aero);
        Resources[typeof(TextBlock)] = new Style(typeof(TextBlock));
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // left: the white pane with the programs, "All Programs" at its foot
        scroll = Scroller();
        allArrow = Ui.Glyph("\uE76C", 9, t.MenuFg);
        allText = Ui.T("", t, null, t.MenuFg);
        allText.Margin = new Thickness(8, 0, 0, 0);
        var allLine = new StackPanel { Orientation = Orientation.Horizontal };
        allLine.Children.Add(allArrow);
        allLine.Children.Add(allText);
        var foot = new StackPanel();
        foot.Children.Add(new Border { Height = 1, Margin = new Thickness(4, 4, 4, 3), Background = Ui.B(Ui.A(t.MenuSub, 70)) });
        foot.Children.Add(Ui.Click(allLine, () => { allMode = !allMode; Filter(); }, t.MenuHover,
            radius: new CornerRadius(3), padding: new Thickness(8, 5, 8, 5)));
        allFoot = foot;
        DockPanel.SetDock(foot, Dock.Bottom);
        var pane = new DockPanel();
        pane.Children.Add(foot);
        pane.Children.Add(scroll);
        var left = new Border
        {
            Width = 256, Height = 410, Child = pane, Padding = new Thickness(4, 6, 4, 4),
            Background = Ui.B(t.MenuBg), CornerRadius = new CornerRadius(Math.Max(0, t.MenuRadius - 3)),
            BorderBrush = Ui.B(0x000000, 0x66), BorderThickness = new Thickness(1),
        };

        // under it: the search box
        var glass = Ui.Glyph("\uE721", 12, t.MenuSub);
        DockPanel.SetDock(glass, Dock.Right);
        var sline = new DockPanel();
        sline.Children.Add(glass);
        sline.Children.Add(Field(12, FontStyles.Italic));
        var sbox = new Border
        {
            Child = sline, Height = 26, Margin = new Thickness(8, 9, 8, 3), Padding = new Thickness(6, 2, 6, 2),
            Background = Ui.B(t.MenuBg), CornerRadius = new CornerRadius(2),
            BorderBrush = Ui.B(0x000000, 0x55), BorderThickness = new Thickness(1),
        };

        // right: the user picture over the frame, then the places
        var side = new StackPanel { Width = 150, Margin = new Thickness(6, 0, 0, 0) };
        var user = AccountPicture.Get(48);
        var pic = new Image { Width = 48, Height = 48, Source = user, Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.HighQuality);
        side.Children.Add(new Border
        {
            Width = 62, Height = 62, Padding = new Thickness(6), Child = pic, CornerRadius = new CornerRadius(5),
            Background = Ui.V((0, Ui.C(0xFFFFFF, 0xF0)), (1, Ui.C(0xC9D7E8, 0xF0))),
            BorderBrush = Ui.B(0x000000, 0x70), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -34, 0, 10),
            Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.4 },
        });
        var hot = Ui.A(t.MenuSideFg, 0x30);
        void place(string text, ImageSource? icon, Action run)
        {
            var b = Ui.Click(Ui.T(text, t, null, t.MenuSideFg), () => Go(run), hot,
                radius: new CornerRadius(3), padding: new Thickness(10, 6, 10, 6));
            // as on Windows 7, the picture shows what the pointer is on
            b.MouseEnter += (_, _) => pic.Source = icon ?? user;
            b.MouseLeave += (_, _) => pic.Source = user;
            side.Children.Add(b);
        }
        void line() => side.Children.Add(new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4), Background = Ui.B(Ui.A(t.MenuSideFg, 40)) });
        place(ShellActions.UserName, user, () => ShellActions.Folder(Environment.SpecialFolder.UserProfile));
        place(L("Dokumente", "Documents"), Ui.FolderIcon(Environment.SpecialFolder.MyDocuments), () => ShellActions.Folder(Environment.SpecialFolder.MyDocuments));
        place(L("Bilder", "Pictures"), Ui.FolderIcon(Environment.SpecialFolder.MyPictures), () => ShellActions.Folder(Environment.SpecialFolder.MyPictures));
        place(L("Musik", "Music"), Ui.FolderIcon(Environment.SpecialFolder.MyMusic), () => ShellActions.Folder(Environment.SpecialFolder.MyMusic));
        line();
        place(L("Computer", "Computer"), Ui.ThisPcIcon(), ShellActions.ThisPC);
        place(L("Systemsteuerung", "Control Panel"), Ui.SysIcon("control.exe"), ShellActions.ControlPanel);
        line();
        place(L("Ausführen...", "Run..."), W32.ShellItemIcon("shell:::{2559a1f3-21d7-11d4-bdaf-00c04f60b9f0}", 32) ?? Ui.SysIcon("cmd.exe"),
            ShellActions.RunDialog);

        // under it: "Shut down" and its arrow menu
        var sheen = Ui.V((0, Ui.C(0xFFFFFF, 0x55)), (0.49, Ui.C(0xFFFFFF, 0x2A)), (0.5, Ui.C(0xFFFFFF, 0x10)), (1, Ui.C(0xFFFFFF, 0x28)));
        var hotter = Ui.A(t.MenuSideFg, 0x48);
        var shut = Ui.Click(Ui.T(L("Herunterfahren", "Shut down"), t, null, t.MenuSideFg), () => Go(ShellActions.Shutdown),
            hotter, sheen, new CornerRadius(3, 0, 0, 3), new Thickness(14, 3, 14, 4));
        var arrow = Ui.Click(Ui.Glyph("\uE76C", 8, t.MenuSideFg), () => power!.IsOpen = true,
            hotter, sheen, new CornerRadius(0, 3, 3, 0), new Thickness(7, 3, 7, 4));
        shut.BorderBrush = arrow.BorderBrush = Ui.B(0x000000, 0x80);
        shut.BorderThickness = new Thickness(1);
        arrow.BorderThickness = new Thickness(0, 1, 1, 1);
        var shutRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 9, 0, 3), HorizontalAlignment = HorizontalAlignment.Left };
        shutRow.Children.Add(shut);
        shutRow.Children.Add(arrow);
        var list = new StackPanel { Margin = new Thickness(3) };
        void entry(string text, Action run) => list.Children.Add(Ui.Click(Ui.T(text, t, null, t.MenuFg), () => Go(run),
            t.MenuHover, radius: new CornerRadius(3), padding: new Thickness(22, 4, 30, 4)));
        entry(L("Abmelden", "Log off"), ShellActions.SignOut);
        entry(L("Sperren", "Lock"), ShellActions.Lock);
        entry(L("Neu starten", "Restart"), ShellActions.Restart);
        entry(L("Energie sparen", "Sleep"), ShellActions.Sleep);
        power = new Popup
        {
            PlacementTarget = arrow, Placement = PlacementMode.Right, StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                Child = list, Background = Ui.B(t.MenuBg), BorderBrush = Ui.B(0x979797), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 6, 6), Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 2, Opacity = 0.35 },
            },
        };

        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.Children.Add(left);
        Grid.SetColumn(side, 1);
        g.Children.Add(side);
        Grid.SetRow(sbox, 1);
        g.Children.Add(sbox);
        Grid.SetRow(shutRow, 1);
        Grid.SetColumn(shutRow, 1);
        g.Children.Add(shutRow);

        // the glass frame: theme colour, a sheen on its upper half, dark rim with a light inner line
        var r = new CornerRadius(t.MenuRadius);
        var frame = new Grid();
        frame.Children.Add(new Border
        {
            CornerRadius = r, Background = Ui.B(t.MenuSide),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.45 },
        });
        frame.Children.Add(new Border { CornerRadius = r, Background = Ui.V((0, Ui.C(0xFFFFFF, 0x38)), (0.4, Ui.C(0xFFFFFF, 0x0C)), (1, Ui.C(0xFFFFFF, 0))) });
        frame.Children.Add(new Border
        {
            CornerRadius = r, BorderBrush = Ui.B(0x000000, 0xA0), BorderThickness = new Thickness(1), IsHitTestVisible = false,
            Child = new Border { CornerRadius = new CornerRadius(Math.Max(0, t.MenuRadius - 1)), BorderBrush = Ui.B(0xFFFFFF, 0x50), BorderThickness = new Thickness(1) },
        });
        frame.Children.Add(new Border { Padding = new Thickness(8, 8, 8, 6), Child = g });
        // room above for the picture, right for the shadow
        return new Border { Child = frame, Margin = new Thickness(0, 34, 14, 0) };
    }

    private FrameworkElement Pinned()
    {
        var sp = new StackPanel();
        foreach (var a in AppCatalog.Pinned()) sp.Children.Add(Row(a.Icon, null, a.Name, null, () => Go(a.Start), 32));
        return sp;
    }

    // ----- zen -------------------------------------------------------

    private FrameworkElement BuildZen()
    {
        FontFamily = ZenStyle.Family;
        Resources.MergedDictionaries.Add(ZenStyle.ScrollBars);
        var col = new DockPanel { Width = 440, Height = 540, Margin = new Thickness(18, 18, 18, 14) };

        // the search cell on top
        var glass = Ui.Glyph("\uE721", 15, t.Accent);
        glass.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(glass, Dock.Left);
        var sline = new DockPanel();
        sline.Children.Add(glass);
        sline.Children.Add(Field(15, FontStyles.Normal));
        var top = new Border
        {
            Child = sline, CornerRadius = new CornerRadius(20), Background = Ui.B(0xFFFFFF, 180),
            Padding = new Thickness(14, 7, 14, 8), Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(top, Dock.Top);
        col.Children.Add(top);

        // the foot: who is signed in, and the power stones
        var stones = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        void stone(string glyph, string tip, Action run)
        {
            var s = ZenStyle.Stone(glyph, () => Go(run), tip, 34);
            s.Margin = new Thickness(6, 0, 0, 0);
            stones.Children.Add(s);
        }
        stone("\uE72E", L("Sperren", "Lock"), ShellActions.Lock);
        stone("\uE708", L("Energie sparen", "Sleep"), ShellActions.Sleep);
        stone("\uE77B", L("Abmelden", "Sign out"), ShellActions.SignOut);
        stone("\uE777", L("Neu starten", "Restart"), ShellActions.Restart);
        stone("\uE7E8", L("Herunterfahren", "Shut down"), ShellActions.Shutdown);
        DockPanel.SetDock(stones, Dock.Right);
        var who = new StackPanel { Orientation = Orientation.Horizontal };
        var face = AccountPicture.Get(48);
        who.Children.Add(new Ellipse
        {
            Width = 30, Height = 30, Stroke = Ui.B(0xFFFFFF, 200), StrokeThickness = 1, VerticalAlignment = VerticalAlignment.Center,
            Fill = face is null ? Ui.B(Ui.A(t.MenuSub, 60)) : new ImageBrush(face) { Stretch = Stretch.UniformToFill },
        });
        var name = ZenStyle.Text(ShellActions.UserName, 13.5, t.MenuFg);
        name.Margin = new Thickness(9, 0, 0, 0);
        name.MaxWidth = 150;
        who.Children.Add(name);
        var foot = new DockPanel { Margin = new Thickness(2, 10, 0, 0) };
        foot.Children.Add(stones);
        var me = Ui.Click(who, () => Go(() => ShellActions.Folder(Environment.SpecialFolder.UserProfile)),
            t.MenuHover, radius: new CornerRadius(19), padding: new Thickness(4));
        me.HorizontalAlignment = HorizontalAlignment.Left;
        foot.Children.Add(me);
        DockPanel.SetDock(foot, Dock.Bottom);
        col.Children.Add(foot);

        scroll = Scroller();
        col.Children.Add(scroll);
        card = ZenStyle.Pane(col, t.MenuRadius, 190);
        return new Border { Child = card, Padding = new Thickness(26, 18, 26, 30) };   // room for the shadow
    }

    private FrameworkElement ZenHome()
    {
        var sp = new StackPanel();
        sp.Children.Add(Header(L("Angeheftet", "Pinned")));
        var pins = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 4) };
        foreach (var a in AppCatalog.Pinned().Take(10))
        {
            var cell = new StackPanel();
            cell.Children.Add(Ui.Img(a.Icon, 32));
            var name = ZenStyle.Text(a.Name, 11.5, t.MenuFg);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.Margin = new Thickness(0, 5, 0, 0);
            cell.Children.Add(name);
            var b = Ui.Click(cell, () => Go(a.Start), t.MenuHover, radius: new CornerRadius(14), padding: new Thickness(4, 8, 4, 6));
            b.ToolTip = a.Name;
            pins.Children.Add(b);
        }
        sp.Children.Add(pins);
        sp.Children.Add(Header(L("Alle Apps", "All apps")));
        sp.Children.Add(AppList(20));
        return sp;
    }

    // ----- launchpad -------------------------------------------------

    private FrameworkElement BuildLaunchpad()
    {
        MacStyle.Prepare(this);
        var (field, input) = MacStyle.Field(t.SearchHint ?? L("Suche", "Search"), 240, "magnifyingglass", 28);
        box = input;
        field.HorizontalAlignment = HorizontalAlignment.Center;
        field.Margin = new Thickness(0, 36, 0, 0);
        field.MouseLeftButtonUp += (_, e) => e.Handled = true;
        DockPanel.SetDock(field, Dock.Top);
        dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Height = 8, Margin = new Thickness(0, 0, 0, 34) };
        DockPanel.SetDock(dots, Dock.Bottom);
        grid = new UniformGrid { Columns = 7, Rows = 5, RenderTransform = new TranslateTransform() };
        // a click on empty space closes, the wheel turns the pages
        var layer = new DockPanel { Background = Brushes.Transparent };
        layer.Children.Add(field);
        layer.Children.Add(dots);
        layer.Children.Add(new Border { Child = grid, MaxWidth = 1180, Margin = new Thickness(60, 28, 60, 8) });
        layer.MouseLeftButtonUp += (_, _) => CloseMenu();
        layer.MouseWheel += (_, e) => ShowPage(page + (e.Delta < 0 ? 1 : -1), e.Delta < 0 ? 1 : -1);
        return MacStyle.Glass(layer, 0, Ui.C(0x000000, 0x38), false, false);
    }

    private void ShowPage(int n, int dir)
    {
        int pages = Math.Max(1, (apps.Count + PerPage - 1) / PerPage);
        n = Math.Max(0, Math.Min(pages - 1, n));
        if (n == page && dir != 0) return;
        page = n;
        grid!.Children.Clear();
        picks.Clear();
        foreach (var a in apps.Skip(page * PerPage).Take(PerPage))
        {
            var cell = new StackPanel { Width = 118 };
            cell.Children.Add(Ui.Img(MacStyle.Tile(a.Icon), 80));
            var name = MacStyle.Text(a.Name, 12.5, Colors.White);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.Margin = new Thickness(0, 4, 0, 0);
            name.Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = 0.6 };
            cell.Children.Add(name);
            Action go = () => Go(a.Start);
            var b = Ui.Click(cell, go, Colors.Transparent, radius: new CornerRadius(16), padding: new Thickness(6));
            picks.Add((b, go));
            grid.Children.Add(new Viewbox { Child = b, StretchDirection = StretchDirection.DownOnly });
        }
        dots!.Children.Clear();
        for (int i = 0; pages > 1 && i < pages; i++)
        {
            int k = i;
            var dot = new Ellipse
            {
                Width = 7, Height = 7, Margin = new Thickness(5, 0, 5, 0), Cursor = Cursors.Hand,
                Fill = Ui.B(0xFFFFFF, (byte)(i == page ? 0xF0 : 0x66)),
            };
            dot.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowPage(k, k > page ? 1 : -1); };
            dots.Children.Add(dot);
        }
        if (dir != 0 && !RenderGuard.Software && SystemParameters.ClientAreaAnimation)
        {
            ((TranslateTransform)grid.RenderTransform).BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(dir * 80, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = MacStyle.OutQuint });
            grid.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(200)));
        }
        Mark();
    }
}
