/*
 * Supplies the shell's palette, easing curves and factory helpers for a frosted-glass look and its
 * animated feedback. FrostImage renders the zen preset's wallpaper into a blurred 320x180 bitmap
 * and keeps it in two static fields, rebuilding only when the rendered file path changes. Pane
 * paints that bitmap behind content and keeps the brush's Viewbox in step with where the pane sits
 * on its monitor, so the blur lines up with the desktop behind the window. Ripple and Rings
 * animate elements and short-lived ellipses, and do nothing visible when client-area animation is
 * off or RenderGuard.Software is set. Stone and Press attach hover-color and press-scale
 * animations to round buttons, and ScrollBars parses slim scrollbar styles once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace WinMorph.Shell
{
    internal static class ZenStyle
    {
        public static readonly Color Ink = Ui.C(0x1C2A2D);
        public static readonly Color Ink2 = Ui.C(0x4F6064);
        public static readonly Color Mist = Ui.C(0xF4F8F7);
        public static readonly Color Pond = Ui.C(0x0E7C78);
        public static readonly Color PondDeep = Ui.C(0x0B4F5C);
        public static readonly Color Moss = Ui.C(0x4A8A3E);
        public static readonly Color Koi = Ui.C(0xF0621F);
        public static readonly Color Blossom = Ui.C(0xDE4F95);
        public static readonly Color Momiji = Ui.C(0xC9302A);
        public static readonly Color Sun = Ui.C(0xF6C343);
        public const string Font = "Yu Gothic UI";
        public static readonly FontFamily Family = new FontFamily(Font);
        /// <summary>
        /// Quintic ease-out moves fast and then takes a long, soft stop; Ripple, Rings and Scale
        /// all use it.
        /// </summary>
        public static readonly System.Windows.Media.Animation.IEasingFunction Surface =
            new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        /// <summary>
        /// Sine ease-in-out, used only for the tail of each ring's fade in Rings.
        /// </summary>
        public static readonly System.Windows.Media.Animation.IEasingFunction Settle =
            new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };

        /// <summary>
        /// Text is vertically centered and, when space runs short, trimmed with an ellipsis; the
        /// weight defaults to Normal when w is null.
        /// </summary>
        public static TextBlock Text(string s, double size, Color c, FontWeight? w = null)
        {
            var t = new TextBlock
            {
                Text = s, FontFamily = Family, FontSize = size,
                Foreground = Ui.B(c), FontWeight = w ?? FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            return t;
        }

        /// <summary>
        /// Cached frosted bitmap, paired with frostFile, the path it was built from. A null path
        /// with a non-null frost means the cached image came from the in-memory fallback render.
        /// </summary>
        static BitmapSource frost;
        static string frostFile;
        public static BitmapSource FrostImage
        {
            get
            {
                string f = null;
                // Any failure while rendering to a file leaves f null, which leads to the
                // in-memory fallback below.
                try { f = Core.WallpaperArt.RenderForScreen(Core.Presets.Find("zen")); } catch { }
                // A cache hit needs the same path as last time; two nulls also match, so the
                // fallback render is reused rather than rebuilt on every call.
                if (frost != null && f == frostFile) return frost;
                frostFile = f;
                ImageSource src = null;
                if (f != null) try
                {
                    var w = new System.Windows.Media.Imaging.BitmapImage();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards; decoding at 400 px wide is enough because the result is blurred
                    // and shrunk to 320 px.
                    w.BeginInit(); w.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    w.UriSource = new Uri(f); w.DecodePixelWidth = 400; w.EndInit(); w.Freeze();
                    src = w;
                }
                catch { }
                // Fallback when there is no file or it fails to decode: a 400x225 (16:9) in-memory
                // render of the same preset.
                if (src == null) src = Core.WallpaperArt.Render(Core.Presets.Find("zen"), 400, 225, false);
                // The blur fades toward transparency near the image edges, so the image is
                // oversized and shifted by -20: horizontally it spans -20..340 against a 0..320
                // canvas, vertically -20..200 against 0..180, and the clip trims 20 px of faded
                // rim from each side.
                var img = new Image
                {
                    Source = src, Width = 360, Height = 220, Stretch = Stretch.Fill,
                    Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 14, KernelType = System.Windows.Media.Effects.KernelType.Gaussian }
                };
                var cv = new Canvas { Width = 320, Height = 180, ClipToBounds = true };
                Canvas.SetLeft(img, -20); Canvas.SetTop(img, -20);
                cv.Children.Add(img);
                // The canvas never joins a visual tree, so layout must be run by hand before
                // RenderTargetBitmap can draw it.
                cv.Measure(new Size(320, 180)); cv.Arrange(new Rect(0, 0, 320, 180)); cv.UpdateLayout();
                // At 96 dpi one bitmap pixel equals one device-independent unit, so the 320x180
                // canvas maps one-to-one.
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(320, 180, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(cv); rtb.Freeze();
                frost = rtb;
                return rtb;
            }
        }

        /// <summary>
        /// Layers from bottom to top: the frost image with an optional drop shadow, a Mist wash
        /// whose alpha is tint (0..255, default 150), a 1 px white gradient hairline that ignores
        /// hit testing, and then the content.
        /// </summary>
        public static Grid Pane(UIElement content, double radius, byte tint = 150, bool shadow = true)
        {
            var g = new Grid();
            // With RelativeToBoundingBox the Viewbox is given as 0..1 fractions of the frost
            // image, which Reposition fills in per monitor.
            var frostBrush = new ImageBrush(FrostImage) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox };
            RenderOptions.SetBitmapScalingMode(frostBrush, BitmapScalingMode.HighQuality);
            var cr = new CornerRadius(radius);
            g.Children.Add(new Border { CornerRadius = cr, Background = frostBrush, Effect = shadow ? new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = .28, Color = PondDeep } : null });
            g.Children.Add(new Border { CornerRadius = cr, Background = Ui.B(Ui.A(Mist, tint)) });
            g.Children.Add(new Border { CornerRadius = cr, BorderThickness = new Thickness(1), BorderBrush = new LinearGradientBrush(Ui.C(0xFFFFFF, 230), Ui.C(0xFFFFFF, 90), 90), IsHitTestVisible = false });
            g.Children.Add(content);

            void Reposition()
            {
                // PointToScreen needs a presentation source, and a zero-size pane would give an
                // empty Viewbox, so both cases wait for a later layout pass.
                if (PresentationSource.FromVisual(g) == null || g.ActualWidth < 1) return;
                try
                {
                    Point p = g.PointToScreen(new Point(0, 0));
                    // The probe point lies 2 px inside the top-left corner, so a pane flush with a
                    // monitor edge resolves to its own monitor. PointToScreen returns device
                    // pixels while ActualWidth is in device-independent units, and sc converts the
                    // latter to the monitor's pixels.
                    var mon = W32.Monitor(W32.MonitorFromPoint(new W32.POINT { X = (int)p.X + 2, Y = (int)p.Y + 2 }, W32.MONITOR_DEFAULTTONEAREST), out double sc);
                    double mw = (mon.rcMonitor.Right - mon.rcMonitor.Left), mh = (mon.rcMonitor.Bottom - mon.rcMonitor.Top);
                    // Worked example: a 1920x1080 monitor at the origin, a pane at screen
                    // (480,270) sized 400x300 with sc 1.5 gives a Viewbox of (0.25, 0.25,
                    // 600/1920=0.3125, 450/1080≈0.417), which is the slice of the wallpaper under
                    // the pane.
                    frostBrush.Viewbox = new Rect((p.X - mon.rcMonitor.Left) / mw, (p.Y - mon.rcMonitor.Top) / mh,
                        g.ActualWidth * sc / mw, g.ActualHeight * sc / mh);
                }
                catch { }
            }
            // LayoutUpdated covers size changes and moves inside the window. Moving the whole
            // window triggers no layout, so Loaded also hooks the window's LocationChanged and
            // IsVisibleChanged.
            g.LayoutUpdated += (_, __) => Reposition();
            g.Loaded += (_, __) =>
            {
                Reposition();
                var w = Window.GetWindow(g);
                if (w != null) { w.LocationChanged += (s2, e2) => Reposition(); w.IsVisibleChanged += (s2, e2) => Reposition(); }
            };
            return g;
        }

        /// <summary>
        /// The first read parses the XAML and caches it. A parse failure caches an empty
        /// dictionary, so later reads neither throw nor retry. The unkeyed ScrollBar style applies
        /// to every scrollbar in whatever scope merges the dictionary. The vertical track is
        /// reversed so its minimum sits at the top, and a trigger swaps in a horizontal template
        /// and height.
        /// </summary>
        public static ResourceDictionary ScrollBars
        {
            get
            {
                if (scroll != null) return scroll;
                try
                {
                    scroll = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style x:Key='ZenThumb' TargetType='Thumb'>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Thumb'>
      <Border x:Name='b' CornerRadius='4' Background='#661C2A2D' Margin='2'/>
      <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#AA0E7C78'/></Trigger>
      <Trigger Property='IsDragging' Value='True'><Setter TargetName='b' Property='Background' Value='#FF0E7C78'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='ZenPage' TargetType='RepeatButton'>
    <Setter Property='Focusable' Value='False'/><Setter Property='IsTabStop' Value='False'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType='ScrollBar'>
    <Setter Property='Width' Value='10'/><Setter Property='MinWidth' Value='10'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
      <Track x:Name='PART_Track' IsDirectionReversed='True'>
        <Track.DecreaseRepeatButton><RepeatButton Style='{StaticResource ZenPage}' Command='ScrollBar.PageUpCommand'/></Track.DecreaseRepeatButton>
        <Track.IncreaseRepeatButton><RepeatButton Style='{StaticResource ZenPage}' Command='ScrollBar.PageDownCommand'/></Track.IncreaseRepeatButton>
        <Track.Thumb><Thumb Style='{StaticResource ZenThumb}'/></Track.Thumb>
      </Track>
    </ControlTemplate></Setter.Value></Setter>
    <Style.Triggers><Trigger Property='Orientation' Value='Horizontal'>
      <Setter Property='Width' Value='Auto'/><Setter Property='MinWidth' Value='0'/><Setter Property='Height' Value='10'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>
        <Track x:Name='PART_Track'>
          <Track.DecreaseRepeatButton><RepeatButton Style='{StaticResource ZenPage}' Command='ScrollBar.PageLeftCommand'/></Track.DecreaseRepeatButton>
          <Track.IncreaseRepeatButton><RepeatButton Style='{StaticResource ZenPage}' Command='ScrollBar.PageRightCommand'/></Track.IncreaseRepeatButton>
          <Track.Thumb><Thumb Style='{StaticResource ZenThumb}'/></Track.Thumb>
        </Track>
      </ControlTemplate></Setter.Value></Setter>
    </Trigger></Style.Triggers>
  </Style>
</ResourceDictionary>");
                }
                catch { scroll = new ResourceDictionary(); }
                return scroll;
            }
        }
        static ResourceDictionary scroll;

        /// <summary>
        /// Origin is a 0..1 fraction of the element's size. The element is revealed through a
        /// growing circular clip while its opacity rises from .2 to 1 over the first 60% of ms and
        /// it slides up 10 px. When animation is disabled it is made fully opaque, so it is never
        /// left faded.
        /// </summary>
        public static void Ripple(FrameworkElement el, Point origin, double ms = 420)
        {
            if (!SystemParameters.ClientAreaAnimation || RenderGuard.Software) { el.Opacity = 1; return; }
            // Forces layout so that ActualWidth and ActualHeight are valid for a freshly added
            // element; Math.Max keeps them at least 1.
            el.UpdateLayout();
            double w = Math.Max(1, el.ActualWidth), h = Math.Max(1, el.ActualHeight);
            var o = new Point(origin.X * w, origin.Y * h);
            // r is the distance to the farthest corner, so the circle finally covers the whole
            // element. For 200x100 with origin (.5,.5): o=(100,50), r=√(100²+50²)≈111.8, and the
            // clip grows from min(24, 11.18)=11.18 to about 114.
            double r = Math.Sqrt(Math.Pow(Math.Max(o.X, w - o.X), 2) + Math.Pow(Math.Max(o.Y, h - o.Y), 2));
            var clip = new System.Windows.Media.EllipseGeometry(o, 1, 1);
            el.Clip = clip;
            var ts = TimeSpan.FromMilliseconds(ms);
            var grow = new System.Windows.Media.Animation.DoubleAnimation(Math.Min(24, r * .1), r * 1.02, ts) { EasingFunction = Surface };
            grow.Completed += delegate
            {
                // A later Ripple on the same element installs a new clip, and this check stops the
                // earlier animation's completion from removing that newer clip.
                if (ReferenceEquals(el.Clip, clip)) el.Clip = null;
            };
            clip.BeginAnimation(System.Windows.Media.EllipseGeometry.RadiusXProperty, grow);
            clip.BeginAnimation(System.Windows.Media.EllipseGeometry.RadiusYProperty, grow);
            el.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(.2, 1, TimeSpan.FromMilliseconds(ms * .6)));
            // An existing TranslateTransform is reused; any other kind of RenderTransform is
            // replaced.
            var tt = (el.RenderTransform as System.Windows.Media.TranslateTransform) ?? new System.Windows.Media.TranslateTransform();
            el.RenderTransform = tt;
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(10, 0, ts) { EasingFunction = Surface });
        }

        /// <summary>
        /// Ring centers are given in layer coordinates. Each ring is placed with top-left alignment
        /// and a margin of at minus half its size, which centers it on at in a panel that honors
        /// margins. Each ring scales from .1 to 1 over 900 ms, delayed by 140 ms per index, so ring
        /// 1 starts at 140 ms.
        /// </summary>
        public static void Rings(System.Windows.Controls.Panel layer, Point at, Color c, int count = 2, double size = 80)
        {
            if (!SystemParameters.ClientAreaAnimation || RenderGuard.Software) return;
            for (int i = 0; i < count; i++)
            {
                var ring = new System.Windows.Shapes.Ellipse
                {
                    Width = size, Height = size, Stroke = Ui.B(c), StrokeThickness = 1.6,
                    IsHitTestVisible = false, RenderTransformOrigin = new Point(.5, .5),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(at.X - size / 2, at.Y - size / 2, 0, 0), Opacity = 0
                };
                var scl = new System.Windows.Media.ScaleTransform(.1, .1);
                ring.RenderTransform = scl;
                layer.Children.Add(ring);
                var delay = TimeSpan.FromMilliseconds(i * 140);
                var ts = TimeSpan.FromMilliseconds(900);
                var grow = new System.Windows.Media.Animation.DoubleAnimation(.1, 1, ts) { BeginTime = delay, EasingFunction = Surface };
                scl.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, grow);
                scl.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, grow);
                var fade = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { BeginTime = delay, Duration = ts };
                // Opacity rises quickly to .9 by 8% of the run (72 ms of 900), then eases down to
                // 0 by the end.
                fade.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(.9, System.Windows.Media.Animation.KeyTime.FromPercent(.08)));
                fade.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromPercent(1), Settle));
                // Removing each finished ring keeps the layer from collecting dead ellipses.
                fade.Completed += delegate { layer.Children.Remove(ring); };
                ring.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }

        /// <summary>
        /// A corner radius of half the size makes the border a circle. The fill defaults to
        /// semi-transparent white and hover turns it toward Pond at alpha 60. The click fires on
        /// left-button release, and marking that event handled keeps it from reaching parent
        /// elements.
        /// </summary>
        public static Border Stone(string glyph, Action click, string tip, double size = 38, Color? fill = null, Color? fg = null)
        {
            var un = fill ?? Ui.C(0xFFFFFF, 150);
            var b = new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
                Background = Ui.B(un), Cursor = Cursors.Hand, ToolTip = tip,
                BorderBrush = Ui.B(0xFFFFFF, 200), BorderThickness = new Thickness(1),
                Child = Ui.Glyph(glyph, size * .4, fg ?? Ink)
            };
            // The ScaleTransform is set here so that Press finds and reuses it instead of creating
            // its own.
            b.RenderTransformOrigin = new Point(.5, .5);
            b.RenderTransform = new System.Windows.Media.ScaleTransform(1, 1);
            Press(b, un, Ui.A(Pond, 60));
            b.MouseLeftButtonUp += (s, e) => { e.Handled = true; click?.Invoke(); };
            return b;
        }
        /// <summary>
        /// Background is replaced with a new SolidColorBrush owned by this border, so the color
        /// animations touch no brush shared with other elements. Pressing shrinks the border to
        /// .95. Release or mouse-leave scales it back to 1, so dragging off while pressed also
        /// restores it.
        /// </summary>
        public static void Press(Border b, Color normal, Color hover)
        {
            var bg = new System.Windows.Media.SolidColorBrush(normal);
            b.Background = bg;
            var sc = b.RenderTransform as System.Windows.Media.ScaleTransform;
            if (sc == null) { sc = new System.Windows.Media.ScaleTransform(1, 1); b.RenderTransform = sc; b.RenderTransformOrigin = new Point(.5, .5); }
            var t = TimeSpan.FromMilliseconds(160);
            b.MouseEnter += (s, e) => bg.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(hover, t));
            b.MouseLeave += (s, e) => { bg.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(normal, t)); Scale(sc, 1); };
            b.PreviewMouseLeftButtonDown += (s, e) => Scale(sc, .95);
            b.PreviewMouseLeftButtonUp += (s, e) => Scale(sc, 1);
        }
        /// <summary>
        /// A shrink takes 90 ms so a press feels immediate; the return to full size takes 220 ms.
        /// </summary>
        static void Scale(System.Windows.Media.ScaleTransform sc, double to)
        {
            var a = new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(to < 1 ? 90 : 220)) { EasingFunction = Surface };
            sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, a);
            sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, a);
        }

        /// <summary>
        /// Draws three petals from one teardrop path in a 100x100 box. Each copy rotates about the
        /// petal base (50,84): two pink petals at ±46° and one coral petal upright. The Viewbox
        /// scales the box to size.
        /// </summary>
        public static FrameworkElement Lotus(double size)
        {
            Geometry Petal(double angle)
            {
                // Clone gives each petal a geometry of its own, so setting Transform on one petal
                // leaves the others unchanged.
                var g = Geometry.Parse("M 50,84 C 30,64 34,30 50,10 C 66,30 70,64 50,84 Z").Clone();
                g.Transform = new System.Windows.Media.RotateTransform(angle, 50, 84);
                return g;
            }
            var g2 = new Grid { Width = size, Height = size };
            var p1 = new System.Windows.Media.GeometryGroup();
            p1.Children.Add(Petal(-46));
            p1.Children.Add(Petal(46));
            var pinkPetal = new System.Windows.Shapes.Path { Data = p1, Fill = new LinearGradientBrush(Ui.C(0xF59BC6), Blossom, 90), Stretch = Stretch.None };
            var cornPetal = new System.Windows.Shapes.Path { Data = Petal(0), Fill = new LinearGradientBrush(Ui.C(0xFFC3A0), Koi, 90) };
            // The coral petal comes after the pink pair in Children, so it is drawn over their
            // overlap.
            var vb = new Viewbox
            {
                Child = new Grid { Width = 100, Height = 100, Children = { pinkPetal, cornPetal } }
            };
            g2.Children.Add(vb);
            return g2;
        }
    }
}
