/*
 * Builds the bodies of the network, volume, battery and clock flyouts, each in a zen look or a
 * classic look chosen by the zen flag. Every builder appends controls to the shared body panel and
 * may add footer links through Link, which Chrome reads afterwards, so a builder must finish
 * before Chrome runs. Live values come from the Wlan, Audio, Hardware, SysInfo and Notify
 * services. Every timers keep them current, and so do background tasks whose continuations run on
 * the UI thread. Local variables captured by closures (the expanded row, the last readings, quiet
 * flags) let each panel redraw itself without extra fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinMorph.Core;

namespace WinMorph.Shell
{
    internal sealed partial class Flyout
    {
        // ---- network -------------------------------------------------------

        void BuildNet()
        {
            // list holds one row per nearby network that is not the current one; refresh rebuilds
            // it completely, and it is only placed on screen when Wi-Fi exists.
            var list = new StackPanel();
            // status is a shared message line written by the radio switch and by the connect and
            // disconnect actions; it is added last so it sits below the network list.
            var status = Txt("", zen ? 12.5 : 11.5, Sub);
            status.Margin = new Thickness(0, 6, 0, 0);
            // Read once. When false, the radio switch, the nearby list and the background scan are
            // all left out, and refresh works from an empty network list.
            bool wifi = Wlan.Available;

            if (zen)
            {
                var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                FrameworkElement sw = null;
                if (wifi)
                {
                    // The switch is created in the on position; each flip first writes a progress
                    // message to status and then asks Hardware to switch the Wi-Fi radio.
                    sw = Switch(true, on =>
                    {
                        status.Text = on ? L("WLAN wird eingeschaltet …", "Turning Wi-Fi on …") : L("WLAN wird ausgeschaltet …", "Turning Wi-Fi off …");
                        Hardware.SetRadio(Hardware.RadioKind.WiFi, on);
                    });
                    // Docked right before the title is added, so the title, as the last child,
                    // fills the remaining width.
                    DockPanel.SetDock(sw, Dock.Right);
                    head.Children.Add(sw);
                }
                var title = Txt(wifi ? "WLAN" : L("Netzwerk", "Network"), 19, ZenStyle.Ink, FontWeights.SemiBold);
                head.Children.Add(title);
                body.Children.Add(head);
            }
            else Heading(L("Derzeit verbunden mit:", "Currently connected to:"));

            // current holds the card for the connected network or cable, plus the Disconnect
            // button; refresh clears and refills it each time.
            var current = new StackPanel();
            body.Children.Add(current);

            if (wifi)
            {
                Section(zen ? L("In der Nähe", "Nearby") : L("Drahtlosnetzwerkverbindung", "Wireless Network Connection"));
                // MaxHeight 300 with an automatic scroll bar keeps a long scan result from growing
                // the window, and the viewer itself is not focusable.
                var scroll = new ScrollViewer { Content = list, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
                body.Children.Add(scroll);
            }
            body.Children.Add(status);

            // expanded holds the SSID of the row that shows the connect panel, or null. refresh is
            // declared first so that lambdas inside it can call it again.
            Action refresh = null; string expanded = null;
            refresh = () =>
            {
                // Without Wi-Fi an empty list is used, so the cable fallback and the empty nearby
                // list still go through the same code.
                var nets = wifi ? Wlan.Networks() : new List<Wlan.Net>();
                // Only the first network flagged Connected is treated as the current one.
                var cur = nets.FirstOrDefault(n => n.Connected);

                current.Children.Clear();
                if (cur != null) current.Children.Add(NetCard(cur.Ssid, L("Internetzugriff", "Internet access"), Signal(cur.Signal, true)));
                else
                {
                    // Used only when no wireless network is connected, so Wi-Fi takes precedence
                    // over cable. The first adapter whose type is Ethernet is shown, and with none
                    // the text says not connected.
                    var eth = SysInfo.Adapters().FirstOrDefault(a => a.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
                    if (eth != null) current.Children.Add(NetCard(eth.Name, L("Verbunden über Kabel", "Connected by cable"), Ui.Glyph("\uE839", 18, zen ? ZenStyle.Pond : Ui.C(0x2B579A))));
                    else current.Children.Add(Txt(L("Nicht verbunden", "Not connected"), zen ? 14 : 12, Sub));
                }

                list.Children.Clear();
                // At most 12 networks that are not connected, in the order Wlan.Networks returns
                // them.
                foreach (var n in nets.Where(x => !x.Connected).Take(12))
                {
                    var card = new StackPanel();
                    var head = new DockPanel { Margin = new Thickness(zen ? 4 : 2, 5, 4, 5) };
                    // Signal and lock are docked right before the SSID is added, so the lock sits
                    // just left of the bars and the SSID fills the rest.
                    var sig = Signal(n.Signal, false);
                    DockPanel.SetDock(sig, Dock.Right); head.Children.Add(sig);
                    if (n.Secured)
                    {
                        var lock_ = Ui.Glyph("\uE72E", 11, Sub);
                        lock_.Margin = new Thickness(0, 0, 8, 0);
                        DockPanel.SetDock(lock_, Dock.Right); head.Children.Add(lock_);
                    }
                    head.Children.Add(Txt(n.Ssid, zen ? 14 : 12, Fg));
                    card.Children.Add(head);

                    var box = new Border
                    {
                        Child = card, CornerRadius = new CornerRadius(zen ? 12 : 3), Cursor = Cursors.Hand,
                        BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
                        Padding = new Thickness(zen ? 6 : 2, 1, 6, 1), Margin = new Thickness(0, 1, 0, 1),
                    };
                    // The hover highlight only. The classic look also draws a blue border, which
                    // MouseLeave clears again.
                    box.MouseEnter += (s, e) =>
                    {
                        if (zen) box.Background = Ui.B(0xFFFFFF, 130);
                        else
                        {
                            box.Background = Ui.V((0, Ui.C(0xF1F6FD)), (1, Ui.C(0xE3EEFC)));
                            box.BorderBrush = Ui.B(0xB8D6FB);
                        }
                    };
                    // An expanded row keeps its highlight when the pointer leaves it.
                    box.MouseLeave += (s, e) => { if (expanded != n.Ssid) { box.Background = Brushes.Transparent; box.BorderBrush = Brushes.Transparent; } };
                    // Clicking a collapsed row makes it the expanded one and rebuilds the whole
                    // list, which collapses any row expanded before; a click on the expanded row
                    // does nothing here.
                    box.MouseLeftButtonUp += (s, e) => { if (expanded != n.Ssid) { expanded = n.Ssid; refresh(); } };

                    // Rows are recreated on every refresh, so the expanded state is restored by
                    // comparing SSIDs rather than kept on the control.
                    if (expanded == n.Ssid)
                    {
                        box.Background = zen ? (Brush)Ui.B(0xFFFFFF, 160) : Ui.V((0, Ui.C(0xF1F6FD)), (1, Ui.C(0xD5E7FC)));
                        var panel = new StackPanel { Margin = new Thickness(zen ? 4 : 2, 4, 4, 8) };
                        PasswordBox pw = null;
                        // A key field appears only for a network that has no saved profile and is
                        // secured with a personal key. Open and saved networks connect without
                        // one, and enterprise networks are turned away in connect.
                        if (n.Profile == null && n.Secured && n.Personal)
                        {
                            panel.Children.Add(Txt(L("Netzwerkschlüssel", "Network key"), zen ? 12 : 11.5, Sub));
                            pw = new PasswordBox { Margin = new Thickness(0, 3, 0, 6), Height = zen ? 30 : 22, FontSize = 13, Padding = new Thickness(zen ? 10 : 2, 3, 6, 3) };
                            if (zen)
                            {
                                pw.BorderThickness = new Thickness(1); pw.BorderBrush = Ui.B(Ui.A(ZenStyle.Pond, 140));
                                pw.Background = Ui.B(0xFFFFFF, 220);
                            }
                            panel.Children.Add(pw);
                        }
                        // Shared by the Connect button and by the Enter key in the password box.
                        Action connect = () =>
                        {
                            status.Text = L("Verbindung wird hergestellt …", "Connecting …");
                            // Read here on the UI thread, because PasswordBox, like every WPF
                            // control, may only be touched from the thread that owns it; it stays
                            // null when no key field was shown.
                            var pass = pw?.Password;
                            // Runs on the thread pool. A saved profile is reused, a secured
                            // non-personal network yields the marker "enterprise" without any
                            // attempt, and any other network gets a new connection with the typed
                            // key. A null result means success.
                            Task.Run(() => n.Profile != null ? Wlan.Connect(n.Profile)
                                : n.Secured && !n.Personal ? "enterprise" : Wlan.ConnectNew(n, pass))
                            .ContinueWith(r =>
                            {
                                // This continuation is scheduled on the UI context, so it may set
                                // status and rebuild rows; any non-null result other than the
                                // marker is reported as a failure.
                                status.Text = r.Result == null ? L("Verbunden mit ", "Connected to ") + n.Ssid
                                    : r.Result == "enterprise" ? L("Dieses Netz braucht eine Firmen-Anmeldung – bitte über die Windows-Einstellungen verbinden.", "This network needs a company sign-in – please connect in Windows settings.")
                                    : L("Verbinden fehlgeschlagen.", "Could not connect.");
                                // Collapsing before refresh also lets the 4-second auto refresh
                                // resume, because that refresh skips while a row is expanded.
                                expanded = null; refresh();
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        };
                        if (pw != null) pw.KeyDown += (s, e) => { if (e.Key == Key.Return) connect(); };
                        panel.Children.Add(Btn(L("Verbinden", "Connect"), connect, true));
                        card.Children.Add(panel);
                        // Focus is posted at Input priority so it runs after the rebuilt row is
                        // part of the window and can take keyboard focus.
                        if (pw != null) Dispatcher.BeginInvoke(	new Action(() => pw.Focus()), System.Windows.Threading.DispatcherPriority.Input);
                    }
                    list.Children.Add(box);
                }
                // Added after the list loop so the Disconnect button sits beneath the current
                // card; it disconnects, reports and redraws at once.
                if (cur != null) current.Children.Add(new Border { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                    Child = Btn(L("Trennen", "Disconnect"), () => { Wlan.Disconnect(); status.Text = L("Getrennt.", "Disconnected."); refresh(); }) });
            };
            // The scan runs in the background while refresh shows what Wlan already holds; nothing
            // waits for it, so its results appear on a later refresh.
            if (wifi) Task.Run(() => Wlan.Scan());
            refresh();
            // Every 4 seconds, but paused while a row is expanded, because a rebuild would discard
            // the open panel and any key being typed.
            Every(4, () => { if (expanded == null) refresh(); });

            if (zen)
                Link(L("Netzwerkeinstellungen", "Network settings"), () => ShellActions.Run("ms-settings:network"));
            else
                Link(L("Netzwerk- und Freigabecenter öffnen", "Open Network and Sharing Center"), () => ShellActions.Run("control.exe", "/name Microsoft.NetworkAndSharingCenter"));
        }

        /// <summary>
        /// Puts the icon left of a bold name and a smaller second line, and sets the icon's margin
        /// and alignment. Zen wraps the row in a rounded translucent card; the classic look returns
        /// it bare.
        /// </summary>
        FrameworkElement NetCard(string name, string sub, FrameworkElement icon)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            icon.Margin = new Thickness(0, 0, 12, 0); icon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(icon, Dock.Left); row.Children.Add(icon);
            var t = new StackPanel();
            t.Children.Add(Txt(name, zen ? 15 : 12, Fg, zen ? FontWeights.SemiBold : FontWeights.Bold));
            t.Children.Add(Txt(sub, zen ? 12.5 : 11.5, Sub));
            row.Children.Add(t);
            if (!zen) return row;
            return new Border { Child = row, CornerRadius = new CornerRadius(14), Background = Ui.B(0xFFFFFF, 150), Padding = new Thickness(12, 10, 12, 10) };
        }

        // signal bars: five in the classic look, four in zen
        FrameworkElement Signal(int pct, bool big)
        {
            // The panel height matches the tallest bar of each look, so the bars rise from one
            // common bottom edge.
            var g = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Height = zen ? 16 : 14 };
            int n = zen ? 4 : 5;
            // Lit bars equal pct divided by the share each bar stands for, rounded up, with at
            // least one lit. For example, zen 60 / 25 = 2.4 gives 3 of 4, classic 60 / 20 = 3
            // gives 3 of 5, and 0 % still lights one bar.
            int lit = Math.Max(1, (int)Math.Ceiling(pct / (100.0 / n)));
            for (int i = 0; i < n; i++)
            {
                // Bars grow left to right. In zen they are 5, 8.5, 12 and 15.5 high in the 16
                // panel; in the classic look they run from 3 to 12.6 in steps of 2.4 in the 14
                // panel.
                double h = (zen ? 5 : 3) + i * (zen ? 3.5 : 2.4);
                bool on = i < lit;
                var bar = new Border
                {
                    Width = zen ? 4 : 3, Height = h, Margin = new Thickness(0, 0, zen ? 2 : 1, 0), VerticalAlignment = VerticalAlignment.Bottom,
                    Background = !zen
                        ? (on ? Ui.V((0, Ui.C(0x8FE07A)), (1, Ui.C(0x2E9A1E))) : (Brush)Ui.B(0xD7D7D7))
                        : Ui.B(on ? ZenStyle.Pond : Ui.C(0x8A9A9C, 90)),
                    BorderBrush = zen ? null : Ui.B(on ? Ui.C(0x1F6E14) : Ui.C(0xA0A0A0)), BorderThickness = new Thickness(zen ? 0 : 0.6),
                    CornerRadius = new CornerRadius(zen ? 2 : 0),
                };
                g.Children.Add(bar);
            }
            return g;
        }

        // ---- volume --------------------------------------------------------

        void BuildVolume()
        {
            // The classic look has its own panel; everything below this line is zen only.
            if (!zen) { BuildSevenVolume(); return; }
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var pct = Txt("", 19, ZenStyle.Pond, FontWeights.SemiBold); DockPanel.SetDock(pct, Dock.Right); head.Children.Add(pct);
            head.Children.Add(Txt(L("Klang", "Sound"), 19, ZenStyle.Ink, FontWeights.SemiBold));
            body.Children.Add(head);

            // dev names the output device; the poll below replaces it with a notice when the level
            // reads negative.
            var dev = Txt(Audio.DeviceName, 12.5, ZenStyle.Ink2); dev.Margin = new Thickness(0, 0, 0, 14); body.Children.Add(dev);

            Border mute = null;
            Action<int> setLevel = null;
            var row = new DockPanel();
            // A negative Audio.Level counts as no device, so the bead then starts at 0. Dragging
            // writes the level straight to Audio and updates the percentage, and setLevel receives
            // the slider's update action for the poll.
            var level = Level(Math.Max(0, Audio.Level), v => { Audio.Level = v; pct.Text = v + " %"; UpdateMute(); }, out setLevel);
            // mute is declared above so UpdateMute, which the slider callback also calls, can
            // reach it; the stone flips Audio.Muted and then redraws its symbol.
            mute = ZenStyle.Stone("\uE767", () => { Audio.Muted = !Audio.Muted; UpdateMute(); }, L("Stumm", "Mute"), 40);
            mute.Margin = new Thickness(0, 0, 14, 0); DockPanel.SetDock(mute, Dock.Left);
            row.Children.Add(mute); row.Children.Add(level);
            body.Children.Add(row);

            // The last reading the poll applied. Every runs the poll at once, and the starting -2
            // makes that first run fill the labels unless Audio.Level itself reads -2.
            int lastLevel = -2; bool lastMute = false;
            // Swaps the stone's symbol and colours it Momiji while muted; it relies on the stone's
            // Child being a TextBlock.
            void UpdateMute()
            {
                bool m = Audio.Muted;
                ((TextBlock)mute.Child).Text = m ? "\uE74F" : "\uE767";
                ((TextBlock)mute.Child).Foreground = Ui.B(m ? ZenStyle.Momiji : ZenStyle.Ink);
            }
            // the slider must follow hardware keys and other apps, not only its own knob
            Every(0.5, () =>
            {
                int v = Audio.Level; bool m = Audio.Muted;
                // Nothing changed, so the bead is not re-animated twice a second.
                if (v == lastLevel && m == lastMute) return;
                lastLevel = v; lastMute = m;
                pct.Text = v < 0 ? "" : v + " %";
                // setLevel moves the bead without calling the change callback, so polling never
                // writes the level back to Audio.
                if (v >= 0) setLevel(v);
                UpdateMute(); dev.Text = v < 0 ? L("Kein Ausgabegerät", "No output device") : Audio.DeviceName;
            });
            // Arrow keys anywhere in the flyout step the volume by 2 and are marked handled; the
            // bead catches up on the next poll.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Right || e.Key == Key.Up) { Audio.Change(+2); e.Handled = true; }
                else if (e.Key == Key.Left || e.Key == Key.Down) { Audio.Change(-2); e.Handled = true; }
            };
        }

        void BuildSevenVolume()
        {
            // Aero Sound: a tall fader (0-100) beside the speaker and a mute button
            var stack = new StackPanel { Width = 92, HorizontalAlignment = HorizontalAlignment.Center };
            // The speaker image always shows full level; only the fader and the number follow the
            // device.
            var speaker = new TrayGlyph(TrayGlyph.Kind.Sound, true, Ui.C(0x6E8FBA), 30) { Level = 100, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(speaker);
            // Only the text before the first parenthesis is kept, so "Speakers (USB Audio)"
            // becomes "Speakers".
            var dev = Txt(Audio.DeviceName.Split('(')[0].Trim(), 11, SevenText);
            dev.TextAlignment = TextAlignment.Center; dev.Margin = new Thickness(0, 4, 0, 8);
            dev.TextTrimming = TextTrimming.CharacterEllipsis; dev.TextWrapping = TextWrapping.NoWrap;
            stack.Children.Add(dev);
            var sl = new Slider
            {
                Orientation = Orientation.Vertical, Minimum = 0, Maximum = 100, Height = 150,
                HorizontalAlignment = HorizontalAlignment.Center, IsMoveToPointEnabled = true,
                SmallChange = 2, LargeChange = 10, TickPlacement = TickPlacement.Both, TickFrequency = 10,
            };
            stack.Children.Add(sl);
            var pct = Txt("", 11, SevenSub); pct.TextAlignment = TextAlignment.Center; pct.Margin = new Thickness(0, 4, 0, 6);
            stack.Children.Add(pct);
            var muteGlyph = Ui.Glyph("\uE767", 16, Ui.C(0x2B579A));
            var mute = new Button { Content = muteGlyph, Width = 36, Height = 28, HorizontalAlignment = HorizontalAlignment.Center, ToolTip = L("Lautsprecher stummschalten", "Mute speakers") };
            stack.Children.Add(mute);
            body.Children.Add(stack);

            // quiet is raised while the poll moves the fader, so ValueChanged does not write that
            // value back to Audio.Level.
            bool quiet = false;
            // User moves are rounded to whole percent, so 41.6 becomes 42.
            sl.ValueChanged += (s, e) => { if (quiet) return; Audio.Level = (int)Math.Round(sl.Value); };
            mute.Click += (s, e) => Audio.Muted = !Audio.Muted;
            Every(0.4, () =>
            {
                int v = Audio.Level; bool m = Audio.Muted;
                // A negative level leaves the fader where it is and blanks the number.
                quiet = true; if (v >= 0) sl.Value = v; quiet = false;
                pct.Text = v < 0 ? "" : v + "";
                muteGlyph.Text = m ? "\uE74F" : "\uE767";
                muteGlyph.Foreground = Ui.B(m ? Ui.C(0xC42B1C) : Ui.C(0x2B579A));
            });
            Link("Mixer", () => ShellActions.Run("sndvol.exe"));
        }

        // ---- battery & power ----------------------------------------------

        void BuildBattery()
        {
            // state carries the charge or remaining-time text in both looks; big, water and
            // waterBox exist only in zen and stay null otherwise.
            var state = Txt("", zen ? 14 : 12, Fg);
            TextBlock big = null; Border water = null, waterBox = null;
            if (zen)
            {
                // the big reading with a sea-glass bar filling up to it
                var head = new DockPanel();
                big = Txt("", 40, ZenStyle.Ink, FontWeights.Light);
                head.Children.Add(Txt(L("Akku", "Battery"), 19, ZenStyle.Ink, FontWeights.SemiBold));
                body.Children.Add(head);
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 4) };
                DockPanel.SetDock(big, Dock.Left); row.Children.Add(big);
                state.VerticalAlignment = VerticalAlignment.Center; state.Margin = new Thickness(14, 0, 0, 0);
                row.Children.Add(state);
                body.Children.Add(row);
                water = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(8), Background = new LinearGradientBrush(ZenStyle.Moss, Ui.C(0x7CC36A), 0) };
                waterBox = new Border { Height = 16, CornerRadius = new CornerRadius(8), Background = Ui.B(Ui.C(0x8A9A9C, 70)), Child = water, Margin = new Thickness(0, 4, 0, 4) };
                body.Children.Add(waterBox);
            }
            else
            {
                var line = new DockPanel();
                // The classic battery image reads Hardware.Battery once here and shows full and
                // not charging when there is no battery; the timer below updates only the text.
                var s = Hardware.Battery();
                var bigG = new TrayGlyph(TrayGlyph.Kind.Battery, true, Ui.C(0xFFFFFF), 32)
                {
                    Level = s != null ? s.Percent : 100, Charging = s != null && s.Plugged,
                    Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                };
                DockPanel.SetDock(bigG, Dock.Left); line.Children.Add(bigG);
                line.Children.Add(state);
                body.Children.Add(line);
            }
            Every(5, () =>
            {
                var s = Hardware.Battery();
                // With no battery, the zen percentage is blanked and the text says the machine
                // runs on mains.
                if (s == null) { state.Text = L("Netzbetrieb (kein Akku)", "Plugged in (no battery)"); if (big != null) big.Text = ""; return; }
                // Precedence: charging, then plugged in, then a known remaining time, then plain
                // battery use.
                string st = s.Charging ? L("wird geladen", "charging") : s.Plugged ? L("Netzbetrieb", "plugged in")
                    : s.Left != null ? Hardware.Duration(s.Left.Value, De) + L(" verbleibend", " remaining") : L("Akkubetrieb", "on battery");
                if (zen)
                {
                    big.Text = s.Percent + " %";
                    state.Text = st + (s.Saver ? "\n" + L("Energiesparen ist an", "Energy saver is on") : "");
                    // UpdateLayout refreshes ActualWidth before it is used. The first run happens
                    // during construction, where the width can still be 0, and the 16 minimum then
                    // keeps a round stub visible. For example, a 314-wide box at 50 % gets a
                    // 157-wide fill.
                    waterBox.UpdateLayout();
                    double w = Math.Max(16, waterBox.ActualWidth * s.Percent / 100);
                    water.Width = w;
                    // At 15 % or less while unplugged, the fill switches to the Momiji-to-Koi
                    // warning colours.
                    water.Background = new LinearGradientBrush(s.Percent <= 15 && !s.Plugged ? ZenStyle.Momiji : ZenStyle.Moss,
                        s.Percent <= 15 && !s.Plugged ? ZenStyle.Koi : Ui.C(0x7CC36A), 0);
                }
                else state.Text = s.Left != null ? L("Verbleibend: ", "Remaining: ") + Hardware.Duration(s.Left.Value, De) + " (" + s.Percent + " %)"
                    : s.Percent + L(" % verfügbar (", "% available (") + st + ")";
            });

            // power plans, switchable in one click: radio buttons in the classic look, pills in zen
            var plans = Hardware.PowerPlans();
            // With no power plans the whole section, heading included, is left out.
            if (plans.Count > 0)
            {
                Section(zen ? L("Energiemodus", "Power mode") : L("Energiesparplan auswählen:", "Select a power plan:"));
                var active = Hardware.ActivePlan;
                if (!zen)
                {
                    foreach (var (id, name) in plans)
                    {
                        // IsChecked is set before the Checked handler is attached, so marking the
                        // active plan does not write it back; later clicks set the plan through
                        // the handler.
                        var rb = new RadioButton { Content = name, IsChecked = id == active, GroupName = "plan", Margin = new Thickness(2, 3, 0, 3) };
                        rb.Checked += (s, e) => Hardware.ActivePlan = id;
                        body.Children.Add(rb);
                    }
                }
                else
                {
                    var wrap = new WrapPanel();
                    var chips = new List<(Guid id, Border box, TextBlock tb)>();
                    // Repaints every chip, filling the one whose id matches and resetting all the
                    // others.
                    Action<Guid> mark = on =>
                    {
                        foreach (var (id, box, tb) in chips)
                        {
                            bool sel = id == on;
                            box.Background = Ui.B(sel ? ZenStyle.Pond : Ui.C(0xFFFFFF, 150));
                            tb.Foreground = Ui.B(sel ? Colors.White : ZenStyle.Ink);
                        }
                    };
                    foreach (var (id, name) in plans)
                    {
                        var tb = ZenStyle.Text(name, 12.5, ZenStyle.Ink, FontWeights.SemiBold);
                        tb.Margin = new Thickness(12, 5, 12, 6);
                        var box = new Border { Child = tb, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand };
                        // Sets the plan and repaints at once, without reading ActivePlan back.
                        box.MouseLeftButtonUp += (s, e) => { Hardware.ActivePlan = id; mark(id); };
                        chips.Add((id, box, tb)); wrap.Children.Add(box);
                    }
                    // Starts from ActivePlan; if it matches no listed plan, no chip is filled.
                    mark(active);
                    body.Children.Add(wrap);
                }
            }

            BrightnessRow();

            if (zen)
                Link(L("Energieeinstellungen", "Power settings"), () => ShellActions.Run("ms-settings:powersleep"));
            else
                Link(L("Weitere Energieoptionen", "More power options"), () => ShellActions.Run("control.exe", "powercfg.cpl"));
        }

        // display brightness — the slider is built only when there is a display to dim
        void BrightnessRow()
        {
            // The holder is added now so the row keeps its place in body even though its content
            // arrives later.
            var holder = new StackPanel(); body.Children.Add(holder);
            // Brightness is read on the thread pool, and the continuation builds the row on the UI
            // thread.
            Task.Run(Hardware.Brightness).ContinueWith(r =>
            {
                // A negative reading means there is nothing to dim, and done means the flyout
                // closed meanwhile; in either case nothing is built.
                if (r.Result < 0 || done) return;
                var head = zen ? Txt(L("Helligkeit", "Brightness"), 12, ZenStyle.Ink2, FontWeights.SemiBold) : Txt(L("Bildschirmhelligkeit:", "Screen brightness:"), 12, Ui.C(0x1E3287));
                head.Margin = new Thickness(zen ? 2 : 0, 14, 0, 6); holder.Children.Add(head);
                var row = new DockPanel();
                var sun = Ui.Glyph("\uE706", zen ? 18 : 14, zen ? ZenStyle.Sun : Ui.C(0xD08A00));
                sun.Margin = new Thickness(0, 0, 12, 0); sun.Width = 22; DockPanel.SetDock(sun, Dock.Left);
                row.Children.Add(sun);
                // Slider moves go straight to SetBrightness; brightness is not polled afterwards.
                row.Children.Add(Level(r.Result, v => Hardware.SetBrightness(v), out var bupd));
                holder.Children.Add(row);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // ---- clock & calendar ---------------------------------------------

        void BuildClock()
        {
            if (!zen) { BuildSevenClock(); return; }
            var time = Txt("", 44, ZenStyle.Ink, FontWeights.Light);
            var date = Txt("", 14, ZenStyle.Ink2);
            body.Children.Add(time); body.Children.Add(date);
            // Every runs at once, so time and date are filled before the window shows; the date
            // uses the culture from Ci.
            Every(1, () =>
            {
                var n = DateTime.Now;
                time.Text = n.ToString("HH:mm");
                date.Text = n.ToString(De ? "dddd, d. MMMM yyyy" : "dddd, MMMM d, yyyy", Ci);
            });

            body.Children.Add(new Border { Height = 12 });
            body.Children.Add(ZenCalendar());

            // notification history
            var hhead = new DockPanel { Margin = new Thickness(0, 18, 0, 6) };
            var clear = Txt(L("Alle löschen", "Clear all"), 12.5, ZenStyle.Pond, FontWeights.SemiBold); clear.Cursor = Cursors.Hand;
            DockPanel.SetDock(clear, Dock.Right); hhead.Children.Add(clear);
            hhead.Children.Add(Txt(L("Mitteilungen", "Notifications"), 12, ZenStyle.Ink2, FontWeights.SemiBold));
            body.Children.Add(hhead);
            var list = new StackPanel();
            body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
            Action refresh = null;
            // Clears the Notify history and redraws; refresh is declared above so this handler can
            // call it.
            clear.MouseLeftButtonUp += (s, e) => { Notify.ClearHistory(); refresh(); };

            refresh = () =>
            {
                list.Children.Clear();
                var items = Notify.History.ToList();
                // The Clear all link is hidden while there is nothing to clear.
                clear.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (items.Count == 0)
                {
                    list.Children.Add(Txt(L("Keine Mitteilungen", "No notifications"), 13, ZenStyle.Ink2));
                    return;
                }
                foreach (var item in items)
                {
                    var col = new StackPanel();
                    var top = new DockPanel();
                    var when = Txt(item.When.ToString("HH:mm"), 11.5, ZenStyle.Ink2); DockPanel.SetDock(when, Dock.Right); top.Children.Add(when);
                    top.Children.Add(Txt(item.App, 11.5, ZenStyle.Pond, FontWeights.SemiBold));
                    col.Children.Add(top);
                    if (!string.IsNullOrEmpty(item.Title)) col.Children.Add(Txt(item.Title, 13.5, ZenStyle.Ink, FontWeights.SemiBold));
                    // Bodies are capped at a height of 54 with an ellipsis, so one long message
                    // cannot stretch the list.
                    if (!string.IsNullOrEmpty(item.Body)) { var b = Txt(item.Body, 12.5, ZenStyle.Ink2); b.MaxHeight = 54; b.TextTrimming = TextTrimming.CharacterEllipsis; col.Children.Add(b); }
                    var card = new Border { Child = col, CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand, ToolTip = L("Klick blendet aus", "Click to dismiss") };
                    ZenStyle.Press(card, Ui.C(0xFFFFFF, 150), Ui.C(0xFFFFFF, 215));
                    // A click dismisses just that item and rebuilds the list.
                    card.MouseLeftButtonUp += (s, e) => { Notify.Dismiss(item); refresh(); };
                    list.Children.Add(card);
                }
            };
            refresh();
        }

        FrameworkElement ZenCalendar()
        {
            // month always holds the first day of the shown month; the arrows move it by one month
            // and redraw.
            var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var wrap = new StackPanel();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var title = Txt("", 14, ZenStyle.Ink, FontWeights.SemiBold);
            var arrows = new StackPanel { Orientation = Orientation.Horizontal };
            Action draw = null;
            Func<string, int, Border> arrow = (g, delta) =>
            {
                // Each arrow shifts month by delta and calls draw, which is assigned further down.
                var a = ZenStyle.Stone(g, () => { month = month.AddMonths(delta); draw(); }, null, 28, Ui.C(0xFFFFFF, 120));
                a.Margin = new Thickness(4, 0, 0, 0); return a;
            };
            arrows.Children.Add(arrow("", -1)); arrows.Children.Add(arrow("", 1));
            DockPanel.SetDock(arrows, Dock.Right); head.Children.Add(arrows);
            head.Children.Add(title);
            wrap.Children.Add(head);

            var grid = new UniformGrid { Columns = 7 };
            wrap.Children.Add(grid);

            draw = () =>
            {
                title.Text = month.ToString("MMMM yyyy", Ci);
                grid.Children.Clear();
                var wd = Ci.DateTimeFormat.AbbreviatedDayNames;
                for (int i = 0; i < 7; i++)
                {
                    // AbbreviatedDayNames begins with Sunday, so index (i + 1) % 7 gives a
                    // Monday-first header; each name is cut to two letters.
                    var h = Txt(wd[(i + 1) % 7].Substring(0, 2), 11.5, ZenStyle.Ink2, FontWeights.SemiBold);
                    h.TextAlignment = TextAlignment.Center; h.Margin = new Thickness(0, 0, 0, 4);
                    grid.Children.Add(h);
                }
                // Blank cells before day 1. DayOfWeek counts Sunday as 0, and adding 6 mod 7 turns
                // that into Monday = 0 through Sunday = 6, so a month starting on a Sunday gets 6
                // blanks.
                int pad = ((int)month.DayOfWeek + 6) % 7;
                for (int i = 0; i < pad; i++) grid.Children.Add(new Border());
                for (int d = 1; d <= DateTime.DaysInMonth(month.Year, month.Month); d++)
                {
                    // Only the real current day gets the Koi circle, so it shows only while the
                    // current month is on screen.
                    bool today = month.Year == DateTime.Today.Year && month.Month == DateTime.Today.Month && d == DateTime.Today.Day;
                    // Day d lands in column (pad + d − 1) mod 7, and columns 5 and 6 are Saturday
                    // and Sunday; for example, pad 2 and day 4 give column 5.
                    bool weekend = (pad + d - 1) % 7 >= 5;
                    var tb = Txt(d.ToString(), 13, today ? Colors.White : weekend ? ZenStyle.Ink2 : ZenStyle.Ink, today ? FontWeights.SemiBold : FontWeights.Normal);
                    tb.TextAlignment = TextAlignment.Center; tb.VerticalAlignment = VerticalAlignment.Center;
                    grid.Children.Add(new Border
                    {
                        Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                        Background = today ? Ui.B(ZenStyle.Koi) : Brushes.Transparent, Child = tb,
                    });
                }
            };
            draw();
            return wrap;
        }

        void BuildSevenClock()
        {
            var date = Txt("", 12, SevenLink);
            date.Margin = new Thickness(2, 0, 0, 8);
            body.Children.Add(date);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var clock = new AnalogClock { Width = 150, Height = 150, Margin = new Thickness(0, 4, 18, 0), VerticalAlignment = VerticalAlignment.Top };
            row.Children.Add(clock);
            // Language comes from Ci, so month and day names follow the chosen language.
            var cal = new System.Windows.Controls.Calendar
            {
                DisplayDate = DateTime.Today, SelectedDate = DateTime.Today, IsTodayHighlighted = true,
                Language = XmlLanguage.GetLanguage(Ci.IetfLanguageTag),
            };
            row.Children.Add(cal);
            body.Children.Add(row);
            // InvalidateVisual makes the clock render again, and OnRender reads the current time.
            Every(1, () => { date.Text = DateTime.Now.ToString(De ? "dddd, d. MMMM yyyy" : "dddd, MMMM d, yyyy", Ci); clock.InvalidateVisual(); });
            Link(L("Datum- und Uhrzeiteinstellungen ändern …", "Change date and time settings …"), () => ShellActions.Run("control.exe", "timedate.cpl"));
        }

        // an analog clock face with hour, minute and second hands
        sealed class AnalogClock : FrameworkElement
        {
            /// <summary>
            /// The clock has no timer of its own, so its hands only move when it is invalidated.
            /// </summary>
            protected override void OnRender(DrawingContext dc)
            {
                // r is both the radius and the centre; the face uses radius r − 2 so the 3-wide
                // rim stays inside the element.
                double s = ActualWidth, r = s / 2;
                var face = new RadialGradientBrush(Ui.C(0xFFFFFF), Ui.C(0xD9E3EE)) { GradientOrigin = new Point(0.4, 0.3) };
                dc.DrawEllipse(face, new Pen(Ui.B(0x8AA2BD), 3), new Point(r, r), r - 2, r - 2);
                dc.DrawEllipse(null, new Pen(Ui.B(0xFFFFFF, 200), 1), new Point(r, r), r - 5, r - 5);
                for (int i = 0; i < 60; i++)
                {
                    // The 60 ticks are 6° (π/30) apart. Every fifth tick is an hour mark, 16 long
                    // and 2.2 thick instead of 11 and 1.
                    double a = i * Math.PI / 30, len = i % 5 == 0 ? 16 : 11;
                    double rr = r - len, rr2 = r - 8;
                    // Using x = r + len·sin a and y = r − len·cos a puts angle 0 at twelve o'clock
                    // and turns clockwise; each tick runs from r − len out to r − 8.
                    dc.DrawLine(new Pen(Ui.B(i % 5 == 0 ? Ui.C(0x2E3C4D) : Ui.C(0x8A98A8)), i % 5 == 0 ? 2.2 : 1),
                        new Point(r + rr * Math.Sin(a), r - rr * Math.Cos(a)),
                        new Point(r + rr2 * Math.Sin(a), r - rr2 * Math.Cos(a)));
                }
                var now = DateTime.Now;
                void Hand(double angle, double len, double width, Color col)
                {
                    double a = angle * Math.PI / 180;
                    var pen = new Pen(Ui.B(col), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    // Each hand starts 8 behind the centre on the opposite side, which gives it a
                    // short tail.
                    dc.DrawLine(pen, new Point(r - 8 * Math.Sin(a), r + 8 * Math.Cos(a)), new Point(r + len * Math.Sin(a), r - len * Math.Cos(a)));
                }
                // The hour hand turns 30° per hour plus the minute fraction; 3:30 gives 3.5 × 30 =
                // 105°.
                Hand((now.Hour % 12 + now.Minute / 60.0) * 30, r * 0.5, 4.5, Ui.C(0x1F2A36));
                // The minute hand turns 6° per minute plus the seconds fraction, while the second
                // hand jumps 6° per whole second.
                Hand((now.Minute + now.Second / 60.0) * 6, r * 0.72, 3, Ui.C(0x1F2A36));
                Hand(now.Second * 6, r * 0.78, 1.2, Ui.C(0xC42B1C));
                dc.DrawEllipse(Ui.B(0x1F2A36), null, new Point(r, r), 4, 4);
            }
        }

    }
}
