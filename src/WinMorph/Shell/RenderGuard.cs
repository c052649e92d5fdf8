/*
 * Detects a graphics driver that has stopped presenting and switches the app to software
 * rendering. It shows a tiny off-screen window painted red and blue, copies its pixels with
 * PrintWindow and checks the colours. Start runs two blocking probes at launch, then a probe every
 * minute that yields to the dispatcher. Two failed probes, either both at start-up or two in a row
 * at run time, trigger a one-way switch that changes the process render mode and every open
 * window. Windows created later are covered when they are passed to Watch.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    /// <summary>Checks that windows really get drawn and switches to software rendering
    /// when the graphics driver stops presenting.</summary>
    public static class RenderGuard
    {
        private static DispatcherTimer timer;
        private static bool started;
        /// <summary>
        /// Counts consecutive failed runtime probes; a success resets it and an inconclusive result
        /// leaves it as it is.
        /// </summary>
        private static int fails;

        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        private static extern bool PrintWindow(nint h, nint hdc, uint flags);

        public static bool Software { get; private set; }

        public static void Start()
        {
            if (started) return;
            started = true;
            // Both start-up probes must return false; an inconclusive null never counts as a
            // failure.
            if (ProbeNow() == false && ProbeNow() == false) Switch("start-up test");

            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(60) };
            timer.Tick += (s, e) =>
            {
                // Probing stops for good once software mode is on, and is skipped while a lock
                // screen is active.
                if (!Software && !LockGuard.Locked() && !CustomLock.Active) ProbeAsync();
            };
            timer.Start();
        }

        /// <summary>
        /// Apply needs the window's HwndSource, so it is hooked to SourceInitialized. Windows
        /// already open at switch time are handled by Switch itself.
        /// </summary>
        public static void Watch(Window w)
        {
            if (Software) w.SourceInitialized += (s, e) => Apply(w);
        }

        /// <summary>
        /// 40×20 window split into two equal columns, red on the left and blue on the right, parked
        /// far off-screen and never activated.
        /// </summary>
        private static Window MakeProbe()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new System.Windows.Shapes.Rectangle
                { Fill = new SolidColorBrush(Color.FromRgb(255, 0, 0)) });
            System.Windows.Shapes.Rectangle blue = new System.Windows.Shapes.Rectangle
                { Fill = new SolidColorBrush(Color.FromRgb(0, 0, 255)) };
            Grid.SetColumn(blue, 1);
            grid.Children.Add(blue);
            return new Window
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                ShowActivated = false, Width = 40, Height = 20, Left = -32000, Top = -32000, Content = grid
            };
        }

        // true: drawn correctly, false: drawn wrong, null: inconclusive
        private static bool? Check(Window w)
        {
            try
            {
                nint h = new WindowInteropHelper(w).Handle;
                PresentationSource src = PresentationSource.FromVisual(w);
                double scale = src == null ? 1 : src.CompositionTarget.TransformToDevice.M11;
                // The bitmap is larger than the 40×20 window and scaled to device pixels, so at
                // scale 1.5 it is 90×45.
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap((int) (60 * scale), (int) (30 * scale),
                           System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        nint hdc = g.GetHdc();
                        bool ok = PrintWindow(h, hdc, 2); // PW_RENDERFULLCONTENT
                        g.ReleaseHdc(hdc);
                        if (!ok) return null;
                    }
                    // Samples one point in each column (the split is at 20 units): at scale 1.5
                    // these are pixels (12,12) and (48,12).
                    System.Drawing.Color left = bmp.GetPixel((int) (8 * scale), (int) (8 * scale));
                    System.Drawing.Color right = bmp.GetPixel((int) (32 * scale), (int) (8 * scale));
                    if (left.R > 200 && left.G < 60 && left.B < 60 && right.B > 200 && right.R < 60 && right.G < 60)
                        return true;
                    // A transparent or near-black left sample (RGB sum under 40) is treated as
                    // inconclusive; any other wrong colour counts as a failure.
                    if (left.A < 20 || left.R + left.G + left.B < 40) return null;
                    return false;
                }
            }
            catch { return null; }
        }

        private static bool? ProbeNow()
        {
            Application app = Application.Current;
            ShutdownMode mode = app.ShutdownMode;
            // Closing the probe must not end the app when it is the only window, so shutdown is
            // explicit until the original mode is restored below.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Window probe = MakeProbe();
            probe.Show();
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(350) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                frame.Continue = false;
            };
            t.Start();
            // Pumps messages in a nested frame for about 350 ms so the probe really renders, while
            // the caller stays blocked until the timer ends the frame.
            Dispatcher.PushFrame(frame);
            bool? result = Check(probe);
            probe.Close();
            // A probe shown with no other window may have become MainWindow, so that reference is
            // cleared.
            if (app.MainWindow == probe) app.MainWindow = null;
            app.ShutdownMode = mode;
            return result;
        }

        private static void ProbeAsync()
        {
            Application app = Application.Current;
            Window main = app.MainWindow;
            Window w = MakeProbe();
            w.Show();
            // Restores the previous MainWindow if showing the probe took over that slot.
            if (app.MainWindow == w) app.MainWindow = main;
            // Unlike ProbeNow, nothing blocks here: the check runs 500 ms later on a
            // background-priority tick.
            DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(500) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                bool? ok = Check(w);
                w.Close();
                if (ok == false)
                {
                    if (++fails >= 2) Switch("runtime test");
                }
                else if (ok == true) fails = 0;
            };
            t.Start();
        }

        private static void Switch(string why)
        {
            if (Software) return;
            Software = true;
            // Sets the process-wide mode for new windows; the loop then forces each open window,
            // since those keep their current mode.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            if (Application.Current != null)
                foreach (Window w in Application.Current.Windows) Apply(w);
            try
            {
                // A failure to write the log is ignored, so it never stops the switch.
                File.AppendAllText(Path.Combine(Backup.DataDir, "render.log"),
                    DateTime.Now + " graphics driver not presenting (" + why + ") – using software rendering"
                    + Environment.NewLine);
            }
            catch { }
        }

        private static void Apply(Window w)
        {
            if (PresentationSource.FromVisual(w) is HwndSource src && src.CompositionTarget != null)
            {
                src.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
                (w.Content as UIElement)?.InvalidateVisual();
                w.InvalidateVisual();
                // no move, size, z-order or activation; frame changed
                W32.SetWindowPos(src.Handle, IntPtr.Zero, 0, 0, 0, 0, 55);
            }
        }
    }
}
