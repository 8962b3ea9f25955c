/*
 * Keeps a local game folder matched to a remote manifest of file paths, sizes and SHA-256 hashes.
 * GetManifest downloads and checks the manifest, then records the base URL and game host; Probe
 * and Run both call it first. Run skips files whose size, hash and last-write time match a JSON
 * cache at the root and hashes the rest. Each mismatch downloads into a ".part" file with resume,
 * retries and a hash check before it replaces the target. Target and the directory walks refuse
 * paths outside the root and any reparse point, sharing checkedDirectories so each existing folder
 * is checked once per instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
namespace StoneAgeLauncher;

public sealed class Patcher : IDisposable
{
    public const string PublicHost = "";
    public const int Port = 12345;

    private readonly HttpClient http;
    private readonly string root;
    private readonly Action<ProgressInfo>? progress;
    private readonly string? testUrl;
    private readonly bool clientRelease;
    private readonly PatchTarget? target;
    /// <summary>
    /// Set by GetManifest only in client-release mode, as "ClientReleases/&lt;hash
    /// folder&gt;/&lt;executable&gt;" relative to root; otherwise it stays null.
    /// </summary>
    private string? releaseExecutable;
    /// <summary>
    /// Set only by a GetManifest call that passes every check, stored without a trailing slash; Run
    /// builds every download URL from it.
    /// </summary>
    private string? baseUrl;

    /// <summary>
    /// GetManifest replaces this with the target's GameHost or, when there is no target, the
    /// manifest URL's host.
    /// </summary>
    public string GameHost { get; private set; } = PublicHost;
    public string? ReleaseExecutable => releaseExecutable;
    /// <summary>
    /// ReusedFiles counts files trusted from the cache without reading them, HashedFiles counts
    /// files read in full for hashing, and CacheWrites counts rewrites of the cache file.
    /// </summary>
    public int ReusedFiles { get; private set; }
    public int HashedFiles { get; private set; }
    public int CacheWrites { get; private set; }

    /// <summary>
    /// Only stores its arguments and creates the HttpClient; the root folder may not exist yet.
    /// </summary>
    public Patcher(string root, Action<ProgressInfo>? progress, string? testUrl, bool clientRelease, PatchTarget? target)
    {
        // Normalized here so that Target's prefix test compares paths in one form.
        this.root = Path.GetFullPath(root);
        this.progress = progress;
        this.testUrl = testUrl;
        this.clientRelease = clientRelease;
        this.target = target;
        http = new HttpClient();
    }

    /// <summary>
    /// Returns the manifest's file count; like Run, it also sets baseUrl and GameHost on success.
    /// </summary>
    public async Task<int> Probe(CancellationToken cancel)
    {
        return (await GetManifest(cancel)).files.Length;
    }

    private async Task<Manifest> GetManifest(CancellationToken cancel)
    {
        // The single candidate is the test URL or, without one, the target's ResourceBaseUrl, so
        // one of the two must be set.
        var candidates = new[] { testUrl ?? target!.ResourceBaseUrl };
        foreach (var url in candidates)
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // The 12-second limit covers the whole manifest fetch, and linking keeps the
                // caller's cancellation in force.
                timeout.CancelAfter(TimeSpan.FromSeconds(12));

                using var response = await http.GetAsync(url.TrimEnd('/') + (clientRelease ? "/client-release.json" : "/manifest.json"), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var memory = new MemoryStream();
                var buffer = new byte[32768];
                int count;
                while ((count = await stream.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    // Checked before each write, so the buffer never grows past 16 MiB (16,777,216
                    // bytes).
                    if (memory.Length + count > 16 * 1024 * 1024) throw new PatchFailure("패치 목록이 너무 큽니다.");
                    await memory.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                }
                var manifest = JsonSerializer.Deserialize<Manifest>(memory.ToArray());
                // The format string must match the mode, and the file list must be non-empty.
                if (manifest is null || manifest.format != (clientRelease ? "sa-pc-client-v1" : "sa-pc-resources-v1") || manifest.files is not { Length: > 0 }) throw new PatchFailure("패치 목록 형식이 올바르지 않습니다.");
                if (clientRelease)
                {
                    var parts = manifest.files.Select(f => f.path.Split('/')).ToArray();
                    // Every path needs at least three segments: "ClientReleases", a 64-hex-digit
                    // folder, then the rest. All paths must share that folder, so a manifest
                    // describes exactly one release.
                    if (parts.Any(p => p.Length < 3 || p[0] != "ClientReleases" || p[1].Length != 64 || !p[1].All(Uri.IsHexDigit)) || parts.Select(p => p[1]).Distinct().Count() != 1) throw new PatchFailure("클라이언트 버전 경로가 올바르지 않습니다.");
                    var executable = target?.ExecutableName ?? "SAGuildShop.exe";
                    // For example, "SAGuildShop.exe" gives "SAGuildShop_Data".
                    var dataName = Path.GetFileNameWithoutExtension(executable) + "_Data";
                    releaseExecutable = "ClientReleases/" + parts[0][1] + "/" + executable;
                    var mono = manifest.files.Any(f => f.path.EndsWith("/" + dataName + "/Managed/Assembly-CSharp.dll", StringComparison.Ordinal));
                    var il2cpp = manifest.files.Any(f => f.path.EndsWith("/GameAssembly.dll", StringComparison.Ordinal)) && manifest.files.Any(f => f.path.EndsWith("/" + dataName + "/il2cpp_data/Metadata/global-metadata.dat", StringComparison.Ordinal));
                    // A release is accepted only if it lists the executable and either the Mono
                    // managed assembly or both IL2CPP files.
                    if (!manifest.files.Any(f => f.path == releaseExecutable) || !(mono || il2cpp)) throw new PatchFailure("클라이언트 구성 파일이 누락되었습니다.");
                }
                long size = 0;
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in manifest.files)
                {
                    // With checkLinks false, Target only checks the shape of the path and that it
                    // stays under root. One bad path therefore rejects the whole manifest before
                    // anything is written.
                    Target(file.path, false);
                    // Duplicates are compared without case, as Windows file names are.
                    if (!paths.Add(file.path) || file.bytes < 0 || file.sha256 is not { Length: 64 } || !file.sha256.All(Uri.IsHexDigit)) throw new PatchFailure("패치 목록에 잘못된 파일 정보가 있습니다.");
                    // checked makes an overflowing sum throw instead of wrapping.
                    checked { size += file.bytes; }
                }
                if (size != manifest.totalBytes) throw new PatchFailure("패치 크기 정보가 일치하지 않습니다.");
                // Reached only after every check, so a rejected manifest leaves baseUrl and
                // GameHost as they were.
                baseUrl = url.TrimEnd('/');
                GameHost = target?.GameHost ?? new Uri(url).Host;
                return manifest;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (PatchFailure) { throw; }
            catch { }
        }
        // Reached when the candidate failed with something other than PatchFailure or caller
        // cancellation, such as an HTTP error status, the 12-second timeout or unparsable JSON.
        throw new PatchFailure("패치 서버에 연결하지 못했습니다. 잠시 후 다시 시도해 주세요.");
    }

    /// <summary>
    /// Folders already found to exist as real folders. A walk stops at the first cached one because
    /// its ancestors were checked in the walk that added it.
    /// </summary>
    private readonly HashSet<string> checkedDirectories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a manifest path to an absolute path under root. It requires the mode's prefix and
    /// forward slashes only, with no colon. No segment may be empty, ".", "..", end in a dot or
    /// space, or hold an invalid file-name character; for example "SAOriginClient/a//b" fails on
    /// its empty segment.
    /// </summary>
    private string Target(string relative, bool checkLinks = true)
    {
        if (string.IsNullOrEmpty(relative) || !relative.StartsWith(clientRelease ? "ClientReleases/" : "SAOriginClient/", StringComparison.Ordinal) || relative.Contains('\\') || relative.Contains(':') || relative.Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new PatchFailure("안전하지 않은 패치 경로를 차단했습니다.");
        var path = Path.GetFullPath(Path.Combine(root, relative));
        // The appended separator stops a sibling folder such as "<root>2" from passing the prefix
        // test.
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new PatchFailure("잘못된 패치 경로입니다.");
        if (!checkLinks) return path;
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new PatchFailure("연결된 파일에는 패치를 설치할 수 없습니다.");
        // Walks from the file's folder up to and including root. Missing folders are not cached,
        // so they are checked again once they exist.
        for (var directory = Path.GetDirectoryName(path); directory is not null && directory.Length >= root.Length; directory = Path.GetDirectoryName(directory))
        {
            if (checkedDirectories.Contains(directory)) break;
            if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new PatchFailure("연결된 폴더에는 패치를 설치할 수 없습니다.");
            if (Directory.Exists(directory)) checkedDirectories.Add(directory);
        }
        return path;
    }

    private static async Task<bool> Valid(string path, PatchFile f, CancellationToken cancel)
    {
        // Size is compared first, so files of the wrong length cost no hashing.
        if (!File.Exists(path) || new FileInfo(path).Length != f.bytes) return false;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        // The comparison ignores case because Convert.ToHexString returns upper-case hex.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancel)).Equals(f.sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the manifest's file count once all files match. It returns 0 in client-release mode
    /// with repair set, or when the repair prompt is declined.
    /// </summary>
    public async Task<int> Run(bool repair, CancellationToken cancel)
    {
        var manifest = await GetManifest(cancel);
        var cachePath = Path.Combine(root, ".launcher.sha1");
        var cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(cachePath) && (File.GetAttributes(cachePath) & FileAttributes.ReparsePoint) == 0)
        {
            // Any read or parse error falls back to an empty cache, so a damaged cache only costs
            // rehashing.
            try { cache = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(await File.ReadAllTextAsync(cachePath, cancel), new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true }) ?? new(StringComparer.OrdinalIgnoreCase); }
            catch { cache = new(StringComparer.OrdinalIgnoreCase); }
        }
        // Drops entries for paths no longer in the manifest; the match here is ordinal, so a key
        // differing only in case is dropped.
        cache = cache.Where(p => manifest.files.Any(f => f.path == p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var dirtyEntries = 0;
        // Writes to a temp file and then replaces the cache, so an interrupted write leaves the
        // old cache whole.
        async Task WriteCacheIfNeeded()
        {
            if (dirtyEntries == 0) return;
            var temp = cachePath + ".tmp";
            foreach (var path in new[] { cachePath, temp })
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new PatchFailure("연결된 상태 파일은 사용할 수 없습니다.");
            // CancellationToken.None lets a write that has started finish even if the caller
            // cancels.
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(cache), CancellationToken.None);
            File.Move(temp, cachePath, true);
            dirtyEntries = 0;
            CacheWrites++;
        }
        // Repair skips hash reuse and checks every file. Client releases and a declined prompt
        // return 0 without syncing.
        // Under Mono the prompt is a form, which leaves a Windows Forms context on a pool thread
        // that no message loop serves; the caller's context comes back so later awaits resume.
        var context = SynchronizationContext.Current;
        try
        {
            if (repair && (clientRelease || MessageBox.Show("서버 파일과 같아질 때까지 게임 파일을 다시 동기화합니다.", "게임 복구", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)) return 0;
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        // Holds the files still to hash (repair) or download, with the FileInfo taken during
        // verification or null.
        var pending = new List<(PatchFile file, string target, FileInfo? info)>();
        for (var i = 0; i < manifest.files.Length; i++)
        {
            var file = manifest.files[i];
            progress?.Invoke(new("Verifying game files", i, manifest.files.Length, 0, manifest.totalBytes));
            var target = Target(file.path);
            for (var directory = Path.GetDirectoryName(target); directory is not null && directory.Length >= root.Length; directory = Path.GetDirectoryName(directory))
            {
                if (checkedDirectories.Contains(directory)) break;
                if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new PatchFailure("연결된 폴더에는 패치를 설치할 수 없습니다.");
                if (Directory.Exists(directory)) checkedDirectories.Add(directory);
            }
            // A reparse-point target is treated as missing, so it is never hashed here; the
            // download pass then throws on it.
            var info = File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0 ? new FileInfo(target) : null;
            if (repair)
            {
                pending.Add((file, target, info));
                continue;
            }
            // Fast path: same length, cached hash equal to the manifest hash, and same last-write
            // ticks, so the file is trusted unread.
            if (info?.Length == file.bytes
                && cache.TryGetValue(file.path, out var cached)
                && cached.sha256 == file.sha256
                && cached.ticks == info.LastWriteTimeUtc.Ticks)
            {
                ReusedFiles++;
                continue;
            }
            if (info is not null)
            {
                HashedFiles++;
                if (await Valid(target, file, cancel))
                {
                    // Refresh rereads the timestamp so the cache stores the current value.
                    info.Refresh();
                    cache[file.path] = new(file.sha256, info.LastWriteTimeUtc.Ticks);
                    dirtyEntries++;
                    // Flushing every 256 new entries keeps verification progress if a long run is
                    // interrupted.
                    if (dirtyEntries == 256) await WriteCacheIfNeeded();
                    continue;
                }
            }
            pending.Add((file, target, info));
        }
        // Write errors other than the link refusal are ignored, since the cache only saves
        // rehashing.
        try { await WriteCacheIfNeeded(); } catch (PatchFailure) { throw; } catch { }

        // Counts bytes over the pending files only, for progress reports.
        long done = 0;
        foreach (var (file, target, info) in pending)
        {
            cancel.ThrowIfCancellationRequested();
            if (repair)
            {
                HashedFiles++;
                // In repair mode an intact file adds its size to done and is not downloaded.
                if (await Valid(target, file, cancel)) { done += file.bytes; progress?.Invoke(new("Repairing", 0, pending.Count, done, manifest.totalBytes)); continue; }
            }
            // These checks repeat just before writing, because the disk may have changed since
            // verification.
            if (info is not null && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new PatchFailure("연결된 파일에는 패치를 설치할 수 없습니다.");
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new PatchFailure("연결된 파일에는 패치를 설치할 수 없습니다.");
            var partial = target + ".part";
            for (var directory = Path.GetDirectoryName(target); directory is not null && directory.Length >= root.Length; directory = Path.GetDirectoryName(directory))
            {
                if (checkedDirectories.Contains(directory)) break;
                if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new PatchFailure("연결된 폴더에는 패치를 설치할 수 없습니다.");
                if (Directory.Exists(directory)) checkedDirectories.Add(directory);
            }
            if (File.Exists(partial) && (File.GetAttributes(partial) & FileAttributes.ReparsePoint) != 0)
                throw new PatchFailure("연결된 임시 파일에는 패치를 설치할 수 없습니다.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var partialInfo = File.Exists(partial) ? new FileInfo(partial) : null;
            // A partial file larger than the target cannot be a prefix of it, and one as large has
            // nothing left to ask for, so either is discarded and the download restarts.
            if (partialInfo?.Length >= file.bytes) { File.Delete(partial); partialInfo = null; }
            // Resume offset; it is 0 when there is no usable partial file.
            long existing = partialInfo?.Length ?? 0;
            Exception? last = null;
            // Up to six attempts. A failed attempt waits 500 × 2^attempt ms: 500, 1000, 2000,
            // 4000, 8000, then 16000.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    // Only spaces are escaped in the path.
                    var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/" + file.path.Replace(" ", "%20"));
                    // Asks for "bytes=existing-", the rest of the file.
                    if (existing > 0) request.Headers.Range = new(existing, null);
                    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                    if (response.StatusCode is not HttpStatusCode.PartialContent and not HttpStatusCode.OK) throw new PatchFailure("패치 파일을 받지 못했습니다: " + file.path);
                    // A 200 reply carries the whole file, so writing restarts at 0.
                    var start = response.StatusCode == HttpStatusCode.PartialContent ? existing : 0;
                    if (response.StatusCode == HttpStatusCode.PartialContent && existing > 0 && response.Content.Headers.ContentRange?.From != existing)
                    {
                        // A 206 starting elsewhere than the partial length resets start to 0; the
                        // Content-Range check below then accepts it only if its range begins at
                        // byte 0.
                        start = 0;
                    }
                    // Content-Range must describe this file's full size and a consistent span
                    // starting at start, e.g. bytes 100-199/200 gives Length 200 and a body of
                    // 100 = 199 - 100 + 1 bytes.
                    if (response.Content.Headers.ContentRange is { Length: { } length } range && (length != file.bytes || range.From is null || range.To is null || response.Content.Headers.ContentLength != range.To - range.From + 1 || range.From.Value != start))
                        throw new PatchFailure("패치 서버가 예상과 다른 파일 조각을 보냈습니다.");
                    // A whole-file reply that states a length must state exactly the manifest
                    // size.
                    if (start == 0 && response.Content.Headers.ContentLength is { } contentLength && contentLength != file.bytes)
                        throw new PatchFailure("패치 서버가 예상과 다른 파일 크기를 보냈습니다.");
                    using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                    // Create truncates for a fresh start, and Append continues the partial file.
                    using var output = new FileStream(partial, start == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true);
                    var buffer = new byte[65536];
                    // Counting from start means sent equals the file size once the body is
                    // complete.
                    long sent = start;
                    while (true)
                    {
                        var read = await input.ReadAsync(buffer, timeout.Token);
                        if (read == 0) break;
                        // Each piece restarts the 30-second limit, so it cuts off a stalled download
                        // and not a slow one.
                        timeout.CancelAfter(TimeSpan.FromSeconds(30));
                        await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                        sent += read;
                        done += read;
                        progress?.Invoke(new(file.path, 0, pending.Count, done, manifest.totalBytes));
                    }
                    if (sent == file.bytes)
                    {
                        // Closed first so the handle is released before hashing and moving.
                        output.Close();
                        if (await Valid(partial, file, cancel))
                        {
                            File.Move(partial, target, true);
                            // The timestamp taken after the move is stored, so the next run's fast
                            // path matches this file.
                            cache[file.path] = new(file.sha256, new FileInfo(target).LastWriteTimeUtc.Ticks);
                            dirtyEntries++;
                            last = null;
                            break;
                        }
                        // A failed hash deletes the partial file, so the next attempt downloads
                        // from byte 0.
                        File.Delete(partial);
                        last = new PatchFailure("패치 파일 검증에 실패했습니다: " + file.path);
                    }
                    else last = new PatchFailure("패치 중 연결이 끊겼습니다. 다시 시도합니다.");
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
                catch (Exception e) { last = e; }
                // The next attempt resumes from whatever partial file remains.
                existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                await Task.Delay(500 * (1 << attempt), cancel);
            }
            // last is null only after a verified move, so any other outcome throws the last error
            // seen.
            if (last is not null) throw last;
        }

        // Every cache key must still be a manifest path before the cache is saved.
        if (cache.Keys.Any(p => !manifest.files.Any(f => f.path == p)))
            throw new PatchFailure("패치 중 파일 목록이 바뀌었습니다. 다시 시도해 주세요.");
        try { await WriteCacheIfNeeded(); } catch (PatchFailure) { throw; } catch { }
        // The final report gives the file and byte counts equal to their totals.
        progress?.Invoke(new("Game files are current", manifest.files.Length, manifest.files.Length, manifest.totalBytes, manifest.totalBytes));
        return manifest.files.Length;
    }

    public void Dispose() => http.Dispose();
}
