using System;
using System.IO;
using Windows.Storage;
using Windows.System.UserProfile;

namespace WinMorph.Core
{
	/// <summary>
	/// Own user's lock screen picture (Windows.System.UserProfile): read the current
	/// one so the look's "from the existing backup" choice can be honest, and set it
	/// during install when the live system is not the original.
	/// </summary>
	public static class LockImage
	{
		public static bool SaveCurrent(string target)
		{
			try
			{
				var s = LockScreen.GetImageStream();
				if (s == null) return false;
				using (var src = s.AsStreamForRead())
				using (var dst = File.Create(target)) src.CopyTo(dst);
				// A zero-length copy counts as failure.
				return new FileInfo(target).Length > 0;
			}
			catch { return false; }
		}

		public static bool Set(string file)
		{
			try
			{
				if (!File.Exists(file)) return false;
				var f = StorageFile.GetFileFromPathAsync(Path.GetFullPath(file)).AsTask().Result;
				// This waits at most 15 s. A timeout returns false even though the set may still
				// finish later.
				return LockScreen.SetImageFileAsync(f).AsTask().Wait(15000);
			}
			catch { return false; }
		}
	}
}
