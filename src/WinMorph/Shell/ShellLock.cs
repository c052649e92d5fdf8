using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Windows.Security.Credentials.UI;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// themed password entry. the user types the password into masked dots; the
    /// verdict is shown either through the shared prompt and box or, when render
    /// is set, through that callback instead.
    public sealed class LockAuth
    {
        readonly System.Text.StringBuilder pw = new System.Text.StringBuilder();
        string message; bool messageBad; bool blink;
        public bool AlwaysOpen;
        public Color Accent = Color.FromRgb(0, 255, 65);
        public bool Terminal = true;
        public DateTime LastInput = DateTime.Now;

        public TextBlock Prompt, Info;     // shared prompt and status line when no renderer is set
        public Border Box;                 // shared box flashed red on a wrong password when no callback is set

        // renderer contract for a non-terminal surface:
        //   Render      redraw from the lock's own state: message, note color, blink
        //   OnDenied    wrong password, the renderer plays its own shake
        //   OnGranted   right password, the renderer shows its own confirmation
        public bool HelloReady, Busy;
        public Action UseHello, UseWindows, Submit;
        public Func<Key, bool> KeyFilter;
        public Action Render, OnDenied, OnGranted;

        public bool Typing { get; private set; }          // a password is being typed
        public string Note { get { return message; } }     // status shown under the box
        public bool NoteBad { get { return messageBad; } }
        public bool Blink { get { return blink; } }        // caret or blinking ring to draw
        public bool Unlocked { get; private set; }        // last typed password was accepted

        static bool De { get { return Loc.De; } }
        static string L(string de, string en) { return De ? de : en; }

        public int Length { get { return pw.Length; } }

        /// first keystroke of the session starts a password.
        public void Begin()
        {
            // Repeated calls do nothing, so later keystrokes neither reset LastInput nor clear a
            // message shown since the first one.
            if (Typing) return;
            Typing = true; LastInput = DateTime.Now; message = null; Changed();
        }

        /// one typed character.
        public void Add(char c)
        {
            // Input is capped at 256 characters. Extra keystrokes are dropped but still count as
            // activity and clear the message.
            if (pw.Length < 256) pw.Append(c);
            LastInput = DateTime.Now; message = null; Changed();
        }

        public void Backspace()
        {
            // On an empty buffer this still refreshes LastInput and redraws. Unlike Add, it leaves
            // the current message in place.
            if (pw.Length > 0) pw.Length--;
            LastInput = DateTime.Now; Changed();
        }

        /// what the user typed so far; the buffer is wiped afterwards.
        public string Take()
        {
            // The string is built before Clear runs, so the caller gets the full text even though
            // the buffer is wiped.
            string s = pw.ToString(); Clear(); return s;
        }

        void Clear()
        {
            // Each character is overwritten in place before the length drops to zero, rather than
            // only shortening the builder.
            for (int i = 0; i < pw.Length; i++) pw[i] = '\0';
            pw.Length = 0;
        }

        /// back to an empty box.
        public void Reset()
        {
            Clear(); Typing = false; Unlocked = false; message = null; Changed();
        }

        public void Message(string text, bool bad)
        {
            message = text; messageBad = bad; LastInput = DateTime.Now; Changed();
        }

        public void Tick()
        {
            // Each call flips the caret state, so the caller's timer interval sets the blink
            // period.
            blink = !blink;
            Changed();
        }

        /// redraw through the renderer, or else through the shared prompt and status line.
        public void Changed()
        {
            // A renderer replaces the built-in drawing entirely; Prompt and Info are never touched
            // while Render is set.
            if (Render != null) { Render(); return; }
            if (Prompt == null) return;
            string who = ShellActions.UserName.ToLower().Replace(' ', '_');
            string caret = blink ? "█" : " ";   // block caret
            if (!Typing)
            {
                Prompt.Text = Terminal ? L("sitzung gesperrt", "session locked") + " " + caret : "";
                if (Info != null)
                {
                    Info.Text = message ?? "";
                    Info.Foreground = Ui.B(message != null && messageBad ? Color.FromRgb(255, 59, 92)
                        : Applier.Mix(Accent, Colors.Black, 0.35));
                }
                return;
            }
            // At most 32 dots are shown, although up to 256 characters are kept. For example, 40
            // typed characters still show 32 dots.
            string dots = new string('•', Math.Min(pw.Length, 32));
            Prompt.Text = Terminal
                ? L("passwort für ", "password for ") + who + ": " + dots + caret
                : (pw.Length == 0 ? L("Passwort", "Password") : dots) + (blink ? "|" : " ");
            if (Info != null)
            {
                Info.Text = message ?? "";
                Info.Foreground = Ui.B(message != null && messageBad ? Color.FromRgb(255, 59, 92)
                    : Applier.Mix(Accent, Colors.Black, Terminal ? 0.35 : 0));
                // outside terminal mode a plain status line stays white
                if (!Terminal && message == null) Info.Foreground = Ui.B(Color.FromArgb(190, 255, 255, 255));
            }
        }

        /// wrong password: red outline and a short horizontal shake, then back to normal.
        public void Denied(string text)
        {
            Message(text, true);
            if (OnDenied != null) { OnDenied(); return; }
            if (Box == null) return;
            // The brush in use before the red outline is kept here and put back by the timer
            // below, after the 360 ms shake.
            Brush old = Box.BorderBrush;
            Box.BorderBrush = Ui.B(Color.FromRgb(255, 59, 92));
            TranslateTransform tr = new TranslateTransform();
            Box.RenderTransform = tr;
            DoubleAnimationUsingKeyFrames anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360) };
            // Seven key frames 60 ms apart span 0 to 360 ms, matching Duration. The swing shrinks
            // back to 0, so the box ends where it started.
            double[] xs = { 0, -14, 12, -9, 6, -3, 0 };
            int ti = 0;
            foreach (double x in xs)
            {
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(x, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ti * 60))));
                ti++;
            }
            tr.BeginAnimation(TranslateTransform.XProperty, anim);
            DispatcherTimer back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            // The timer stops on its first tick, so the border is restored exactly once, 900 ms
            // after the denial.
            back.Tick += (s, e) => { back.Stop(); Box.BorderBrush = old; };
            back.Start();
        }

        /// right password: accent outline and a welcome note, the session counts as unlocked.
        public void Granted()
        {
            message = Terminal ? L("zugriff erlaubt", "access granted") : L("Willkommen", "Welcome");
            messageBad = false;
            Typing = true;     // stay open so the accent ring shows
            // The typed password is wiped and Unlocked is set before OnGranted, so the callback
            // already sees the final state.
            Clear();
            Unlocked = true;
            if (OnGranted != null) { OnGranted(); return; }
            if (Prompt != null) Prompt.Text = Terminal ? L("sitzung entsperrt", "session unlocked") : "";
            if (Info != null) { Info.Text = message; Info.Foreground = Ui.B(Accent); }
            if (Box != null) Box.BorderBrush = Ui.B(Accent);
        }
    }

    /// windows hello consent prompt bound to a window, through the interop call of
    /// userconsentverifier that the windows projection holds.
    static class HelloInterop
    {
        public static async System.Threading.Tasks.Task<UserConsentVerificationResult> Request(IntPtr hwnd, string message)
        {
            // The window handle is passed so the Hello prompt belongs to that window.
            return await UserConsentVerifierInterop.RequestVerificationForWindowAsync(hwnd, message);
        }
    }
}
