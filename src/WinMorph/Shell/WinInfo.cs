using System;
using System.Collections.Concurrent;
using System.Windows.Media;

namespace WinMorph.Shell;

/// <summary>One taskbar window as WindowTracker builds it.</summary>
public sealed class WinInfo
{
    public IntPtr Hwnd;
    public string Title = "";
    public bool Minimized;
    public string? ExePath;
    /// <summary>
    /// Grouping via Key prefers this over ExePath, so windows that share a host exe can still be
    /// told apart.
    /// </summary>
    public string? AppId;
    public ImageSource? Icon;

    /// <summary>Friendly program name (AppCatalog.WinInfoName); null without an exe path (callers fall
    /// back to the title). Read once per path: the task buttons ask on every refresh.</summary>
    public string? AppName => ExePath == null ? null : names.GetOrAdd(ExePath, AppCatalog.WinInfoName);
    /// <summary>
    /// Keyed without case, so the same exe in different casing shares one entry. Entries are never
    /// removed.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The "same app" key: the app id, else the exe path, else the window itself.</summary>
    public string Key => AppId != null ? AppId.ToLowerInvariant()
        : ExePath != null ? ExePath.ToLowerInvariant()
        : "hwnd:" + Hwnd;
}
