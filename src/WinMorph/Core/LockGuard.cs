using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Interop;
using Microsoft.Win32;

namespace WinMorph.Core
{
	/// <summary>
	/// Keeps Windows from locking the workstation while that is wanted, by writing
	/// the per-user policy value DisableLockWorkstation = 1 under
	/// HKCU\Software\Microsoft\Windows\CurrentVersion\Policies\System.
	/// Arm() only sets the flag if nothing else did; Disarm() only removes a flag
	/// that is still ours (a marker under WinMorph's own key records that).
	/// Also reports whether the session is locked and drops the flag while the
	/// screen is off or the machine suspends.
	/// </summary>
	public static class LockGuard
	{
		const string Key = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
		const string Val = "DisableLockWorkstation";
		const string Mark = "LockGuard";
		[DllImport("user32.dll", SetLastError = true)] static extern bool LockWorkStation();
		[DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
		[DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr h);
		[DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQuerySessionInformation(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);
		[DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr p);

		static RegistryKey OpenRw()
		{
			return Registry.CurrentUser.OpenSubKey(Key, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.SetValue);
		}

		/// <summary>Access to the Policies key, established up front - not discovered
		/// at the one moment it matters most. False where the machine refuses the
		/// switch outright: then nothing may be claimed, promised or armed.</summary>
		public static bool Ready
		{
			get { try { using (var k = OpenRw()) return k != null; } catch { return false; } }
		}

		static bool Ours { get { return Reg.Get(Reg.Cu + @"\Software\WinMorph", Mark) is int && (int)Reg.Get(Reg.Cu + @"\Software\WinMorph", Mark) == 1; } }
		static void SetOurs(bool on)
		{
			try { using (var k = Reg.Create(Reg.Cu + @"\Software\WinMorph")) { if (on) k.SetValue(Mark, 1, RegistryValueKind.DWord); else k.DeleteValue(Mark, false); } }
			catch { }
		}
		static int Current
		{
			get { try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k?.GetValue(Val) is int ? (int)k.GetValue(Val) : 0; } catch { return 0; } }
		}
		/// <summary>Set the flag that keeps the workstation from locking. Returns
		/// whether the flag is set and ours; a flag set by something else is never
		/// claimed.</summary>
		public static bool Arm()
		{
			// While the screen is off the flag stays down; it is put back once the
			// screen returns.
			if (screenOff) return false;
			try
			{
				if (Current == 1) return Ours;       // already sealed; claim it only if ours
				using (var k = OpenRw()) { if (k == null) return false; k.SetValue(Val, 1, RegistryValueKind.DWord); }
				SetOurs(true);
				return true;
			}
			catch { return false; }
		}
		/// <summary>Put the lock back to its default - only if it is still ours.</summary>
		public static void Disarm()
		{
			if (!Ours) return;
			try { using (var k = OpenRw()) k?.DeleteValue(Val, false); } catch { }
			SetOurs(false);
		}
		public static bool Armed { get { return Ours && Current == 1; } }

		/// <summary>Whether the session is locked right now. Asked from the session
		/// manager first, then from whether the input desktop can be opened.</summary>
		const int DESKTOP_SWITCHDESKTOP = 0x100;
		public static bool Locked()
		{
			IntPtr buf; int n;
			try
			{
				if (WTSQuerySessionInformation(IntPtr.Zero, -1, 25 /*WTSSessionInfoEx*/, out buf, out n) && buf != IntPtr.Zero)
				{
					try
					{
						if (n >= 20 && Marshal.ReadInt32(buf) == 1)   // info level 1
						{
							// Session lock state: 0 = locked, 1 = unlocked.
							int locked = Marshal.ReadInt32(buf, 16);
							if (locked == 0) return true;
							if (locked == 1) return false;
						}
					}
					finally { WTSFreeMemory(buf); }
				}
			}
			catch { }
			var h = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
			if (h == IntPtr.Zero) return true;
			CloseDesktop(h);
			return false;
		}

		/// <summary>Grants the given account read and write access to its own
		/// Policies key (run elevated), so the flag can later be set without
		/// administrator rights. Returns 0 on success, 1 on failure.</summary>
		public static int SetupElevated(string sid)
		{
			try
			{
				var who = new SecurityIdentifier(sid);
				using (var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
				using (var pol = users.CreateSubKey(sid + @"\" + Key, RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					var acl = pol.GetAccessControl();
					acl.AddAccessRule(new RegistryAccessRule(who, RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
					pol.SetAccessControl(acl);
				}
				return 0;
			}
			catch { return 1; }
		}
		/// <summary>The current user's SID - the session lock is per user, so holding
		/// belongs to OUR account alone.</summary>
		public static string UserSid { get { return WindowsIdentity.GetCurrent().User?.Value; } }
		public static bool LockNow()
		{
			bool held = Armed;
			if (held) { try { using (var k = OpenRw()) k?.DeleteValue(Val, false); } catch { } }
			bool done = false;
			for (int attempt = 0; attempt < 2 && !done; attempt++)
			{
				LockWorkStation();
				for (int w = 0; w < 40; w++) { if (Locked()) { done = true; break; } Thread.Sleep(100); }
			}
			if (held && done) { try { using (var k = OpenRw()) k?.SetValue(Val, 1, RegistryValueKind.DWord); } catch { } }
			else if (held) SetOurs(false);            // the claim must never outlive what it produced - orphan flag or dead wall
			return done;
		}

		public static event Action Suspending;

		/// <summary>Set while the display is off or the machine suspends. Nobody can
		/// enter a password then, so the flag is dropped and put back when the
		/// screen returns, if it is still wanted.</summary>
		static volatile bool screenOff;
		static Guid displayState = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");   // GUID_CONSOLE_DISPLAY_STATE
		[DllImport("user32.dll")] static extern IntPtr RegisterPowerSettingNotification(IntPtr h, ref Guid g, int flags);
		static HwndSource power;
		public static void WatchPower(Func<bool> wanted)
		{
			if (power != null) return;
			try
			{
				power = new HwndSource(new HwndSourceParameters("WinMorphPower") { ParentWindow = IntPtr.Zero, WindowStyle = 0, Width = 0, Height = 0 });
				RegisterPowerSettingNotification(power.Handle, ref displayState, 0);
				power.AddHook((IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled) =>
				{
					if (msg != 0x218) return IntPtr.Zero;
					int ev = w.ToInt32();
					if (ev == 0x0004) { screenOff = true; Disarm(); if (Suspending != null) { try { Suspending(); } catch { } } }
					else if (ev == 0x0012 || ev == 0x0007) { screenOff = false; if (wanted()) Arm(); }
					else if (ev == 0x8013 && l != IntPtr.Zero)   // PBT_POWERSETTINGCHANGE
					{
						var guid = (Guid)Marshal.PtrToStructure(l, typeof(Guid));
						if (guid == displayState)
						{
							int state = Marshal.ReadInt32(l, 20);   // DWORD after POWERBROADCAST_SETTING header
							if (state == 0) { screenOff = true; Disarm(); }
							else if (state == 1) { screenOff = false; if (wanted()) Arm(); }
						}
					}
					return IntPtr.Zero;
				});
			}
			catch { }
		}
	}
}
