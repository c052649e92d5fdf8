using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Radios;

namespace WinMorph.Shell;

/// <summary>Battery, radios (Wi-Fi/Bluetooth), power plans and display brightness for the panels.</summary>
internal static class Hardware
{
    public sealed class BatteryState
    {
        public int Percent;
        public bool Charging, Plugged, Saver;
        public int? Left;                                  // seconds, null when unknown or plugged in
    }

    public enum RadioKind { WiFi, Bluetooth }

    /// <summary>Charge and power source, null when the machine has no battery.</summary>
    public static BatteryState? Battery()
    {
        if (!SysStats.GetSystemPowerStatus(out var s) || s.flag == 128 || s.flag == 255 || s.percent > 100) return null;
        bool plugged = s.ac == 1;
        return new BatteryState
        {
            Percent = s.percent, Plugged = plugged, Charging = (s.flag & 8) != 0, Saver = s.saver == 1,
            Left = s.life < 0 || plugged ? null : s.life,
        };
    }

    /// <summary>"2 h 05 min" / "45 min" (German "2 Std. 05 Min.").</summary>
    public static string Duration(int seconds, bool de)
    {
        int min = (seconds + 30) / 60, h = min / 60;
        string hu = de ? "Std." : "h", mu = de ? "Min." : "min";
        return h > 0 ? $"{h} {hu} {min % 60:00} {mu}" : $"{min} {mu}";
    }

    // ---- radios ----

    /// <summary>true/false for the first radio of that kind, null when there is none or it cannot be read.</summary>
    public static async Task<bool?> RadioOn(RadioKind k)
    {
        var r = await Find(k);
        return r == null ? null : r.State == RadioState.On;
    }

    public static async Task SetRadio(RadioKind k, bool on)
    {
        if (await Radio.RequestAccessAsync() != RadioAccessStatus.Allowed) return;
        var r = await Find(k);
        if (r != null) await r.SetStateAsync(on ? RadioState.On : RadioState.Off);
    }

    static async Task<Radio?> Find(RadioKind k)
    {
        var want = k == RadioKind.WiFi ? Windows.Devices.Radios.RadioKind.WiFi : Windows.Devices.Radios.RadioKind.Bluetooth;
        try
        {
            foreach (var r in await Radio.GetRadiosAsync())
                if (r.Kind == want) return r;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or COMException) { }
        return null;
    }

    // ---- power plans (powrprof) ----

    public static List<(Guid Id, string Name)> PowerPlans()
    {
        var list = new List<(Guid Id, string Name)>();
        for (uint i = 0; ; i++)
        {
            uint size = 16;
            if (PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ACCESS_SCHEME, i, out Guid id, ref size) != 0) break;
            list.Add((id, PlanName(id)));
        }
        return list;
    }

    public static Guid ActivePlan
    {
        get
        {
            if (PowerGetActiveScheme(IntPtr.Zero, out IntPtr p) != 0) return Guid.Empty;
            try { return Marshal.PtrToStructure<Guid>(p); }
            finally { LocalFree(p); }
        }
        set => PowerSetActiveScheme(IntPtr.Zero, ref value);
    }

    static string PlanName(Guid id)
    {
        uint size = 0;
        if (PowerReadFriendlyName(IntPtr.Zero, ref id, IntPtr.Zero, IntPtr.Zero, null, ref size) != 0 || size == 0) return id.ToString();
        var buf = new byte[size];
        if (PowerReadFriendlyName(IntPtr.Zero, ref id, IntPtr.Zero, IntPtr.Zero, buf, ref size) != 0) return id.ToString();
        return Encoding.Unicode.GetString(buf).TrimEnd('\0');
    }

    const uint ACCESS_SCHEME = 16;
    [DllImport("powrprof.dll")] static extern uint PowerEnumerate(IntPtr root, IntPtr scheme, IntPtr subGroup, uint access, uint index, out Guid buffer, ref uint size);
    [DllImport("powrprof.dll")] static extern uint PowerReadFriendlyName(IntPtr root, ref Guid scheme, IntPtr subGroup, IntPtr setting, byte[]? buffer, ref uint size);
    [DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);
    [DllImport("powrprof.dll")] static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr mem);

    // ---- display brightness (WMI, built-in panels only) ----

    static int brightness = -1;
    static DateTime brightnessAt;
    static ManagementObject? dimmer;

    /// <summary>0-100, or -1 when no display supports it (desktops). Cached: the Control Center asks on the UI thread.</summary>
    public static int Brightness()
    {
        if ((DateTime.Now - brightnessAt).TotalSeconds < 10) return brightness;
        int v = -1;
        try
        {
            using var q = new ManagementObjectSearcher(@"root\wmi", "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active=TRUE");
            foreach (ManagementObject o in q.Get())
                using (o) { v = Convert.ToInt32(o["CurrentBrightness"]); break; }
        }
        catch (ManagementException) { }
        brightnessAt = DateTime.Now;
        return brightness = v;
    }

    public static void SetBrightness(int percent)
    {
        percent = Math.Clamp(percent, 0, 100);
        try
        {
            // the slider calls this while it is dragged: keep the methods object
            if (dimmer == null)
            {
                using var q = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active=TRUE");
                foreach (ManagementObject o in q.Get()) { dimmer = o; break; }
            }
            if (dimmer == null) return;
            dimmer.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)percent });
            brightness = percent; brightnessAt = DateTime.Now;
        }
        catch (ManagementException) { dimmer = null; }
    }
}
