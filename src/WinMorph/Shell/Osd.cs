namespace WinMorph.Shell;

/// <summary>The Hacker look's volume display: VolumeOsd's console strip under the top bar.</summary>
internal static class Osd
{
    /// <summary>show = false only refreshes the strip while it is up (the audio panel refreshes every second).</summary>
    public static void Volume(ShellTheme t, int level, bool muted, bool show) => VolumeOsd.Show(t, level, muted, show);
}
