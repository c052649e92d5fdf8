using System;
using System.Runtime.InteropServices;

namespace WinMorph.Core
{
    /// <summary>
    /// Theme plumbing: the DWM accent colour (undocumented dwmapi ordinals) and the
    /// WM_SETTINGCHANGE broadcast that makes Explorer and the apps reread their settings.
    /// </summary>
    internal static class NativeThemes
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct DWM_COLORIZATION_PARAMS
        {
            public uint clrColor, clrAfterGlow, nIntensity, clrAfterGlowBalance, clrBlurBalance, clrGlassReflectionIntensity;
            public int fOpaque;
        }

        [DllImport("dwmapi.dll", EntryPoint = "#127")]
        public static extern int DwmGetColorizationParameters(out DWM_COLORIZATION_PARAMS p);
        [DllImport("dwmapi.dll", EntryPoint = "#131")]
        public static extern int DwmSetColorizationParameters(ref DWM_COLORIZATION_PARAMS p, uint unknown);

        const uint WM_SETTINGCHANGE = 0x001A, SMTO_ABORTIFHUNG = 0x0002;
        static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, string? lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>Tells every top-level window that a setting changed; area null = no area named.</summary>
        public static void Broadcast(string? area)
        {
            SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, area, SMTO_ABORTIFHUNG, 5000, out _);
        }
    }
}
