/*
 * ShellThemes.For turns a theme id into a new ShellTheme that sets the bar, buttons, start menu,
 * window frame, lock screen and task switcher. Unknown ids return null, and ForLock falls back to
 * the Windows 7 entry for those. The helpers C, S, V and F turn packed 0xRRGGBB integers into
 * colours, frozen solid brushes, vertical gradients and frame colour sets. Any field a case leaves
 * unset keeps the default declared on ShellTheme. The terminal case reads the user's colour
 * through HackerColor on every call, so a changed colour shows up the next time the theme is
 * built.
 */
using System.Windows.Media;
using static WinMorph.Core.Loc;

namespace WinMorph.Shell;

/// <summary>Rahmenfarben eines Themes: aktiver/inaktiver Titel, Text und Rand.</summary>
public sealed class FrameColors
{
    /// <summary>
    /// Each part has an active and an inactive value, so a frame can change colour when its window
    /// loses focus.
    /// </summary>
    public Color Caption, CaptionInactive, Text, TextInactive, Border, BorderInactive;
    public bool Square;
}

public sealed class ShellTheme
{
    /// <summary>
    /// These are left unset by the class itself. For always assigns both, with Id repeating the
    /// requested key.
    /// </summary>
    public string Id, Name;
    public BarLayout Layout;
    /// <summary>
    /// Defaults used by any theme that does not override them. For example, the zen and macOS
    /// entries replace BarHeight with 50 and 24.
    /// </summary>
    public double BarHeight = 40;
    public Brush? BarBg;
    /// <summary>
    /// BarLine defaults to alpha 0, which is fully transparent, so no separator line shows unless a
    /// theme sets one.
    /// </summary>
    public Color BarFg = Colors.White, BarFgDim = Color.FromRgb(176, 176, 176), BarLine = Color.FromArgb(0, 0, 0, 0);
    public BtnStyle Btn;
    /// <summary>
    /// By default buttons have a transparent background. Hover and active states lay white over it
    /// at alpha 40 and 70 of 255, which lightens any bar colour underneath.
    /// </summary>
    public Color BtnBg = Color.FromArgb(0, 0, 0, 0), BtnHover = Color.FromArgb(40, 255, 255, 255), BtnActive = Color.FromArgb(70, 255, 255, 255), BtnFg = Colors.White;
    public Color Accent = Color.FromRgb(0, 120, 212);
    public string Font = "Segoe UI"; public double FontSize = 12;
    public StartKind Start;
    public MenuKind Menu;
    public bool MenuFullScreen;
    public double DockIcon = 44;
    public Color MenuBg = Color.FromRgb(32, 32, 32), MenuFg = Colors.White, MenuSub = Color.FromRgb(160, 160, 160),
                 MenuHover = Color.FromArgb(40, 255, 255, 255), MenuSide = Color.FromRgb(24, 24, 24), MenuSideFg = Colors.White,
                 MenuHeader = Color.FromRgb(16, 16, 16), MenuHeaderFg = Colors.White;
    public bool Labels;
    public bool CenterTasks, Blur, QuickLaunch;
    public bool SearchBox;
    public bool ShowDate;
    public double Radius, MenuRadius;
    public string? SearchHint;
    public FrameColors? Frame;
    public LockKind Lock;
    public SwitchKind Switch;
}

public static class ShellThemes
{
    /// <summary>
    /// Unpacks 0xRRGGBB by shifting, and the byte casts drop the higher bits. For example, 0x2B6CB3
    /// gives R=0x2B, G=0x6C and B=0xB3. Alpha defaults to 255, which is opaque.
    /// </summary>
    static Color C(uint rgb, byte a = 255) => Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    /// <summary>
    /// A frozen brush cannot be changed afterwards, and WPF lets it be shared across threads.
    /// </summary>
    static Brush S(uint rgb, byte a = 255) { var b = new SolidColorBrush(C(rgb, a)); b.Freeze(); return b; }
    static Brush V(params (double pos, uint rgb, byte a)[] stops)
    {
        // Relative points (0,0) to (0,1) run the gradient from top to bottom. Each tuple adds a
        // stop at offset pos, in the order given.
        var b = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 1) };
        foreach (var (p, c, a) in stops) b.GradientStops.Add(new GradientStop(C(c, a), p)); b.Freeze(); return b;
    }

    /// <summary>
    /// When borderIn is omitted, the inactive border reuses the inactive caption colour capIn.
    /// </summary>
    static FrameColors F(uint cap, uint capIn, uint text, uint textIn, uint border, bool square = false, uint? borderIn = null) => new()
    {
        Caption = C(cap), CaptionInactive = C(capIn), Text = C(text), TextInactive = C(textIn), Border = C(border), BorderInactive = C(borderIn ?? capIn), Square = square
    };

    /// <summary>
    /// Each call builds a new instance, so a caller may change the returned theme without affecting
    /// later calls.
    /// </summary>
    public static ShellTheme? For(string id)
    {
        switch (id)
        {
            // The bar gradient goes from alpha 150 at the top to 200 at the bottom. With Blur on,
            // this gives a see-through bar that darkens towards the bottom.
            case "win7": return new ShellTheme
            {
                Id = id, Name = "Windows 7",
                Btn = BtnStyle.Glass, Start = StartKind.Orb, Menu = MenuKind.Seven, Lock = LockKind.Seven, Switch = SwitchKind.Aero,
                BarHeight = 42,
                BarBg = V((0, 0x5E83AD, 150), (0.5, 0x2C4D72, 170), (1, 0x1A3150, 200)),
                Blur = true, BarLine = C(0xFFFFFF, 90),
                Labels = false,
                Accent = C(0x2B6CB3),
                Font = "Segoe UI", FontSize = 12,
                MenuBg = C(0xFFFFFF), MenuFg = C(0x1E1E1E), MenuSub = C(0x6D6D6D), MenuHover = C(0xD7E9FC),
                MenuSide = C(0x23395A, 235), MenuSideFg = C(0xFFFFFF), MenuRadius = 6,
                Frame = F(0x8BA9CF, 0xBCCDE3, 0x000000, 0x5A5A5A, 0x5E7FA8),
                SearchHint = De ? "Programme/Dateien durchsuchen" : "Search programs and files",
            };
            case "terminal":
                {
                    var g = HackerColor;//     Nutzerfarbe: terminal-grün, -cyan, -amber, ...
                    // A secondary shade made by Mix from the user colour and black with weight
                    // 0.45. It is used for dimmed bar text, menu subtitles and inactive frame
                    // text.
                    var dim = Core.Applier.Mix(g, Colors.Black, 0.45);
                    // Hover colours reuse g's RGB at alpha 40 or 45, so highlights follow
                    // whichever terminal colour the user picked.
                    return new ShellTheme
                    {
                        Id = id, Name = "Hacker",
                        Layout = BarLayout.TerminalTop, BarHeight = 24,
                        Btn = BtnStyle.Text, Start = StartKind.Terminal, Menu = MenuKind.Palette, Lock = LockKind.Terminal, Switch = SwitchKind.Table,
                        BarBg = S(0x000000), Labels = true, BarFg = g, BarFgDim = dim, BtnFg = g, BtnActive = g, BtnHover = Color.FromArgb(40, g.R, g.G, g.B),
                        Accent = g, Font = "Consolas", FontSize = 12.5,
                        MenuBg = C(0x000000, 248), MenuFg = g, MenuSub = dim, MenuHover = Color.FromArgb(45, g.R, g.G, g.B),
                        ShowDate = true, SearchHint = "$ run _",
                        Frame = new FrameColors { Caption = C(0x0A0A0A), CaptionInactive = C(0x0A0A0A), Text = g, TextInactive = dim, Border = C(0x2A2A2A), BorderInactive = C(0x1A1A1A), Square = true },
                    };
                }
            // Uses a floating bar with Radius 25, which is half of its BarHeight of 50. The
            // inactive border is set explicitly instead of following the caption colour.
            case "zen": return new ShellTheme
            {
                Id = id, Name = "Zen",
                Layout = BarLayout.Floating, BarHeight = 50, Radius = 25,
                BarBg = S(0xF4F8F7, 150), BarFg = C(0x1C2A2D), BarFgDim = C(0x4F6064),
                Btn = BtnStyle.Pill, BtnFg = C(0x1C2A2D), BtnHover = C(0xFFFFFF, 120), BtnActive = C(0xFFFFFF, 190),
                Start = StartKind.Zen, Menu = MenuKind.Zen, Lock = LockKind.Zen, Switch = SwitchKind.Shoji,
                Accent = C(0x0E7C78),
                Font = "Yu Gothic UI", FontSize = 13.5,
                DockIcon = 30,
                MenuBg = C(0xF4F8F7, 235), MenuFg = C(0x1C2A2D), MenuSub = C(0x4F6064), MenuHover = C(0x0E7C78, 38), MenuRadius = 24,
                Frame = F(0xE6F0EE, 0xF2F7F6, 0x1C2A2D, 0x7A8A8D, 0x0E7C78, false, 0xB9CFCB),
                SearchHint = De ? "Apps, Dateien, Befehle" : "Apps, files, commands",
            };
            // The bar brush has alpha 1 of 255, so it is almost invisible while still not null.
            // The font string lists a fallback family after the comma.
            case "macos": return new ShellTheme
            {
                Id = id, Name = "macOS",
                Layout = BarLayout.Mac, BarHeight = 24, Radius = 22,
                MenuFullScreen = true,
                BarBg = S(0xFFFFFF, 1), BarFg = C(0x1D1D1F), BarFgDim = C(0x6E6E73),
                Btn = BtnStyle.Pill, BtnFg = C(0x1D1D1F), BtnHover = C(0xFFFFFF, 90), BtnActive = C(0xFFFFFF, 120),
                Start = StartKind.Mac, Menu = MenuKind.Launchpad, Lock = LockKind.Mac, Switch = SwitchKind.Mac,
                Accent = C(0x007AFF),
                Font = "Segoe UI Variable Text, Segoe UI", FontSize = 13,
                DockIcon = 54,
                MenuBg = C(0xF6F6F6, 235), MenuFg = C(0x1D1D1F), MenuSub = C(0x6E6E73), MenuHover = C(0x007AFF), MenuRadius = 11,
                Frame = F(0xF6F6F6, 0xFBFBFB, 0x1D1D1F, 0x9A9A9E, 0xC9C9CC, false, 0xDCDCDE),
                SearchHint = De ? "Suche" : "Search",
            };
            // Unknown ids return null. ForLock is the only caller here that turns this into a
            // fallback theme.
            default: return null;
        }
    }

    /// <summary>Nutzer-Terminalfarbe (#RRGGBB unter HKCU\Software\WinMorph). Default Terminal-Grün.</summary>
    public static Color HackerColor
    {
        // Accepts only the exact form "#RRGGBB": 7 characters, a leading '#', then hex. For
        // example, "#00E5FF" gives C(0x00E5FF). A missing value, a non-string value or any other
        // format falls back to 0x00FF41.
        get => Core.Reg.Get("HKCU\\Software\\WinMorph", "HackerColor") is string h && h.Length == 7 && h[0] == '#'
               && uint.TryParse(h.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var u) ? C(u) : C(0x00FF41);
        // Writes uppercase two-digit hex for R, G and B and drops alpha. For example, (255,176,0)
        // becomes "#FFB000", which the getter reads back in the same form.
        set { using var k = Core.Reg.Create("HKCU\\Software\\WinMorph"); k.SetValue("HackerColor", "#" + value.R.ToString("X2") + value.G.ToString("X2") + value.B.ToString("X2")); }
    }

    /// <summary>Vorgaben für die Terminalfarbe.</summary>
    public static readonly (string De, string En, uint Rgb)[] HackerColors =
    { ("Grün", "Green", 0x00FF41), ("Cyan", "Cyan", 0x00E5FF), ("Bernstein", "Amber", 0xFFB000), ("Rot", "Red", 0xFF3B3B), ("Violett", "Violet", 0xB57BFF), ("Weiß", "White", 0xE8E8E8) };

    /// <summary>Theme für den Sperrbildschirm; unbekannte Ids fallen auf Windows 7 zurück.</summary>
    public static ShellTheme ForLock(string id) => For(id) ?? For("win7")!;
}
