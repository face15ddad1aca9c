/*
 * Exercises the client installer against a local test server: a first install, repair of a changed
 * file, removal of an obsolete one, the choice between a full zip and single files, rejection of a
 * file with a bad hash or a path outside the client folder, launching with the login URL, and
 * graphics settings in config.ini. Each test builds a manifest with TestServer, then checks a plan
 * with CheckAsync and applies it with ApplyAsync, as the Check and Apply helpers do.
 */
using System.IO.Compression;
using GarlaRia.Models;
using GarlaRia.Services;
using Xunit;

namespace GarlaRia.Tests;

public class ClientManagerTests
{
    /// <summary>
    /// A Progress with no handler, so reports are simply dropped.
    /// </summary>
    private static readonly IProgress<(double, string)> Progress = new Progress<(double, string)>();

    private static Task<ClientManager.UpdatePlan> Check(ClientInfo client) => ClientManager.CheckAsync(client, Progress, default);

    /// <summary>
    /// Checks first and applies that fresh plan, as the window does between its two steps.
    /// </summary>
    private static async Task Apply(ClientInfo client) => await ClientManager.ApplyAsync(client, await Check(client), Progress, default);

    private static string Local(string relative) => Path.Combine(ClientManager.ClientDir, relative);

    [Fact]
    public async Task InstallsTheConfiguredClientThenIsUpToDate()
    {
        using var server = new TestServer();
        var client = server.Client("1", server.ClientFile("HTC.exe", "exe"), server.ClientFile("data/my file.dat", "data"));
        server.WriteJson("config.json", new LauncherConfig { Client = client });
        // Points ConfigService at the served config so the client is taken as the loader returns
        // it.
        Environment.SetEnvironmentVariable("GARLARIA_CONFIG_URLS", server.Url + "config.json");
        client = (await ConfigService.LoadAsync())!.Client;

        var plan = await Check(client);
        // Both files are missing from an empty client folder, and the client does not count as
        // installed.
        Assert.Equal(2, plan.Missing.Count);
        Assert.False(ClientManager.IsInstalled(client));

        await ClientManager.ApplyAsync(client, plan, Progress, default);
        Assert.True((await Check(client)).UpToDate);
        Assert.True(ClientManager.IsInstalled(client));
        // The space and the subfolder show the name survives the round trip; TestServer unescapes
        // request paths.
        Assert.Equal("data", File.ReadAllText(Local("data/my file.dat")));
    }

    [Fact]
    public async Task RepairsAChangedFileAndRemovesAnObsoleteOne()
    {
        using var server = new TestServer();
        var exe = server.ClientFile("HTC.exe", "exe");
        var client = server.Client("1", exe, server.ClientFile("old.dat", "old"));
        await Apply(client);

        // The same three bytes as "exe", so only the content differs, yet the plan below still
        // lists the file.
        File.WriteAllText(Local("HTC.exe"), "xxx"); // same size, other content
        // Rewrites manifest.json at the URL the client already points to, so the returned client
        // is not needed.
        server.Client("2", exe);
        var plan = await Check(client);
        Assert.Equal("HTC.exe", Assert.Single(plan.Missing).Path);
        Assert.Equal("old.dat", Assert.Single(plan.Obsolete));

        await ClientManager.ApplyAsync(client, plan, Progress, default);
        Assert.Equal("exe", File.ReadAllText(Local("HTC.exe")));
        Assert.False(File.Exists(Local("old.dat")));
        Assert.Equal("2", ClientManager.LoadState().Version);
    }

    [Fact]
    public async Task UsesTheFullZipOnlyWhenMoreThanHalfTheFilesAreMissing()
    {
        using var server = new TestServer();
        await Apply(server.Client("0", server.ClientFile("old.dat", "old")));
        // Clears the served files so the version 1 manifest lists only the new files.
        Directory.Delete(Path.Combine(server.Root, "files"), true); // version 1 drops old.dat
        var client = server.Client("1", server.ClientFile("HTC.exe", "exe"), server.ClientFile("data/a.dat", "a"), server.ClientFile("data/b.dat", "b"));
        client.FullUrl = server.Url + "full.zip";
        ZipFile.CreateFromDirectory(Path.Combine(server.Root, "files"), Path.Combine(server.Root, "full.zip"));
        // The files now exist only inside full.zip, so installing all three missing files must go
        // through the zip.
        Directory.Delete(Path.Combine(server.Root, "files"), true); // only the zip can deliver them
        await Apply(client);
        Assert.True((await Check(client)).UpToDate);
        Assert.False(File.Exists(Local("old.dat")));

        // One file of three: downloaded alone, without the zip.
        File.Delete(Path.Combine(server.Root, "full.zip"));
        // Only data/a.dat is served again and the zip is gone: one missing file of three is not
        // more than half, so it must arrive on its own.
        server.ClientFile("data/a.dat", "a");
        File.WriteAllText(Local("data/a.dat"), "x");
        await Apply(client);
        Assert.Equal("a", File.ReadAllText(Local("data/a.dat")));
    }

    [Fact]
    public async Task AFileWhoseHashNeverMatchesFailsAndKeepsTheVersion()
    {
        using var server = new TestServer();
        var exe = server.ClientFile("HTC.exe", "exe");
        var client = server.Client("1", exe);
        await Apply(client);

        var bad = server.ClientFile("data.dat", "data");
        // Gives the manifest a hash that the served content is expected never to match.
        bad.Sha256 = new string('0', 64);
        server.Client("2", exe, bad);
        var plan = await Check(client);
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientManager.ApplyAsync(client, plan, Progress, default));
        // The failed apply leaves the recorded version at 1 and writes no data.dat.
        Assert.Equal("1", ClientManager.LoadState().Version);
        Assert.False(File.Exists(Local("data.dat")));
    }

    [Fact]
    public async Task RefusesAManifestPathOutsideTheClientFolder()
    {
        using var server = new TestServer();
        var client = server.Client("1", new ManifestFile { Path = "../HTC.exe", Size = 1, Sha256 = "00" });
        // The path leaving the client folder is refused at check time, before anything is
        // downloaded.
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(client));
    }

    [Fact]
    public async Task LaunchStartsTheClientWithTheLoginUrlAsOneArgument()
    {
        using var server = new TestServer();
        Directory.CreateDirectory(ClientManager.ClientDir);
        // The script writes each argument on its own line to a temp file, then renames it, so the
        // poll below never reads a half-written file.
        File.WriteAllText(Local("HTC.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n");
        // Needs a Unix host, where the script can run as HTC.exe.
        File.SetUnixFileMode(Local("HTC.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        ClientManager.Launch(new ClientInfo { LoginUrl = "http://localhost/login?a=1 b" });
        // Polls at most 100 times, 100 ms apart, about 10 seconds in all.
        for (int i = 0; i < 100 && !File.Exists(Local("args.txt")); i++) await Task.Delay(100);
        // A single line proves the URL with its space arrives as one argument.
        Assert.Equal("--login-url=http://localhost/login?a=1 b\n", File.ReadAllText(Local("args.txt")));
    }

    [Fact]
    public void GraphicsModeIsReadFromAndWrittenToConfigIni()
    {
        using var server = new TestServer();
        Directory.CreateDirectory(ClientManager.ClientDir);
        // With no config.ini present, Read reports OpenGL.
        Assert.Equal(GraphicsConfig.OpenGl, GraphicsConfig.Read());

        var ini = Local("config.ini");
        File.WriteAllLines(ini, new[] { "[window]", "width = 800", "[graphics]", "vsync = 1" });
        GraphicsConfig.Write(GraphicsConfig.Vulkan);
        // The setting goes into the existing [graphics] section without touching the other lines.
        Assert.Equal(new[] { "[window]", "width = 800", "[graphics]", "renderBackend = vulkan", "vsync = 1" }, File.ReadAllLines(ini));
        Assert.Equal(GraphicsConfig.Vulkan, GraphicsConfig.Read());

        GraphicsConfig.Write(GraphicsConfig.OpenGl);
        // Still five lines: switching back replaces the entry rather than adding one.
        Assert.Equal(5, File.ReadAllLines(ini).Length);
        Assert.Equal(GraphicsConfig.OpenGl, GraphicsConfig.Read());
    }
}
