using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using WinMorph.Live;
using WinMorph.Shell;

namespace WinMorph.Core
{
	/// <summary>
	/// WinMorph's own lifecycle. None of this is about themes or wallpaper (those
	/// are properties of a look and belong to the look's own recipe): it makes the
	/// program installable, correctly uninstallable, and keeps the pieces it adds
	/// running across sign-ins.
	/// </summary>
	public static class Installer
	{
		const string UninstallKey = Reg.Cu + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\WinMorph";
		static string Exe => Process.GetCurrentProcess().MainModule.FileName;

		/// <summary>Run at the end of every install or update.</summary>
		public static void PostInstall()
		{
			string exe = Exe;
			string lang = Reg.Get(Reg.Cu + @"\Software\WinMorph", "Language") as string;
			if (lang == null) Loc.SaveLanguage(Loc.De);   // first run: remember the decision
			else Loc.De = lang == "de";
			History.EnsureShortcuts();
			// Passing false means an absent uninstall entry is not an error.
			string p; Reg.Root(UninstallKey, out p).DeleteSubKeyTree(p, false);
			// A shell replacement that was in use survives the update/reinstall.
			if (ShellControl.CurrentPreset != null)
			{
				// Enable and Start re-apply the preset so it survives the update.
				ShellControl.Enable(ShellControl.CurrentPreset);
				ShellControl.Start();
			}
			// An active wallpaper layer survives an update: re-register the start-up entry.
			if (!string.IsNullOrEmpty(LiveWall.Spec))
			{
				using (var run = Reg.Create(Reg.Cu + @"\Software\Microsoft\Windows\CurrentVersion\Run"))
					run.SetValue("WinMorph Live", "\"" + exe + "\" --live");
				// Stop then Start so the layer runs from the newly installed executable.
				LiveWall.Stop();
				LiveWall.Start();
			}
		}

		/// <summary>Reset Windows to the original state and remove every trace this program left.</summary>
		public static void Cleanup()
		{
			// This throws before any entry is removed, so a failed restore leaves everything in
			// place for another try.
			if (!History.RestoreOriginal().Complete)
				throw new InvalidOperationException(Loc.De
					? "Windows konnte nicht vollständig wiederhergestellt werden."
					: "Windows could not be fully restored.");
			// This repeats the restore's own steps and also drops the "WinMorph Shell" Run entry,
			// which RestoreOriginal never touches.
			ShellControl.Disable();
			LiveWall.Stop();
			using (var run = Reg.Open(Reg.Cu + @"\Software\Microsoft\Windows\CurrentVersion\Run", true))
			{
				run?.DeleteValue("WinMorph Shell", false);
				run?.DeleteValue("WinMorph Live", false);
			}
			// The desktop shortcut goes with the program; WinMorph owns that exact file.
			File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WinMorph.lnk"));
		}

		/// <summary>Uninstall WinMorph: starts the uninstaller, or offers the reset where there is none.</summary>
		public static void Uninstall()
		{
			string un = Path.Combine(Path.GetDirectoryName(Exe), "Uninstall.exe");
			// An uninstaller is looked for only next to the running executable.
			if (File.Exists(un))
				Process.Start(new ProcessStartInfo(un) { UseShellExecute = true });
			else
				History.Interactive(false);   // portable copy without its uninstaller
		}
	}
}
