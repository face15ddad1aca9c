/*
 * Loads the launcher configuration by trying each config URL in turn and caching the first valid
 * response on disk. It falls back to that cache when every URL fails. It also owns the data folder
 * and an append-only log that other services write to.
 */
using System.IO;
using System.Net.Http;
using GarlaRia.Models;
using Newtonsoft.Json;

namespace GarlaRia.Services;

public static class ConfigService
{
    private static readonly string[] ConfigUrls =
    {
        "https://config.example/launcher/config.json",
        "https://mirror.example/launcher/config.json",
    };

    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarlaRia");

    private static readonly string CachePath = Path.Combine(DataDir, "config.cache.json");
    private static readonly string LogPath = Path.Combine(DataDir, "launcher.log");

    public static bool LoadedFromCache { get; private set; }

    public static async Task<LauncherConfig?> LoadAsync()
    {
        LoadedFromCache = false;
        using var http = Http.Create(TimeSpan.FromSeconds(12));

        // GARLARIA_CONFIG_URLS (URLs separated by ';') replaces the built-in list, e.g. to use a local server.
        var urls = Environment.GetEnvironmentVariable("GARLARIA_CONFIG_URLS")?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // If the variable is unset or holds only empty entries, the built-in list is used.
        foreach (var url in urls is { Length: > 0 } ? urls : ConfigUrls)
        {
            try
            {
                var json = await http.GetStringAsync($"{url}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
                var cfg = JsonConvert.DeserializeObject<LauncherConfig>(json);
                if (cfg?.Client == null || string.IsNullOrEmpty(cfg.Client.ManifestUrl))
                    throw new InvalidDataException("config without client.manifestUrl");

                Log("config OK from " + url);
                // The cache is written only after the config passed the manifestUrl check.
                TrySaveCache(json);
                return cfg;
            }
            catch (Exception ex)
            {
                Log($"config FAIL {url}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Reached only when every URL failed. LoadedFromCache tells callers the config may be
        // stale, and null means neither network nor cache produced one.
        try
        {
            if (File.Exists(CachePath))
            {
                LoadedFromCache = true;
                Log("config from local cache");
                return JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(CachePath));
            }
        }
        catch (Exception ex) { Log("cache FAIL: " + ex.Message); }
        return null;
    }

    private static void TrySaveCache(string json)
    {
        try { Directory.CreateDirectory(DataDir); File.WriteAllText(CachePath, json); }
        catch { }
    }

    /// <summary>
    /// Logging errors are swallowed so a log write can never break the caller.
    /// </summary>
    public static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
        }
        catch { }
    }
}
