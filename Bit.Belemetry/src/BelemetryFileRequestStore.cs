using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// On-disk persistence for the client request queue. One file per request in
/// a service-scoped folder; each file holds the request as a single JSON
/// object. Headers are never written to disk.
/// </summary>
internal sealed class BelemetryFileRequestStore : IBelemetryRequestStore
{
    /// <summary>
    /// Pattern filters in LoadAsync, DeleteAsync, ClearAsync and eviction use this extension, so
    /// leftover ".tmp" files are never loaded, counted or cleared.
    /// </summary>
    private const string FileExtension = ".blmreq";

    private readonly string _directory;
    private readonly long _maxBytes;
    private readonly TimeSpan _maxAge;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>The default folder: <c>%LOCALAPPDATA%</c> when available, otherwise the temp folder.</summary>
    public static string DefaultDirectory(string serviceName)
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrEmpty(folder)) folder = Path.GetTempPath();
        // Each invalid file-name character becomes '_', so the service name stays a single path
        // segment; distinct names can map to the same folder.
        var safeName = string.Concat(serviceName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(folder, "bit-belemetry", safeName);
    }

    public BelemetryFileRequestStore(string directory, long maxBytes, TimeSpan maxAge)
    {
        _directory = directory;
        // The cap is never below 64 KiB, even for zero or negative input.
        _maxBytes = Math.Max(64 * 1024, maxBytes);
        _maxAge = maxAge;
    }

    /// <summary>
    /// Persists the request as a file named by its time and id, so the file
    /// names sort in submission order. Time is a unix timestamp in milliseconds.
    /// </summary>
    public async ValueTask SaveAsync(BelemetryHttpRequest request, CancellationToken cancellationToken)
    {
        // Every save holds the lock, so eviction never races another save, load or delete in this
        // store.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(_directory);
            // time + id = file sort order; written to a temp file first, then moved into place.
            var path = PathOf(request);
            var temp = path + ".tmp";
            await using (var stream = File.Create(temp))
                await JsonSerializer.SerializeAsync(stream, request.WithoutHeaders(), BelemetryJsonContext.Default.BelemetryHttpRequest, cancellationToken);
            // Readers enumerate only the final extension, so a half-written file is never seen;
            // overwrite lets a re-save of the same time and id replace the older copy.
            File.Move(temp, path, overwrite: true);
            EvictOverLimit();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Synchronous persist + evict for the final page flush — at
    /// dispose/unload there is no await-friendly window. <paramref name="keep"/>
    /// and the saved request itself are exempt from eviction.
    /// </summary>
    public bool SaveNow(BelemetryHttpRequest request, IReadOnlyCollection<BelemetryHttpRequest> keep)
    {
        // Runs without the lock, because an async wait is not possible here.
        Directory.CreateDirectory(_directory);
        // time + id = file sort order, same as the async path.
        var path = PathOf(request);
        var temp = path + ".tmp";
        using (var stream = File.Create(temp))
            JsonSerializer.Serialize(stream, request.WithoutHeaders(), BelemetryJsonContext.Default.BelemetryHttpRequest);
        File.Move(temp, path, overwrite: true);
        try
        {
            // Exempt names are computed the same way as on disk, so a pinned request matches its
            // file only if its Time and Id are unchanged.
            var keepSet = new HashSet<string>(keep.Select(FileName), StringComparer.Ordinal) { FileName(request) };
            return EvictOverLimit(keepSet);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>Synchronous remove-first-ack for the final page flush.</summary>
    public void DeleteNow(BelemetryHttpRequest request) => TryDelete(PathOf(request));

    private string PathOf(BelemetryHttpRequest request) => Path.Combine(_directory, FileName(request));

    private static string FileName(BelemetryHttpRequest request)
        => request.Time.ToString("D15") + "-" + request.Id + FileExtension;

    public async ValueTask<IReadOnlyList<BelemetryHttpRequest>> LoadAsync(int max, CancellationToken cancellationToken)
    {
        var result = new List<BelemetryHttpRequest>();
        // Checked before taking the lock, so a missing folder returns an empty list without
        // waiting.
        if (!Directory.Exists(_directory)) return result;
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var oldest = DateTimeOffset.UtcNow - _maxAge;
            // Lexicographic order is submission order: the leading unix
            // timestamp, then the request id.
            foreach (var file in Directory.EnumerateFiles(_directory, "*" + FileExtension).Order(StringComparer.Ordinal))
            {
                // Counts only kept requests; expired or corrupt files skipped along the way do not
                // use up the limit.
                if (result.Count >= max) break;
                try
                {
                    await using var stream = File.OpenRead(file);
                    var request = await JsonSerializer.DeserializeAsync(stream, BelemetryJsonContext.Default.BelemetryHttpRequest, cancellationToken);
                    // Windows refuses to delete an open file, so the stream must close before
                    // File.Delete below.
                    stream.Close(); // release the file before deleting it
                    if (request is null || DateTimeOffset.FromUnixTimeMilliseconds(request.Time) < oldest)
                    {
                        File.Delete(file);
                        continue;
                    }
                    // Cleared even if a file holds headers, so loaded requests never carry them.
                    request.Headers = null; // stored requests carry no headers
                    result.Add(request);
                }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
                {
                    // The catch also covers a failed delete of an expired file; it is retried
                    // here.
                    TryDelete(file); // corrupted or unreadable — drop it
                }
            }
        }
        finally
        {
            _lock.Release();
        }
        return result;
    }

    /// <summary>Remove-first-ack: the caller deletes a file the moment a batch
    /// carrying its id has been accepted, before sending the next one.</summary>
    public async ValueTask DeleteAsync(string id, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_directory)) return;
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Matches any time prefix, so every stored copy with this id is removed; an id
            // containing wildcard characters would widen the match.
            foreach (var file in Directory.EnumerateFiles(_directory, "*-" + id + FileExtension))
                TryDelete(file);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async ValueTask ClearAsync()
    {
        if (!Directory.Exists(_directory)) return;
        // Takes no token, so clearing always waits for the lock.
        await _lock.WaitAsync();
        try
        {
            foreach (var file in Directory.EnumerateFiles(_directory, "*" + FileExtension))
                TryDelete(file);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Removes the OLDEST requests while the total size is over the cap.
    /// <paramref name="keep"/> files are exempt; returns whether the cap was
    /// actually met (false = pinned rows keep the cache over cap).
    /// </summary>
    private bool EvictOverLimit(IReadOnlySet<string>? keep = null)
    {
        // Files are listed while the new file is included, so a single request larger than the cap
        // evicts everything older before it.
        var files = new DirectoryInfo(_directory).GetFiles("*" + FileExtension).OrderBy(f => f.Name, StringComparer.Ordinal).ToList(); // name asc = oldest first
        var size = files.Sum(f => f.Length);
        foreach (var file in files)
        {
            if (size <= _maxBytes) break;
            // Pinned files stay counted in size, so later, newer files may be evicted in their
            // place.
            if (keep?.Contains(file.Name) == true) continue; // re-queued by this save: must survive it
            size -= file.Length;
            TryDelete(file.FullName);
        }
        return size <= _maxBytes; // an over-cap file pinned by `keep` keeps the cache over cap
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { /* best-effort */ }
    }
}
