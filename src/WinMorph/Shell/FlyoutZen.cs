/*
 * Builds the zen theme's own calm flyout. It has rows for a focus timer, a breathing exercise,
 * background sound, do-not-disturb, Bluetooth and brightness, placed through Setting or added to
 * body directly. Each control writes straight to the Zen, Notify or Hardware service, and a
 * one-second Every timer keeps the running focus countdown current. It also holds the classic-look
 * colours used by the builders in the other files.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinMorph.Core;

namespace WinMorph.Shell
{
    internal sealed partial class Flyout
    {
        /// <summary>
        /// The classic-look text, secondary, link and rule colours used by the other builders and
        /// by Chrome.
        /// </summary>
        static readonly Color SevenText = Ui.C(0x1E1E1E), SevenSub = Ui.C(0x5A5A5A), SevenLink = Ui.C(0x0066CC), SevenLine = Ui.C(0xD5DFE5);

        void BuildZen()
        {
            Heading(L("Ruhe", "Calm"));

            var focusText = Txt("", 12.5, ZenStyle.Ink2);
            Border focusHolder = new Border();
            FrameworkElement focusBtn = null;
            Action drawFocus = null;
            // Rebuilds the focus button on every call so its label and its primary fill follow
            // Zen.Running; the button calls it again after each toggle.
            drawFocus = () =>
            {
                focusText.Text = Zen.Running ? Zen.TimerText : L("25 Minuten Fokus, dann 5 Minuten Pause", "25 minutes of focus, then a 5 minute break");
                focusHolder.Child = focusBtn = Btn(Zen.Running ? L("Beenden", "Stop") : L("Starten", "Start"), () => { Zen.ToggleTimer(); drawFocus(); }, !Zen.Running);
            };
            Setting("\uE916", L("Fokus", "Focus"), focusHolder);
            // Indents the text just added beneath the focus title, past the 26-wide symbol column,
            // and pulls it up by 4.
            body.Children.Add(focusText); ((FrameworkElement)body.Children[body.Children.Count - 1]).Margin = new Thickness(26, -4, 0, 4);
            drawFocus();
            Every(1, () => { if (Zen.Running) focusText.Text = Zen.TimerText; });

            // The flyout closes first, and then the breathing exercise starts with the current
            // theme.
            Setting("\uE9F3", L("Atmen", "Breathe"), Btn(L("Eine Minute", "One minute"), () => { Done(); Zen.Breathe(t); }), L("Ein, halten, aus – sechs Runden", "In, hold, out – six rounds"));

            var sound = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 2, 0, 6) };
            var chips = new List<(int id, Border box, TextBlock tb)>();
            void markChips()
            {
                foreach (var (id, box, tb) in chips)
                {
                    bool sel = id == Zen.Sound;
                    box.Background = Ui.B(sel ? ZenStyle.Pond : Ui.C(0xFFFFFF, 150));
                    tb.Foreground = Ui.B(sel ? Colors.White : ZenStyle.Ink);
                }
            }
            string[] names = { L("Aus", "Off"), L("Rauschen", "Noise"), L("Regen", "Rain") };
            for (int i = 0; i < 3; i++)
            {
                // idx copies the loop variable, because a C# for loop shares one i across
                // iterations and every lambda would otherwise see its final value.
                int idx = i;
                var tb = ZenStyle.Text(names[i], 12.5, ZenStyle.Ink, FontWeights.SemiBold);
                tb.Margin = new Thickness(12, 5, 12, 6);
                var box = new Border { Child = tb, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand };
                // Sound ids 0, 1 and 2 follow the order of names: off, noise, rain.
                box.MouseLeftButtonUp += (s, e) => { Zen.SetSound(idx); markChips(); };
                chips.Add((idx, box, tb)); sound.Children.Add(box);
            }
            markChips();
            var rowH = Txt(L("Hintergrundklang", "Background sound"), 14, ZenStyle.Ink, FontWeights.SemiBold);
            var rowR = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 4) };
            var rg = Ui.Glyph("\uE8D6", 16, ZenStyle.Pond); rg.Width = 26; rg.HorizontalAlignment = HorizontalAlignment.Left;
            rowR.Children.Add(rg); rowR.Children.Add(rowH);
            body.Children.Add(rowR);
            body.Children.Add(sound);

            Setting("\uE708", L("Nicht stören", "Do not disturb"),
                Switch(Notify.Quiet, on => Notify.Quiet = on),
                L("WinMorph-Hinweise nur im Kalender", "WinMorph notices only in the calendar"));

            // A placeholder filled when the asynchronous Bluetooth query returns on the UI thread:
            // null shows a not-available note, and otherwise a switch appears set to the current
            // state.
            var bt = new Border();
            Setting("\uE702", "Bluetooth", bt);
            Hardware.RadioOn(Hardware.RadioKind.Bluetooth).ContinueWith(r =>
            {
                if (r.Result == null) bt.Child = Txt(L("nicht vorhanden", "not available"), 12, ZenStyle.Ink2);
                else bt.Child = Switch(r.Result.Value, on => Hardware.SetRadio(Hardware.RadioKind.Bluetooth, on));
            }, TaskScheduler.FromCurrentSynchronizationContext());

            BrightnessRow();
        }
    }
}
