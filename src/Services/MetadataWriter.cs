/*
 * Writes a media asset's IPTC, XMP, rating and label fields into its local file by launching
 * exiftool with one argument per tag, and also writes pick and reject states on their own. The
 * tool path is resolved once when the type loads. When no tool is found, each write reports the
 * missing tool (at most once per session) and returns without writing. WriteAsync builds the full
 * argument list and runs the process on the thread pool, while WritePickStatusAsync takes a
 * per-path semaphore so that pick writes to the same file run one at a time. After a write,
 * ExternalChangeGuard adopts the file's current stamp. Failures go to the console, an error log
 * and the status bar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalraVex.Models;

namespace JalraVex.Services
{
    public static class MetadataWriter
    {
        // Found once.
        private static readonly string? ExifTool = ResolveExifTool();

        // Per-file async lock — two rapid pick clicks can't race inside ExifTool.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> PickLocks = new();

        public static bool Available => ExifTool != null;

        /// <summary>
        /// On Windows it looks only for exiftool.exe beside the app binary. Other platforms check
        /// three fixed install paths in order, and the first one that exists wins. It returns null
        /// when no candidate exists, which makes Available false.
        /// </summary>
        private static string? ResolveExifTool()
        {
            string[] candidates = OperatingSystem.IsWindows()
                ? new[] { Path.Combine(AppContext.BaseDirectory, "exiftool.exe") }
                : new[] { "/opt/homebrew/bin/exiftool", "/usr/local/bin/exiftool", "/usr/bin/exiftool" };
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Returns true only when exiftool exits with code 0. Remote assets, a missing tool, a
        /// failed start, a nonzero exit and a thrown exception all return false, and every case
        /// except the remote one is reported.
        /// </summary>
        public static async Task<bool> WriteAsync(MediaAsset asset)
        {
            // Remote entries are not written from here.
            if (asset.IsRemote) return false;
            if (ExifTool == null) { ReportMissingTool(); return false; }
            
            var psi = new ProcessStartInfo(ExifTool)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("-overwrite_original");
            // A changed empty field writes empty values — tag deletion must reach the file.
            // known: whether the fields came from a real readback. Only then can we tell
            // "the user emptied it" from metadata that never loaded.
            bool known = asset.MetadataLoaded;
            // While the fields were never read back, an empty value adds no argument, so it cannot
            // erase a tag the file may hold. Once the fields are known, "-TAG=" with nothing after
            // it deletes the tag. Example: with known false and an empty City, no City argument is
            // added.
            void AddTag(string tag, string value) { if (!known && string.IsNullOrEmpty(value)) return; psi.ArgumentList.Add($"-{tag}={value}"); }
            // Writes the same value to the IIM tag and its XMP counterpart, and both pass through
            // AddTag's empty-value rule.
            void AddTwin(string iimTag, string xmpTag, string value)
            {
                AddTag($"IPTC:{iimTag}", value);
                AddTag($"XMP-{xmpTag}", value);
            }
            // Repeatable sets must be cleared before being appended, or they only ever grow.
            void AddList(string tag, IEnumerable<string> values)
            {
                // Blank entries are dropped first, so ["a", " ", ""] becomes ["a"], and a list of
                // only blanks is treated as empty.
                var clean = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                // An empty list clears the file's list, but only when the fields were read back
                // (known); otherwise the file's list stays as it is.
                if (clean.Count == 0) { if (known) psi.ArgumentList.Add($"-{tag}="); return; }
                // The bare "-TAG=" comes first so the later "-TAG=value" arguments replace the
                // stored list instead of adding to it.
                psi.ArgumentList.Add($"-{tag}=");
                // Example: keywords ["sky", "sea"] produce "-IPTC:Keywords=", then
                // "-IPTC:Keywords=sky", then "-IPTC:Keywords=sea".
                foreach (var v in clean) psi.ArgumentList.Add($"-{tag}={v}");
            }

            AddTwin("ObjectName", "dc:Title", asset.IptcObjectName);
            AddTwin("Headline", "photoshop:Headline", asset.IptcHeadline);
            AddTwin("Caption-Abstract", "dc:Description", asset.IptcCaption);
            AddTwin("By-line", "dc:Creator", asset.IptcByline);
            AddTwin("By-lineTitle", "photoshop:AuthorsPosition", asset.IptcBylineTitle);
            AddTwin("Credit", "photoshop:Credit", asset.IptcCredit);
            AddTwin("Source", "photoshop:Source", asset.IptcSource);
            AddTwin("CopyrightNotice", "dc:Rights", asset.IptcCopyright);
            // Contact is written to IPTC only, with no XMP counterpart.
            AddTag("IPTC:Contact", asset.IptcContact);
            AddTwin("Writer-Editor", "photoshop:CaptionWriter", asset.IptcCaptionWriter);
            AddTwin("City", "photoshop:City", asset.IptcCity);
            AddTwin("Sub-location", "iptcCore:Location", asset.IptcSublocation);
            AddTwin("Province-State", "photoshop:State", asset.IptcProvinceState);
            AddTwin("Country-PrimaryLocationName", "photoshop:Country", asset.IptcCountryName);
            AddTwin("Country-PrimaryLocationCode", "iptcCore:CountryCode", asset.IptcCountryCode);
            AddTwin("SpecialInstructions", "photoshop:Instructions", asset.IptcInstructions);
            AddTwin("OriginalTransmissionReference", "photoshop:TransmissionReference", asset.IptcTransmissionRef);
            AddTwin("Category", "photoshop:Category", asset.IptcCategory);
            AddTwin("Urgency", "photoshop:Urgency", asset.IptcUrgency);
            AddTag("IPTC:EditStatus", asset.IptcEditStatus);
            AddTag("IPTC:ObjectCycle#", asset.IptcObjectCycle);
            AddTag("IPTC:OriginatingProgram", asset.IptcOriginatingProgram);
            AddTwin("LanguageIdentifier", "dc:Language", asset.IptcLanguage);

            // The keywords are split once and reused, so IPTC Keywords and XMP dc:Subject receive
            // the same list.
            var keywords = JalraVex.Services.Faces.FaceIptcWriter.SplitList(asset.IptcKeywords).ToList();
            AddList("IPTC:Keywords", keywords);
            AddList("XMP-dc:Subject", keywords);
            AddList("IPTC:SupplementalCategories", JalraVex.Services.Faces.FaceIptcWriter.SplitList(asset.IptcSupplementalCategories));
            // Unlike the lists above, this one splits only on the exact separator "; " rather than
            // through SplitList. Empty pieces are removed.
            AddList("XMP-lr:HierarchicalSubject", asset.IptcHierarchicalSubject.Split("; ", StringSplitOptions.RemoveEmptyEntries));

            // The rating is written whether or not the fields were read back. A rating of zero or
            // below clears the tag. Example: Rating 3 gives "-XMP-xmp:Rating=3".
            psi.ArgumentList.Add(asset.Rating > 0 ? $"-XMP-xmp:Rating={asset.Rating}" : "-XMP-xmp:Rating=");
            // Pick and Reject take precedence over the color label, so a picked asset with a red
            // label writes "Pick". With no pick state and ColorLabel.None, no Label argument is
            // added and the file's existing label is left unchanged.
            string? label = asset.PickStatus == PickStatus.Pick ? "Pick"
                          : asset.PickStatus == PickStatus.Reject ? "Reject"
                          : asset.ColorLabel != ColorLabel.None ? asset.ColorLabel.ToString() : null;
            if (label != null) psi.ArgumentList.Add($"-XMP-xmp:Label={label}");
            // The file path goes last, after every tag argument that applies to it.
            psi.ArgumentList.Add(asset.FilePath);

            try
            {
                return await Task.Run(() =>
                {
                    using var proc = Process.Start(psi);
                    if (proc == null) { ReportWriteFailure(asset.Filename, "could not start exiftool"); return false; }
                    // Standard error is read to the end before waiting for exit. It carries both
                    // the failure detail and the warnings checked below.
                    string err = proc.StandardError.ReadToEnd().Trim();
                    proc.WaitForExit(30000);
                    if (proc.ExitCode != 0) { ReportWriteFailure(asset.Filename, err); return false; }
                    // exiftool keeps "Warning" lines at exit 0 — surface truncation so
                    // "status truth" stops meaning "FTX thinks it worked".
                    if (err.Contains("truncated", StringComparison.OrdinalIgnoreCase))
                        FtxLog.Warn($"{asset.Filename}: {err}  (the XMP twin keeps the full value)");
                    // Restamp so our own write isn't mistaken for an external change next load.
                    ExternalChangeGuard.AdoptCurrentStamp(asset);
                    return true;
                });
            }
            catch (Exception ex)
            {
                // An exception from starting or waiting on the process is reported with its
                // message and turns into false.
                ReportWriteFailure(asset.Filename, ex.Message);
                return false;
            }
        }

        // Pick/reject/deselect writes, serialized per file.
        public static async Task WritePickStatusAsync(MediaAsset asset, PickStatus status)
        {
            if (asset.IsRemote) return;
            if (ExifTool == null) { ReportMissingTool(); return; }

            string path = asset.FilePath;
            // Each file path gets its own semaphore with a count of 1, created on first use and
            // kept in the dictionary. Writes to different paths do not wait on each other.
            var sem = PickLocks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
            await sem.WaitAsync();
            try
            {
                await Task.Run(() =>
                {
                    // Pick and Reject overwrite the label without checking it. Any other status is
                    // handled as a deselect.
                    if (status is PickStatus.Pick or PickStatus.Reject)
                        RunExifWrite(path, "-XMP-xmp:Label=" + (status == PickStatus.Pick ? "Pick" : "Reject"));
                    else // deselect — only clear a legacy pick/reject; real color labels survive
                    {
                        // Deselect reads the current label first, so a color label such as "Red"
                        // stays in place. Only "Pick" or "Reject", matched case-insensitively, is
                        // cleared.
                        string? label = ReadXmpLabel(path);
                        if (string.Equals(label, "Pick", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(label, "Reject", StringComparison.OrdinalIgnoreCase))
                            RunExifWrite(path, "-XMP-xmp:Label=");
                    }
                });
                // This runs whenever the Task.Run body finishes without throwing, including the
                // deselect case where no write was needed.
                ExternalChangeGuard.AdoptCurrentStamp(asset);
            }
            catch (Exception ex)
            {
                ReportWriteFailure(asset.Filename, ex.Message);
            }
            finally
            {
                // The release is in finally so that a failed write does not leave the path locked
                // for later pick clicks.
                sem.Release();
            }
        }

        /// <summary>
        /// Writes a single tag in place. A failure is reported but not thrown or returned, so the
        /// caller cannot tell whether the write landed.
        /// </summary>
        private static void RunExifWrite(string path, string tagArg)
        {
            using var proc = Process.Start(new ProcessStartInfo(ExifTool!)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                ArgumentList = { "-overwrite_original", tagArg, path },
            });
            if (proc == null) { ReportWriteFailure(Path.GetFileName(path), "could not start exiftool"); return; }
            proc.WaitForExit(30000);
            if (proc.ExitCode != 0)
                ReportWriteFailure(Path.GetFileName(path), proc.StandardError.ReadToEnd().Trim());
        }

        // Passes the path as a separate argument.
        private static string? ReadXmpLabel(string path)
        {
            using var proc = Process.Start(new ProcessStartInfo(ExifTool!)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "-s3", "-XMP-xmp:Label", path },
            });
            // Returns null when the process could not start or the label is absent. With -s3,
            // exiftool prints only the bare value.
            if (proc == null) return null;
            string label = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(30000);
            return label.Length > 0 ? label : null;
        }

        /// <summary>
        /// A static flag set on the first report. Nothing in this class resets it.
        /// </summary>
        private static bool _missingToolReported;

        // Once per session — exiftool missing silently broke every write, and the app
        // kept reporting pick actions as if they'd landed.
        public static void ReportMissingTool()
        {
            if (_missingToolReported) return;
            _missingToolReported = true;
            string msg = "exiftool is missing or blocked — no metadata can be read or written";
            FtxLog.Error(msg, null);
            // Post hands the status-message assignment to the UI thread, since callers may be
            // running on a thread-pool thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                AppCore.AppState.Shared.StatusMessage = Localization.Loc.T("⚠ exiftool is missing or blocked. Metadata cannot be saved."));
        }

        public static void ReportWriteFailure(string filename, string detail)
        {
            Console.WriteLine($"[FTX] metadata write failed {filename}: {detail}");
            try
            {
                // The log lives at ApplicationData/JalraVex/error.log. Any exception while
                // appending is swallowed, so a logging failure never stops the status message
                // below.
                var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "error.log");
                File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} metadata write failed {filename}: {detail}\n");
            }
            catch { }
            // The status bar shows only the file name; the detail goes to the console and the log.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                AppCore.AppState.Shared.StatusMessage = $"⚠ Couldn't save metadata to {filename}");
        }
    }
}
