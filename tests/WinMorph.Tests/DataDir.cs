using Xunit;

namespace WinMorph.Tests;

/// <summary>Points WinMorph's data folder (Backup.DataDir, via XDG_DATA_HOME on Linux) at a temporary folder.</summary>
public static class DataDir
{
    /// <summary>
    /// Set once by the static initializer, so every test in the run shares one fresh folder.
    /// </summary>
    public static readonly string Root = Init();

    static string Init()
    {
        string d = Path.Combine(Path.GetTempPath(), "winmorph-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        // This must happen before WinMorph first reads its data folder, so test classes touch Root
        // first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", d);
        return d;
    }
}

/// <summary>Tests that use the data folder run one after another.</summary>
[CollectionDefinition("data", DisableParallelization = true)]
public sealed class DataCollection { }
