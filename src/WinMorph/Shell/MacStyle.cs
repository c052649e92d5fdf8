/*
 * Collects the shared look of the shell windows: colour and font tokens, easing curves, a blurred
 * wallpaper backdrop, drawn icons and glyphs, and a few hand-built controls and animations.
 * FrostImage computes the backdrop lazily and caches it in static fields. Glass and LightTop read
 * that backdrop, and Glass keeps re-aiming its brush at the part of the screen behind each panel
 * as the window moves. Render draws icons in a 128-unit space, and they are cached by kind or by
 * source image. Sym builds small 24-unit glyphs as live shapes inside a Viewbox. Call Prepare on a
 * window before showing it so its text and scroll bars follow the same defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using WinMorph.Core;

namespace WinMorph.Shell
{
    // The visual language of macOS shared by every window: fonts, colour
    // tokens, line glyphs, animations and the frosted backdrop, kept in one
    // place so every panel, dialog, menu and icon looks like the same OS.
    internal static class MacStyle
    {
        public const double MenuBarHeight = 24;
        public const double DockIcon = 54;

        /// <summary>
        /// Colour tokens are built once, when the class is first touched, so every caller shares
        /// the same values.
        /// </summary>
        public static readonly Color Label = Ui.C(0x1D1D1F);
        public static readonly Color Secondary = Ui.C(0x6E6E73);
        public static readonly Color Tertiary = Ui.C(0xAEAEB2);
        public static readonly Color Line = Ui.C(0x000000, 0x1A);
        public static readonly Color Blue = Ui.C(0x007AFF);
        public static readonly Color Red = Ui.C(0xFF3B30);
        public static readonly Color Orange = Ui.C(0xFF9500);
        public static readonly Color Yellow = Ui.C(0xFFCC00);
        public static readonly Color Green = Ui.C(0x34C759);
        public static readonly Color Mint = Ui.C(0x00C7BE);
        public static readonly Color Teal = Ui.C(0x30B0C7);
        public static readonly Color Indigo = Ui.C(0x5856D6);
        public static readonly Color Purple = Ui.C(0xAF52DE);
        public static readonly Color Pink = Ui.C(0xFF2D55);
        public static readonly Color Gray = Ui.C(0x8E8E93);
        public static readonly Color Fill = Ui.C(0x787880, 0x24); // tertiary system fill
        /// <summary>
        /// TrafficLights draws its three window buttons from these colours and darkens each one for
        /// its stroke.
        /// </summary>
        public static readonly Color CloseRed = Ui.C(0xFF5F57);
        public static readonly Color MinYellow = Ui.C(0xFEBC2E);
        public static readonly Color ZoomGreen = Ui.C(0x28C840);

        // An installed SF Pro wins; otherwise the embedded Inter stands in.
        static readonly bool sf = Installed("SF Pro Text") || Installed("SF Pro");
        /// <summary>
        /// Each font field tries the more specific installed family first, then the broader one.
        /// Only if neither is installed does it fall back to a font embedded under the
        /// application's Fonts folder.
        /// </summary>
        public static readonly FontFamily Font = Installed("SF Pro Text") ? new FontFamily("SF Pro Text")
            : Installed("SF Pro") ? new FontFamily("SF Pro") : Embedded("Inter");
        /// <summary>
        /// Display is the face that Text picks when its display flag is true.
        /// </summary>
        public static readonly FontFamily Display = Installed("SF Pro Display") ? new FontFamily("SF Pro Display")
            : (Installed("SF Pro") ? new FontFamily("SF Pro") : Embedded("Inter Display"));
        /// <summary>
        /// Compares each system family's Source with the name, ignoring case. Any failure while
        /// listing fonts counts as not installed, which leads to the embedded fallback.
        /// </summary>
        static bool Installed(string name)
        { try { return Fonts.SystemFontFamilies.Any(f => string.Equals(f.Source, name, StringComparison.OrdinalIgnoreCase)); } catch { return false; } }
        /// <summary>
        /// This pack URI points at the application's own resources. The part after # names the
        /// family inside the Fonts folder.
        /// </summary>
        static FontFamily Embedded(string name) => new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#" + name);
        /// <summary>
        /// Reports the sf flag, which is computed once at type load. A font installed while the
        /// program runs changes nothing until restart.
        /// </summary>
        public static bool HasAppleMark => sf;

        /// <summary>
        /// These easing instances are shared by all animations. Spring uses BackEase with EaseOut,
        /// so it runs slightly past the target before settling; Amplitude sets how far.
        /// </summary>
        public static readonly IEasingFunction Out = new CubicEase { EasingMode = EasingMode.EaseOut };
        public static readonly IEasingFunction OutQuint = new QuinticEase { EasingMode = EasingMode.EaseOut };
        public static readonly IEasingFunction In = new CubicEase { EasingMode = EasingMode.EaseIn };
        public static readonly IEasingFunction Spring = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.28 };

        /// <summary>
        /// Builds a single-line label in the shared font. Text that doesn't fit is cut with an
        /// ellipsis instead of wrapping, and the weight is normal when none is given.
        /// </summary>
        public static TextBlock Text(string s, double size, Color c, FontWeight? w = null, bool display = false)
        {
            var t = new TextBlock
            {
                Text = s, FontFamily = display ? Display : Font, FontSize = size,
                Foreground = Ui.B(c), FontWeight = w ?? FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            return t;
        }

        // Per-window defaults so every panel renders in the same sharp face.
        public static void Prepare(Window w)
        {
            w.FontFamily = Font;
            w.FontSize = 13;
            // An empty implicit style keyed by TextBlock's type stops the lookup at the window.
            // Any TextBlock style defined higher up no longer applies, so labels take the window's
            // inherited font settings.
            w.Resources[typeof(TextBlock)] = new Style(typeof(TextBlock));
            // Every ScrollBar in the window gets the thin template. All windows merge the same
            // cached dictionary instance.
            w.Resources.MergedDictionaries.Add(ScrollBars);
            // Align to whole pixels and use ideal text.
            w.UseLayoutRounding = true;
            // Ideal formatting with grayscale antialiasing gives text the same edges whether it
            // sits on an opaque or a translucent surface.
            TextOptions.SetTextFormattingMode(w, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(w, TextRenderingMode.Grayscale);
        }

        // The frosted backdrop: the rendered macOS wallpaper, blurred and
        // saturated. Rebuilt only when the rendered wallpaper file changes.
        public static BitmapSource FrostImage
        {
            get
            {
                string file = null;
                // The path of the rendered wallpaper is requested on every read. Any exception
                // leaves file null, which selects the in-memory render further down.
                try { file = WallpaperArt.RenderForScreen(Presets.Find("macos")); } catch { }
                // The cache is used only when a backdrop exists and the path matches the one it
                // was built from. Two null paths also match, so a failing render keeps reusing the
                // fallback image.
                if (frost != null && file == frostFile) return frost;
                frostFile = file;
                ImageSource src = null;
                if (file != null)
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the file isn't held open
                        // afterwards and the image can be frozen.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.UriSource = new Uri(file);
                        // Decoding straight to 480 pixels wide keeps memory low, since Frost blurs
                        // and shrinks the image to 384 by 216 anyway.
                        bi.DecodePixelWidth = 480;
                        bi.EndInit();
                        bi.Freeze();
                        src = bi;
                    }
                    catch { }
                }
                // Used when there is no path or the file failed to load: the preset is rendered
                // directly at 480 by 270, the same 16:9 shape.
                if (src == null) src = WallpaperArt.Render(Presets.Find("macos"), 480, 270, false);
                // The result is stored before it is returned. LightFrost compares against this
                // reference to decide when to rebuild.
                return frost = Frost(src, 0);
            }
        }
        /// <summary>
        /// Backdrop cache state: frost with the path it came from, and light with the frost
        /// instance it was derived from.
        /// </summary>
        static BitmapSource frost;
        static string frostFile;
        static BitmapSource light, lightFrom;
        /// <summary>
        /// Turns any image into an opaque 384 by 216 bitmap by blurring, cropping and saturating
        /// it. The lift value, from 0 to 1, then moves each channel that fraction of the way to
        /// 255.
        /// </summary>
        static BitmapSource Frost(ImageSource src, double lift = 0)
        {
            // The image is drawn 30 units larger than the canvas on every side and shifted by -30.
            // The soft edge that a 22-unit blur leaves at the image border therefore falls outside
            // the clip: 444 = 384 + 2 × 30 and 276 = 216 + 2 × 30.
            var img = new Image
            {
                Source = src, Width = 444, Height = 276, Stretch = Stretch.Fill,
                Effect = new BlurEffect { Radius = 22, KernelType = KernelType.Gaussian },
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            var cv = new Canvas { Width = 384, Height = 216, ClipToBounds = true };
            Canvas.SetLeft(img, -30); Canvas.SetTop(img, -30);
            cv.Children.Add(img);
            // The canvas is in no window, so it is measured and arranged by hand. Without this,
            // RenderTargetBitmap would render content with no size.
            cv.Measure(new Size(384, 216));
            cv.Arrange(new Rect(0, 0, 384, 216));
            cv.UpdateLayout();
            // Rendered at 96 dpi, so one layout unit is one pixel of the output.
            var rtb = new RenderTargetBitmap(384, 216, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(cv);
            // Saturate, then optionally lift every channel toward white.
            var px = new byte[384 * 216 * 4];
            rtb.CopyPixels(px, 384 * 4, 0);
            // Pbgra32 stores each pixel as blue, green, red, then alpha, which sets the offsets
            // used below.
            for (int i = 0; i < px.Length; i += 4)
            {
                double b = px[i], gg = px[i + 1], r = px[i + 2];
                // Saturation pushes each channel 1.45 times farther from the luma l. Example: r =
                // 200, g = 100, b = 50 gives l = 60 + 59 + 5.5 = 124.5. After Sat clamps and
                // truncates, r = 124.5 + 75.5 × 1.45 ≈ 233.98 → 233, g ≈ 88.98 → 88 and b ≈ 16.48
                // → 16.
                double l = 0.30 * r + 0.59 * gg + 0.11 * b;
                px[i] = Lift(Sat(l + (b - l) * 1.45), lift); px[i + 1] = Lift(Sat(l + (gg - l) * 1.45), lift);
                // Alpha is forced to 255, so the backdrop is fully opaque wherever the blur left
                // partial coverage.
                px[i + 2] = Lift(Sat(l + (r - l) * 1.45), lift); px[i + 3] = 255;
            }
            var bs = BitmapSource.Create(384, 216, 96, 96, PixelFormats.Pbgra32, null, px, 384 * 4);
            bs.Freeze();
            return bs;
        }
        /// <summary>
        /// Clamps to 0..255 and truncates toward zero, so 233.98 becomes 233 and -12 becomes 0.
        /// </summary>
        static byte Sat(double v) => (byte)Math.Max(0, Math.Min(255, v));
        /// <summary>
        /// Moves v the fraction k toward white. With k = 0.5, 233 becomes 233 + 22 × 0.5 = 244; k =
        /// 0 leaves v unchanged.
        /// </summary>
        static byte Lift(byte v, double k) => (byte)(v + (255 - v) * k);
        // The same backdrop washed halfway toward white.
        static BitmapSource LightFrost
        {
            get
            {
                var f = FrostImage;
                // Rebuilt whenever FrostImage returns a different instance. The input is the
                // already frosted image, so it is blurred and saturated a second time before the
                // 0.5 lift.
                if (light == null || lightFrom != f) { light = Frost(f, 0.5); lightFrom = f; }
                return light;
            }
        }
        // Whether the top strip of the frosted backdrop is light.
        public static bool LightTop
        {
            get
            {
                try
                {
                    // Averages luma over the top six pixel rows of the backdrop; an average above
                    // 150 on the 0..255 scale counts as light. Any failure reports light.
                    var b = FrostImage; int w = b.PixelWidth;
                    var buf = new byte[w * 4 * 6];
                    b.CopyPixels(new Int32Rect(0, 0, w, 6), buf, w * 4, 0); // Pbgra, top strip
                    double sum = 0;
                    // Uses the same luma weights as Frost, reading red, green and blue at byte
                    // offsets 2, 1 and 0.
                    for (int i = 0; i < buf.Length; i += 4) sum += 0.3 * buf[i + 2] + .59 * buf[i + 1] + .11 * buf[i];
                    return sum / (buf.Length / 4) > 150;
                }
                catch { return true; }
            }
        }
        /// <summary>
        /// Builds a rounded frosted panel. Layers run from bottom to top: the backdrop image, a
        /// tint, an optional dark outline with an inner highlight, then the content. The behind
        /// flag selects the whitened backdrop. The brush's Viewbox is kept on the slice of the
        /// backdrop that matches where the panel sits on its monitor, so the blur seems to show
        /// what lies behind it.
        /// </summary>
        public static Grid Glass(UIElement content, double radius, Color tint,
            bool shadow = true, bool rim = true, bool behind = false)
        {
            var brush = new ImageBrush(behind ? LightFrost : FrostImage)
            {
                Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            };
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            var cr = new CornerRadius(radius);
            var g = new Grid();
            var bg = new Border { CornerRadius = cr, Background = brush };
            // The shadow belongs to the backdrop layer alone, so the tint and content above it
            // cast no shadows of their own.
            if (shadow) bg.Effect = new DropShadowEffect { BlurRadius = 34, ShadowDepth = 10, Direction = 270, Opacity = 0.22, Color = Colors.Black };
            g.Children.Add(bg);
            g.Children.Add(new Border { CornerRadius = cr, Background = Ui.B(tint) });
            if (rim)
            {
                // A faint dark outline plus an inner white highlight stroke.
                g.Children.Add(new Border
                {
                    CornerRadius = cr, BorderThickness = new Thickness(0.8),
                    BorderBrush = Ui.B(0, 0x22), IsHitTestVisible = false,
                });
                // The inner stroke is inset by the outer stroke's 0.8 width, and its radius
                // shrinks by one but never below zero, so the two lines run parallel around the
                // corners.
                var inner = new Border
                {
                    CornerRadius = new CornerRadius(Math.Max(0, radius - 1)),
                    Margin = new Thickness(0.8), BorderThickness = new Thickness(1),
                    IsHitTestVisible = false,
                };
                // A 90-degree gradient runs top to bottom, so the highlight is brightest along the
                // top edge.
                var sg = new LinearGradientBrush(Ui.C(0xFFFFFF, 0xC8), Ui.C(0xFFFFFF, 0x46), 90);
                inner.BorderBrush = sg;
                g.Children.Add(inner);
            }
            // Content is added last so it draws above every decorative layer. The rim borders are
            // not hit-testable, so clicks fall through to the content.
            g.Children.Add(content);

            // Keep the brush's viewbox on the part of the screen behind the panel.
            DispatcherTimer follow = null;
            void Follow()
            {
                // Does nothing until the grid is in a presented tree and has width, because
                // PointToScreen needs a presentation source.
                if (PresentationSource.FromVisual(g) == null || g.ActualWidth < 1) return;
                try
                {
                    // PointToScreen gives device pixels. The monitor is chosen from a point two
                    // pixels inside the panel's top-left corner.
                    var o = g.PointToScreen(new Point(0, 0));
                    var mon = W32.Monitor(W32.MonitorFromPoint(new W32.POINT { X = (int)o.X + 2, Y = (int)o.Y + 2 }, W32.MONITOR_DEFAULTTONEAREST), out double scale);
                    double mw = mon.rcMonitor.Right - mon.rcMonitor.Left, mh = mon.rcMonitor.Bottom - mon.rcMonitor.Top;
                    // ActualWidth is in device-independent units, so it is multiplied by the scale
                    // that W32.Monitor reports before dividing by the monitor's pixel width.
                    // Example: 400 units at scale 1.5 on a 1920-pixel monitor gives vw = 600 /
                    // 1920 = 0.3125. A left edge at pixel 1500 gives 0.78125, which is clamped to
                    // 1 − 0.3125 = 0.6875 so the viewbox never runs past the backdrop.
                    double vw = Math.Min(1, g.ActualWidth * scale / mw), vh = Math.Min(1, g.ActualHeight * scale / mh);
                    brush.Viewbox = new Rect(Math.Max(0, Math.Min(1 - vw, (o.X - mon.rcMonitor.Left) / mw)),
                        Math.Max(0, Math.Min(1 - vh, (o.Y - mon.rcMonitor.Top) / mh)), vw, vh);
                }
                catch { }
            }
            // LayoutUpdated fires after any layout pass on the dispatcher, not only this grid's,
            // so Follow runs often. It returns early when nothing is presented.
            g.LayoutUpdated += (s2, e2) => Follow();
            // After loading, and whenever the window shows again, follow for a
            // short burst of frames so the backdrop tracks an opening animation.
            void Start() { follow?.Stop(); int n = 0; follow = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) }; follow.Tick += (s3, e3) => { Follow(); if (++n > 18) follow.Stop(); }; follow.Start(); }
            // Start runs Follow on a 40 ms Render-priority timer. Because n is incremented before
            // the check, the timer stops after its 19th tick, about 760 ms. Calling Start again
            // stops the previous timer first. The window hooks are attached here because only a
            // loaded grid has a window: moves re-aim at once, and showing the window again starts
            // a new burst.
            g.Loaded += (s2, e2) =>
            {
                Follow(); Start();
                var w = Window.GetWindow(g);
                if (w != null) { w.LocationChanged += (s3, e3) => Follow(); w.IsVisibleChanged += (s3, e3) => { Follow(); if (w.IsVisible) Start(); }; }
            };
            return g;
        }

        public static readonly Color MenuTint = Ui.C(0xF6F6F6, 0xCD);

        /// <summary>
        /// Parsed from XAML on first use and cached in scroll, so every window merges the same
        /// instance. The keyed thumb style is referenced with StaticResource, so it must come
        /// before the ScrollBar style in the text. Both templates hold only a track and a thumb,
        /// with no arrow buttons, inside an 11-unit bar. The vertical track is reversed so the
        /// minimum sits at the top.
        /// </summary>
        public static ResourceDictionary ScrollBars => scroll ?? (scroll = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
            @"<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
              <Style x:Key='MacThumb' TargetType='Thumb'>
                <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Thumb'>
                  <Border x:Name='t' CornerRadius='4' Background='#55000000' Margin='2'/>
                  <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='t' Property='Background' Value='#88000000'/></Trigger></ControlTemplate.Triggers>
                </ControlTemplate></Setter.Value></Setter>
              </Style>
              <Style TargetType='ScrollBar'>
                <Setter Property='Background' Value='Transparent'/>
                <Setter Property='Width' Value='11'/>
                <Setter Property='MinWidth' Value='11'/>
                <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
                  <Grid Background='Transparent'>
                    <Track x:Name='PART_Track' IsDirectionReversed='True'>
                      <Track.Thumb><Thumb Style='{StaticResource MacThumb}'/></Track.Thumb>
                    </Track>
                  </Grid>
                </ControlTemplate></Setter.Value></Setter>
                <Style.Triggers>
                  <Trigger Property='Orientation' Value='Horizontal'>
                    <Setter Property='Width' Value='Auto'/><Setter Property='MinWidth' Value='0'/>
                    <Setter Property='Height' Value='11'/><Setter Property='MinHeight' Value='11'/>
                    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
                      <Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='False'><Track.Thumb><Thumb Style='{StaticResource MacThumb}'/></Track.Thumb></Track></Grid>
                    </ControlTemplate></Setter.Value></Setter>
                  </Trigger>
                </Style.Triggers>
              </Style>
            </ResourceDictionary>"));
        static ResourceDictionary scroll;

        /// <summary>
        /// Traces a superellipse with 160 straight segments. Raising |cos t| and |sin t| to 0.40
        /// gives points where |x|^5 + |y|^5 = 1, since 2 / 0.40 = 5. That shape is squarer than an
        /// ellipse but still has smoothly rounded corners. Sign restores the quadrant that the
        /// power drops. The figure is filled and closed, and frozen so it can be shared.
        /// </summary>
        public static Geometry Squircle(double x, double y, double w, double h)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                double rx = w / 2, ry = h / 2, cx = x + rx, cy = y + ry, e = 0.40;
                const int n = 160;
                for (int i = 0; i < n; i++)
                {
                    double t = 2 * Math.PI * i / n, cs = Math.Cos(t), sn = Math.Sin(t);
                    var p = new Point(cx + rx * Math.Sign(cs) * Math.Pow(Math.Abs(cs), e),
                        cy + ry * Math.Sign(sn) * Math.Pow(Math.Abs(sn), e));
                    if (i == 0) c.BeginFigure(p, true, true); else c.LineTo(p, true, true);
                }
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// The Tile cache is keyed by icon instance; a ConditionalWeakTable entry lives only as
        /// long as its key, so cached tiles don't keep icons alive. own caches Own results by kind
        /// name. blankTile is the tile used for a null icon.
        /// </summary>
        static readonly ConditionalWeakTable<ImageSource, ImageSource> tiles = new();
        static readonly Dictionary<string, ImageSource> own = new();
        static ImageSource blankTile;

        /// <summary>App icon as macOS renders it: the icon on a light squircle
        /// with a hairline rim and a soft shadow.</summary>
        public static ImageSource Tile(ImageSource icon)
        {
            // A null icon gets the generic drawing from Own("app"), which reaches the default
            // branch there and is built only once.
            if (icon == null) return blankTile ?? (blankTile = Own("app"));
            // Cached per icon instance.
            if (tiles.TryGetValue(icon, out var hit)) return hit;
            // On a cache miss the tile is drawn at 128 pixels with a 5-unit shadow and then stored
            // under this icon.
            var t = Render(128, dc =>
            {
                // The squircle's box spans 12.5 to 115.5 across and 10 to 113 down, centred on
                // (64, 61.5). The 66-unit icon at (31, 28.5) has the same centre: 31 + 33 = 64 and
                // 28.5 + 33 = 61.5.
                var sq = Squircle(12.5, 10, 103, 103);
                // Adds a contact shadow: the same shape shifted 2.2 units down at 22 % opacity. It
                // is drawn before the body, so only its lower rim shows. The two Pops undo the
                // opacity and then the transform.
                dc.PushTransform(new TranslateTransform(0, 2.2));
                dc.PushOpacity(0.22);
                dc.DrawGeometry(Ui.B(0, 0xFF), null, sq);
                dc.Pop(); dc.Pop();
                dc.DrawGeometry(new LinearGradientBrush(Ui.C(0xFFFFFF, 0xFF), Ui.C(0xE6E6EB, 0xFF), 90), new Pen(Ui.B(0, 0x16), 0.8), sq);
                dc.DrawImage(icon, new Rect(31, 28.5, 66, 66));
            }, 5);
            tiles.Add(icon, t);
            return t;
        }

        /// <summary>
        /// Draws into a 128-unit space scaled to size, so all icon code uses the same numbers at
        /// any output size; at size 64 everything is halved. Shadow blur and depth are given in
        /// 128-unit terms and scaled the same way. The shadow is an effect on the visual, so the
        /// bitmap includes it, clipped to the square.
        /// </summary>
        public static ImageSource Render(int size, Action<DrawingContext> draw, double shadowBlur = 0)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(size / 128.0, size / 128.0));
                draw(dc);
            }
            if (shadowBlur > 0)
                v.Effect = new DropShadowEffect { BlurRadius = shadowBlur * size / 128, ShadowDepth = 1.5 * size / 128, Direction = 270, Opacity = 0.18 };
            var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v);
            // Frozen so the bitmap can be cached and shared between elements.
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Draws one built-in icon by kind and caches it. An unknown kind gets the generic drawing
        /// and is cached under its own name. The trash and downloads icons don't use the squircle
        /// body, and they get a shadow blur of 3 instead of 5.
        /// </summary>
        public static ImageSource Own(string kind)
        {
            if (own.TryGetValue(kind, out var hit)) return hit;
            var body = Squircle(12.5, 10, 103, 103);
            var img = Render(128, dc =>
            {
                switch (kind)
                {
                    case "finder": Finder(dc, body); break;
                    case "launchpad": Launchpad(dc, body); break;
                    case "activity": ActivityIcon(dc, body); break;
                    case "settings": Settings(dc, body); break;
                    case "downloads":
                        {
                            Folder(dc, new Rect(14, 24, 100, 80), Ui.C(0x5DB4F6), Ui.C(0x8FCFFB), 0xFF);
                            var arrow = new Pen(Ui.B(0x1F7FD8, 0xE6), 7) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                            dc.DrawLine(arrow, new Point(64, 50), new Point(64, 82));
                            dc.DrawGeometry(null, arrow, Geometry.Parse("M50,70 L64,84 L78,70"));
                            break;
                        }
                    case "trash":
                    case "trash-full":
                        {
                            // The bin body is drawn first. For the full variant, the paper shapes
                            // are clipped to the body, and the lid strip drawn last covers their
                            // tops.
                            var bag = Geometry.Parse("M30,36 L98,36 L91,112 C90.6,116 87.6,118 84,118 L44,118 C40.4,118 37.4,116 37,112 Z");
                            dc.DrawGeometry(new LinearGradientBrush(Ui.C(0xF4F7FA, 0xEB), Ui.C(0xC9D2DB, 0xEB), 90), new Pen(Ui.B(0x6E7C8A, 0xAA), 1.2), bag);
                            if (kind == "trash-full")
                            {
                                dc.PushClip(bag);
                                dc.DrawGeometry(Ui.B(0xFFFFFF), new Pen(Ui.B(0x9AA6B2), 1.0), Geometry.Parse("M34,52 L58,40 L72,60 L50,74 Z"));
                                dc.DrawGeometry(Ui.B(0xF2F2F2), new Pen(Ui.B(0x9AA6B2), 1.0), Geometry.Parse("M58,50 L92,44 L94,70 L62,72 Z"));
                                dc.Pop();
                            }
                            var lid = new Pen(Ui.B(0x8796A5, 0x96), 1.6);
                            // The ribs fan out from the centre line x = 64. At x = 46 the top sits
                            // at 46 − 18 × 0.02 = 45.64 and the bottom at 46 + 18 × 0.08 = 47.44,
                            // so the outer ribs lean inward toward the narrower base.
                            foreach (double px in new double[] { 46, 56, 64, 72, 82 })
                                dc.DrawLine(lid, new Point(px + (px - 64) * 0.02, 44), new Point(px - (px - 64) * 0.08, 110));
                            dc.DrawRoundedRectangle(new LinearGradientBrush(Ui.C(0xFDFEFF, 0xFF), Ui.C(0xC4CDD6, 0xFF), 90), new Pen(Ui.B(0x6E7C8A, 0xAA), 1.2), new Rect(26, 26, 76, 11), 5, 5);
                            break;
                        }
                    default: // generic app
                        dc.DrawGeometry(new LinearGradientBrush(Ui.C(0xFFFFFF, 0xFF), Ui.C(0xE6E6EB, 0xFF), 90), new Pen(Ui.B(0x000000, 0x16), 0.8), body);
                        dc.DrawRoundedRectangle(new LinearGradientBrush(Ui.C(0xC7C7CC, 0xFF), Ui.C(0x8E8E93, 0xFF), 90), null, new Rect(40, 38, 48, 46), 9, 9);
                        break;
                }
            }, kind is "trash" or "trash-full" or "downloads" ? 3 : 5);
            // Stored under the requested kind, so each kind is drawn only once.
            return own[kind] = img;
        }

        /// <summary>
        /// Columns fall at x = 33, 55 and 77 and rows at y = 30, 52 and 74, taken from i % 3 and i
        /// / 3. That leaves 4-unit gaps between the 18-unit squares. Each square shades from its
        /// colour mixed with white by Applier.Mix at the top down to the plain colour.
        /// </summary>
        static void Launchpad(DrawingContext dc, Geometry body)
        {
            dc.DrawGeometry(new LinearGradientBrush(Ui.C(0xF7F7FA, 0xFF), Ui.C(0xD5D5DC, 0xFF), 90), new Pen(Ui.B(0, 0x16), 0.8), body);
            // A three-by-three grid of rounded squares in the system colours.
            var colors = new[] { Red, Orange, Yellow, Green, Mint, Blue, Indigo, Purple, Pink };
            for (int i = 0; i < 9; i++)
            {
                double x = 33 + i % 3 * 22, y = 30 + i / 3 * 22;
                dc.DrawRoundedRectangle(new LinearGradientBrush(Applier.Mix(colors[i], Colors.White, 0.25), colors[i], 90), null, new Rect(x, y, 18, 18), 5.2, 5.2);
            }
        }

        /// <summary>
        /// A dark body carries a faint green grid: five vertical lines from x = 36 to 92 and four
        /// horizontal lines from y = 39 to 84. A thick trace is drawn over them.
        /// </summary>
        static void ActivityIcon(DrawingContext dc, Geometry body)
        {
            dc.DrawGeometry(new LinearGradientBrush(Ui.C(0x3A3A3C, 0xFF), Ui.C(0x0B0B0C, 0xFF), 90), null, body);
            var grid = new Pen(Ui.B(0x34C759, 0x28), 0.8);
            for (int i = 1; i < 6; i++) dc.DrawLine(grid, new Point(22 + i * 14, 26), new Point(22 + i * 14, 98));
            for (int i = 1; i < 5; i++) dc.DrawLine(grid, new Point(20, 24 + i * 15), new Point(108, 24 + i * 15));
            var line = new Pen(Ui.B(0x34C759, 0xFF), 4.2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawGeometry(null, line, Geometry.Parse("M22,66 L44,66 L52,48 L62,88 L72,36 L80,66 L106,66"));
        }

        /// <summary>
        /// The darker right half is clipped to the body, so its straight outer edges never show
        /// outside the squircle. Pop removes the clip before the folder is drawn on top.
        /// </summary>
        static void Finder(DrawingContext dc, Geometry body)
        {
            dc.DrawGeometry(new LinearGradientBrush(Ui.C(0x7AD0FF, 0xFF), Ui.C(0x1C9BF5, 0xFF), 90), null, body);
            // Two-tone blue face: a darker right half.
            dc.PushClip(body);
            var right = Geometry.Parse("M66,8 C58,40 74,70 62,118 L120,118 L120,8 Z");
            dc.DrawGeometry(new LinearGradientBrush(Ui.C(0x2A86F0, 0xFF), Ui.C(0x0B4FC4, 0xFF), 90), null, right);
            dc.Pop();
            Folder(dc, new Rect(36, 40, 56, 44), Ui.C(0xFFFFFF), Ui.C(0xEAF4FF), 0xF5);
        }

        static void Settings(DrawingContext dc, Geometry body)
        {
            // Silver squircle with a hairline rim.
            dc.DrawGeometry(new LinearGradientBrush(Ui.C(0xE5E5EA, 0xFF), Ui.C(0x8E8E93, 0xFF), 90), new Pen(Ui.B(0, 0x16), 0.8), body);
            // A dark gear, a raised light disc on it and the hub hole.
            dc.DrawGeometry(new LinearGradientBrush(Ui.C(0x6E6E73, 0xFF), Ui.C(0x2C2C2E, 0xFF), 90), null, Gear(64, 61.5, 38, 29, 12));
            // The disc and the hub share the gear's centre (64, 61.5), which is also the
            // squircle's centre.
            dc.DrawEllipse(new LinearGradientBrush(Ui.C(0xD1D1D6, 0xFF), Ui.C(0xF2F2F7, 0xFF), 90), new Pen(Ui.B(0x1C1C1E, 0x78), 1.2), new Point(64, 61.5), 15, 15);
            dc.DrawEllipse(Ui.B(0x3A3A3C), null, new Point(64, 61.5), 6, 6); // hub hole
        }

        /// <summary>
        /// Builds a polygon with four points per tooth: points 1 and 2 of each group sit on the
        /// outer radius, and points 0 and 3 on the inner. This gives flat-topped teeth with
        /// straight flanks, and the start angle is shifted back half a step. Example: 12 teeth give
        /// 48 points 7.5° apart, starting at −3.75°.
        /// </summary>
        static Geometry Gear(double cx, double cy, double outer, double inner, int teeth)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                int n = teeth * 4;
                for (int i = 0; i < n; i++)
                {
                    double t = 2 * Math.PI * i / n - Math.PI / n;
                    double r = (i % 4 == 1 || i % 4 == 2) ? outer : inner;
                    var p = new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t));
                    if (i == 0) c.BeginFigure(p, true, true); else c.LineTo(p, true, true);
                }
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Draws a folder inside r. First comes a darker back shape with the tab, then a front face
        /// over the lower 80 %, then a thin highlight along the top of the face; alpha applies to
        /// all three. The corner radius tr is 7 % of the width. The tab runs flat to 34 % of the
        /// width, then slopes down to 42 % at 11 % of the height.
        /// </summary>
        public static void Folder(DrawingContext dc, Rect r, Color back, Color front, byte alpha)
        {
            // Big Sur flat folder, closer to Apple's icns: rounded body + tab.
            double w = r.Width, h = r.Height, x = r.X, y = r.Y, tr = w * 0.07;
            var p = new StreamGeometry();
            using (var c = p.Open())
            {
                // Traced clockwise from the top-left corner; each ArcTo rounds one corner with
                // radius tr.
                c.BeginFigure(new Point(x, y + tr), true, true);
                c.ArcTo(new Point(x + tr, y), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, true);
                c.LineTo(new Point(x + w * 0.34, y), true, true);
                c.LineTo(new Point(x + w * 0.42, y + h * 0.11), true, true);
                c.LineTo(new Point(x + w - tr, y + h * 0.11), true, true);
                c.ArcTo(new Point(x + w, y + h * 0.11 + tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, true);
                c.LineTo(new Point(x + w, y + h - tr), true, true);
                c.ArcTo(new Point(x + w - tr, y + h), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, true);
                c.LineTo(new Point(x + tr, y + h), true, true);
                c.ArcTo(new Point(x, y + h - tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, true);
            }
            p.Freeze();
            // The back colour is mixed with black through Applier.Mix before alpha is applied, so
            // it reads behind the face.
            dc.DrawGeometry(Ui.B(Ui.A(Applier.Mix(back, Colors.Black, 0.08), alpha)), null, p);
            var brFace = new Rect(x, y + h * 0.2, w, h * 0.8);
            dc.DrawRoundedRectangle(new LinearGradientBrush(Ui.A(front, alpha), Ui.A(back, alpha), 90), null, brFace, tr, tr);
            // The highlight's opacity is 35 % of alpha, so a fully opaque folder gets 255 × 0.35 =
            // 89.25, truncated to 89.
            dc.DrawRectangle(Ui.B(0xFFFFFF, (byte)(alpha * 0.35)), null, new Rect(x + tr, y + h * 0.2 + 1, w - 2 * tr, 1.2));
        }

        /// <summary>
        /// Built on first read and kept in folderIcon for every later call.
        /// </summary>
        public static ImageSource FolderIcon => folderIcon ?? (folderIcon = Render(128, dc => Folder(dc, new Rect(10, 22, 108, 86), Ui.C(0x4AA8F2), Ui.C(0x8ACCFA), 0xFF), 3));
        static ImageSource folderIcon;

        // SF-Symbols-style glyphs drawn as 24-unit vector art.
        public static FrameworkElement Sym(string name, double size, Color c, double level = -1, double weight = 1)
        {
            // Every glyph is drawn on a 24 by 24 canvas inside a Viewbox, so the path numbers stay
            // fixed and Uniform stretch scales them to size. Each call builds a new element tree;
            // nothing here is cached.
            var canvas = new Viewbox
            {
                Width = size, Height = size, Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                SnapsToDevicePixels = false,
                Child = new Canvas { Width = 24, Height = 24 },
            };
            var cv = (Canvas)canvas.Child;
            double sw = 1.75 * weight;
            // dim is the colour at 30 % of its own alpha, used for inactive bars and arcs.
            var br = Ui.B(c); var dim = Ui.B(Ui.A(c, (byte)(c.A * 0.3)));

            // Lines strokes a path with round caps and joins, falling back to sw when the width is
            // 0 or less. Fill fills a path string, and Shape adds an already built geometry.
            void Lines(string data, double w = 0, Brush b = null) => cv.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(data), Stroke = b ?? br, StrokeThickness = w > 0 ? w : sw,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            });
            void Fill(string data, Brush b = null) => cv.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Fill = b ?? br });
            void Shape(Geometry geo, Brush fill, Brush stroke = null, double w = 0) => cv.Children.Add(new System.Windows.Shapes.Path { Data = geo, Fill = fill, Stroke = stroke, StrokeThickness = w });

            switch (name)
            {
                case "wifi": case "wifi.slash":
                    // A negative level means full. Example: level 1 lights the centre wedge and
                    // the first arc and dims the outer one; level 2 or more lights all three. The
                    // slashed variant dims every wedge and draws a diagonal across them.
                    int bars = level < 0 ? 3 : (int)level;
                    Shape(Sector(12, 19.5, 0, 3.6), bars >= 0 && name == "wifi" ? br : dim);
                    Shape(Sector(12, 19.5, 5.4, 9.0), bars >= 1 && name == "wifi" ? br : dim);
                    Shape(Sector(12, 19.5, 10.8, 14.4), bars >= 2 && name == "wifi" ? br : dim);
                    if (name == "wifi.slash") Lines("M4,4 L20,20", 1.8);
                    break;
                case "battery":
                    // Dimmed outline and terminal, with a level bar that turns red at 10 % or less.
                    var fillBrush = Ui.B(Ui.A(c, (byte)(c.A * 0.55)));
                    Lines("M3.2,7.2 L18.4,7.2 Q20.4,7.2 20.4,9.2 L20.4,14.8 Q20.4,16.8 18.4,16.8 L3.2,16.8 Q1.2,16.8 1.2,14.8 L1.2,9.2 Q1.2,7.2 3.2,7.2 Z", 1.1, fillBrush);
                    Fill("M21.6,10.2 Q22.8,10.6 22.8,12 Q22.8,13.4 21.6,13.8 Z", fillBrush);
                    // A negative level counts as 100. The bar is 15.6 units long when full and
                    // never thinner than 1.6; level 50 gives 7.8. At 0 no bar is drawn.
                    double pct = Math.Max(0, Math.Min(100, level < 0 ? 100 : level));
                    if (pct > 0)
                        cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = Math.Max(1.6, 15.6 * pct / 100), Height = 7.2, RadiusX = 1.3, RadiusY = 1.3,
                            Fill = pct <= 10 ? Ui.B(Red) : br, Margin = new Thickness(3, 8.4, 0, 0) });
                    break;
                case "bolt":
                    Fill("M13.4,2.5 L5.5,13.4 L11.2,13.4 L9.8,21.5 L18.5,9.9 L12.6,9.9 Z");
                    break;
                case "magnifyingglass":
                    // A full circle is written as an arc that ends 0.01 short of its start,
                    // because an arc whose end equals its start draws nothing; Z then closes the
                    // tiny gap.
                    Lines("M10.2,3.6 A6.6,6.6 0 1 1 10.19,3.6 Z", 2);
                    Lines("M15.1,15.1 L20.4,20.4", 2.4);
                    break;
                case "controlcenter":
                    Lines("M7,4.6 L17,4.6 A3.4,3.4 0 0 1 17,11.4 L7,11.4 A3.4,3.4 0 0 1 7,4.6 Z", 1.6);
                    Fill("M7,5.6 A2.4,2.4 0 1 1 6.99,5.6 Z");
                    Fill("M7,12.6 L17,12.6 A3.4,3.4 0 0 1 17,19.4 L7,19.4 A3.4,3.4 0 0 1 7,12.6 Z");
                    Fill("M17,13.8 A2.2,2.2 0 1 1 16.99,13.8 Z", Ui.B(Ui.C(0xFFFFFF, 0xEB)));
                    break;
                case "bluetooth":
                    Lines("M7,7.6 L16.4,15.8 L11.8,19.8 L11.8,4.2 L16.4,8.2 L7,16.4", 1.7);
                    break;
                case "moon":
                    Shape(new CombinedGeometry(GeometryCombineMode.Exclude,
                        new EllipseGeometry(new Point(11.6, 12.4), 8.2, 8.2), new EllipseGeometry(new Point(16.6, 8.6), 7, 7)), br);
                    break;
                case "sun":
                    Shape(new EllipseGeometry(new Point(12, 12), 4.1, 4.1), br);
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        // InvariantCulture keeps a dot as the decimal separator, which the path
                        // parser needs. The rays run from radius 6.6 to 8.6, one every 45°.
                        Lines(string.Format(CultureInfo.InvariantCulture, "M{0},{1} L{2},{3}", 12 + 6.6 * Math.Cos(a), 12 + 6.6 * Math.Sin(a), 12 + 8.6 * Math.Cos(a), 12 + 8.6 * Math.Sin(a)), 1.8);
                    }
                    break;
                case "speaker":
                    Fill("M3,9.2 L6.6,9.2 L11.4,5 Q12.4,4.3 12.4,5.6 L12.4,18.4 Q12.4,19.7 11.4,19 L6.6,14.8 L3,14.8 Q2.2,14.8 2.2,14 L2.2,10 Q2.2,9.2 3,9.2 Z");
                    // A negative level shows all three arcs. Level 0 replaces the arcs with a
                    // cross, and levels 1 and 2 light that many inner arcs and dim the rest.
                    int wl = level < 0 ? 3 : (int)level;
                    if (wl == 0) Lines("M15.4,9.4 L20.6,14.6 M20.6,9.4 L15.4,14.6", 1.7);
                    else { Lines("M15.2,9.4 A3.6,3.6 0 0 1 15.2,14.6", 1.7, wl >= 1 ? br : dim); Lines("M17.6,7 A7,7 0 0 1 17.6,17", 1.7, wl >= 2 ? br : dim); Lines("M20,4.6 A10.4,10.4 0 0 1 20,19.4", 1.7, wl >= 3 ? br : dim); }
                    break;
                case "lock":
                    Lines("M8,10.6 L8,7.8 A4,4 0 0 1 16,7.8 L16,10.6", 1.9);
                    Fill("M6.4,10.4 L17.6,10.4 Q19.2,10.4 19.2,12 L19.2,19.2 Q19.2,20.8 17.6,20.8 L6.4,20.8 Q4.8,20.8 4.8,19.2 L4.8,12 Q4.8,10.4 6.4,10.4 Z");
                    break;
                case "lock.small":
                    Lines("M9,11 L9,8.6 A3,3 0 0 1 15,8.6 L15,11", 1.6);
                    Fill("M7.8,10.8 L16.2,10.8 Q17.2,10.8 17.2,11.8 L17.2,17 Q17.2,18 16.2,18 L7.8,18 Q6.8,18 6.8,17 L6.8,11.8 Q6.8,10.8 7.8,10.8 Z");
                    break;
                case "camera":
                    Lines("M3,8 L3,5 Q3,3 5,3 L8,3 M16,3 L19,3 Q21,3 21,5 L21,8 M21,16 L21,19 Q21,21 19,21 L16,21 M8,21 L5,21 Q3,21 3,19 L3,16", 1.7);
                    Shape(new EllipseGeometry(new Point(12, 12), 3.4, 3.4), br);
                    break;
                case "chevron.right":
                    Lines("M9.4,5.6 L15.6,12 L9.4,18.4", 2);
                    break;
                case "chevron.left":
                    Lines("M14.6,5.6 L8.4,12 L14.6,18.4", 2);
                    break;
                case "chevron.down":
                    Lines("M5.6,9.4 L12,15.6 L18.4,9.4", 2);
                    break;
                case "chevron.up":
                    Lines("M5.6,14.6 L12,8.4 L18.4,14.6", 2);
                    break;
                case "checkmark":
                    Lines("M5,12.6 L9.8,17.4 L19.2,6.8", 2.2);
                    break;
                case "xmark":
                    Lines("M6.5,6.5 L17.5,17.5 M17.5,6.5 L6.5,17.5", 2);
                    break;
                case "xmark.circle":
                    Lines("M12,2.8 A9.2,9.2 0 1 1 11.99,2.8 Z", 1.6);
                    Lines("M8.8,8.8 L15.2,15.2 M15.2,8.8 L8.8,15.2", 1.7);
                    break;
                case "info.circle":
                    Lines("M12,2.8 A9.2,9.2 0 1 1 11.99,2.8 Z", 1.6);
                    Lines("M12,11 L12,16.6", 1.9);
                    Fill("M12,6.6 A1.2,1.2 0 1 1 11.99,6.6 Z");
                    break;
                case "ellipsis.circle":
                    Lines("M12,2.8 A9.2,9.2 0 1 1 11.99,2.8 Z", 1.6);
                    foreach (double x in new[] { 7.6, 12, 16.4 }) Shape(new EllipseGeometry(new Point(x, 12), 1.3, 1.3), br);
                    break;
                case "plus":
                    Lines("M12,5 L12,19 M5,12 L19,12", 2);
                    break;
                case "power":
                    Lines("M7.4,6.8 A7.4,7.4 0 1 0 16.6,6.8", 1.9);
                    Lines("M12,3.4 L12,11.4", 1.9);
                    break;
                case "person":
                    Shape(new EllipseGeometry(new Point(12, 8.2), 3.9, 3.9), br);
                    Fill("M4.6,20 Q4.6,13.6 12,13.6 Q19.4,13.6 19.4,20 Z");
                    break;
                case "list":
                    foreach (double y in new[] { 6.5, 12, 17.5 }) { Shape(new EllipseGeometry(new Point(4.8, y), 1.3, 1.3), br); Lines(string.Format(CultureInfo.InvariantCulture, "M9,{0} L20,{0}", y), 1.7); }
                    break;
                case "grid": // four outlined rounded squares
                    foreach (var (gx, gy) in new[] { (4.0, 4.0), (13.4, 4.0), (4.0, 13.4), (13.4, 13.4) })
                        cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 6.6, Height = 6.6, RadiusX = 1.6, RadiusY = 1.6, Stroke = br, StrokeThickness = 1.6, Margin = new Thickness(gx, gy, 0, 0) });
                    break;
                case "clock":
                    Lines("M12,2.8 A9.2,9.2 0 1 1 11.99,2.8 Z", 1.6);
                    Lines("M12,6.8 L12,12 L15.6,14.2", 1.7);
                    break;
                case "desktop":
                    Lines("M3.4,4.6 L20.6,4.6 Q21.4,4.6 21.4,5.4 L21.4,16.4 Q21.4,17.2 20.6,17.2 L3.4,17.2 Q2.6,17.2 2.6,16.4 L2.6,5.4 Q2.6,4.6 3.4,4.6 Z M8,20.4 L16,20.4", 1.6);
                    break;
                case "doc":
                    Lines("M6.2,2.8 L13.8,2.8 L18.6,7.6 L18.6,20 Q18.6,21.2 17.4,21.2 L6.2,21.2 Q5,21.2 5,20 L5,4 Q5,2.8 6.2,2.8 Z M13.6,3 L13.6,7.8 L18.4,7.8", 1.5);
                    break;
                case "arrow.down.circle":
                    Lines("M12,2.8 A9.2,9.2 0 1 1 11.99,2.8 Z", 1.6);
                    Lines("M12,7.2 L12,16.2 M8.4,12.8 L12,16.4 L15.6,12.8", 1.8);
                    break;
                case "house":
                    Lines("M3.6,11 L12,3.8 L20.4,11 M6,9.4 L6,19.8 Q6,20.6 6.8,20.6 L10,20.6 L10,15 L14,15 L14,20.6 L17.2,20.6 Q18,20.6 18,19.8 L18,9.4", 1.6);
                    break;
                case "photo":
                    Lines("M4,4.4 L20,4.4 Q21.2,4.4 21.2,5.6 L21.2,18.4 Q21.2,19.6 20,19.6 L4,19.6 Q2.8,19.6 2.8,18.4 L2.8,5.6 Q2.8,4.4 4,4.4 Z M3.2,17 L9,11.2 L13.4,15.6 L16,13 L21,18", 1.5);
                    Shape(new EllipseGeometry(new Point(15.8, 8.8), 1.6, 1.6), br);
                    break;
                case "music":
                    Lines("M9,18 L9,5.6 L19,3.6 L19,15.8", 1.7);
                    Shape(new EllipseGeometry(new Point(6.6, 18.2), 2.6, 2.2), br);
                    Shape(new EllipseGeometry(new Point(16.6, 16), 2.6, 2.2), br);
                    break;
                case "film":
                    Lines("M4,3.6 L20,3.6 Q20.8,3.6 20.8,4.4 L20.8,19.6 Q20.8,20.4 20,20.4 L4,20.4 Q3.2,20.4 3.2,19.6 L3.2,4.4 Q3.2,3.6 4,3.6 Z M7.4,3.8 L7.4,20.2 M16.6,3.8 L16.6,20.2 M3.4,8 L7.2,8 M3.4,12 L7.2,12 M3.4,16 L7.2,16 M16.8,8 L20.6,8 M16.8,12 L20.6,12 M16.8,16 L20.6,16", 1.4);
                    break;
                case "laptop":
                    Lines("M5,5.2 L19,5.2 Q20.2,5.2 20.2,6.4 L20.2,15.4 L3.8,15.4 L3.8,6.4 Q3.8,5.2 5,5.2 Z M1.8,17.4 L22.2,17.4 Q21.8,19.2 20,19.2 L4,19.2 Q2.2,19.2 1.8,17.4 Z", 1.5);
                    break;
                case "drive":
                    Lines("M3.4,8.2 L20.6,8.2 Q21.4,8.2 21.4,9 L21.4,15.6 Q21.4,16.4 20.6,16.4 L3.4,16.4 Q2.6,16.4 2.6,15.6 L2.6,9 Q2.6,8.2 3.4,8.2 Z", 1.6);
                    Shape(new EllipseGeometry(new Point(17.4, 12.3), 1.2, 1.2), br);
                    break;
                case "eject":
                    Fill("M12,4.4 L19.6,13.2 L4.4,13.2 Z");
                    cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 15.2, Height = 2.6, RadiusX = 1, RadiusY = 1, Fill = br, Margin = new Thickness(4.4, 16, 0, 0) });
                    break;
                case "trash":
                    Lines("M4.4,6.4 L19.6,6.4 M9.4,6.2 L9.4,4.6 Q9.4,3.4 10.6,3.4 L13.4,3.4 Q14.6,3.4 14.6,4.6 L14.6,6.2 M6.2,6.6 L7.2,19.4 Q7.3,20.6 8.6,20.6 L15.4,20.6 Q16.7,20.6 16.8,19.4 L17.8,6.6 M10.2,10 L10.4,17 M13.8,10 L13.6,17", 1.5);
                    break;
                case "folder":
                    Lines("M3,6.2 Q3,4.6 4.6,4.6 L9,4.6 L11,6.6 L19.4,6.6 Q21,6.6 21,8.2 L21,17.8 Q21,19.4 19.4,19.4 L4.6,19.4 Q3,19.4 3,17.8 Z M3.2,9.4 L20.8,9.4", 1.5);
                    break;
                case "app": // squares grid
                    foreach (var (gx, gy) in new[] { (4.0, 4.0), (13.4, 4.0), (4.0, 13.4), (13.4, 13.4) })
                        cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 6.6, Height = 6.6, RadiusX = 2, RadiusY = 2, Fill = br, Margin = new Thickness(gx, gy, 0, 0) });
                    break;
                case "sidebar":
                    Lines("M4,4.4 L20,4.4 Q21.2,4.4 21.2,5.6 L21.2,18.4 Q21.2,19.6 20,19.6 L4,19.6 Q2.8,19.6 2.8,18.4 L2.8,5.6 Q2.8,4.4 4,4.4 Z M9.4,4.6 L9.4,19.4", 1.5);
                    break;
                case "arrow.right":
                    Lines("M5,12 L19,12 M13.4,6.4 L19,12 L13.4,17.6", 2);
                    break;
                case "gauge":
                    Lines("M4.2,16 A8.4,8.4 0 1 1 19.8,16", 1.8);
                    Lines("M12,13.4 L15.8,8.4", 2);
                    Shape(new EllipseGeometry(new Point(12, 13.6), 1.7, 1.7), br);
                    break;
                case "bell":
                    Lines("M6.2,16.6 L6.2,10.8 A5.8,5.8 0 0 1 17.8,10.8 L17.8,16.6 L19.4,18.4 L4.6,18.4 Z M10,20.6 A2,2 0 0 0 14,20.6", 1.6);
                    break;
                case "airplay":
                    Lines("M6,17 L3.6,17 Q2.6,17 2.6,16 L2.6,4.6 Q2.6,3.6 3.6,3.6 L20.4,3.6 Q21.4,3.6 21.4,4.6 L21.4,16 Q21.4,17 20.4,17 L18,17", 1.5);
                    Fill("M12,13 L17.4,20.4 L6.6,20.4 Z");
                    break;
                case "globe":
                    Lines("M12,2.8 A9.2,9.2 0 1 1 11.99,2.8 Z M12,3 Q6.8,12 12,21 Q17.2,12 12,3 M2.9,12 L21.1,12 M4.4,7.2 Q12,9.2 19.6,7.2 M4.4,16.8 Q12,14.8 19.6,16.8", 1.4);
                    break;
                case "equal":
                    Lines("M5.6,9.2 L18.4,9.2 M5.6,14.8 L18.4,14.8", 2.2);
                    break;
                case "doc.text":
                    Lines("M6.2,2.8 L13.8,2.8 L18.6,7.6 L18.6,20 Q18.6,21.2 17.4,21.2 L6.2,21.2 Q5,21.2 5,20 L5,4 Q5,2.8 6.2,2.8 Z M13.6,3 L13.6,7.8 L18.4,7.8 M8.4,12 L15.4,12 M8.4,15 L15.4,15 M8.4,18 L12.6,18", 1.4);
                    break;
                // Unknown names draw a plain dot instead of failing.
                default:
                    Shape(new EllipseGeometry(new Point(12, 12), 4, 4), br);
                    break;
            }
            return canvas;
        }

        /// <summary>Wedge glyphs such as the Wi-Fi bars are annular sectors:
        /// concentric arcs joined by radial edges.</summary>
        static Geometry Sector(double cx, double cy, double r0, double r1)
        {
            // The angles run from −135° to −45°. With y growing downward, that is the 90° wedge
            // opening upward from (cx, cy). A near-zero inner radius draws a pie slice from the
            // centre. Otherwise the outer arc runs clockwise and the inner arc returns
            // counterclockwise to close the ring segment.
            Point P(double r, double a) => new(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
            double a0 = -3 * Math.PI / 4, a1 = -Math.PI / 4;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                if (r0 <= 0.01) { c.BeginFigure(new Point(cx, cy), true, true); c.LineTo(P(r1, a0), true, true); c.ArcTo(P(r1, a1), new Size(r1, r1), 0, false, SweepDirection.Clockwise, true, true); }
                else
                {
                    c.BeginFigure(P(r0, a0), true, true); c.LineTo(P(r1, a0), true, true); c.ArcTo(P(r1, a1), new Size(r1, r1), 0, false, SweepDirection.Clockwise, true, true);
                    c.LineTo(P(r0, a1), true, true); c.ArcTo(P(r0, a0), new Size(r0, r0), 0, false, SweepDirection.Counterclockwise, true, true);
                }
            }
            g.Freeze();
            return g;
        }

        // MARK: controls

        public static Border Switch(bool on, Action<bool> changed, double w = 32, double h = 18)
        {
            // The knob is h − 3 across with a 1.5 left margin, so it travels w − h. With the
            // default 32 by 18 the knob is 15 and travels 14; at the right end 1.5 + 14 + 15 =
            // 30.5, leaving the same 1.5 gap.
            var knob = new Ellipse { Width = h - 3, Height = h - 3, Fill = Ui.B(0xFFFFFF), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(1.5, 0, 0, 0), Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0.8, Direction = 270, Opacity = 0.3 } };
            var move = new TranslateTransform(on ? w - h : 0, 0);
            knob.RenderTransform = move;
            var track = new Border { Width = w, Height = h, CornerRadius = new CornerRadius(h / 2), Background = Ui.B(on ? Blue : Ui.C(0x000000, 0x1E)), Child = knob, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            // state is the switch's own copy. The on argument sets only the starting look, and
            // callers learn of later changes through changed.
            bool state = on;
            track.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                state = !state;
                move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(state ? w - h : 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = Spring });
                // A new brush holding the current colour is set before animating. The colour
                // animation then runs on a brush owned by this switch and starts from whatever
                // colour is showing.
                var brush = new SolidColorBrush(((SolidColorBrush)track.Background).Color);
                track.Background = brush;
                brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(state ? Blue : Ui.C(0x000000, 0x1E), TimeSpan.FromMilliseconds(180)));
                changed?.Invoke(state);
            };
            return track;
        }

        // A custom-drawn Control Center slider: a soft track with a rounded white
        // fill and the section's symbol, redrawn for the current level.
        public static Grid Slider(double value, Action<double> changed, Func<double, FrameworkElement> symbol, double width = 260, double height = 26)
        {
            // Three layers share one cell: the dim track, the white fill anchored left, and a host
            // for the symbol that takes no hits.
            Grid g = new() { Width = width, Height = height, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            Border track = new() { CornerRadius = new CornerRadius(height / 2), Background = Ui.B(0x000000, 0x1A) };
            Border fill = new() { CornerRadius = new CornerRadius(height / 2), Background = Ui.B(0xFFFFFF), HorizontalAlignment = HorizontalAlignment.Left, Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.18 } };
            Grid host = new() { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(height * .32, 0, 0, 0) };
            g.Children.Add(track); g.Children.Add(fill); g.Children.Add(host);
            double v = Math.Max(0, Math.Min(1, value));
            void Draw()
            {
                // The fill width is height + (width − height) × v. At 0 it is a circle as tall as
                // the track, and at 1 it spans the full width.
                fill.Width = height + (width - height) * v; host.Children.Clear();
                // The symbol callback runs on every redraw with the new level, and its element
                // replaces the previous one.
                host.Children.Add(symbol(v));
            }
            // Maps the pointer so the fill's rounded end follows it: v = (x − height / 2) / (width
            // − height), clamped to 0..1. With the default 260 by 26, x = 143 gives 130 / 234 ≈
            // 0.556.
            void Set(Point p) { v = Math.Max(0, Math.Min(1, (p.X - height / 2) / (width - height))); Draw(); changed?.Invoke(v); }
            Draw();
            // Capturing the mouse keeps move events coming while a drag leaves the slider.
            g.MouseLeftButtonDown += (s, e) => { g.CaptureMouse(); Set(e.GetPosition(g)); e.Handled = true; };
            g.MouseMove += (s, e) => { if (g.IsMouseCaptured) Set(e.GetPosition(g)); };
            g.MouseLeftButtonUp += (s, e) => g.ReleaseMouseCapture();
            // Each wheel event moves the level 0.04 regardless of its Delta size: up for a
            // positive Delta, down otherwise.
            g.MouseWheel += (s, e) => { v = Math.Max(0, Math.Min(1, v + (e.Delta > 0 ? 0.04 : -0.04))); Draw(); changed?.Invoke(v); };
            // Tag holds a setter for outside updates. It redraws without calling changed, and it
            // does nothing while the user drags, so the two don't fight.
            g.Tag = (Action<double>)(nv => { if (!g.IsMouseCaptured) { v = Math.Max(0, Math.Min(1, nv)); Draw(); } });
            return g;
        }

        public static Border Button(string text, Action click, bool primary = false, double minWidth = 0)
        {
            // Primary buttons get medium-weight white text on a blue gradient; the others get
            // label-coloured text on a near-opaque white fill.
            var tb = Text(text, 13, primary ? Colors.White : Label, primary ? FontWeights.Medium : FontWeights.Normal);
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            var b = new Border
            {
                Child = tb, CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 4, 16, 5), MinWidth = minWidth, Cursor = Cursors.Hand,
                Background = primary ? new LinearGradientBrush(Ui.C(0x2E8BFF), Ui.C(0x0A6FF0), 90) : Ui.B(0xFFFFFF, 0xEB),
                BorderBrush = Ui.B(0, (byte)(primary ? 0x28 : 0x1E)), BorderThickness = new Thickness(0.6), Effect = new DropShadowEffect { BlurRadius = 2.5, ShadowDepth = 0.6, Direction = 270, Opacity = 0.16 },
            };
            // Pressing dims the button to 0.82. Leaving restores it, and releasing restores it and
            // runs click. Both mouse events are marked handled so parent elements don't react too.
            b.MouseLeftButtonDown += (s, e) => { b.Opacity = 0.82; e.Handled = true; };
            b.MouseLeave += (s, e) => b.Opacity = 1;
            b.MouseLeftButtonUp += (s, e) => { b.Opacity = 1; e.Handled = true; click?.Invoke(); };
            return b;
        }

        // A macOS "pill" search/filter field: the icon lives inside the capsule,
        // the hint shows while it is empty, and focus draws a blue ring.
        public static (Border box, TextBox input) Field(string hint, double width = 0, string symbol = null, double height = 26, double font = 13)
        {
            // The TextBox is left bare so the surrounding Border supplies all the shape and
            // colour.
            var input = new TextBox
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontFamily = Font, FontSize = font,
                Foreground = Ui.B(Label), CaretBrush = Ui.B(Label), VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
            };
            var hintTb = Text(hint, font, Tertiary);
            hintTb.IsHitTestVisible = false;
            hintTb.Margin = new Thickness(2, 0, 0, 0);
            // The hint toggles only on TextChanged. It starts visible, which matches a TextBox
            // that starts empty.
            input.TextChanged += (s, e) => hintTb.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var txtStack = new Grid();
            // The hint lies under the TextBox in the same cell. It takes no hits, so clicks on it
            // reach the TextBox.
            txtStack.Children.Add(hintTb);
            txtStack.Children.Add(input);
            var row = new DockPanel();
            if (symbol != null)
            {
                var icon = Sym(symbol, font + 1, Secondary);
                icon.Margin = new Thickness(0, 0, 6, 0);
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);
            }
            row.Children.Add(txtStack);
            var box = new Border
            {
                Child = row, CornerRadius = new CornerRadius(height / 2), Background = Ui.B(0x000000, 0x0E),
                Padding = new Thickness(10, 0, 10, 0), Height = height,
                BorderThickness = new Thickness(0), BorderBrush = Ui.B(Ui.A(Blue, 0)),
            };
            if (width > 0) box.Width = width;
            // On focus the border grows to 2.5 and the padding shrinks by the same 2.5, so the
            // text doesn't shift.
            input.GotKeyboardFocus += (s, e) =>
            {
                box.BorderThickness = new Thickness(2.5);
                box.Padding = new Thickness(7.5, 0, 7.5, 0);
                box.BorderBrush = Ui.B(Ui.A(Blue, 0x6E));
                box.Background = Ui.B(0xFFFFFF, 0xFF);
            };
            // Losing focus sets the border width to zero. That hides the ring without resetting
            // its brush.
            input.LostKeyboardFocus += (s, e) =>
            {
                box.BorderThickness = new Thickness(0);
                box.Padding = new Thickness(10, 0, 10, 0);
                box.Background = Ui.B(0x000000, 0x0E);
            };
            return (box, input);
        }

        /// <summary>
        /// Builds the three window buttons in the order close, minimise, zoom, each d units wide
        /// with an 8-unit gap. Glyphs show only while the pointer is over the group. The circles
        /// turn gray when the window is inactive and the pointer isn't over them.
        /// </summary>
        public static StackPanel TrafficLights(Window w, double d = 13)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
            var lights = new List<(Ellipse e, Color c)>();
            var glyphs = new List<FrameworkElement>();

            void Light(Color c, string glyph, Action a)
            {
                var grid = new Grid { Width = d, Height = d, Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Arrow };
                var e = new Ellipse { Fill = Ui.B(c), Stroke = Ui.B(Applier.Mix(c, Colors.Black, 0.18)), StrokeThickness = 0.6 };
                grid.Children.Add(e);
                // Glyph paths that close a figure with Z are filled as well as stroked, which
                // gives the zoom glyph its two solid triangles.
                var glyphPath = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(glyph), Stroke = Ui.B(0x000000, 0x96), StrokeThickness = 1.3,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Fill = glyph.Contains("Z") ? Ui.B(0x000000, 0x96) : null, Stretch = System.Windows.Media.Stretch.None,
                    Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                grid.Children.Add(glyphPath);
                grid.MouseLeftButtonUp += (s, e2) => { e2.Handled = true;
                    a(); };
                // Handling the press keeps it from reaching parent handlers, so only the release
                // acts.
                grid.MouseLeftButtonDown += (s, e2) => e2.Handled = true;
                // Lets these elements take input inside the WindowChrome caption area; otherwise
                // the chrome would claim the clicks.
                WindowChrome.SetIsHitTestVisibleInChrome(grid, true);
                lights.Add((e, c));
                glyphs.Add(glyphPath);
                sp.Children.Add(grid);
            }
            Light(CloseRed, "M0,0 L6,6 M6,0 L0,6", w.Close);
            Light(MinYellow, "M0,0 L7,0", () => w.WindowState = WindowState.Minimized);
            // Zoom toggles between the maximized and normal states.
            Light(ZoomGreen, "M0,0 L4.2,0 L0,4.2 Z M6.4,6.4 L2.2,6.4 L6.4,2.2 Z", () => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);

            sp.MouseEnter += (s, e) => { foreach (var g in glyphs) g.Visibility = Visibility.Visible; Lights(true); };
            sp.MouseLeave += (s, e) => { foreach (var g in glyphs) g.Visibility = Visibility.Collapsed; Lights(w.IsActive); };
            w.Activated += (s, e) => Lights(true);
            // While the pointer is over the buttons they stay coloured even when the window loses
            // focus; MouseLeave then applies the real state.
            w.Deactivated += (s, e) => { if (!sp.IsMouseOver) Lights(false); };

            // The inactive look uses one gray fill and one gray stroke for all three lights.
            void Lights(bool active)
            {
                foreach (var (e, c) in lights)
                {
                    e.Fill = Ui.B(active ? c : Ui.C(0xD0D0D3));
                    e.Stroke = Ui.B(active ? Applier.Mix(c, Colors.Black, 0.18) : Ui.C(0xBDBDC1));
                }
            }
            return sp;
        }

        /// <summary>
        /// Reuses an existing TranslateTransform or replaces whatever transform was there. The
        /// keyframes come every 65 ms, scaled by amp: with 10, the offsets go −10, 10, −10, 10, −7,
        /// 5, −2, 0 over 520 ms, ending where it started.
        /// </summary>
        public static void Shake(UIElement el, double amp = 10)
        {
            var tr = el.RenderTransform as TranslateTransform ?? new TranslateTransform(0, 0);
            el.RenderTransform = tr;
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(520) };
            foreach (var (t, v) in new[] { (0, 0.0), (65, -1.0), (130, 1.0), (195, -1.0), (260, 1.0), (325, -0.7), (390, 0.5), (455, -0.2), (520, 0.0) })
                a.KeyFrames.Add(new LinearDoubleKeyFrame(v * amp, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(t))));
            tr.BeginAnimation(TranslateTransform.XProperty, a);
        }

        /// <summary>
        /// Scales both axes from the from value to 1 around origin, given in relative 0..1 terms,
        /// with the overshooting Spring ease. Opacity fades in over 60 % of the time, 120 ms of a
        /// 200 ms pop. The element's existing RenderTransform is replaced.
        /// </summary>
        public static void Pop(FrameworkElement el, Point origin, double from = 0.94, double ms = 200)
        {
            el.RenderTransformOrigin = origin;
            var s = new ScaleTransform(from, from);
            el.RenderTransform = s;
            var a = new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Spring };
            s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms * 0.6)));
        }

        /// <summary>WS_EX_TOOLWINDOW keeps panels off the taskbar and alt-tab, the
        /// way macOS palette windows never appear in the app switcher.</summary>
        public static void ToolWindow(Window w)
        {
            // The extended style can only change once the window has a handle, and
            // SourceInitialized is where it first exists. The current style is read and the
            // tool-window flag is ORed in.
            w.SourceInitialized += (s, e) =>
            {
                var h = new WindowInteropHelper(w).Handle;
                W32.SetWindowLong(h, W32.GWL_EXSTYLE, W32.GetWindowLong(h, W32.GWL_EXSTYLE) | W32.WS_EX_TOOLWINDOW);
            };
        }

        // "Mon Sep 1   3:45 PM" — what the real Mac menu bar shows.
        public static string MenuClock(DateTime d)
        {
            // When Loc.De is false, the en-US culture formats the text, with two spaces before the
            // 12-hour time.
            if (!Loc.De) return d.ToString("ddd MMM d  h:mm tt", CultureInfo.GetCultureInfo("en-US"));
            // Otherwise the string is assembled by hand. days is indexed by DayOfWeek, which
            // counts Sunday as 0, and months is indexed by Month − 1.
            var days = new[] { "So.", "Mo.", "Di.", "Mi.", "Do.", "Fr.", "Sa." };
            var months = new[] { "Jan.", "Feb.", "März", "Apr.", "Mai", "Juni", "Juli", "Aug.", "Sept.", "Okt.", "Nov.", "Dez." };
            // Always 24 h, with no day-period marker.
            return days[(int)d.DayOfWeek] + " " + d.Day + ". " + months[d.Month - 1] + " " + d.ToString("HH:mm");
        }
    }
}
