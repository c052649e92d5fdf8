using WinMorph.Core;
using Xunit;

namespace WinMorph.Tests;

[Collection("data")]
public class RestorerTests
{
    // a backup holding exactly the given lines
    static Backup With(params string[] keys)
    {
        // A fresh file for each call keeps one case's lines out of another's backup.
        string file = Path.Combine(DataDir.Root, Guid.NewGuid().ToString("N") + ".txt");
        // Each line is key, U+001F, then value; only the key matters to these checks.
        File.WriteAllLines(file, keys.Select(k => k + "\u001Fvalue"));
        return new Backup(file);
    }

    /// <summary>
    /// An empty backup and one holding only wallpaper, lock picture and design entries need no
    /// restart; key case is ignored.
    /// </summary>
    [Fact]
    public void WallpaperLockPictureAndDesignKeysAreNoLegacySettings()
    {
        Assert.False(Restorer.HasLegacySettings(With()));
        Assert.False(Restorer.HasLegacySettings(With(
            "VAL\tWALL", "VAL\tLOCKIMG",
            "REG\tHKCU\\Control Panel\\Desktop\tWallpaperStyle",
            "REG\thkcu\\control panel\\desktop\tSCRNSAVE.EXE",
            "REG\tHKCU\\Control Panel\\Desktop\tScreenSaveActive",
            "REG\tHKCU\\Software\\WinMorph\tLastPreset",
            "REG\tHKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\tRotatingLockScreenOverlayEnabled",
            "KEY\tHKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\PersonalizationCSP")));
    }

    [Theory]
    [InlineData("VAL\tSPI:0x49")]                                        // an old SystemParametersInfo value
    [InlineData("KEY\tHKCU\\Software\\Classes\\CLSID\\{x}")]             // a key created by an older version
    [InlineData("REG\tHKCU\\Control Panel\\Desktop\tWallpaper")]         // a desktop value outside the wallpaper's own
    [InlineData("REG\tHKCU\\Control Panel\\Mouse\tMouseSpeed")]          // a value outside the design keys
    public void OlderVersionsSettingsForceTheRestart(string key)
    {
        // VAL\tWALL alone gives false, so the added key alone decides the result.
        Assert.True(Restorer.HasLegacySettings(With("VAL\tWALL", key)));
    }
}
