/*
 * Base class for dialogs styled like Windows 7, plus a small text prompt built on it. Every
 * instance merges one shared, lazily loaded Aero resource dictionary, uses fixed Segoe UI metrics
 * and, once it has a handle, registers itself with WindowTracker and sets DWM frame colours from
 * the "win7" theme. Subclasses use helpers for system icons, standard buttons, single-instance
 * windows and a modal prompt. SevenPrompt returns its trimmed text through Ask, or null when
 * cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WinMorph.Core;
using static WinMorph.Core.Loc;

namespace WinMorph.Shell
{
    /// <summary>Dialogs styled on the Windows 7 / Aero "standard controls" theme.
    /// The shared PresentationFramework.Aero resources are loaded once and merged into all
    /// windows.</summary>
    internal abstract class SevenWindow : Window
    {
        protected static readonly Color Face = Ui.C(0xF0F0F0, 255);

        /// <summary>
        /// Cached across all windows; if loading throws, an empty dictionary is cached, so loading
        /// is never retried.
        /// </summary>
        private static ResourceDictionary aero;
        private nint hwnd;

        protected static bool De => Loc.De;

        protected static string L(string de, string en) => De ? de : en;

        internal static ResourceDictionary Aero
        {
            get
            {
                if (aero != null) return aero;
                try
                {
                    aero = new ResourceDictionary
                    {
                        Source = new Uri("/PresentationFramework.Aero;V4.0.0.0;31bf3856ad364e35;"
                                         + "component/themes/Aero.NormalColor.xaml", UriKind.Relative)
                    };
                }
                catch { aero = new ResourceDictionary(); }
                return aero;
            }
        }

        protected SevenWindow(string title, double w, double h)
        {
            Title = title;
            Width = w;
            Height = h;
            // The same dictionary instance is merged into each window rather than loaded again.
            Resources.MergedDictionaries.Add(Aero);
            // neutralize the theme's TextBlock template so text stays font-themeable
            Resources[typeof(TextBlock)] = new Style(typeof(TextBlock));
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Background = Ui.B(Face);
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            SourceInitialized += (s, e) =>
            {
                hwnd = new WindowInteropHelper(this).Handle;
                // The handle is recorded so WindowTracker can recognise this window as its own;
                // Closed removes the same value.
                WindowTracker.OwnApps.Add(hwnd);
                FrameColors fr = ShellThemes.For("win7").Frame;
                // DWM expects a 0x00BBGGRR value, so blue is shifted highest: R=0x10, G=0x20,
                // B=0x30 gives 0x302010.
                int cap = fr.Caption.B << 16 | fr.Caption.G << 8 | fr.Caption.R;
                int text = 0;
                int border = fr.Border.B << 16 | fr.Border.G << 8 | fr.Border.R;
                W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_CAPTION_COLOR, ref cap, 4);
                W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_TEXT_COLOR, ref text, 4);
                W32.DwmSetWindowAttribute(hwnd, W32.DWMWA_BORDER_COLOR, ref border, 4);
            };
            Closed += (s, e) => WindowTracker.OwnApps.Remove(hwnd);
            // Called before the handle exists, so in software mode the SourceInitialized hook
            // still catches this window.
            RenderGuard.Watch(this);
        }

        protected static ImageSource SysIcon(string file, bool large)
            => W32.FileIcon(System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.System), file), large);

        protected static Button Btn(string text, Action a, double width = 75, bool isDefault = false)
        {
            Button b = new Button
            {
                Content = text, MinWidth = width, Height = 23, Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(6, 0, 0, 0), IsDefault = isDefault
            };
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// The caller passes its own field by ref. A still-loaded window is restored from minimized
        /// and brought forward; otherwise a new one is created, stored in the field and shown.
        /// </summary>
        protected static T Single<T>(ref T current, Func<T> make) where T : Window
        {
            if (current != null && current.IsLoaded)
            {
                if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
                current.Activate();
                // Activate alone may not bring the window to the foreground, so the handle is also
                // passed to SetForegroundWindow.
                W32.SetForegroundWindow(new WindowInteropHelper(current).Handle);
                return current;
            }
            T w = make();
            current = w;
            w.Show();
            w.Activate();
            W32.SetForegroundWindow(new WindowInteropHelper(w).Handle);
            return w;
        }

        /// <summary>
        /// Opens a modal prompt owned by this window and returns its trimmed text, or null on
        /// Cancel, Escape or closing the window.
        /// </summary>
        protected string Ask(string title, string question, string value)
        {
            SevenPrompt p = new SevenPrompt(title, question, value) { Owner = this };
            return p.ShowDialog() == true ? p.Answer : null;
        }
    }

    internal sealed class SevenPrompt : SevenWindow
    {
        private readonly TextBox box;

        /// <summary>
        /// Trimmed on each read, so text of only spaces counts as empty.
        /// </summary>
        public string Answer => box.Text.Trim();

        public SevenPrompt(string title, string question, string value) : base(title, 380, 160)
        {
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            DockPanel dp = new DockPanel();
            StackPanel buttons = new StackPanel
                { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // OK sets DialogResult only for non-empty text, so a blank answer leaves the dialog
            // open.
            buttons.Children.Add(Btn("OK", () => { if (Answer.Length > 0) DialogResult = true; }, 75, isDefault: true));
            Button cancel = Btn(L("Abbrechen", "Cancel"), () => DialogResult = false);
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
            Border btnBar = new Border
            {
                Child = buttons, Background = Ui.B(Face),
                BorderBrush = Ui.B(0xDFDFDF, 255), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(10)
            };
            // The button bar is docked before the body is added, so the body fills the remaining
            // space above it.
            DockPanel.SetDock(btnBar, Dock.Bottom);
            dp.Children.Add(btnBar);

            StackPanel body = new StackPanel { Margin = new Thickness(14) };
            body.Children.Add(new TextBlock { Text = question, Margin = new Thickness(0, 0, 0, 6) });
            box = new TextBox { Text = value, Height = 23, VerticalContentAlignment = VerticalAlignment.Center };
            body.Children.Add(box);
            dp.Children.Add(new Border { Child = body, Background = Brushes.White });

            Content = dp;
            Loaded += (s, e) =>
            {
                box.Focus();
                // pre-select the name part without the extension
                int dot = value.LastIndexOf('.');
                // Requiring dot > 0 means a name that starts with its only dot is fully selected.
                // "report.txt" gives dot 6 and selects "report".
                if (dot > 0) box.Select(0, dot); else box.SelectAll();
            };
        }
    }
}
