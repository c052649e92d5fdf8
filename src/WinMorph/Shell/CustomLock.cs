/*
 * Covers each monitor that W32.Monitors returns with a topmost black window: the first gets the
 * lock mask and the rest a secondary picture. It unlocks only after the password passes LogonUser
 * on a worker thread or Windows Hello reports Verified. Key and text input from every lock window
 * feeds the shared LockAuth, and Verify drains it; on success Unlock calls Close, which shuts the
 * windows and timers and turns screensaver activation back on. Three dispatcher timers started in
 * ShowCore keep the windows topmost, watch the input desktop and foreground window, and send idle
 * typing back to the rest picture. An exception in ShowCore or Guard, five wrong passwords, a lost
 * input desktop, a foreign foreground window for about six seconds, or suspend all lead to
 * RealLock, which locks Windows and then closes the overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>Eine eigene, vollflächige Sperre. Deckt auf jedem Monitor sofort schwarz ab,
    /// erkennt Windows Hello, prüft das Passwort im Hintergrund und öffnet erst danach.
    ///
    /// Bombensicher heißt: egal was schiefgeht, greift die echte Windows-Sperre.</summary>
    public static class CustomLock
    {
        /// <summary>
        /// Lock windows in monitor order; the first one holds the mask and is the one Focus
        /// activates and Hello uses as its owner.
        /// </summary>
        static readonly List<Window> windows = new List<Window>();
        /// <summary>
        /// Native handles of the lock windows, which the topmost timer re-raises and Guard treats
        /// as our own foreground windows.
        /// </summary>
        static readonly HashSet<IntPtr> handles = new HashSet<IntPtr>();
        /// <summary>
        /// Set first in ShowCore and cleared first in Close; Show, ForceClose, Guard, RealLock and
        /// the windows' Closing handlers branch on it.
        /// </summary>
        static volatile bool active;
        static DispatcherTimer guard, topmost, idleBack;
        public static bool Active { get { return active; } }
        static LockAuth auth;
        static bool De { get { return Loc.De; } }
        static string L(string de, string en) { return De ? de : en; }
        /// <summary>
        /// Picks the terminal-style pair when there is no LockAuth yet or the mask is a terminal,
        /// otherwise the Windows-style pair, then the language via L.
        /// </summary>
        static string M(string termDe, string termEn, string de, string en) { return auth == null || auth.Terminal ? L(termDe, termEn) : L(de, en); }
        static ShellTheme theme;
        /// <summary>
        /// Wrong passwords since the last Show; the fifth one hands over to RealLock.
        /// </summary>
        static int fails;
        /// <summary>
        /// Consecutive Guard ticks with a foreign window in front; any tick that finds our own
        /// window resets it.
        /// </summary>
        static int fgMisses;
        static volatile bool helloBusy;
        static volatile bool verifying;
        /// <summary>
        /// Start of the lock; Grace and the two-second delay for L are both measured from it.
        /// </summary>
        static DateTime shownAt;

        /// <summary>
        /// Draws the mask off screen at -32000 and saves three PNGs with the given prefix: idle,
        /// typing and denied, 1.1 s apart, then calls done. It replaces the static auth with its
        /// own LockAuth.
        /// </summary>
        public static void RenderTest(string presetId, string prefix, Action done)
        {
            // Falls back to the terminal preset when the id is unknown.
            var p = Presets.Find(presetId) ?? Presets.Find("terminal");
            var th = ShellThemes.ForLock(p.Id);
            var a = new LockAuth();
            auth = a;
            var w = new Window {
                WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
                Left = -32000, Top = -32000, Width = 1600, Height = 900,
                Background = Brushes.Black, FontFamily = new FontFamily(th.Font),
                Content = LockScreen.BuildLock(th, p, a)
            };
            // The window is shown before the first tick so the content has an ActualWidth and
            // ActualHeight to render at.
            w.Show();
            int step = 0;
            DispatcherTimer tm = null;
            tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
            // Renders the window content at its laid-out size and 96 dpi into a PNG file at the
            // given path.
            Action<string> shot = f => {
                var s = (FrameworkElement)w.Content;
                var rt = new System.Windows.Media.Imaging.RenderTargetBitmap((int)s.ActualWidth, (int)s.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                rt.Render(s);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rt));
                using (var fs = File.Create(f)) enc.Save(fs);
            };
            // Ticks at about 1.1 s, 2.2 s and 3.3 s; each shot captures the state set up by the
            // tick before it.
            tm.Tick += delegate {
                step++;
                // After the idle shot, eight characters are typed so the next shot shows a filled
                // mask.
                if (step == 1) { shot(prefix + "-idle.png"); a.Begin(); foreach (var c in "geheim12") a.Add(c); }
                else if (step == 2) { shot(prefix + "-typing.png"); a.Take(); a.Denied(M("zugriff verweigert: falsches passwort", "access denied: wrong password", "Der Benutzername oder das Kennwort ist falsch.", "The user name or password is incorrect.")); }
                else if (step == 3) { shot(prefix + "-denied.png"); tm.Stop(); LockScreen.StopTimers(); w.Close(); done(); }
            };
            // The timer is the only thing that ends the test; done runs on the third tick after
            // the window closes.
            tm.Start();
        }
        /// <summary>
        /// Set when a printable key wakes the mask, so that the PreviewTextInput following that
        /// KeyDown is swallowed and not typed.
        /// </summary>
        static bool eatWakeText;

        public static event Action Closed;
        /// <summary>
        /// Does nothing while no lock is shown.
        /// </summary>
        public static void ForceClose() { if (active) Close(); }

        public static void Show(string presetId = null)
        {
            // A second call while a lock stands is ignored, so windows and timers are never
            // doubled.
            if (active) return; // niemals zweimal
            // Any exception while building the lock is logged and replaced by the Windows lock, so
            // the machine still ends up locked.
            try { ShowCore(presetId); }
            catch (Exception ex) { Log(ex); RealLock(); } // wenn das Bild nicht geht, aber die Sperre
        }

        static void ShowCore(string presetId)
        {
            // Set before any window exists so that a nested Show returns and each window's Closing
            // is cancelled from the start.
            active = true;
            fails = 0;
            fgMisses = 0;
            helloBusy = false;
            verifying = false;
            shownAt = DateTime.Now;
            // Preset comes from the argument, else the LastPreset registry value, else the first
            // preset when neither resolves.
            var preset = Presets.Find(presetId ?? Reg.Get("HKCU\\Software\\WinMorph", "LastPreset") as string ?? "") ?? Presets.All[0];
            theme = ShellThemes.ForLock(preset.Id);
            // The mask's Hello, Windows and submit actions run the same paths as F1, F2 and
            // Return.
            auth = new LockAuth
            {
                UseHello = Hello,
                UseWindows = RealLock,
                Submit = Verify
            };
            // Runs asynchronously; HelloReady arrives later and triggers a redraw on its own.
            CheckHello(auth);
            HackerPanel.CloseAll();
            HoverPreview.CloseNow();
            // Bildschirmschoner aus, solange die Sperre steht (SPI_SETSCREENSAVEACTIVE).
            Native.SystemParametersInfo(17, 0, IntPtr.Zero, 0);
            // Only the first monitor in enumeration order receives the interactive mask.
            bool primary = true;
            foreach (var h in W32.Monitors())
            {
                // Monitor bounds in pixels are divided by dpi; with dpi 1.5 a 3840-pixel-wide
                // monitor gives a Width of 2560.
                var info = W32.Monitor(h, out var dpi);
                var w = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    Topmost = true,
                    ShowInTaskbar = false,
                    Left = info.rcMonitor.Left / dpi,
                    Top = info.rcMonitor.Top / dpi,
                    Width = (info.rcMonitor.Right - info.rcMonitor.Left) / dpi,
                    Height = (info.rcMonitor.Bottom - info.rcMonitor.Top) / dpi,
                    Background = Brushes.Black,
                    Cursor = Cursors.None,
                    FontFamily = new FontFamily(theme.Font),
                    AllowsTransparency = false
                };
                var content = primary ? LockScreen.BuildLock(theme, preset, auth) : LockScreen.BuildSecondary(theme, preset);
                if (content is FrameworkElement fe)
                {
                    // Content starts invisible and fades in over 350 ms once loaded, over the
                    // already black window.
                    fe.Opacity = 0;
                    fe.Loaded += (_, __) => fe.BeginAnimation(UIElement.OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350)));
                }
                w.Content = content;
                // Every lock window routes input to the same handlers, so typing on any monitor
                // reaches the one mask.
                w.PreviewKeyDown += OnKeyDown;
                // PreviewTextInput, nicht nur KeyDown: für Zeichen liefert WPF sauberes
                // Unicode samt Tastaturlayout und Tottasten.
                w.PreviewTextInput += OnText;
                // A click after the grace period shows the cursor and wakes the mask, like a key
                // would.
                w.MouseDown += (_, e) => { if (Grace) return; w.Cursor = Cursors.Arrow; auth.Begin(); };
                // Die Maus erst beim Bewegen einblenden.
                w.MouseMove += (_, e) => { if (!Grace && w.Cursor == Cursors.None) w.Cursor = Cursors.Arrow; };
                // While the lock is active no window can be closed from outside; Close clears
                // active before closing them.
                w.Closing += (_, e) => { if (active) e.Cancel = true; };
                RenderGuard.Watch(w);
                windows.Add(w);
                w.Show();
                // The native handle exists only after Show, so it is collected here for the
                // topmost timer and Guard.
                handles.Add(new WindowInteropHelper(w).Handle);
                primary = false;
            }
            // First redraw after all windows exist; keyboard focus goes to the mask window.
            auth.Changed();
            Focus();

            // Alle 400 ms wieder ganz nach oben (HWND_TOPMOST), außer während Hello.
            topmost = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Normal,
                (_, __) => { if (helloBusy) return; // nie während ein Hello-Dialog offen steht
                    // Flags 0x13 keep size and position and do not activate, so re-raising never
                    // steals focus between lock windows.
                    foreach (var h in handles) W32.SetWindowPos(h, W32.HWND_TOPMOST, 0, 0, 0, 0, 0x13); }, Dispatcher.CurrentDispatcher);
            // Alle 250 ms Eingabedesktop und Vordergrundfenster prüfen.
            guard = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal,
                (_, __) => Guard(), Dispatcher.CurrentDispatcher);
            // Wer angefangen hat zu tippen und eine halbe Minute nichts mehr eingibt,
            // landet wieder im Ruhebild.
            idleBack = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
                (_, __) => { if (auth.Typing && !verifying && !helloBusy && (DateTime.Now - auth.LastInput).TotalSeconds > 30) { auth.Reset(); auth.Changed(); } }, Dispatcher.CurrentDispatcher);
        }

        // Die Grace-Periode. In den ersten 900 ms nach dem Einblenden zählt keine Eingabe;
        // die Taste, die die Sperre geweckt hat, gehört nicht in die Maske.
        static bool Grace { get { return (DateTime.Now - shownAt).TotalMilliseconds < 900; } }

        /// <summary>Freigabe anzeigen und die Sperre kurz danach schließen.</summary>
        static void Unlock()
        {
            // Shows the granted state first; the 450 ms delay lets it be seen before the windows
            // go away.
            auth.Granted();
            var tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            tm.Tick += (_, e) => { tm.Stop(); Close(); };
            tm.Start();
        }

        static void Close()
        {
            // Cleared first so the Closing handlers let the windows close and Guard stops acting.
            active = false;
            guard?.Stop();
            topmost?.Stop();
            idleBack?.Stop();
            idleBack = null;
            topmost = null;
            guard = null;
            // Closes from a copy of the list; a window that throws on close does not stop the
            // others.
            foreach (var w in windows.ToList()) { try { w.Close(); } catch { } }
            windows.Clear();
            handles.Clear();
            // Clears whatever was typed so the next lock starts empty.
            auth?.Reset();
            LockScreen.StopTimers();
            // Turns screensaver activation back on, the counterpart of the call in ShowCore.
            Native.SystemParametersInfo(17, 1, IntPtr.Zero, 0);
            // Raised on every close, whether after an unlock or after RealLock.
            Closed?.Invoke();
        }

        // -------------------------------------------------------------- eingabe

        static void Focus()
        {
            // Does nothing when no lock window exists; otherwise activates the mask window
            // natively and in WPF and gives it keyboard focus.
            var w = windows.FirstOrDefault();
            if (w == null) return;
            W32.Activate(new WindowInteropHelper(w).Handle);
            w.Activate();
            Keyboard.Focus(w);
        }

        // Tasten, die allein nicht zur Eingabe wecken (L erst nach zwei Sekunden).
        static readonly Key[] Ignore = {
            Key.LWin, Key.RWin, Key.LeftShift, Key.RightShift, Key.LeftCtrl, Key.RightCtrl,
            Key.LeftAlt, Key.RightAlt, Key.System, Key.Capital, Key.NumLock, Key.L, Key.Apps,
            Key.VolumeUp, Key.VolumeDown, Key.VolumeMute, Key.MediaPlayPause };

        /// <summary>
        /// Key order matters: suppression first, then busy and grace checks, then waking, and only
        /// then editing keys while typing.
        /// </summary>
        static void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Cleared on each key so only the text of the waking key itself is eaten.
            eatWakeText = false;
            // Alt combinations arrive as Key.System with the real key in SystemKey.
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            // Digits, numpad keys from NumPad0 to Divide, letters, space and the OEM range count
            // as printable; their text arrives through OnText.
            bool printable = (k >= Key.D0 && k <= Key.D9) || (k >= Key.NumPad0 && k <= Key.Divide)
                       || (k >= Key.A && k <= Key.Z) || k == Key.Space || (k >= Key.Oem1 && k <= Key.OemBackslash);
            // Nicht druckbare Tasten und Systemtasten nie an das Fenster.
            if (!printable || e.Key == Key.System) e.Handled = true;
            // während verifiziert wird kommt nichts durch und nichts geht verloren
            if (verifying || helloBusy) { e.Handled = true; return; }
            // During grace the key is dropped; printable keys are still swallowed later because
            // OnText also checks Grace.
            if (Grace) return;
            // eine gehaltene Taste weckt nicht mehrfach; beim Tippen wiederholt sie normal.
            if (e.IsRepeat && !auth.Typing) return;
            if (!auth.Typing)
            {
                // Modifier, lock and media keys alone do not wake the mask; L is handled by the
                // next check.
                if (Ignore.Contains(k) && k != Key.L) return;
                if (k == Key.L && (DateTime.Now - shownAt).TotalSeconds < 2) return; // L erst nach zwei Sekunden
                auth.Begin();
                // When the mask is always open the waking key's character is kept as the first
                // typed character.
                eatWakeText = printable && !auth.AlwaysOpen; // die Taste, die wach macht, weckt, der Keypress noch nicht
                // F1 and F2 both wake and act at once; Return submits straight away only when the
                // mask is always open.
                if (k == Key.F1) Hello();
                if (k == Key.F2) RealLock();
                if (k == Key.Return && auth.AlwaysOpen) Verify();
                return;
            }
            // A key the mask's filter consumes is neither typed nor treated as a command.
            if (auth.KeyFilter != null && auth.KeyFilter(k)) { e.Handled = true; return; }
            switch (k)
            {
                case Key.Return: Verify(); break;
                case Key.Escape: auth.Reset(); auth.Changed(); break;
                case Key.Back: auth.Backspace(); break;
                case Key.F1: Hello(); break;
                case Key.F2: RealLock(); break;
                // Ctrl+V pastes clipboard text minus control characters; clipboard errors are
                // ignored and nothing is added.
                case Key.V when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
                    try
                    {
                        if (Clipboard.ContainsText())
                        {
                            var t = Clipboard.GetText();
                            for (int i = 0; i < t.Length; i++) if (!char.IsControl(t[i])) auth.Add(t[i]);
                        }
                    }
                    catch { } break;
            }
        }

        static void OnText(object sender, TextCompositionEventArgs e)
        {
            // Text never reaches the window; characters reach the mask only through auth.Add.
            e.Handled = true;
            if (eatWakeText) { eatWakeText = false; return; }
            // Characters are dropped while busy, during grace, or before the mask has woken.
            if (verifying || helloBusy || Grace || !auth.Typing) return;
            var s = e.Text;
            for (int i = 0; i < s.Length; i++) if (!char.IsControl(s[i])) auth.Add(s[i]);
        }

        // -------------------------------------------------------------- kennwort

        static void Verify()
        {
            // Ignored while a check or Hello is running, so one password is never checked twice.
            if (verifying || helloBusy) return;
            // An empty mask only shows a hint and does not count as a failed attempt.
            if (auth.Length == 0)
            {
                auth.Message(M("passwort eingeben", "type your password", "Gib dein Kennwort ein.", "Type your password."), false);
                return;
            }
            // Busy flags are set before the worker starts, so keys, Hello and idle reset all hold
            // off until the result returns.
            verifying = true;
            auth.Busy = true;
            auth.Changed();
            auth.Message(M("prüfe …", "verifying …", "Einen Moment …", "One moment …"), false);
            // Take removes the password from the mask; only this local copy goes to the worker.
            var pw = auth.Take();
            var user = Environment.UserName;
            var domain = Environment.UserDomainName;
            // The continuation runs on the UI dispatcher, so auth, fails and Unlock are only
            // touched there.
            Task.Run(() => CheckPassword(user, domain, pw)).ContinueWith(t =>
            {
                verifying = false;
                auth.Busy = false;
                if (t.Result) { Unlock(); return; }
                fails++;
                // The fifth wrong attempt shows the message and gives way to the Windows lock
                // instead of another denial.
                if (fails >= 5)
                {
                    auth.Message(M("zu viele versuche – windows übernimmt", "too many attempts – windows takes over",
                        "Zu viele Versuche – Windows übernimmt die Anmeldung", "Too many attempts – Windows takes over the sign-in"), true);
                    RealLock();
                    return;
                }
                auth.Denied(M("zugriff verweigert: falsches passwort", "access denied: wrong password", "Der Benutzername oder das Kennwort ist falsch.", "The user name or password is incorrect."));
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LogonUser(string user, string domain, string password, int type, int provider, out IntPtr token);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        /// <summary>Prüft das Kennwort über LogonUser und schließt das Token sofort wieder.</summary>
        static bool CheckPassword(string user, string domain, string pw)
        {
            try
            {
                // Tries the user's domain, then the local machine; Distinct skips the second try
                // when both are the same, and the first success wins.
                foreach (var d in new[] { domain, "." }.Distinct())
                {
                    // Type 2 is an interactive logon with the default provider; only whether it
                    // succeeds is used.
                    if (LogonUser(user, d, pw, 2 /*INTERACTIVE*/, 0 /*DEFAULT*/, out var t))
                    {
                        // The token serves only as proof and is closed right away.
                        CloseHandle(t);
                        return true;
                    }
                }
                return false;
            }
            catch { return false; }
        }

        // -------------------------------------------------------------- Windows Hello

        /// <summary>Fragt ab, ob Windows Hello verfügbar ist, und meldet es der Maske.</summary>
        static async void CheckHello(LockAuth a)
        {
            try
            {
                // Only the availability result is stored; failures leave HelloReady unchanged.
                var avail = await Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync();
                a.HelloReady = avail == Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available;
                // Redraws only if this LockAuth is still the current one and the lock is still up,
                // since a later Show or RenderTest may have replaced it.
                if (ReferenceEquals(auth, a) && active) a.Changed();
            }
            catch { }
        }

        /// <summary>Windows Hello abfragen. Wird gerade verifiziert, kommt kein Hello dazwischen.</summary>
        static async void Hello()
        {
            // helloBusy also pauses the topmost timer, Guard's foreground check, the idle reset
            // and all key input until the dialog ends.
            if (helloBusy || verifying) return;
            helloBusy = true;
            auth.Message(M("windows hello: finger auflegen oder in die kamera schauen",
                "windows hello: touch the sensor or look at the camera",
                "Finger auflegen oder in die Kamera schauen", "Touch the sensor or look at the camera"), false);
            try
            {
                // Availability is checked again at request time, as the setup may have changed
                // since the lock was shown.
                if (await Windows.Security.Credentials.UI.UserConsentVerifier.CheckAvailabilityAsync() !=
                    Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available)
                {
                    auth.Message(M("windows hello ist nicht eingerichtet", "windows hello is not set up",
                        "Windows Hello ist nicht eingerichtet.", "Windows Hello is not set up."), true);
                    return;
                }
                // The mask window's handle becomes the owner of the Hello dialog.
                var handle = new WindowInteropHelper(windows[0]).Handle;
                var res = await HelloInterop.Request(handle, L("WinMorph entsperren", "Unlock WinMorph"));
                // Only Verified unlocks; every other result leaves the lock standing and counts no
                // failure.
                if (res == Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified) Unlock();
                else auth.Message(M("windows hello abgebrochen", "windows hello cancelled",
                        "Windows Hello wurde abgebrochen.", "Windows Hello was cancelled."), true);
            }
            catch (Exception ex) { Log(ex); auth.Message(M("windows hello nicht verfügbar", "windows hello unavailable",
                    "Windows Hello ist gerade nicht verfügbar.", "Windows Hello is unavailable right now."), true); }
            finally { helloBusy = false; if (active) Focus(); }
        }

        // -------------------------------------------------------------- bildschirmwache

        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

        /// <summary>
        /// Returns false for every handle, so the process-id test alone decides.
        /// </summary>
        static bool IsShellBar(IntPtr h) => false; // die taskleiste ist ein anderer prozess

        static void Guard()
        {
            if (!active) return;
            try
            {
                // 0x0100 asks for the right to switch desktops; if the input desktop cannot be
                // opened the Windows lock takes over.
                var d = OpenInputDesktop(0, false, 0x0100);
                if (d == IntPtr.Zero) { RealLock(); return; }
                CloseDesktop(d);
                if (helloBusy) return; // der Dialog gehört nicht uns und redet nicht mit dem Fokus
                var fg = GetForegroundWindow();
                // No foreground window counts neither as a miss nor as ours.
                if (fg == IntPtr.Zero) return;
                bool ours = handles.Contains(fg);
                if (!ours && fg != IntPtr.Zero)
                {
                    GetWindowThreadProcessId(fg, out var pid);
                    // Any other window of this process also counts as ours.
                    ours = pid == System.Diagnostics.Process.GetCurrentProcess().Id && !IsShellBar(fg);
                }
                if (ours) { fgMisses = 0; return; }
                // Fremdes Fenster vorne: Fokus zurückholen, nach 24 Runden (rund 6 Sekunden)
                // übernimmt die echte Sperre.
                fgMisses++;
                Focus();
                if (fgMisses >= 24) RealLock();
            }
            catch (Exception ex) { Log(ex); RealLock(); }
        }

        static void Log(Exception ex)
        {
            // Appends the time and the full exception; write errors are swallowed so logging never
            // throws into a failure path.
            try { File.AppendAllText(Path.Combine(Backup.DataDir, "lock-errors.log"), DateTime.Now + "  " + ex + Environment.NewLine); }
            catch { }
        }

        // -------------------------------------------------------------- echte sperre

        public static void RealLock()
        {
            // Without an active overlay it only locks Windows.
            if (!active) { Task.Run(() => LockGuard.LockNow()); return; }
            // Guard stops first so it cannot fire RealLock again while the lock is requested; the
            // overlay closes only after LockNow returns.
            guard?.Stop();
            Task.Run(() => LockGuard.LockNow()).ContinueWith(_ => Close(),
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Vor dem Energiesparen übernimmt die echte Windows-Sperre.</summary>
        public static void Suspending() { if (active) RealLock(); }
    }
}
