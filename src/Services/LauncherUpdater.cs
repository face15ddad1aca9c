using System.Diagnostics;
using System.IO;
using System.Net.Http;
using GarlaRia.Models;

namespace GarlaRia.Services;

/// <summary>Replaces the running launcher with the version that the remote config offers.</summary>
public static class LauncherUpdater
{
    /// <summary>
    /// An empty or unparsable version, or no url, offers nothing.
    /// </summary>
    public static bool IsUpdateAvailable(LauncherInfo launcher)
        => !string.IsNullOrEmpty(launcher.Url) && Version.TryParse(launcher.Version, out var v) && v > AppInfo.Version;

    /// <summary>Downloads, checks, swaps in and starts the new launcher; the caller then shuts the app down.</summary>
    public static async Task UpdateAsync(LauncherInfo launcher, CancellationToken ct)
        => SwapAndStart(await DownloadAsync(launcher, ct));

    /// <summary>
    /// Downloads launcher.url into the data folder and returns its path once its SHA-256 matches;
    /// a mismatch deletes the download and throws.
    /// </summary>
    public static async Task<string> DownloadAsync(LauncherInfo launcher, CancellationToken ct)
    {
        Directory.CreateDirectory(ConfigService.DataDir);
        var path = Path.Combine(ConfigService.DataDir, "launcher.new");
        ConfigService.Log("launcher update: downloading v" + launcher.Version + " from " + launcher.Url);
        using (var http = Http.Create(TimeSpan.FromMinutes(10)))
        using (var response = await http.GetAsync(launcher.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var src = await response.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);
            await src.CopyToAsync(dst, ct);
        }

        if (!ClientManager.Sha256Of(path).Equals(launcher.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            ConfigService.Log("launcher update: checksum mismatch");
            throw new InvalidDataException("checksum mismatch for the launcher update");
        }
        ConfigService.Log("launcher update: checksum OK");
        return path;
    }

    /// <summary>
    /// Windows lets a running exe be renamed: the running file moves aside to .old and the download
    /// takes its place.
    /// </summary>
    public static void SwapAndStart(string downloaded)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("unknown launcher path");
        File.Move(exe, exe + ".old", overwrite: true);
        ConfigService.Log("launcher update: moved " + exe + " to .old");
        File.Move(downloaded, exe);
        ConfigService.Log("launcher update: installed, restarting");
        Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = false });
    }
}
