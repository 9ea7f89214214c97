using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JalraVex.Services.Capture;

/// <summary>
/// Local webcam capture through ffmpeg: device enumeration, an MJPEG preview stream,
/// still photos taken from the latest preview frame, and H.264 recording into the library.
/// </summary>
public sealed class LocalCameraService : IDisposable
{
    byte[]? _latestJpeg;
    Process? _proc;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Static, so file names stay unique across all instances within one process. It is not
    /// persisted, so the sequence restarts at 1 on each launch.
    /// </summary>
    static int _counter;
    string? _recordPath;
    readonly object _frameLock = new();

    /// <summary>True when an ffmpeg binary is available.</summary>
    public static bool Available => ThumbnailService.FfmpegPath != null;

    /// <summary>
    /// Only meaningful when Available is true; callers check that first.
    /// </summary>
    static string Ffmpeg => ThumbnailService.FfmpegPath;

    public static string? PreferredCameraId { get; set; }

    public static bool AutoTrayEnabled { get; set; }

    static LocalCameraService()
    {
        var settings = SettingsService.Load();
        PreferredCameraId = settings.CaptureCameraId;
        AutoTrayEnabled = settings.CaptureAutoTray;
    }

    /// <summary>Writes the capture preferences back to the session settings.</summary>
    public static void PersistPrefs()
    {
        var settings = SettingsService.Load();
        settings.CaptureCameraId = PreferredCameraId;
        settings.CaptureAutoTray = AutoTrayEnabled;
        SettingsService.Save(settings);
    }

    // --- enumeration ------------------------------------------------------

    /// <summary>Lists video capture devices (DirectShow on Windows, AVFoundation elsewhere).</summary>
    public static async Task<List<CamDevice>> EnumerateAsync()
    {
        var list = new List<CamDevice>();
        if (!Available) return list;

        string[] args = OperatingSystem.IsWindows()
            ? new[] { "-hide_banner", "-f", "dshow", "-list_devices", "true", "-i", "dummy" }
            : new[] { "-hide_banner", "-f", "avfoundation", "-list_devices", "true", "-i", "" };
        var psi = new ProcessStartInfo(Ffmpeg)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        try
        {
            using var p = Process.Start(psi);
            if (p == null) return list;
            // ffmpeg prints the device list to stderr and exits with an error because there is no
            // real input. The exit code is therefore ignored and only stderr is parsed.
            var err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return OperatingSystem.IsWindows() ? ParseDshow(err) : ParseAvfoundation(err);
        }
        catch
        {
            return list;
        }
    }

    static List<CamDevice> ParseAvfoundation(string err)
    {
        var devices = new List<CamDevice>();
        var inVideo = false;
        foreach (var line in err.Split('\n'))
        {
            if (line.Contains("AVFoundation video devices:"))
            {
                inVideo = true;
                continue;
            }
            if (line.Contains("AVFoundation audio devices:")) break;
            if (!inVideo) continue;

            // Captures the "[index] name" pair. The index is what -i takes on AVFoundation, so it
            // becomes the device Id.
            var m = Regex.Match(line, @"\[(\d+)\]\s+(.+?)\s*$");
            if (!m.Success) continue;
            var name = m.Groups[2].Value.Trim();
            // Screen capture sources are listed as video devices too; they are not cameras.
            if (!name.StartsWith("Capture screen", StringComparison.OrdinalIgnoreCase))
                devices.Add(new CamDevice(m.Groups[1].Value, name));
        }
        return devices;
    }

    static List<CamDevice> ParseDshow(string err)
    {
        var devices = new List<CamDevice>();
        var inVideo = false;
        foreach (var raw in err.Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Contains("DirectShow video devices"))
            {
                inVideo = true;
                continue;
            }
            if (line.Contains("DirectShow audio devices")) break;
            // Alternative-name lines also contain a quoted string. Skipping them stops each camera
            // from being added twice.
            if (!inVideo || line.Contains("Alternative name")) continue;

            var m = Regex.Match(line, "\"(.+?)\"");
            if (m.Success)
                devices.Add(new CamDevice(m.Groups[1].Value, m.Groups[1].Value));
        }
        return devices;
    }

    // --- state ------------------------------------------------------------

    public CamDevice? Current { get; private set; }

    public bool IsRecording { get; private set; }

    public event Action<string>? Status;

    /// <summary>The most recent complete preview frame, or null before the first one arrives.</summary>
    public byte[]? LatestJpeg
    {
        get
        {
            lock (_frameLock) return _latestJpeg;
        }
    }

    static List<string> InputArgs(CamDevice dev)
    {
        if (OperatingSystem.IsWindows())
            return new List<string> { "-f", "dshow", "-rtbufsize", "100M", "-i", "video=" + dev.Name };
        // A fixed 1280x720 at 30 fps is requested here. A camera that does not offer this mode
        // fails to open.
        return new List<string> { "-f", "avfoundation", "-framerate", "30", "-video_size", "1280x720", "-i", dev.Id };
    }

    // --- preview / capture ------------------------------------------------

    /// <summary>Starts (or restarts) the MJPEG preview for <paramref name="dev"/>.</summary>
    public void StartPreview(CamDevice dev)
    {
        StopProcess();
        Current = dev;
        IsRecording = false;
        // Cleared so a photo taken right after a switch or restart never saves a frame from the
        // previous device.
        lock (_frameLock) _latestJpeg = null;

        var args = new List<string> { "-hide_banner", "-loglevel", "error" };
        args.AddRange(InputArgs(dev));
        // Stdout carries the MJPEG stream for ReadMjpeg; -q:v 5 sets the JPEG quality of the
        // preview frames.
        args.AddRange(new[] { "-map", "0:v", "-f", "mjpeg", "-q:v", "5", "pipe:1" });
        Spawn(args);
    }

    /// <summary>Saves the latest preview frame into the library. Returns the path, or null.</summary>
    public async Task<string?> CapturePhotoAsync()
    {
        var frame = LatestJpeg;
        if (frame == null)
        {
            Status?.Invoke("No frame yet — give the camera a moment");
            return null;
        }

        var path = BuildLibraryPath("jpg");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, frame);
            return path;
        }
        catch (Exception e)
        {
            Status?.Invoke("Save failed: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Restarts ffmpeg with two outputs: the preview stream and an H.264 file in the library.
    /// Returns the recording path, or null when no camera is selected.
    /// </summary>
    public string? StartRecording()
    {
        if (Current == null) return null;

        StopProcess();
        var path = BuildLibraryPath("mov");
        // Created before ffmpeg starts, because ffmpeg does not create missing output directories.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _recordPath = path;

        var args = new List<string> { "-hide_banner", "-loglevel", "error" };
        args.AddRange(InputArgs(Current));
        args.AddRange(new[] { "-map", "0:v", "-f", "mjpeg", "-q:v", "5", "pipe:1" });
        // -y overwrites without asking. Without it, ffmpeg would prompt on stdin, which is
        // redirected here. yuv420p keeps the H.264 output playable in common players.
        args.AddRange(new[] { "-map", "0:v", "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-y", path });
        IsRecording = true;
        Spawn(args);
        return path;
    }

    /// <summary>
    /// Stops ffmpeg gracefully so the file is finalised, resumes the preview and returns
    /// the recording path if the file exists.
    /// </summary>
    public async Task<string?> StopRecordingAsync()
    {
        var path = _recordPath;
        // Cleared before the stop so callers stop treating the session as recording while ffmpeg
        // finalises.
        IsRecording = false;
        await StopProcessGracefulAsync();
        var dev = Current;
        // The preview is only restarted after the graceful stop, so the camera is never opened by
        // two ffmpeg processes at once.
        if (dev != null) StartPreview(dev);
        return path != null && File.Exists(path) ? path : null;
    }

    static string BuildLibraryPath(string ext)
    {
        var now = DateTime.Now;
        // Files go into Year/MM/DD folders. On 5 March 2025 this gives root/2025/03/05.
        var dir = Path.Combine(LibraryService.EnsureRoot(), now.Year.ToString(), now.Month.ToString("00"), now.Day.ToString("00"));
        var n = Interlocked.Increment(ref _counter);
        // Two shots in the same second are kept apart by the counter: …_143015_007.jpg and
        // …_143015_008.jpg.
        return Path.Combine(dir, $"FTX_{now:yyyyMMdd_HHmmss}_{n:D3}.{ext}");
    }

    // --- ffmpeg process ---------------------------------------------------

    void Spawn(List<string> args)
    {
        Process proc;
        var psi = new ProcessStartInfo(Ffmpeg)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        try
        {
            proc = Process.Start(psi)!;
        }
        catch (Exception e)
        {
            Status?.Invoke("Camera failed to start: " + e.Message);
            return;
        }

        _proc = proc;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Draining stderr stops ffmpeg from blocking on a full pipe buffer.
        Task.Run(async () =>
        {
            try
            {
                var err = await proc.StandardError.ReadToEndAsync();
                if (!string.IsNullOrWhiteSpace(err))
                    Console.WriteLine("[FTX-Cam] " + err.Trim());
            }
            catch { }
        });
        Task.Run(() => ReadMjpeg(proc, ct), ct);
    }

    void ReadMjpeg(Process proc, CancellationToken ct)
    {
        var stream = proc.StandardOutput.BaseStream;
        var buf = new List<byte>(1024 * 1024);
        var chunk = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = stream.Read(chunk, 0, chunk.Length);
                if (read <= 0) break;
                // Copies byte by byte into a growing list; each frame is then cut off the front.
                for (var i = 0; i < read; i++) buf.Add(chunk[i]);
                ExtractFrames(buf, ct);
            }
        }
        catch { }
    }

    /// <summary>Cuts complete JPEGs (SOI 0xFFD8 .. EOI 0xFFD9) out of the stream buffer.</summary>
    void ExtractFrames(List<byte> buf, CancellationToken ct)
    {
        while (true)
        {
            var soi = FindMarker(buf, 0xD8, 0);
            if (soi < 0)
            {
                // With no start marker, everything is discarded except up to 2 bytes. A lone
                // trailing 0xFF is kept when it is the whole buffer, though a longer buffer ending
                // in 0xFF is cleared too.
                if (buf.Count > 2) buf.Clear();
                return;
            }
            if (soi > 0) buf.RemoveRange(0, soi);

            // The search starts at 2 to skip past the FFD8 at index 0. The first FFD9 is taken as
            // the end, so an FFD9 inside embedded data would cut a frame short.
            var eoi = FindMarker(buf, 0xD9, 2);
            if (eoi < 0) return;

            // The frame includes the two EOI bytes. An FFD9 at index 998 gives a 1000-byte frame.
            var len = eoi + 2;
            var frame = new byte[len];
            buf.CopyTo(0, frame, 0, len);
            // The whole array reference is swapped under the lock, so readers get a complete frame
            // and never a partly filled one. A reader already stopped by a restart or switch stores
            // nothing, so its last buffered frame cannot outlive the clear in StartPreview.
            lock (_frameLock) if (!ct.IsCancellationRequested) _latestJpeg = frame;
            buf.RemoveRange(0, len);
        }
    }

    static int FindMarker(List<byte> buf, byte second, int start)
    {
        for (var i = Math.Max(start, 0); i < buf.Count - 1; i++)
        {
            if (buf[i] == 0xFF && buf[i + 1] == second) return i;
        }
        return -1;
    }

    void StopProcess()
    {
        try { _cts?.Cancel(); } catch { }

        var p = _proc;
        _proc = null;
        if (p == null) return;

        // Kill(true) also ends child processes. Without a graceful quit, a recording file may not
        // be finalised.
        try { if (!p.HasExited) p.Kill(true); } catch { }
        try { p.Dispose(); } catch { }
    }

    /// <summary>
    /// Asks ffmpeg to quit ("q" on stdin) so the output is finalised, waits up to four
    /// seconds, then kills it if it is still running.
    /// </summary>
    async Task StopProcessGracefulAsync()
    {
        var p = _proc;
        _proc = null;
        if (p == null) return;

        try
        {
            try
            {
                if (!p.HasExited)
                    await p.StandardInput.WriteLineAsync("q");
                // WaitForExit blocks, so it runs on the thread pool. The timeout is 4000 ms.
                var exited = await Task.Run(() => p.WaitForExit(4000));
                if (!exited && !p.HasExited) p.Kill(true);
            }
            catch
            {
                try { if (!p.HasExited) p.Kill(true); } catch { }
            }
        }
        finally
        {
            // Cancelling only after exit lets ReadMjpeg keep draining stdout while ffmpeg finishes
            // writing.
            try { _cts?.Cancel(); } catch { }
            try { p.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// A recording in progress is stopped with the quit command, as in StopRecordingAsync, so its
    /// file is finalised; the preview is not restarted.
    /// </summary>
    public void Dispose()
    {
        if (!IsRecording) { StopProcess(); return; }
        IsRecording = false;
        // Run on the thread pool so the awaits inside never wait for a blocked UI thread.
        Task.Run(StopProcessGracefulAsync).Wait();
    }
}
