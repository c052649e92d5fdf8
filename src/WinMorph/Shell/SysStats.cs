/*
 * Reads CPU load, memory use and battery state directly through kernel32 calls. Cpu compares
 * GetSystemTimes counters with the previous sample held in static fields and reuses its result for
 * 900 ms. Memory values come from GlobalMemoryStatusEx, and Battery passes through to
 * Hardware.Battery.
 */
using System;
using System.Runtime.InteropServices;

namespace WinMorph.Shell;

/// <summary>Leichtgewichtige Systemwerte (kein WMI).</summary>
internal static class SysStats
{
    /// <summary>
    /// Kernel time returned here includes idle time, which is why Cpu subtracts idle from kernel
    /// plus user.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    /// <summary>
    /// The len field must hold the struct's size before the call, so both memory methods set it
    /// first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct MEMSTAT { public uint len, load; public ulong total, avail, tp, ap, tv, av, ae; }
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMSTAT m);
    [StructLayout(LayoutKind.Sequential)]
    internal struct POWERSTATUS { public byte ac, flag, percent, saver; public int life, full; }
    [DllImport("kernel32.dll")] internal static extern bool GetSystemPowerStatus(out POWERSTATUS s);
    /// <summary>
    /// The previous sample starts at zero, so the first Cpu reading averages over all time the
    /// counters have recorded.
    /// </summary>
    static long li, lk, lu; static double lastCpu; static DateTime lastCpuAt;

    public static double Cpu()
    { // gecacht + refresh 900ms: sonst läuft der Kernel-Aufruf jede Sekunde mit
        if ((DateTime.Now - lastCpuAt).TotalMilliseconds < 900) return lastCpu;
        lastCpuAt = DateTime.Now;
        GetSystemTimes(out long idle, out long kernel, out long user);
        // For example, 300 idle ticks out of 1000 total give 100*(1000-300)/1000 = 70. The result
        // is clamped to 0–99, and no elapsed time gives 0.
        long di = idle - li, dt = (kernel - lk) + (user - lu); li = idle; lk = kernel; lu = user;
        return lastCpu = dt <= 0 ? 0 : Math.Max(0, Math.Min(99, (100.0 * (dt - di) / dt)));
    }
    /// <summary>Akku-Füllstand in % und Ladezustand, false wenn der Rechner keinen Akku hat.</summary>
    public static bool Battery(out int percent, out bool charging)
    {
        var b = Hardware.Battery();
        // Without a battery, percent is 0 and charging is false.
        percent = b?.Percent ?? 0; charging = b?.Plugged ?? false; return b != null;
    }

    /// <summary>Gesamt- und verfügbarer Arbeitsspeicher in Bytes (0, 0 bei Fehler).</summary>
    public static void MemTotals(out ulong total, out ulong avail)
    {
        var m = new MEMSTAT { len = (uint)Marshal.SizeOf(typeof(MEMSTAT)) };
        // The return value is not checked. If the call fails, the zeroed fields give the (0, 0)
        // described above.
        GlobalMemoryStatusEx(ref m);
        total = m.total; avail = m.avail;
    }

    public static double Mem()
    {
        var m = new MEMSTAT { len = (uint)Marshal.SizeOf(typeof(MEMSTAT)) };
        // load is the OS's memory-in-use percentage, capped at 99 the same way as Cpu.
        GlobalMemoryStatusEx(ref m); return Math.Min(99, m.load);
    }
}
