/*
 * Shows a single volume overlay window that is built once per theme and then reused. Show decides
 * whether to pop it, refresh it or skip it: the macos theme uses its own HUD, and nothing appears
 * while the volume flyout is open. When the theme changes, Build creates the window, the auto-hide
 * timer and the update delegate, which turns a level and mute flag into that theme's visuals.
 * After each update, Place moves the window to the monitor under the cursor. The four static
 * fields are shared state, so Build must have run before update or hide is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell;

/// <summary>System volume OSD. Own compact overlay aligned to the cursor monitor's bottom edge — each theme
/// gets its own design (floating pill for zen, a console strip under the top bar for the Hacker look
/// (Osd.Volume), Aero progress window otherwise).</summary>
internal static class VolumeOsd
{
    static Window? w;
    static ShellTheme? theme;
    static DispatcherTimer? hide;
    static Action<int, bool>? update;

    public static void Show(ShellTheme t) => Show(t, Audio.Level, Audio.Muted, true);

    /// <summary>Shows level (-1 = no device) and mute state; pop = false only refreshes an OSD that is already up.</summary>
    public static void Show(ShellTheme t, int level, bool muted, bool pop)
    {
        // A refresh only touches an overlay that is visible and was built for the same theme;
        // update is non-null here because a built window implies Build ran.
        if (!pop) { if (w is { IsVisible: true } && theme == t) update!(level, muted); return; }
        // macOS edits the volume popup in place (its own slider) — no OSD and no border.
        if (t.Id == "macos") { MacPanels.VolumeHud(); return; }
        // The volume flyout has its own slider that follows the level; an OSD would cover it, so skip while it is open.
        if (Flyout.IsOpen("vol")) return;
        // A theme switch rebuilds the whole window, because each theme uses a different visual
        // tree and update delegate.
        if (w == null || theme != t) Build(t);
        update!(level, muted);
        // The fade or ripple plays only when the overlay goes from hidden to shown; repeated
        // changes while it is visible just update it in place.
        if (!w!.IsVisible) { w.Show();
            if (w.Content is FrameworkElement fe) { if (t.Id == "zen") ZenStyle.Ripple(fe, new Point(0.5, 1), 360); else fe.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))); } }
        Place();
        // Stop followed by Start restarts the 1.6-second countdown, so the overlay stays up while
        // the volume keeps changing.
        hide!.Stop(); hide.Start();
    }

    static void Build(ShellTheme t)
    {
        try { w?.Close(); } catch { }
        theme = t;
        bool zen = t.Id == "zen";
        w = new Window { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
            ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight, AllowsTransparency = true, Background = Brushes.Transparent,
            UseLayoutRounding = true };
        w.SourceInitialized += (_, _) => { var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            // WS_EX_TRANSPARENT lets clicks pass through, WS_EX_NOACTIVATE keeps focus in the
            // current app, and WS_EX_TOOLWINDOW keeps the overlay out of the taskbar and Alt+Tab.
            W32.SetWindowLong(h, W32.GWL_EXSTYLE, W32.GetWindowLong(h, W32.GWL_EXSTYLE) | W32.WS_EX_TRANSPARENT | W32.WS_EX_NOACTIVATE | W32.WS_EX_TOOLWINDOW); };
        RenderGuard.Watch(w);
        hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        hide.Tick += (_, _) => { hide.Stop(); w!.Hide(); };
        // The terminal theme gets the window and timer above but returns early, so BuildTerminal
        // supplies both the content and the update delegate.
        if (t.Id == "terminal") { BuildTerminal(t); return; }

        TextBlock glyph = Ui.Glyph("\uE767", zen ? 18 : 16, zen ? ZenStyle.Ink : Ui.C(0x2B579A));
        glyph.Width = 24;
        TextBlock pct = new()
        {
            FontFamily = zen ? ZenStyle.Family : new FontFamily("Segoe UI"), FontSize = zen ? 14 : 12,
            FontWeight = zen ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Ui.B(zen ? ZenStyle.Ink : Ui.C(0x1E1E1E)), Width = 40, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel row = new() { Width = 230 };
        DockPanel.SetDock(glyph, Dock.Left); DockPanel.SetDock(pct, Dock.Right);
        row.Children.Add(glyph); row.Children.Add(pct);

        if (zen)
        {
            // floating pill track
            Border fill = new() { Width = 10, CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(ZenStyle.Pond, Ui.C(0x2FB3A6), 0) };
            Border track = new() { Height = 10, CornerRadius = new CornerRadius(5), Background = Ui.B(Ui.C(0x8A9A9C, 70)),
                Child = fill, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(track);
            update = (lv, mu) =>
            {
                // A level of -1 (no device) is clamped to 0 here, so the pill shows "0 %" instead
                // of a separate no-device state.
                int v = Math.Max(0, lv);
                pct.Text = mu ? "" : v + " %";
                glyph.Text = mu ? "\uE74F" : "\uE767";
                glyph.Foreground = Ui.B(mu ? ZenStyle.Momiji : ZenStyle.Ink);
                // Forces layout so ActualWidth is valid before the window has been shown. With the
                // row fixed at 230, minus 24 for the glyph, 40 for the text and the 10 margin, the
                // track is 156 wide, so 50 % animates the fill to 78.
                track.UpdateLayout();
                // Non-muted levels keep a 10-unit minimum, equal to the fill's starting width, so
                // the rounded fill never shrinks below its own pill shape; muting animates it to
                // 0.
                double target = mu ? 0 : Math.Max(10, track.ActualWidth * v / 100.0);
                fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(160)) { EasingFunction = ZenStyle.Surface });
            };
            Grid pane = ZenStyle.Pane(new Border { Child = row, Padding = new Thickness(16, 12, 18, 12) }, 22, 180, true);
            w.Content = new Border { Child = pane, Padding = new Thickness(24, 14, 24, 28) };
        }
        else
        {
            w.Resources.MergedDictionaries.Add(SevenWindow.Aero);
            ProgressBar bar = new() { Minimum = 0, Maximum = 100, Height = 14, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(bar);
            // The same clamping applies; muting clears the number and drops the progress bar to 0.
            update = (lv, mu) => { int v = Math.Max(0, lv); pct.Text = mu ? "" : v.ToString();
                glyph.Text = mu ? "\uE74F" : "\uE767"; glyph.Foreground = Ui.B(mu ? Ui.C(0xC42B1C) : Ui.C(0x2B579A)); bar.Value = mu ? 0 : v; };
            Border card = new() { Child = row, Background = Ui.B(0xFFFFFF), CornerRadius = new CornerRadius(3), Padding = new Thickness(12, 10, 12, 10),
                BorderBrush = Ui.B(0x000000, 70), BorderThickness = new Thickness(1) };
            Border chrome = new()
            {
                Child = card, Padding = new Thickness(5), CornerRadius = new CornerRadius(7),
                Background = Ui.V((0, Ui.C(0x9DB9DC, 235)), (1, Ui.C(0x5A80AF, 240))), BorderBrush = Ui.B(0x0F2747, 170), BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 3, Opacity = 0.4 },
            };
            w.Content = new Border { Child = chrome, Padding = new Thickness(10) };
        }
    }

    /// <summary>Hacker look: one black console line in the accent colour, e.g. "vol  [||||||||······] 42%".</summary>
    static void BuildTerminal(ShellTheme t)
    {
        TextBlock line = Ui.T("", t, 13, t.Accent);
        update = (lv, mu) =>
        {
            // "vol " plus " [" and "mute" plus " [" are both six characters, and PadLeft(3)
            // right-aligns the number (42 becomes " 42%"), so the bar and percentage never shift
            // between states.
            line.Text = lv < 0 ? "vol --" : (mu ? "mute" : "vol ") + " [" + SysInfo.Bar(lv, 20, '|', '·') + "] " + lv.ToString().PadLeft(3) + "%";
            // Muted or no-device states switch to the dim bar colour so they read as inactive.
            line.Foreground = Ui.B(mu || lv < 0 ? t.BarFgDim : t.Accent);
        };
        w!.Content = new Border { Child = line, Background = Ui.B(0x000000, 240), BorderBrush = Ui.B(Ui.A(t.Accent, 110)),
            BorderThickness = new Thickness(1), Padding = new Thickness(12, 4, 12, 5) };
    }

    /// <summary>Bottom-center of the cursor monitor (work area right edge for the conventional flat window).</summary>
    static void Place()
    {
        // With SizeToContent, ActualWidth and ActualHeight are only reliable after a layout pass,
        // and the position math below depends on them.
        w!.UpdateLayout();
        var mi = W32.Monitor(W32.MonitorAtCursor(), out double dpi);
        // Work-area coordinates from the monitor are in device pixels and are divided by dpi to
        // get WPF units; for example, a right edge of 3840 at dpi 2 becomes 1920.
        double l = (double)mi.rcWork.Left / dpi, r = (double)mi.rcWork.Right / dpi, b = (double)mi.rcWork.Bottom / dpi;
        if (theme!.Id == "terminal")                     // top centre, right under the status line
        {
            w!.Left = l + (r - l - w.ActualWidth) / 2;
            w.Top = (double)mi.rcWork.Top / dpi + 4;
        }
        else if (theme.Id == "zen")
        {
            w!.Left = l + (r - l - w.ActualWidth) / 2;
            // The +10 lets the window sit slightly below the work-area bottom, taking part of the
            // 28-unit bottom padding around the zen pane.
            w.Top = b - w.ActualHeight + 10;
        }
        else                                             // conventional flat OSD flush with the work-area corner
        {
            // The outer 10-unit padding border gives the visible gap from the corner, since the
            // window itself is placed flush with it.
            w!.Left = r - w.ActualWidth;
            w.Top = b - w.ActualHeight;
        }
    }
}
