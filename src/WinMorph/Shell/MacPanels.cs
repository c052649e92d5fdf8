/*
 * Builds and manages the shell's glass popup windows: tray popovers (Wi‑Fi, battery, control
 * center), the Downloads stack, the notification center panel, notification banners and a volume
 * HUD. Toggle is the single entry for popovers; it keeps at most one open through the shared
 * fields open, openKind, closedAt and onClosed, and every popover closes through Close, either on
 * deactivation, Escape or an action inside it. Each popover is a window from Base with content
 * from a builder, and its Loaded handler places it against the monitor work area from Work.
 * Network, radio and Wi‑Fi scans run as tasks whose continuations touch the UI on the captured
 * synchronization context or the dispatcher. The HUD and banners are separate windows that are not
 * activated and do not take part in the one-popover rule.
 */
namespace WinMorph.Shell;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinMorph.Core;

// The glass popovers, the status menus, the control center, the notification center, banners
// and the volume HUD. One open popover at a time.
static partial class MacPanels
{
    /// <summary>
    /// Every German/English choice in this class goes through De, read on each access, so a
    /// language switch affects the next panel built, not ones already showing.
    /// </summary>
    static bool De => WinMorph.Core.Loc.De;
    static string L(string de, string en) => De ? de : en;
    /// <summary>
    /// Culture used only for day and month names in the calendar widget; a new CultureInfo is built
    /// on each access.
    /// </summary>
    static System.Globalization.CultureInfo Ci => De
        ? new System.Globalization.CultureInfo("de-DE") : new System.Globalization.CultureInfo("en-US");
    /// <summary>
    /// The currently open popover, or null; Toggle sets it and Close clears it when it closes that
    /// same window.
    /// </summary>
    static Window? open;
    /// <summary>
    /// Kind of the last popover opened ("net", "bat", "nc", "stack" or "cc"); Close leaves it set,
    /// so together with closedAt it remembers what was closed most recently.
    /// </summary>
    static string? openKind;
    /// <summary>
    /// Time of the last close of the tracked popover, compared against in Toggle's 300 ms re-open
    /// guard.
    /// </summary>
    static DateTime closedAt;
    /// <summary>
    /// Callback handed to Toggle, run once when the tracked popover closes and then dropped.
    /// </summary>
    static Action? onClosed;
    public static Window? Open => open;
    /// <summary>
    /// Last usable tray anchor, kept so popovers opened from inside the control center can sit
    /// where a tray popover would.
    /// </summary>
    static Rect lastAnchor;

    // A popover measures to its content and floats right below the clock / tray icon.
    public static bool Toggle(ShellTheme t, string kind, Rect anchor, Action? closed = null)
    {
        // Only real tray anchors are remembered: the notification center and the stack are placed
        // differently, and a zero-width rect (as passed by banners) means no anchor at all.
        if (kind != "nc" && kind != "stack" && anchor.Width > 0) lastAnchor = anchor;
        // Same kind already open means the button was clicked again, so it closes and reports
        // false.
        if (open is not null && openKind == kind) { Close(open); return false; }
        // A click on the tray button first deactivates the open popover, which closes it, and then
        // arrives here; without this 300 ms guard that same click would reopen the popover it just
        // closed.
        if (openKind == kind && (DateTime.Now - closedAt).TotalMilliseconds < 300) return false;
        // Any open context menu is dismissed first so it does not float over the new popover.
        MacMenu.Current?.Dismiss(true);
        // A different popover is replaced without its fade, so two never overlap on screen.
        if (open is not null) Close(open, instant: true);
        Window w;
        switch (kind)
        {
            case "net": w = Menu(Wifi(), anchor, 300); break;
            case "bat": w = Menu(Battery(), anchor, 280); break;
            case "nc": w = Center(); break;
            case "stack": w = Stack(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), anchor); break;
            // Any unrecognised kind is treated as the control center and recorded as "cc".
            default: kind = "cc"; w = Menu(ControlCenter(), anchor, 330, right: true); break;
        }
        open = w; openKind = kind; onClosed = closed;
        // SetForegroundWindow after Show and Activate brings the window to the foreground, so
        // Escape reaches it and a click elsewhere fires Deactivated.
        w.Show(); w.Activate(); W32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(w).Handle);
        return true;
    }

    /// <summary>
    /// Closes the tracked popover at once without fading; the builders call this before running an
    /// action or opening another popover.
    /// </summary>
    public static void CloseAll()
    {
        if (open is not null) Close(open, instant: true);
    }

    /// <summary>
    /// Closes a popover window once, updating the shared state only when it is the tracked one. The
    /// Tag marker makes repeat calls no-ops, which matters because closing a window can raise
    /// Deactivated, which calls back in here.
    /// </summary>
    static void Close(Window w, bool instant = false)
    {
        if (w.Tag as string == "closing") return;
        w.Tag = "closing";
        // Bookkeeping happens before the window actually goes away, so by the time onClosed runs,
        // Open is already null and a new Toggle can start.
        if (open == w)
        {
            open = null;
            closedAt = DateTime.Now;
            // The callback is taken out and the field cleared before invoking it, so a callback
            // that reopens a popover cannot fire itself a second time.
            var done = onClosed;
            onClosed = null;
            done?.Invoke();
        }
        // Instant closes, or content that cannot be animated, skip the fade; any exception from
        // Window.Close is swallowed.
        if (instant || w.Content is not FrameworkElement fe) { try { w.Close(); } catch { } return; }
        // Otherwise the content fades to transparent over 160 ms and the window closes when the
        // animation completes.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        fade.Completed += (s, e) => { try { w.Close(); } catch { } };
        fe.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    // ------- shell --------

    static Window Base()
    {
        // Borderless, transparent, topmost window that sizes itself to its content; Menu and Stack
        // rely on SizeToContent, while Center switches it off.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Topmost = true, AllowsTransparency = true, Background = Brushes.Transparent, SizeToContent = SizeToContent.WidthAndHeight,
        };
        MacStyle.Prepare(w);
        MacStyle.ToolWindow(w);
        RenderGuard.Watch(w);
        // Any loss of focus closes the popover with the fade, which is how a click outside
        // dismisses it.
        w.Deactivated += (s, e) => Close(w);
        w.PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(w); };
        return w;
    }

    // Stacks: real files in a macOS folder window - type icons, shared glass.
    static Window Stack(string folder, Rect anchor)
    {
        // Lists the folder's newest visible entries as a grid of icons with open and
        // show-in-folder actions, positioned above the anchor.
        var w = Base();
        List<FileSystemInfo> items = new();
        try
        {
            // Hidden and system entries, dot-names and partial download files (.tmp, .crdownload,
            // .part) are skipped; entries sort by the later of creation and last-write time,
            // newest first, capped at 60. If enumeration throws, the list stays empty and the
            // empty-state text is shown.
            items = new DirectoryInfo(folder).EnumerateFileSystemInfos()
                .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0
                    && !f.Name.StartsWith(".")
                    && !f.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                    && !f.Name.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)
                    && !f.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.CreationTime > f.LastWriteTime ? f.CreationTime : f.LastWriteTime)
                .Take(60).ToList();
        }
        catch { }
        // Column count follows the item count, clamped to 3..5: 0, 1 or 2 items give 3 columns, 4
        // items give 4, 8 items give 5, so the panel is 5 * 96 + 34 = 514 wide and the wrap area
        // 480.
        int cols = items.Count == 0 ? 3 : Math.Max(3, Math.Min(5, items.Count));
        var col = new StackPanel { Width = cols * 96.0 + 34 };
        var folderTitle = MacPanels.T(System.IO.Path.GetFileName(folder), 15, MacStyle.Label, FontWeights.SemiBold);
        folderTitle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        folderTitle.Margin = new System.Windows.Thickness(0, 12, 0, 6);
        col.Children.Add(folderTitle);
        var grid = new WrapPanel
        {
            Margin = new System.Windows.Thickness(10, 0, 0, 0), Width = cols * 96.0,
        };
        foreach (var f in items)
        {
            string path = f.FullName; bool dir = (f.Attributes & FileAttributes.Directory) != 0;
            var cell = new StackPanel();
            // Folders use the folder icon; files start with the type icon from their path.
            var img = Ui.Img(dir ? MacStyle.FolderIcon : W32.FileIcon(path, true), 56);
            img.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            cell.Children.Add(img);
            if (!dir)
            {
                // The type icon first, the shell thumbnail once the window is up.
                w.Dispatcher.BeginInvoke(() =>
                {
                    // The deferred work runs at Background priority after the window has shown; if
                    // the stack was already closed, the thumbnail lookup is skipped.
                    if (!w.IsVisible) return;
                    System.Windows.Media.ImageSource? src = W32.ShellItemIcon(path, 112);
                    // A null thumbnail keeps the type icon already in place.
                    if (src is not null) img.Source = src;
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            var nm = MacPanels.T(f.Name, 11.5, MacStyle.Label);
            nm.TextWrapping = System.Windows.TextWrapping.Wrap; // macOS lets long names wrap over two lines
            nm.TextAlignment = System.Windows.TextAlignment.Center;
            // 30 px caps the name at about two lines of 11.5 pt text; longer names are clipped.
            nm.MaxHeight = 30;
            nm.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            nm.Margin = new System.Windows.Thickness(0, 5, 0, 0);
            cell.Children.Add(nm);
            var c = new Border
            {
                Child = cell, Width = 96, Height = 104,
                Padding = new System.Windows.Thickness(5, 6, 5, 4), CornerRadius = new System.Windows.CornerRadius(10),
                Background = Brushes.Transparent, ToolTip = f.Name,
            };
            c.MouseEnter += (s, e) => c.Background = Ui.B(0x000000, 16);
            c.MouseLeave += (s, e) => c.Background = Brushes.Transparent;
            // Marking the press handled keeps it from bubbling to window-level handlers; the
            // darker fill is the pressed state.
            c.MouseLeftButtonDown += (s, e) => { e.Handled = true; c.Background = Ui.B(0x000000, 34); };
            c.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                // The stack closes instantly before opening, so the opened window is not competing
                // with a fading popover for focus.
                MacPanels.Close(w, true);
                // Folders open in the file browser, everything else is handed to the shell to run.
                if (dir) MacFiles.Open(path);
                else ShellActions.Run(path);
            };
            c.MouseRightButtonUp += (s, e) =>
            {
                e.Handled = true;
                // Right-click menu with the same open action plus showing the containing folder;
                // both close the stack first.
                MacMenu.AtCursor(new System.Collections.Generic.List<MacMenu.Item> {
                    new() { Text = MacPanels.L("Öffnen", "Open"), Run = () => { MacPanels.Close(w, true); if (dir) MacFiles.Open(path); else ShellActions.Run(path); } },
                    new() { Text = MacPanels.L("Im Finder zeigen", "Show in Finder"), Run = () => { MacPanels.Close(w, true); MacFiles.Open(folder); } },
                });
            };
            grid.Children.Add(c);
        }
        // The grid scrolls vertically once it passes 364 px; horizontal scrolling is disabled so
        // the wrap width decides the columns.
        var scroll = new ScrollViewer
        {
            Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, MaxHeight = 364, Focusable = false,
        };
        col.Children.Add(scroll);
        // With no items the grid is empty, so a placeholder line takes its place below it.
        if (items.Count == 0)
        {
            var empty = T(L("Keine Objekte", "No Items"), 13, MacStyle.Secondary); empty.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            empty.Margin = new System.Windows.Thickness(0, 18, 0, 18);
            col.Children.Add(empty);
        }
        col.Children.Add(new Border { Height = 0.6, Background = Ui.B(MacStyle.Line), Margin = new System.Windows.Thickness(0, 6, 0, 0) });
        var openBtn = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        openBtn.Children.Add(T(L("Im Finder öffnen", "Open in Finder"), 13, MacStyle.Blue));
        var chev = MacStyle.Sym("chevron.right", 11, MacStyle.Blue); chev.Margin = new System.Windows.Thickness(3, 1, 0, 0);
        openBtn.Children.Add(chev);
        var openBox = new Border
        {
            Child = openBtn, Padding = new System.Windows.Thickness(10, 8, 10, 10),
            Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Arrow,
        };
        // The footer link closes the stack and opens the folder itself.
        openBox.MouseLeftButtonUp += (s, e) => { e.Handled = true; MacPanels.Close(w, true); MacFiles.Open(folder); };
        col.Children.Add(openBox);
        var pane = MacStyle.Glass(col, 18, Ui.C(0xF4F4F6, 214), behind: true);
        // The 24/30 padding around the glass leaves room for its effects and is taken into account
        // by the positioning below.
        w.Content = new Border { Child = pane, Padding = new System.Windows.Thickness(24, 24, 24, 30) };
        w.Loaded += (s, e) =>
        {
            // Centred over the anchor, or over the work area when there is none.
            var (wl, _, wr, wbtm) = Work();
            double center = anchor.Width > 0 ? anchor.Left + anchor.Width / 2
                : (wl + wr) / 2;
            // The window is centred on the anchor's middle and clamped so the glass stays on the
            // work area; the 24 px allowance equals the side padding, so the window may overhang
            // each edge by exactly that much.
            w.Left = Math.Max(wl - 24, Math.Min(center - w.ActualWidth / 2, wr - w.ActualWidth + 24));
            // Bottom padding is 30, so the glass ends 4 px above the anchor top: anchor.Top 1040
            // and height 500 give Top 566, window bottom 1066, glass bottom 1036. Without an
            // anchor the work-area bottom is used instead.
            w.Top = (anchor.Width > 0 ? anchor.Top : wbtm) - w.ActualHeight + 30 - 4;
            MacStyle.Pop(pane, new Point(0.5, 1), 0.92, 220);
        };
        return w;
    }

    /// <summary>
    /// Returns the work area of the monitor under the mouse cursor, each edge divided by the scale
    /// reported for it, e.g. a right edge of 2880 at scale 1.5 becomes 1920.
    /// </summary>
    static (double l, double t, double r, double b) Work()
    {
        var mi = W32.Monitor(W32.MonitorAtCursor(), out double scale);
        return (mi.rcWork.Left / scale, mi.rcWork.Top / scale, mi.rcWork.Right / scale, mi.rcWork.Bottom / scale);
    }

    /// <summary>
    /// Wraps a popover body in tinted glass of a fixed width and hangs it from the top of the work
    /// area, either under the anchor or at the right edge.
    /// </summary>
    static Window Menu(UIElement body, Rect anchor, double width, bool right = false)
    {
        var w = Base();
        var pane = MacStyle.Glass(body, 14, MacStyle.MenuTint);
        pane.Width = width;
        // The 14 px side padding means ActualWidth is width + 28, e.g. 328 for the 300 px Wi‑Fi
        // menu.
        w.Content = new Border { Child = pane, Padding = new System.Windows.Thickness(14, 6, 14, 24) };
        w.Loaded += (s, e) =>
        {
            var (l, t, r, _) = Work();
            // Right-aligned menus, or any menu without an anchor, go to the work-area right edge
            // plus 6. Otherwise the glass's right edge lines up 6 px past the anchor's right:
            // anchor.Right 1500 and ActualWidth 328 give want 1192 and a glass right edge at 1506.
            double want = right || anchor.Width <= 0 ? r - w.ActualWidth + 6 : anchor.Right - w.ActualWidth + 14 + 6;
            // The result is clamped so the window never starts left of the work area nor extends
            // past the right-edge position.
            w.Left = Math.Max(l, Math.Min(want, r - w.ActualWidth + 6));
            // One pixel above the work area top, so with the 6 px top padding the glass starts 5
            // px below it.
            w.Top = t - 1;
            MacStyle.Pop(pane, new Point(1, 0), 0.97, 180);
        };
        return w;
    }

    static TextBlock T(string s, double size, System.Windows.Media.Color c, FontWeight? w = null) => MacStyle.Text(s, size, c, w);

    // ------- building blocks --------

    static FrameworkElement Header(string text, FrameworkElement? right = null)
    {
        // Title row with an optional element pinned right; the right element is added first so the
        // title, as the last child, fills the remaining space.
        var dock = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(10, 6, 10, 6) };
        if (right is not null) { System.Windows.Controls.DockPanel.SetDock(right, System.Windows.Controls.Dock.Right); dock.Children.Add(right); }
        dock.Children.Add(T(text, 13, MacStyle.Label, FontWeights.Bold));
        return dock;
    }

    static TextBlock Section(string text)
    {
        var t = T(text, 11.5, MacStyle.Secondary, FontWeights.SemiBold);
        t.Margin = new System.Windows.Thickness(10, 8, 10, 3);
        return t;
    }

    static Border Sep() => new() { Height = 1, Background = Ui.B(MacStyle.Line), Margin = new System.Windows.Thickness(10, 5, 10, 5) };

    /// <summary>
    /// Padded, rounded row that only becomes interactive when a click action is given; without one
    /// it gets no hover highlight and no handler.
    /// </summary>
    static Border Row(UIElement content, Action? click, double height = 26)
    {
        var b = new Border
        {
            Child = content, Height = height, Padding = new System.Windows.Thickness(10, 0, 10, 0),
            CornerRadius = new System.Windows.CornerRadius(6), Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Arrow,
        };
        if (click is not null)
        {
            b.MouseEnter += (s, e) => b.Background = Ui.B(0x000000, 20);
            b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
            // The click is marked handled so it does not also reach handlers further up the tree.
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click(); };
        }
        return b;
    }

    static Border Link(string text, Action click) => Row(T(text, 13, MacStyle.Label), click, 24);

    // Filled circle toggle: white symbol on the accent colour.
    static Grid Circle(string sym, bool on, double size = 26, System.Windows.Media.Color? onColor = null)
    {
        var g = new Grid { Width = size, Height = size, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // When on, the fill is onColor or, if none is given, the accent blue; when off, a faint
        // dark tint.
        g.Children.Add(new Ellipse { Fill = Ui.B(on ? onColor ?? MacStyle.Blue : Ui.C(0x000000, 22)) });
        var glyph = MacStyle.Sym(sym, size * 0.55, on ? Colors.White : MacStyle.Label, sym == "wifi" ? 2 : -1);
        g.Children.Add(glyph);
        return g;
    }

    // Wi-Fi popover: header with switch, the list of networks, settings link.
    static UIElement Wifi()
    {
        // Layout is built synchronously with a "looking for networks" placeholder; the switch and
        // the list are filled in later by the asynchronous queries below.
        var col = new StackPanel { Margin = new System.Windows.Thickness(5, 5, 5, 6) };
        var list = new StackPanel();
        var head = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(10, 6, 10, 6) };
        // Empty host for the Wi‑Fi switch; it stays empty until the radio state is known.
        var swHost = new Border();
        System.Windows.Controls.DockPanel.SetDock(swHost, System.Windows.Controls.Dock.Right);
        head.Children.Add(swHost);
        head.Children.Add(T(L("WLAN", "Wi‑Fi"), 13, MacStyle.Label, FontWeights.Bold));
        col.Children.Add(head);
        col.Children.Add(list);
        col.Children.Add(Sep());
        col.Children.Add(Link(L("WLAN-Einstellungen …", "Wi‑Fi Settings…"), () => { CloseAll(); ShellActions.Run("ms-settings:network-wifi"); }));
        var searching = T(L("Netzwerke werden gesucht …", "Looking for networks…"), 12, MacStyle.Secondary);
        searching.Margin = new System.Windows.Thickness(10, 4, 10, 6);
        list.Children.Add(searching);

        // Scans and lists networks off the UI thread, then rebuilds the list on the UI context
        // captured here. A failing scan is ignored and the last known networks are listed anyway.
        void Reload()
        {
            Task.Run(() =>
            {
                try { Wlan.Scan(); } catch { }
                return Wlan.Networks();
            }).ContinueWith(r =>
            {
                list.Children.Clear();
                var nets = r.Result ?? new List<Wlan.Net>();
                // No networks is shown as a cable connection when the OS reports any network
                // available, otherwise as nothing found.
                if (nets.Count == 0)
                {
                    var none = T(NetworkInterface.GetIsNetworkAvailable()
                        ? L("Über Kabel verbunden", "Connected by cable")
                        : L("Keine Netzwerke gefunden", "No networks found"), 12.5, MacStyle.Secondary);
                    none.Margin = new System.Windows.Thickness(10, 4, 10, 6);
                    list.Children.Add(none);
                    return;
                }
                // Known means connected now or having a saved profile; the rest are listed
                // separately, at most 9 of them.
                var known = nets.Where(n => n.Connected || n.Profile != null).ToList();
                var other = nets.Except(known).ToList();
                if (known.Count > 0)
                {
                    // The section title switches between singular and plural with the count of
                    // known networks.
                    list.Children.Add(Section(known.Count == 1 ? L("Bekanntes Netzwerk", "Known Network") : L("Bekannte Netzwerke", "Known Networks")));
                    foreach (var n in known) list.Children.Add(NetRow(n));
                }
                if (other.Count > 0)
                {
                    list.Children.Add(Section(L("Andere Netzwerke", "Other Networks")));
                    foreach (var n in other.Take(9)) list.Children.Add(NetRow(n));
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Once the radio state arrives, a switch is built from it. A non-bool result leaves the
        // header without a switch. Flipping it sets the radio and then reloads the list on the
        // dispatcher, because the completion runs off the UI thread.
        Hardware.RadioOn(Hardware.RadioKind.WiFi).ContinueWith(r =>
        {
            if (r.Result is not bool on) return;
            swHost.Child = MacStyle.Switch(on, v => Hardware.SetRadio(Hardware.RadioKind.WiFi, v)
                .ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(new Action(Reload))), 32, 18);
        }, TaskScheduler.FromCurrentSynchronizationContext());
        // The first scan starts immediately, before the switch exists.
        Reload();
        return col;
    }

    /// <summary>
    /// One network row: a circle whose fill marks the connected network and whose wifi glyph shows
    /// signal strength, a lock for secured networks, and the SSID.
    /// </summary>
    static Border NetRow(Wlan.Net n)
    {
        var dock = new System.Windows.Controls.DockPanel();
        var icon = new Grid { Width = 26, Height = 26, Margin = new System.Windows.Thickness(0, 0, 9, 0) };
        icon.Children.Add(new Ellipse { Fill = Ui.B(n.Connected ? MacStyle.Blue : Ui.C(0x000000, 20)) });
        // Signal is divided by 34 and capped at 2, so 50 gives 1 and 80 gives 2.
        icon.Children.Add(MacStyle.Sym("wifi", 15, n.Connected ? Colors.White : MacStyle.Label, Math.Min(2, n.Signal / 34)));
        System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
        dock.Children.Add(icon);
        if (n.Secured)
        {
            var lockSym = MacStyle.Sym("lock.small", 14, MacStyle.Secondary);
            System.Windows.Controls.DockPanel.SetDock(lockSym, System.Windows.Controls.Dock.Right);
            dock.Children.Add(lockSym);
        }
        dock.Children.Add(T(n.Ssid, 13, MacStyle.Label));
        // The connected network's row has no click action; the others join on click.
        return Row(dock, n.Connected ? null : new Action(() => Join(n)), 34);
    }

    // Known or open networks connect right away; new secured ones ask for the password first.
    static void Join(Wlan.Net n)
    {
        // The menu is closed first so the password dialog or error is not covered by it.
        CloseAll();
        MacAlert? ask = null;
        // Starts the connection on the thread pool; a non-null result is treated as an error text
        // and shown in an alert on the UI context.
        void Connect(string? pw)
        {
            // A saved profile with no new password reuses the profile; every other case connects
            // as a new network with the given password, which is null for open networks.
            Task.Run(() => n.Profile != null && pw == null ? Wlan.Connect(n.Profile) : Wlan.ConnectNew(n, pw))
                .ContinueWith(r =>
                {
                    if (r.Result != null)
                        MacAlert.Ask(L("Verbindung mit „" + n.Ssid + "“ nicht möglich.", "Could not join “" + n.Ssid + "”."),
                            r.Result, MacStyle.Own("settings"),
                            new (string, Action?, bool)[] { ("OK", null, true) }, false, null);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        // Known or unsecured networks connect straight away.
        if (n.Profile != null || !n.Secured) { Connect(null); return; }
        // Auth value 9 selects the WPA3 label, any other value WPA2.
        string security = n.Auth == 9 ? "WPA3" : "WPA2";
        // ask is captured by the Join button's action; it is assigned before the dialog can be
        // answered, so the password can be read from it.
        ask = MacAlert.Ask(L("Das WLAN-Netzwerk „" + n.Ssid + "“ erfordert ein " + security + "-Passwort.",
                "The Wi‑Fi network “" + n.Ssid + "” requires a " + security + " password."),
            null, MacStyle.Own("settings"),
            new (string, Action?, bool)[]
            {
                (L("Abbrechen", "Cancel"), null, false),
                (L("Verbinden", "Join"), () => Connect(ask!.Password.Password), true),
            }, true, null);
    }

    // Battery popover: charge, power source, remaining time and the power plans.
    static UIElement Battery()
    {
        // Reads battery and power plans once, when the popover is built; nothing here refreshes
        // while it is open.
        var col = new StackPanel { Margin = new System.Windows.Thickness(5, 5, 5, 6) };
        var bat = Hardware.Battery();
        // With no battery reported, the percentage and source lines stay empty but the rest of the
        // popover is still built.
        var pct = T(bat != null ? bat.Percent + " %" : "", 13, MacStyle.Secondary);
        col.Children.Add(Header(L("Batterie", "Battery"), pct));
        var source = T(bat == null ? "" : bat.Plugged || bat.Charging
            ? L("Energiequelle: Netzteil", "Power Source: Power Adapter")
            : L("Energiequelle: Batterie", "Power Source: Battery"), 12.5, MacStyle.Secondary);
        source.Margin = new System.Windows.Thickness(10, 0, 10, 2);
        col.Children.Add(source);
        // Time left is shown only when known and while not plugged in.
        if (bat != null && bat.Left.HasValue && !bat.Plugged)
        {
            var left = T(L("Noch etwa ", "About ") + Hardware.Duration(bat.Left.Value, De) + L("", " remaining"), 12.5, MacStyle.Secondary);
            left.Margin = new System.Windows.Thickness(10, 0, 10, 2);
            col.Children.Add(left);
        }
        var plans = Hardware.PowerPlans();
        // The plan list appears only when there is more than one plan to choose between.
        if (plans.Count > 1)
        {
            col.Children.Add(Sep());
            col.Children.Add(Section(L("Energiemodus", "Energy Mode")));
            var active = Hardware.ActivePlan;
            foreach (var (id, name) in plans)
            {
                var row = new System.Windows.Controls.DockPanel();
                var check = MacStyle.Sym("checkmark", 12, MacStyle.Label);
                check.Width = 14;
                check.Margin = new System.Windows.Thickness(0, 0, 6, 0);
                // Hidden rather than collapsed, so the checkmark keeps its 14 px slot and all plan
                // names line up.
                check.Visibility = id == active ? Visibility.Visible : Visibility.Hidden;
                System.Windows.Controls.DockPanel.SetDock(check, System.Windows.Controls.Dock.Left);
                row.Children.Add(check);
                row.Children.Add(T(name, 13, MacStyle.Label));
                // Choosing a plan makes it active and closes the popover.
                col.Children.Add(Row(row, () => { Hardware.ActivePlan = id; CloseAll(); }, 24));
            }
        }
        col.Children.Add(Sep());
        col.Children.Add(Link(L("Batterieeinstellungen …", "Battery Settings…"), () => { CloseAll(); ShellActions.Run("ms-settings:batterysaver"); }));
        return col;
    }

    // ------- control center --------

    static Border Module(UIElement content, System.Windows.Thickness? pad = null)
    {
        // Rounded translucent white tile with a thin light border; padding defaults to 10 on all
        // sides.
        var b = new Border
        {
            Child = content, CornerRadius = new System.Windows.CornerRadius(16), Background = Ui.B(0xFFFFFF, 120),
        };
        b.Padding = pad ?? new System.Windows.Thickness(10);
        b.BorderBrush = Ui.B(0xFFFFFF, 150);
        b.BorderThickness = new System.Windows.Thickness(0.6);
        return b;
    }

    static UIElement ControlCenter()
    {
        // Small square action tile: clicking closes all popovers before running the action, so a
        // lock or screenshot does not include the menu.
        FrameworkElement Small(string sym, string tip, Action run)
        {
            var r = Module(MacStyle.Sym(sym, 20, MacStyle.Label), new System.Windows.Thickness(6));
            r.ToolTip = tip;
            r.Cursor = System.Windows.Input.Cursors.Hand;
            r.MinHeight = 46;
            r.MouseLeftButtonUp += (s, e) => { e.Handled = true; CloseAll(); run(); };
            return r;
        }

        var col = new StackPanel { Margin = new System.Windows.Thickness(10) };
        var top = new Grid();
        // The top row splits 1.25 : 1 around a 10 px gap, the radios on the left and focus plus
        // two small tiles on the right.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var radios = new StackPanel();
        // Radio states are null until the asynchronous queries answer, so tiles first draw an
        // unknown state and are rebuilt when each answer arrives.
        bool? wifiOn = null;
        bool? btOn = null;
        var wifiRow = new Border();
        var btRow = new Border();

        // Rebuilds the Wi‑Fi tile in its host; each call replaces the previous tile.
        void WifiTile()
        {
            // Subtitle is the current SSID if connected, otherwise "Off" only when the radio is
            // known to be off, else "Not Connected".
            wifiRow.Child = Tile("wifi", L("WLAN", "Wi‑Fi"),
                () => Wlan.Current?.Ssid ?? (wifiOn != false ? L("Nicht verbunden", "Not Connected") : L("Aus", "Off")),
                () => wifiOn != false && Wlan.Current != null || wifiOn == true,
                refresh => Hardware.SetRadio(Hardware.RadioKind.WiFi, !(wifiOn ?? false)).ContinueWith(_ =>
                {
                    // After the radio call completes, whatever its outcome, the stored state is
                    // flipped from the assumed one (unknown counts as off) and the tile rebuilt on
                    // the dispatcher, since the continuation is not on the UI thread.
                    wifiOn = !(wifiOn ?? false);
                    Application.Current.Dispatcher.BeginInvoke(new Action(WifiTile));
                }),
                () => { var anchor = MenuAnchor(); CloseAll(); Toggle2("net", anchor); });
        }

        void BluetoothTile()
        {
            btRow.Child = Tile("bluetooth", "Bluetooth",
                () => btOn == true ? L("Ein", "On") : btOn == false ? L("Aus", "Off") : "—",
                () => btOn == true,
                refresh => Hardware.SetRadio(Hardware.RadioKind.Bluetooth, !(btOn ?? false)).ContinueWith(_ =>
                {
                    btOn = !(btOn ?? false);
                    Application.Current.Dispatcher.BeginInvoke(new Action(BluetoothTile));
                }),
                () => { CloseAll(); ShellActions.Run("ms-settings:bluetooth"); });
        }

        WifiTile();
        BluetoothTile();
        // Each continuation stores the answer and redraws its tile on the UI context; a null
        // answer keeps the unknown display.
        Hardware.RadioOn(Hardware.RadioKind.WiFi).ContinueWith(r => { wifiOn = r.Result; WifiTile(); }, TaskScheduler.FromCurrentSynchronizationContext());
        Hardware.RadioOn(Hardware.RadioKind.Bluetooth).ContinueWith(r => { btOn = r.Result; BluetoothTile(); }, TaskScheduler.FromCurrentSynchronizationContext());
        radios.Children.Add(wifiRow);
        radios.Children.Add(btRow);

        var plans = Hardware.PowerPlans();
        // The energy tile is only added when at least one power plan exists.
        if (plans.Count > 0)
        {
            var energy = new Border();
            void EnergyTile()
            {
                energy.Child = Tile("bolt", L("Energiemodus", "Energy Mode"),
                    () => plans.FirstOrDefault(p => p.Item1 == Hardware.ActivePlan).Item2 ?? "—",
                    () => true,
                    refresh =>
                    {
                        // Clicking cycles to the next plan, wrapping around: with 3 plans and the
                        // active one at index 2 the next is index 0. An active plan not in the
                        // list gives -1, so the first plan is chosen.
                        int at = plans.FindIndex(p => p.Item1 == Hardware.ActivePlan);
                        Hardware.ActivePlan = plans[(at + 1) % plans.Count].Item1;
                        // The tile is rebuilt directly rather than through the passed refresh
                        // callback.
                        EnergyTile();
                    },
                    null, MacStyle.Orange);
            }
            EnergyTile();
            radios.Children.Add(energy);
        }
        top.Children.Add(Module(radios, new System.Windows.Thickness(10, 8, 10, 8)));

        var side = new Grid();
        side.RowDefinitions.Add(new RowDefinition());
        side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        side.RowDefinitions.Add(new RowDefinition());
        var focusHost = new Border();
        // Rebuilds the focus tile from Notify.Quiet; clicking toggles quiet mode and redraws,
        // without closing the control center.
        void FocusTile()
        {
            var dock = new System.Windows.Controls.DockPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var moon = Circle("moon", Notify.Quiet, 28, MacStyle.Indigo);
            moon.Margin = new System.Windows.Thickness(0, 0, 9, 0);
            System.Windows.Controls.DockPanel.SetDock(moon, System.Windows.Controls.Dock.Left);
            dock.Children.Add(moon);
            var labels = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            labels.Children.Add(T(L("Fokus", "Focus"), 13, MacStyle.Label, FontWeights.SemiBold));
            labels.Children.Add(T(Notify.Quiet ? L("Nicht stören", "Do Not Disturb") : L("Aus", "Off"), 11.5, MacStyle.Secondary));
            dock.Children.Add(labels);
            var module = Module(dock);
            module.Cursor = System.Windows.Input.Cursors.Hand;
            module.MouseLeftButtonUp += (s, e) => { Notify.Quiet = !Notify.Quiet; FocusTile(); };
            focusHost.Child = module;
        }
        FocusTile();
        side.Children.Add(focusHost);

        var smalls = new Grid();
        smalls.ColumnDefinitions.Add(new ColumnDefinition());
        smalls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        smalls.ColumnDefinitions.Add(new ColumnDefinition());
        // Lock and screenshot tiles go in the outer columns of a three-column grid, around a 10 px
        // gap.
        var lockTile = Small("lock", L("Bildschirm sperren", "Lock Screen"), ShellActions.Lock);
        var shotTile = Small("camera", L("Bildschirmfoto", "Screenshot"), ShellActions.Screenshot);
        Grid.SetColumn(shotTile, 2);
        smalls.Children.Add(lockTile);
        smalls.Children.Add(shotTile);
        // The small tiles take the third row of the side grid, under the focus tile, with the 10
        // px spacer row between.
        Grid.SetRow(smalls, 2);
        side.Children.Add(smalls);
        Grid.SetColumn(side, 2);
        top.Children.Add(side);
        col.Children.Add(top);

        // A negative brightness means it cannot be read, and the display slider is left out.
        int brightness = Hardware.Brightness();
        if (brightness >= 0)
        {
            var box = new StackPanel();
            var title = T(L("Bildschirm", "Display"), 13, MacStyle.Label, FontWeights.SemiBold);
            title.Margin = new System.Windows.Thickness(2, 0, 0, 7);
            box.Children.Add(title);
            // Slider fractions map to whole percent: 0.425 becomes 43.
            box.Children.Add(MacStyle.Slider(brightness / 100.0,
                v => Hardware.SetBrightness((int)Math.Round(v * 100)),
                v => MacStyle.Sym("sun", 15, MacStyle.Secondary), 288, 26));
            var module = Module(box);
            module.Margin = new System.Windows.Thickness(0, 10, 0, 0);
            col.Children.Add(module);
        }
        if (Audio.Available)
        {
            var box = new StackPanel();
            var title = T(L("Ton", "Sound"), 13, MacStyle.Label, FontWeights.SemiBold);
            title.Margin = new System.Windows.Thickness(2, 0, 0, 7);
            box.Children.Add(title);
            // A negative level is clamped to 0; a muted device shows the slider at 0 regardless of
            // its level.
            int level = Math.Max(0, Audio.Level);
            var slider = MacStyle.Slider(Audio.Muted ? 0 : level / 100.0,
                v =>
                {
                    Audio.Level = (int)Math.Round(v * 100);
                    // Dragging above zero while muted also unmutes, so the movement is audible.
                    if (Audio.Muted && v > 0) Audio.Muted = false;
                },
                v => MacStyle.Sym("speaker", 15, MacStyle.Secondary, v <= 0.001 ? 0 : v < 0.34 ? 1 : v < 0.67 ? 2 : 3), 288, 26);
            box.Children.Add(slider);
            var module = Module(box);
            module.Margin = new System.Windows.Thickness(0, 10, 0, 0);
            col.Children.Add(module);
        }
        return col;
    }

    // A control-center row: the circle toggles, the labels open the details.
    internal static FrameworkElement Tile(
        string sym,
        string title,
        Func<string> sub,
        Func<bool> isOn,
        Action<Action> circleClick,
        Action? textClick,
        System.Windows.Media.Color? onColor = null)
    {
        // Builds a tile whose look comes entirely from the sub and isOn callbacks; callers rebuild
        // or refresh it after state changes.
        var row = new System.Windows.Controls.DockPanel
        {
            Margin = new System.Windows.Thickness(0, 3, 0, 3),
        };
        var circleHost = new Border
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new System.Windows.Thickness(0, 0, 9, 0),
            Background = Brushes.Transparent,
        };
        // Subtitle block created empty and filled by Refresh.
        var st = T("", 11.5, MacStyle.Secondary);
        // Rebuilds the circle and subtitle from the callbacks; it is handed to circleClick so a
        // caller can redraw synchronously.
        void Refresh()
        {
            circleHost.Child = Circle(sym, isOn(), 28, onColor);
            st.Text = sub();
        }
        var labels = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Arrow,
        };
        labels.Children.Add(T(title, 13, MacStyle.Label, FontWeights.SemiBold));
        labels.Children.Add(st);
        // Initial draw, before any click handlers exist.
        Refresh();
        circleHost.MouseLeftButtonUp += (s, e) => { e.Handled = true; circleClick?.Invoke(Refresh); };
        // Without a textClick the labels stay inert.
        if (textClick is not null) labels.MouseLeftButtonUp += (s, e) => { e.Handled = true; textClick(); };
        System.Windows.Controls.DockPanel.SetDock(circleHost,
            System.Windows.Controls.Dock.Left);
        row.Children.Add(circleHost);
        row.Children.Add(labels);
        return row;
    }

    // The last tray-button spot, so a popover opened from the control center lands in the same place.
    static System.Windows.Rect MenuAnchor() => lastAnchor;

    /// <summary>
    /// The shell's own theme when set, otherwise the macOS theme.
    /// </summary>
    static ShellTheme Theme => ShellActions.Own ?? ShellThemes.For("macos");
    /// <summary>
    /// Opens a popover on a later dispatcher pass at Background priority, so the click handler that
    /// triggered it and the CloseAll before it finish first.
    /// </summary>
    static void Toggle2(string kind, System.Windows.Rect anchor)
    {
        Application.Current.Dispatcher.BeginInvoke(() => Toggle(Theme, kind, anchor, null), DispatcherPriority.Background);
    }

    // ------- notification center --------

    // Notification center panel: today's notifications as cards + the widgets below.
    static Window Center()
    {
        // Full-height panel pinned to the right edge of the work area; manual sizing replaces the
        // content sizing set in Base.
        var w = Base();
        w.SizeToContent = SizeToContent.Manual;
        var (_, t, r, b) = Work();
        const double width = 372;
        w.Width = width; w.Height = b - t; w.Left = r - width; w.Top = t;
        var col = new StackPanel { Margin = new System.Windows.Thickness(10, 8, 14, 10) };

        // History is copied once when the panel is built; new notifications do not appear until it
        // is reopened.
        var history = Notify.History.ToList();
        if (history.Count > 0)
        {
            var hdr = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(6, 0, 6, 6) };
            var clear = T(L("Alle löschen", "Clear All"), 12, MacStyle.Blue);
            clear.Cursor = System.Windows.Input.Cursors.Hand;
            // Clear All empties the history and closes the panel without fading.
            clear.MouseLeftButtonUp += (s, e) => { Notify.ClearHistory(); Close(w, instant: true); };
            System.Windows.Controls.DockPanel.SetDock(clear, System.Windows.Controls.Dock.Right);
            hdr.Children.Add(clear);
            var title = T(L("Mitteilungen", "Notifications"), 13, Colors.White, FontWeights.SemiBold);
            title.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.45 };
            hdr.Children.Add(title);
            col.Children.Add(hdr);
            // Newest first, at most 6 cards, each 28 px narrower than the panel to fit inside the
            // margins.
            foreach (var item in history.OrderByDescending(x => x.When).Take(6))
            {
                var card = Card(item, width - 28);
                card.Margin = new System.Windows.Thickness(0, 0, 0, 8);
                col.Children.Add(card);
            }
        }
        col.Children.Add(CalendarWidget());
        var bat = Hardware.Battery();
        // The battery widget is added only when a battery is reported.
        if (bat is not null) col.Children.Add(BatteryWidget(bat));

        var scroll = new ScrollViewer
        {
            Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
        };
        // An alpha-1 white background keeps the otherwise see-through host hit-testable, so clicks
        // on empty space can close the panel.
        var host = new Grid { Background = Ui.B(0xFFFFFF, 1) };
        host.Children.Add(scroll);
        // Only clicks landing on the host or scroll viewer themselves close it; clicks on cards
        // and widgets have other sources and do not.
        host.MouseLeftButtonUp += (s, e) => { if (e.OriginalSource == host || e.OriginalSource == scroll) Close(w); };
        w.Content = host;
        w.Loaded += (s, e) =>
        {
            // The content starts one panel width to the right and slides in over 380 ms.
            var tt = new TranslateTransform(width, 0);
            col.RenderTransform = tt;
            tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(380)) { EasingFunction = MacStyle.OutQuint });
        };
        return w;
    }

    /// <summary>
    /// Relative time under an hour, clock time for today, day and month otherwise: 75 seconds ago
    /// gives "1m ago", 3 hours ago today gives "HH:mm".
    /// </summary>
    static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        if (d.TotalMinutes < 1) return L("jetzt", "now");
        if (d.TotalMinutes < 60) return L("vor " + (int)d.TotalMinutes + " Min.", (int)d.TotalMinutes + "m ago");
        return t.ToString(t.Date == DateTime.Today ? "HH:mm" : "dd.MM.");
    }

    /// <summary>
    /// Notification card; behind is passed on to the glass, and banners pass false.
    /// </summary>
    static Grid Card(Notify.Item i, double width = 344, bool behind = true)
    {
        var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12, 11, 12, 12) };
        var icon = Ui.Img(MacStyle.Own("settings"), 38);
        icon.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        icon.Margin = new System.Windows.Thickness(-3, -2, 9, 0);
        System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
        row.Children.Add(icon);
        var col = new StackPanel();
        var heading = new System.Windows.Controls.DockPanel();
        var time = T(Ago(i.When), 12, MacStyle.Secondary);
        System.Windows.Controls.DockPanel.SetDock(time, System.Windows.Controls.Dock.Right);
        heading.Children.Add(time);
        // Heading is the title, or the app name when there is no title.
        heading.Children.Add(T(string.IsNullOrEmpty(i.Title) ? i.App : i.Title, 13, MacStyle.Label, FontWeights.SemiBold));
        col.Children.Add(heading);
        // Body text: without a title the body is used; with a title and no body the app name fills
        // the line; otherwise the body.
        var msg = string.IsNullOrEmpty(i.Title) ? i.Body : (string.IsNullOrEmpty(i.Body) ? i.App : i.Body);
        if (!string.IsNullOrEmpty(msg))
        {
            // Messages over 220 characters are cut to 219 plus an ellipsis, 220 in total.
            var body = MacPanels.T(msg.Length > 220 ? msg.Substring(0, 219) + "…" : msg, 13, MacStyle.Label);
            body.TextWrapping = System.Windows.TextWrapping.Wrap;
            body.MaxHeight = 54;                       // two lines like in macOS
            col.Children.Add(body);
        }
        row.Children.Add(col);
        var pane = MacStyle.Glass(row, 20, Ui.C(0xF5F5F7, 190), behind: behind);
        pane.Width = width;
        return pane;
    }

    // Widgets: big date card + battery.
    static Grid CalendarWidget()
    {
        // Built once from the current date; the widget does not update if the panel stays open
        // past midnight.
        var d = DateTime.Now;
        var card = new Grid { Margin = new System.Windows.Thickness(16, 14, 16, 14) };
        card.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(112) });
        card.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var date = new StackPanel();
        date.Children.Add(T(d.ToString("dddd", Ci).ToUpper(Ci), 11, MacStyle.Red, FontWeights.SemiBold));
        int dayOfMonth = d.Day;
        var bigDay = MacStyle.Text(dayOfMonth.ToString(), 44, MacStyle.Label, FontWeights.Light, true);
        bigDay.Margin = new System.Windows.Thickness(-2, -4, 0, 0);
        date.Children.Add(bigDay);
        card.Children.Add(date);
        var grid = new StackPanel();
        grid.Children.Add(T(d.ToString("MMMM", Ci).ToUpper(Ci), 11, MacStyle.Red, FontWeights.SemiBold));
        var cal = new System.Windows.Controls.Primitives.UniformGrid { Columns = 7, Margin = new System.Windows.Thickness(0, 5, 0, 0) };
        // Weekday headers always start on Monday, matching the leading-blank calculation below.
        foreach (var h in De ? new[] { "M", "D", "M", "D", "F", "S", "S" }
                             : new[] { "M", "T", "W", "T", "F", "S", "S" })
        {
            var hd = T(h, 9.5, MacStyle.Secondary, FontWeights.SemiBold); hd.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            cal.Children.Add(hd);
        }
        var first = new DateTime(d.Year, d.Month, 1);
        // Blank cells before day 1, Monday first: Sunday (0) gives (0 + 6) % 7 = 6 blanks, a
        // Wednesday (3) gives 2.
        int lead = ((int)first.DayOfWeek + 6) % 7; // Mon-first
        for (int i = 0; i < lead; i++) cal.Children.Add(new Border());
        int days = DateTime.DaysInMonth(d.Year, d.Month);
        for (int day = 1; day <= days; day++)
        {
            // Today's number is drawn white over a red circle.
            bool today = day == d.Day;
            var num = T(day.ToString(), 10.5, today ? Colors.White : MacStyle.Label, today ? FontWeights.SemiBold : FontWeights.Normal);
            num.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            var c = new Grid { Height = 17, Width = 19 };
            if (today) c.Children.Add(new Ellipse { Fill = Ui.B(MacStyle.Red), Width = 17, Height = 17 });
            c.Children.Add(num);
            cal.Children.Add(c);
        }
        grid.Children.Add(cal);
        System.Windows.Controls.Grid.SetColumn(grid, 1);
        card.Children.Add(grid);
        var pane = MacStyle.Glass(card, 22, Ui.C(0xF5F5F7, 200), behind: true);
        pane.Width = 344; pane.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        pane.Cursor = System.Windows.Input.Cursors.Hand;
        // Clicking closes popovers and opens the calendar URI through the shell.
        pane.MouseLeftButtonUp += (s, e) => { MacPanels.CloseAll(); ShellActions.Run("outlookcal:"); };
        return pane;
    }

    // Battery card: a large battery with the charge, the percentage and the power source or time left.
    static Grid BatteryWidget(Hardware.BatteryState bat)
    {
        var card = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(16, 12, 16, 12) };
        var icon = new Grid { Margin = new System.Windows.Thickness(-8, -20, 10, -20) };
        // Battery glyph drawn at 96 px with the charge percent passed as its level.
        icon.Children.Add(MacStyle.Sym("battery", 96, MacStyle.Label, bat.Percent));
        if (bat.Charging || bat.Plugged)
        {
            // The bolt is white above 55 percent and the label colour at or below it.
            var bolt = MacStyle.Sym("bolt", 30, bat.Percent > 55 ? Colors.White : MacStyle.Label, -1, 1);
            bolt.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            icon.Children.Add(bolt);
        }
        System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
        card.Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The label turns red at 10 percent or less when unplugged, green otherwise.
        text.Children.Add(T(L("BATTERIE", "BATTERY"), 11, bat.Percent <= 10 && !bat.Plugged ? MacStyle.Red : MacStyle.Green, FontWeights.SemiBold));
        var pct = MacStyle.Text(bat.Percent + " %", 30, MacStyle.Label, FontWeights.Light, true);
        pct.Margin = new System.Windows.Thickness(-1, -2, 0, 0);
        text.Children.Add(pct);
        // Status priority: charging, then plugged in, then time left if known, then plain battery
        // power.
        text.Children.Add(T(bat.Charging ? L("Wird geladen", "Charging")
            : bat.Plugged ? L("Netzteil angeschlossen", "Power Adapter")
            : bat.Left.HasValue ? L("Noch etwa ", "About ") + Hardware.Duration(bat.Left.Value, De) + L("", " remaining")
            : L("Batteriebetrieb", "On Battery"), 12, MacStyle.Secondary));
        card.Children.Add(text);
        var pane = MacStyle.Glass(card, 22, Ui.C(0xF5F5F7, 200), behind: true);
        pane.Width = 344; pane.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        pane.Cursor = System.Windows.Input.Cursors.Hand;
        pane.MouseLeftButtonUp += (s, e) => { MacPanels.CloseAll(); ShellActions.Run("ms-settings:batterysaver"); };
        return pane;
    }

    // ------- volume HUD --------

    static Window? hud;
    /// <summary>
    /// Slider shown in the HUD; created once and reused on each call.
    /// </summary>
    static Grid? hudSlider;
    /// <summary>
    /// Content whose opacity drives the HUD's fade in and out.
    /// </summary>
    static FrameworkElement? hudContent;
    /// <summary>
    /// Hides the HUD after 1.6 s without new volume changes.
    /// </summary>
    static DispatcherTimer? hudHide;
    public static Window? Hud => hud;

    // Repeated calls are coalesced: the window is built once, the slider position is updated
    // in place and the hide timer restarts.
    public static void VolumeHud()
    {
        // The window and its parts are created only on the first call and reused afterwards.
        if (hud is null)
        {
            hud = new Window
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                Topmost = true, ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight,
                AllowsTransparency = true, Background = Brushes.Transparent,
            };
            MacStyle.Prepare(hud);
            hud.SourceInitialized += (s, e) =>
            {
                var h = new System.Windows.Interop.WindowInteropHelper(hud).Handle;
                // Extended styles keep the HUD out of the task switcher, stop it taking activation
                // and let clicks pass through it.
                W32.SetWindowLong(h, W32.GWL_EXSTYLE, W32.GetWindowLong(h, W32.GWL_EXSTYLE) | W32.WS_EX_TOOLWINDOW | W32.WS_EX_NOACTIVATE | W32.WS_EX_TRANSPARENT);
            };
            RenderGuard.Watch(hud);
            var col = new StackPanel
            {
                Margin = new System.Windows.Thickness(14, 10, 14, 12),
                Children = { T(L("Ton", "Sound"), 13, MacStyle.Label, FontWeights.SemiBold) },
            };
            // No change callback is given: the slider only displays.
            hudSlider = MacStyle.Slider(0, null, v => MacStyle.Sym("speaker",
                15, MacStyle.Secondary, v <= 0.001 ? 0 : v < 0.34 ? 1 : v < 0.67 ? 2 : 3), 272, 26);
            hudSlider.IsHitTestVisible = false; // display only - the menu slider controls the level
            hudSlider.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            col.Children.Add(hudSlider);
            var pane = MacStyle.Glass(col, 18, MacStyle.MenuTint, true, true, false);
            hudContent = new Border { Child = pane, Padding = new System.Windows.Thickness(14, 6, 14, 24) };
            hud.Content = hudContent;
            hudHide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            // When the timer fires, the content fades out over 260 ms; the window is hidden only
            // if opacity is still near 0, so a new call during the fade keeps it shown.
            hudHide.Tick += (s, e) =>
            {
                hudHide.Stop();
                var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(260));
                a.Completed += (s2, e2) => { if (hudContent.Opacity < 0.05) hud.Hide(); };
                hudContent.BeginAnimation(UIElement.OpacityProperty, a);
            };
        }
        // Muted shows as 0; a negative level is clamped to 0.
        int v = Audio.Muted ? 0 : Math.Max(0, Audio.Level);
        (hudSlider!.Tag as Action<double>)?.Invoke(v / 100.0);
        // A fade-in is needed when the HUD is hidden or has started fading out.
        bool firstShow = !hud.IsVisible || hudContent!.Opacity < 0.99;
        if (!hud.IsVisible) hud.Show();
        // Layout is forced so ActualWidth is valid before positioning.
        hud.UpdateLayout();
        var (_, t, r, _) = Work();
        // Right-aligned at the top of the work area with the same offsets as the menu popovers.
        hud.Left = r - hud.ActualWidth + 6;
        hud.Top = t - 1;
        if (firstShow)
            hudContent!.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        // Restarting the timer on every call keeps the HUD up while the volume keeps changing.
        hudHide!.Stop();
        hudHide.Start();
    }

    // ------- banner --------

    public static Window Banner(Notify.Item i)
    {
        // Banner window that does not take activation; the caller shows and positions it, and
        // Enter can slide it in.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Topmost = true, ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight,
            AllowsTransparency = true, Background = Brushes.Transparent,
            // A click anywhere on the banner opens the notification center.
            Cursor = System.Windows.Input.Cursors.Arrow,
        };
        MacStyle.Prepare(w);
        // The card is 350 wide with behind false passed to the glass.
        var card = Card(i, 350, behind: false);
        w.Content = new Border { Child = card, Padding = new System.Windows.Thickness(16, 6, 16, 22) };
        // Opening the notification center is deferred to the dispatcher; the zero-size anchor
        // keeps lastAnchor unchanged.
        w.MouseLeftButtonUp += (s, e) =>
            Application.Current.Dispatcher.BeginInvoke(() =>
                Toggle(Theme, "nc", new Rect(0, 0, 0, 0), null));
        return w;
    }

    // Slides a window's content in from the right edge.
    public static void Enter(Window w)
    {
        // Content that is not a FrameworkElement is left without animation.
        if (w.Content is not FrameworkElement fe) return;
        // Starts 380 px to the right and eases to its place over 420 ms.
        var tt = new TranslateTransform(380, 0);
        fe.RenderTransform = tt;
        tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(420)) { EasingFunction = MacStyle.OutQuint });
    }
}
