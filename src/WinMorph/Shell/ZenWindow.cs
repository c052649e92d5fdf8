/*
 * Gives the Zen tool windows a shared frame. The constructor replaces the OS frame with
 * WindowChrome and a 44-pixel caption band. On SourceInitialized it registers the native handle in
 * WindowTracker.OwnApps and sends the theme's frame colours and round corners to DWM, and on
 * Closed it removes that handle again. Subclasses pass their content to Body, which adds a custom
 * caption strip and stacks the Overlay grid above everything so Ask can show prompts inside the
 * window. Static helpers supply a rendered icon, single-instance activation, pill buttons, hinted
 * text fields and a styled list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using WinMorph.Core;

namespace WinMorph.Shell;

/// <summary>
/// Base window for the Zen shell: chromeless window with own caption buttons,
/// theme colour frame, and it tracks itself as a WinMorph tool window.
/// </summary>
abstract class ZenWindow : Window {
    /// <summary>
    /// Set only once SourceInitialized fires, and read again in Closed so the same handle leaves
    /// OwnApps; it stays IntPtr.Zero until then.
    /// </summary>
    IntPtr hwnd;
    protected static readonly ShellTheme Theme = ShellThemes.For("zen");
    protected static bool De => Loc.De;
    /// <summary>
    /// Picks the German text when Loc.De is true, otherwise the English one, e.g. L("Abbrechen",
    /// "Cancel").
    /// </summary>
    protected static string L(string de, string en) => De ? de : en;
    // inline overlay host (no OS dialog frame -> stays in the Zen look)
    protected readonly Grid Overlay = new() { Visibility = Visibility.Collapsed };

    protected ZenWindow(string title, string glyph, Color iconColor, double w, double h) {
        Title = title; Width = w; Height = h;
        FontFamily = ZenStyle.Family; FontSize = 13.5;
        Foreground = Ui.B(ZenStyle.Ink); Background = Ui.B(ZenStyle.Mist);
        // An empty implicit TextBlock style in the window's own resources is found before any
        // application-level implicit TextBlock style, so none of those reach text in this window.
        Resources[typeof(TextBlock)] = new Style(typeof(TextBlock));
        Resources.MergedDictionaries.Add(ZenStyle.ScrollBars);
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = AppIcon(glyph, iconColor);
        WindowChrome.SetWindowChrome(this, new WindowChrome {
            CaptionHeight = 44, ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false,
        });
        // Applies to whatever FrameworkElement is Content when the state changes, which after Body
        // is the host grid: 7-pixel inset when maximised, zero when restored.
        StateChanged += (s, e) => { if (Content is FrameworkElement f) f.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0); };
        SourceInitialized += (s, e) => {
            hwnd = new WindowInteropHelper(this).Handle;
            WindowTracker.OwnApps.Add(hwnd);
            var fc = Theme.Frame;
            // DWM expects a COLORREF laid out as 0x00BBGGRR, so blue goes to bits 16–23 and red
            // stays in the low byte; R=0x10, G=0x20, B=0x30 gives 0x302010.
            int cap = fc.Caption.B << 16 | fc.Caption.G << 8 | fc.Caption.R;
            int txt = fc.Text.B << 16 | fc.Text.G << 8 | fc.Text.R;
            int bor = fc.Border.B << 16 | fc.Border.G << 8 | fc.Border.R;
            int round = W32.DWMWCP_ROUND;
            // Each attribute is passed as a 4-byte int by reference, matching the size argument.
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_CAPTION_COLOR, ref cap, 4);
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_TEXT_COLOR, ref txt, 4);
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_BORDER_COLOR, ref bor, 4);
            W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
        };
        Closed += (s, e) => WindowTracker.OwnApps.Remove(hwnd);
        RenderGuard.Watch(this);
    }

    /// <summary>The pane content: own caption strip (icon + caption buttons) + content.</summary>
    protected void Body(UIElement content) {
        var root = new DockPanel();
        // caption strip
        var cap = new DockPanel { Height = 44, Margin = new Thickness(14, 0, 8, 0) };
        // Builds one round 30-pixel caption button. Handled stops the click from bubbling further.
        // Chrome hit-testing must be enabled because the button sits inside the CaptionHeight
        // band, where clicks would otherwise drag the window.
        Border Cap(string g, string tip, Action a, Color hover) {
            var b = new Border {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = Cursors.Hand, ToolTip = tip,
                Child = Ui.Glyph(g, 10, ZenStyle.Ink),
            };
            ZenStyle.Press(b, Ui.C(0xFFFFFF, 120), hover);
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; a(); };
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            return b;
        }
        var winbtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        winbtns.Children.Add(Cap("\uE921", L("Minimieren", "Minimise"), () => WindowState = WindowState.Minimized, Ui.C(0xFFFFFF, 230)));
        var maxGlyph = Cap("\uE922", L("Maximieren", "Maximise"), () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized, Ui.C(0xFFFFFF, 230));
        winbtns.Children.Add(maxGlyph);
        // Keeps the maximise glyph in step with the state, including changes made by
        // double-clicking or snapping. The cast relies on Ui.Glyph having produced a TextBlock as
        // the Border's child.
        StateChanged += (s, e) => ((TextBlock)maxGlyph.Child).Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        var close = Cap("\uE8BB", L("Schließen", "Close"), Close, Ui.A(ZenStyle.Momiji, 210));
        // Text turns white while the pointer is over the close button's Momiji hover fill and
        // returns to Ink when it leaves.
        close.MouseEnter += (s, e) => ((TextBlock)close.Child).Foreground = Brushes.White;
        close.MouseLeave += (s, e) => ((TextBlock)close.Child).Foreground = Ui.B(ZenStyle.Ink);
        winbtns.Children.Add(close);
        DockPanel.SetDock(winbtns, Dock.Right);
        cap.Children.Add(winbtns);
        // Reuses the bitmap that AppIcon rendered into Icon in the constructor.
        var icon = new Image { Source = Icon, Width = 20, Height = 20, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(icon, Dock.Left);
        cap.Children.Add(icon);
        var cap_txt = Txt(Title, 13.5, ZenStyle.Ink, FontWeights.SemiBold);
        // The binding replaces the initial text so later Title changes by subclasses show up in
        // the caption.
        cap_txt.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = this });
        cap.Children.Add(cap_txt);
        DockPanel.SetDock(cap, Dock.Top);
        root.Children.Add(cap);
        // The caption is docked to the top and added first, and the content is added last, so it
        // fills the remaining space.
        root.Children.Add(content);
        var host = new Grid();
        host.Children.Add(ZenStyle.Pane(root, 0, 205));
        // Overlay shares the grid cell with the pane and is added after it, so it draws on top and
        // covers the whole window when visible.
        host.Children.Add(Overlay);
        Content = host;
    }

    /// <summary>
    /// Renders the icon off-screen. The grid is never in a visual tree, so Measure and Arrange must
    /// run by hand or the bitmap comes out empty. The gradient at 90 degrees runs from the colour
    /// mixed 25% toward white at the top down to the plain colour. Freeze makes the result
    /// immutable.
    /// </summary>
    static ImageSource AppIcon(string glyph, Color c) {
        var g = new Grid { Width = 64, Height = 64 };
        g.Children.Add(new Ellipse { Fill = new LinearGradientBrush(Applier.Mix(c, Colors.White, .25), c, 90) });
        g.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 30, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        g.Measure(new Size(64, 64)); g.Arrange(new Rect(0, 0, 64, 64));
        var rtb = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(g); rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Keeps one live window per caller-owned field. A still-loaded window is restored from
    /// minimised and brought to the front. Otherwise, such as after it was closed, make builds a
    /// new one, which is shown, focused and given an opening ripple, and the field is overwritten.
    /// </summary>
    protected static T Single<T>(ref T current, Func<T> make) where T : Window {
        if (current != null && current.IsLoaded) {
            if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
            current.Activate(); W32.SetForegroundWindow(new WindowInteropHelper(current).Handle);
            return current;
        }
        current = make(); current.Show(); current.Activate(); W32.SetForegroundWindow(new WindowInteropHelper(current).Handle);
        if (current.Content is FrameworkElement f) ZenStyle.Ripple(f, new Point(.5, .5), 380);
        return current;
    }

    protected static TextBlock Txt(string s, double size, Color c, FontWeight? w = null) => ZenStyle.Text(s, size, c, w);

    /// <summary>
    /// Rounded button that fires its action on left-button release. Primary pills use a Pond fill
    /// with white text; others use translucent white with Ink text.
    /// </summary>
    protected static Border Pill(string text, Action a, bool primary = false, string glyph = null) {
        var t = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 6, 14, 7) };
        if (glyph != null) { var g = Ui.Glyph(glyph, 13, primary ? Colors.White : ZenStyle.Pond); g.Margin = new Thickness(0, 0, 7, 0); t.Children.Add(g); }
        t.Children.Add(Txt(text, 13, primary ? Colors.White : ZenStyle.Ink, FontWeights.SemiBold));
        var b = new Border { Child = t, CornerRadius = new CornerRadius(16), Cursor = Cursors.Hand };
        ZenStyle.Press(b, primary ? ZenStyle.Pond : Ui.C(0xFFFFFF, 170), primary ? ZenStyle.PondDeep : Ui.C(0xFFFFFF, 235));
        b.MouseLeftButtonUp += (s, e) => { e.Handled = true; a(); };
        return b;
    }

    // ---- shared controls ------------------------------------------------
    protected static (Border box, TextBox box_tb) Field(string hint, double width = 0, string glyph = null) {
        // Returns the outer border for layout and the TextBox for reading and writing text.
        var tb = new TextBox {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            FontFamily = ZenStyle.Family, FontSize = 13.5, Foreground = Ui.B(ZenStyle.Ink),
            CaretBrush = Ui.B(ZenStyle.Pond), VerticalContentAlignment = VerticalAlignment.Center,
        };
        var hintTb = Txt(hint, 13.5, ZenStyle.Ink2);
        // The hint lies under the transparent TextBox in the same cell, and turning off its
        // hit-testing lets clicks reach the box.
        hintTb.IsHitTestVisible = false;
        hintTb.Margin = new Thickness(3, 0, 0, 0);
        // Hides the hint only once text exists. Setting Text in code also raises TextChanged, so
        // prefilled fields hide it too.
        tb.TextChanged += (s, e) => hintTb.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var stack = new Grid();
        stack.Children.Add(hintTb);
        stack.Children.Add(tb);
        var row = new DockPanel();
        if (glyph != null) {
            var gi = Ui.Glyph(glyph, 14, ZenStyle.Pond);
            gi.Margin = new Thickness(0, 0, 9, 0);
            DockPanel.SetDock(gi, Dock.Left);
            row.Children.Add(gi);
        }
        row.Children.Add(stack);
        var box = new Border {
            Child = row,
            CornerRadius = new CornerRadius(17), Background = Ui.B(0xFFFFFF, 185),
            Padding = new Thickness(14, 6, 14, 6), BorderThickness = new Thickness(1.5),
            BorderBrush = Ui.B(Ui.A(ZenStyle.Pond, 0)), Height = 34,
        };
        if (width > 0) box.Width = width;
        // Focus only changes the border's alpha from 0 to 150 while the thickness stays 1.5, so
        // the layout does not shift.
        tb.GotKeyboardFocus += (s, e) => box.BorderBrush = Ui.B(Ui.A(ZenStyle.Pond, 150));
        tb.LostKeyboardFocus += (s, e) => box.BorderBrush = Ui.B(Ui.A(ZenStyle.Pond, 0));
        return (box, tb);
    }

    /// <summary>
    /// Shows a modal-looking prompt in Overlay. done receives the text on OK or Enter, and null on
    /// Cancel or Escape.
    /// </summary>
    protected void Ask(string title, string value, Action<string> done) {
        var card = new StackPanel { Margin = new Thickness(22, 18, 22, 18), Children = { Txt(title, 16, ZenStyle.Ink, FontWeights.SemiBold) } };
        var field = Field("", 320);
        field.box.Margin = new Thickness(0, 12, 0, 14);
        field.box_tb.Text = value ?? "";
        card.Children.Add(field.box);
        var resp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = Pill(L("Abbrechen", "Cancel"), () => Done(null));
        cancel.Margin = new Thickness(0, 0, 8, 0);
        resp.Children.Add(cancel);
        resp.Children.Add(Pill("OK", () => Done(field.box_tb.Text), true));
        card.Children.Add(resp);
        field.box_tb.KeyDown += (s, e) => {
            if (e.Key == Key.Return) { e.Handled = true; Done(field.box_tb.Text); }
            else if (e.Key == Key.Escape) { e.Handled = true; Done(null); }
        };
        // Clears the overlay before calling back, so the callback may open another Ask without
        // losing it.
        void Done(string r) {
            Overlay.Visibility = Visibility.Collapsed;
            Overlay.Children.Clear();
            done(r);
        }
        var scrim = ZenStyle.Pane(card, 22, 215, true);
        scrim.HorizontalAlignment = HorizontalAlignment.Center;
        scrim.VerticalAlignment = VerticalAlignment.Center;
        // Removes any earlier prompt, so only one is shown at a time.
        Overlay.Children.Clear();
        // Dim layer that fills the window; its background makes it hit-testable, so clicks no
        // longer reach the pane beneath.
        Overlay.Children.Add(new Border { Background = Ui.B(Ui.A(ZenStyle.PondDeep, 40)) });
        Overlay.Children.Add(scrim);
        Overlay.Visibility = Visibility.Visible;
        ZenStyle.Ripple(scrim, new Point(.5, .5), 320);
        // Deferred to Input priority so the newly visible overlay can take focus.
        Dispatcher.BeginInvoke(new Action(() => {
            field.box_tb.Focus();
            // Selects the name before the last dot. "report.txt" gives dot 6 and selects "report";
            // ".env" gives 0 and "notes" gives -1, and both select everything.
            int dot = field.box_tb.Text.LastIndexOf('.');
            field.box_tb.Select(0, dot > 0 ? dot : field.box_tb.Text.Length);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>A themed selectable list (single-lane rows).</summary>
    protected static ListBox ZenList() {
        // Extended selection allows Ctrl and Shift multi-select. Rows stretch to full width
        // because horizontal scrolling is disabled, and Recycling reuses item containers while
        // scrolling.
        var list = new ListBox {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Extended,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        var style = new Style(typeof(ListBoxItem));
        var tpl = new ControlTemplate(typeof(ListBoxItem));
        // Named "bd" so the trigger setters below can target the border through TargetName.
        var b = new FrameworkElementFactory(typeof(Border), "bd");
        b.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        b.SetValue(Border.PaddingProperty, new Thickness(10, 5, 10, 5));
        b.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
        b.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        b.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        tpl.VisualTree = b;
        var tHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        tHover.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(0xFFFFFF, 120), "bd"));
        var tSel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        tSel.Setters.Add(new Setter(Border.BackgroundProperty, Ui.B(Ui.A(ZenStyle.Pond, 48)), "bd"));
        // The selection trigger is added after hover, so a selected row under the pointer shows
        // the selection colour.
        tpl.Triggers.Add(tHover);
        tpl.Triggers.Add(tSel);
        style.Setters.Add(new Setter(ListBoxItem.TemplateProperty, tpl));
        // A null focus visual removes the dashed keyboard-focus rectangle around items.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        list.ItemContainerStyle = style;
        return list;
    }
}
