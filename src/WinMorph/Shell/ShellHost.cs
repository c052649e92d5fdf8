/*
 * Replaces the Windows taskbar with theme-specific WPF bars, one set per monitor, and keeps
 * explorer's own taskbars hidden while it runs. The constructor connects a window tracker, the app
 * catalog and several timers to two shared callback lists. Refreshers rebuild window and app
 * strips when windows, the foreground or pins change, and clock updaters run once a second for
 * clocks and status readouts. A key hook sends the Windows key, Alt+Tab, volume keys and lock
 * combos to menus, a window switcher and a lock screen, and posts all UI work to the dispatcher.
 * The classic, floating, terminal and Mac layout builders all create bars through NewBar, which in
 * preview mode only records them so RenderPreview can composite them into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using WinMorph.Core;

using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
namespace WinMorph.Shell;

public sealed class ShellHost
{
    /// <summary>
    /// Mirrors Loc.De; every German or English string choice in this class reads it, and L picks
    /// between its two arguments by it.
    /// </summary>
    private static bool De => Loc.De;

    /// <summary>
    /// The active theme. Its Layout, Start, Btn, Menu and Id values choose which builders, start
    /// buttons, task buttons and tooltip styles are used, so it stays fixed for the host's
    /// lifetime.
    /// </summary>
    private readonly ShellTheme t;
    /// <summary>
    /// Every real bar window built across all monitors. It stays empty in preview mode, where
    /// NewBar records the content and returns null instead.
    /// </summary>
    private readonly List<BarWindow> bars = new();
    /// <summary>
    /// Source of the live window list, the foreground handle and change events; a demo tracker in
    /// preview mode.
    /// </summary>
    private readonly WindowTracker tracker;
    /// <summary>
    /// Callbacks that rebuild window- or pin-dependent content. Tracker, catalog-load and pin
    /// events run all of them. Each builder compares a signature string first, so running the whole
    /// list is cheap when nothing relevant changed. The list is cleared and refilled whenever
    /// monitors are rebuilt.
    /// </summary>
    private readonly List<Action> refreshers = new();
    /// <summary>
    /// Run once per second by the clock timer. Several updaters skip their heavier work on most
    /// ticks by using their own counters or tickMenu.
    /// </summary>
    private readonly List<Action> clockUpdaters = new();
    /// <summary>
    /// Filled only in preview mode: the edge, thickness, content and background that each NewBar
    /// call would have given a window. RenderPreview later docks these into a mock desk frame.
    /// </summary>
    private readonly List<(Edge edge, double thickness, UIElement content, Brush bg)> previewBars = new();
    /// <summary>
    /// The most recently built start button. Each builder overwrites it, and BuildAllMonitors
    /// builds monitor 0 last, so after a full build it is the first monitor's button. ToggleMenu
    /// and the quick menu anchor there by default.
    /// </summary>
    private FrameworkElement? startAnchor;
    /// <summary>
    /// The bar holding startAnchor; on Mac layouts it is the dock rather than the top menu bar. In
    /// preview mode NewBar returns null, so it stays null.
    /// </summary>
    private BarWindow? startBar;
    private StartMenu? menu;
    /// <summary>
    /// When the start menu or console last hid. ToggleMenu ignores a toggle within 250 ms of it, so
    /// a click on the start button whose own focus loss just closed the menu does not reopen it at
    /// once. MinValue means no recent close.
    /// </summary>
    private DateTime menuClosed = DateTime.MinValue;
    /// <summary>
    /// Both timers are created and started in the constructor and stopped in Shutdown; they are not
    /// assigned in preview mode.
    /// </summary>
    private readonly DispatcherTimer clock, nativeGuard;
    /// <summary>
    /// True while explorer's taskbar is deliberately shown. The 250 ms guard timer and the show
    /// hook both leave the native bars alone while it is set.
    /// </summary>
    private bool peek;
    /// <summary>
    /// The auto-hide state reported before takeover. Shutdown restores it unless it is asked to
    /// keep the native bars hidden.
    /// </summary>
    private bool origAutoHide;
    /// <summary>
    /// The keyboard hook. Shutdown stops it and sets it to null, which the lock re-arm checks treat
    /// as unavailable.
    /// </summary>
    private KeyHook? keys;
    /// <summary>
    /// The Alt+Tab switcher while one is open or pending; null otherwise.
    /// </summary>
    private Switcher? switcher;
    /// <summary>
    /// True from the first Alt+Tab until Alt is released, Esc is pressed or another key ends it. It
    /// is volatile because OnKey reads and writes it while dispatcher callbacks such as
    /// OpenSwitcher and the switcher's Picked handler also write it.
    /// </summary>
    private volatile bool switching;
    /// <summary>
    /// Monitor index of the bar currently being built. NewBar passes it to each BarWindow, and
    /// MenuBar keeps the Apple menu opener only while it is 0.
    /// </summary>
    private int building;
    /// <summary>
    /// Holds the show-hook delegate in a field so it stays reachable for as long as the native hook
    /// that calls it is installed.
    /// </summary>
    private W32.WinEventProc? nativeShow;
    /// <summary>
    /// Handle of the show-event hook; Shutdown unhooks it and resets it to zero.
    /// </summary>
    private IntPtr nativeHook;
    /// <summary>
    /// Debounce timer for display changes; each new change stops it and replaces it.
    /// </summary>
    private DispatcherTimer? rebuildTimer;
    /// <summary>
    /// Ends a peek after 20 seconds; a new peek replaces it.
    /// </summary>
    private DispatcherTimer? peekTimer;
    /// <summary>
    /// Set once by the constructor. It makes NewBar record bars instead of creating windows and
    /// disables animations and hover popups that only make sense on screen.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// The terminal-style start console used when the theme's start kind is Terminal. It is created
    /// lazily, then hidden and reopened rather than closed, until Shutdown.
    /// </summary>
    private HackerConsole? console;

    /// <summary>
    /// The order of setup matters here. The tracker and its events come first so that the bars
    /// built afterwards can register refreshers. In preview mode only the bars are built, and no
    /// hooks, timers, registry changes or taskbar takeover happen.
    /// </summary>
    public ShellHost(ShellTheme theme, bool preview = false)
    {
        t = theme;
        this.preview = preview;
        // Preview mode uses WindowTracker.Demo, so preview bars are filled from that instead of
        // the live desktop.
        tracker = preview ? WindowTracker.Demo(t) : new(t);
        // Any change to the window list reruns every refresher; the signature checks inside them
        // skip rebuilds that are not needed.
        tracker.Changed += () => { foreach (var r in refreshers) r(); };
        // A foreground change also reruns the refreshers, because the active highlight is part of
        // each strip's signature, and rechecks full-screen state.
        tracker.ForegroundChanged += () => { foreach (var r in refreshers) r(); CheckFullscreen(); };
        tracker.Changed += CheckFullscreen;
        if (!preview)
        {
            // When the catalog finishes loading, the strips rebuild so that pinned tiles and names
            // reflect the loaded entries.
            AppCatalog.Loaded += () => { foreach (var r in refreshers) r(); };
            AppCatalog.LoadAsync(Dispatcher.CurrentDispatcher);
        }
        // Preview stops here: the bars are recorded in previewBars for RenderPreview, and the
        // fields for timers and hooks stay unset.
        if (preview) { BuildBars(); return; }
        ThemeToolTips();
        ShellActions.Own = t;
        // With a theme in place, launching explorer.exe or taskmgr.exe from an app entry is
        // redirected to the shell's own file and task manager actions. Returning false lets any
        // other app start as usual.
        if (ShellActions.Own is not null) AppEntry.OwnApp = a =>
        {
            if (a.Is("explorer.exe")) { ShellActions.Files(); return true; }
            if (a.Is("taskmgr.exe")) { ShellActions.TaskManager(); return true; }
            return false;
        };
        if (ShellActions.Own is not null) OwnAppRedirect.Start();
        // Other components pull the window list through this delegate, ordered by recent use;
        // Shutdown clears it.
        ShellActions.Windows = () => tracker.ByRecentUse();
        CursorSkin.Apply(t);
        // TakeTaskbar reports the previous auto-hide setting, which is kept for Shutdown.
        // Auto-hide is then forced on before the native bars are hidden.
        origAutoHide = ShellControl.TakeTaskbar();
        Applier.SetAutoHideRaw(true);
        HideNative();
        BuildAllMonitors();
        // This DispatcherTimer constructor starts the timer at once. Each second it runs all clock
        // updaters and rechecks full-screen state, so a full-screen app is noticed even without a
        // window event.
        clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) =>
        { foreach (var c in clockUpdaters) c(); CheckFullscreen(); }, Dispatcher.CurrentDispatcher);
        // Polls every 250 ms at background priority and hides explorer's bars again unless a peek
        // is in progress. The show hook below reacts immediately; this timer catches whatever it
        // misses.
        nativeGuard = new(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) =>
        { if (!peek) HideNative(); }, Dispatcher.CurrentDispatcher);
        // Event-driven takeover: the instant explorer shows its taskbar
        // (new monitor, reboot, explorer restart) we hide it again.
        nativeShow = (_, _, hwnd, idObject, _, _, _) =>
        {
            // Only show events for the window itself (object id 0) with a real handle are handled;
            // during a peek explorer's bar must be left visible.
            if (idObject != 0 || peek || hwnd == IntPtr.Zero) return;
            var cls = W32.ClassOf(hwnd);
            if (cls is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
                W32.ShowWindow(hwnd, W32.SW_HIDE);
        };
        // An out-of-context hook for show events only, with zero process and thread ids so it
        // hears windows from every process.
        nativeHook = W32.SetWinEventHook(W32.EVENT_OBJECT_SHOW, W32.EVENT_OBJECT_SHOW, IntPtr.Zero, nativeShow, 0, 0, W32.WINEVENT_OUTOFCONTEXT);
        // SystemEvents is static, so Shutdown removes this handler again.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        // The builders only registered their callbacks; running both lists here fills the strips
        // and clocks now instead of waiting for the first event or tick.
        foreach (var r in refreshers) r();
        foreach (var c in clockUpdaters) c();
        // The hook calls OnKey for every key event until Shutdown stops it.
        keys = new KeyHook(OnKey);
        keys.Start();
        // Arm the lock-screen guard only while the lock feature and the
        // keyboard hook are both available.
        if (LockSaverReady) LockGuard.Arm(); else LockGuard.Disarm();
        // The power watcher evaluates this predicate each time it runs, so it sees the hook being
        // stopped and nulled by Shutdown.
        LockGuard.WatchPower(() => LockSaverReady && keys is not null);
        // Removing before adding keeps exactly one subscription of this static handler, even if a
        // host is built more than once.
        LockGuard.Suspending -= CustomLock.Suspending;
        LockGuard.Suspending += CustomLock.Suspending;
        // The screen saver's secure flag is handed over to the custom lock only while that feature
        // reports ready.
        if (LockSaverReady) MakeSaverHandOver();
        // The same remove-then-add pattern keeps this host's unlock handler from being added
        // twice.
        CustomLock.Closed -= AfterUnlock;
        CustomLock.Closed += AfterUnlock;
        // Sets lockRedirect once now; the timer below keeps it current.
        RefreshLockRedirect();
        // Every two seconds it re-arms the lock guard if the guard dropped while the feature and
        // the hook are still available and the session is not locked, then re-syncs whether Win+L
        // is redirected. The timer starts in its constructor and is not stored.
        new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) =>
        {
            if (keys is not null && LockSaverReady && !LockGuard.Armed
                    && LockGuard.Ready && !LockGuard.Locked()) LockGuard.Arm();
            RefreshLockRedirect();
        }, Dispatcher.CurrentDispatcher);
        // Pinning or unpinning reruns every refresher so that dock tiles and quick-launch strips
        // follow the change.
        AppCatalog.PinsChanged += () => { foreach (var r in refreshers) r(); };
        Notify.Use(t);
        // Builds the start menu once the catalog is loaded and the dispatcher is idle, so the
        // build does not compete with startup work.
        AppCatalog.Loaded += () => Dispatcher.CurrentDispatcher.BeginInvoke(
            WarmMenu, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// The Terminal start kind switches the menu to the console, makes tooltips black with square
    /// corners and enables the extra Win-key shortcuts in OnKey.
    /// </summary>
    private bool Hacker => t.Start == StartKind.Terminal;

    /// <summary>
    /// Each bar checks itself, and an exception from one bar is swallowed so that the remaining
    /// bars still get checked.
    /// </summary>
    private void CheckFullscreen()
    {
        foreach (var b in bars) try { b.CheckFullscreen(); } catch { }
    }

    /// <summary>
    /// Registers an implicit ToolTip style in the application resources, keyed by type, so every
    /// tooltip in the app picks it up. Mac layouts use a fixed light palette. Other themes take
    /// their colours from the menu colours, with zen near-white and the terminal theme black. The
    /// replacement template is a single border around a content presenter, so border, padding and
    /// corner radius all come from here.
    /// </summary>
    private void ThemeToolTips()
    {
        var style = new Style(typeof(ToolTip));
        var zen = t.Id == "zen";
        if (Mac)
        {
            style.Setters.Add(new Setter(Control.BackgroundProperty, Ui.B(0xF4F4F6u, 248)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Ui.B(0x1D1D1Fu, 255)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Ui.B(0x000000u, 40)));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, MacStyle.Font));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 3, 7, 4)));
            style.Setters.Add(new Setter(ToolTip.HasDropShadowProperty, true));
        }
        else
        {
            // Non-zen themes copy the menu background's RGB and drop its alpha, which gives an
            // opaque tip even when the menu itself is translucent.
            var deskTip = zen ? Color.FromArgb(245, 250, 252, 251) : Color.FromRgb(
                        t.MenuBg.R, t.MenuBg.G, t.MenuBg.B);
            // The terminal theme's black background takes precedence over the menu-derived colour.
            style.Setters.Add(new Setter(Control.BackgroundProperty, Ui.B(Hacker ? Ui.C(0x000000u) : deskTip)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Ui.B(t.MenuFg)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty,
                Ui.B(zen ? Ui.C(0xFFFFFFu) : Ui.A(t.Accent, 200))));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily(t.Font)));
            style.Setters.Add(new Setter(Control.PaddingProperty, zen
                ? new Thickness(12, 6, 12, 7) : new Thickness(8, 4, 8, 4)));
            if (zen) style.Setters.Add(new Setter(ToolTip.HasDropShadowProperty, true));
        }
        var tpl = new ControlTemplate(typeof(ToolTip));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        // Mac tips get a hairline 0.6 border; every other theme gets 1.
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(Mac ? 0.6 : 1));
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // The corner radius is chosen in this order: terminal square (0), zen 12, Mac 5, otherwise
        // 6.
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(Hacker ? 0 : (zen ? 12 : Mac ? 5 : 6)));
        var pres = new FrameworkElementFactory(typeof(ContentPresenter));
        // Font and foreground are also set on the presenter, so plain string tooltips inherit them
        // through the text element properties.
        pres.SetValue(System.Windows.Documents.TextElement.FontFamilyProperty, Mac ? MacStyle.Font : new FontFamily(t.Font));
        pres.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, Ui.B(t.MenuFg));
        bd.AppendChild(pres);
        tpl.VisualTree = bd;
        style.Setters.Add(new Setter(Control.TemplateProperty, tpl));
        Application.Current.Resources[typeof(ToolTip)] = style;
    }

    /// <summary>Build the menu ahead of the first click so opening it is
    /// instant. It stays alive (and just gets hidden) from here on.</summary>
    private void WarmMenu()
    {
        // In the terminal theme the console is warmed up instead of the start menu. Showing it
        // with activation turned off lays it out without taking focus, and activation is switched
        // back on afterwards so a real open can take focus.
        if (Hacker)
        {
            if (console is not null) return;
            console = new(t, () => tracker.ByRecentUse());
            console.Hidden += () => menuClosed = DateTime.Now;
            console.ShowActivated = false;
            console.Show(); console.Hide();
            console.ShowActivated = true;
            // The Hidden handler has just stamped menuClosed during the warm-up. Resetting it
            // keeps ToggleMenu's 250 ms guard from swallowing a first click that comes right
            // after.
            menuClosed = DateTime.MinValue;
            return;
        }
        // A menu that ToggleMenu already created is left as it is.
        if (menu is not null) return;
        menu = new(t, new Rect(0, 0, 0, 0), Edge.Bottom);
        menu.Hidden += () => menuClosed = DateTime.Now;
        menu.ShowActivated = false;
        menu.Show();                      // layout + first paint off-screen
        menu.CloseMenu();                 // animates away, stays loaded
        menu.ShowActivated = true;        // so the next open can take focus
        menuClosed = DateTime.MinValue;
    }

    /// <summary>
    /// Each pass sets building so that NewBar tags the bar with that monitor's index. The builders
    /// overwrite startBar and startAnchor, so the final pass for monitor 0 leaves both on the first
    /// monitor's bar. Handlers are attached and bars shown only after every monitor has been built.
    /// </summary>
    private void BuildAllMonitors()
    {
        // Build from the last monitor to the first, so the primary one is
        // the last whose native taskbar we hide.
        for (int i = W32.Monitors().Count - 1; i >= 0; i--) { building = i; BuildBars(); }
        // Reset so any later NewBar or MenuBar call outside the loop counts as the primary
        // monitor.
        building = 0;
        foreach (var b in bars)
        {
            // Explorer can come and go while we run; whatever it brings
            // back has to be hidden again.
            b.ExplorerRestarted += () =>
            {
                Applier.SetAutoHideRaw(true);
                HideNative();
            };
            // Display changes go through the debounced rebuild rather than rebuilding at once.
            b.DisplayChanged += ScheduleRebuild;
            b.Show();
        }
    }

    private void ScheduleRebuild()
    {
        // Debounces bursts of display changes: each call stops and replaces the timer, so the work
        // runs 1.2 s after the last change. If the monitor count equals the number of distinct
        // monitor indexes among the existing bars, the bars are only re-placed; otherwise every
        // bar is closed and rebuilt. Example: bars on monitors 0 and 1 with two monitors still
        // present are re-docked, while a third monitor forces a full rebuild.
        rebuildTimer?.Stop();
        rebuildTimer = new() { Interval = TimeSpan.FromSeconds(1.2) };
        rebuildTimer.Tick += (_, _) =>
        {
            // A one-shot timer: it is stopped first so the tick never repeats.
            rebuildTimer!.Stop();
            // Same set of desktops? Just re-dock the old bars instead of
            // tearing everything down.
            if (W32.Monitors().Count == bars.Select(b => b.MonitorIndex).Distinct().Count())
            {
                foreach (var b in bars) b.Place();
                return;
            }
            // ToList takes a copy because the loop closes bars from the same list that is cleared
            // next; a failing Close does not stop the others.
            foreach (var b in bars.ToList()) { try { b.Close(); } catch { } }
            // The callback lists are cleared together with the bars because their closures point
            // at the closed bars' elements. The rebuild registers fresh callbacks, and the two
            // loops that follow fill them immediately.
            bars.Clear(); refreshers.Clear(); clockUpdaters.Clear();
            BuildAllMonitors();
            foreach (var r in refreshers) r();
            foreach (var c in clockUpdaters) c();
        };
        rebuildTimer.Start();
    }

    /// <summary>Composite the live bars into a bitmap at the preset's size:
    /// the selected wallpaper as backdrop, then the same element tree the
    /// real bar uses in a mock desk frame. One code path for looks and
    /// behaviour.</summary>
    public BitmapSource RenderPreview(Preset p, int w, int h, bool withMenu, double outScale = 1.0)
    {
        // In preview nothing else triggers the callbacks, so the strips and clocks are filled here
        // first.
        foreach (var r in refreshers) r();
        foreach (var c in clockUpdaters) c();
        // The layout uses the logical size w by h; outScale only changes pixel density, both for
        // the wallpaper render and for the final bitmap.
        var root = new Grid { Width = w, Height = h, ClipToBounds = true };
        root.Children.Add(new Image
        {
            Source = WallpaperArt.Render(p, (int)(w * outScale), (int)(h * outScale)),
            Stretch = Stretch.Fill,
        });
        var dock = new DockPanel { LastChildFill = true };
        // OrderBy is stable and sorts left-edge bars last, so top, bottom and right bars dock
        // first and span the whole frame, and a left bar fits between them. The empty area grid
        // added after the loop fills whatever is left.
        foreach (var (edge, th, content, bg) in previewBars.OrderBy(x => x.edge == Edge.Left ? 1 : 0))
        {
            var b = new Border { Background = bg, Child = content };
            // Side bars take the thickness as width, top and bottom bars as height.
            if (edge is Edge.Left or Edge.Right) b.Width = th; else b.Height = th;
            DockPanel.SetDock(b, edge == Edge.Top ? Dock.Top
                : edge == Edge.Left ? Dock.Left : edge == Edge.Right ? Dock.Right : Dock.Bottom);
            dock.Children.Add(b);
        }
        var area = new Grid();
        dock.Children.Add(area);
        root.Children.Add(dock);
        // The console's content tree is detached from its window so it can be placed in this
        // visual tree, because an element can only have one parent.
        if (withMenu && Hacker)
        {
            var console = new HackerConsole(t, () => tracker.Windows);
            console.PreviewFill();
            var cc = (FrameworkElement)console.Content!;
            console.Content = null;
            console.Close();                             // else the unshown window keeps the app alive
            // The width is 62% of the frame, capped at 1000: w 1920 gives 1190.4, capped to 1000,
            // while w 1280 gives 793.6. The height is 58% of the frame, hung below a margin as
            // tall as the bar.
            cc.Width = Math.Min(1000.0, w * 0.62);
            cc.Height = h * 0.58;
            cc.HorizontalAlignment = HorizontalAlignment.Center;
            cc.VerticalAlignment = VerticalAlignment.Top;
            cc.Margin = new(0, t.BarHeight, 0, 0);
            ((Border)cc).Background = Ui.B(0, 255);
            area.Children.Add(cc);
        }
        else if (withMenu)
        {
            // The same detach-and-close approach is used for the start menu. A full-screen menu
            // goes onto the root, on top of the bars; any other menu goes into the area beside
            // them.
            var start = new StartMenu(t, new Rect(0, 0, 0, 0), Edge.Bottom);
            var mc = (FrameworkElement)start.Content!;
            start.Content = null;                        // move the tree out
            start.Close();
            if (start.IsFullScreen)
            {
                mc.Width = w; mc.Height = h;
                root.Children.Add(mc);                   // renders on top of the dock
            }
            else
            {
                // Palette menus and floating layouts are centred horizontally, others sit at the
                // left. Palettes hang from the top at 20% of the height, the terminal layout's
                // menu sits at the top, and all others sit at the bottom.
                mc.HorizontalAlignment = t.Menu == MenuKind.Palette || t.Layout == BarLayout.Floating
                    ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                mc.VerticalAlignment = t.Menu == MenuKind.Palette
                    ? VerticalAlignment.Top
                    : t.Layout == BarLayout.TerminalTop ? VerticalAlignment.Top : VerticalAlignment.Bottom;
                if (t.Menu == MenuKind.Palette) mc.Margin = new Thickness(0, h * 0.20, 0, 0);
                area.Children.Add(mc);
            }
        }
        // Measure, arrange and a layout pass must run before rendering, because this tree was
        // never shown in a window.
        root.Measure(new Size(w, h));
        root.Arrange(new Rect(0, 0, w, h));
        root.UpdateLayout();
        // Pixel size and DPI scale together, so the logical frame fills the bitmap: w 800 with
        // outScale 2 gives 1600 pixels at 192 DPI. Freezing makes the result immutable and usable
        // from other threads.
        var rtb = new RenderTargetBitmap((int)(w * outScale), (int)(h * outScale), 96 * outScale, 96 * outScale, PixelFormats.Pbgra32);
        rtb.Render(root);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// The counterpart for a preview host: it disposes the tracker and drops the callbacks that
    /// point at preview elements.
    /// </summary>
    public void DisposePreview()
    {
        tracker.Dispose();
        refreshers.Clear();
        clockUpdaters.Clear();
    }

    // -- native taskbars -------------------------------------------------

    private static void HideNative() => ShellControl.HideNative();
    private static void ShowNative() => ShellControl.ShowNative();

    private void TogglePeek()
    {
        // Switches between showing explorer's taskbar and hiding it again. While peek is set, both
        // the guard timer and the show hook leave the native bars alone. Starting a peek also
        // turns auto-hide off and starts a 20-second timer that ends it, replacing any earlier
        // timer.
        peek = !peek;
        if (peek)
        {
            Applier.SetAutoHideRaw(false);
            ShowNative();
            // The peek ends by itself after 20 seconds.
            peekTimer?.Stop();
            peekTimer = new() { Interval = TimeSpan.FromSeconds(20) };
            // The tick checks peek because a manual toggle may already have ended the peek.
            peekTimer.Tick += (_, _) => { peekTimer.Stop(); if (peek) TogglePeek(); };
            peekTimer.Start();
        }
        else
        {
            peekTimer?.Stop();
            // Ending a peek restores the same forced auto-hide and hidden state that the
            // constructor set up.
            Applier.SetAutoHideRaw(true);
            HideNative();
        }
    }

    // -- session events --------------------------------------------------

    /// <summary>Re-asserts our state after the session comes back: the
    /// native taskbars are hidden again over several passes, since explorer
    /// keeps redrawing them for a while after the switch.</summary>
    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // Key state is reset on every switch, because key releases made while the session was away
        // never reached the hook. Without the reset, the Win key or the switcher could stay stuck.
        winDown = false;
        switching = false;
        // Re-arming happens on every switch reason, including lock.
        if (LockSaverReady) LockGuard.Arm();
        // On lock nothing more happens; the repair passes below run for the other reasons, such as
        // unlock or reconnect.
        if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) return;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            CancelSwitcher(); // invisible to us while the session was gone
            // Five passes at 0, 300, 900, 2000 and 4000 ms; Math.Max raises the first to 1 ms.
            // Each timer stops itself after a single tick and reasserts auto-hide, hiding and bar
            // placement.
            foreach (var ms in new[] { 0, 300, 900, 2000, 4000 })
            {
                var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms)) };
                tm.Tick += (_, _) =>
                {
                    tm.Stop();
                    Applier.SetAutoHideRaw(true);
                    HideNative();
                    foreach (var b in bars) try { b.Place(); } catch { }
                };
                tm.Start();
            }
        });
    }

    // -- shutdown --------------------------------------------------------

    public void Shutdown(bool keepHidden = false)
    {
        // Teardown roughly reverses setup. Event subscriptions and timers go first, so nothing
        // re-hides or rebuilds during shutdown. Then come the hooks, the lock hand-over, every
        // popup and bar, and the shared action hooks. With keepHidden the native taskbars, the
        // cursor and auto-hide are left as they are.
        try { Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch; } catch { }
        clock.Stop(); nativeGuard.Stop();
        // Zeroing the handle after unhooking makes a second Shutdown skip this step.
        if (nativeHook != IntPtr.Zero) { W32.UnhookWinEvent(nativeHook); nativeHook = IntPtr.Zero; }
        keys?.Stop(); keys = null;
        LockGuard.Disarm();
        // Puts the screen saver's secure flag back if this process changed it.
        RestoreSaverHandOver();
        HoverPreview.CloseNow();
        try { switcher?.Close(); } catch { }
        try { menu?.Close(); } catch { }
        try { console?.Close(); } catch { }
        HackerPanel.CloseAll();
        MacPanels.CloseAll(); MacMenu.Current?.Dismiss(true);
        MacSpotlight.CloseNow();
        Notify.Stop();
        Zen.Shutdown();
        foreach (var b in bars) { try { b.Close(); } catch { } }
        tracker.Dispose();
        // Clears the delegates set in the constructor so the redirects stop pointing at this host.
        ShellActions.Own = null; ShellActions.Windows = null; AppEntry.OwnApp = null;
        OwnAppRedirect.Stop();
        if (keepHidden) return;
        CursorSkin.Reset();
        ShowNative();
        // Restores the auto-hide state recorded by TakeTaskbar at startup.
        Applier.SetAutoHideRaw(origAutoHide);
    }

    // -- actions ---------------------------------------------------------

    private void RunOnUi(Action a) => Application.Current.Dispatcher.BeginInvoke(a);

    /// <summary>
    /// Virtual-key codes used with W32.KeyDown to test whether modifiers are currently held.
    /// </summary>
    private const byte CTRL = 0x11, SHIFT = 0x10, WIN = 0x5B;
    /// <summary>The Windows key is held; otherKey marks that it was used
    /// as a modifier in a combo.</summary>
    private bool winDown, otherKey;

    /// <summary>A Windows combo happened (or Win was used as a modifier):
    /// cancel explorer's pending Start handling with a phantom key.</summary>
    private bool swallowedDuringWin;
    /// <summary>
    /// Whether Win+L opens the custom lock. It is volatile because OnKey reads it while the
    /// two-second timer on the dispatcher rewrites it.
    /// </summary>
    private volatile bool lockRedirect;
    /// <summary>
    /// Delays showing the switcher so that a quick Alt+Tab never shows it at all.
    /// </summary>
    private DispatcherTimer? switcherDelay;
    /// <summary>The last front window the menu bar described.</summary>
    private WinInfo? frontWin;
    /// <summary>The Apple menu's opener, built by the Mac menu bar and
    /// opened by Win+X.</summary>
    private Action? appleMenu;
    /// <summary>
    /// Second counter advanced by the Mac menu bar's clock updater. The battery, wifi and trash
    /// updaters use its remainder to refresh on every fifth, third and fourth tick.
    /// </summary>
    private int tickMenu;

    private bool OnKey(bool down, bool up, uint vk, uint flags)
    {
        // Returns true to keep a key in this shell and false to pass it on. All UI work is posted
        // through RunOnUi, so the decision returns without waiting for it. Cases are checked in a
        // fixed order: lock screen, Windows key, Win combos, emergency stop, volume keys, Alt+Tab,
        // switcher keys, then the Ctrl+Esc combos; the first match returns. Bit 0x20 of the flags
        // marks Alt held for this event.
        bool alt = (flags & 0x20) != 0;

        // While the custom lock screen is up, only a short list is blocked: Win presses, several
        // Alt combos, Ctrl+Esc and one further key. Everything else passes through to the lock
        // screen.
        if (CustomLock.Active)
        {
            // Only the lock screen's own keys: the Windows key must not reach
            // the start menu, and Alt combos that could leave it are swallowed.
            if (vk is 0x5B or 0x5C)
            {
                winDown = false;        // observed, handled, never forwarded
                if (down) return true;  // a forwarded release would phantom-tap explorer
                KeyHook.Tap(0xE8);
                return false;
            }
            if (alt && (vk == 0x09 || vk == 0x1B || vk == 0x73 || vk == 0x20))
                return true;
            if (vk == 0x1B && W32.KeyDown(CTRL))
                return true;
            if (vk == 0x86)
                return true;
            // Any other key during the lock clears switching, so a switcher that was open before
            // the lock cannot resume afterwards.
            switching = false;
            return false;
        }

        // The Windows key (tap = menu, + letters = shortcuts).
        if (vk is 0x5B or 0x5C)
        {
            if (down)
            {
                // Auto-repeat sends repeated downs. The flags are reset only on the first one, so
                // a combo key seen during the hold is not forgotten.
                if (!winDown) { winDown = true; otherKey = false; swallowedDuringWin = false; }
                return false; // still a modifier to explorer
            }
            if (up && winDown)
            {
                winDown = false;
                // Another key of the combo may already have swallowed our
                // own release; explorer then never sees the Win key let go
                // and stays stuck in its start-menu state — every typed
                // key after it reaches the start search instead.
                if (!otherKey || swallowedDuringWin) KeyHook.Tap(0xE8);
                // A bare tap, with no other key during the hold, toggles the start menu.
                if (!otherKey) RunOnUi(() => ToggleMenu());
            }
            return false;
        }
        if (winDown && !W32.KeyDown(0x5B) && !W32.KeyDown(0x5C))
        {
            // The Windows key is no longer held although we missed its
            // release; leaving winDown set would swallow the next Win press.
            winDown = false;
        }
        // Any key pressed while the switcher runs without Alt held ends it.
        if (switching && down && !alt && !W32.KeyDown(0x12))
        {
            switching = false;
            RunOnUi(CancelSwitcher);
        }
        // Win+L: our own lock screen while it can answer.
        if (down && winDown && vk == 0x4C && lockRedirect)
        {
            swallowedDuringWin = true;
            otherKey = true;
            RunOnUi(ShellActions.Lock);
            return true;
        }
        // Every key pressed while Win is held marks the combo as used, so releasing Win will not
        // open the menu even when the key itself passes on to explorer.
        if (down && winDown)
        {
            otherKey = true;
            if (vk == 0x58)
            { // Win+X: quick menu
                swallowedDuringWin = true;
                RunOnUi(() => ShowQuickMenu());
                return true;
            }
            // The pattern binds to vk, so this needs a Mac layout and either of the two listed
            // keys.
            if (Mac && vk is 0x53 or 0x20)
            { // Win+S: Spotlight
                swallowedDuringWin = true;
                RunOnUi(() => MacSpotlight.Toggle(null));
                return true;
            }
            if (Mac && vk is 0x41 or 0x4E)
            { // Win+A/N: Control Center, notifications
                swallowedDuringWin = true;
                RunOnUi(() => MacPanels.Toggle(t, vk == 0x41 ? "cc" : "nc", new Rect()));
                return true;
            }
            // Win+E and Win+R are taken only while the shell owns the theme's actions; otherwise
            // they fall through to explorer.
            if (ShellActions.Own is not null && vk == 0x45)
            { // Win+E: the file app
                swallowedDuringWin = true;
                RunOnUi(() => ShellActions.Files());
                return true;
            }
            if (ShellActions.Own is not null && vk == 0x52)
            { // Win+R: run dialog
                swallowedDuringWin = true;
                RunOnUi(() => { console?.SafeHide(); ShellActions.RunDialog(); });
                return true;
            }
            // the hacker keys the console's help promises
            if (Hacker && vk == 0x0D)
            { // Win+Enter: windows terminal
                swallowedDuringWin = true;
                RunOnUi(HackerConsole.OpenTerminal);
                return true;
            }
            if (Hacker && vk is >= 0x31 and <= 0x39)
            { // Win+1..9: the nth window, numbered as the console's 'windows' lists them
                swallowedDuringWin = true;
                // Subtracting 0x31 turns the first digit key into index 0, so the ninth becomes 8.
                // The bounds check runs when the posted action runs, against the list as it is at
                // that moment.
                int n = (int)vk - 0x31;
                RunOnUi(() => { if (n < tracker.Windows.Count) W32.Activate(tracker.Windows[n].Hwnd); });
                return true;
            }
            if (Hacker && vk == 0x51 && W32.KeyDown(SHIFT))
            { // Win+Shift+Q: close the active window
                swallowedDuringWin = true;
                RunOnUi(() =>
                {
                    IntPtr fg = W32.GetForegroundWindow();
                    // Only windows in the tracker's list are closed, so a foreground window the
                    // tracker does not list is left open.
                    if (tracker.Windows.Any(x => x.Hwnd == fg)) W32.Close(fg);
                });
                return true;
            }
            // Win combos with no match here are passed on to explorer.
            return false;
        }

        // Emergency stop.
        if (vk == 0x7B && down && alt && W32.KeyDown(CTRL) && W32.KeyDown(SHIFT))
        {
            RunOnUi(ShellControl.EmergencyStop);
            return true;
        }

        // Volume: Windows' own loudness endpoint instead of explorer's
        // tray flyout.
        if (vk is 0xAD or 0xAE or 0xAF)
        {
            // Flag bit 0x10 marks an injected event. Physical presses are handled here, while the
            // re-tap that VolumeKey sends when no audio device exists carries the bit and passes
            // on.
            if ((flags & 0x10) == 0)
            {
                if (down) RunOnUi(() => VolumeKey(vk));
                return true; // ours (or no audio device): never the flyout
            }
            // our own injected tap falls through to explorer
        }

        // Alt+Tab / Alt+Shift+Tab window switcher.
        if (vk == 0x09 && down && alt)
        {
            // The first Tab with Alt held sets switching before the open is posted, so later Tabs
            // in the same hold move the selection instead of reopening. Shift reverses the
            // direction.
            bool back = W32.KeyDown(SHIFT);
            if (!switching)
            {
                switching = true;
                RunOnUi(() => OpenSwitcher(back));
            }
            else
            {
                RunOnUi(() => switcher?.Move(back ? -1 : 1));
            }
            return true;
        }
        // While the switcher runs, Esc cancels, the arrow keys step back or forward, and releasing
        // either Alt key commits.
        if (switching)
        {
            if (down && vk == 0x1B) { switching = false; RunOnUi(CancelSwitcher); return true; }
            if (down && (vk == 0x25 || vk == 0x26)) { RunOnUi(() => switcher?.Move(-1)); return true; }
            if (down && (vk == 0x27 || vk == 0x28)) { RunOnUi(() => switcher?.Move(1)); return true; }
            if (Mac && down && (vk == 0x51 || vk == 0x48))
            { // Q quits, H hides — the mark under the selection
                bool quit = vk == 0x51;
                RunOnUi(() => SwitcherQuitOrHide(quit));
                return true;
            }
            if (up && (vk == 0xA4 || vk == 0xA5 || vk == 0x12))
            {
                switching = false;
                KeyHook.Tap(0xE8); // keep explorer from grabbing focus with the released Alt
                RunOnUi(CommitSwitcher);
                // The Alt release itself is passed on after the phantom tap, so apps do not see
                // Alt as still held.
                return false;
            }
        }

        // Ctrl+Shift+Esc: Task Manager. Ctrl+Esc: menu.
        if (ShellActions.Own is not null && vk == 0x1B && down && !alt && W32.KeyDown(CTRL) && W32.KeyDown(SHIFT))
        {
            RunOnUi(ShellActions.TaskManager);
            return true;
        }
        if (vk == 0x1B && down && !alt && W32.KeyDown(CTRL) && !W32.KeyDown(SHIFT))
        {
            RunOnUi(() => ToggleMenu());
            return true;
        }
        return false;
    }

    private void VolumeKey(uint vk)
    {
        // With no audio device the key is re-tapped so Windows handles it, and OnKey lets that
        // injected tap through. Otherwise 0xAD toggles mute, 0xAF raises the level by 2 and 0xAE
        // lowers it by 2.
        if (!Audio.Available) { KeyHook.Tap((byte)vk); return; }
        if (vk == 0xAD) Audio.Muted = !Audio.Muted;
        else Audio.Change(vk == 0xAF ? 2 : -2);
        // The terminal theme shows its own volume OSD; other themes use VolumeOsd.
        if (Hacker) Osd.Volume(t, Audio.Level, Audio.Muted, show: true);
        else VolumeOsd.Show(t);
    }

    /// <summary>
    /// Read at startup, on session switches and every two seconds, so Win+L redirection and
    /// re-arming follow the feature becoming available or unavailable.
    /// </summary>
    private static bool LockSaverReady => ShellActions.SaverReady();

    /// <summary>
    /// Static, so a later host in the same process still knows to restore what an earlier one
    /// changed.
    /// </summary>
    private static bool saverHandedOver;
    /// <summary>
    /// The registry value before the hand-over; null when the value did not exist.
    /// </summary>
    private static string? saverSecureBefore;

    private static void MakeSaverHandOver()
    {
        // Turns off the screen saver's own secure flag so the custom lock takes over. If the value
        // is already "0", nothing is changed and nothing is recorded, so the restore leaves it
        // alone. The prior value and the flag are recorded only after both the registry write and
        // the system-parameters call succeed; an exception leaves both untouched.
        try
        {
            var before = Reg.Get(@"HKCU\Control Panel\Desktop", "ScreenSaverIsSecure") as string;
            if (before == "0") return;
            using (var k = Reg.Create(@"HKCU\Control Panel\Desktop")!)
            {
                // Our own lock screen takes over from the saver.
                k.SetValue("ScreenSaverIsSecure", "0");
            }
            Native.SystemParametersInfo(0x0077, 0, IntPtr.Zero, 3);
            saverSecureBefore = before;
            saverHandedOver = true;
        }
        catch { }
    }

    private static void RestoreSaverHandOver()
    {
        // Does nothing unless a hand-over was recorded.
        if (!saverHandedOver) return;
        try
        {
            using (var k = Reg.Create(@"HKCU\Control Panel\Desktop")!)
            {
                // A missing prior value is deleted instead of written back, which returns the
                // registry key to its earlier shape.
                if (saverSecureBefore is null) k.DeleteValue("ScreenSaverIsSecure", false);
                else k.SetValue("ScreenSaverIsSecure", saverSecureBefore);
            }
            // The system-parameters call is repeated, with 1, only when a prior value existed.
            if (saverSecureBefore is not null) Native.SystemParametersInfo(0x0077, 1, IntPtr.Zero, 3);
            saverHandedOver = false;
        }
        catch { }
    }

    private void AfterUnlock()
    {
        // A single-pass version of the session-switch repair: key state is reset, auto-hide and
        // hiding are reasserted and every bar is re-placed.
        winDown = false; switching = false;
        Applier.SetAutoHideRaw(true);
        HideNative();
        foreach (var b in bars) try { b.Place(); } catch { }
    }

    /// <summary>Win+L has to stay inside our set; it gets turned back off
    /// the moment the feature cannot answer it.</summary>
    private void RefreshLockRedirect() => lockRedirect = LockSaverReady && LockGuard.Armed;

    private void OpenSwitcher(bool back)
    {
        // Runs on the dispatcher after OnKey has set switching. Windows come most recently used
        // first, and on Mac layouts only the first window of each app key is kept. The initial
        // selection skips the current window: with three windows a forward open selects index 1
        // and a backward one index 2, while a single window gives index 0.
        HoverPreview.CloseNow();
        var wins = tracker.ByRecentUse();
        if (Mac) wins = wins.GroupBy(w => w.Key).Select(g => g.First()).ToList();
        // An empty list clears switching so the next Tab starts again from scratch.
        if (wins.Count == 0) { switching = false; return; }
        int idx = wins.Count > 1 ? (back ? wins.Count - 1 : 1) : 0;
        // Closes any earlier switcher before replacing it.
        CancelSwitcher();
        var sw = new Switcher(t, wins, idx);
        // A pick inside the switcher ends the switch the same way an Alt release does.
        sw.Picked += () => { switching = false; CommitSwitcher(); };
        switcher = sw;
        // A quick alt+tab tap commits the top window at once; the switcher
        // itself only shows when Alt is still held after a short delay.
        if (!switching) { CommitSwitcher(); return; }
        switcherDelay = new();
        switcherDelay.Interval = TimeSpan.FromMilliseconds(120);
        switcherDelay.Tick += (_, _) =>
        {
            switcherDelay.Stop();
            // The show is skipped if the switch ended, or another switcher replaced this one,
            // during the 120 ms.
            if (switching && switcher == sw) sw.Show();
        };
        switcherDelay.Start();
    }

    private void CommitSwitcher()
    {
        // The selection is read before Close; a null switcher or selection activates nothing.
        switcherDelay?.Stop();
        var sel = switcher?.Selected;
        try { switcher?.Close(); } catch { }
        switcher = null;
        if (sel is not null) W32.Activate(sel.Hwnd);
    }

    /// <summary>Mac switcher semantics: Q quits the selected app, H hides
    /// it. Every window of that app goes.</summary>
    private void SwitcherQuitOrHide(bool quit)
    {
        // Every tracked window with the selected window's app key is closed or minimised, not only
        // the selected one. Nothing happens without a selection.
        var sel = switcher?.Selected;
        if (sel is null) return;
        foreach (var w in tracker.Windows.Where(x => x.Key == sel.Key).ToList())
        {
            if (quit) W32.Close(w.Hwnd);
            else W32.Minimize(w.Hwnd);
        }
        // Closing takes a moment (save dialogs); live marks catch up on
        // the next tracker change.
        switcher!.MarkSelected();
    }

    private void CancelSwitcher()
    {
        // Stops any pending show and closes the switcher without activating anything.
        switcherDelay?.Stop();
        try { switcher?.Close(); } catch { }
        switcher = null;
    }

    /// <summary>Win+X opens the quick menu at the main bar's start button.</summary>
    private void ShowQuickMenu()
    {
        // The terminal theme opens the power panel, and Mac layouts run the Apple menu opener kept
        // from the primary menu bar, which does nothing if none was built. Others get a quick menu
        // at the start button, or at an empty rect when that button is not loaded.
        if (Hacker) { HackerPanel.Toggle("power", t, new(0, 0, 0, 0)); return; }
        if (Mac) { appleMenu?.Invoke(); return; }
        var at = startAnchor is not null && startBar is not null && startAnchor.IsLoaded
            ? startBar.ScreenRectOf(startAnchor) : new Rect();
        var qm = new QuickMenu(t, at, startBar?.Edge ?? Edge.Bottom);
        qm.Show();
    }

    // -- shared controls -------------------------------------------------

    public void ToggleMenu(FrameworkElement? anchorEl = null, string? search = null)
    {
        // Closes hover previews first. In the terminal theme the console is created on demand,
        // hidden if open, and otherwise opened unless it closed within the last 250 ms. Otherwise
        // an open menu is closed, and a closed one opens at the given element or at the default
        // start button, with the search text passed through.
        HoverPreview.CloseNow();
        if (Hacker)
        {
            HackerPanel.CloseAll();
            if (console is null)
            {
                console = new(t, () => tracker.ByRecentUse());
                console.Hidden += () => menuClosed = DateTime.Now;
            }
            if (console.IsOpen) { console.SafeHide(); return; }
            // Same 250 ms guard as for the start menu, so the console does not reopen from the
            // click that just hid it.
            if ((DateTime.Now - menuClosed).TotalMilliseconds < 250) return;
            console.Open(search);
            return;
        }
        if (menu is not null && menu.IsOpen) { menu.CloseMenu(); return; }
        if ((DateTime.Now - menuClosed).TotalMilliseconds < 250) return;
        var el = anchorEl ?? startAnchor;
        // Window.GetWindow finds the bar that actually hosts the element, so a menu opened from a
        // second monitor's button anchors there; startBar is the fallback.
        var bar = (el is not null ? Window.GetWindow(el) as BarWindow : null) ?? startBar;
        var at = el is not null && bar is not null && el.IsLoaded ? bar.ScreenRectOf(el) : new Rect();
        if (menu is null)
        {
            menu = new(t, at, bar?.Edge ?? Edge.Bottom);
            menu.Hidden += () => menuClosed = DateTime.Now;
        }
        // The first open creates the menu; later opens reuse it and only pass the new anchor, edge
        // and search.
        menu.Open(at, bar?.Edge ?? Edge.Bottom, search);
    }

    private void BuildBars()
    {
        // Builds the bars for one monitor; a layout with no case here builds nothing.
        switch (t.Layout)
        {
            case BarLayout.Bottom: ClassicBar(); break;
            case BarLayout.Floating: FloatingBar(); break;
            case BarLayout.TerminalTop: TerminalBar(); break;
            case BarLayout.Mac: MacBars(); break;
        }
    }

    private BarWindow? NewBar(Edge edge, double thickness, bool blur, UIElement content, Brush bg)
    {
        // In preview mode the content is recorded and null is returned, and callers store that
        // straight into startBar. Otherwise a bar window for the monitor in building wraps the
        // content in a Border carrying the background and joins bars; BuildAllMonitors shows it
        // later.
        if (preview)
        {
            previewBars.Add((edge, thickness, content, bg));
            return null;
        }
        uint flags = 0;
        var bar = new BarWindow(edge, thickness, blur, flags, building)
        {
            Content = new Border { Background = bg, Child = content },
        };
        TextOptions.SetTextFormattingMode(bar, TextFormattingMode.Ideal);
        bars.Add(bar);
        return bar;
    }

    // ----- classic ---------------------------------------------------

    private void ClassicBar()
    {
        // DockPanel order decides the layout: start docks left and the tray right, then the
        // optional search box, task view and quick-launch strip dock left in turn, and the task
        // strip added last fills the middle.
        var dock = new DockPanel { LastChildFill = true };
        var start = StartButton();
        DockPanel.SetDock(start, Dock.Left);
        dock.Children.Add(start);
        var tray = Tray();
        DockPanel.SetDock(tray, Dock.Right);
        dock.Children.Add(tray);
        if (t.SearchBox)
        {
            var search = new Border
            {
                Width = 300, Margin = new(0, 0, 4, 0), Background = Ui.B(0xFFFFFF, 235),
                Cursor = Cursors.IBeam,
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(12, 0, 0, 0) };
            row.Children.Add(Ui.Glyph("\uE721", 14, Ui.C(0x333333)));
            row.Children.Add(Ui.T(t.SearchHint, t, 12.5, Ui.C(0x555555)));
            ((TextBlock)row.Children[1]).Margin = new(10, 0, 0, 0);
            search.Child = row;
            // A click opens the start menu with an empty search string, rather than null.
            search.MouseLeftButtonUp += (_, _) => ToggleMenu(search: "");
            DockPanel.SetDock(search, Dock.Left);
            dock.Children.Add(search);
            var tv = Ui.Glyph("\uE7C4", 16, t.BarFg);
            var taskView = Ui.Click(tv, () => ShellActions.TaskView(),
                t.BtnHover, padding: new Thickness(14, 0, 14, 0));
            DockPanel.SetDock(taskView, Dock.Left);
            dock.Children.Add(taskView);
        }
        if (t.QuickLaunch)
        {
            var ql = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new(4, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            // Rebuilds the strip from the first three pinned apps. It runs now and again on each
            // catalog load.
            Action refresh = () =>
            {
                ql.Children.Clear();
                foreach (var it in AppCatalog.Pinned().Take(3))
                {
                    var c = Ui.Click(Ui.Img(it.Icon, 16), it.Start,
                        t.BtnHover, padding: new Thickness(3));
                    c.ToolTip = it.Name;
                    ql.Children.Add(c);
                }
            };
            refresh();
            if (!preview) AppCatalog.Loaded += refresh; // add-only merge changes the pins
            DockPanel.SetDock(ql, Dock.Left);
            dock.Children.Add(ql);
        }
        // Pill-style buttons reuse the dock strip with icons at 72% of the dock icon size; a
        // DockIcon of 48, for example, gives 34.56.
        var tasks = t.Btn == BtnStyle.Pill ? DockItems(Orientation.Horizontal, t.DockIcon * 0.72)
            : TaskButtons();
        // Centring works because the task strip is the last, filling child of the dock.
        if (t.CenterTasks) tasks.HorizontalAlignment = HorizontalAlignment.Center;
        dock.Children.Add(tasks);
        var bg = t.BarBg;
        UIElement content = dock;
        // A visible bar line becomes a 1-pixel top border wrapped around the dock.
        if (t.BarLine.A > 0)
            content = new Border { BorderBrush = Ui.B(t.BarLine), BorderThickness = new(0, 1, 0, 0), Child = dock };
        // Windows 7's glass taskbar reads as a surface with light catching
        // its upper edge.
        if (t.Id == "win7")
        {
            var root = new Grid();
            // A non-hit-testable gradient overlay under the content, so it never intercepts
            // clicks.
            root.Children.Add(new Border
            {
                Background = Ui.V((0, Ui.C(0xFFFFFF, 46)), (0.5, Ui.C(0xFFFFFF, 14)),
                                  (0.51, Ui.C(0xFFFFFF, 0)), (1, Ui.C(0xFFFFFF, 0))),
                IsHitTestVisible = false,
            });
            root.Children.Add(content);
            content = root;
        }
        startBar = NewBar(Edge.Bottom, t.BarHeight, t.Blur, content, bg);
    }

    // ----- floating pill ---------------------------------------------

    private void FloatingBar()
    {
        // Builds one centred pill: start button, divider, dock strip, divider, tray. The cue local
        // function makes a fresh divider each time because one element cannot be added twice.
        var inner = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new(8, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        Border cue() => new() { Width = 1, Height = 22, Margin = new(8, 0, 8, 0),
            Background = Ui.B(Ui.A(t.BarFg, 34)), VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(StartButton());
        inner.Children.Add(cue());
        inner.Children.Add(DockItems(Orientation.Horizontal, t.DockIcon));
        inner.Children.Add(cue());
        inner.Children.Add(Tray());
        var pill = ZenStyle.Pane(inner, t.Radius, 150);
        pill.Height = t.BarHeight; pill.HorizontalAlignment = HorizontalAlignment.Center;
        pill.VerticalAlignment = VerticalAlignment.Center;
        // Blur must be off so the shadow has room to render.
        startBar = NewBar(Edge.Bottom, t.BarHeight + 22, false, pill, Brushes.Transparent);
        // A ripple plays from the bottom middle of the pill once it has loaded on screen.
        if (!preview) pill.Loaded += (_, _) => ZenStyle.Ripple(
            pill, new(0.5, 1.0), 520); // low, by the start button
    }

    // ----- terminal top ----------------------------------------------

    private void TerminalBar()
    {
        // Builds a top status line: start button on the left, a row of clickable readouts on the
        // right, and window buttons filling the middle. The readout texts start empty and are
        // filled by one clock updater.
        var dock = new DockPanel();
        var start = StartButton();
        DockPanel.SetDock(start, Dock.Left);
        dock.Children.Add(start);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 4, 0) };
        var dim = t.BarFgDim;
        // Each readout is a click target that opens the named terminal panel anchored at itself.
        // btn is declared before it is assigned so the lambda can refer to it.
        FrameworkElement Token(TextBlock tb, string panel, string tip)
        {
            Border btn = null!;
            btn = Ui.Click(tb, () => OpenPanel(panel, btn),
                t.BtnHover, padding: new Thickness(7, 0, 7, 0));
            return btn;
        }
        // order matters: right docks fill inward
        var net = Ui.T("", t, 12.5, dim);
        var cpu = Ui.T("", t, 12.5, t.BarFg);
        var mem = Ui.T("", t, 12.5, t.BarFg);
        var vol = Ui.T("", t, 12.5, t.BarFg);
        var bat = Ui.T("", t, 12.5, t.BarFg);
        var clockText = Ui.T("", t, 12.5, t.BarFg);
        right.Children.Add(Token(net, "net", Loc.De ? "Netzwerk" : "Network"));
        Sep();
        right.Children.Add(Token(cpu, "sys", Loc.De ? "System-Monitor" : "System monitor"));
        Sep();
        right.Children.Add(Token(mem, "sys", Loc.De ? "System-Monitor" : "System monitor"));
        Sep();
        var volBtn = Token(vol, "vol", Loc.De ? "Lautstärke (Mausrad ändert)" : "Volume (mouse wheel changes it)");
        // Wheel up raises the volume by 2 and wheel down lowers it by 2, and the readout and OSD
        // update at once instead of waiting for the next tick.
        volBtn.MouseWheel += (_, e) =>
        {
            Audio.Change(e.Delta > 0 ? 2 : -2);
            var lv = Audio.Level;
            // A level below zero means no device. The 00 format pads to two digits, so 7 shows as
            // "vol 07%" and 100 as "vol 100%".
            vol.Text = lv < 0 ? "vol --" : Audio.Muted ? "mute" : $"vol {lv:00}%";
            vol.Foreground = Ui.B(Audio.Muted ? dim : t.BarFg);
            Osd.Volume(t, Audio.Level, Audio.Muted, show: true);
        };
        right.Children.Add(volBtn);
        Sep();
        // The battery token is added only when a battery is present at build time; the updater
        // checks the same hasBat.
        bool hasBat = SysStats.Battery(out _, out _);
        if (hasBat) { right.Children.Add(Token(bat, "power", Loc.De ? "Akku und Energie" : "Battery and power")); Sep(); }
        right.Children.Add(Token(clockText, "cal", Loc.De ? "Kalender" : "Calendar"));
        Sep();
        right.Children.Add(Token(Ui.T("[pwr]", t, 12.5, t.BarFg, FontWeights.Bold), "power", Loc.De ? "Herunterfahren, Neustart, Sperren …" : "Shut down, restart, lock …"));
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(right);
        // A local function declared after its first use, which C# allows; each call appends a
        // dimmed separator to the right-hand row.
        void Sep() => right.Children.Add(Ui.T("│", t, 12.5, Ui.A(dim, 150)));

        int tick = 0;
        // Runs every second: clock, CPU with a sparkline, memory and network rates; volume on
        // every other tick; battery when present. CPU above 85% and memory above 90% turn amber,
        // and a battery under 20% that is not charging turns red.
        clockUpdaters.Add(() =>
        {
            clockText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var cpu5 = SysInfo.CpuSample();
            var mm = SysStats.Mem();
            // Skip keeps the newest eight samples; Math.Max prevents a negative count when fewer
            // than eight exist.
            cpu.Text = $"cpu {cpu5:00}% {SysInfo.Sparkline(SysInfo.CpuHistory.Skip(Math.Max(0, SysInfo.CpuHistory.Count - 8)))}";
            cpu.Foreground = Ui.B(cpu5 > 85 ? Ui.C(0xFFB000) : t.BarFg);
            mem.Text = $"mem {mm:00}%";
            mem.Foreground = Ui.B(mm > 90 ? Ui.C(0xFFB000) : t.BarFg);
            SysInfo.NetRate(out double rx, out double tx);
            net.Text = $"↓{SysInfo.Bytes(rx).PadLeft(5)} ↑{SysInfo.Bytes(tx).PadLeft(5)}";
            if ((tick++ % 2) == 0)
            {
                var lv = Audio.Level;
                vol.Text = lv < 0 ? "vol --" : Audio.Muted ? "mute" : $"vol {lv:00}%";
                vol.Foreground = Ui.B(Audio.Muted ? dim : t.BarFg);
            }
            if (hasBat && SysStats.Battery(out int pct, out bool charging))
            {
                bat.Text = $"bat {pct}%{(charging ? "+" : "")}";
                bat.Foreground = Ui.B(pct < 20 && !charging ? Ui.C(0xFF4D4D) : t.BarFg);
            }
        });

        dock.Children.Add(TaskButtons());
        startBar = NewBar(Edge.Top, t.BarHeight, false,
            new Border { BorderBrush = Ui.B(Ui.A(t.Accent, 120)), BorderThickness = new(0, 0, 0, 1), Child = dock },
            t.BarBg);
    }

    private void OpenPanel(string kind, FrameworkElement el)
    {
        // Closes hover previews, then toggles the named panel anchored at the element's screen
        // rect, or at an empty rect when the element is not in a loaded bar.
        HoverPreview.CloseNow();
        var bar = Window.GetWindow(el) as BarWindow;
        var at = bar is not null && el.IsLoaded ? bar.ScreenRectOf(el) : new Rect();
        HackerPanel.Toggle(kind, t, at);
    }

    private FrameworkElement StartButton()
    {
        FrameworkElement? self = null; // the click runs after return — assign, then it reads
        FrameworkElement btn;
        // Builds the start control for the theme's start kind. Every variant calls ToggleMenu with
        // itself as the anchor, so the menu opens at whichever monitor's button was clicked.
        switch (t.Start)
        {
            case StartKind.Orb:
            {
                var gg = new Grid { Width = 40, Height = 40 };
                var orb = new Ellipse_
                {
                    Fill = new RadialGradientBrush(Ui.C(0x6EC1FF), Ui.C(0x0B3C78))
                    { GradientOrigin = new(0.5, 0.25) },
                    Stroke = Ui.B(0xFFFFFF, 140),
                };
                gg.Children.Add(orb.Make(36, 0));
                gg.Children.Add(new Ellipse_ { Fill = Ui.V(
                    (0, Ui.C(0xFFFFFF, 140)), (1, Ui.C(0xFFFFFF, 0))) }.Make(34, 17, top: true));
                gg.Children.Add(Ui.Logo4(16, Ui.C(0xF35325), Ui.C(0x81BC06), Ui.C(0x05A6F0), Ui.C(0xFFBA08), -4));
                var b = Ui.Click(gg, () => ToggleMenu(self), Ui.C(0, 0), padding: new(6, 0, 8, 0));
                b.MouseEnter += (_, _) => gg.Effect = new DropShadowEffect
                {
                    Color = Ui.C(0x7FD4FF), BlurRadius = 18, ShadowDepth = 0, Opacity = 0.9,
                };
                b.MouseLeave += (_, _) => gg.Effect = null;
                btn = b;
                break;
            }
            case StartKind.Terminal:
            {
                var tb = Ui.T(" [λ] menu ", t, 12.5, Ui.C(0), FontWeights.Bold);
                btn = Ui.Click(tb, () => ToggleMenu(self), Ui.C(0x7CFF9Bu),
                    Ui.B(t.Accent), padding: new(4, 0, 4, 0));
                break;
            }
            // No baked disc: the lotus draws itself at the exact path the
            // swap preview simulates — a rendered swatch and the bar must
            // come from one place.
            case StartKind.Zen:
            {
                var face = new Border
                {
                    Width = 36, Height = 36, CornerRadius = new(18),
                    Child = ZenStyle.Lotus(22),
                    Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                };
                ZenStyle.Press(face, Ui.C(0xFFFFFF, 170), Ui.C(0xFFFFFF, 240));
                // Marking the event handled stops it from bubbling on to parent elements.
                face.MouseLeftButtonUp += (s, e) => { e.Handled = true; ToggleMenu(self); };
                btn = face;
                break;
            }
            default:
            {
                // a filled dot that fits any bar height
                var mark = new Border
                {
                    Width = 14, Height = 14, CornerRadius = new(7),
                    Background = Ui.B(t.BarFg),
                };
                btn = Ui.Click(mark, () => ToggleMenu(self), t.BtnHover,
                    padding: new(12, 4, 8, 4), radius: new(5));
                break;
            }
        }
        btn.ToolTip = De ? "Start (Windows-Taste)" : "Start (Windows key)";
        // self is set only now; the click lambdas read it later, when the click happens.
        self = btn;
        // Overwritten by each bar built, so the last build wins.
        startAnchor = btn;
        return btn;
    }

    private FrameworkElement TaskButtons()
    {
        // Registers a refresher that rebuilds the buttons only when the signature changes. The
        // signature holds each window's handle, minimised state and whether it is foreground, plus
        // its name when labels or text buttons are used. Buttons are numbered from 1 in tracker
        // order, which text-style buttons display.
        var panel = new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Stretch };
        string? last = null;
        refreshers.Add(() =>
        {
            var sig = string.Join("|", tracker.Windows.Select(c => $"{c.Hwnd}:{c.Minimized}:{c.Hwnd == tracker.Foreground}:" +
                ((t.Labels || t.Btn == BtnStyle.Text) ? (c.AppName ?? c.Title) : "")));
            if (sig == last) return;
            last = sig;
            panel.Children.Clear();
            int n = 1;
            foreach (var w in tracker.Windows)
            {
                var active = w.Hwnd == tracker.Foreground && !w.Minimized;
                var el = TaskButton(w, active, n++);
                // The window list is given as a function returning just this window, so hover
                // previews use it alone.
                AttachExtras(el, () => new() { w }, single: w);
                panel.Children.Add(el);
            }
        });
        // Horizontal overflow scrolls without a visible scrollbar, and the ScrollViewer is not
        // focusable so it never takes keyboard focus.
        return new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
    }

    private void ToggleWindow(WinInfo w)
    {
        // A click on the focused, non-minimised window minimises it; any other state activates it.
        if (w.Hwnd == tracker.Foreground && !W32.IsIconic(w.Hwnd)) W32.Minimize(w.Hwnd);
        else W32.Activate(w.Hwnd);
    }

    // -- item menus (windows / apps) ----------------------------------

    /// <summary>Window buttons get their context menu on the same gesture
    /// as every other item: right mouse up.</summary>
    private void WindowMenu(WinInfo w) => ItemMenu(new() { w });

    /// <summary>Pinned entry for a live window, or a stand-in built from it.</summary>
    private AppEntry? EntryFor(WinInfo? w)
    {
        // Matches a catalog entry first by AppId against parsing paths, then by executable path,
        // both ignoring case. With no match, a temporary entry is built from the executable so
        // that pin and launch still work. A null window, or one with no known executable, yields
        // null.
        if (w is null) return null;
        var app = w.AppId is not null
            ? AppCatalog.Apps.FirstOrDefault(a => string.Equals(a.ParsingPath, w.AppId, StringComparison.OrdinalIgnoreCase))
            : null;
        app ??= w.ExePath is not null
            ? AppCatalog.Apps.FirstOrDefault(a => a.ExePath is not null
                  && string.Equals(a.ExePath, w.ExePath, StringComparison.OrdinalIgnoreCase))
            : null;
        return app ?? (w.ExePath is null ? null : new AppEntry
        {
            Name = w.AppName, ExePath = w.ExePath, Launch = w.ExePath,
        });
    }

    private void ItemMenu(List<WinInfo> wins, AppEntry? app = null)
    {
        // For a known app the menu offers New window and a pin or unpin choice; for one or more
        // windows a separator, minimise and close follow. The close label becomes "Close all
        // windows" from two windows up. A ("-", null) tuple marks a separator.
        app ??= EntryFor(wins.FirstOrDefault());
        var items = new List<(string t, Action? a)>();
        if (app is { } an)
        {
            items.Add((De ? "Neues Fenster" : "New window", an.Start));
            if (AppCatalog.IsPinned(an))
                items.Add((De ? "Von der Leiste lösen" : "Unpin from bar", () => AppCatalog.Unpin(an)));
            else
                items.Add((De ? "An die Leiste anheften" : "Pin to bar", () => AppCatalog.Pin(an)));
        }
        if (wins.Count > 0)
        {
            items.Add(("-", null));
            items.Add((De ? "Minimieren" : "Minimise", () => { foreach (var w in wins) W32.Minimize(w.Hwnd); }));
            items.Add((wins.Count > 1 ? (De ? "Alle Fenster schließen" : "Close all windows") : (De ? "Fenster schließen" : "Close window"),
                () => { foreach (var w in wins) W32.Close(w.Hwnd); }));
        }
        MiniMenu.Show(t, items);
    }

    /// <summary>Gestures shared by every taskbar item: hover peek, middle
    /// click and the item menu. <paramref name="wins"/> is evaluated at
    /// hover time, never captured.</summary>
    private void AttachExtras(FrameworkElement el, Func<List<WinInfo>> wins,
                              AppEntry? app = null, WinInfo? single = null)
    {
        if (Mac) return; // hover peek, middle click and the app menu are Windows things
        // The window list is filtered through IsWindow at hover time, so windows that have closed
        // get no preview.
        el.MouseEnter += (_, e) => HoverPreview.Hover(t, el,
            () => wins().Where(w => W32.IsWindow(w.Hwnd)).ToList(),
            w => W32.Activate(w.Hwnd));
        el.MouseLeave += (_, _) => HoverPreview.Leave();
        // A click on the item you're hovering should not bring the
        // preview with it.
        el.PreviewMouseLeftButtonDown += (_, _) => HoverPreview.CloseNow();
        // Middle click starts an instance (Explorer's shortcut gestures).
        el.MouseDown += (_, ev) =>
        {
            if (ev.ChangedButton != MouseButton.Middle) return;
            // Uses the given app first, otherwise the entry for the single window or for the first
            // listed window; with none there is nothing to start.
            var a = app ?? EntryFor(single ?? wins().FirstOrDefault());
            if (a is null) return;
            a.Start();
            ev.Handled = true;
        };
        // The tunnelling preview event fires before the bubbling event; marking it handled keeps
        // the right-button-up from reaching the element's own right-button-up handlers.
        el.PreviewMouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            ItemMenu(wins(), app);
        };
    }

    private FrameworkElement TaskButton(WinInfo w, bool active, int index)
    {
        // Chooses the look by the theme's button style. Every style toggles the window on click,
        // opens the window menu on right click and keeps a live tooltip.
        switch (t.Btn)
        {
            case BtnStyle.Glass:
            {
                // Glass buttons are 170 wide with labels and 58 as icons only; the active one gets
                // a brighter gradient, a stronger border and a blue glow.
                var content = t.Labels ? LabelContent(w, 22, 12) : (UIElement)Ui.Img(w.Icon, 26);
                var bright = Ui.C(0xFFFFFF, 70);
                var act = Ui.C(0xFFFFFF, 90);
                Brush b = active
                    ? Ui.V((0, act), (0.5, Ui.C(0xFFFFFF, 40)), (1, Ui.C(0xFFFFFF, 60)))
                    : Ui.V((0, Ui.C(0xFFFFFF, 40)), (1, Ui.C(0xFFFFFF, 12)));
                var el = Ui.Click(content, () => ToggleWindow(w), bright, b,
                    new(3), rightClick: () => WindowMenu(w));
                el.Width = t.Labels ? 170 : 58;
                el.Margin = new(1, 2, 1, 2);
                el.BorderBrush = Ui.B(0xFFFFFF, active ? (byte)170 : (byte)70);
                el.BorderThickness = new(1);
                if (active)
                    el.Effect = new DropShadowEffect { Color = Ui.C(0x9FD8FF), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.7 };
                LiveTip(el, w);
                return el;
            }
            case BtnStyle.Text:
            {
                // Text buttons read like " 2:notepad* ": index, lowercased name up to 14
                // characters, then "-" when minimised, "*" when active, or a space.
                var tb = Ui.T($" {index}:" + Short(w.AppName ?? w.Title, 14) +
                    (w.Minimized ? "-" : active ? "*" : " ") + " ", t, 12.5,
                    active ? Ui.C(0) : t.BarFg, active ? FontWeights.Bold : FontWeights.Normal);
                var el = Ui.Click(tb, () => ToggleWindow(w), t.BtnHover,
                    active ? Ui.B(t.Accent) : null, rightClick: () => WindowMenu(w));
                LiveTip(el, w);
                return el;
            }
            default:
            {
                // icon with an accent bar marking the window
                var icon = t.Labels ? LabelContent(w, 18, 12) : (UIElement)Ui.Img(w.Icon, 24);
                bool mint = t.Id == "mint";
                var grid = new Grid();
                grid.Children.Add(icon);
                // The accent bar sits at the top for the mint theme and at the bottom otherwise.
                // Inactive windows inset it by 6 on both sides, so only the active one spans the
                // full width.
                var mark = new Border
                {
                    Height = mint ? 2 : 2, VerticalAlignment = mint ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                    Background = Ui.B(mint ? t.Accent : Applier.Mix(t.Accent, Colors.White, 0.35)),
                    Margin = new Thickness(active ? 0 : 6, 0, active ? 0 : 6, 0),
                };
                grid.Children.Add(mark);
                var el = Ui.Click(grid, () => ToggleWindow(w), t.BtnHover,
                    active ? Ui.B(t.BtnActive) : null, rightClick: () => WindowMenu(w));
                el.Width = t.Labels ? 170 : 48;
                LiveTip(el, w);
                return el;
            }
        }
    }

    private static void LiveTip(FrameworkElement el, WinInfo w)
    {
        // Starts with the tracked title and replaces it with the window's current text each time
        // the tip opens, unless that text is empty.
        el.ToolTip = w.Title; // refreshed on open
        el.ToolTipOpening += (_, _) =>
        {
            var txt = W32.Text(w.Hwnd);
            if (txt.Length > 0) el.ToolTip = txt;
        };
    }

    /// <summary>
    /// Always lowercases; longer strings are cut to n characters without an ellipsis, so with n 14
    /// a 20-character name keeps its first 14.
    /// </summary>
    private static string Short(string s, int n) => s.Length > n ? s.Substring(0, n).ToLowerInvariant() : s.ToLowerInvariant();

    /// <summary>
    /// Icon plus title, with the title trimmed by an ellipsis at 120 wide.
    /// </summary>
    private StackPanel LabelContent(WinInfo w, double icon, double font) =>
        new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 0, 8, 0),
            Children =
            {
                Ui.Img(w.Icon, icon),
                new TextBlock { Text = w.Title, FontSize = font,
                    Foreground = Ui.B(t.BtnFg),
                    Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 120 },
            },
        };

    /// <summary>Pinned apps first (running or not), then running apps that
    /// are not pinned — both in one dock strip.</summary>
    private FrameworkElement DockItems(Orientation o, double icon, bool runningOnly = false)
    {
        // The signature includes each pinned app's name and whether it has an icon, and for each
        // window its handle, minimised state, foreground state and icon presence, so an icon that
        // arrives late also triggers a rebuild.
        var panel = new StackPanel { Orientation = o, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center };
        string? last = null;
        refreshers.Add(() =>
        {
            var pinned = AppCatalog.Pinned();
            var sig = string.Join("|", pinned.Select(p => p.Name + (p.Icon != null))) + "#"
                + string.Join("|", tracker.Windows.Select(w =>
                    $"{w.Hwnd}:{w.Minimized}:{w.Hwnd == tracker.Foreground}:{w.Icon != null}"));
            if (sig == last) return;
            last = sig;
            panel.Children.Clear();
            // used collects the windows claimed by pinned tiles. The second loop groups only the
            // unclaimed windows by app key, so no window appears under two tiles.
            var used = new HashSet<nint>();
            foreach (var app in pinned)
            {
                var wins = tracker.Windows.Where(w => app.Matches(w)).ToList();
                foreach (var w in wins) used.Add(w.Hwnd);
                bool act = wins.Any(w => w.Hwnd == tracker.Foreground && !w.Minimized);
                var a = app;
                // pinned tile with no window: clicking starts one (re-
                // activating nothing would look broken)
                if (runningOnly) continue;
                // A pinned tile with no windows starts the app; with windows it toggles or cycles
                // them through ToggleGroup.
                var tile = DockTile(app.Icon, null, app.Name, wins.Count > 0, act,
                    () => { if (wins.Count == 0) a.Start(); else ToggleGroup(wins); }, icon,
                    Colors.Gray, vertical: o == Orientation.Vertical);
                AttachExtras(tile, () => wins, app);
                panel.Children.Add(tile);
            }
            foreach (var grp in tracker.Windows.Where(w => !used.Contains(w.Hwnd)).GroupBy(w => w.Key))
            {
                var wins = grp.ToList();
                bool act = wins.Any(w => w.Hwnd == tracker.Foreground && !w.Minimized);
                var tile = DockTile(wins[0].Icon, null, wins[0].Title, true, act,
                    () => ToggleGroup(wins), icon, Colors.Gray, vertical: o == Orientation.Vertical, win: wins[0]);
                AttachExtras(tile, () => wins, single: wins[0]);
                panel.Children.Add(tile);
            }
        });
        return panel;
    }

    /// <summary>Click cycles over a group's windows (a second click on the
    /// same tile while it's focused walks to the next window).</summary>
    private void ToggleGroup(List<WinInfo> wins)
    {
        // Example: with windows A, B and C and B focused, C is activated; with C focused the index
        // wraps back to A. A single focused window is minimised instead, and if no window of the
        // group is focused the first one is activated.
        var first = wins.FirstOrDefault(w => w.Hwnd == tracker.Foreground && !W32.IsIconic(w.Hwnd));
        if (first is not null)
        {
            int i = wins.IndexOf(first);
            if (wins.Count > 1) W32.Activate(wins[(i + 1) % wins.Count].Hwnd);
            else W32.Minimize(first.Hwnd);
        }
        else W32.Activate(wins[0].Hwnd);
    }

    /// <summary>Dock-style tile: icon (or a glyph disc), running dot,
    /// tooltip = name.</summary>
    private FrameworkElement DockTile(System.Windows.Media.ImageSource? icon, string? glyph, string name,
        bool running, bool active, Action click, double size, Color glyphBg, bool vertical = false,
        WinInfo? win = null)
    {
        // The cell is 10 wider than the icon and 12 taller on a horizontal dock, 10 on a vertical
        // one, leaving room for the running dot. A tile with neither icon nor glyph falls back to
        // a default glyph on a dark disc.
        var cell = new Grid { Width = size + 10, Height = size + (vertical ? 10 : 12) };
        if (icon is null && glyph is null)
        {
            glyph = "\uE737";
            glyphBg = Ui.C(0x3A3D44);
        }
        FrameworkElement under = icon is not null ? Ui.Img(icon, size * 0.86)
            : new Border
            {
                Width = size * 0.86, Height = size * 0.86, CornerRadius = new(size * 0.22),
                Background = Ui.V((0, Applier.Mix(glyphBg, Colors.White, 0.25)), (1, glyphBg)),
                Child = glyph == "dots" ? Ui.Dots(size * 0.38, Colors.White) : Ui.Glyph(glyph!, size * 0.4, Colors.White),
            };
        // Scaling grows from the left middle on vertical docks and from the bottom centre
        // otherwise, so a scaled icon grows away from the bar edge.
        under.RenderTransformOrigin = vertical ? new(0, 0.5) : new(0.5, 1);
        var scale = new System.Windows.Media.ScaleTransform(1, 1);
        under.RenderTransform = scale;
        under.VerticalAlignment = VerticalAlignment.Center;
        under.HorizontalAlignment = HorizontalAlignment.Center;
        cell.Children.Add(under);
        if (running)
        {
            var dotCol = t.Id == "zen" ? ZenStyle.Koi : Ui.C(0xFFFFFF);
            // The running dot is 4 thick; its length is 14 for the active window and 5 otherwise,
            // laid out across or down depending on the dock's direction.
            var dot = new Border
            {
                Width = vertical ? 4 : active ? 14 : 5,
                Height = vertical ? active ? 14 : 5 : 4, CornerRadius = new(2),
                Background = Ui.B(dotCol),
                VerticalAlignment = vertical ? VerticalAlignment.Center : VerticalAlignment.Bottom,
                HorizontalAlignment = vertical ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                Margin = new(vertical ? -2 : 0, 0, 0, vertical ? 0 : 0),
            };
            cell.Children.Add(dot);
        }
        var el = new Border
        {
            Child = cell,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = name,
            CornerRadius = new(t.Id == "zen" ? 14 : 8),
        };
        // Active tiles use the theme's active colour when it has any alpha, otherwise white at
        // alpha 30; MouseLeave restores the same choice.
        if (active) el.Background = Ui.B(t.BtnActive.A > 0
            ? Ui.A(t.BtnActive, t.BtnActive.A) : Ui.C(0xFFFFFF, 30));
        el.MouseEnter += (_, _) =>
        {
            double k = 1;
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new DoubleAnimation(k, TimeSpan.FromMilliseconds(120)));
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new DoubleAnimation(k, TimeSpan.FromMilliseconds(120)));
            el.Background = Ui.B(t.BtnHover);
        };
        el.MouseLeave += (_, _) =>
        {
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            el.Background = active ? Ui.B(t.BtnActive.A > 0 ? t.BtnActive : Ui.C(0xFFFFFF, 30))
                : Brushes.Transparent;
        };
        // The tile's action runs on left button up, without checking where the press began.
        el.MouseLeftButtonUp += (_, _) => click();
        el.Margin = vertical ? new(4, 1, 4, 1) : new(1, 0, 1, 0);
        return el;
    }

    /// <summary>Anchor-aware flyout toggle: the flyout opens at the item
    /// that was clicked.</summary>
    private void OpenFlyout(string kind, FrameworkElement el)
    {
        // Closes hover previews, then opens the flyout of the given kind at the element's screen
        // rect, or at an empty rect when it is not in a loaded bar.
        HoverPreview.CloseNow();
        var bar = Window.GetWindow(el) as BarWindow;
        var at = bar is not null && el.IsLoaded ? bar.ScreenRectOf(el) : new Rect();
        Flyouts.Open(t, kind, at);
    }

    // -- tray ------------------------------------------------------------

    private FrameworkElement Tray()
    {
        // Builds the tray from left to right in the order Token adds buttons: focus timer and calm
        // button (not for win7), network, volume, battery if present, clock, and for win7 a
        // show-desktop strip. One clock updater redraws the clock every second and the status
        // glyphs every third tick.
        var seven = t.Id == "win7";
        var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
        var col = t.BarFg;
        Color hover = t.BtnHover;
        var radius = new CornerRadius(seven ? 2 : 15);

        // A focus timer lives in the tray while it runs; clicks open the
        // calm pane.
        if (!seven)
        {
            var timer = ZenStyle.Text("", 13, col, FontWeights.SemiBold);
            // The timer button stays collapsed until the updater sees Zen.Running.
            var timerBtn = Token(timer, "zen", De ? "Fokus-Timer" : "Focus timer", 9);
            timerBtn.Visibility = Visibility.Collapsed;
            Token(Ui.Glyph("\uE708", 15, col), "zen", // Headphone
                De ? "Ruhe: Fokus, Atmen, Klang, Nicht stören" : "Calm: focus, breathing, sound, do not disturb", 8);
            if (!preview) clockUpdaters.Add(() =>
            {
                Zen.Tick();
                timer.Text = Zen.TimerText;
                timerBtn.Visibility = Zen.Running ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        // The starting levels are shown only until the first status tick replaces them.
        TrayGlyph net = new(TrayGlyph.Kind.Wifi, seven, col) { Level = 4 };
        var netBtn = Token(net, "net", De ? "Netzwerk" : "Network");
        TrayGlyph vol = new(TrayGlyph.Kind.Sound, seven, col) { Level = 60 };
        var volBtn = Token(vol, "vol", De ? "Lautstärke" : "Volume");
        // Each wheel notch changes the volume by 2 in its direction and shows the volume OSD.
        volBtn.MouseWheel += (_, e) =>
        {
            Audio.Change(e.Delta > 0 ? 2 : -2);
            VolumeOsd.Show(t);
        };
        TrayGlyph? bat = null; Border? batBtn = null;
        // The battery button exists only when a battery is found at build time.
        if (SysStats.Battery(out _, out _))
        {
            bat = new(TrayGlyph.Kind.Battery, seven, col) { Level = 100 };
            batBtn = Token(bat, "bat", De ? "Akku" : "Battery", seven ? 5 : 7);
        }

        // Two lines in the Windows 7 bar: fixed line boxes so both lines
        // fit the bar's height.
        TextBlock clockText = new()
        {
            Foreground = Ui.B(col),
            FontFamily = seven ? new("Segoe UI") : ZenStyle.Family,
            FontSize = seven ? 12 : 13.5,
            FontWeight = seven ? FontWeights.Normal : FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = seven ? 15 : double.NaN,
        };
        var clockBtn = Token(clockText, "clock", "", seven ? 8 : 10);
        clockBtn.ToolTipOpening += (_, _) =>
            clockBtn.ToolTip = DateTime.Now.ToString(
                De ? "dddd, d. MMMM yyyy" : "dddd, MMMM d, yyyy",
                De ? new System.Globalization.CultureInfo("de-DE")
                   : new System.Globalization.CultureInfo("en-US"));
        int tick = 0;
        clockUpdaters.Add(() =>
        {
            var now = DateTime.Now;
            clockText.Text = seven ? $"{now:HH:mm}\n{now.ToString(De ? "dd.MM.yyyy" : "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture)}" : $"{now:HH:mm}";
            if ((tick++ % 3) != 0) return; // every 3s feels live enough
            var w = Wlan.Current;
            // Signal is divided by 25 and rounded up: 60 gives 3, 100 gives 4, and any weak but
            // non-zero signal gives at least 1.
            if (w is not null) { net.Set(TrayGlyph.Kind.Wifi, (int)Math.Ceiling(w.Signal / 25.0), false, false);
                netBtn.ToolTip = w.Ssid + (De ? "\nInternetzugriff" : "\nInternet access"); }
            else if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            { net.Set(TrayGlyph.Kind.Wired, 4, false, false); netBtn.ToolTip = De ? "Verbunden über Kabel" : "Connected by cable"; }
            else { net.Set(TrayGlyph.Kind.Offline, 0, false, false); netBtn.ToolTip = De ? "Nicht verbunden" : "Not connected"; }
            var lv = Audio.Level; var muted = Audio.Muted;
            // A level below zero means no audio device; the glyph gets 0 then, and the tooltip
            // says so.
            vol.Set(TrayGlyph.Kind.Sound, Math.Max(0, lv), muted, false);
            volBtn.ToolTip = lv < 0 ? (De ? "Kein Audiogerät" : "No audio device")
                : (De ? "Lautsprecher: " : "Speakers: ") + (muted ? (De ? "stumm" : "muted") : $"{lv} %");
            var h = Hardware.Battery();
            if (bat is not null && h is not null)
            {
                // Charging or merely being plugged in both show the charging state. The tooltip
                // adds the remaining time only when not charging and a value is known.
                bat.Set(TrayGlyph.Kind.Battery, h.Percent, false, h.Charging || h.Plugged);
                batBtn!.ToolTip = h.Percent + (De ? " % " : "% ") + (h.Charging ? (De ? "– wird geladen" : "– charging")
                    : h.Left is { } sec ? (De ? "– noch " : "– ") + Hardware.Duration(sec, De) + (De ? "" : " left") : "");
            }
        });

        if (seven)
        {
            // The corner at the tray's end: a desktop shortcut.
            var desk = new Border
            {
                Width = 15,
                Background = Ui.V((0, Ui.C(0xFFFFFF, 50)), (1, Ui.C(0xFFFFFF, 18))),
                BorderBrush = Ui.B(0xFFFFFF, 90), BorderThickness = new(1, 0, 0, 0),
                Cursor = Cursors.Hand, ToolTip = De ? "Desktop anzeigen" : "Show desktop",
                Margin = new(6, 0, 0, 0),
            };
            desk.MouseEnter += (_, _) => desk.Background = Ui.V(
                (0, Ui.C(0xFFFFFF, 110)), (1, Ui.C(0xFFFFFF, 50)));
            desk.MouseLeave += (_, _) => desk.Background = Ui.V(
                (0, Ui.C(0xFFFFFF, 50)), (1, Ui.C(0xFFFFFF, 18)));
            desk.MouseLeftButtonUp += (_, _) => ShellActions.ShowDesktop();
            sp.Children.Add(desk);
        }

        return sp;

        // Adds the button to the tray panel as it is created, so call order is display order. b is
        // declared before it is assigned so the click can pass it as the flyout anchor.
        Border Token(UIElement child, string kind, string tip, double padX = 7)
        {
            Border b = null!;
            b = Ui.Click(child, () => OpenFlyout(kind, b), hover,
                radius: radius,
                padding: new Thickness(padX, seven ? 0 : 6, padX, seven ? 0 : 6));
            if (!seven) b.VerticalAlignment = VerticalAlignment.Center;
            b.ToolTip = tip;
            sp.Children.Add(b);
            return b;
        }
    }

    // ============================ macOS style ============================

    private bool Mac => t.Layout == BarLayout.Mac;
    /// <summary>
    /// Picks the German text when De is set, the English text otherwise.
    /// </summary>
    private static string L(string de, string en) => De ? de : en;

    private void MacBars()
    {
        // menuFg must be set before MenuBar runs, because the bar reads it for every glyph, text
        // and highlight.
        menuFg = MacStyle.LightTop ? Ui.C(0x1d1d1f) : Colors.White;
        // The top bar is 24 high with a near-transparent white background. Its return value is not
        // kept, so startBar ends up as the dock.
        NewBar(Edge.Top, 24, false, MenuBar(), Ui.B(0xFFFFFF, 1)); // thinnest blur, still glass
        const double dockBand = 74; // icon + pane + the gap the pane floats in
        startBar = NewBar(Edge.Bottom, dockBand, false, MacDock(), Brushes.Transparent);
    }

    /// <summary>
    /// Text and glyph colour of the Mac menu bar; white also switches on the halo and the light
    /// highlight.
    /// </summary>
    private Color menuFg = Ui.C(0x1d1d1f);

    /// <summary>Every top part opens a menu of its own — the front app's
    /// menus on the left, status items on the right.</summary>
    private FrameworkElement MenuBar()
    {
        // Builds the Mac top bar: the Apple mark and the front app's menus on the left, status
        // items on the right. A refresher rebuilds the app menus when the front app changes, and
        // clock updaters redraw the status glyphs and the clock.
        var bar = new DockPanel { LastChildFill = true, Margin = new(8, 0, 6, 0), Height = 24 };
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(left);
        // White text gets a soft halo so it stays readable on bright wallpapers.
        var halo = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0,
            Opacity = menuFg == Colors.White ? 0.35 : 0, Color = Colors.Black };
        if (halo.Opacity > 0)
        {
            left.Effect = halo;
            right.Effect = halo.Clone();
        }
        // Opener actions in bar order: the Apple menu first, then the current app's menus.
        // MenuTitle records each title's index in this list for left and right navigation.
        var openers = new List<Action>();
        FrameworkElement mark;
        if (MacStyle.HasAppleMark)
            mark = new TextBlock
            {
                Text = "\uF8FF", FontFamily = MacStyle.Font, FontSize = 15,
                Foreground = Ui.B(menuFg), VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, -1, 0, 0),
            };
        else
            mark = Ui.Logo4(13, menuFg, menuFg, menuFg, menuFg, 0);
        left.Children.Add(MenuTitle(mark, "bar:apple", AppleMenu, openers, 11));
        // Only the primary monitor's bar supplies the Win+X opener.
        if (building == 0) appleMenu = openers[0];
        var appMenus = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(appMenus);
        string? shown = null;
        // The app menus rebuild only when the front app's name changes. Openers after the Apple
        // one are dropped first, so the new titles take indexes 1 and up again.
        refreshers.Add(() =>
        {
            var front = FrontApp();
            // With no front window the bar names Finder.
            var name = front is null ? "Finder" : AppTitle(front);
            frontWin = front;
            if (name == shown) return;
            shown = name;
            appMenus.Children.Clear();
            while (openers.Count > 1) openers.RemoveAt(openers.Count - 1);
            appMenus.Children.Add(MenuTitle(MacStyle.Text(name, 13, menuFg, FontWeights.Bold), "bar:app",
                () => AppMenu(name), openers));
            bool finder = name == "Finder";
            // "Go" gets a title only for Finder; a null title is skipped.
            foreach (var (title, key) in new (string? title, string key)[]
            {
                (L("Ablage", "File"), "file"),
                (L("Bearbeiten", "Edit"), "edit"),
                (L("Darstellung", "View"), "view"),
                (finder ? L("Gehe zu", "Go") : null, "go"),
                (L("Fenster", "Window"), "window"),
                (L("Hilfe", "Help"), "help"),
            })
            {
                if (title is null) continue;
                appMenus.Children.Add(MenuTitle(MacStyle.Text(title, 13, menuFg), "bar:" + key,
                    () => AppMenus(key, name), openers));
            }
        });
        if (SysStats.Battery(out _, out _))
        {
            var batHost = new Grid();
            Status(batHost, "bat");
            clockUpdaters.Add(() =>
            {
                // Refreshes on every fifth tickMenu value, or at once while the host is still
                // empty.
                if (tickMenu % 5 != 0 && batHost.Children.Count > 0) return;
                var state = Hardware.Battery();
                if (state is null) return;
                batHost.Children.Clear();
                var g = new Grid { Width = 27, Height = 22 };
                g.Children.Add(MacStyle.Sym("battery", 27, menuFg, state.Percent, 1));
                if (state.Charging || state.Plugged)
                {
                    var bolt = MacStyle.Sym("bolt", 10, menuFg == Colors.White ? Ui.C(0x1D1D1F) : Colors.White, -1, 1);
                    bolt.Margin = new(0, 0, 2, 0);
                    g.Children.Add(bolt);
                }
                batHost.Children.Add(g);
            });
        }
        var wifiHost = new Grid { Width = 17 };
        Status(wifiHost, "net");
        clockUpdaters.Add(() =>
        {
            if (tickMenu % 3 != 0 && wifiHost.Children.Count > 0) return;
            wifiHost.Children.Clear();
            var net = Wlan.Current;
            if (net is not null)
            {
                // Wi-Fi strength is divided by 34 and capped at 2, so a signal of 70 shows full. A
                // wired connection also shows full strength, and no network shows the slashed
                // symbol.
                wifiHost.Children.Add(MacStyle.Sym("wifi", 17, menuFg, Math.Min(2, net.Signal / 34), 1));
                return;
            }
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                wifiHost.Children.Add(MacStyle.Sym("wifi", 17, menuFg, 2, 1));
                return;
            }
            wifiHost.Children.Add(MacStyle.Sym("wifi.slash", 17, menuFg, -1, 1));
        });
        // Spotlight has its own click action, so it toggles directly instead of through MacPanels.
        Status(MacStyle.Sym("magnifyingglass", 14, menuFg, -1, 1), "spotlight", () => MacSpotlight.Toggle(null));
        Status(MacStyle.Sym("controlcenter", 17, menuFg, -1, 1), "cc");
        var clockText = MacStyle.Text("", 13, menuFg);
        Status(clockText, "nc").Padding = new(8, 0, 6, 0);
        clockUpdaters.Add(() =>
        {
            // This updater is added after the battery and wifi ones, so in each second those read
            // the value before it is incremented.
            tickMenu++;
            clockText.Text = MacStyle.MenuClock(DateTime.Now);
        });
        return bar;

        // Adds a status item to the right-hand panel in call order, which gives battery, wifi,
        // spotlight, control centre, clock. With a click action it runs that. Otherwise it toggles
        // the named panel at the item and highlights it when Toggle reports the panel open; the
        // callback clears the highlight when the panel closes.
        Border Status(FrameworkElement content, string kind, Action? click = null)
        {
            var b = new Border
            {
                Child = content, Padding = new(7, 0, 7, 0), Height = 22,
                CornerRadius = new(6), Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center, Margin = new(1, 0, 1, 0),
            };
            b.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                if (click is not null) { click(); return; }
                var host = Window.GetWindow(b) as BarWindow;
                var at = host is not null ? host.ScreenRectOf(b) : new Rect();
                if (MacPanels.Toggle(t, kind, at, () => b.Background = Brushes.Transparent))
                    b.Background = Ui.B(Highlight);
            };
            right.Children.Add(b);
            return b;
        }
    }

    /// <summary>
    /// Pressed-title colour: translucent white on white text, translucent black on dark text.
    /// </summary>
    private Color Highlight => menuFg == Colors.White ? Ui.C(0xFFFFFF, 60) : Ui.C(0x000000, 28);
    /// <summary>Reopening the menu you just closed must close it, not reopen
    /// it; hovering another title while a bar menu is open switches to it.</summary>
    private Border MenuTitle(FrameworkElement content, string key,
        Func<List<MacMenu.Item>> items, List<Action> menuOpeners, double padX = 9)
    {
        // A bar title that opens a MacMenu below itself. It registers its opener in menuOpeners so
        // arrow keys and hover can move between neighbouring titles.
        var b = new Border { Child = content, Padding = new(padX, 0, padX, 0), Height = 22,
            CornerRadius = new(6), Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center };
        // The position this opener will take in the list.
        var index = menuOpeners.Count;
        void Open()
        {
            // Clicking the title of the menu that is already open dismisses it.
            if (MacMenu.Current?.MenuKey == key) { MacMenu.Current.Dismiss(); return; }
            // A click whose own deactivation just closed this menu must not
            // reopen it.
            if (MacMenu.ClosedKey == key
                && (DateTime.Now - MacMenu.ClosedAt).TotalMilliseconds < 250) return;
            MacPanels.CloseAll();
            var bar = Window.GetWindow(b) as BarWindow;
            // A title not hosted in a bar window opens nothing.
            if (bar is null) return;
            var r = bar.ScreenRectOf(b);
            // Menus open 6 to the right of and 1 below the title's bottom-left corner.
            var menu = MacMenu.Show(items(), new Point(r.Left + 6, r.Bottom + 1), key);
            b.Background = Ui.B(Highlight);
            menu.Closing2 += () => b.Background = Brushes.Transparent;
            // Menu to menu across the bar: ←/→ and a sweep along the row.
            menu.Neighbour = d =>
            {
                // Wraps in both directions: with four openers, index 0 and direction −1 give ((−1
                // % 4) + 4) % 4 = 3, the last title.
                int n = ((index + d) % menuOpeners.Count + menuOpeners.Count) % menuOpeners.Count;
                menuOpeners[n]();
            };
        }
        menuOpeners.Add(Open);
        b.MouseLeftButtonDown += (_, e) => { e.Handled = true; Open(); };
        b.MouseEnter += (_, _) =>
        {
            // Switches only while a bar menu, whose key starts with "bar:", is open and belongs to
            // another title.
            if (MacMenu.Current is { MenuKey: string k } && k.StartsWith("bar:") && k != key) Open();
        };
        return b;
    }

    /// <summary>The app a menu bar describes: the foreground window —
    /// unless this shell holds the foreground, then the last front window
    /// stays the app.</summary>
    private WinInfo? FrontApp()
    {
        // Normally the tracked window that is in the foreground. When this process owns the
        // foreground window and that window is not in WindowTracker.OwnApps, the previous front
        // window is kept if it still exists, or null is returned.
        var fg = W32.GetForegroundWindow();
        W32.GetWindowThreadProcessId(fg, out uint pid);
        if (pid == ownPid && !WindowTracker.OwnApps.Contains(fg))
            return frontWin is not null && W32.IsWindow(frontWin.Hwnd) ? frontWin : null;
        return tracker.Windows.FirstOrDefault(x => x.Hwnd == fg);
    }
    /// <summary>
    /// This process's id, read once and compared with the foreground window's owner.
    /// </summary>
    private static readonly uint ownPid = (uint)Process.GetCurrentProcess().Id;

    private static string AppTitle(WinInfo w) => MacApps.AppName(w);
    /// <summary>
    /// Matches by file name only, ignoring case; a window without a known executable is never
    /// explorer.
    /// </summary>
    private static bool IsExplorer(WinInfo w)
        => w.ExePath is not null
           && Path.GetFileName(w.ExePath).Equals("explorer.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>All windows belonging to the same app as the given one.</summary>
    private List<WinInfo> WindowsOf(WinInfo? w)
        => w is null ? new() : tracker.Windows.Where(x => x.Key == w.Key).ToList();

    private void SendToApp(params byte[] keys)
    {
        // Activates the remembered front window, then injects the keys 140 ms later. Nothing is
        // sent if that window is gone.
        var w = frontWin;
        if (w is null || !W32.IsWindow(w.Hwnd)) return;
        W32.Activate(w.Hwnd);
        // The menu is closing and the app is taking activation;
        // inject after that lands.
        var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        tm.Tick += (_, _) =>
        {
            tm.Stop();
            W32.SendKeys(keys);
        };
        tm.Start();
    }

    // ----- menu openers ------------------------------------------------

    private List<MacMenu.Item> AppleMenu() => new()
    {
        new MacMenu.Item { Text = L("Über diesen PC", "About This PC"), Run = MacApps.About },
        MacMenu.Item.Sep,
        new MacMenu.Item { Text = L("Systemeinstellungen …", "System Settings…"), Run = ShellActions.Settings },
        new MacMenu.Item { Text = "App Store …", Run = () => ShellActions.Run("ms-windows-store:") },
        MacMenu.Item.Sep,
        new MacMenu.Item { Text = L("Sofort beenden …", "Force Quit…"), Run = MacApps.ForceQuit },
        MacMenu.Item.Sep,
        new MacMenu.Item { Text = L("Ruhezustand", "Sleep"), Run = ShellActions.Sleep },
        new MacMenu.Item { Text = L("Neustart …", "Restart…"),
            Run = () => Confirm(L("Möchtest du deinen Computer jetzt neu starten?",
                "Are you sure you want to restart your computer now?"),
                L("Neustart", "Restart"), ShellActions.RestartNow) },
        new MacMenu.Item { Text = L("Ausschalten …", "Shut Down…"),
            Run = () => Confirm(L("Möchtest du deinen Computer jetzt ausschalten?",
                "Are you sure you want to shut down your computer now?"),
                L("Ausschalten", "Shut Down"), ShellActions.ShutdownNow) },
        MacMenu.Item.Sep,
        new MacMenu.Item { Text = L("Bildschirm sperren", "Lock Screen"), Run = ShellActions.Lock },
        new MacMenu.Item { Text = L("„" + ShellActions.UserName + "“ abmelden …",
            "Log Out " + ShellActions.UserName + "…"),
            Run = () => Confirm(L("Möchtest du dich wirklich abmelden?",
                "Are you sure you want to quit all apps and log out now?"),
                L("Abmelden", "Log Out"), () => ShellActions.Run("shutdown.exe", "/l")) },
    };

    /// <summary>
    /// Shows an alert with a Cancel button, which runs nothing, and the given action.
    /// </summary>
    private static void Confirm(string title, string action, Action run)
        => MacAlert.Ask(title, null, MacStyle.Own("finder"),
            new (string, Action?, bool)[] { (L("Abbrechen", "Cancel"), null, false), (action, run, true) });

    private List<MacMenu.Item> AppMenu(string name)
    {
        // Starts as About, separator, Hide Others, Show All. With a window, Hide is inserted at
        // position 2. For Finder, Empty Trash and a separator are then inserted at 2 and 3, ahead
        // of it; other apps get Quit at the end. Hide Others with no window minimises every
        // tracked window.
        var w = frontWin;
        bool finder = name == "Finder";
        var menu = new List<MacMenu.Item>
        {
            new MacMenu.Item { Text = L("Über ", "About ") + name,
                Run = () => AboutApp(w, name) },
            MacMenu.Item.Sep,
            new MacMenu.Item { Text = L("Andere ausblenden", "Hide Others"), Run = () =>
            {
                foreach (var x in tracker.Windows.Where(x => w is null || x.Key != w.Key))
                    W32.Minimize(x.Hwnd);
            }},
            new MacMenu.Item { Text = L("Alle einblenden", "Show All"), Run = () =>
            {
                foreach (var x in tracker.Windows.Where(x => x.Minimized))
                    W32.ShowWindow(x.Hwnd, 9);
            }},
        };
        if (w is not null)
            menu.Insert(2, new MacMenu.Item { Text = name + L(" ausblenden", " Hide"),
                Shortcut = "⌃H", Run = () => { foreach (var x in WindowsOf(w)) W32.Minimize(x.Hwnd); } });
        if (finder)
        {
            menu.Insert(2, new MacMenu.Item { Text = L("Papierkorb entleeren …", "Empty Trash…"),
                Enabled = MacApps.TrashFull(), Run = MacFiles.EmptyTrash });
            menu.Insert(3, MacMenu.Item.Sep);
        }
        else if (w is not null)
        {
            menu.Add(MacMenu.Item.Sep);
            menu.Add(new MacMenu.Item { Text = name + L(" beenden", " Quit"),
                Shortcut = "⌃Q", Run = () => { foreach (var x in WindowsOf(w)) W32.Close(x.Hwnd); } });
        }
        return menu;
    }

    /// <summary>Version and copyright for the focused program, in one
    /// real window.</summary>
    private void AboutApp(WinInfo? w, string name)
    {
        string? info = null;
        ImageSource icon = MacStyle.Own("finder");
        if (w is not null)
        {
            icon = MacApps.IconOf(w.Hwnd) ?? MacStyle.Tile(EntryFor(w)?.Icon ?? w.Icon);
            try
            {
                if (w.ExePath is not null && MacApps.NameOf(w.Hwnd) is null && !IsExplorer(w))
                {
                    var vi = FileVersionInfo.GetVersionInfo(w.ExePath);
                    info = L("Version ", "Version ")
                        + (vi.ProductVersion ?? vi.FileVersion)
                        + (string.IsNullOrWhiteSpace(vi.LegalCopyright) ? ""
                           : "\n" + vi.LegalCopyright.Trim());
                }
            }
            catch { }
        }
        MacAlert.Ask(name, info, icon, new (string, Action?, bool)[] { ("OK", null, true) });
    }

    private List<MacMenu.Item> AppMenus(string key, string name)
    {
        // Picks the source of a bar menu in this order: a Mac files window's own menu, then a
        // MacTasks menu when it has items, then the desktop menu for Finder or explorer, and last
        // the generic items built here. The Window and Help menus always come from here.
        var w = frontWin;
        var has = w is not null;
        // Apps that brought their own menu answer in it, whatever the app.
        if (has && key is not "window" and not "help")
        {
            var b = MacFiles.Of(w!.Hwnd);
            if (b is not null) return b.BarMenu(key);
            if (MacApps.NameOf(w.Hwnd) is not null)
            {
                var a = MacTasks.BarMenu(w.Hwnd, key);
                if (a.Count > 0) return a;
            }
        }
        // Finder — and explorer on a bare desktop — answers with its own
        // menus, Window/Help/Go staying the shared bar ones.
        if (name == "Finder" && (!has || IsExplorer(w!)) && key is not "window" and not "help" and not "go")
            return DesktopMenu(key);
        var items = new List<MacMenu.Item>();

        switch (key)
        {
            case "file":
                // File, Edit and View items send Ctrl plus the key their shortcut text shows to
                // the front app, and all of them are disabled without a front window.
                items.Add(new MacMenu.Item { Text = name == "Finder"
                    ? L("Neues Finder-Fenster", "New Finder Window") : L("Neues Fenster", "New Window"), Shortcut = "⌃N",
                    Run = () => { if (name == "Finder" || !has) ShellActions.Files(); else SendToApp(0x11, 0x4E); } });
                items.Add(new MacMenu.Item { Text = L("Öffnen …", "Open…"), Shortcut = "⌃O", Enabled = has,
                    Run = () => SendToApp(0x11, 0x4F) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Fenster schließen", "Close Window"), Shortcut = "⌃W", Enabled = has,
                    Run = () => { if (has) W32.Close(w!.Hwnd); } });
                items.Add(new MacMenu.Item { Text = L("Sichern", "Save"), Shortcut = "⌃S", Enabled = has,
                    Run = () => SendToApp(0x11, 0x53) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Drucken …", "Print…"), Shortcut = "⌃P", Enabled = has,
                    Run = () => SendToApp(0x11, 0x50) });
                break;
            case "edit":
                items.Add(new MacMenu.Item { Text = L("Widerrufen", "Undo"), Shortcut = "⌃Z", Enabled = has, Run = () => SendToApp(0x11, 0x5A) });
                items.Add(new MacMenu.Item { Text = L("Wiederholen", "Redo"), Shortcut = "⌃Y", Enabled = has, Run = () => SendToApp(0x11, 0x59) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Ausschneiden", "Cut"), Shortcut = "⌃X", Enabled = has, Run = () => SendToApp(0x11, 0x58) });
                items.Add(new MacMenu.Item { Text = L("Kopieren", "Copy"), Shortcut = "⌃C", Enabled = has, Run = () => SendToApp(0x11, 0x43) });
                items.Add(new MacMenu.Item { Text = L("Einsetzen", "Paste"), Shortcut = "⌃V", Enabled = has, Run = () => SendToApp(0x11, 0x56) });
                items.Add(new MacMenu.Item { Text = L("Alles auswählen", "Select All"), Shortcut = "⌃A", Enabled = has, Run = () => SendToApp(0x11, 0x41) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Suchen", "Find"), Shortcut = "⌃F", Enabled = has, Run = () => SendToApp(0x11, 0x46) });
                break;
            case "view":
                items.Add(new MacMenu.Item { Text = L("Vergrößern", "Zoom In"), Shortcut = "⌃+", Enabled = has, Run = () => SendToApp(0x11, 0xBB) });
                items.Add(new MacMenu.Item { Text = L("Verkleinern", "Zoom Out"), Shortcut = "⌃−", Enabled = has, Run = () => SendToApp(0x11, 0xBD) });
                items.Add(new MacMenu.Item { Text = L("Originalgröße", "Actual Size"), Shortcut = "⌃0", Enabled = has, Run = () => SendToApp(0x11, 0x30) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Vollbildmodus", "Enter Full Screen"), Shortcut = "F11", Enabled = has, Run = () => SendToApp(0x7A) });
                break;
            case "go":
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Back and Forward appear only when there is a front window to send Alt with an
                // arrow key to.
                if (has)
                {
                    items.Add(new MacMenu.Item { Text = L("Zurück", "Back"), Shortcut = "Alt+←", Run = () => SendToApp(0x12, 0x25) });
                    items.Add(new MacMenu.Item { Text = L("Vorwärts", "Forward"), Shortcut = "Alt+→", Run = () => SendToApp(0x12, 0x27) });
                    items.Add(MacMenu.Item.Sep);
                }
                void G(string text, string path, string? sc = null) =>
                    items.Add(new MacMenu.Item { Text = text, Shortcut = sc, Run = () => ShellActions.Files(path) });
                G(L("Dokumente", "Documents"), Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                G(L("Schreibtisch", "Desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                G("Downloads", Path.Combine(home, "Downloads"));
                G(L("Benutzerordner", "Home"), home);
                G(L("Computer", "Computer"), "");
                items.Add(new MacMenu.Item { Text = L("Papierkorb", "Trash"), Run = MacFiles.OpenTrash });
                items.Add(new MacMenu.Item
                {
                    Text = L("Programme", "Applications"),
                    Run = () => ToggleMenu(),
                });
                items.Add(new MacMenu.Item { Text = L("Dienstprogramme", "Utilities"),
                    Run = () => ShellActions.Run("control.exe") });
                break;
            }
            case "window":
                // With no front window the menu offers Show All, Show Desktop and up to 12 tracked
                // windows.
                if (!has)
                {
                    items.Add(new MacMenu.Item { Text = L("Alle einblenden", "Show All"), Run = () =>
                    {
                        foreach (var x in tracker.Windows.Where(x => x.Minimized))
                            W32.ShowWindow(x.Hwnd, 9);
                    }});
                    items.Add(new MacMenu.Item { Text = L("Schreibtisch anzeigen", "Show Desktop"), Run = ShellActions.ShowDesktop });
                    if (tracker.Windows.Count > 0) items.Add(MacMenu.Item.Sep);
                    foreach (var win in tracker.Windows.Take(12))
                        items.Add(new MacMenu.Item { Text = Short(AppTitle(win) + " – " + W32.Text(win.Hwnd)),
                            Run = () => W32.Activate(win.Hwnd) });
                    break;
                }
                items.Add(new MacMenu.Item { Text = L("Im Dock ablegen", "Minimize"), Shortcut = "⌃M", Enabled = has, Run = () => { if (w is not null) W32.Minimize(w.Hwnd); } });
                items.Add(new MacMenu.Item { Text = L("Zoomen", "Zoom"), Enabled = has,
                    Run = () => { if (w is not null) W32.ShowWindow(w.Hwnd, W32.IsZoomed(w.Hwnd) ? 9 : 3); } });
                // Sends Win plus an arrow key to the front window through SendToApp.
                items.Add(new MacMenu.Item { Text = L("Fenster links anordnen", "Move Window to Left Side of Screen"), Enabled = has, Run = () => SendToApp(0x5B, 0x25) });
                items.Add(new MacMenu.Item { Text = L("Fenster rechts anordnen", "Move Window to Right Side of Screen"), Enabled = has, Run = () => SendToApp(0x5B, 0x27) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Alle nach vorne bringen", "Bring All to Front"), Enabled = has, Run = () => ActivateApp(WindowsOf(w)) });
                {
                    var wofApp = WindowsOf(w);
                    if (wofApp.Count > 0) items.Add(MacMenu.Item.Sep);
                    foreach (var win in wofApp)
                        items.Add(new MacMenu.Item { Text = Short(W32.Text(win.Hwnd)),
                            Checked = win.Hwnd == tracker.Foreground || win == w,
                            Run = () => W32.Activate(win.Hwnd) });
                }
                break;
            default:
                // Per-app help via F1 is offered only for plain executable windows; the WinMorph
                // help entry is always there.
                if (has && MacApps.NameOf(w!.Hwnd) is null && !IsExplorer(w))
                    items.Add(new MacMenu.Item { Text = name + L("-Hilfe", " Help"), Shortcut = "F1", Run = () => SendToApp(0x70) });
                items.Add(new MacMenu.Item { Text = L("WinMorph-Hilfe", "WinMorph Help"), Run = ShellActions.WinMorphApp });
                break;
        }
        return items;
    }

    /// <summary>Desktop shortcuts for the Finder menus, and the Explorer
    /// menus where no folder window is in front.</summary>
    private List<MacMenu.Item> DesktopMenu(string key)
    {
        // Finder-style menus for when the desktop is in front; new folders and pastes go to the
        // desktop directory. Paste is enabled only if the clipboard holds a file list, and a
        // clipboard failure leaves it disabled.
        var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var items = new List<MacMenu.Item>();
        switch (key)
        {
            case "file":
                items.Add(new MacMenu.Item { Text = L("Neues Finder-Fenster", "New Finder Window"),
                    Shortcut = "⌃N", Run = () => MacFiles.OpenNew(null) });
                items.Add(new MacMenu.Item { Text = L("Neuer Ordner", "New Folder"),
                    Shortcut = "⇧⌃N", Run = () => MacFiles.NewFolderIn(desk) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Papierkorb öffnen", "Open Trash"), Run = MacFiles.OpenTrash });
                break;
            case "edit":
                bool any = false;
                try { any = System.Windows.Clipboard.ContainsFileDropList(); } catch { }
                items.Add(new MacMenu.Item { Text = L("Einsetzen", "Paste"),
                    Shortcut = "⌃V", Enabled = any, Run = () => MacFiles.PasteInto(desk, null) });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Suchen", "Find"),
                    Shortcut = "⌃F", Run = () => MacSpotlight.Toggle(null) });
                break;
            default:
                items.Add(new MacMenu.Item { Text = L("Schreibtisch anzeigen", "Show Desktop"), Run = ShellActions.ShowDesktop });
                items.Add(new MacMenu.Item { Text = "Launchpad", Run = () => ToggleMenu() });
                items.Add(MacMenu.Item.Sep);
                items.Add(new MacMenu.Item { Text = L("Kontrollzentrum", "Control Center"),
                    Run = () => MacPanels.Toggle(t, "cc", new Rect()) });
                items.Add(new MacMenu.Item { Text = L("Mitteilungszentrale", "Notification Center"),
                    Run = () => MacPanels.Toggle(t, "nc", new Rect()) });
                break;
        }
        return items;
    }

    /// <summary>
    /// Null or empty becomes an em dash; anything longer than 54 characters is cut to 54 and gets
    /// an ellipsis.
    /// </summary>
    private static string Short(string? s) => string.IsNullOrEmpty(s) ? "—"
        : s!.Length > 54 ? s.Substring(0, 54) + "…" : s;

    /// <summary>Raise every window of an app together so the whole group
    /// comes up, not just the one front window — only the restored ones,
    /// minimised ones stay tucked away until something picks them.</summary>
    private static void ActivateApp(List<WinInfo> wins)
    {
        // Restored windows are activated from last to first so the first in the list ends in
        // front: A, B activates B, then A. When all are minimised, only the first is activated.
        var up = wins.Where(x => !W32.IsIconic(x.Hwnd)).ToList();
        if (up.Count == 0)
        {
            if (wins.Count > 0) W32.Activate(wins[0].Hwnd);
            return;
        }
        for (int i = up.Count - 1; i >= 0; i--)
            W32.Activate(up[i].Hwnd); // last raised ends up in front
    }

    private FrameworkElement MacDock()
    {
        // Dock layout: app tiles on the left, a thin divider, then Downloads and Trash. The
        // refresher fills tiles in order: Finder (explorer windows), Launchpad, pinned apps,
        // System Settings, then unpinned windows grouped by app key; the used set stops any window
        // from counting under two tiles. Its signature holds pinned names and icon presence plus
        // each window's key and minimised state, so a foreground change alone does not rebuild it.
        double icon = 54;
        var apps = new StackPanel { Orientation = Orientation.Horizontal };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(5, 0, 5, 0) };
        inner.Children.Add(apps);
        inner.Children.Add(new Border { Width = 1, Margin = new(6, 10, 6, 12),
            Background = Ui.B(0x000000, 40) });
        inner.Children.Add(right);
        var pane = MacStyle.Glass(inner, 22, Ui.C(0xFFFFFF, 92),
            shadow: true);
        // Pane height is icon + 12, 66 for the 54 icon.
        pane.Height = icon + 12;
        pane.HorizontalAlignment = HorizontalAlignment.Center;
        pane.VerticalAlignment = VerticalAlignment.Bottom;
        pane.Margin = new(0, 0, 0, 6);
        string? last = null;
        refreshers.Add(() =>
        {
            // Finder and Settings have tiles of their own; the pinned
            // explorer, task manager and settings entries stay off the dock.
            var pinned = AppCatalog.Pinned()
                .Where(o => !o.Is("explorer.exe") && !o.Is("taskmgr.exe") && !IsSettings(o))
                .ToList();
            var sig = string.Join("|", pinned.Select(p => p.Name + (p.Icon != null))) + "#"
                + string.Join("|", tracker.Windows.Select(w => w.Key + ":" + w.Minimized));
            if (sig == last) return;
            last = sig;
            apps.Children.Clear();
            var used = new HashSet<nint>();
            var finderWins = tracker.Windows.Where(IsExplorer).ToList();
            foreach (var w in finderWins) used.Add(w.Hwnd);
            apps.Children.Add(Tile(MacStyle.Own("finder"), "Finder", finderWins,
                () => { if (finderWins.Count == 0) ShellActions.Files(); else ActivateApp(finderWins); },
                () => FinderMenu(finderWins)));
            apps.Children.Add(Tile(MacStyle.Own("launchpad"), "Launchpad", new(),
                () => ToggleMenu(), null));
            foreach (var app in pinned)
            {
                var a = app;
                var wins = tracker.Windows.Where(w => !used.Contains(w.Hwnd)
                    && a.Matches(w)).ToList();
                foreach (var w in wins) used.Add(w.Hwnd);
                apps.Children.Add(Tile(MacStyle.Tile(app.Icon), app.Name, wins,
                    () => { if (wins.Count == 0) a.Start(); else ActivateApp(wins); },
                    () => DockMenu(wins, a)));
            }
            var settingsWins = tracker.Windows
                .Where(w => !used.Contains(w.Hwnd) && IsSettingsWindow(w)).ToList();
            foreach (var w in settingsWins) used.Add(w.Hwnd);
            apps.Children.Add(Tile(MacStyle.Own("settings"), L("Systemeinstellungen", "System Settings"), settingsWins,
                () => { if (settingsWins.Count == 0) ShellActions.Settings(); else ActivateApp(settingsWins); }, null));
            foreach (var grp in tracker.Windows.Where(w => !used.Contains(w.Hwnd)).GroupBy(w => w.Key))
            {
                var wins = grp.ToList();
                var first = wins[0];
                // Unpinned groups use the app's own icon if MacApps has one, otherwise a tile of
                // the catalog or window icon.
                var img = MacApps.IconOf(first.Hwnd) ?? MacStyle.Tile(EntryFor(first)?.Icon ?? first.Icon);
                apps.Children.Add(Tile(img, AppTitle(first), wins,
                    () => ActivateApp(wins),
                    () => DockMenu(wins, MacApps.NameOf(first.Hwnd) is not null ? null : EntryFor(first))));
            }
        });
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        FrameworkElement? dl = null;
        // dl is assigned before any click can run, so the lambda reads the tile itself as the
        // stack panel's anchor.
        dl = Tile(MacStyle.Own("downloads"), "Downloads", new(),
            () =>
            {
                var bar = Window.GetWindow(dl!) as BarWindow;
                MacPanels.Toggle(t, "stack", bar != null ? bar.ScreenRectOf(dl!) : new Rect());
            },
            () => MacMenu.AtCursor(new()
            {
                new() { Text = L("Im Finder öffnen", "Open in Finder"),
                    Run = () => ShellActions.Files(downloads) },
            }));
        right.Children.Add(dl);
        // the trash icon shows full or empty
        var trashImg = new Image();
        // trashImg is passed as the reused image, so the updater below can swap full and empty art
        // on the same element.
        var trash = Tile(MacStyle.Own("trash"), L("Papierkorb", "Trash"), new(), MacFiles.OpenTrash,
            () => MacMenu.AtCursor(new()
            {
                new() { Text = L("Öffnen", "Open"), Run = MacFiles.OpenTrash },
                MacMenu.Item.Sep,
                new() { Text = L("Papierkorb entleeren", "Empty Trash"),
                    Enabled = MacApps.TrashFull(), Run = MacFiles.EmptyTrash },
            }), trashImg);
        right.Children.Add(trash);
        bool? full = null;
        clockUpdaters.Add(() =>
        {
            // Checks every fourth tick, and at once while the state is still unknown; the image
            // changes only when the result flips.
            if (tickMenu % 4 != 0 && full != null) return;
            bool now = MacApps.TrashFull();
            if (now == full) return;
            full = now;
            trashImg.Source = MacStyle.Own(now ? "trash-full" : "trash");
        });

        // rising from the bottom edge
        var root = new Grid();
        root.Children.Add(pane);
        if (!preview) pane.Loaded += (_, _) =>
        {
            // Starts icon + 30 = 84 below its resting place and slides up over 520 ms.
            var up = new TranslateTransform(0, icon + 30);
            pane.RenderTransform = up;
            up.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                0, TimeSpan.FromMilliseconds(520)) { EasingFunction = MacStyle.OutQuint });
        };
        return root;
    }

    /// <summary>Settings runs on an immersive panel backend — such windows
    /// carry an AppId path or the SystemSettings exe, not icons of their own.</summary>
    private static bool IsSettings(AppEntry a)
        => (a.ParsingPath ?? "").IndexOf("immersivecontrolpanel", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// A window counts as Settings when its AppId contains the immersive control panel path or its
    /// executable is SystemSettings.exe.
    /// </summary>
    private static bool IsSettingsWindow(WinInfo w)
        => (w.AppId ?? "").IndexOf("immersivecontrolpanel", StringComparison.OrdinalIgnoreCase) >= 0
           || (w.ExePath ?? "").EndsWith("SystemSettings.exe", StringComparison.OrdinalIgnoreCase);

    private FrameworkElement Tile(ImageSource? img, string name, List<WinInfo> wins, Action? click, Action? menu,
        Image? reuse = null)
    {
        // Builds a 56 by 66 dock cell: icon, a dark press overlay shaped by the icon, a running
        // dot when windows exist, and a name popup above. Press and release must both happen on
        // the tile, because the release acts only while the overlay set on button down is visible,
        // and leaving hides it. Launching a non-running app bounces the icon; Launchpad never
        // bounces.
        double size = 54;
        var grid = new Grid { Width = size + 2, Height = size + 12, Background = Brushes.Transparent, Cursor = Cursors.Arrow };
        var i = reuse ?? new Image();
        i.Source = img; i.Width = size; i.Height = size;
        i.VerticalAlignment = VerticalAlignment.Top; i.Margin = new(0, 2, 0, 0);
        RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.HighQuality);
        var lift = new TranslateTransform();
        i.RenderTransform = lift;
        grid.Children.Add(i);
        // The overlay shares the icon's lift transform, so it bounces together with the icon.
        var press = new Rectangle
        {
            Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 2, 0, 0),
            Fill = Ui.B(0x000000, 95),
            OpacityMask = new ImageBrush(img),
            Visibility = Visibility.Hidden,
            RenderTransform = lift, IsHitTestVisible = false,
        };
        grid.Children.Add(press);
        bool running = wins.Count > 0;
        if (running)
            grid.Children.Add(new Ellipse
            {
                Width = 4, Height = 4, Fill = Ui.B(0x1D1D1F, 200), VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 2.5),
            });
        var tip = new Border
        {
            Child = MacStyle.Text(name, 13, MacStyle.Label), Padding = new(10, 3, 10, 4),
            CornerRadius = new(7), Background = Ui.B(0xF2F2F4, 240),
            BorderBrush = Ui.B(0x000000, 30), BorderThickness = new(0.6), Margin = new(10),
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = 0.22 },
        };
        var pop = new System.Windows.Controls.Primitives.Popup
        {
            Child = tip, PlacementTarget = grid,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            StaysOpen = true,
        };
        // Centres the popup horizontally above the tile, overlapping it by 4.
        pop.CustomPopupPlacementCallback = (popupSz, targetSz, _) =>
            new[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(
                new Point((targetSz.Width - popupSz.Width) / 2, -popupSz.Height + 4),
                System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal) };
        // No name popup while a menu is open or in preview.
        grid.MouseEnter += (_, _) => { if (!preview && MacMenu.Current is null) pop.IsOpen = true; };
        grid.MouseLeave += (_, _) => { pop.IsOpen = false; press.Visibility = Visibility.Hidden; };
        grid.Unloaded += (_, _) => pop.IsOpen = false;

        grid.MouseLeftButtonDown += (_, e) => { press.Visibility = Visibility.Visible; e.Handled = true; };
        grid.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (press.Visibility != Visibility.Visible) return;
            press.Visibility = Visibility.Hidden;
            pop.IsOpen = false;
            if (!running && name != "Launchpad") Bounce(lift);
            click?.Invoke();
        };
        grid.MouseRightButtonUp += (_, e) => { e.Handled = true; pop.IsOpen = false; menu?.Invoke(); };
        // A middle click runs the same action as a left click, without the press check or bounce.
        grid.MouseDown += (_, ev) =>
        {
            if (ev.ChangedButton != MouseButton.Middle) return;
            // Middle click acts like a click.
            ev.Handled = true;
            click?.Invoke();
        };
        return grid;
    }

    private static void Bounce(TranslateTransform lift)
    {
        // Three hops, each rising 20.52 above rest by 210 ms with ease-out and falling back by 420
        // ms with ease-in; the whole run lasts 1260 ms.
        var anim = new DoubleAnimationUsingKeyFrames();
        double peak = -20.52;
        double t = 0;
        for (int k = 0; k < 3; k++) // three bounces, like launching an app
        {
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(peak,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(t + 210)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(0,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(t + 420)),
                new QuadraticEase { EasingMode = EasingMode.EaseIn }));
            t += 420;
        }
        lift.BeginAnimation(TranslateTransform.YProperty, anim);
    }

    private void DockMenu(List<WinInfo> wins, AppEntry? app)
    {
        // Lists the app's windows with the foreground one checked. For a known app it adds a pin
        // toggle, Show in Finder when an executable or existing launch path is found, and Open or
        // New Window depending on whether windows exist. Hide and Quit follow when there are
        // windows. Nothing shows if the list ends up empty.
        var m = new List<MacMenu.Item>();
        foreach (var x in wins)
            m.Add(new MacMenu.Item { Text = Short(W32.Text(x.Hwnd)), Checked = x.Hwnd == tracker.Foreground,
                Run = () => W32.Activate(x.Hwnd) });
        if (wins.Count > 0) m.Add(MacMenu.Item.Sep);
        if (app is not null)
        {
            var a = app;
            if (AppCatalog.IsPinned(a))
                m.Add(new MacMenu.Item { Text = L("Aus dem Dock entfernen", "Remove from Dock"), Run = () => AppCatalog.Unpin(a) });
            else
                m.Add(new MacMenu.Item { Text = L("Im Dock behalten", "Keep in Dock"), Run = () => AppCatalog.Pin(a) });
            // Falls back to the launch target only when it is an existing file, so that its folder
            // can be opened.
            var path = a.ExePath ?? (a.Launch is not null && File.Exists(a.Launch) ? a.Launch : null);
            if (path is not null)
                m.Add(new MacMenu.Item { Text = L("Im Finder zeigen", "Show in Finder"), Run = () =>
                    ShellActions.Files(Path.GetDirectoryName(path)) });
            m.Add(MacMenu.Item.Sep);
            if (wins.Count == 0)
                m.Add(new MacMenu.Item { Text = L("Öffnen", "Open"), Run = a.Start });
            else
                m.Add(new MacMenu.Item { Text = L("Neues Fenster", "New Window"), Run = a.Start });
        }
        if (wins.Count > 0)
        {
            m.Add(new MacMenu.Item { Text = L("Ausblenden", "Hide"), Run = () => { foreach (var x in wins) W32.Minimize(x.Hwnd); } });
            m.Add(new MacMenu.Item { Text = L("Beenden", "Quit"), Run = () => { foreach (var x in wins) W32.Close(x.Hwnd); } });
        }
        if (m.Count > 0) MacMenu.AtCursor(m);
    }

    /// <summary>Right-click menu of the Finder tile: its windows, a new
    /// window, and hiding them.</summary>
    private void FinderMenu(List<WinInfo> wins)
    {
        // New Finder Window is always offered; Hide is added only when there are explorer windows.
        var m = new List<MacMenu.Item>();
        foreach (var x in wins)
            m.Add(new MacMenu.Item { Text = Short(W32.Text(x.Hwnd)), Checked = x.Hwnd == tracker.Foreground,
                Run = () => W32.Activate(x.Hwnd) });
        if (wins.Count > 0) m.Add(MacMenu.Item.Sep);
        m.Add(new MacMenu.Item { Text = L("Neues Finder-Fenster", "New Finder Window"),
            Run = () => MacFiles.OpenNew(null) });
        if (wins.Count > 0)
        {
            m.Add(MacMenu.Item.Sep);
            m.Add(new MacMenu.Item { Text = L("Ausblenden", "Hide"), Run = () => { foreach (var x in wins) W32.Minimize(x.Hwnd); } });
        }
        MacMenu.AtCursor(m);
    }
}
