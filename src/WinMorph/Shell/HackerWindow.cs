/*
 * Base class for the terminal-styled tool windows: the constructor sets up the black background,
 * Consolas text in the accent colour and, once a native handle exists, the dark DWM caption, while
 * subclasses build their layout from the protected factories (Text, Input, Btn, List) and fill the
 * list with Row items. The window handle is kept in WindowTracker.OwnApps from SourceInitialized
 * until Closed. Fit and Size format fixed-width columns, and Single keeps at most one live
 * instance per caller-held field.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinMorph.Core;

namespace WinMorph.Shell;

/// <summary>Monochrome terminal window shared by every hacker-mode module: Consolas text in the theme accent on
/// black, with a dark DWM caption.</summary>
internal abstract class HackerWindow : Window
{
    protected readonly ShellTheme t;
    protected readonly TextBlock status;
    /// <summary>
    /// Stays zero until SourceInitialized runs, because WPF creates the native handle only then;
    /// the Closed handler removes whatever value this holds.
    /// </summary>
    IntPtr hwnd;
    protected Color G => t.Accent; protected Color D => t.BarFgDim;
    protected static readonly FontFamily Mono = new("Consolas");
    protected static bool De => Loc.De;
    protected static string L(string de, string en) => De ? de : en;

    protected HackerWindow(ShellTheme theme, string title, double w, double h)
    {
        t = theme; Title = title; Width = w; Height = h; MinWidth = 560; MinHeight = 340;
        Background = Ui.B(0x050505); Foreground = Ui.B(G); FontFamily = Mono; FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true; TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/WinMorph.ico")); } catch { }

        // Created here but not added to any panel; a subclass must place it in its own layout to
        // make it visible.
        status = Text("", D, 13);
        status.Margin = new Thickness(10, 4, 10, 6);

        SourceInitialized += (_, _) =>
        {
            hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            WindowTracker.OwnApps.Add(hwnd);
            // DWM expects a COLORREF laid out as 0x00BBGGRR, so the channels are packed in
            // reverse; an accent of R=0x33, G=0xFF, B=0x66 becomes 0x66FF33.
            int dark = 1, round = 1, capGrey = 0x0A0A0A, capRgb = G.B << 16 | G.G << 8 | G.R;
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_CAPTION_COLOR, ref capGrey, 4);
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_TEXT_COLOR, ref capRgb, 4);
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
        };
        // Removes the same handle that SourceInitialized added, so the tracker set does not keep
        // handles of closed windows.
        Closed += (_, _) =>
            WindowTracker.OwnApps.Remove(hwnd);
        RenderGuard.Watch(this);
    }

    protected TextBlock Text(string s, Color c, double size = 13) => new()
    {
        Text = s, Foreground = Ui.B(c), FontFamily = Mono, FontSize = size,
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    protected TextBox Input() => new()
    {
        Background = Ui.B(0x000000), Foreground = Ui.B(G), CaretBrush = Ui.B(G), SelectionBrush = Ui.B(Ui.A(G, 120)),
        BorderBrush = Ui.B(Ui.A(G, 90)), BorderThickness = new Thickness(0, 0, 0, 1),
        FontFamily = Mono, FontSize = 13, Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>Terminal command button: bordered in the theme color, fills + inverts on hover.</summary>
    protected Border Btn(string text, Action a)
    {
        var label = Text("[ " + text + " ]", G);
        var b = Ui.Click(label, a, G, padding: new Thickness(2));
        // Only the label colour is switched here, to black on enter and back to the accent on
        // leave; any hover background comes from Ui.Click.
        b.MouseEnter += (_, _) => label.Foreground = Brushes.Black;
        b.MouseLeave += (_, _) => label.Foreground = Ui.B(G);
        b.Margin = new Thickness(0, 0, 6, 0); b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    protected ListBox List()
    {
        ListBox l = new() { Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0) };
        ScrollViewer.SetHorizontalScrollBarVisibility(l, ScrollBarVisibility.Disabled);
        // Recycling virtualization reuses item containers, so long lists of Row objects stay cheap
        // to scroll.
        VirtualizingPanel.SetIsVirtualizing(l, true); VirtualizingPanel.SetVirtualizationMode(l, VirtualizationMode.Recycling);
        FrameworkElementFactory fe = new(typeof(TextBlock));
        // The item template binds by property name, so items must expose Text and Fg properties,
        // which Row does.
        fe.SetBinding(TextBlock.TextProperty, new Binding("Text"));
        fe.SetBinding(TextBlock.ForegroundProperty, new Binding("Fg"));
        fe.SetValue(TextBlock.FontFamilyProperty, Mono);
        fe.SetValue(TextBlock.FontSizeProperty, 13.0);
        fe.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        l.ItemTemplate = new DataTemplate { VisualTree = fe };
        ControlTemplate ct = new(typeof(ListBoxItem));
        FrameworkElementFactory bd = new(typeof(Border), "bd");
        bd.SetValue(Border.PaddingProperty, new Thickness(10, 1, 10, 1));
        bd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        bd.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        ct.VisualTree = bd;
        // Both triggers target the border named "bd". The selection trigger is added after the
        // hover trigger, so when an item is both hovered and selected, the stronger selection tint
        // wins.
        Trigger hover = new() { Property = ListBoxItem.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(Ui.A(G, 22)), "bd"));
        Trigger sel = new() { Property = ListBoxItem.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(Ui.A(G, 70)), "bd"));
        ct.Triggers.Add(hover); ct.Triggers.Add(sel);
        Style st = new(typeof(ListBoxItem));
        st.Setters.Add(new Setter(Control.TemplateProperty, ct));
        // A null focus visual style removes the dashed keyboard-focus rectangle around items.
        st.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        l.ItemContainerStyle = st;
        return l;
    }

    /// <summary>
    /// Item type for List(). Text and Fg are properties so the template bindings can reach them;
    /// Tag is a plain field, so it cannot be bound and only carries a payload for code that reads
    /// the selected item.
    /// </summary>
    protected sealed class Row
    {
        public string Text { get; set; }
        public Brush Fg { get; set; }
        public object? Tag;
    }

    /// <summary>
    /// Pads or cuts to exactly n characters. Null gives n spaces, a short string is padded on the
    /// right, and a longer one keeps n-1 characters plus "~": Fit("explorer.exe", 8) gives
    /// "explore~".
    /// </summary>
    protected static string Fit(string? s, int n) => s == null ? new string(' ', n) : s.Length <= n ? s.PadRight(n) : s.Substring(0, n - 1) + "~";

    /// <summary>
    /// Picks the largest unit the value reaches, using binary thresholds: 1536 gives "1.5 K",
    /// 3221225472 gives "3.00 G", and 512 gives "512 B".
    /// </summary>
    protected static string Size(long b) => b >= 1 << 30 ? (b / (double)(1 << 30)).ToString("0.00") + " G" : b >= 1 << 20 ? (b / (double)(1 << 20)).ToString("0.0") + " M" : b >= 1024 ? (b / 1024.0).ToString("0.0") + " K" : b + " B";

    protected static T Single<T>(ref T? current, Func<T> make) where T : Window
    {
        // A loaded instance is restored if minimized and brought forward instead of being
        // duplicated; otherwise make() builds a new window and it is stored back through the ref.
        if (current is { IsLoaded: true })
        {
            if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
            current.Activate();
            return current;
        }
        var w = make(); current = w; w.Show();
        // SetForegroundWindow is called on the new handle in addition to Activate, to push the
        // window to the front when it is opened.
        w.Activate(); W32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(w).Handle);
        return w;
    }
}
