/*
 * Tests launcher self-update and language switching: a download is kept only when its SHA-256
 * matches, versions that are not newer, unreadable versions or missing URLs offer nothing, and
 * switching to English raises LanguageChanged and relabels strings.
 */
using GarlaRia.Models;
using GarlaRia.Services;
using Xunit;

namespace GarlaRia.Tests;

public class LauncherTests
{
    [Fact]
    public async Task DownloadsTheOfferedLauncherOnlyWhenItsHashMatches()
    {
        using var server = new TestServer();
        var file = server.ClientFile("GarlaRia.exe", "new launcher");
        // Version 99.0.0 is newer than the app; the upper-case hash shows the comparison ignores
        // case.
        var launcher = new LauncherInfo { Version = "99.0.0", Url = server.Url + "files/GarlaRia.exe", Sha256 = file.Sha256.ToUpperInvariant() };
        server.WriteJson("config.json", new LauncherConfig { Launcher = launcher, Client = { ManifestUrl = server.Url + "manifest.json" } });
        Environment.SetEnvironmentVariable("GARLARIA_CONFIG_URLS", server.Url + "config.json");
        var config = await ConfigService.LoadAsync();

        Assert.True(LauncherUpdater.IsUpdateAvailable(config!.Launcher));
        var path = await LauncherUpdater.DownloadAsync(config.Launcher, default);
        Assert.Equal("new launcher", File.ReadAllText(path));

        launcher.Sha256 = new string('0', 64);
        // A mismatched download is deleted, so the file from the earlier successful run no longer
        // exists at the same path.
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdater.DownloadAsync(launcher, default));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void OffersNoUpdateForTheSameOrAnUnreadableVersionOrWithoutUrl()
    {
        // Same version as the app, unparsable version, and no URL: each offers nothing.
        Assert.False(LauncherUpdater.IsUpdateAvailable(new LauncherInfo { Version = AppInfo.Version.ToString(), Url = "http://localhost/l.exe" }));
        Assert.False(LauncherUpdater.IsUpdateAvailable(new LauncherInfo { Version = "latest", Url = "http://localhost/l.exe" }));
        Assert.False(LauncherUpdater.IsUpdateAvailable(new LauncherInfo { Version = "99.0.0" }));
    }

    [Fact]
    public void SetLanguageRelabelsInEnglish()
    {
        int raised = 0;
        Action handler = () => raised++;
        AppStrings.LanguageChanged += handler;
        try
        {
            AppStrings.SetLanguage(false);
            // One switch raises the event once.
            Assert.Equal(1, raised);
            Assert.Equal("Verify files", AppStrings.Verify);
            Assert.Equal("The launcher is up to date (v1.0.0).", AppStrings.LauncherUpToDate("1.0.0"));
        }
        finally
        {
            AppStrings.LanguageChanged -= handler;
            // Detaches the handler and switches back to Spanish so the shared static state does
            // not carry over into other tests.
            AppStrings.SetLanguage(true);
        }
    }
}
