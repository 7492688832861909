using System.IO;
using System.Threading.Tasks;
using Elmevik.Services;
using Xunit;

namespace Elmevik.Tests;

public sealed class UpdateServiceTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public UpdateServiceTests(StandInServer server)
    {
        _server = server;
        // Only the server URL is set here; the other settings stay as earlier tests left them.
        SettingsService.Current.CloudServerUrl = server.Url;
    }

    [Fact]
    public async Task OnlyAVersionAboveTheInstalledOneIsOffered()
    {
        // The committed latest.json names the installed version.
        Assert.Null(await UpdateService.CheckAsync());

        File.WriteAllText(_server.LatestFile, "{\"versionCode\":10006,\"versionName\":\"1.0.6\",\"url\":\"/downloads/setup-1.0.6.exe\"}");
        var release = await UpdateService.CheckAsync();

        Assert.Equal(new UpdateService.Release(10006, "1.0.6", "/downloads/setup-1.0.6.exe"), release);
    }
}
