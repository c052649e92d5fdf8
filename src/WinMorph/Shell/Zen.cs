/*
 * Runs three independent calm-down features from static state: a focus/break countdown, a
 * full-screen guided breathing window and a looping generated background sound. The timer keeps
 * only an end time and a focus flag. ToggleTimer starts or cancels it, Tick must be called
 * repeatedly to move focus into a break and then off, and TimerText reads the same fields for
 * display. Breathe keeps at most one window in the breath field, and SetSound replaces the single
 * player with a WAV built in memory by Wav. Shutdown clears all three.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WinMorph.Core;

namespace WinMorph.Shell;

/// <summary>Focus timer, breathing meditation and ambient sound – the OS has an inner life.</summary>
internal static class Zen
{
    // ---------- focus timer ----------
    static DateTime end = DateTime.MinValue;
    /// <summary>
    /// True while the running countdown is the 25-minute focus span, false during the 5-minute
    /// break; it has no meaning when end is MinValue.
    /// </summary>
    static bool focus;

    static bool De => Loc.De;
    static string L(string de, string en) => De ? de : en;

    public static bool Running => end > DateTime.Now;
    public static string TimerText
    {
        get
        {
            var left = end - DateTime.Now;
            if (left <= TimeSpan.Zero) return "";
            // Minutes are truncated from the total, so 24 min 59.7 s shows as "Fokus 24:59"/"Focus
            // 24:59"; spans over an hour keep counting minutes past 59.
            return (focus ? L("Fokus ", "Focus ") : L("Pause ", "Break ")) + ((int)left.TotalMinutes).ToString("00") + ":" + left.Seconds.ToString("00");
        }
    }

    public static void ToggleTimer()
    {
        if (Running)
        {
            // MinValue is the "off" marker that Tick checks; Running also becomes false at once.
            end = DateTime.MinValue;
            Notify.Show("Zen", L("Fokus beendet", "Focus stopped"));
        }
        else
        {
            focus = true;
            end = DateTime.Now.AddMinutes(25);
            Notify.Show("Zen", L("Fokus läuft – 25 Minuten", "Focus started – 25 minutes"));
        }
    }

    public static void Tick()
    {
        // Does nothing while off or before the deadline, so calling it often costs little; the
        // first call after the deadline switches phase only once because end is moved forward.
        if (end == DateTime.MinValue || DateTime.Now < end) return;
        if (focus)
        {
            focus = false;
            end = DateTime.Now.AddMinutes(5);
            Notify.Show("Zen", L("Pause – 5 Minuten", "Break – 5 minutes"), seconds: 12);
        }
        else
        {
            // After the break the cycle stops instead of starting a new focus span.
            end = DateTime.MinValue;
            Notify.Show("Zen", L("Pause vorbei", "Break is over"), seconds: 10);
        }
    }

    // ---------- breathing ----------
    static Window? breath;

    /// <summary>Breathing with a slow ripple: 4 in, 4 hold, 6 out, six rounds. A pebble on the pond.</summary>
    public static void Breathe(ShellTheme t)
    {
        // A second call while the window is open acts as a toggle and closes it; the Closed
        // handler then clears the field.
        if (breath is not null) { breath.Close(); return; }
        var mi = W32.Monitor(W32.MonitorAtCursor(), out double dpi);
        var w = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = new System.Windows.Media.ImageBrush(ZenStyle.FrostImage) { Stretch = System.Windows.Media.Stretch.Fill },
            Left = mi.rcMonitor.Left / dpi, Top = mi.rcMonitor.Top / dpi,
            Width = (mi.rcMonitor.Right - mi.rcMonitor.Left) / dpi, Height = (mi.rcMonitor.Bottom - mi.rcMonitor.Top) / dpi
        };
        // The semi-transparent mist layer sits over the frosted background and holds every visual
        // element.
        var grid = new Grid { Background = Ui.B(Ui.A(ZenStyle.Mist, 120)) };
        var scale = new ScaleTransform(0.55, 0.55);
        // The ring group starts at 0.55 scale, the same value the exhale ends on, so the first
        // inhale grows smoothly from the resting size.
        var wave = new Grid { Width = 380, Height = 380, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = scale, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        wave.Children.Add(new Ellipse { Fill = new RadialGradientBrush(Ui.A(ZenStyle.Pond, 120), Ui.A(ZenStyle.Pond, 10)) });
        for (int i = 0; i < 3; i++)
            wave.Children.Add(new Ellipse { Stroke = Ui.B(Ui.A(Colors.White, (byte)(200 - i * 50))), StrokeThickness = 2, Margin = new Thickness(i * 34) });
        var word = new TextBlock { FontFamily = ZenStyle.Family, FontWeight = System.Windows.FontWeights.Light, FontSize = 44, Foreground = Ui.B(ZenStyle.Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 90) };
        // One dot per round; Next fills them in order as rounds finish.
        for (int i = 0; i < 6; i++)
            dots.Children.Add(new Ellipse { Width = 14, Height = 14, Margin = new Thickness(7, 0, 7, 0), Fill = Ui.B(Ui.C(0xFFFFFF, 170)), Stroke = Ui.B(Ui.C(0xFFFFFF, 230)), StrokeThickness = 1 });
        var exit = ZenStyle.Stone("\uE711", () => w.Close(), L("Beenden", "Stop"), 44, Ui.C(0xFFFFFF, 170));
        exit.HorizontalAlignment = HorizontalAlignment.Right; exit.VerticalAlignment = VerticalAlignment.Top; exit.Margin = new Thickness(0, 32, 36, 0);
        grid.Children.Add(wave); grid.Children.Add(word); grid.Children.Add(dots); grid.Children.Add(exit);
        w.Content = grid;
        (string S, double Sec, double Size)[] phases = { (L("Einatmen", "Breathe in"), 4, 1.0), (L("Halten", "Hold"), 4, 1.0), (L("Ausatmen", "Breathe out"), 6, 0.55) };
        // Phase starts at -1 so the first Next call selects phase 0 (breathe in) without counting
        // a round.
        int round = 0, phase = -1;
        var timer = new System.Windows.Threading.DispatcherTimer();
        void Next()
        {
            // After the third phase the finished round's dot is coloured and the cycle restarts,
            // so one round lasts 4+4+6 = 14 s and six rounds last 84 s.
            if (++phase == phases.Length)
            {
                ((Ellipse)dots.Children[round]).Fill = Ui.B(ZenStyle.Koi);
                phase = 0; round++;
            }
            // Checked before indexing so phases are never read after the sixth dot; the window
            // closes instead.
            if (round == 6) { w.Close(); return; }
            var (s, sec, size) = phases[phase];
            word.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(600)));
            word.Text = s;
            // With no From value the animation runs from the current scale: 0.55→1.0 on inhale,
            // 1.0→1.0 on hold, 1.0→0.55 on exhale.
            var a = new DoubleAnimation(size, System.TimeSpan.FromSeconds(sec)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            // The timer fires again exactly when this phase's animation ends, so each tick starts
            // the next phase.
            timer.Interval = System.TimeSpan.FromSeconds(sec);
        }
        timer.Tick += (s, e) => Next();
        w.KeyDown += (s, e) => { if (e.Key == Key.Escape) w.Close(); };
        // Stopping the timer keeps Next from running on a closed window, and clearing breath lets
        // the next Breathe call open a new one.
        w.Closed += (s, e) => { timer.Stop(); breath = null; };
        w.Loaded += (s, e) => { ZenStyle.Ripple(grid, new Point(0.5, 0.5), 700); Next(); timer.Start(); w.Activate(); };
        breath = w;
        w.Show();
    }

    // ---------- ambient sound ----------
    public static int Sound => sound;
    static int sound = 0; // 0 off · 1 brown noise (stream) · 2 rain
    static System.Media.SoundPlayer? player;

    public static void SetSound(int which)
    {
        // Clamps out-of-range input, for example 5 becomes 2 and -1 becomes 0.
        sound = Math.Max(0, Math.Min(2, which));
        // The old player is stopped first so two loops never play together.
        StopSound();
        if (sound == 0) return;
        try
        {
            var ms = new MemoryStream(Wav(sound == 2));
            player = new System.Media.SoundPlayer(ms);
            player.PlayLooping();
        }
        catch { sound = 0; }
    }

    public static void StopSound()
    {
        // Errors from stopping or disposing are ignored so callers such as Shutdown can always
        // finish.
        try { player?.Stop(); player?.Dispose(); } catch { }
        player = null;
    }

    public static void Shutdown()
    {
        StopSound();
        sound = 0;
        end = DateTime.MinValue;
        breath?.Close();
    }

    /// <summary>Generates a 6-second loop, crossfaded so there is no seam. All in code – no audio files.</summary>
    internal static byte[] Wav(bool rain)
    {
        // n = 132,300 samples make up the loop; one extra second is rendered past it to feed the
        // crossfade.
        const int rate = 22050, secs = 6, n = rate * secs;
        var mix = new double[n + rate];
        // Fixed seeds make each sound identical on every call.
        var rnd = new Random(rain ? 2 : 1);
        double brown = 0; // integrated noise smooths the higher frequencies: brown noise
        // rain: filtered pink noise plus sparse droplets, each with a fast decay
        double b0 = 0, b1 = 0, b2 = 0, drop = 0, dphase = 0, dfreq = 0;
        for (int i = 0; i < mix.Length; i++)
        {
            double w = rnd.NextDouble() * 2 - 1;
            if (!rain)
            {
                // Dividing by 1.02 leaks the sum back toward zero so the random walk stays
                // bounded.
                brown = (brown + 0.02 * w) / 1.02;
                mix[i] = brown * 3.2;
            }
            else
            {
                b0 = 0.99765 * b0 + w * 0.0990460;
                b1 = 0.96300 * b1 + w * 0.2965164;
                b2 = 0.57000 * b2 + w * 1.0526913;
                double noise = (b0 + b1 + b2 + w * 0.1848) * 0.09;
                // A new droplet starts only after the last has faded below 0.01; at 0.9975 per
                // sample a 0.12 droplet needs about 990 samples, roughly 45 ms, to get there.
                if (drop < 0.01 && rnd.NextDouble() < 0.0009)
                {
                    drop = 0.12 + rnd.NextDouble() * 0.2;
                    dfreq = 1800 + rnd.NextDouble() * 3000;
                    dphase = 0;
                }
                dphase += dfreq * 2 * Math.PI / rate;
                double sine = drop * Math.Sin(dphase);
                drop *= 0.9975;
                mix[i] = noise + sine;
            }
        }
        // crossfade: the first second is blended with the end so the loop is seamless
        for (int i = 0; i < rate; i++)
        {
            double f = i / (double)rate;
            // At i = 0, f = 0 and the sample becomes mix[n], which follows mix[n-1] without a jump
            // when playback wraps. By i = rate−1 it is almost entirely the original sample.
            mix[i] = mix[i] * f + mix[n + i] * (1 - f);
        }
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            // The RIFF size is 36 header bytes plus data, 36 + 264,600 = 264,636 for mono 16-bit
            // at 22,050 Hz.
            bw.Write("RIFF".ToCharArray()); bw.Write(36 + n * 2);
            bw.Write("WAVEfmt ".ToCharArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data".ToCharArray()); bw.Write(n * 2);
            for (int i = 0; i < n; i++)
                bw.Write((short)(Math.Max(-1, Math.Min(1, mix[i] * 0.35)) * 32767));
        }
        return ms.ToArray();
    }
}
