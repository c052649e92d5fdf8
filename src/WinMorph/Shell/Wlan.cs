using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WinMorph.Shell;

/// <summary>Minimal wlanapi P/Invoke – list networks, switch, state of the first wireless adapter.</summary>
static class Wlan
{
    const int IfaceSize = 16 + 512 + 4; // GUID + description WCHAR[256] + state
    /// <summary>
    /// The sizes sum to 628 bytes, and the offsets read in Networks (604 to 620) fall in the
    /// seven-field block that starts at byte 600.
    /// </summary>
    const int NetSize = 512 + 36 + 5 * 4 + 8 * 4 + 7 * 4; // profile name, SSID, five fields, phy types, seven fields = 628

    [DllImport("wlanapi.dll")] static extern int WlanOpenHandle(uint ver, nint res, out uint neg, out nint h);
    [DllImport("wlanapi.dll")] static extern int WlanCloseHandle(nint h, nint res);
    [DllImport("wlanapi.dll")] static extern int WlanEnumInterfaces(nint h, nint res, out nint list);
    [DllImport("wlanapi.dll")] static extern int WlanGetAvailableNetworkList(nint h, ref Guid iface, uint flags, nint res, out nint list);
    [DllImport("wlanapi.dll")] static extern int WlanScan(nint h, ref Guid iface, nint ssid, nint ie, nint res);
    [DllImport("wlanapi.dll")] static extern int WlanDisconnect(nint h, ref Guid iface, nint res);
    [DllImport("wlanapi.dll")] static extern int WlanConnect(nint h, ref Guid iface, ref CONNPARAMS p, nint res);
    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)] static extern int WlanSetProfile(nint h, ref Guid iface, uint flags, string xml, string? security, bool overwrite, nint res, out uint reason);
    [DllImport("wlanapi.dll")] static extern void WlanFreeMemory(nint p);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CONNPARAMS { public int mode; [MarshalAs(UnmanagedType.LPWStr)] public string profile; public nint ssid, bssids; public int bssType; public uint flags; }

    static bool With(Func<nint, Guid, bool> f)
    {
        if (WlanOpenHandle(2, 0, out _, out nint h) != 0) return false;
        try
        {
            if (WlanEnumInterfaces(h, 0, out nint list) != 0) return false;
            try
            {
                // No wireless adapter counts as failure, so callers see false rather than a call
                // on an empty GUID.
                if (Marshal.ReadInt32(list) == 0) return false;
                // The list header holds two 4-byte counts, so the first adapter starts at byte 8,
                // and its GUID is its first field. Only that first adapter is ever used.
                Guid g = (Guid)Marshal.PtrToStructure(list + 8, typeof(Guid))!;
                // An exception thrown by f is swallowed and reported as false. The list is freed
                // before the handle closes.
                return f(h, g);
            }
            finally { WlanFreeMemory(list); }
        }
        catch { return false; }
        finally { WlanCloseHandle(h, 0); }
    }

    public static bool Available => With((_, _) => true);

    /// <summary>A network from the adapter's list of available networks.</summary>
    public sealed class Net { public string Ssid = ""; public int Signal; public bool Connected, Secured; public int Auth; public string? Profile; public bool Personal => Auth is 1 or 4 or 7 or 9 or 10; }

    /// <summary>The adapter's current list of visible networks, without rescanning – one entry per SSID,
    /// the connected one first, then by signal.</summary>
    public static List<Net> Networks()
    {
        var res = new List<Net>();
        With((h, g) =>
        {
            if (WlanGetAvailableNetworkList(h, ref g, 0, 0, out nint list) != 0) return false;
            try
            {
                int count = Marshal.ReadInt32(list);
                for (int i = 0; i < count; i++)
                {
                    // Entries follow an 8-byte header and are NetSize apart, so entry 2 starts at
                    // list + 8 + 1256 = list + 1264.
                    nint it = list + 8 + i * NetSize;
                    // The SSID follows the 512-byte profile name: 4 bytes of length, then up to 32 bytes of name.
                    int ssidLen = Math.Min(32, Marshal.ReadInt32(it + 512));
                    byte[] sb = new byte[ssidLen];
                    Marshal.Copy(it + 516, sb, 0, ssidLen);
                    string ssid = System.Text.Encoding.UTF8.GetString(sb);
                    if (ssid.Length == 0) continue; // hidden networks carry no name
                    int flags = Marshal.ReadInt32(it + 620);
                    // An SSID can appear once per profile; duplicates are merged below.
                    res.Add(new Net { Ssid = ssid, Profile = (flags & 2u) != 0 ? Marshal.PtrToStringUni(it) : null, Signal = Marshal.ReadInt32(it + 604),
                        Secured = Marshal.ReadInt32(it + 608) != 0, Auth = Marshal.ReadInt32(it + 612), Connected = (flags & 1u) != 0 });
                }
            }
            finally { WlanFreeMemory(list); }
            return true;
        });
        // Duplicate SSIDs collapse to one entry, preferring the connected one and then one with a
        // saved profile.
        return res.GroupBy(n => n.Ssid).Select(g => g.OrderByDescending(n => n.Connected).ThenByDescending(n => n.Profile != null).First())
            .OrderByDescending(n => n.Connected).ThenByDescending(n => n.Signal).ToList();
    }

    /// <summary>
    /// Each read queries the adapter's list again.
    /// </summary>
    public static Net? Current => Networks().FirstOrDefault(n => n.Connected);

    /// <summary>Ask the adapter for a fresh scan. Doesn't change the current network.</summary>
    public static void Scan() => With((h, g) => WlanScan(h, ref g, 0, 0, 0) == 0);

    public static bool Disconnect() => With((h, g) => WlanDisconnect(h, ref g, 0) == 0);
    public static string? Connect(string profile)
    {
        int rc = -1;
        // If With fails before the call runs, rc stays -1 and the caller gets "error -1".
        With((h, g) => { var p = new CONNPARAMS { mode = 0, profile = profile, bssType = 1 }; rc = WlanConnect(h, ref g, ref p, 0); return true; });
        return rc == 0 ? null : $"error {rc}";
    }

    /// <summary>Joins an unknown network: installs a minimal profile from what the scan reported, then connects.</summary>
    public static string? ConnectNew(Net n, string? password)
    {
        // Map the scan's auth algorithm to the profile's authentication and encryption.
        var (auth, enc) = n.Auth switch { 1 => ("open", "none"), 3 => ("WPA2PSK", "AES"), 9 => ("WPA3SAE", "AES"), 10 => ("OWE", "AES"), 4 => ("WPAPSK", "AES"), _ => ("WPA2PSK", "AES") };
        if (n.Auth == 1 && n.Secured) return "WEP"; // open authentication with security enabled is WEP, which isn't supported here
        // The hex form is the UTF-8 bytes without dashes, so "ab" becomes "6162". The name is
        // XML-escaped for both name elements.
        string hex = BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(n.Ssid)).Replace("-", ""), name = System.Security.SecurityElement.Escape(n.Ssid);
        // Open and OWE networks carry no shared key element.
        string profile = (auth == "open" || auth == "OWE") ? ""
            : $"<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{System.Security.SecurityElement.Escape(password ?? "")}</keyMaterial></sharedKey>";
        string xml = $"<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>{name}</name><SSIDConfig><SSID><hex>{hex}</hex><name>{name}</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>auto</connectionMode><MSM><security><authEncryption><authentication>{auth}</authentication><encryption>{enc}</encryption><useOneX>false</useOneX></authEncryption>{profile}</security></MSM></WLANProfile>";
        int rc = -1; uint reason = 0;
        // Overwrite is true, so an existing profile with the same name is replaced.
        With((h, g) => { rc = WlanSetProfile(h, ref g, 0, xml, null, true, 0, out reason); return true; });
        // The profile is named after the SSID, so connecting by the SSID selects the profile just
        // installed.
        return rc == 0 ? Connect(n.Ssid) : $"profile error {rc}{(reason != 0 ? $" ({reason})" : "")}";
    }
}
