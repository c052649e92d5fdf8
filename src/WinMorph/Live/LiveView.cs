/*
 * Shows a live background selected by a spec string of the form "kind:arg": a scene rendered into
 * a WriteableBitmap on a DispatcherTimer, a looping muted video, or a still image with slow zoom
 * and mouse parallax, optionally with a clock and system-info overlay. Loaded runs Begin, Unloaded
 * runs End, and a width change of more than 40 pixels rebuilds a running scene at the new size.
 * Each Frame call reads the global cursor into the scene, advances the scene by the elapsed time
 * and copies its pixel buffer to screen. Paused stops and resumes the timer and media. Snapshot
 * runs a scene off-screen to produce a frozen thumbnail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WinMorph.Live
{
    public sealed class LiveView : Grid, IPausable
    {
        /// <summary>
        /// Supplies the frame times stored in last and measures the cost of each frame; BeginScene
        /// restarts it.
        /// </summary>
        private readonly Stopwatch sw = new Stopwatch();

        /// <summary>
        /// Never null; an empty spec has kind "" and therefore falls back to the matrix scene in
        /// Begin.
        /// </summary>
        public readonly string Spec;
        private readonly bool hud;
        private readonly MouseMode mouse;
        private Scene scene;
        private Image img;
        private WriteableBitmap wb;
        private DispatcherTimer timer, hudTimer;
        /// <summary>
        /// Stopwatch seconds at the previous frame, used to compute dt in Frame.
        /// </summary>
        private double last;
        private MediaElement media;
        private bool paused, started;
        /// <summary>
        /// Left-button state from the previous mouse read, so a click registers only on the press
        /// edge.
        /// </summary>
        private bool lmb;
        /// <summary>
        /// slowFrames counts net slow frames for throttling; fps starts at the scene's rate and can
        /// only be lowered in Frame.
        /// </summary>
        private int slowFrames, fps;

        public LiveView(string spec, bool hud = false, MouseMode mouse = MouseMode.Anywhere)
        {
            Spec = spec ?? "";
            this.hud = hud || Spec == "scene:matrix-hud" || Spec == "scene:hacker-desk";
            this.mouse = mouse;
            Background = Brushes.Black;
            ClipToBounds = true;
            Loaded += (_, e) => Begin();
            Unloaded += (_, e) => End();
            SizeChanged += (_, e) =>
            {
                // Only scenes are rebuilt, because scene stays null for video and image. Clearing
                // scene lets Begin get past its started guard. Smaller width changes just stretch
                // the existing bitmap.
                if (scene != null && e.NewSize.Width > 0 && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 40)
                {
                    scene = null;
                    Begin();
                }
            };
        }

        /// <summary>
        /// Text before the first colon, e.g. "scene:matrix" gives "scene"; a spec with no colon is
        /// returned whole.
        /// </summary>
        public static string Kind(string spec) => spec?.Split(':')[0] ?? "";
        /// <summary>
        /// Everything after the first colon, so "video:C:\a.mp4" keeps "C:\a.mp4" with its drive
        /// colon; no colon gives "".
        /// </summary>
        public static string Arg(string spec) { int i = spec?.IndexOf(':') ?? -1; return i < 0 ? "" : spec.Substring(i + 1); }

        public bool Paused
        {
            get => paused;
            set
            {
                if (paused == value) return;
                paused = value;
                if (media != null) { if (paused) media.Pause(); else media.Play(); }
                // On resume last is reset to now, so the paused gap is not fed into the next dt.
                if (timer != null)
                {
                    if (paused) timer.Stop();
                    else { last = sw.Elapsed.TotalSeconds; timer.Start(); }
                }
            }
        }

        private void Begin()
        {
            // Returns without setting started, so a later Begin call can still run.
            if (ActualWidth < 10 || ActualHeight < 10) return;
            if (started && scene != null) return;       // kein Neustart bei jedem Loaded
            started = true;
            var kind = Kind(Spec); var arg = Arg(Spec);
            // Drops any previous image, video or HUD before building new content.
            Children.Clear();
            try
            {
                // Any kind other than video or image, including an empty one, renders a scene; a
                // bare "scene" kind with no argument passes "" to Scene.Create. Exceptions are
                // logged, and the HUD is still added.
                if (kind == "video") BeginVideo(arg);
                else if (kind == "image") BeginImage(arg);
                else BeginScene(kind == "scene" ? arg : "matrix");
            }
            catch (Exception ex) { Log(ex); }
            if (hud) Children.Add(Hud());
        }

        private void BeginScene(string id)
        {
            scene = Scene.Create(id);
            // Device pixels per DIP, or 1.0 when the control is not attached to a presentation
            // source.
            var ds = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double phys = ActualWidth * ds, physH = ActualHeight * ds;
            // Auflösung: max 1920 wide buffer, Szenenfaktor
            double f = Math.Min(1.0, 1920.0 / Math.Max(phys, 1)) * scene.Resolution;
            // Example: 3840 physical pixels wide with Resolution 0.5 gives f = min(1, 1920/3840) ×
            // 0.5 = 0.25, so the buffer is 960 wide.
            scene.Setup((int)(phys * f), (int)(physH * f));
            // Sized from scene.W and scene.H after Setup. Bgr32 uses 4 bytes per pixel, which
            // matches the W*4 stride used in Frame.
            wb = new WriteableBitmap(scene.W, scene.H, 96, 96, PixelFormats.Bgr32, null);
            img = new Image { Source = wb, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(img, scene.Resolution < 1 ? BitmapScalingMode.Linear : BitmapScalingMode.HighQuality);
            Children.Add(img);
            fps = scene.Fps;
            sw.Restart();
            last = 0;
            timer?.Stop();
            // Interval from the scene rate, e.g. 30 fps gives 33.3 ms.
            timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / fps) };
            timer.Tick += (_, e) => Frame();
            if (!paused) timer.Start();
            // Draws one frame immediately so something shows even while paused.
            Frame();
        }

        private void Frame()
        {
            if (scene == null) return;
            double now = sw.Elapsed.TotalSeconds;
            // dt is capped at 0.1 s, so a stall or the first frame after a rebuild cannot jump the
            // simulation.
            double dt = Math.Min(0.1, now - last);
            last = now;
            ReadMouse();
            // t0 brackets only the step and the pixel copy, not the mouse read.
            double t0 = sw.Elapsed.TotalMilliseconds;
            // If stepping or copying throws, the timer stops and the last good frame stays on
            // screen.
            try
            {
                scene.T += dt;
                scene.Step(dt);
                wb.WritePixels(new Int32Rect(0, 0, scene.W, scene.H), scene.Px, scene.W * 4, 0);
            }
            catch (Exception ex) { Log(ex); timer?.Stop(); return; }
            double ms = sw.Elapsed.TotalMilliseconds - t0;
            // A frame counts as slow above 70% of its budget, e.g. 11.7 ms at 60 fps. Each fast
            // frame decrements the counter, so throttling needs a sustained excess.
            if (ms > 1000.0 / fps * 0.7) slowFrames++; else slowFrames = Math.Max(0, slowFrames - 1);
            // After more than 40 net slow frames, rates above 24 drop to 24 and rates of 16 to 24
            // drop to 15; the rate never goes below 15.
            if (slowFrames > 40 && fps > 15) { fps = fps > 24 ? 24 : 15; timer.Interval = TimeSpan.FromMilliseconds(1000.0 / fps); slowFrames = 0; }
        }

        #region Mauszeiger (global)

        /// <summary>
        /// The cursor and button are polled globally, so the position is read even when this window
        /// has no mouse input.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, System.Text.StringBuilder sb, int max);
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X; public int Y; }

        private void ReadMouse()
        {
            // Mx and My set to -1 tell the scene there is no pointer.
            if (mouse == MouseMode.Off) { scene.Mx = scene.My = -1; return; }
            GetCursorPos(out var p);
            bool over = true;
            // Desktop mode counts the pointer only over the desktop icon list and shell windows,
            // or over a window whose class starts with "HwndWrapper".
            if (mouse == MouseMode.Desktop)
            {
                var cls = new System.Text.StringBuilder(64);
                GetClassName(WindowFromPoint(p), cls, 64);
                string c = cls.ToString();
                over = c == "SysListView32" || c == "SHELLDLL_DefView" || c == "WorkerW" || c == "Progman" || c.StartsWith("HwndWrapper");
            }
            // 0x01 is the left mouse button; the high bit is set while it is held.
            bool down = (GetAsyncKeyState(0x01) & 0x8000) != 0;
            // lmb is still updated here so a press begun elsewhere does not fire a click on entry.
            if (!over) { scene.Mx = scene.My = -1; lmb = down; return; }
            // PointFromScreen throws when the control is not attached to a source; that case is
            // treated as no pointer.
            Point local;
            try { local = PointFromScreen(new Point(p.X, p.Y)); }
            catch { scene.Mx = scene.My = -1; return; }
            if (local.X < 0 || local.Y < 0 || local.X >= ActualWidth || local.Y >= ActualHeight) { scene.Mx = scene.My = -1; lmb = down; return; }
            // Maps DIP coordinates to buffer pixels, e.g. X 480 of 1920 with W 960 gives 240.
            scene.Mx = local.X / ActualWidth * scene.W;
            scene.My = local.Y / ActualHeight * scene.H;
            if (down && !lmb) scene.Click = true;
            lmb = down;
        }
        #endregion

        private void BeginVideo(string path)
        {
            // Remote URLs are not played. The catalog thumbnail is shown with "-thumb-360-"
            // replaced by "-thumb-720-", and the matrix scene is used if there is no entry or the
            // load throws.
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Background-Videos sind Streams — im Vorschaufenster zeigen wir Thumb/Matrix.
                var item = WallCatalog.All.FirstOrDefault(x => x.VideoUrl == path);
                if (item?.ThumbUrl != null)
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit(); bi.UriSource = new Uri(item.ThumbUrl.Replace("-thumb-360-", "-thumb-720-")); bi.EndInit();
                        Children.Add(new Image { Source = bi, Stretch = Stretch.UniformToFill });
                        return;
                    }
                    catch { }
                }
                BeginScene("matrix");
                return;
            }
            if (!File.Exists(path)) { BeginScene("matrix"); return; }
            // Manual load and unload behavior lets Paused and End control playback directly.
            media = new MediaElement
            {
                LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual,
                IsMuted = true, Stretch = Stretch.UniformToFill, Source = new Uri(path),
            };
            // Loops by rewinding to zero when the video ends.
            media.MediaEnded += (_, e) => { media.Position = TimeSpan.Zero; media.Play(); };
            media.MediaFailed += (_, e) => Log(e.ErrorException);
            Children.Add(media);
            if (!paused) media.Play();
        }

        private void BeginImage(string path)
        {
            if (!File.Exists(path)) { BeginScene("plexus"); return; }
            var bi = new BitmapImage();
            // OnLoad caching reads the file completely at EndInit, and DecodePixelWidth caps
            // decoding at 2560 pixels wide.
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(path); bi.DecodePixelWidth = 2560; bi.EndInit(); bi.Freeze();
            var img = new Image { Source = bi, Stretch = Stretch.UniformToFill, RenderTransformOrigin = new Point(.5, .5) };
            // The image starts scaled to 1.08, so the parallax offset does not expose the edges.
            kbScale = new ScaleTransform(1.08, 1.08); kbMove = new TranslateTransform();
            var grp = new TransformGroup(); grp.Children.Add(kbScale); grp.Children.Add(kbMove);
            img.RenderTransform = grp;
            Children.Add(img);
            // Scales from 1.08 to 1.16 over 40 s and reverses forever; Paused does not affect this
            // animation.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1.08, 1.16, TimeSpan.FromSeconds(40))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction = new System.Windows.Media.Animation.SineEase() };
            kbScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            kbScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            // träger Parallax zum Mauszeiger
            timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            // The cursor is read here regardless of the mouse mode.
            timer.Tick += (_, e) =>
            {
                GetCursorPos(out var p);
                Point local; try { local = PointFromScreen(new Point(p.X, p.Y)); } catch { return; }
                // The offset runs opposite to the cursor, e.g. cursor at the right edge of a
                // 1920-wide view gives -0.5 × 1920 × 0.03 = -28.8.
                double tx = -((local.X / Math.Max(1, ActualWidth)) - .5) * ActualWidth * .03;
                double ty = -((local.Y / Math.Max(1, ActualHeight)) - .5) * ActualHeight * .03;
                // Each 33 ms tick closes 8% of the remaining gap, which smooths the motion.
                kbMove.X += (tx - kbMove.X) * .08;
                kbMove.Y += (ty - kbMove.Y) * .08;
            };
            if (!paused) timer.Start();
        }
        private ScaleTransform kbScale; private TranslateTransform kbMove;

        /// <summary>
        /// Clearing started and scene makes the next Loaded rebuild everything from scratch.
        /// </summary>
        private void End()
        {
            timer?.Stop();
            hudTimer?.Stop();
            try { media?.Stop(); media?.Close(); } catch { }
            scene = null; wb = null; media = null;
            started = false;
            Children.Clear();
        }

        #region HUD (Uhr + Systeminfo)

        /// <summary>
        /// Builds a bordered block in the top-right corner whose text is refreshed every second by
        /// hudTimer.
        /// </summary>
        private UIElement Hud()
        {
            var green = global::WinMorph.Shell.ShellThemes.HackerColor;
            var dim = Core.Applier.Mix(green, Colors.Black, .45);
            var font = new FontFamily("Consolas");
            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 70, 60, 0), MinWidth = 380 };
            // Appends in call order, which is why the first line, the clock, is Children[0].
            TextBlock Line(double size, Color c, FontWeight? w = null)
            {
                var t = new TextBlock { FontFamily = font, FontSize = size, Foreground = new SolidColorBrush(c), FontWeight = w ?? FontWeights.Normal };
                panel.Children.Add(t);
                return t;
            }
            var wrap = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x96, 0, 0, 0)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x8c, green.R, green.G, green.B)),
                BorderThickness = new Thickness(1), Padding = new Thickness(22, 16, 22, 18),
                Child = panel, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 70, 60, 0),
            };
            // The Border carries the outer margin, so the panel's own margin is zeroed.
            panel.Margin = new Thickness(0);
            Line(64, green, FontWeights.Bold).Effect = new DropShadowEffect { Color = green, BlurRadius = 18, ShadowDepth = 0, Opacity = .75 };
            var clock = panel.Children[0] as TextBlock;
            var date = Line(16, dim);
            date.Margin = new Thickness(2, -4, 0, 12);
            var info = Line(15, green);
            info.LineHeight = 22;

            var de = Core.Loc.De;
            var ci = de ? new System.Globalization.CultureInfo("de-DE") : new System.Globalization.CultureInfo("en-US");
            string user = Environment.UserName.ToLowerInvariant(), host = Environment.MachineName.ToLowerInvariant();
            int tick = 0;
            string ip = "", diskText = "";
            void Upd()
            {
                var now = DateTime.Now;
                clock.Text = now.ToString("HH:mm:ss");
                date.Text = now.ToString(de ? "dddd, dd. MMMM yyyy" : "dddd, MMMM dd yyyy", ci).ToLowerInvariant();

                // IP and disk usage refresh on the first call and every tenth one after it; clock,
                // CPU, memory and network refresh on every call.
                if (tick++ % 10 == 0)
                {
                    ip = Shell.SysInfo.LocalIp;
                    // Used percent is 100 minus integer free×100/total, e.g. 250 free of 1000
                    // gives 75%; Math.Max avoids division by zero.
                    diskText = string.Join("  ", global::WinMorph.Shell.SysInfo.Disks().Take(2)
                        .Select(d => d.Name.TrimEnd('\\') + " " + (100 - d.TotalFreeSpace * 100 / Math.Max(1, d.TotalSize)) + "%"));
                }
                double cpu = global::WinMorph.Shell.SysInfo.CpuSample();
                double mem = global::WinMorph.Shell.SysStats.Mem();
                global::WinMorph.Shell.SysInfo.NetRate(out var rx, out var tx);
                info.Text =
                    user + "@" + host + "\n" +
                    "────────────────────────────\n" +
                    "up    " + Shell.SysInfo.UptimeText + "\n" +
                    "cpu   " + Shell.SysInfo.Bar(cpu, 16) + " " + cpu.ToString("00") + "%\n" +
                    "mem   " + Shell.SysInfo.Bar(mem, 16) + " " + mem.ToString("00") + "%\n" +
                    "disk  " + diskText + "\n" +
                    "net   ↓" + Shell.SysInfo.Bytes(rx).PadLeft(6) + "/s  ↑" + Shell.SysInfo.Bytes(tx).PadLeft(6) + "/s\n" +
                    "ip    " + ip + "\n" +
                    "load  " + Shell.SysInfo.Sparkline(Shell.SysInfo.CpuHistory.Skip(Math.Max(0, Shell.SysInfo.CpuHistory.Count - 28)));
            }
            Upd();
            hudTimer?.Stop();
            // This constructor starts the timer immediately. Ticks are skipped while paused, and
            // any previous HUD timer is stopped first.
            hudTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, e) => { if (!paused) Upd(); }, Dispatcher);
            return wrap;
        }
        #endregion

        #region Statisches Bild (für Thumbnails im Wall-Picker)

        /// <summary>Eine Szene einige Frames warmlaufen lassen und als Bitmap zurückgeben.</summary>
        public static BitmapSource Snapshot(string sceneId, int w, int h, double seconds = 3, bool fullResolution = false)
        {
            var sc = Scene.Create(sceneId);
            // fullResolution renders at exactly w×h; otherwise the same buffer sizing as
            // BeginScene applies.
            double f = fullResolution ? 1.0 : Math.Min(1.0, 1920.0 / w) * sc.Resolution;
            sc.Setup((int)(w * f), (int)(h * f));
            // Non-media scenes step at a fixed 1/30 s, e.g. 3 seconds gives 90 steps.
            int frames = (int)(seconds * 30);
            // A media scene instead ticks in real time for the given seconds, pumping the
            // dispatcher so queued work can run between steps, and is disposed afterwards.
            if (sc is MediaScene ms)
            {
                // Videoframes kommen übers Netz — am UI-Thread NIE blockieren. Echtzeit ticken, bis
                // das erste Bild da ist (oder wir aufgeben).
                var vend = DateTime.Now.AddSeconds(seconds);
                while (DateTime.Now < vend)
                {
                    var frame = new DispatcherFrame();
                    // The Background-priority callback ends the nested frame once higher-priority
                    // queued work has run.
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                    Dispatcher.PushFrame(frame);
                    System.Threading.Thread.Sleep(30);
                    sc.T += 0.03; sc.Step(0.03);
                }
                ms.Dispose();
            }
            else for (int i = 0; i < frames; i++) { sc.T += 1.0 / 30; sc.Step(1.0 / 30); }
            var bmp = BitmapSource.Create(sc.W, sc.H, 96, 96, PixelFormats.Bgr32, null, sc.Px, sc.W * 4);
            // Returned as-is when the buffer matches the request; otherwise it is scaled, e.g. a
            // 960×540 buffer by 2 to 1920×1080.
            if (sc.W == w && sc.H == h) { bmp.Freeze(); return bmp; }
            var scaled = new TransformedBitmap(bmp, new ScaleTransform((double)w / sc.W, (double)h / sc.H));
            scaled.Freeze(); return scaled;
        }
        #endregion

        /// <summary>
        /// Appends the timestamped exception to live-errors.log in the data directory; null
        /// exceptions and write failures are ignored.
        /// </summary>
        private static void Log(Exception ex)
        {
            if (ex == null) return;
            try { File.AppendAllText(System.IO.Path.Combine(Core.Backup.DataDir, "live-errors.log"), DateTime.Now + "  " + ex + Environment.NewLine); } catch { }
        }
    }
}
