/*
 * Base window for the Mac look. The constructor sets size, colours, centred start, the icon and a
 * 52-px custom caption. The native handle exists only after SourceInitialized, so that handler
 * registers the handle with WindowTracker.OwnApps and MacApps and applies the DWM frame; Closed
 * removes both registrations with the same handle. Static helpers let subclasses reuse or open a
 * window (Single, Present) and build caption-clickable tool buttons, capsule toolbars and styled
 * list boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using WinMorph.Core;

namespace WinMorph.Shell;

/// <summary>
/// Shared frame for the Mac model: titleless window, 52-px titlebar,
/// rounded dark-bordered frame, pop-in on open.
/// </summary>
abstract class MacWindow : Window
{
    protected static bool De => Loc.De;
    /// <summary>
    /// Returns de when De is true, otherwise en, for example L("Datei", "File").
    /// </summary>
    protected static string L(string de, string en) => De ? de : en;

    // The one shared appearance for every native WinMorph Mac window.
    protected static readonly ShellTheme Theme = ShellThemes.For("macos");

    /// <summary>
    /// appName and iconKind are held only so MacApps.Register can receive them once the handle
    /// exists.
    /// </summary>
    private readonly string appName;
    private readonly string iconKind;
    /// <summary>
    /// Stays zero until SourceInitialized; Closed unregisters with whatever value it holds by then.
    /// </summary>
    private IntPtr hwnd;

    protected MacWindow(string title, string app, string icon, double w, double h)
    {
        Title = title;
        Width = w;
        Height = h;
        appName = app; iconKind = icon;
        MacStyle.Prepare(this);
        Background = Ui.B(0xFFFFFF);
        Foreground = Ui.B(MacStyle.Label);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = MacStyle.Own(icon);
        // With a 52-px caption, mouse presses in the top 52 px drag the window, so any control
        // placed there must be marked hit-test visible, as ToolButton and Capsule do.
        Chrome(this, 52);

        // Pad the content away from the screen edges while maximised (Settings-style).
        StateChanged += (s, e) => { if (Content is FrameworkElement fe) fe.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0); };
        // Deferred to SourceInitialized because WindowInteropHelper has no handle in the
        // constructor, and Frame needs that handle.
        SourceInitialized += (s, e) =>
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            WindowTracker.OwnApps.Add(hwnd);
            MacApps.Register(hwnd, appName, iconKind);
            Frame(this);                                 // rounded frame + border
        };
        Closed += (s, e) => { WindowTracker.OwnApps.Remove(hwnd); MacApps.Unregister(hwnd); };
        RenderGuard.Watch(this);
    }

    // Windows pass their own caption height so their toolbar stays reachable by mouse.
    public static void Chrome(Window w, double caption = 40) => WindowChrome.SetWindowChrome(w, new WindowChrome
    {
        CaptionHeight = caption,
        ResizeBorderThickness = new Thickness(6),
        GlassFrameThickness = new Thickness(0),
        CornerRadius = new CornerRadius(0),
        UseAeroCaptionButtons = false,
    });

    /// <summary>Rounded corners (Win 11), light border, caption colours.</summary>
    public static void Frame(Window w)
    {
        // Each DWM attribute below is passed by ref as a 4-byte int, matching the size argument of
        // 4.
        IntPtr h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        int c = 0xFFFFFF;             // caption = window white
        int text = 0x1F1D1D;          // dark caption text
        int border = 0xCCC9C9;        // light grey border
        int round = W32.DWMWCP_ROUND;
        W32.DwmSetWindowAttribute(h, W32.DWMWA_CAPTION_COLOR, ref c, 4);
        W32.DwmSetWindowAttribute(h, W32.DWMWA_TEXT_COLOR, ref text, 4);
        W32.DwmSetWindowAttribute(h, W32.DWMWA_BORDER_COLOR, ref border, 4);
        W32.DwmSetWindowAttribute(h, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
    }

    /// <summary>
    /// Reuses the window held in current if it is still loaded: it restores it from minimised,
    /// activates it, forces it to the foreground and returns it. A null or closed window is
    /// replaced by make(), which is stored back into the caller's field through ref and then shown
    /// with Present.
    /// </summary>
    protected static T Single<T>(ref T current, Func<T> make) where T : Window
    {
        if (current != null && current.IsLoaded)
        {
            if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
            current.Activate();
            // Activate alone may not bring the window in front of other applications, so
            // SetForegroundWindow is also called on its handle.
            W32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(current).Handle);
            return current;
        }
        var w = make();
        current = w;
        Present(w);
        return w;
    }

    protected static void Present(Window w)
    {
        w.Show();
        w.Activate();
        W32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(w).Handle);
        // The pop-in animates the content from its centre, given as the relative point (0.5, 0.5);
        // it runs only when the content is a FrameworkElement.
        if (w.Content is FrameworkElement fe) MacStyle.Pop(fe, new Point(0.5, 0.5));
    }

    // ---- shared 34 px ghost tool button — the one everyone's hover canon ----
    protected static Border ToolButton(string sym, Action click, string tip, double w = 34)
    {
        // A height of 30 with a corner radius of 15 gives a pill shape at any width; the width
        // defaults to 34.
        var b = new Border { Width = w, Height = 30, CornerRadius = new CornerRadius(15), Background = Brushes.Transparent,
            Child = MacStyle.Sym(sym, 15, MacStyle.Secondary), ToolTip = tip, Cursor = Cursors.Arrow };
        b.MouseEnter += (s, e) => b.Background = Ui.B(0x000000, 14);
        b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
        // Press darkens the button to alpha 30, and release returns it to the hover alpha 14
        // before click runs. Marking both events handled keeps them from reaching parent handlers.
        b.MouseLeftButtonDown += (s, e) => { b.Background = Ui.B(0x000000, 30); e.Handled = true; };
        b.MouseLeftButtonUp += (s, e) => { b.Background = Ui.B(0x000000, 14); e.Handled = true; click(); };
        // Without this, the button would sit inside the caption area and clicks would go to the
        // window chrome instead of the button.
        WindowChrome.SetIsHitTestVisibleInChrome(b, true);
        return b;
    }

    // ---- shared client toolbar capsule card — white + thin border + soft shadow ----
    protected static Border Capsule(params UIElement[] items)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var i in items) sp.Children.Add(i);
        // An alpha of 235 makes the white almost opaque, and a hairline border of alpha 22 plus a
        // faint downward shadow outline the capsule.
        var b = new Border { Child = sp, CornerRadius = new CornerRadius(17), Background = Ui.B(0xFFFFFF, 235), Padding = new Thickness(2), BorderBrush = Ui.B(0x000000, 22), BorderThickness = new Thickness(0.6), Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.10 }, VerticalAlignment = VerticalAlignment.Center };
        WindowChrome.SetIsHitTestVisibleInChrome(b, true);
        return b;
    }

    // ---- shared flat inset list (macOS source-list canon: plain, no card) ----
    //      selection = solid blue, unfocused = neutral grey (blue never lingers) ----
    public static ListBox List(bool stripes = false, double radius = 5)
    {
        var lb = new ListBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Extended, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Foreground = Ui.B(MacStyle.Label), FontFamily = MacStyle.Font,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(lb, ScrollBarVisibility.Disabled); // wrap, don't scroll sideways
        VirtualizingPanel.SetIsVirtualizing(lb, true);                                   // recycle rows — big lists stay instant
        VirtualizingPanel.SetVirtualizationMode(lb, VirtualizationMode.Recycling);
        // With AlternationCount 2, rows get AlternationIndex 0, 1, 0, 1 and so on, so the zebra
        // trigger below shades every second row.
        if (stripes) lb.AlternationCount = 2;
        var style = new Style(typeof(ListBoxItem));
        var tpl = new ControlTemplate(typeof(ListBoxItem));
        // The border is named "bd" so every trigger setter can target it by that name.
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        bd.SetValue(Border.PaddingProperty, new Thickness(8, 0, 8, 0));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(TextElement.ForegroundProperty, Ui.B(MacStyle.Label));
        bd.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        tpl.VisualTree = bd;
        if (stripes)
        {
            var zebra = new Trigger { Property = ItemsControl.AlternationIndexProperty, Value = 1 };   // Office ghost band
            zebra.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(0xF4F5F5), "bd"));
            tpl.Triggers.Add(zebra);
        }
        // Order matters: this trigger is added before the unfocused MultiTrigger, and later
        // triggers win. A selected row therefore shows blue with white text while the list has
        // focus and grey with the normal label colour when it does not.
        var sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(MacStyle.Blue), "bd"));
        sel.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White, "bd"));
        tpl.Triggers.Add(sel);
        var unfocused = new MultiTrigger();
        unfocused.Conditions.Add(new Condition(ListBoxItem.IsSelectedProperty, true));
        unfocused.Conditions.Add(new Condition(Selector.IsSelectionActiveProperty, false));
        unfocused.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(0xDCDCDE), "bd"));
        unfocused.Setters.Add(new Setter(TextElement.ForegroundProperty, Ui.B(MacStyle.Label), "bd"));
        tpl.Triggers.Add(unfocused);
        style.Setters.Add(new Setter(ListBoxItem.TemplateProperty, tpl));
        // Setting a null focus visual removes the dashed focus rectangle, leaving the selection
        // colours as the only highlight.
        style.Setters.Add(new Setter(ListBoxItem.FocusVisualStyleProperty, null));
        lb.ItemContainerStyle = style;
        return lb;
    }
}
