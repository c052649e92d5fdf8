using System.Net;
using System.Text;
using WinMorph.Core;
using Xunit;

namespace WinMorph.Tests;

public class UpdaterTests
{
    // the site on this machine answers update.json with the given body
    static Updater.Release? CheckAgainst(string body)
    {
        // The port is random in 20000 to 39999 to lower clashes with other listeners; a taken port
        // makes Start throw.
        int port = 20000 + Random.Shared.Next(20000);
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serve = Task.Run(() =>
        {
            // Serves exactly one request, and it must be for update.json under the site root.
            var ctx = http.GetContext();
            Assert.Equal("/update.json", ctx.Request.Url!.AbsolutePath);
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        });
        // Points Updater.Check at this listener; it is cleared afterwards so it does not leak into
        // later tests.
        Environment.SetEnvironmentVariable("WINMORPH_SITE", $"http://127.0.0.1:{port}");
        // The wait lets the server's assert finish, for up to five seconds.
        try { return Updater.Check(); }
        finally { Environment.SetEnvironmentVariable("WINMORPH_SITE", null); serve.Wait(5000); }
    }

    static string Json(string version) =>
        $"{{\"version\":\"{version}\",\"url\":\"http://127.0.0.1/WinMorph-setup.exe\",\"sha256\":\"00\"}}";

    [Fact]
    public void ANewerVersionIsOffered()
    {
        var r = CheckAgainst(Json("99.1.0"));
        Assert.NotNull(r);
        Assert.Equal("99.1.0", r!.Version);
        Assert.Equal("http://127.0.0.1/WinMorph-setup.exe", r.Url);
    }

    [Theory]
    [InlineData("same")]
    [InlineData("0.1.0")]
    public void TheSameOrAnOlderVersionIsNoUpdate(string version)
    {
        Assert.Null(CheckAgainst(Json(version == "same" ? Updater.Version : version)));
    }

    /// <summary>
    /// An HTML page, a body without url, and a non-numeric version all give null instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData("<html>not found</html>")]
    [InlineData("{\"version\":\"99.0.0\"}")]
    [InlineData("{\"version\":\"latest\",\"url\":\"http://127.0.0.1/x.exe\"}")]
    public void ABrokenAnswerIsNoUpdate(string body)
    {
        Assert.Null(CheckAgainst(body));
    }
}
