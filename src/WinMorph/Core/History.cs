/*
 * Puts Windows back to an earlier state in two ways. UndoLast replays the newest step backup from
 * Backup.LatestStep, and RestoreOriginal replays the default backup; both go through Restorer.Run,
 * then through Tools.RunElevated with --restore-hklm and the backup path when the result needs
 * elevation. A step file and its companion files are deleted only after a complete undo. The
 * default backup is retired and all steps cleared only when the restore is complete and
 * Changes.Verify finds no differing value. Interactive asks the user, runs one of the two actions
 * and reports the outcome; the Start-menu shortcuts start it through --undo-ui and --restore-ui.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using WinMorph.Live;
using WinMorph.Shell;

namespace WinMorph.Core
{
	/// <summary>"Undo": resume from however many saved looks you went back.</summary>
	public static class History
	{
		/// <summary>
		/// CanUndo holds whenever any step backup exists; CanRestore reads the default backup
		/// afresh on each access.
		/// </summary>
		public static bool CanUndo => Backup.LatestStep() != null;
		public static bool CanRestore => new Backup(Backup.DefaultFile).HasData;

		/// <summary>Resume from the last saved look.</summary>
		public static RestoreResult UndoLast(bool restartExplorer = true)
		{
			var step = Backup.LatestStep();
			if (step == null) return null;
			var r = Restorer.Run(new Backup(step), false, restartExplorer);
			// A successful elevated run clears the elevation flag, so the result is judged on what
			// the run did rather than on the missing rights.
			if (r.NeedsElevation && Tools.RunElevated("--restore-hklm \"" + step + "\""))
				r.NeedsElevation = false;
			// An incomplete undo returns before any deletion, so the step file stays for another
			// try.
			if (!r.Complete) return r;
			try
			{
				File.Delete(step);
				// Companion files share the step's name followed by a dash: for a step named
				// look3.wmb, the pattern is look3-* in the same folder.
				foreach (var extra in Directory.GetFiles(Path.GetDirectoryName(step), Path.GetFileNameWithoutExtension(step) + "-*"))
					File.Delete(extra);
			}
			catch { }
			return r;
		}

		/// <summary>Reset Windows to the original state.</summary>
		public static RestoreResult RestoreOriginal(bool restartExplorer = true)
		{
			var backup = new Backup(Backup.DefaultFile);
			// Without an original backup there is nothing to replay, but the shell replacement and
			// live wallpaper are still stopped and an empty result is returned.
			if (!backup.HasData) { ShellControl.Disable(); LiveWall.Stop(); return new RestoreResult(); }
			var r = Restorer.Run(backup, false, restartExplorer);
			if (r.NeedsElevation && Tools.RunElevated("--restore-hklm \"" + backup.File + "\""))
				r.NeedsElevation = false;   // it ran - verification is what matters now
			ShellControl.Disable();
			LiveWall.Stop();
			// Drop every mechanism WinMorph itself added, explorer.exe is back on
			// the shell and the settings are back in their pre-WinMorph state.
			using (var wm = Reg.Open(Reg.Cu + @"\Software\WinMorph", true))
				wm?.DeleteValue("LiveWall", false);
			using (var run = Reg.Open(Reg.Cu + @"\Software\Microsoft\Windows\CurrentVersion\Run", true))
				run?.DeleteValue("WinMorph Live", false);
			// Prove the original state is really back. Everything that differs is
			// reported - the backup is the only way to put it back properly.
			var v = Changes.Verify(backup);
			// Item1 is the number of values checked and Item2 the number that still differ;
			// Interactive shows both.
			r.Checked = v.Item1;
			r.Different = v.Item2;
			// Only a complete restore with zero differences discards the backup and the steps;
			// otherwise the backup remains for a later attempt.
			if (r.Complete && r.Different == 0)
			{
				backup.Retire();
				Backup.ClearSteps();
			}
			else if (r.Different > 0) r.Problems.Add(string.Format(Loc.De ? "{0} Werte weichen noch ab" : "{0} values still differ", r.Different));
			return r;
		}

		/// <summary>Start-menu shortcuts that offer the two recovery actions.</summary>
		public static void EnsureShortcuts()
		{
			try
			{
				string exe = Process.GetCurrentProcess().MainModule.FileName;
				// No shortcuts are made when the running binary is the .scr screensaver.
				if (exe.EndsWith(".scr", StringComparison.OrdinalIgnoreCase)) return;
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "WinMorph");
				Directory.CreateDirectory(dir);
				bool de = Loc.De;
				Make(Path.Combine(dir, "WinMorph.lnk"), exe, "", de ? "Looks wechseln" : "Change looks");
				Make(Path.Combine(dir, de ? "WinMorph – Original wiederherstellen.lnk" : "WinMorph – Restore original.lnk"),
					exe, "--restore-ui", de ? "Setzt Windows auf den Zustand vor WinMorph zurück" : "Puts Windows back to how it was before WinMorph");
				Make(Path.Combine(dir, de ? "WinMorph – Letzten Look rückgängig.lnk" : "WinMorph – Undo last look.lnk"),
					exe, "--undo-ui", de ? "Zurück zum vorherigen Look" : "Back to the previous look");
				// The other language's copies would point at a missing binary.
				foreach (var other in de ? new[] { "Restore original", "Undo last look" } : new[] { "Original wiederherstellen", "Letzten Look rückgängig" })
					File.Delete(Path.Combine(dir, "WinMorph – " + other + ".lnk"));
			}
			catch { }
		}

		/// <summary>
		/// Creates a .lnk file through the WScript.Shell COM object by late binding: CreateShortcut
		/// returns a shortcut object whose properties are set by reflection before Save writes it.
		/// The icon is the target's first icon (index 0); exceptions reach the caller.
		/// </summary>
		internal static void Make(string lnk, string target, string args, string desc)
		{
			var shellType = Type.GetTypeFromProgID("WScript.Shell");
			var shell = Activator.CreateInstance(shellType);
			object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
			Type t = sc.GetType();
			t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
			t.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
			t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { desc });
			t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
			t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
		}

		public static void Interactive(bool undo)
		{
			bool de = Loc.De;
			if (undo && !CanUndo)
			{
				MessageBox.Show(de ? "Es gibt keinen früheren Look zum Zurückkehren." : "There is no earlier look to go back to.", "WinMorph");
				return;
			}
			// Restore is still offered while a backup exists, a shell preset is active or the
			// taskbar is taken.
			if (!undo && !CanRestore && ShellControl.CurrentPreset == null && !ShellControl.TaskbarTaken)
			{
				MessageBox.Show(de ? "Windows ist bereits im Originalzustand." : "Windows is already in its original state.", "WinMorph");
				return;
			}
			string q = undo
				? (de ? "Zum vorherigen Look zurückkehren?" : "Go back to the previous look?")
				: (de ? "Alles auf das Original-Windows zurücksetzen (Zustand vor WinMorph)?" : "Reset everything to the original Windows (before WinMorph)?");
			if (MessageBox.Show(q, "WinMorph", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
			var r = undo ? UndoLast() : RestoreOriginal();
			// Either an incomplete run or any differing value is reported, with the problems
			// listed one per line after a blank line.
			if (r != null && (!r.Complete || r.Different > 0))
			{
				MessageBox.Show(Loc.Get("restore.incomplete") +
					(r.Problems.Count > 0 ? Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, r.Problems) : ""), "WinMorph");
				return;
			}
			string msg;
			if (!undo)
				msg = de ? "Fertig – Windows ist wie vor WinMorph. " + r?.Checked + " Werte geprüft, alle wie vorher."
						 : "Done – Windows is as it was before WinMorph. " + r?.Checked + " values checked, all as before.";
			else
				msg = de ? "Fertig – der vorherige Look ist zurück." : "Done – the previous look is back.";
			MessageBox.Show(msg, "WinMorph");
		}
	}
}
