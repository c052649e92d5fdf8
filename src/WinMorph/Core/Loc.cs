/*
 * Keeps the current language as one flag and translates keys through a table whose arrays hold the
 * German text first and the English second.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace WinMorph.Core
{
	/// <summary>The two languages WinMorph speaks: German and (British) English.</summary>
	public static class Loc
	{
		/// <summary>Current language, shared by the program window and the screensaver.</summary>
		public static bool De
		{
			get { return de; }
			set { de = value; }
		}
		/// <summary>
		/// The initial value comes from the saved Language value, falling back to the UI culture's
		/// two-letter code; only "de" selects German, so "fr" yields English.
		/// </summary>
		static bool de = (Reg.Get(Reg.Cu + @"\Software\WinMorph", "Language") as string
			?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "de";
		public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(De ? "de-DE" : "en-GB"); } }

		/// <summary>
		/// Updates the flag and stores "de" or "en", which the initializer above reads on the next
		/// start.
		/// </summary>
		public static void SaveLanguage(bool german)
		{
			De = german;
			using (var k = Reg.Create(Reg.Cu + @"\Software\WinMorph"))
				k.SetValue("Language", german ? "de" : "en");
		}

		static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
		{
			["restore"] = new[] { "Original wiederherstellen", "Restore original" },
			["restore.incomplete"] = new[] { "Noch nicht vollständig wiederhergestellt. Das Backup bleibt erhalten. Bitte erneut versuchen und eine nötige Admin-Abfrage bestätigen.",
				"Restoration is incomplete. Your backup has been kept. Please try again and accept an administrator prompt if needed." },
		};

		/// <summary>
		/// An unknown key returns itself, so a missing translation shows the key instead of
		/// throwing.
		/// </summary>
		public static string Get(string key) { string[] v; return T.TryGetValue(key, out v) ? (De ? v[0] : v[1]) : key; }
		public static string F(string key, params object[] args) { return string.Format(Get(key), args); }
	}
}
