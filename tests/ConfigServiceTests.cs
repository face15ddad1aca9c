/*
 * Checks that ConfigService tries each URL in the semicolon-separated environment variable in
 * order, skipping a missing and an incomplete config, and falls back to its cached copy of the
 * last good config when every URL fails.
 */
using GarlaRia.Models;
using GarlaRia.Services;
using Xunit;

namespace GarlaRia.Tests;

public class ConfigServiceTests
{
    [Fact]
    public async Task TriesEachUrlThenTheCachedCopy()
    {
        using var server = new TestServer();
        server.WriteJson("incomplete.json", new { client = new { exe = "HTC.exe" } });
        server.WriteJson("config.json", new LauncherConfig { Client = { ManifestUrl = server.Url + "manifest.json" } });
        // 404, then a config without a manifest URL, then the good one.
        Environment.SetEnvironmentVariable("GARLARIA_CONFIG_URLS", $"{server.Url}missing.json;{server.Url}incomplete.json;{server.Url}config.json");

        var config = await ConfigService.LoadAsync();
        Assert.Equal(server.Url + "manifest.json", config!.Client.ManifestUrl);
        Assert.False(ConfigService.LoadedFromCache);

        // Every URL fails: the last good copy, not the incomplete one.
        Environment.SetEnvironmentVariable("GARLARIA_CONFIG_URLS", $"{server.Url}missing.json;{server.Url}incomplete.json");
        config = await ConfigService.LoadAsync();
        Assert.Equal(server.Url + "manifest.json", config!.Client.ManifestUrl);
        Assert.True(ConfigService.LoadedFromCache);

        File.Delete(Path.Combine(ConfigService.DataDir, "config.cache.json"));
        // With neither a reachable URL nor a cache, the result is null.
        Assert.Null(await ConfigService.LoadAsync());
    }
}
