/*
 * Keeps a local client folder in line with a server manifest and starts the client from it.
 * CheckAsync fetches the manifest and compares each listed file by size and SHA-256. It reuses
 * cached size, timestamp and hash from installed.json to skip rehashing, then returns an
 * UpdatePlan. ApplyAsync takes that plan, optionally pulls a full zip first, downloads the missing
 * files in parallel, deletes obsolete ones and records the manifest version. Both methods read and
 * rewrite the same installed.json, so a check must come before an apply.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using GarlaRia.Models;
using Newtonsoft.Json;

namespace GarlaRia.Services;

public static class ClientManager
{
    /// <summary>
    /// Cap on simultaneous file downloads, enforced by the semaphore in ApplyAsync.
    /// </summary>
    private const int ParallelDownloads = 6;
    private const int MaxRetries = 3;

    public static readonly string ClientDir = Path.Combine(ConfigService.DataDir, "HTC");
    /// <summary>
    /// Holds the installed version plus size, write time and hash per file path.
    /// </summary>
    private static readonly string StatePath = Path.Combine(ConfigService.DataDir, "installed.json");
    private static readonly string TempDir = Path.Combine(ConfigService.DataDir, "download.tmp");

    /// <summary>
    /// A missing or unreadable state file gives an empty state, so the next check hashes every file
    /// again.
    /// </summary>
    public static InstalledState LoadState()
    {
        try
        {
            if (File.Exists(StatePath))
                return JsonConvert.DeserializeObject<InstalledState>(File.ReadAllText(StatePath)) ?? new();
        }
        catch (Exception ex) { ConfigService.Log("installed.json unreadable: " + ex.Message); }
        return new InstalledState();
    }

    /// <summary>
    /// Writing to a sibling .tmp and moving it over the real file leaves the previous
    /// installed.json whole if the write is interrupted.
    /// </summary>
    private static void SaveState(InstalledState state)
    {
        Directory.CreateDirectory(ConfigService.DataDir);
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(state));
        File.Move(tmp, StatePath, overwrite: true);
    }

    /// <summary>
    /// Needs both the executable and a recorded version; the version is only set when a check finds
    /// nothing missing or an apply completes.
    /// </summary>
    public static bool IsInstalled(ClientInfo client)
        => File.Exists(Path.Combine(ClientDir, client.Exe)) && !string.IsNullOrEmpty(LoadState().Version);

    /// <summary>
    /// Processes are matched by executable name, but only those running from under ClientDir count.
    /// If a process's module path can't be read, it is assumed to be the client.
    /// </summary>
    public static bool IsRunning(ClientInfo client)
    {
        var name = Path.GetFileNameWithoutExtension(client.Exe);
        foreach (var p in Process.GetProcessesByName(name))
        {
            try { if (p.MainModule?.FileName?.StartsWith(ClientDir, StringComparison.OrdinalIgnoreCase) == true) return true; }
            catch { return true; }
        }
        return false;
    }

    /// <summary>
    /// Manifest paths use '/', so "data/a.pak" becomes ClientDir\data\a.pak on Windows.
    /// </summary>
    private static string LocalPath(string relative) => Path.Combine(ClientDir, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Each segment is escaped on its own so the slashes survive: "my maps/a b.pak" becomes
    /// ".../my%20maps/a%20b.pak". A trailing slash on FilesUrl is trimmed to avoid "//".
    /// </summary>
    private static string FileUrl(ClientInfo client, string relative)
        => client.FilesUrl.TrimEnd('/') + "/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// Missing lists files that failed the size or hash check, and Bytes is their total size.
    /// Obsolete lists tracked paths the manifest no longer has.
    /// </summary>
    public record UpdatePlan(ClientManifest Manifest, List<ManifestFile> Missing, List<string> Obsolete, long Bytes)
    {
        public bool UpToDate => Missing.Count == 0 && Obsolete.Count == 0;
    }

    /// <summary>
    /// The timestamp query makes every request URL distinct so no cache returns an old manifest.
    /// Paths containing ".." or rooted paths are rejected, so no entry can point outside ClientDir.
    /// </summary>
    public static async Task<ClientManifest> DownloadManifestAsync(ClientInfo client, CancellationToken ct)
    {
        using var http = Http.Create(TimeSpan.FromSeconds(30));
        var json = await http.GetStringAsync($"{client.ManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", ct);
        var m = JsonConvert.DeserializeObject<ClientManifest>(json) ?? throw new InvalidDataException("empty manifest");
        if (m.Files.Count == 0) throw new InvalidDataException("manifest without files");
        foreach (var f in m.Files)
            if (f.Path.Contains("..") || Path.IsPathRooted(f.Path))
                throw new InvalidDataException("invalid path in manifest: " + f.Path);
        return m;
    }

    public static async Task<UpdatePlan> CheckAsync(ClientInfo client, IProgress<(double, string)> progress, CancellationToken ct)
    {
        progress.Report((0, AppStrings.Checking));
        var manifest = await DownloadManifestAsync(client, ct);
        var state = LoadState();
        // Starts from an empty file table, so entries for files that failed the check drop out of
        // the saved state; obsolete ones are carried over until ApplyAsync deletes them.
        var newState = new InstalledState { Version = state.Version };

        var missing = new List<ManifestFile>();
        long bytes = 0;
        int done = 0;
        // Stat + hash of a big client on the UI thread would freeze the launcher;
        // run it on a thread pool worker.
        await Task.Run(() =>
        {
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var path = LocalPath(f.Path);
                var fi = new FileInfo(path);
                bool ok = false;
                // A size mismatch marks the file missing without spending time on a hash.
                if (fi.Exists && fi.Length == f.Size)
                {
                    long mt = fi.LastWriteTimeUtc.Ticks;
                    // The cached entry is trusted only if size, write time in ticks and expected
                    // hash all match, so a new hash in the manifest forces a rehash.
                    if (state.Files.TryGetValue(f.Path, out var cached) && cached.Size == f.Size
                        && cached.MTime == mt && cached.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                        ok = true; // cached as already checked, it hasn't changed since
                    else if (Sha256Of(path).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                        ok = true;

                    if (ok) newState.Files[f.Path] = new InstalledFile { Size = f.Size, MTime = mt, Sha256 = f.Sha256 };
                }
                if (!ok) { missing.Add(f); bytes += f.Size; }

                // Reports every 200 files, e.g. 400 of 1000 checked gives 0.4.
                if (++done % 200 == 0) progress.Report((done / (double)manifest.Files.Count, $"{AppStrings.Checking} {done}/{manifest.Files.Count}"));
            }
        }, ct);

        var wanted = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Paths are compared case-insensitively, and only obsolete files still on disk are listed.
        var obsolete = state.Files.Keys.Where(p => !wanted.Contains(p) && File.Exists(LocalPath(p))).ToList();
        foreach (var p in obsolete) newState.Files[p] = state.Files[p];

        // Mark up to date even if obsolete files remain, since they don't stop the client from playing.
        if (missing.Count == 0) newState.Version = manifest.Version;

        // Saved even though nothing was downloaded, so the hashes just computed spare the next
        // check.
        SaveState(newState);
        return new UpdatePlan(manifest, missing, obsolete, bytes);
    }

    public static async Task ApplyAsync(ClientInfo client, UpdatePlan plan, IProgress<(double, string)> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(ClientDir);
        Directory.CreateDirectory(TempDir);

        // Server-side zip offered when the difference is big: one stream instead of hundreds of tiny files.
        if (plan.Missing.Count > plan.Manifest.Files.Count / 2 && !string.IsNullOrEmpty(client.FullUrl))
        {
            await DownloadAndExtractFullAsync(client, progress, ct);
            // Re-stat so what's already unpacked isn't downloaded again.
            plan = await CheckAsync(client, progress, ct);
        }

        var state = LoadState();
        // The floor of 1 avoids dividing by zero when the plan only has obsolete files to delete.
        long total = Math.Max(1, plan.Bytes);
        long received = 0;
        int filesDone = 0;
        // Every download task starts at once; the semaphore lets six proceed and the rest wait.
        var gate = new SemaphoreSlim(ParallelDownloads);
        var http = Http.Create(TimeSpan.FromMinutes(10));

        // received is read through Interlocked because byte callbacks arrive from several tasks at
        // once; the fraction is capped at 1.0.
        void Tick(string name)
            => progress.Report((Math.Min(1.0, Interlocked.Read(ref received) / (double)total),
                $"{AppStrings.Downloading} {filesDone}/{plan.Missing.Count} · {FormatMb(Interlocked.Read(ref received))} / {FormatMb(total)}"));

        try
        {
            // Guards state.Files and filesDone, which the concurrent DownloadOne calls all update.
            var stateLock = new object();

            async Task DownloadOne(ManifestFile f)
            {
                await gate.WaitAsync(ct);
                try
                {
                    await DownloadFileAsync(http, client, f, b =>
                    {
                        Interlocked.Add(ref received, b);
                        Tick(f.Path);
                    }, ct);

                    // The write time is taken after the file is moved into place, so the next
                    // CheckAsync hits the cache and skips hashing it.
                    var fi = new FileInfo(LocalPath(f.Path));
                    lock (stateLock)
                    {
                        state.Files[f.Path] = new InstalledFile { Size = f.Size, MTime = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256 };
                        filesDone++;
                    }
                    Tick(f.Path);
                }
                finally { gate.Release(); }
            }

            var tasks = plan.Missing.Select(DownloadOne).ToList();
            // If any download fails, its exception surfaces after WhenAll ends. Obsolete deletion
            // and the version update are then skipped, so the stored version does not advance.
            try { await Task.WhenAll(tasks); }
            finally { SaveState(state); } // save what did get downloaded, even if a download failed

            // A failed delete is only logged and its entry stays in state, so the next check lists
            // it as obsolete again.
            foreach (var p in plan.Obsolete)
                try { File.Delete(LocalPath(p)); state.Files.Remove(p); ConfigService.Log("removed obsolete file " + p); }
                catch (Exception ex) { ConfigService.Log("could not remove " + p + ": " + ex.Message); }

            state.Version = plan.Manifest.Version;
            SaveState(state);
            try { Directory.Delete(TempDir, true); } catch { }
            progress.Report((1, AppStrings.Installed));
        }
        finally { http.Dispose(); }
    }

    private static async Task DownloadFileAsync(HttpClient http, ClientInfo client, ManifestFile f, Action<long> onBytes, CancellationToken ct)
    {
        var target = LocalPath(f.Path);
        // A fresh random name per file keeps parallel downloads from sharing a temp file.
        var tmp = Path.Combine(TempDir, Guid.NewGuid().ToString("N"));

        for (int attempt = 1; ; attempt++)
        {
            long counted = 0;
            try
            {
                using (var response = await http.GetAsync(FileUrl(client, f.Path), HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    await using var src = await response.Content.ReadAsStreamAsync(ct);
                    await using var dst = File.Create(tmp);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await src.ReadAsync(buffer, ct)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                        counted += read;
                        onBytes(read);
                    }
                }

                // The hash is checked on the temp copy, so the target is replaced only by verified
                // data.
                if (!Sha256Of(tmp).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("checksum mismatch for " + f.Path);

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(tmp, target, overwrite: true);
                break; // success
            }
            catch (Exception ex) when (attempt < MaxRetries && ex is not OperationCanceledException)
            {
                onBytes(-counted); // this attempt counted for nothing, take it off the progress sum
                ConfigService.Log($"retry {attempt} {f.Path}: {ex.Message}");
                await Task.Delay(1000 * attempt, ct);
            }
            finally
            {
                // After a success the move has already taken the temp file; this removes leftovers
                // from failed attempts.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }

    private static async Task DownloadAndExtractFullAsync(ClientInfo client, IProgress<(double, string)> progress, CancellationToken ct)
    {
        var zipPath = Path.Combine(TempDir, "client-full.zip");
        using (var http = Http.Create(TimeSpan.FromHours(2)))
        using (var response = await http.GetAsync(client.FullUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? -1;
            await using var src = await response.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(zipPath);
            var buffer = new byte[256 * 1024];
            long received = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                // Download fills the first 90% of the bar, e.g. 50 of 100 MB gives 0.45; with no
                // Content-Length it stays at 0.1.
                double p = total > 0 ? received / (double)total * 0.9 : 0.1;
                progress.Report((p, AppStrings.Downloading + " " + FormatMb(received) + (total > 0 ? " / " + FormatMb(total) : "")));
            }
        }

        progress.Report((0.9, AppStrings.Extracting));
        await Task.Run(() =>
        {
            using var zip = ZipFile.OpenRead(zipPath);
            // The trailing separator keeps a sibling folder such as "HTC2" from passing the prefix
            // check below.
            var baseDir = Path.GetFullPath(ClientDir) + Path.DirectorySeparatorChar;
            int done = 0;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var dest = Path.GetFullPath(Path.Combine(ClientDir, entry.FullName));
                if (!dest.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip
                // Entries with an empty Name are directory entries, so only the folder is created.
                if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
                // Extraction fills the last 10%, e.g. 500 of 1000 entries gives 0.95.
                if (++done % 250 == 0) progress.Report((0.9 + 0.1 * done / zip.Entries.Count, $"{AppStrings.Extracting} {done}/{zip.Entries.Count}"));
            }
        }, ct);
        try { File.Delete(zipPath); } catch { }
    }

    /// <summary>
    /// Returns lowercase hex read through a 64 KiB buffer; FileShare.Read lets other readers keep
    /// the file open.
    /// </summary>
    public static string Sha256Of(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// 1572864 bytes gives "1.5 MB".
    /// </summary>
    private static string FormatMb(long bytes) => $"{bytes / 1024.0 / 1024.0:0.0} MB";

    /// <summary>
    /// The working directory is ClientDir so the client resolves relative files there. ArgumentList
    /// passes the login URL as a single argument and handles its quoting.
    /// </summary>
    public static void Launch(ClientInfo client)
    {
        var exe = Path.Combine(ClientDir, client.Exe);
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = ClientDir,
            UseShellExecute = false,
        };
        if (!string.IsNullOrEmpty(client.LoginUrl))
            psi.ArgumentList.Add("--login-url=" + client.LoginUrl);
        Process.Start(psi);
    }

    public static void OpenFolder()
    {
        if (Directory.Exists(ClientDir))
            Process.Start("explorer.exe", ClientDir);
    }
}
