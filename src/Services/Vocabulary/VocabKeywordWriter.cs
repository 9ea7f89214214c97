/*
 * Replaces an asset's keyword tags in its own file by running exiftool once per call. WriteAsync
 * clears IPTC Keywords, XMP dc:Subject and XMP lr:HierarchicalSubject, then re-adds each of the
 * asset's values. The process runs on a thread-pool task. A non-zero exit or any exception is
 * passed to MetadataWriter.ReportWriteFailure and returns false. The exiftool path is looked up
 * once, when the class is first used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalraVex.Models;
using JalraVex.Services.Faces;

namespace JalraVex.Services.Vocabulary;

/// <summary>
/// Writes an asset's keywords and hierarchical subjects into its file through exiftool.
/// </summary>
public static class VocabKeywordWriter
{
    /// <summary>Locates the exiftool executable for the current platform.</summary>
    private static string? ResolveExifTool() => (OperatingSystem.IsWindows()
        ? new[] { Path.Combine(AppContext.BaseDirectory, "exiftool.exe") }
        : new[]
        {
            "/opt/homebrew/bin/exiftool",
            "/usr/local/bin/exiftool",
            "/usr/bin/exiftool",
        }).FirstOrDefault(File.Exists);

    /// <summary>
    /// Set once at type initialization, so a null result disables every write for the rest of the
    /// process.
    /// </summary>
    private static readonly string? ExifTool = ResolveExifTool();

    /// <summary>Replaces the file's keywords and hierarchical subjects with the asset's.
    /// Does nothing for remote assets or when exiftool is missing.</summary>
    public static async Task<bool> WriteAsync(MediaAsset asset)
    {
        if (asset.IsRemote) return false;
        if (ExifTool == null) { Console.WriteLine($"[CVKC] keyword write skipped (exiftool missing): {asset.Filename}"); return false; }

        var psi = new ProcessStartInfo(ExifTool) { CreateNoWindow = true, UseShellExecute = false,
                                                   RedirectStandardError = true };
        psi.ArgumentList.Add("-overwrite_original");
        // An empty assignment clears the tag, so the per-keyword additions after it replace the
        // file's list instead of appending to it; these clear arguments must come before the
        // additions.
        psi.ArgumentList.Add("-IPTC:Keywords=");
        psi.ArgumentList.Add("-XMP-dc:Subject=");
        foreach (var keyword in FaceIptcWriter.SplitList(asset.IptcKeywords))
        {
            psi.ArgumentList.Add("-IPTC:Keywords=" + keyword);
            psi.ArgumentList.Add("-XMP-dc:Subject=" + keyword);
        }
        psi.ArgumentList.Add("-XMP-lr:HierarchicalSubject=");
        // The asset holds all hierarchical subjects in one string separated by "; ", so "A; B"
        // becomes two tag values, "A" and "B", and empty pieces are dropped.
        foreach (var hierarchyPath in asset.IptcHierarchicalSubject.Split("; ", StringSplitOptions.RemoveEmptyEntries))
            psi.ArgumentList.Add("-XMP-lr:HierarchicalSubject=" + hierarchyPath);
        psi.ArgumentList.Add(asset.FilePath);

        try
        {
            return await Task.Run(() =>
            {
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                // The wait is capped at 30000 ms so a stuck exiftool cannot hold the task
                // indefinitely.
                proc.WaitForExit(30000);
                if (proc.ExitCode != 0)
                {
                    // Standard error is read only after exit and only on failure, where it becomes
                    // the reported failure message.
                    MetadataWriter.ReportWriteFailure(asset.Filename, proc.StandardError.ReadToEnd().Trim());
                    return false;
                }
                return true;
            });
        }
        catch (Exception ex) { MetadataWriter.ReportWriteFailure(asset.Filename, ex.Message); return false; }
    }
}
