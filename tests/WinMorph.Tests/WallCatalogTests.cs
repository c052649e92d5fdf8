using WinMorph.Live;
using Xunit;

namespace WinMorph.Tests;

[Collection("data")]
public class WallCatalogTests
{
    /// <summary>
    /// Touching Root sets XDG_DATA_HOME before WallCatalog reads it, so downloaded files land in
    /// the temporary folder.
    /// </summary>
    public WallCatalogTests() { _ = DataDir.Root; }

    [Fact]
    public void SceneEntriesAreFoundWithTheirSpecNamesAndTags()
    {
        var pond = WallCatalog.Find("zen-desk");
        Assert.NotNull(pond);
        Assert.Equal("scene:zen-desk", pond!.Spec);
        Assert.Equal("Koi-Teich", pond.Name(true));
        Assert.Equal("Koi pond", pond.Name(false));
        Assert.Equal("Calm, with live system info · saves battery", WallCatalog.Find("hacker-desk")!.Tag(false));
        Assert.False(pond.IsVideo);
        Assert.Null(WallCatalog.Find("no-such-wallpaper"));
        // every preset's live page is in the catalogue
        Assert.All(new[] { "zen-desk", "mac-desk", "hacker-desk" }, id => Assert.NotNull(WallCatalog.Find(id)));
    }

    [Fact]
    public void AVideoIsDownloadedOnlyWhenItsFileIsWhole()
    {
        var video = new WallItem { Id = "test-clip", VideoUrl = "http://127.0.0.1/clip.mp4" };
        Assert.Equal("video:" + video.LocalVideo, video.Spec);
        // Deleted first so a file left over from an earlier run cannot pass the first check.
        File.Delete(video.LocalVideo);
        Assert.False(video.Downloaded);
        File.WriteAllBytes(video.LocalVideo, new byte[1000]);      // a truncated or error page
        Assert.False(video.Downloaded);
        // 1000 bytes fails and 200000 passes, so the size threshold lies between them.
        File.WriteAllBytes(video.LocalVideo, new byte[200000]);
        Assert.True(video.Downloaded);
        File.Delete(video.LocalVideo);
    }
}
