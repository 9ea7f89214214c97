using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using JalraVex.Localization;
using Whisper.net;

namespace JalraVex.Services;

/// <summary>
/// Video helpers on ffmpeg (<see cref="ThumbnailService.FfmpegPath"/>): duration, filmstrip
/// frames, lossless trim, and speech-to-text through Whisper.net on the extracted audio track.
/// </summary>
public static class VideoService
{
    public sealed record TrimResult(string OutputPath, double Duration);

    private static string Ffmpeg => ThumbnailService.FfmpegPath ?? throw new InvalidOperationException(Loc.T("ffmpeg not found"));

    /// <summary>The Whisper model (ggml format): &lt;AppData&gt;/JalraVex/whisper/ggml-base.bin.</summary>
    public static string WhisperModelPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "whisper", "ggml-base.bin");

    public static bool TranscriptionAvailable => TranscriptionUnavailableReason.Length == 0;

    /// <summary>Empty when transcription can run; otherwise names what is missing.</summary>
    public static string TranscriptionUnavailableReason =>
        ThumbnailService.FfmpegPath == null ? Loc.T("ffmpeg not found")
        : !File.Exists(WhisperModelPath) ? Loc.T("Whisper model not found: {0}", WhisperModelPath)
        : "";

    /// <summary>Duration in seconds as ffmpeg reports it; 0 when it cannot be read.</summary>
    public static async Task<double> GetDurationAsync(string path)
    {
        if (ThumbnailService.FfmpegPath == null || !File.Exists(path)) return 0;
        var (_, err) = await RunAsync(["-hide_banner", "-i", path], CancellationToken.None);
        // "Duration: 00:00:03.04, start: ..." on stderr.
        int i = err.IndexOf("Duration: ", StringComparison.Ordinal);
        if (i < 0) return 0;
        var text = err.Substring(i + 10, Math.Min(11, err.Length - i - 10)).Trim(',', ' ');
        return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var ts) ? ts.TotalSeconds : 0;
    }

    /// <summary><paramref name="count"/> frames evenly spread over the video, 160 px wide.</summary>
    public static async Task<List<Bitmap>> ExtractTrimFramesAsync(string path, double duration, int count, CancellationToken ct)
    {
        var frames = new List<Bitmap>();
        if (ThumbnailService.FfmpegPath == null || duration <= 0 || count <= 0) return frames;
        var tmp = Path.Combine(Path.GetTempPath(), "jalravex-trim-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        try
        {
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                double t = duration * (i + 0.5) / count;
                var file = Path.Combine(tmp, $"{i}.jpg");
                await RunAsync(["-hide_banner", "-y", "-ss", t.ToString("0.###", CultureInfo.InvariantCulture), "-i", path,
                    "-frames:v", "1", "-vf", "scale=160:-2", file], ct);
                if (File.Exists(file)) frames.Add(new Bitmap(file));
            }
        }
        catch (OperationCanceledException) { }
        finally { try { Directory.Delete(tmp, true); } catch { } }
        return frames;
    }

    /// <summary>Writes seconds [start, end] of the video beside it as "name_trim.ext" (a number is
    /// added when taken), re-encoded so the cut is frame-exact. The original stays untouched.</summary>
    public static async Task<TrimResult> TrimAsync(string path, double start, double end)
    {
        if (end <= start) throw new ArgumentException(Loc.T("The trim range is empty"));
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var output = Path.Combine(dir, $"{name}_trim{ext}");
        for (int n = 2; File.Exists(output); n++) output = Path.Combine(dir, $"{name}_trim{n}{ext}");

        var inv = CultureInfo.InvariantCulture;
        var (code, err) = await RunAsync(["-hide_banner", "-y", "-ss", start.ToString("0.###", inv), "-i", path,
            "-t", (end - start).ToString("0.###", inv), "-map", "0:v?", "-map", "0:a?", "-c:v", "libx264",
            "-preset", "veryfast", "-crf", "18", "-c:a", "aac", "-movflags", "+faststart", output], CancellationToken.None);
        if (code != 0 || !File.Exists(output))
        {
            try { File.Delete(output); } catch { }
            var lines = err.Trim().Split('\n');
            throw new IOException(Loc.T("ffmpeg failed: {0}", lines.Length > 0 ? lines[^1].Trim() : code.ToString(inv)));
        }
        return new TrimResult(output, await GetDurationAsync(output));
    }

    /// <summary>Plays seconds [start, end] of the video in ffplay's window, which closes at the end.
    /// Null when ffplay is not installed.</summary>
    public static Process? PlayRange(string path, double start, double end)
    {
        if (ThumbnailService.FfplayPath is not { } ffplay) return null;
        var inv = CultureInfo.InvariantCulture;
        return Process.Start(new ProcessStartInfo(ffplay, ["-hide_banner", "-loglevel", "error", "-autoexit",
            "-ss", start.ToString("0.###", inv), "-t", (end - start).ToString("0.###", inv), path]) { UseShellExecute = false });
    }

    /// <summary>Transcribes the audio track: ffmpeg extracts 16 kHz mono WAV, Whisper.net turns it
    /// into text. Each recognised segment is reported through <paramref name="onPartial"/> as the
    /// text so far.</summary>
    public static async Task<string> TranscribeAsync(string path, Action<string> onPartial, CancellationToken ct)
    {
        if (!TranscriptionAvailable) throw new InvalidOperationException(TranscriptionUnavailableReason);
        var wav = Path.Combine(Path.GetTempPath(), "jalravex-audio-" + Guid.NewGuid().ToString("N")[..8] + ".wav");
        try
        {
            var (code, err) = await RunAsync(["-hide_banner", "-y", "-i", path, "-vn", "-ac", "1", "-ar", "16000",
                "-c:a", "pcm_s16le", wav], ct);
            if (code != 0 || !File.Exists(wav))
                throw new IOException(Loc.T("This video has no readable audio track"));

            using var factory = WhisperFactory.FromPath(WhisperModelPath);
            using var processor = factory.CreateBuilder().WithLanguage("auto").Build();
            await using var audio = File.OpenRead(wav);
            var text = new StringBuilder();
            await foreach (var segment in processor.ProcessAsync(audio, ct))
            {
                text.Append(segment.Text);
                onPartial(text.ToString().Trim());
            }
            return text.ToString().Trim();
        }
        finally { try { File.Delete(wav); } catch { } }
    }

    private static async Task<(int Code, string StdErr)> RunAsync(IEnumerable<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Ffmpeg)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(Loc.T("ffmpeg could not be started"));
        p.StandardInput.Close();
        var errTask = p.StandardError.ReadToEndAsync(ct);
        _ = p.StandardOutput.BaseStream.CopyToAsync(Stream.Null, ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
        return (p.ExitCode, await errTask);
    }
}
