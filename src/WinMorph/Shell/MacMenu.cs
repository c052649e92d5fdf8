/*
 * Three borderless, top-most WPF popup windows live here: a single-instance context menu, an alert
 * card and a theme-coloured menu. MacMenu.Show closes any menu held in the static open field. It
 * shows the new window off-screen to measure it, clamps it to the work area of the monitor under
 * the anchor point, and activates it. Mouse and keyboard handlers route through Hot and Choose,
 * and Dismiss clears the static state. MacAlert builds a card with optional text, a password or
 * text field and a row of buttons, where Return runs the primary button and Escape the first other
 * one. MiniMenu.Show hands off to MacMenu for the "macos" theme and otherwise builds its own list,
 * placed at the cursor once loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WinMorph.Shell;

// NSMenu-style context menu: one menu at a time, keyboard-navigable, top-most,
// dismissed by deactivation / Escape / showing another menu.
internal sealed class MacMenu : Window
{
    /// <summary>
    /// One menu entry. A Text of "-" makes it a separator, whatever its other fields, and Header
    /// makes it a non-clickable title line.
    /// </summary>
    internal sealed class Item
    {
        public static Item Sep => new() { Text = "-" };
        /// <summary>
        /// A header is rendered as plain secondary-coloured text with no row, so it never enters
        /// rows and keyboard navigation cannot land on it.
        /// </summary>
        public static Item Title(string t) => new() { Text = t, Header = true, Enabled = false };
        public string Text;
        public string Shortcut;
        public Action Run;
        public bool Checked;
        public bool Header;
        /// <summary>
        /// Disabled items are drawn in the tertiary colour and get no mouse handlers, and Next
        /// skips them during keyboard navigation.
        /// </summary>
        public bool Enabled = true;
        public ImageSource Icon;
    }

    /// <summary>
    /// Holds the one live menu. Show replaces it, and Dismiss clears it only while it still points
    /// to the dismissing menu, so an older menu fading out cannot wipe a newer one.
    /// </summary>
    static MacMenu open;
    public static MacMenu Current => open;

    /// <summary>
    /// The key is kept as MenuKey and copied into ClosedKey on dismissal. alignRight anchors the
    /// menu's right edge at the point instead of its left edge.
    /// </summary>
    public static MacMenu Show(IList<Item> items, Point screenDip, string key = null, bool alignRight = false, double minWidth = 0)
    {
        // The previous menu closes instantly, without its fade, before the new one is registered.
        open?.Dismiss(true);
        var win = new MacMenu(items, minWidth) { MenuKey = key };
        open = win;
        // The window starts far off-screen so it can be shown and sized by SizeToContent before
        // its real position is computed.
        win.Left = -20000;
        win.Top = -20000;
        win.Show();
        win.UpdateLayout();
        // The DIP point is scaled to physical pixels with the primary monitor's factor to find the
        // monitor. That monitor's rectangles are then divided by its own factor sc to get back to
        // DIPs.
        var m = W32.Monitor(W32.MonitorFromPoint(new W32.POINT { X = (int)(screenDip.X * Scale()), Y = (int)(screenDip.Y * Scale()) }, W32.MONITOR_DEFAULTTONEAREST), out var sc);
        double right = m.rcWork.Right / sc, bottom = m.rcWork.Bottom / sc;
        // The top limit uses the monitor's top edge rather than the work area's, while the other
        // three edges use the work area.
        double left = m.rcWork.Left / sc, top = m.rcMonitor.Top / sc;
        // Example: X=500 with a 200-wide menu gives x=494 normally, or 306 with alignRight, so the
        // right edge sits at 506.
        double x = alignRight ? screenDip.X - win.ActualWidth + 6 : screenDip.X - 6;
        double y = screenDip.Y - 4;
        // Min keeps the right edge inside the work area, and Max keeps the left edge inside, so
        // Max wins when the menu is wider than the area. Example: right=1920, width 200, x=1800
        // gives Left=1720.
        win.Left = Math.Max(left, Math.Min(x, right - win.ActualWidth));
        win.Top = Math.Max(top, Math.Min(y, bottom - win.ActualHeight));
        // Activating and forcing the foreground is what lets Deactivated fire when the user clicks
        // elsewhere, and that event dismisses the menu.
        win.Activate();
        W32.SetForegroundWindow(new WindowInteropHelper(win).Handle);
        return win;
    }
    /// <summary>
    /// Returns the scale factor that W32.PrimaryMonitor reports for the primary monitor.
    /// </summary>
    static double Scale() { W32.PrimaryMonitor(out var s); return s; }

    /// <summary>
    /// The cursor is converted from pixels to DIPs and offset by 4. Combined with Show's -6 and -4,
    /// this puts the menu's left edge 2 DIPs left of the cursor and its top at the cursor.
    /// </summary>
    public static MacMenu AtCursor(List<Item> items)
    {
        W32.GetCursorPos(out var p);
        double s = Scale();
        return Show(items, new Point(p.X / s + 4, p.Y / s + 4));
    }

    public string MenuKey;
    /// <summary>
    /// These are written only by Dismiss, on the menu that was current, and record when the last
    /// menu closed and which key it carried.
    /// </summary>
    public static DateTime ClosedAt;
    public static string ClosedKey;

    /// <summary>
    /// Holds one entry per clickable item. Separators and headers go into the panel but not here,
    /// so hot, Choose and Next index this list, not the panel.
    /// </summary>
    readonly List<(Border row, Item item, TextBlock label, TextBlock hint, FrameworkElement dot)> rows = new();

    MacMenu(IList<Item> items, double minWidth)
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Topmost = true; AllowsTransparency = true; Background = Brushes.Transparent; SizeToContent = SizeToContent.WidthAndHeight;
        MacStyle.Prepare(this); MacStyle.ToolWindow(this); RenderGuard.Watch(this);

        // If any item is checked, every row reserves a 12-wide checkmark slot, hidden rather than
        // collapsed, so all labels line up. The row's left padding then shrinks from 10 to 6.
        bool anyCheck = items.Any(i => i.Checked);
        var panel = new StackPanel { Margin = new Thickness(5), MinWidth = Math.Max(minWidth, 180) };

        foreach (var item in items)
        {
            if (item.Text == "-") { panel.Children.Add(new Border { Height = 1, Background = Ui.B(MacStyle.Line), Margin = new Thickness(9, 5, 9, 5) }); continue; }
            if (item.Header)
            {
                var h = MacStyle.Text(item.Text, 11.5, MacStyle.Secondary, FontWeights.SemiBold);
                h.Margin = new Thickness(10, 4, 10, 2);
                panel.Children.Add(h);
                continue;
            }
            // Children are added in DockPanel order: the left check, the right-docked shortcut,
            // then the left icon. The label comes last so LastChildFill gives it the remaining
            // width.
            var dock = new DockPanel { Height = 22, LastChildFill = true };
            FrameworkElement dot = null;
            if (anyCheck)
            {
                dot = MacStyle.Sym("checkmark", 12, MacStyle.Label, -1, 1);
                dot.Width = 12;
                dot.Margin = new Thickness(0, 0, 5, 0);
                dot.Visibility = item.Checked ? Visibility.Visible : Visibility.Hidden;
                DockPanel.SetDock(dot, Dock.Left);
                dock.Children.Add(dot);
            }
            TextBlock hint = null;
            if (!string.IsNullOrEmpty(item.Shortcut))
            {
                hint = MacStyle.Text(item.Shortcut, 13, item.Enabled ? MacStyle.Secondary : MacStyle.Tertiary);
                hint.Margin = new Thickness(28, 0, 0, 0);
                DockPanel.SetDock(hint, Dock.Right); dock.Children.Add(hint);
            }
            if (item.Icon != null)
            {
                var ic = Ui.Img(item.Icon, 16);
                ic.Margin = new Thickness(0, 0, 7, 0);
                DockPanel.SetDock(ic, Dock.Left); dock.Children.Add(ic);
            }
            var lb = MacStyle.Text(item.Text, 13, item.Enabled ? MacStyle.Label : MacStyle.Tertiary);
            dock.Children.Add(lb);

            var row = new Border { Child = dock, CornerRadius = new CornerRadius(6), Padding = new Thickness(anyCheck ? 6 : 10, 0, 10, 0), Background = Brushes.Transparent };
            // Each row's handlers capture its own index into rows.
            int idx = rows.Count;
            rows.Add((row, item, lb, hint, dot));
            if (item.Enabled)
            {
                row.MouseEnter += (_, _) => Hot(idx);
                // The hot row is cleared only if it is still this row, so a keyboard move to
                // another row is not undone by the mouse leaving.
                row.MouseLeave += (_, _) => { if (hot == idx) Hot(-1); };
                row.MouseLeftButtonUp += (_, e) => { e.Handled = true; Choose(idx); };
            }
            panel.Children.Add(row);
        }

        var glass = MacStyle.Glass(panel, 11, MacStyle.MenuTint, true, true);
        // The outer padding leaves room for the glass card's shadow, which makes the window larger
        // than the visible card.
        Content = new Border { Child = glass, Padding = new Thickness(14, 8, 14, 22), Background = Brushes.Transparent }; // shadow margin
        Deactivated += (_, _) => Dismiss(false);
        PreviewKeyDown += OnKey;
        // The fade-in targets Content, and Dismiss fades the same element out.
        Loaded += (_, _) => ((FrameworkElement)Content).BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)));
    }

    /// <summary>
    /// Index into rows of the highlighted row, with -1 meaning none.
    /// </summary>
    int hot = -1;
    /// <summary>
    /// Restores the old row's normal colours, then highlights the new one. An out-of-range index
    /// such as -1 from Next only clears the highlight.
    /// </summary>
    void Hot(int i)
    {
        if (hot >= 0 && hot < rows.Count)
        {
            var old = rows[hot];
            old.row.Background = Brushes.Transparent;
            old.label.Foreground = Ui.B(MacStyle.Label);
            if (old.hint != null) old.hint.Foreground = Ui.B(MacStyle.Secondary);
            Recolor(old.dot, MacStyle.Label);
        }
        hot = i;
        if (hot >= 0 && hot < rows.Count)
        {
            var r = rows[hot];
            r.row.Background = Ui.B(MacStyle.Blue);
            r.label.Foreground = Brushes.White;
            if (r.hint != null) r.hint.Foreground = Ui.B(0xFFFFFF, 220);
            Recolor(r.dot, Colors.White);
        }
    }

    /// <summary>
    /// Acts only when the symbol is a Viewbox holding a Canvas, which also covers a null dot. Only
    /// Path strokes and fills that are already set get recoloured, so unpainted parts stay
    /// unpainted.
    /// </summary>
    static void Recolor(FrameworkElement sym, System.Windows.Media.Color c)
    {
        if (sym is not Viewbox { Child: Canvas canvas }) return;
        foreach (var p in canvas.Children.OfType<System.Windows.Shapes.Path>())
        {
            if (p.Stroke != null) p.Stroke = Ui.B(c);
            if (p.Fill != null) p.Fill = Ui.B(c);
        }
    }

    /// <summary>
    /// Prevents a second click or keypress during the blink from running an action twice.
    /// </summary>
    bool chosen;
    void Choose(int i)
    {
        if (chosen) return;
        chosen = true;
        var it = rows[i].item;
        var row = rows[i].row;
        // Native blink: the chosen row blinks off before the menu disappears.
        var blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
        // Two 70 ms ticks: the first removes the highlight, and the second stops the timer, starts
        // the fading dismissal and runs the action. The action therefore runs after open has been
        // cleared, and any exception it throws is swallowed.
        int n = 0;
        blink.Tick += (_, _) =>
        {
            if (++n == 1) { row.Background = Brushes.Transparent; rows[i].label.Foreground = Ui.B(MacStyle.Label); }
            else { blink.Stop(); Dismiss(false); try { it.Run?.Invoke(); } catch { } }
        };
        blink.Start();
    }

    void OnKey(object s, KeyEventArgs e)
    {
        // Steps from `from` in direction dir, wrapping, for at most rows.Count steps, and returns
        // -1 if no row is enabled or rows is empty. The double modulo keeps the result
        // non-negative, e.g. 4 rows, from 0, dir -1 gives (-1 % 4 + 4) % 4 = 3.
        int Next(int from, int dir)
        {
            for (int step = 1; step <= rows.Count; step++)
            {
                int n = ((from + dir * step) % rows.Count + rows.Count) % rows.Count;
                if (rows[n].item.Enabled) return n;
            }
            return -1;
        }
        switch (e.Key)
        {
            case Key.Escape: Dismiss(false); break;
            // Starting Down at -1 makes the first step land on index 0, and starting Up at
            // rows.Count makes it land on the last row.
            case Key.Down: Hot(Next(hot < 0 ? -1 : hot, 1)); break;
            case Key.Up: Hot(Next(hot < 0 ? rows.Count : hot, -1)); break;
            case Key.Return or Key.Space:
                if (hot >= 0) Choose(hot);
                break;
            // Neighbour is copied before the instant dismissal, then called with -1 for Left or +1
            // for Right.
            case Key.Left: if (Neighbour != null) { var n = Neighbour; Dismiss(true); n(-1); } break;
            case Key.Right: if (Neighbour != null) { var n = Neighbour; Dismiss(true); n(+1); } break;
            // Unlisted keys return without being marked handled, so they pass on unchanged.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Left and Right are still consumed when this is unset, but then they do nothing.
    /// </summary>
    public Action<int> Neighbour;

    /// <summary>
    /// Makes Dismiss run only once, even if deactivation arrives while the window is already
    /// closing.
    /// </summary>
    bool closing;
    /// <summary>
    /// Raised once, at the start of dismissal, before any fade.
    /// </summary>
    public event Action Closing2;
    public void Dismiss(bool instant = false)
    {
        if (closing) return;
        closing = true;
        if (open == this) { open = null; ClosedAt = DateTime.Now; ClosedKey = MenuKey; }
        Closing2?.Invoke();
        // Errors from Close are swallowed on both the instant path and the faded path.
        if (instant) { try { Close(); } catch { } return; }
        // Fades from the current opacity to 0 over 160 ms and closes the window when the animation
        // completes.
        var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        anim.Completed += (_, _) => { try { Close(); } catch { } };
        ((FrameworkElement)Content).BeginAnimation(OpacityProperty, anim);
    }
}

// Alert: an acrylic card with a scale-in pop, centred on screen.
internal sealed class MacAlert : Window
{
    /// <summary>
    /// At most one of these is set. A password field takes precedence when both password and input
    /// are requested.
    /// </summary>
    public PasswordBox Password;
    public TextBox Input;
    /// <summary>
    /// Buttons are laid out left to right in equal-width columns. The Primary flag selects the
    /// action that Return runs.
    /// </summary>
    public static MacAlert Ask(string title, string text, ImageSource icon,
        (string Label, Action Run, bool Primary)[] buttons, bool password = false, string input = null)
    {
        var w = new MacAlert(title, text, icon, buttons, password, input);
        w.Show();
        w.Activate();
        W32.SetForegroundWindow(new WindowInteropHelper(w).Handle);
        return w;
    }

    MacAlert(string title, string text, ImageSource icon,
        (string Label, Action Run, bool Primary)[] buttons, bool password, string input)
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Topmost = true; AllowsTransparency = true; Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MacStyle.Prepare(this); RenderGuard.Watch(this);

        var stack = new StackPanel { Width = 260, Margin = new Thickness(16, 20, 16, 16) };
        if (icon != null)
        {
            var ic = Ui.Img(icon, 64);
            ic.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            ic.Margin = new Thickness(0, 0, 0, 10);
            stack.Children.Add(ic);
        }
        var t1 = MacStyle.Text(title, 13, MacStyle.Label, FontWeights.Bold);
        t1.TextWrapping = TextWrapping.Wrap; t1.TextAlignment = System.Windows.TextAlignment.Center;
        t1.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        stack.Children.Add(t1);
        if (!string.IsNullOrEmpty(text))
        {
            var t2 = MacStyle.Text(text, 11.5, MacStyle.Label);
            t2.TextWrapping = TextWrapping.Wrap; t2.TextAlignment = System.Windows.TextAlignment.Center;
            t2.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            t2.Margin = new Thickness(0, 6, 0, 0); t2.LineHeight = 15;
            stack.Children.Add(t2);
        }
        Action primaryRun = null;
        // An empty input string still produces a text box, because only null means no field.
        if (password || input != null)
        {
            FrameworkElement box;
            if (password)
            {
                Password = new PasswordBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    FontSize = 13, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(0) };
                box = Password;
            }
            else
            {
                Input = new TextBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    FontSize = 13, FontFamily = MacStyle.Font, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Text = input, Padding = new Thickness(0) };
                box = Input;
            }
            // 26px focus-ring field.
            var field = new Border
            {
                Child = box, Height = 26, CornerRadius = new CornerRadius(7),
                Background = Ui.B(0xFFFFFF, 255),
                BorderBrush = Ui.B(Ui.A(MacStyle.Blue, 120)), BorderThickness = new Thickness(2.5),
                Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 14, 0, 0)
            };
            stack.Children.Add(field);
            // The text field's selection stops before the last dot. Example: "report.txt" gives
            // dot=6 and selects "report", while a leading dot (dot=0) or no dot (-1) selects
            // everything.
            Loaded += (_, _) =>
            {
                if (Password != null) Password.Focus();
                else
                {
                    Input.Focus();
                    int dot = Input.Text.LastIndexOf('.');
                    Input.Select(0, dot > 0 ? dot : Input.Text.Length);
                }
            };
        }

        var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Margin = new Thickness(0, 16, 0, 0) };
        Action cancel = null;
        // Every button closes the alert before running its own action.
        foreach (var (label, run, primary) in buttons)
        {
            var run2 = run;
            var b = MacStyle.Button(label, () => { Close(); run2?.Invoke(); }, primary);
            b.Margin = new Thickness(4, 0, 4, 0);
            row.Children.Add(b);
            // The last primary button becomes the Return action, and the first non-primary button
            // becomes the Escape action.
            if (primary) primaryRun = () => { Close(); run2?.Invoke(); };
            else if (cancel == null) cancel = () => { Close(); run2?.Invoke(); };
        }
        stack.Children.Add(row);

        Content = new Border
        {
            Child = MacStyle.Glass(stack, 18, Ui.C(0xF5F5F5, 238), true, true),
            Padding = new Thickness(30, 20, 30, 40), Background = Brushes.Transparent // shadow margin bottom
        };
        // With no non-primary button, Escape just closes the alert.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Return && primaryRun != null) { e.Handled = true; primaryRun(); }
            else if (e.Key == Key.Escape) { e.Handled = true; if (cancel != null) cancel(); else Close(); }
        };
        // Runs the card's pop animation on Content once the window has loaded.
        Loaded += (_, _) => MacStyle.Pop((FrameworkElement)Content, new Point(0.5, 0.45), 0.9, 220);
    }

    // Wrong-password feedback: shakes the card.
    public void ShakeIt() => MacStyle.Shake((UIElement)Content, 11);
}

// Context menu rendered in the palette of the currently active theme.
public sealed class MiniMenu : Window
{
    /// <summary>
    /// Any hover preview is closed first. The "macos" theme reuses MacMenu at the cursor, mapping
    /// "-" labels to separators, and other themes get this window, activated so deactivation can
    /// close it.
    /// </summary>
    public static void Show(ShellTheme t, IEnumerable<(string Label, Action Run)> items)
    {
        HoverPreview.CloseNow();
        if (t.Id == "macos") { MacMenu.AtCursor(items.Select(x => x.Item1 == "-" ? MacMenu.Item.Sep : new MacMenu.Item { Text = x.Item1, Run = x.Item2 }).ToList()); return; }
        var w = new MiniMenu(t, items);
        w.Show();
        w.Activate();
    }

    /// <summary>
    /// Makes Done close the window only once, since both deactivation and Escape call it.
    /// </summary>
    bool done;
    MiniMenu(ShellTheme t, IEnumerable<(string Label, Action Run)> items)
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Topmost = true; AllowsTransparency = true; Background = Brushes.Transparent; SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = new FontFamily(t.Font);

        Deactivated += (_, _) => Done();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Done(); };

        // Text-style themes get a black background, Consolas labels, an accent hover and square
        // corners. The Seven kind swaps in a fixed light palette, and the theme's menu background
        // otherwise loses its alpha.
        bool text = t.Btn == BtnStyle.Text, seven = t.Menu == MenuKind.Seven;
        var bg = seven ? Ui.C(0xF5F6F7) : Color.FromRgb(t.MenuBg.R, t.MenuBg.G, t.MenuBg.B);
        var fg = seven ? Ui.C(0x000000) : t.MenuFg;
        var hover = seven ? Ui.C(0xDBE9F9) : Ui.A(t.Accent, 90);
        Color hoverFg = fg;

        // Zen context menu: translucent light pane, dark ink.
        bool zen = t.Id == "zen";
        // Zen overrides the colours and font after the palette is chosen. Its background comes
        // from ZenStyle.Pane, so bg is unused for it.
        if (zen)
        {
            fg = ZenStyle.Ink;
            hover = Ui.C(0xFFFFFF, 150);
            hoverFg = ZenStyle.Ink;
            FontFamily = ZenStyle.Family;
        }
        var panel = new StackPanel { Margin = new Thickness(zen ? 8 : 4), MinWidth = zen ? 200 : 180 };
        foreach (var (label, run) in items)
        {
            if (label == "-")
            {
                // The separator takes the foreground colour at alpha 30 for zen or 50 otherwise.
                panel.Children.Add(new Border { Height = 1, Background = Ui.B(Ui.A(fg, zen ? (byte)30 : (byte)50)), Margin = new Thickness(6, 3, 6, 3) });
                continue;
            }
            var r = run;
            var tb = new TextBlock { Text = label, FontSize = zen ? 13.5 : 12.5, Foreground = Ui.B(fg), Margin = new Thickness(zen ? 12 : 10, 0, 24, 0) };
            if (text) tb.FontFamily = new FontFamily("Consolas");
            // Each entry closes the menu before running its action.
            var b = Ui.Click(tb, () => { Done(); r(); },
                text ? t.Accent : hover, null, new CornerRadius(text ? 0 : zen ? 12 : 4), new Thickness(0, zen ? 8 : 6, 0, zen ? 8 : 6));
            if (text)
            {
                // Text-style entries turn black when hovered.
                b.MouseEnter += (_, _) => tb.Foreground = Ui.B(0x000000, 255);
                b.MouseLeave += (_, _) => tb.Foreground = Ui.B(fg);
            }
            else
            {
                b.MouseEnter += (_, _) => tb.Foreground = Ui.B(hoverFg);
                b.MouseLeave += (_, _) => tb.Foreground = Ui.B(fg);
            }
            panel.Children.Add(b);
        }
        // Zen wraps the panel in a pane with halo padding, while other themes use a bordered box
        // whose shadow is dropped for text style.
        Content = zen
            ? (object)new Border
            {
                Child = ZenStyle.Pane(panel, 18, 175, true),
                Padding = new Thickness(18, 12, 18, 24) // glow halo margin
            }
            : new Border
            {
                Child = panel,
                Background = Ui.B(text ? Ui.C(0x000000) : bg),
                CornerRadius = new CornerRadius(text ? 0 : 8),
                BorderBrush = Ui.B(Ui.C(0x808080, 70)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(8),
                Effect = text ? null : new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = .4 }
            };
        // Placement waits for Loaded so that ActualWidth and ActualHeight are known. The cursor's
        // pixels are scaled by the factor of the monitor it is on.
        Loaded += (_, _) =>
        {
            W32.GetCursorPos(out var c);
            var m = W32.Monitor(W32.MonitorFromPoint(c, W32.MONITOR_DEFAULTTONEAREST), out var sc);
            double x = c.X / sc, y = c.Y / sc;
            double L = m.rcWork.Left / sc, T = m.rcWork.Top / sc, R = m.rcWork.Right / sc, B = m.rcWork.Bottom / sc;
            // Shifting by the halo padding puts the visible pane's corner at the cursor.
            if (zen) { x -= 18; y -= 12; } // halo margin aligns the pane edge under the cursor
            // Flips the menu above the cursor when it would pass the bottom, e.g. B=1040, y=900,
            // height 200 gives y=700.
            if (y + ActualHeight > B) y -= ActualHeight;
            // Clamping to the work area follows, where the left and top limits win when the menu
            // is larger than the area.
            Left = Math.Max(L, Math.Min(x, R - ActualWidth));
            Top = Math.Max(T, Math.Min(y, B - ActualHeight));
        };
    }

    /// <summary>
    /// Errors from Close are swallowed.
    /// </summary>
    void Done() { if (done) return; done = true; try { Close(); } catch { } }
}
