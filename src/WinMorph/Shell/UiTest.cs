/*
 * Opens one named shell surface, waits, copies the screen around its window into a PNG, closes it
 * and calls done. Most cases produce a window and share a 1.2-second timer at the end of Run; the
 * spotlight cases return early and start their own 2.6-second timer once the app catalog reports
 * it has loaded. Shoot reads the window's screen rectangle and grabs it from the live screen with
 * a 40-pixel margin, so anything covering that area appears in the picture. If shooting throws,
 * the exception text is written next to the PNG with a .txt suffix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell;

/// <summary>
/// Renders one surface to a PNG so the exact visual tree and theme machinery is what you see.
/// </summary>
internal static class UiTest
{
    public static void Run(string look, string surface, string png, System.Action done)
    {
        // An unknown look falls back to the zen theme.
        var theme = ShellThemes.For(look) ?? ShellThemes.For("zen")!;
        // Only the switcher case sets the tracker; it is disposed after the shot.
        WindowTracker? tracker = null;
        Window? w;
        switch (surface)
        {
            case "menu":
                w = MacMenu.Show(new List<MacMenu.Item>
                {
                    new() { Text = Loc.De ? "Über diesen PC" : "About This PC" },
                    MacMenu.Item.Sep,
                    new() { Text = Loc.De ? "Systemeinstellungen …" : "System Settings…" },
                    new() { Text = "App Store …" },
                    MacMenu.Item.Sep,
                    new() { Text = Loc.De ? "Kopieren" : "Copy", Shortcut = "⌃C", Checked = true },
                    new() { Text = Loc.De ? "Einsetzen" : "Paste", Shortcut = "⌃V", Enabled = false },
                }, new System.Windows.Point(60, 40), "test", false, 0);
                break;
            case "alert":
                w = MacAlert.Ask(Loc.De ? "Möchtest du deinen Computer jetzt neu starten?"
                                       : "Are you sure you want to restart your computer now?",
                    null, MacStyle.Own("finder"),
                    new (string, System.Action?, bool)[]
                    {
                        ((Loc.De ? "Abbrechen" : "Cancel"), (System.Action?)null, false),
                        ((Loc.De ? "Neustart" : "Restart"), (System.Action?)null, true),
                    });
                break;
            case "switcher":
                tracker = new WindowTracker(theme, false);
                // Keeps the first window per Key in the order ByRecentUse returns them.
                var wins = tracker.ByRecentUse().GroupBy(x => x.Key).Select(g => g.First()).ToList();
                // The start index is 1 with two or more windows, 0 with one, and -1 with none.
                var sw = new Switcher(theme, wins, Math.Min(1, wins.Count - 1));
                sw.Show();
                w = sw;
                break;
            case "banner":
                var nw = MacPanels.Banner(new Notify.Item
                {
                    When = DateTime.Now, App = "WLAN",
                    Title = Loc.De ? "Verbunden mit „Zuhause“" : "Connected to “Home”",
                    Body = Loc.De ? "Das WLAN-Netzwerk ist jetzt verbunden." : "The Wi‑Fi network is now connected.",
                });
                nw.Show();
                // UpdateLayout makes ActualWidth valid before the banner is positioned.
                nw.UpdateLayout();
                var mon = W32.Monitor(W32.MonitorAtCursor(), out var sc);
                // The work area is divided by sc before use; the banner's right edge lands 6 units
                // past the work area's right side, at its top.
                nw.Left = mon.rcWork.Right / sc - nw.ActualWidth + 6;
                nw.Top = mon.rcWork.Top / sc;
                MacPanels.Enter(nw);
                w = nw;
                break;
            case "spotlight":
            case var s when s.StartsWith("spotlight:"):
                // "spotlight:<query>" opens with that query; a query starting with '#' opens empty.
                // The catalog loads asynchronously, so the shot waits for it and takes its own picture.
                AppCatalog.Loaded += () => Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Skips the ten characters of "spotlight:", so "spotlight:mail" gives "mail"
                    // and plain "spotlight" gives null.
                    var q = surface.Length > 10 ? surface.Substring(10) : null;
                    MacSpotlight.Toggle(q != null && q.StartsWith("#") ? null : q);
                    // The wait is longer than the shared 1.2 seconds, and it starts only after the
                    // catalog has loaded.
                    var stm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
                    stm.Tick += (_, _) =>
                    {
                        stm.Stop();
                        var sw2 = MacSpotlight.Current;
                        try { Shoot(sw2, png); } catch (Exception ex) { System.IO.File.WriteAllText(png + ".txt", ex.ToString()); }
                        MacSpotlight.CloseNow();
                        done();
                    };
                    stm.Start();
                }));
                // The Loaded handler is attached before loading starts, so a load that finishes
                // quickly still reaches it.
                AppCatalog.LoadAsync(Application.Current.Dispatcher);
                // Returning here skips the shared timer; the spotlight tick calls done instead.
                return;
            case "stack":
                var smon = W32.Monitor(W32.MonitorAtCursor(), out var ss);
                double cx = (smon.rcWork.Left + smon.rcWork.Right) / 2.0 / ss;
                // On a work area from 0 to 1920 wide with sc 1, cx is 960 and the anchor is a
                // 54-unit square from 933, its top 64 units above the work area's bottom.
                MacPanels.Toggle(theme, "stack",
                    new System.Windows.Rect(cx - 27, smon.rcWork.Bottom / ss - 64, 54, 54));
                w = MacPanels.Open;
                break;
            case "hud":
                MacPanels.VolumeHud();
                w = MacPanels.Hud;
                break;
            default:
                // Any other name goes to Flyouts.Open with an empty anchor rectangle.
                w = Flyouts.Open(theme, surface, new System.Windows.Rect(0, 0, 0, 0));
                break;
        }
        var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        tm.Tick += (_, _) =>
        {
            tm.Stop();
            // The shot is taken before Close so that the window is still on screen.
            try { Shoot(w, png); } catch (Exception ex) { System.IO.File.WriteAllText(png + ".txt", ex.ToString()); }
            try { w?.Close(); } catch { /* test epilogue must never mask the screenshot */ }
            tracker?.Dispose();
            done();
        };
        tm.Start();
    }

    private static void Shoot(Window w, string png)
    {
        // The rectangle is treated as screen pixels, the coordinate space CopyFromScreen expects.
        W32.GetWindowRect(new WindowInteropHelper(w).Handle, out var r);
        const int pad = 40;
        int x = r.Left - pad, y = r.Top - pad;
        // For a 300 by 200 window at (100,50), the capture is 380 by 280 and starts at (60,10).
        int width = r.Right - r.Left + pad * 2, height = r.Bottom - r.Top + pad * 2;
        using var bmp = new Bitmap(width, height);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height));
        // The PNG is saved before the using declaration disposes the bitmap.
        bmp.Save(png, ImageFormat.Png);
    }
}
