using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;

namespace WinMorph.Shell;

/// <summary>One taskbar window as WindowTracker builds it.</summary>
public sealed class WinInfo
{
    public IntPtr Hwnd;
    public string Title = "";
    public bool Minimized;
    public string? ExePath;
    public string? AppId;
    public ImageSource? Icon;

    /// <summary>Friendly program name: the exe's file description, else its file name; null without an
    /// exe path (callers fall back to the title). Read once per path: the task buttons ask on every refresh.</summary>
    public string? AppName
    {
        get
        {
            if (ExePath == null) return null;
            if (nameOf != ExePath)
            {
                string? desc = null;
                try { desc = FileVersionInfo.GetVersionInfo(ExePath).FileDescription?.Trim(); } catch { }
                name = string.IsNullOrEmpty(desc) ? Path.GetFileNameWithoutExtension(ExePath) : desc;
                nameOf = ExePath;
            }
            return name;
        }
    }
    string? name, nameOf;

    /// <summary>The "same app" key: the app id, else the exe path, else the window itself.</summary>
    public string Key => AppId != null ? AppId.ToLowerInvariant()
        : ExePath != null ? ExePath.ToLowerInvariant()
        : "hwnd:" + Hwnd;
}
