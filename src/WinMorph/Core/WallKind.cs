namespace WinMorph.Core
{
    /// <summary>Which wallpaper a look paints (WallpaperArt switches on it).</summary>
    public enum WallKind { Aero, Zen, Mac, Matrix }
}
