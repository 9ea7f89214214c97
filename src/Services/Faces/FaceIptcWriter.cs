using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalraVex.Models;

namespace JalraVex.Services.Faces;

/// <summary>
/// Writes confirmed face names into the managed media file's IPTC fields via exiftool.
/// </summary>
public static class FaceIptcWriter
{
    /// <summary>
    /// Resolved once per process; installing the tool later needs a restart to take effect.
    /// </summary>
    private static readonly string? ExifTool = FindExifTool();
    public static bool Available => ExifTool != null;

    private static string? FindExifTool()
    {
        // On Windows only the copy beside the app is used; elsewhere the first existing path wins,
        // in the order listed.
        string[] candidates = OperatingSystem.IsWindows()
            ? [Path.Combine(AppContext.BaseDirectory, "exiftool.exe")]
            : ["/opt/homebrew/bin/exiftool", "/usr/local/bin/exiftool", "/usr/bin/exiftool"];
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Splits a comma-joined IPTC value (MediaAsset.Iptc* fields) into entries.</summary>
    public static string[] SplitList(string joined) =>
        joined.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Adds <paramref name="name"/> to a comma-joined list if not already present.</summary>
    public static string MergeIntoList(string joined, string name)
    {
        List<string> items = SplitList(joined).ToList();
        // Contains ignores case like the sort, so "Anna" is not added beside an existing "anna".
        if (!items.Contains(name, StringComparer.OrdinalIgnoreCase)) items.Add(name);
        items.Sort(StringComparer.OrdinalIgnoreCase);
        return string.Join(", ", items);
    }

    /// <summary>
    /// Writes the asset's IPTC fields (which the caller has already merged with the newly
    /// confirmed face name) into the file on disk. Returns false if exiftool is unavailable
    /// or fails.
    /// </summary>
    public static async Task<bool> WriteAsync(MediaAsset asset, FaceTagMappingConfig cfg)
    {
        // Remote assets have no local file to rewrite, so they always report failure.
        if (asset.IsRemote) return false;
        if (ExifTool == null)
        {
            Console.WriteLine("[FTX-Faces] IPTC write skipped (exiftool missing): " + asset.Filename);
            return false;
        }
        var psi = new System.Diagnostics.ProcessStartInfo(ExifTool)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("-overwrite_original");
        if (cfg.WriteToKeywords)
        {
            // The bare assignment clears the existing list first, so the following per-entry
            // assignments replace the field instead of appending duplicates to what the file
            // already holds.
            psi.ArgumentList.Add("-IPTC:Keywords=");
            foreach (var k in SplitList(asset.IptcKeywords)) psi.ArgumentList.Add("-IPTC:Keywords=" + k);
        }
        if (cfg.WriteToSupplementalCategories)
        {
            // Same clear-then-add pattern as keywords: an empty list from SplitList leaves the
            // field emptied, not untouched.
            psi.ArgumentList.Add("-IPTC:SupplementalCategories=");
            foreach (var k in SplitList(asset.IptcSupplementalCategories))
                psi.ArgumentList.Add("-IPTC:SupplementalCategories=" + k);
        }
        if (cfg.WriteToTitle) psi.ArgumentList.Add("-IPTC:ObjectName=" + asset.IptcObjectName);
        if (cfg.WriteToHeadline) psi.ArgumentList.Add("-IPTC:Headline=" + asset.IptcHeadline);
        if (cfg.WriteToCaption) psi.ArgumentList.Add("-IPTC:Caption-Abstract=" + asset.IptcCaption);
        if (cfg.WriteToSpecialInstructions) psi.ArgumentList.Add("-IPTC:SpecialInstructions=" + asset.IptcInstructions);
        psi.ArgumentList.Add(asset.FilePath);

        try
        {
            return await Task.Run(() =>
            {
                using var p = System.Diagnostics.Process.Start(psi);
                if (p == null) return false;
                // Stderr is read while exiftool runs, so many warnings cannot fill the pipe and
                // stall it.
                var stderr = p.StandardError.ReadToEndAsync();
                // A run past the 30-second wait is killed, so it cannot rewrite the file after the
                // failure is reported; its exit code is then non-zero, or reading it throws into
                // the catch below.
                if (!p.WaitForExit(30_000)) p.Kill(entireProcessTree: true);
                if (p.ExitCode != 0)
                    MetadataWriter.ReportWriteFailure(asset.Filename, stderr.Result.Trim());
                return p.ExitCode == 0;
            });
        }
        catch (Exception ex)
        {
            MetadataWriter.ReportWriteFailure(asset.Filename, ex.Message);
            return false;
        }
    }
}
