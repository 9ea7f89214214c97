using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalraVex.Models;
namespace JalraVex.Services;

/// <summary>
/// Disk-cached async thumbnail generation with a bounded worker pool.
///
/// Two independent consistency rules:
///   PRIORITY — what the user is LOOKING AT jumps the queue. Assets at the
///   current scroll position are pushed to a LIFO priority stack that
///   workers drain before the whole-folder backlog.
///
///   MEMORY — decoded Bitmaps are held strongly by MediaAsset. A resident
///   set (LRU) caps total decoded bytes; anything evicted off the LRU gets
///   its Bitmap nulled and lazily redecodes from the disk cache when
///   scrolled back.
/// </summary>
public static class ThumbnailService
{
    /// <summary>
    /// Caps concurrent decodes and downloads across all workers, whatever queue fed them; every
    /// load path releases it in a finally.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(Environment.ProcessorCount);
    /// <summary>
    /// LIFO so the row scrolled to most recently is built first; stale rows sink below it.
    /// </summary>
    private static readonly ConcurrentStack<MediaAsset> Priority = new();
    private static readonly ConcurrentQueue<MediaAsset> Backlog = new();
    /// <summary>
    /// Dedup set: an asset can sit in both Priority and Backlog, so only the worker that wins
    /// TryAdd loads it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> InFlight = new();
    public static readonly string? FfmpegPath = ResolveFfmpeg();
    /// <summary>ffplay (shipped with ffmpeg), looked for where ffmpeg is.</summary>
    public static readonly string? FfplayPath = ResolveFfmpeg("ffplay");
    public static readonly string? ExifToolPath = ResolveExifTool();

    private static readonly string DefaultCacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalraVex", "thumbs");
    private static string? _cacheDir;

    // --- Resident bitmap LRU (memory cap) ---
    private sealed class ResNode
    {
        public MediaAsset Asset;
        public long Bytes;
        public ResNode(MediaAsset asset, long bytes) { Asset = asset; Bytes = bytes; }
    }
    /// <summary>
    /// Touched only on the UI thread, via AssignThumbAsync and EnforceMemoryCap's Post; Resident,
    /// ResidentIndex and _residentBytes must change together.
    /// </summary>
    private static readonly LinkedList<ResNode> Resident = new();                 // MRU at front
    private static readonly Dictionary<Guid, LinkedListNode<ResNode>> ResidentIndex = new();
    /// <summary>
    /// -1 means not yet read from settings; 0 or a negative setting resolves to 0, which disables
    /// the cap.
    /// </summary>
    private static long _memCapBytes = -1;   // resolved lazily from settings
    private static long _diskCapBytes = -1;

    // Pinned sets: rows realized by the grid and each viewer's current asset.
    private static readonly HashSet<Guid> GridVisible = new();
    /// <summary>
    /// Keyed by owner so two viewers on the same asset keep separate pins; clearing one leaves the
    /// other.
    /// </summary>
    private static readonly Dictionary<string, Guid> Focus = new(); // owner -> asset.Id
    private static long _residentBytes;

    /// <summary>
    /// Cached after the first read; call InvalidateCacheDir when the setting changes or paths keep
    /// pointing at the old folder.
    /// </summary>
    public static string CacheDir =>
        _cacheDir ??= SettingsService.Load().ThumbnailCacheDir is { Length: > 0 } custom
            ? custom
            : DefaultCacheDir;

    public static void InvalidateCacheDir() => _cacheDir = null;

    /// <summary>
    /// Replaces any previous folder's work. Each call starts new workers, which run until the token
    /// is cancelled, so callers should cancel the prior token first.
    /// </summary>
    public static void QueueFolder(IReadOnlyList<MediaAsset> assets, CancellationToken ct)
    {
        Priority.Clear();
        while (Backlog.TryDequeue(out _)) { }
        foreach (var a in assets) Backlog.Enqueue(a);

        // Example: 16 cores give 8, clamped to 6; 2 cores give 1, clamped to 2.
        var workers = Math.Clamp(Environment.ProcessorCount / 2, 2, 6);
        for (var i = 0; i < workers; i++) _ = Task.Run(() => PumpAsync(ct), ct);
    }

    /// <summary>A row became visible — jump ahead of the whole-folder backlog.</summary>
    public static void Prioritize(MediaAsset asset)
    {
        // Cheap pre-filter only; the worker rechecks both conditions before loading.
        if (asset.Thumbnail is not null || InFlight.ContainsKey(asset.Id)) return;
        Priority.Push(asset);
    }

    private static async Task PumpAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            MediaAsset? next = null;
            if (Priority.TryPop(out var prioritized)) next = prioritized;
            else if (Backlog.TryDequeue(out var queued)) next = queued;

            if (next is null)
            {
                // Idle workers poll every 200 ms rather than exit, so later Prioritize calls are
                // still served.
                try { await Task.Delay(200, ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // Thumbnail is checked again because an asset can be queued twice and the first pass
            // may already have filled it.
            if (next.Thumbnail is not null || !InFlight.TryAdd(next.Id, 0)) continue;
            try { await LoadThumbnailAsync(next, ct); }
            catch (OperationCanceledException) { break; }
            finally { InFlight.TryRemove(next.Id, out _); }
        }
    }

    // ---------------------------------------------------- memory cap

    private static long MemCapBytes =>
        _memCapBytes < 0
            ? _memCapBytes = Math.Max(0, SettingsService.Load().ThumbnailMemoryCapMb) * 1024L * 1024L
            : _memCapBytes;

    private static long DiskCapBytes =>
        _diskCapBytes < 0
            ? _diskCapBytes = Math.Max(0, SettingsService.Load().ThumbnailDiskCapMb) * 1024L * 1024L
            : _diskCapBytes;

    /// <summary>Caps changed in Settings: drop the resolved values so the
    /// next resident-set registration re-reads them and enforces the new
    /// cap (shrinking evicts what no longer fits, off the thumb LRU).</summary>
    public static void InvalidateCaps()
    {
        // Neither resets the other cache: already-loaded thumbs stay until the next EvictToCap or
        // trim.
        _memCapBytes = -1;
        _diskCapBytes = -1;
    }

    /// <summary>Current decoded-bitmap bytes held strongly by the Resident
    /// LRU — what the thumb cap actually constrains.</summary>
    public static long ResidentBytes => _residentBytes;

    /// <summary>
    /// Estimate of 4 bytes per pixel, e.g. 400×300 gives 480,000 bytes; each side counts as at
    /// least 1 so the size is never 0.
    /// </summary>
    private static long BytesOf(Bitmap b) => Math.Max(1, b.PixelSize.Width) * (long)Math.Max(1, b.PixelSize.Height) * 4;

    /// <summary>The thumbnail grid's realized rows — exempt from the memory cap.</summary>
    public static void SetGridVisible(IReadOnlyCollection<Guid> ids)
    {
        GridVisible.Clear();
        foreach (var id in ids) GridVisible.Add(id);
    }

    /// <summary>Pins one viewer's current asset so eviction never nulls the
    /// shared thumbnail it shows. `owner` keeps each viewer's pin independent;
    /// a null asset releases that owner's pin.</summary>
    public static void SetFocusAsset(string owner, MediaAsset? asset)
    {
        if (asset is null) Focus.Remove(owner);
        else Focus[owner] = asset.Id;
    }

    private static bool IsFocus(Guid id)
    {
        foreach (var f in Focus.Values) if (f == id) return true;
        return false;
    }

    private static bool IsPinned(Guid id) => IsFocus(id) || GridVisible.Contains(id);

    private static async Task AssignThumbAsync(MediaAsset asset, Bitmap bmp)
    {
        // Assign and register in the same UI-thread post, so an eviction
        // pass never sees the new bitmap outside the LRU.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            asset.Thumbnail = bmp;
            RegisterResident(asset, bmp);
        });
    }

    private static void RegisterResident(MediaAsset asset, Bitmap bmp)
    {
        var bytes = BytesOf(bmp);
        // Re-registering replaces the old size rather than adding to it, so a redecoded asset is
        // never counted twice.
        if (ResidentIndex.TryGetValue(asset.Id, out var existing))
        {
            _residentBytes += bytes - existing.Value.Bytes;
            existing.Value.Bytes = bytes;
            existing.Value.Asset = asset; // bitmap was redecoded
            Resident.Remove(existing);
            Resident.AddFirst(existing);
        }
        else
        {
            var node = Resident.AddFirst(new ResNode(asset, bytes));
            ResidentIndex[asset.Id] = node;
            _residentBytes += bytes;
        }
        EvictToCap();
    }

    public static void TouchResident(MediaAsset asset)
    {
        if (!ResidentIndex.TryGetValue(asset.Id, out var node)) return;
        Resident.Remove(node);
        Resident.AddFirst(node);
    }

    /// <summary>
    /// Drops any pins as well as the LRU entry, without nulling the bitmap; only the first viewer
    /// pin on this asset is released.
    /// </summary>
    public static void Unregister(MediaAsset asset)
    {
        GridVisible.Remove(asset.Id);
        var focusOwner = (string?)null;
        foreach (var f in Focus)
            if (f.Value == asset.Id) { focusOwner = f.Key; break; }
        if (focusOwner != null) Focus.Remove(focusOwner);

        if (!ResidentIndex.Remove(asset.Id, out var node)) return;
        _residentBytes -= node.Value.Bytes;
        Resident.Remove(node);
    }

    public static void ResetResident()
    {
        // Nulls every bitmap, including pinned ones, since pins are cleared too.
        foreach (var n in Resident) n.Asset.Thumbnail = null;
        Resident.Clear();
        ResidentIndex.Clear();
        _residentBytes = 0;
        GridVisible.Clear();
        Focus.Clear();
    }

    public static void EnforceMemoryCap() =>
        Dispatcher.UIThread.Post(EvictToCap, DispatcherPriority.Background);

    private static void EvictToCap()
    {
        var cap = MemCapBytes;
        // A cap of 0 means unlimited.
        if (cap <= 0) return;
        var node = Resident.Last;
        // Walks from the least recently used end. Pinned nodes are skipped, so if pins alone
        // exceed the cap the loop ends over cap.
        while (_residentBytes > cap && node is not null)
        {
            var prev = node.Previous; // capture before any removal
            var asset = node.Value.Asset;
            if (IsPinned(asset.Id)) { node = prev; continue; } // grid or viewer
            asset.Thumbnail = null;   // view rows rebind from disk cache when needed
            _residentBytes -= node.Value.Bytes;
            Resident.Remove(node);
            ResidentIndex.Remove(asset.Id);
            node = prev;
        }
    }

    /// <summary>Bytes currently on disk in the thumb cache (for the Settings UI).</summary>
    public static long CurrentDiskBytes()
    {
        try
        {
            var dir = CacheDir;
            if (!Directory.Exists(dir)) return 0;
            long sum = 0;
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
            {
                try { sum += f.Length; } catch { /* file gone mid-scan */ }
            }
            return sum;
        }
        catch { return 0; }
    }

    /// <summary>Manual wipe (Settings → Clear cache): drops the queues and
    /// every unpinned resident thumb, then deletes the disk cache.</summary>
    public static async Task ClearCacheAsync()
    {
        Priority.Clear();
        while (Backlog.TryDequeue(out _)) { }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Keep pinned assets (grid + viewers) bitmap-live — nulling a
            // SHARED bitmap the viewer shows would show grey until re-decode;
            // eviction never selects them either, so the set stays coherent.
            var kept = new List<ResNode>();
            // Kept nodes are re-added with AddLast in old order, so their relative LRU order
            // survives.
            foreach (var n in Resident)
            {
                if (IsPinned(n.Asset.Id)) kept.Add(n);
                else n.Asset.Thumbnail = null;
            }
            Resident.Clear();
            ResidentIndex.Clear();
            _residentBytes = 0;
            foreach (var n in kept)
            {
                ResidentIndex[n.Asset.Id] = Resident.AddLast(n);
                _residentBytes += n.Bytes;
            }
        });

        var target = CacheDir;
        // Runs after the in-memory pass; a worker still writing may recreate the folder, and
        // failures are ignored.
        await Task.Run(() => { try { if (Directory.Exists(target)) Directory.Delete(target, true); } catch { } });
    }

    // ------------------------------------------------------------ disk cache

    private static int _writesSinceTrim;
    private static int _trimming;

    private static void NoteDiskWrite()
    {
        // Trims every 2000 writes, not on each write. Concurrent increments past 2000 may trigger
        // extra calls, which _trimming folds into one.
        if (Interlocked.Increment(ref _writesSinceTrim) < 2000) return;
        Interlocked.Exchange(ref _writesSinceTrim, 0);
        TrimDiskCache();
    }

    /// <summary>Evict the oldest thumbs until the disk cap holds.
    /// Idempotent + single-instance; a lazy-decoder write that races the
    /// sweep just re-decodes later.</summary>
    public static void TrimDiskCache()
    {
        if (DiskCapBytes <= 0) return;
        // Only one trim runs at a time; calls made during a sweep return without queueing another.
        if (Interlocked.CompareExchange(ref _trimming, 1, 0) != 0) return;
        _ = Task.Run(() =>
        {
            try { TrimDiskCacheCore(); }
            finally { Interlocked.Exchange(ref _trimming, 0); }
        });
    }

    private static void TrimDiskCacheCore()
    {
        var cap = DiskCapBytes;
        if (cap <= 0) return;
        try
        {
            var dir = CacheDir;
            if (!Directory.Exists(dir)) return;

            // Orphan temp files from crashed/racy writes.
            var staleBefore = DateTime.UtcNow.AddMinutes(-5);
            foreach (var f in new DirectoryInfo(dir).GetFiles("*.tmp"))
                if (f.LastWriteTimeUtc < staleBefore) { try { f.Delete(); } catch { } }

            var files = new DirectoryInfo(dir).GetFiles("*.jpg");
            long total = 0;
            foreach (var f in files) total += f.Length;
            if (total <= cap) return;

            // Oldest write is evicted first, whatever was read recently. A locked file stays
            // counted in total, so the loop may end over cap.
            foreach (var f in files.OrderBy(f => f.LastWriteTimeUtc)) // oldest write first
            {
                if (total <= cap) break;
                var len = f.Length;
                try { f.Delete(); total -= len; } catch { /* in use */ }
            }
        }
        catch { /* best-effort maintenance */ }
    }

    // ---------------------------------------------------- on-demand invalidate

    public static void DropDiskEntry(MediaAsset asset)
    {
        try
        {
            var p = CachePathFor(asset);
            if (File.Exists(p)) File.Delete(p);
        }
        catch { }
    }

    private static string? ResolveFfmpeg(string tool = "ffmpeg")
    {
        string[] candidates = OperatingSystem.IsWindows()
            ? [Path.Combine(AppContext.BaseDirectory, "ffmpeg", tool + ".exe"), Path.Combine(AppContext.BaseDirectory, tool + ".exe")]
            : [$"/opt/homebrew/bin/{tool}", $"/usr/local/bin/{tool}", $"/usr/bin/{tool}"];
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        return null;
    }

    private static string? ResolveExifTool()
    {
        string[] candidates = OperatingSystem.IsWindows()
            ? [Path.Combine(AppContext.BaseDirectory, "exiftool.exe")]
            : ["/opt/homebrew/bin/exiftool", "/usr/local/bin/exiftool", "/usr/bin/exiftool"];
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        return null;
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static string CachePathFor(MediaAsset asset)
    {
        // The key includes mtime and size, so an edited local file hashes to a new entry; the old
        // one is left to the trim.
        var key = asset.IsRemote
            ? $"remote|{asset.RemoteId}|{asset.FileSize}"
            : $"{asset.FilePath}|{asset.LastModified.Ticks}|{asset.FileSize}";
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(CacheDir, hash + ".jpg");
    }

    public static async Task LoadThumbnailAsync(MediaAsset asset, CancellationToken ct = default)
    {
        // Already decoded in memory (revisiting while scrolling): reuse directly.
        if (asset.Thumbnail is not null) return;

        // Remote, video and non-decodable stills each take Gate in their own method; this method
        // takes it only for directly decodable stills.
        if (asset.IsRemote) { await LoadRemoteThumbAsync(asset, ct); return; }

        if (asset.Type == AssetType.Video) { await LoadVideoThumbAsync(asset, ct); return; }
        if (asset.Type == AssetType.Document) return;

        // Formats that can't be decoded directly: pull the embedded JPEG
        // preview via exiftool.
        if (!SupportedFormats.DirectlyDecodable.Contains(asset.FileExtension))
        {
            await LoadEmbeddedPreviewAsync(asset, ct);
            return;
        }

        await Gate.WaitAsync(ct);
        try
        {
            // The token may have been cancelled while waiting for Gate.
            if (ct.IsCancellationRequested) return;
            var cacheFile = CachePathFor(asset);
            Bitmap? bmp;
            if (File.Exists(cacheFile))
            {
                bmp = await Task.Run(() => ImageDecoder.DecodeOriented(cacheFile, width: 400), ct);
            }
            else
            {
                // Decode the original and write the cache JPEG for later sessions.
                bmp = await Task.Run(() => ImageDecoder.DecodeOriented(asset.FilePath, width: 400, writeJpegTo: cacheFile), ct);
                // Counted even if the decoder wrote nothing.
                NoteDiskWrite();
            }

            if (bmp is null) return;
            await AssignThumbAsync(asset, bmp);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* decode/IO failure — keep the icon placeholder */ }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task LoadRemoteThumbAsync(MediaAsset asset, CancellationToken ct)
    {
        if (asset.RemoteThumbUrl is null) return;
        await Gate.WaitAsync(ct);
        try
        {
            if (ct.IsCancellationRequested) return;
            var cacheFile = CachePathFor(asset);
            if (!File.Exists(cacheFile))
            {
                var bytes = await Http.GetByteArrayAsync(asset.RemoteThumbUrl, ct);
                Directory.CreateDirectory(CacheDir);
                // Written to a private temp file and moved into place, so a cancelled or failed
                // write never leaves half a thumbnail in the cache.
                var tmp = cacheFile + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                await File.WriteAllBytesAsync(tmp, bytes, ct);
                File.Move(tmp, cacheFile, overwrite: true);
                NoteDiskWrite();
            }
            var bmp = await Task.Run(() => ImageDecoder.DecodeOriented(cacheFile, width: 400), ct);
            if (bmp is null) return;
            await AssignThumbAsync(asset, bmp);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Console.WriteLine($"[Thumbs] remote {asset.RemoteId} failed: {ex.GetType().Name}: {ex.Message}"); }
        finally
        {
            Gate.Release();
        }
    }


    /// <summary>Download the server's larger render (falling back to the
    /// thumbnail URL) into the disk cache and return its path, without
    /// registering anything in memory.</summary>
    public static async Task<string?> FetchRemoteBigAsync(MediaAsset asset, CancellationToken ct = default)
    {
        if (!asset.IsRemote) return null;
        var src = asset.RemoteBigUrl ?? asset.RemoteThumbUrl;
        if (src is null) return null;

        // Uses a different key prefix from CachePathFor, so the big render never overwrites the
        // grid thumbnail of the same asset.
        var key = $"remote-big|{asset.RemoteId}|{asset.FileSize}";
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)));
        var cacheFile = Path.Combine(CacheDir, hash + ".jpg");
        if (File.Exists(cacheFile)) return cacheFile;

        try
        {
            var bytes = await Http.GetByteArrayAsync(src, ct);
            Directory.CreateDirectory(CacheDir);
            // Through a temp file, as for the thumbnail, so a partial render is never returned.
            var tmp = cacheFile + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            File.Move(tmp, cacheFile, overwrite: true);
            NoteDiskWrite();
            return cacheFile;
        }
        catch (Exception ex) { Console.WriteLine($"[Thumbs] remote big {asset.RemoteId} failed: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    private static async Task LoadVideoThumbAsync(MediaAsset asset, CancellationToken ct)
    {
        if (FfmpegPath is null) return; // no ffmpeg → keep the icon placeholder
        await Gate.WaitAsync(ct);
        try
        {
            if (ct.IsCancellationRequested) return;
            var cacheFile = CachePathFor(asset);
            if (!File.Exists(cacheFile))
            {
                Directory.CreateDirectory(CacheDir);
                // Extract to a private temp file, then move it into place.
                var tmp = cacheFile + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                var ok = await ExtractFrameAsync(asset.FilePath, tmp, "0.5", ct) && IsNonEmptyFile(tmp);
                if (!ok)
                {
                    // Very short clips (or bad seek) — retry from the first frame.
                    ok = !ct.IsCancellationRequested && await ExtractFrameAsync(asset.FilePath, tmp, null, ct) && IsNonEmptyFile(tmp);
                }
                if (!ok)
                {
                    // Orphan temp removed; not a cache miss to count. Keep placeholder.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    return;
                }
                try { File.Move(tmp, cacheFile, overwrite: true); }
                catch
                {
                    try { File.Delete(tmp); } catch { }
                    // A failed move is fine if another writer already placed the file.
                    if (!File.Exists(cacheFile)) return;
                }
                NoteDiskWrite();
            }

            var bmp = await Task.Run(() =>
            {
                // Reads into memory first so the cache file is not held open while the Bitmap
                // lives.
                using var stream = new MemoryStream(File.ReadAllBytes(cacheFile));
                return new Bitmap(stream);
            }, ct);
            await AssignThumbAsync(asset, bmp);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* ffmpeg/decoder failure — keep the icon placeholder */ }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Grid/thumbnail path for any still image we can't decode directly.</summary>
    private static async Task LoadEmbeddedPreviewAsync(MediaAsset asset, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            if (ct.IsCancellationRequested) return;
            var cacheFile = await EnsureEmbeddedPreviewFileAsync(asset, ct);
            if (cacheFile is null) return;
            var bmp = await Task.Run(() => ImageDecoder.DecodeOriented(cacheFile, width: 400), ct);
            if (bmp is null) return;
            await AssignThumbAsync(asset, bmp);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Decodable path for a still: the file itself when directly
    /// decodable, otherwise a cached JPEG of its embedded preview.</summary>
    public static async Task<string?> EnsureDecodablePathAsync(MediaAsset asset, CancellationToken ct = default)
    {
        if (SupportedFormats.DirectlyDecodable.Contains(asset.FileExtension))
            return asset.FilePath;
        return await EnsureEmbeddedPreviewFileAsync(asset, ct);
    }

    private static async Task<string?> EnsureEmbeddedPreviewFileAsync(MediaAsset asset, CancellationToken ct)
    {
        if (ExifToolPath is null) return null;
        var cacheFile = CachePathFor(asset);
        if (File.Exists(cacheFile)) return cacheFile;

        byte[]? jpeg = null;
        foreach (var tag in new[] { "PreviewImage", "JpgFromRaw", "MPImage2", "ThumbnailImage", "PhotoshopThumbnail" })
        {
            var data = await ExtractEmbeddedAsync(asset.FilePath, tag, ct);
            // Needs over 100 bytes and the JPEG start marker FF D8, which filters out empty or
            // non-JPEG tag output.
            if (data is not null && data.Length > 100 && data[0] == 0xFF && data[1] == 0xD8)
            {
                jpeg = data;
                break;
            }
        }
        if (jpeg is null) return null;

        Directory.CreateDirectory(CacheDir);
        var tmp = cacheFile + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        await File.WriteAllBytesAsync(tmp, jpeg, ct);
        try { File.Move(tmp, cacheFile, overwrite: true); }
        catch { try { File.Delete(tmp); } catch { } }
        if (File.Exists(cacheFile))
        {
            NoteDiskWrite();
            return cacheFile;
        }
        return null;
    }

    private static async Task<byte[]?> ExtractEmbeddedAsync(string input, string tag, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ExifToolPath!)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("-b");
        psi.ArgumentList.Add("-" + tag);
        psi.ArgumentList.Add(input);
        try
        {
            using var p = Process.Start(psi);
            if (p is null) return null;
            await using var ms = new MemoryStream();
            // Stdout is read to the end before waiting for exit, so a large preview cannot block
            // exiftool on a full pipe.
            await p.StandardOutput.BaseStream.CopyToAsync(ms, ct);
            await p.WaitForExitAsync(ct);
            return ms.Length > 0 ? ms.ToArray() : null;
        }
        catch { return null; }
    }

    private static async Task<bool> ExtractFrameAsync(string input, string output, string? seek, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(FfmpegPath!)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        psi.ArgumentList.Add("-y");
        if (seek != null)
        {
            psi.ArgumentList.Add("-ss");
            psi.ArgumentList.Add(seek);
        }
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(input);
        psi.ArgumentList.Add("-frames:v");
        psi.ArgumentList.Add("1");
        psi.ArgumentList.Add("-vf");
        // Width is at most 400 and never upscaled; -2 keeps the aspect ratio with an even height.
        psi.ArgumentList.Add("scale='min(400,iw)':-2");
        // The .tmp output name gives ffmpeg no extension to infer a format from.
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("mjpeg");
        psi.ArgumentList.Add(output);

        try
        {
            using var p = Process.Start(psi);
            if (p is null) return false;
            // Both redirected streams are drained, so ffmpeg's log can never fill a pipe and block it.
            var drain = Task.WhenAll(p.StandardOutput.ReadToEndAsync(ct), p.StandardError.ReadToEndAsync(ct));
            await p.WaitForExitAsync(ct);
            await drain;
            return p.ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static bool IsNonEmptyFile(string p)
    {
        try { return new FileInfo(p).Length > 0; } catch { return false; }
    }
}
