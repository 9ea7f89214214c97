/*
 * Builds the file one export destination receives from a library item and leaves the item's own
 * file untouched. PrepareAsync runs the steps in a fixed order: download or locate the file,
 * re-encode the photo, strip metadata or GPS, transcode video, apply a template, sign with C2PA,
 * then name the file and write an optional sidecar. Each step that changes the file first works on
 * a scratch copy in a shared temp folder, and only the newest scratch is kept. Rendering and the
 * exiftool, ImageMagick and ffmpeg runs happen on worker threads, and a failed tool run throws an
 * IOException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JalraVex.Models;
using JalraVex.Services.C2pa;
using SkiaSharp;

namespace JalraVex.Services;

/// <summary>
/// A file ready for one destination: Path on disk, FileName to give it there, IsTemp when Path
/// is a scratch copy the sender deletes, Summary of what was done on the way, and an XMP
/// sidecar to send beside it when the destination asks for one.
/// </summary>
public sealed record ExportResult(string Path, string FileName, bool IsTemp, string Summary, string? SidecarPath = null);

/// <summary>
/// Turns a tray item into what a destination receives: format and quality, max size,
/// auto-adjust, stripped metadata or GPS, the destination's template, C2PA signing, rename
/// tokens and an XMP sidecar. The original file is never changed.
/// </summary>
public static class ExportProcessor
{
    /// <summary>
    /// A single client is shared by every download rather than one being created per call.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// The export folder is created on every call if it is missing, and a new GUID name keeps
    /// parallel exports from writing to the same scratch file.
    /// </summary>
    private static string NewTemp(string ext) => System.IO.Path.Combine(
        Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalravex-export")).FullName,
        Guid.NewGuid().ToString("N") + ext);

    /// <summary>
    /// The sequence number given to the rename tokens is SequenceStart plus index, so a batch that
    /// starts at 1 numbers its items 1, 2, 3 and so on.
    /// </summary>
    public static async Task<ExportResult> PrepareAsync(MediaAsset asset, ExportDestination dest, int index)
    {
        // Rename tokens and the template read the photo's own fields ({title}), loaded once.
        if (!asset.IsRemote && !asset.MetadataLoaded) await MetadataService.ReadMetadataAsync(asset);
        // A remote item exists only as a downloaded scratch file, so it counts as temporary from
        // the start and later steps may edit it in place.
        string path = asset.IsRemote ? await DownloadRemoteAsync(asset) : asset.FilePath;
        bool isTemp = asset.IsRemote;
        var done = new List<string>();
        // Each step writes a new scratch file; the previous scratch (never the original) goes.
        void Next(string produced) { if (isTemp && produced != path) File.Delete(path); path = produced; isTemp = true; }
        // The exiftool steps rewrite their target in place, so they need this copy whenever path
        // still points at the original.
        string EnsureCopy() { if (!isTemp) Next(CopyToTemp(path)); return path; }
        try
        {
            bool media = asset.Type is AssetType.Photo or AssetType.Video;
            if (asset.Type == AssetType.Photo)
            {
                // A null target keeps the source format: the photo is only re-encoded if a resize
                // or auto-adjust is requested.
                string? target = dest.Format switch
                {
                    ExportFormat.Jpeg => ".jpg", ExportFormat.Tiff => ".tif", ExportFormat.Png => ".png",
                    ExportFormat.Heic => ".heic", ExportFormat.Dng => ".dng", _ => null,
                };
                string ext = System.IO.Path.GetExtension(path);
                // Extensions are compared after Norm, so a ".jpeg" original sent to a JPEG
                // destination is not converted.
                bool convert = target != null && Norm(target) != Norm(ext);
                // A DNG can only be passed through; no step here can produce one from another
                // format.
                if (convert && dest.Format == ExportFormat.Dng)
                    throw new NotSupportedException("DNG output needs a DNG original");
                if (convert || dest.MaxDimension is > 0 || dest.ApplyAutoAdjust)
                {
                    string source = path;
                    // Local files are decoded from the path the thumbnail service provides, which
                    // may not be the original file; a null result ends the export.
                    string decodable = asset.IsRemote ? path
                        : await ThumbnailService.EnsureDecodablePathAsync(asset) ?? throw new InvalidDataException("Cannot decode " + asset.Filename);
                    // With no target format, JPEG and PNG originals keep their format and anything
                    // else becomes JPEG, so a resized ".heic" is written as ".jpg".
                    string outExt = target ?? (Norm(ext) is ".jpg" or ".png" ? ext : ".jpg");
                    string rendered = NewTemp(outExt);
                    var (w, h) = await Task.Run(() => Render(decodable, rendered, dest));
                    // The summary shows the format and quality, for example "JPG 85%" for a
                    // quality of 0.85.
                    done.Add($"{outExt.TrimStart('.').ToUpperInvariant()} {(int)(dest.Quality * 100)}%");
                    if (dest.MaxDimension is > 0) done.Add($"{w}×{h}");
                    if (dest.ApplyAutoAdjust) done.Add("auto-adjusted");
                    // Decoding drops every tag: bring them back from the source, pixels now upright.
                    if (dest.IncludeMetadata)
                        await ExifToolAsync("-TagsFromFile", source, "-all:all", "-Orientation#=1", rendered);
                    Next(rendered);
                }
            }
            // "-all=" clears every tag, and "-TagsFromFile @" copies Orientation and the ICC
            // profile back from the same file, so the image keeps its rotation and colours. GPS
            // stripping only runs when metadata is kept.
            if (media && !dest.IncludeMetadata)
            {
                await ExifToolAsync("-all=", "-TagsFromFile", "@", "-Orientation", "-ICC_Profile", EnsureCopy());
                done.Add("metadata stripped");
            }
            else if (media && dest.StripGps)
            {
                await ExifToolAsync("-gps*=", EnsureCopy());
                done.Add("GPS stripped");
            }
            // Any change to format or resolution produces an .mp4 encoded with the destination's
            // settings.
            if (asset.Type == AssetType.Video && (dest.VideoFormat != VideoFormat.Original || dest.VideoResolution != VideoResolution.Original))
            {
                Next(await TranscodeAsync(path, dest));
                done.Add($"{dest.VideoFormat}/{dest.VideoResolution}/{dest.VideoQuality}");
            }
            // If the template id is not found, the template step is skipped and no error is
            // raised.
            if (media && dest.TemplateId is { } tid && TemplateStorage.LoadAll().Find(t => t.Id == tid) is { } template)
            {
                // The template is applied to a stand-in of the asset that points at the copy, so
                // the library item itself stays unchanged.
                var copy = new MediaAsset
                {
                    FilePath = EnsureCopy(), Filename = asset.Filename, FileExtension = asset.FileExtension, Type = asset.Type,
                    Created = asset.Created, LastModified = asset.LastModified, Rating = asset.Rating, PickStatus = asset.PickStatus, ColorLabel = asset.ColorLabel,
                    IptcObjectName = asset.IptcObjectName, IptcCaption = asset.IptcCaption, IptcHeadline = asset.IptcHeadline, IptcByline = asset.IptcByline,
                    IptcCredit = asset.IptcCredit, IptcCopyright = asset.IptcCopyright, IptcSource = asset.IptcSource, IptcCity = asset.IptcCity,
                    IptcCountryName = asset.IptcCountryName, IptcKeywords = asset.IptcKeywords,
                };
                template.Apply(copy);
                // A failed write stops the export, and the catch removes the scratch copy.
                if (!await MetadataWriter.WriteAsync(copy)) throw new IOException($"Template \"{template.Name}\" could not be written");
                done.Add("template " + template.Name);
            }
            // Signing is skipped without a summary entry when no signer is set up or the file type
            // cannot be signed.
            if (media && dest.SignC2pa)
            {
                if (C2paManager.IsSigningAvailable && C2paManager.CanSign(path))
                {
                    // The signed output keeps the current extension, which may already have been
                    // changed by conversion.
                    string signed = NewTemp(System.IO.Path.GetExtension(path));
                    await C2paManager.SignAsync(path, signed, asset, "c2pa.published");
                    Next(signed);
                    done.Add("C2PA signed");
                }
            }

            string baseName = dest.RenameEnabled
                ? Rename(dest.RenamePattern, asset, dest.SequenceStart + index)
                : System.IO.Path.GetFileNameWithoutExtension(asset.Filename);
            // After any step the extension comes from the scratch file, so a converted TIFF is
            // named ".tif". Otherwise the library filename supplies it.
            string fileName = baseName + (isTemp ? System.IO.Path.GetExtension(path) : System.IO.Path.GetExtension(asset.Filename));
            string? sidecar = null;
            if (dest.AttachXmpSidecar)
            {
                sidecar = NewTemp(".xmp");
                // The sidecar is extracted from the final file, so it reflects any stripping and
                // template that ran.
                await ExifToolAsync("-o", sidecar, path);
            }
            // A file that no step touched is reported as "original".
            return new ExportResult(path, fileName, isTemp, done.Count == 0 ? "original" : string.Join(", ", done), sidecar);
        }
        catch
        {
            // Only the current scratch file is left to delete here, because Next already removed
            // the earlier ones.
            if (isTemp) try { File.Delete(path); } catch { }
            throw;
        }
    }

    /// <summary>Downloads a remote (Pilot) asset's full-size render to a local temp file.</summary>
    public static async Task<string> DownloadRemoteAsync(MediaAsset asset)
    {
        // If no full-size address exists, the thumbnail is downloaded instead.
        var url = asset.RemoteBigUrl ?? asset.RemoteThumbUrl
            ?? throw new InvalidOperationException($"{asset.Filename} has no download address");
        var tmp = NewTemp(System.IO.Path.GetExtension(asset.Filename));
        await File.WriteAllBytesAsync(tmp, await Http.GetByteArrayAsync(url));
        return tmp;
    }

    /// <summary>{original} file name, {n} sequence number, {date} capture date, {title} IPTC title.</summary>
    public static string Rename(string pattern, MediaAsset asset, int n)
    {
        // When the capture date is unset, the file's modification date is used.
        var date = asset.Created != default ? asset.Created : asset.LastModified;
        string name = pattern
            .Replace("{original}", System.IO.Path.GetFileNameWithoutExtension(asset.Filename))
            .Replace("{n}", n.ToString())
            .Replace("{date}", date.ToString("yyyy-MM-dd"))
            .Replace("{title}", asset.IptcObjectName);
        // Characters that are invalid in file names become underscores, so "Trip/Day 1" becomes
        // "Trip_Day 1".
        name = string.Concat(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // A pattern that produces nothing falls back to the original base name.
        return name.Length > 0 ? name : System.IO.Path.GetFileNameWithoutExtension(asset.Filename);
    }

    /// <summary>
    /// Maps extension spellings onto one form, so ".JPEG" and ".jpg" both compare as ".jpg".
    /// </summary>
    private static string Norm(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpeg" => ".jpg", ".tiff" => ".tif", ".heif" => ".heic", var e => e,
    };

    /// <summary>
    /// File.Copy never overwrites, which is safe here because the destination always has a new GUID
    /// name.
    /// </summary>
    private static string CopyToTemp(string path)
    {
        var tmp = NewTemp(System.IO.Path.GetExtension(path));
        File.Copy(path, tmp);
        return tmp;
    }

    /// <summary>Decodes upright, resizes, auto-adjusts and encodes; returns the output size.</summary>
    private static (int W, int H) Render(string source, string output, ExportDestination dest)
    {
        // Decoded upright and scaled to the destination's max size (none: full size).
        var bmp = ImageProcessingService.Decode(source, dest.MaxDimension ?? 0)
            ?? throw new InvalidDataException("Cannot decode " + System.IO.Path.GetFileName(source));
        try
        {
            if (dest.ApplyAutoAdjust)
            {
                // The same automatic levels as the editor's Auto.
                var adjusted = ImageProcessingService.Render(bmp, new EditSnapshot { IsAutoAdjusted = true });
                bmp.Dispose();
                bmp = adjusted;
            }
            // Quality is clamped to the 10–100 range: 0.85 becomes 85 and 0.05 becomes 10.
            int quality = (int)Math.Round(Math.Clamp(dest.Quality, 0.1, 1) * 100);
            string ext = Norm(System.IO.Path.GetExtension(output));
            if (ext is ".jpg" or ".png")
            {
                using var data = bmp.Encode(ext == ".png" ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
                File.WriteAllBytes(output, data.ToArray());
            }
            else
            {
                // TIFF and HEIC: SkiaSharp has no encoder for them, ImageMagick converts a PNG.
                var png = NewTemp(".png");
                try
                {
                    // The intermediate PNG is lossless, so the only lossy step is ImageMagick's
                    // encode at the requested quality.
                    using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(png, data.ToArray());
                    // The first ImageMagick binary found in these fixed locations is used.
                    var magick = new[] { "/usr/bin/magick", "/usr/local/bin/magick", "/opt/homebrew/bin/magick", "/usr/bin/convert" }.FirstOrDefault(File.Exists)
                        ?? throw new NotSupportedException($"{ext} output needs ImageMagick");
                    RunTool(magick, png, "-quality", quality.ToString(), output);
                }
                finally { File.Delete(png); }
            }
            // The size is read after any adjustment, so it matches what was written.
            return (bmp.Width, bmp.Height);
        }
        finally { bmp.Dispose(); }
    }

    private static async Task<string> TranscodeAsync(string source, ExportDestination dest)
    {
        var ffmpeg = ThumbnailService.FfmpegPath ?? throw new NotSupportedException("Video conversion needs ffmpeg");
        string output = NewTemp(".mp4");
        // The CRF values are 18 for High, 23 for Medium and 28 otherwise, where a lower value
        // means higher quality. "-map_metadata 0" carries the input's metadata over to the output.
        var args = new List<string> { "-y", "-loglevel", "error", "-i", source,
            "-c:v", dest.VideoFormat == VideoFormat.Hevc ? "libx265" : "libx264",
            "-crf", dest.VideoQuality switch { VideoQuality.High => "18", VideoQuality.Medium => "23", _ => "28" },
            "-c:a", "aac", "-map_metadata", "0" };
        int? height = dest.VideoResolution switch
        {
            VideoResolution.UHD4K => 2160, VideoResolution.FullHD1080p => 1080, VideoResolution.HD720p => 720, _ => null,
        };
        // The height is capped but never raised: a 2160-line source with a 720 target becomes 720
        // lines, and a 480-line source stays at 480. A width of -2 keeps the aspect ratio and an
        // even width.
        if (height is int h) args.AddRange(new[] { "-vf", $"scale=-2:'min({h},ih)'" });
        args.Add(output);
        await Task.Run(() => RunTool(ffmpeg, args.ToArray()));
        return output;
    }

    private static Task ExifToolAsync(params string[] args)
    {
        var exiftool = ThumbnailService.ExifToolPath ?? throw new NotSupportedException("exiftool is missing");
        // "-overwrite_original" makes exiftool edit files in place without leaving a backup copy
        // beside them.
        return Task.Run(() => RunTool(exiftool, args.Prepend("-overwrite_original").ToArray()));
    }

    private static void RunTool(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new IOException("could not start " + System.IO.Path.GetFileName(tool));
        // Stdout is drained in the background while stderr is read, so a full output pipe cannot
        // stall the tool.
        var stdout = proc.StandardOutput.ReadToEndAsync();
        string err = proc.StandardError.ReadToEnd().Trim();
        proc.WaitForExit();
        // Only the first line of stderr is put in the exception message.
        if (proc.ExitCode != 0)
            throw new IOException($"{System.IO.Path.GetFileName(tool)} failed: {err.Split('\n')[0]}");
    }
}
