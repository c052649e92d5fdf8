using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WinMorph.Core
{
    /// <summary>
    /// The Windows calls the restorer and the window chrome need: system parameters
    /// (wallpaper, animation, window metrics, icon font), shell change notices and DWM
    /// window attributes. Restorer imports it with <c>using static</c>.
    /// </summary>
    internal static class Native
    {
        public const uint SPI_SETDESKWALLPAPER = 0x0014;
        public const uint SPI_SETICONTITLELOGFONT = 0x0022;
        public const uint SPI_SETNONCLIENTMETRICS = 0x002A;
        public const uint SPI_SETANIMATION = 0x0049;
        public const uint SPIF_UPDATEINIFILE = 0x01;
        public const uint SPIF_SENDCHANGE = 0x02;
        public const uint SHCNF_IDLIST = 0x0000;

        [StructLayout(LayoutKind.Sequential)]
        public struct ANIMATIONINFO
        {
            public uint cbSize;
            public int iMinAnimate;
        }

        // LOGFONTW: 92 bytes
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOGFONT
        {
            public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
            public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet, lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string lfFaceName;
        }

        // NONCLIENTMETRICSW with iPaddedBorderWidth: 504 bytes
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NONCLIENTMETRICS
        {
            public int cbSize;
            public int iBorderWidth, iScrollWidth, iScrollHeight, iCaptionWidth, iCaptionHeight;
            public LOGFONT lfCaptionFont;
            public int iSmCaptionWidth, iSmCaptionHeight;
            public LOGFONT lfSmCaptionFont;
            public int iMenuWidth, iMenuHeight;
            public LOGFONT lfMenuFont, lfStatusFont, lfMessageFont;
            public int iPaddedBorderWidth;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, string pv, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, StringBuilder pv, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref ANIMATIONINFO pv, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref NONCLIENTMETRICS pv, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref LOGFONT pv, uint flags);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        // attributes by number: 20 = immersive dark mode, 35 = caption colour
        public static int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size)
            => Shell.W32.DwmSetWindowAttribute(hwnd, attr, ref value, size);
    }
}
