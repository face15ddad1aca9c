using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using GarlaRia.Models;
using GarlaRia.Services;
using Newtonsoft.Json;

// The services keep their state in one data folder and read one environment variable.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaRia.Tests;

/// <summary>Serves the files that a test writes under Root on 127.0.0.1, and empties the data folder.</summary>
public sealed class TestServer : IDisposable
{
    /// <summary>LocalApplicationData follows XDG_DATA_HOME, which must exist before ConfigService is touched.</summary>
    [ModuleInitializer]
    internal static void UseTempDataFolder()
    {
        var dir = Directory.CreateTempSubdirectory("garlaria-data").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    private readonly HttpListener listener = new();
    public string Root { get; } = Directory.CreateTempSubdirectory("garlaria-www").FullName;
    public string Url { get; }

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(Serve);
        if (Directory.Exists(ConfigService.DataDir)) Directory.Delete(ConfigService.DataDir, true);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            var path = Path.Combine(Root, Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(path)) await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public void WriteJson(string relative, object value) => Write(relative, JsonConvert.SerializeObject(value));

    /// <summary>Writes a client file under files/ and returns its manifest entry.</summary>
    public ManifestFile ClientFile(string relative, string text)
    {
        Write("files/" + relative, text);
        var path = Path.Combine(Root, "files", relative);
        return new ManifestFile { Path = relative, Size = new FileInfo(path).Length, Sha256 = ClientManager.Sha256Of(path) };
    }

    /// <summary>Serves a manifest of these files and returns a client that points at it.</summary>
    public ClientInfo Client(string version, params ManifestFile[] files)
    {
        WriteJson("manifest.json", new ClientManifest { Version = version, Files = files.ToList() });
        return new ClientInfo { ManifestUrl = Url + "manifest.json", FilesUrl = Url + "files/" };
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(Root, true);
    }
}
