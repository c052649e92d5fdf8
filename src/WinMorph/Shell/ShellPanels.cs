using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Font = System.Drawing.Font;
using FontFamily = System.Windows.Media.FontFamily;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Panel = System.Windows.Controls.Panel;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// flyout content panels. click the clock, the battery or the speaker and
    /// a themed panel opens over its own tray icon.
    static class Flyouts
    {
        /// route a tray icon click by theme: mac icons drop the mac menus, terminal
        /// icons drop the terminal panels, default keeps its flat panels.
        public static Window Open(ShellTheme t, string kind, System.Windows.Rect anchor)
        {
            // the macos id is checked before the start kind, so a mac theme always gets mac panels
            // even if its start kind is terminal.
            if (t.Id == "macos")
            {
                // vol and zen both map to "cc" and clock to "nc"; any other kind passes through
                // unchanged.
                MacPanels.Toggle(t, kind == "vol" ? "cc" : kind == "clock" ? "nc" : kind == "zen" ? "cc" : kind, anchor, null);
                return MacPanels.Open;
            }
            if (t.Start == StartKind.Terminal)
            {
                HackerPanel.Toggle(kind == "bat" ? "power" : kind == "clock" ? "cal" : kind, t, anchor);
                // terminal panels hand back no window, so callers get null here.
                return null;
            }
            return Flyout.Toggle(t, kind, anchor);
        }

        public static void CloseAll()
        {
            // all three families close whatever the current theme is.
            Flyout.CloseOpen();
            HackerPanel.CloseAll();
            MacPanels.CloseAll();
        }
    }
}
