/*
 * Gathers the system facts and rates that the shell's status segments show. OS, CPU and GPU
 * strings come from the registry and are cached in static fields after the first read. Uptime,
 * local IP, disks and the network rate are read on each call. NetRate keeps its previous byte
 * totals and time in statics, so each result is a rate since the previous sample. GPU load and
 * ping come from a background thread that GameStats starts on demand and that stops itself once
 * nobody has asked for 15 seconds. Bytes, Bar and Sparkline turn these numbers into short text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WinMorph.Shell
{
    /// <summary>Static facts + live rate samples behind the status bar's system segments.
    /// OS/CPU/GPU are read once (registry strings don't change between samples); the
    /// network rate is a delta between two samples over the gateway-bearing adapters.</summary>
    internal static class SysInfo
    {
        /// <summary>
        /// Caches filled lazily by the matching properties, where null means not yet read. Once
        /// set, even to a fallback such as "Windows" or "unknown", they are never read again.
        /// </summary>
        private static string os, cpu, gpu;

        /// <summary>"Windows 11 Pro 24H2 (build …)" — CurrentBuild 22000+ is 11.</summary>
        public static string Os
        {
            get
            {
                if (os != null) return os;
                try
                {
                    using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    var name = k?.GetValue("ProductName") as string ?? "Windows";
                    var build = k?.GetValue("CurrentBuild") as string ?? "";
                    // A ProductName that still says Windows 10 on build 22000 or later is
                    // rewritten: CurrentBuild "22631" with "Windows 10 Pro" gives "Windows 11
                    // Pro". A build that does not parse leaves the name alone.
                    if (int.TryParse(build, out var b) && b >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    var rel = k?.GetValue("DisplayVersion") as string;
                    // DisplayVersion is appended only when present, while the build part is always
                    // added even if it is empty.
                    os = name + (rel != null ? " " + rel : "") + " (build " + build + ")";
                }
                catch { os = "Windows"; }
                return os;
            }
        }

        /// <summary>Marketing name from the 0\ProcessorNameString registry value with
        /// runs of whitespace collapsed, plus the logical processor count.</summary>
        public static string Cpu
        {
            get
            {
                // Only the name is cached; the processor count is appended fresh on every read.
                if (cpu != null) return cpu + " (" + Environment.ProcessorCount + ")";
                try
                {
                    // Registry.GetValue gives the default "" when the value is missing and null
                    // when the key is missing, and both end up as an empty string.
                    cpu = (Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                        "ProcessorNameString", "") as string ?? "").Trim();
                }
                catch { }
                // Runs after the try so that a failed read, which leaves cpu null, also falls
                // through to "unknown". Collapsing turns any run of spaces or tabs between words
                // into a single space.
                cpu = Regex.Replace(cpu ?? "", @"\s+", " ");
                if (cpu.Length == 0) cpu = "unknown";
                return cpu + " (" + Environment.ProcessorCount + ")";
            }
        }

        /// <summary>Display-class adapters' DriverDesc (deduped), "unknown" fallback.</summary>
        public static string Gpu
        {
            get
            {
                if (gpu != null) return gpu;
                var names = new List<string>();
                try
                {
                    using var cls = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                    // Only subkeys with four-character names are read and any other subkey is
                    // skipped. A subkey without a DriverDesc string adds nothing.
                    if (cls != null)
                        foreach (var sub in cls.GetSubKeyNames().Where(n => n.Length == 4))
                        {
                            using var k = cls.OpenSubKey(sub);
                            var d = k?.GetValue("DriverDesc") as string;
                            // The duplicate check is an exact, case-sensitive match. Names
                            // containing "Basic Display" or "Remote" are left out, so a machine
                            // with only such adapters reports "unknown".
                            if (!string.IsNullOrWhiteSpace(d) && !names.Contains(d)
                                && !d.Contains("Basic Display") && !d.Contains("Remote")) names.Add(d);
                        }
                }
                catch { }
                var r = names.Count > 0 ? string.Join(", ", names) : "unknown";
                // The result is cached even when it is "unknown", so adapters are looked up only
                // once per process.
                gpu = r;
                return r;
            }
        }

        /// <summary>"System Up Time" row: "5d 13h 02m".</summary>
        public static TimeSpan Uptime => TimeSpan.FromMilliseconds(Environment.TickCount64);

        /// <summary>
        /// Days appear only after 24 hours, hours are not padded and minutes are: 5 days 13 h 2 min
        /// gives "5d 13h 02m", and 3 h 7 min gives "3h 07m".
        /// </summary>
        public static string UptimeText
        {
            get
            {
                var u = Uptime;
                return (u.Days > 0 ? u.Days + "d " : "") + u.Hours + "h " + u.Minutes.ToString("00") + "m";
            }
        }

        /// <summary>Eight block glyphs used by the sparkline, lowest to highest.</summary>
        private static readonly char[] Spark = { '▁', '▂', '▃', '▄', '▅', '▆', '▇', '█' };

        /// <summary>First IPv4 on any adapter from Adapters(), "offline" otherwise.</summary>
        public static string LocalIp
        {
            get
            {
                try
                {
                    // Returns the first IPv4 unicast address in enumeration order. IPv6-only
                    // adapters, no adapters or any exception all give "offline".
                    foreach (var n in Adapters())
                        foreach (var a in n.GetIPProperties().UnicastAddresses)
                            if (a.Address.AddressFamily == AddressFamily.InterNetwork) return a.Address.ToString();
                }
                catch { }
                return "offline";
            }
        }

        /// <summary>Up, non-loopback, non-tunnel adapters that have a gateway.</summary>
        public static IEnumerable<NetworkInterface> Adapters()
        {
            // The iterator is lazy, so nothing runs until enumeration, and a failed interface
            // query ends it with no items. GetIPProperties in the filter runs inside the caller's
            // loop, which is why both callers enumerate inside a try.
            NetworkInterface[] all;
            try { all = NetworkInterface.GetAllNetworkInterfaces(); }
            catch { yield break; }
            foreach (var n in all)
                if (n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                    && n.GetIPProperties().GatewayAddresses.Count > 0) yield return n;
        }

        /// <summary>
        /// Baseline for NetRate: lastRx = -1 means no sample yet. rx and tx hold the last computed
        /// bytes-per-second values, which throttled callers receive again.
        /// </summary>
        private static long lastRx = -1, lastTx;
        private static DateTime lastNet;
        private static double rx, tx;

        /// <summary>Both directions in one pass over the adapters; calls closer than 800 ms
        /// apart get the previous sample.</summary>
        public static void NetRate(out double down, out double up)
        {
            var now = DateTime.Now;
            // On the first call lastNet is DateTime.MinValue, so the gap is huge and this shortcut
            // is not taken.
            if ((now - lastNet).TotalMilliseconds < 800) { down = rx; up = tx; return; }  // refresh jitter
            long r = 0, t = 0;
            // Byte totals are summed across all qualifying adapters, and a failure partway through
            // keeps the partial sums.
            try { foreach (var n in Adapters()) { var s = n.GetIPStatistics(); r += s.BytesReceived; t += s.BytesSent; } }
            catch { }
            // The 0.1 s floor keeps the division bounded. After the first sample, the 800 ms gate
            // already keeps the interval at 0.8 s or more.
            var secs = Math.Max(0.1, (now - lastNet).TotalSeconds);
            // The first call has no baseline, so it only records totals and returns 0 for both
            // directions. Totals rising from 500,000 to 1,000,000 bytes over 2 s give 250,000 B/s.
            // A drop, as when an adapter leaves the set, is clamped to 0.
            if (lastRx >= 0)
            {
                rx = Math.Max(0, (r - lastRx) / secs);
                tx = Math.Max(0, (t - lastTx) / secs);
            }
            lastRx = r; lastTx = t; lastNet = now;
            down = rx; up = tx;
        }

        /// <summary>
        /// Uses binary units: whole bytes under 1024, then whole K, then one decimal for M and G.
        /// For example, 3,500,000 gives "3.3M". No per-second suffix is added.
        /// </summary>
        public static string Bytes(double b)
            => b < 1024 ? b.ToString("0") + "B" : b < 1024 * 1024 ? (b / 1024).ToString("0") + "K"
             : b < 1024.0 * 1024 * 1024 ? (b / 1024 / 1024).ToString("0.0") + "M" : (b / 1024 / 1024 / 1024).ToString("0.0") + "G";

        /// <summary>Ready fixed drives only.</summary>
        public static IEnumerable<DriveInfo> Disks()
        {
            DriveInfo[] all;
            try { all = DriveInfo.GetDrives(); }
            catch { yield break; }
            foreach (var d in all)
            {
                bool ok = false;
                // Each drive is tested in its own try, so a drive whose IsReady or DriveType
                // throws is skipped instead of ending the sequence.
                try { ok = d.IsReady && d.DriveType == DriveType.Fixed; } catch { }
                if (ok) yield return d;
            }
        }

        /// <summary>Text bar: `on` is the filled-segment glyph repeated round(pct·cells/100)
        /// times, `off` the rest.</summary>
        public static string Bar(double pct, int cells, char on = '█', char off = '░')
        {
            // pct is clamped to 0..100 first, so f stays within 0..cells and the off count is
            // never negative. For example, 37% of 10 cells gives 3.7, which rounds to 4 on and 6
            // off.
            int f = (int)Math.Round(Math.Max(0, Math.Min(100, pct)) / 100.0 * cells);
            return new string(on, f) + new string(off, cells - f);
        }

        /// <summary>Sparkline for a 0-100 history, one block glyph per value, oldest→newest.</summary>
        public static string Sparkline(IEnumerable<double> values)
        {
            var sb = new StringBuilder();
            foreach (var v in values)
                sb.Append(Spark[(int)Math.Max(0, Math.Min(7, Math.Round(v / 100 * 7)))]);
            return sb.ToString();
        }

        /// <summary>
        /// Latest results of the background sampler. Both are -1 until its first sample and again
        /// whenever a read fails.
        /// </summary>
        private static double gpuLoad = -1;
        private static int ping = -1;

        /// <summary>GPU Engine "3D" utilisation summed over all engine instances, capped at 100,
        /// -1 when unavailable. Sampled on a background loop, never on the caller's thread.</summary>
        public static double GpuLoad
        {
            // Each read returns the cached value and also marks the sampler as wanted, starting it
            // if it is not running. The first reads therefore return -1.
            get { GameStats(); return gpuLoad; }
        }
        public static int PingMs
        {
            get { GameStats(); return ping; }
        }

        /// <summary>On-demand sampler: runs every 2 s while asked for within the last 15 s.
        /// Ping is the round-trip to 1.1.1.1, -1 on failure.</summary>
        private static DateTime gameAsked;
        /// <summary>
        /// Holds 1 while a sampler thread is alive. gameAsked is the last request time, which the
        /// thread checks to decide when to stop.
        /// </summary>
        private static int gameLoop;
        private static void GameStats()
        {
            gameAsked = DateTime.Now;
            // Interlocked.Exchange lets only the caller that flips the flag from 0 start a thread.
            // Every other caller just leaves after refreshing gameAsked.
            if (Interlocked.Exchange(ref gameLoop, 1) == 1) return;
            new Thread(() =>
            {
                var ctrs = new List<PerformanceCounter>();
                var reRead = DateTime.MinValue;
                using var p = new Ping();
                // Ends 15 s after the last property read. It then disposes the counters and clears
                // the flag, so the next read starts a fresh thread.
                while ((DateTime.Now - gameAsked).TotalSeconds < 15)
                {
                    try
                    {
                        // reRead starts at MinValue, so the counters are built on the first pass
                        // and then rebuilt every 20 s. The rebuild picks up engine instances that
                        // appeared or vanished since.
                        if ((DateTime.Now - reRead).TotalSeconds > 20)
                        {
                            foreach (var c in ctrs) c.Dispose();
                            ctrs.Clear();
                            foreach (var n in new PerformanceCounterCategory("GPU Engine").GetInstanceNames())
                                if (n.EndsWith("engtype_3D"))
                                {
                                    var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", n, true);
                                    // The first NextValue has no earlier sample to compare with,
                                    // so it is called once here to prime each counter before the
                                    // sums below.
                                    c.NextValue(); ctrs.Add(c);
                                }
                            reRead = DateTime.Now;
                        }
                        double s = 0;
                        // A counter that throws is skipped instead of failing the whole sum, and
                        // the sum over all 3D instances is capped at 100.
                        foreach (var c in ctrs) try { s += c.NextValue(); } catch { }
                        gpuLoad = Math.Min(100, s);
                    }
                    catch { gpuLoad = -1; }
                    try
                    {
                        // Uses a 1 s timeout, so an unanswered ping stretches that pass of the 2 s
                        // loop by up to a second.
                        var r = p.Send("1.1.1.1", 1000);
                        ping = r.Status == IPStatus.Success ? (int)r.RoundtripTime : -1;
                    }
                    catch { ping = -1; }
                    Thread.Sleep(2000);
                }
                foreach (var c in ctrs) c.Dispose();
                gameLoop = 0;
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        // CPU history: at most one sample per 900 ms, capped at the last 60 samples.
        public static readonly Queue<double> CpuHistory = new Queue<double>();
        /// <summary>
        /// MinValue makes the very first call record a sample.
        /// </summary>
        private static DateTime lastHist = DateTime.MinValue;
        /// <summary>
        /// Returns the fresh SysStats.Cpu value on every call. It adds that value to CpuHistory
        /// only when more than 900 ms have passed since the last added sample, and drops the oldest
        /// entries beyond 60.
        /// </summary>
        public static double CpuSample()
        {
            var c = SysStats.Cpu();
            if ((DateTime.Now - lastHist).TotalMilliseconds > 900)
            {
                lastHist = DateTime.Now;
                CpuHistory.Enqueue(c);
                while (CpuHistory.Count > 60) CpuHistory.Dequeue();
            }
            return c;
        }
    }
}
