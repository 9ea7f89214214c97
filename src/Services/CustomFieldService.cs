using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalraVex.Models;

namespace JalraVex.Services
{
    // User-defined custom fields, read and written through the `exiftool`
    // binary with targeted `-TAG=value` writes.
    //
    // Formats the app decodes directly get the XMP embedded in the file;
    // everything else (video, RAW, PSD, ...) goes to a `.xmp` sidecar
    // named after the file with the extension replaced
    // (AsShot.CR2 → AsShot.xmp).
    public sealed class CustomFieldValues
    {
        // fieldId (stable identifier; the display Name is a user-mutable
        // label, never a storage key) → display string ("a, b" for lists).
        public Dictionary<string, string> ByFieldId { get; } = new(StringComparer.Ordinal);

        // XMP-ftx fields in the target recognized by NO current definition,
        // as "ftx:name" → value, flagged as orphans for migration.
        public Dictionary<string, string> Orphans { get; } = new(StringComparer.Ordinal);
    }

    public static class CustomFieldService
    {
        private static string? ExifTool => ThumbnailService.ExifToolPath;
        public static bool Available => ExifTool != null;

        // Videos and anything the app can't decode directly take a sidecar
        // rather than embedded XMP.
        public static bool UsesSidecar(MediaAsset asset)
            => asset.IsVideo || !SupportedFormats.DirectlyDecodable.Contains(asset.FileExtension);

        // XMP sidecars follow the convention RAW shooters know from
        // Lightroom/ACR/Bridge/DxO (AsShot.CR2 → AsShot.xmp).
        public static string SidecarPath(MediaAsset asset)
            => System.IO.Path.ChangeExtension(asset.FilePath, ".xmp");

        // Where reads and writes for this asset land.
        public static string TargetPath(MediaAsset asset)
            => UsesSidecar(asset) ? SidecarPath(asset) : asset.FilePath;

        // -----------------------------------------------------------------
        // Per-asset read. Resolves sidecar-vs-file via TargetPath, runs
        // exiftool -j -G1 -a -s -struct, and maps each definition's XMP tag
        // into ByFieldId; unclaimed XMP-ftx:* tags are recorded in Orphans.
        // -----------------------------------------------------------------
        public static async Task<CustomFieldValues> ReadAsync(
            MediaAsset asset, IptcPanelConfig cfg, CancellationToken ct = default)
        {
            var result = new CustomFieldValues();
            if (ExifTool == null || asset.IsRemote) return result;

            var target = TargetPath(asset);
            // No file here means an untouched asset or no sidecar yet. This returns empty rather
            // than letting exiftool report an error.
            if (!System.IO.File.Exists(target)) return result;   // untouched asset / no sidecar yet

            var config = FtxExifToolConfig.Ensure(cfg);
            // Cancelling ct only stops waiting for the task. The exiftool process itself runs on
            // until it exits or reaches the 30 s wait.
            var flat = await Task.Run(() => RunJson(target, config, cfg), ct);
            if (flat == null) return result;

            foreach (var d in cfg.CustomFields)
            {
                var (grp, name) = XmpFieldContract.ResolveTarget(d);
                // The key format must match the -G1 group prefixes that RunJson emits, for example
                // "XMP-ftx:name".
                var key = "XMP-" + XmpFieldContract.ExifToolGroup(grp) + ":" + name;
                if (flat.TryGetValue(key, out var v) && v != null)
                    result.ByFieldId[d.Id] = v;
            }

            // Orphans: any ftx:* leaf in the target not claimed by a current
            // definition.
            var known = cfg.CustomFields
                .Select(d => XmpFieldContract.ResolveTarget(d))
                .Where(t => t.Prefix == "ftx").Select(t => t.Name)
                .ToHashSet(StringComparer.Ordinal);
            // Only the ftx namespace is checked for orphans. Definitions pointing at other XMP
            // groups never cause their tags to be reported.
            foreach (var (k, v) in flat)
            {
                if (!k.StartsWith("XMP-ftx:", StringComparison.Ordinal)) continue;
                // 8 is the length of "XMP-ftx:", so leaf is the bare tag name.
                var leaf = k[8..];
                if (!known.Contains(leaf)) result.Orphans["ftx:" + leaf] = v;
            }
            return result;
        }

        // exiftool -j -G1 -a -s, parsed into "GRP:Tag" → display string.
        private static Dictionary<string, string>? RunJson(
            string target, string? config, IptcPanelConfig _cfg)
        {
            var psi = NewPsi(config, redirectOut: true);
            psi.ArgumentList.Add("-j");
            psi.ArgumentList.Add("-G1");
            psi.ArgumentList.Add("-a");
            psi.ArgumentList.Add("-s");
            psi.ArgumentList.Add("-struct");
            psi.ArgumentList.Add(target);

            try
            {
                using var p = Process.Start(psi);
                if (p == null) return null;
                // stdout is read to the end before waiting, so a large JSON output cannot fill the
                // pipe and stall the child. stderr is redirected but never read here.
                var json = p.StandardOutput.ReadToEnd();
                p.WaitForExit(30_000);
                if (string.IsNullOrWhiteSpace(json)) return null;

                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array
                    || doc.RootElement.GetArrayLength() == 0) return null;
                // exiftool -j emits one object per input file. Only one file is passed, so only
                // element 0 matters.
                var obj = doc.RootElement[0];

                var flat = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var prop in obj.EnumerateObject())
                {
                    var v = prop.Value;
                    // Booleans, objects (from -struct) and nulls map to null and are dropped from
                    // the result.
                    string? s = v.ValueKind switch
                    {
                        JsonValueKind.String => v.GetString(),
                        JsonValueKind.Number => v.ToString(),
                        // List fields come back as arrays; join them.
                        JsonValueKind.Array => string.Join(", ",
                            v.EnumerateArray()
                             .Select(e => e.ValueKind == JsonValueKind.String
                                 ? e.GetString() : e.ToString())
                             .Where(x => !string.IsNullOrEmpty(x))),
                        _ => null,
                    };
                    if (s != null) flat[prop.Name] = s;
                }
                return flat;
            }
            catch (Exception) { return null; }
        }

        // -----------------------------------------------------------------
        // Per-asset write: targeted -TAG=value for each populated field,
        // embedded into the file or written to the sidecar, per TargetPath.
        // -----------------------------------------------------------------
        public static async Task<bool> WriteAsync(
            MediaAsset asset,
            IptcPanelConfig cfg,
            IReadOnlyDictionary<string, string> valuesByFieldId,
            CancellationToken ct = default)
        {
            if (ExifTool == null || asset.IsRemote) return false;

            // Only fields with a value.
            var populated = cfg.CustomFields.Where(d => valuesByFieldId.ContainsKey(d.Id)).ToList();
            // Fields missing from the dictionary are left as they are in the file rather than
            // cleared.
            if (populated.Count == 0) return true;   // nothing to write, not a failure

            var config = FtxExifToolConfig.Ensure(cfg);
            var target = TargetPath(asset);
            // First sidecar: `-o` CREATES (no `-overwrite_original` —
            // that selects in-place mode and would refuse to make one).
            var creatingSidecar = UsesSidecar(asset) && !System.IO.File.Exists(target);
            var psi = NewPsi(config, redirectOut: false);
            if (creatingSidecar)
            {
                psi.ArgumentList.Add("-o");
                psi.ArgumentList.Add(target);
            }
            else
            {
                psi.ArgumentList.Add("-overwrite_original");
            }

            foreach (var d in populated)
            {
                var tag = XmpFieldContract.ExifToolTag(d);
                // A null value writes "-TAG=", which clears the tag.
                var formatted = valuesByFieldId[d.Id] ?? "";
                if (CustomFieldTypes.IsList(d.ValueType))
                {
                    // Clear-then-add so the result is exactly the saved set;
                    // each comma-separated token becomes its own bag item.
                    psi.ArgumentList.Add("-" + tag + "=");
                    foreach (var tok in formatted.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                 .Select(s => s.Trim()).Where(s => s.Length > 0))
                        psi.ArgumentList.Add("-" + tag + "=" + tok);
                }
                else
                {
                    psi.ArgumentList.Add("-" + tag + "=" + formatted);
                }
            }
            if (!creatingSidecar) psi.ArgumentList.Add(target);

            try
            {
                return await Task.Run(() =>
                {
                    using var p = Process.Start(psi);
                    if (p == null) { MetadataWriter.ReportWriteFailure(asset.Filename, "could not start exiftool"); return false; }
                    // stderr is read to the end before waiting so it cannot block the child. A
                    // timeout leaves the process running, and ExitCode would then throw into the
                    // catch below.
                    var stderr = p.StandardError.ReadToEnd();
                    p.WaitForExit(30_000);
                    if (p.ExitCode != 0) { MetadataWriter.ReportWriteFailure(asset.Filename, stderr.Trim()); return false; }
                    // Runs only after exit code 0, so this app's own write is not later mistaken
                    // for an outside change.
                    ExternalChangeGuard.AdoptCurrentStamp(asset);
                    return true;
                }, ct);
            }
            catch (Exception ex) { MetadataWriter.ReportWriteFailure(asset.Filename, ex.Message); return false; }
        }

        private static System.Diagnostics.ProcessStartInfo NewPsi(string? config, bool redirectOut)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(ExifTool!)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = redirectOut,
            };
            // The -config pair must come before every other argument; exiftool reads its config
            // only when it is given first.
            if (config != null) { psi.ArgumentList.Add("-config"); psi.ArgumentList.Add(config); }
            return psi;
        }

    }

    // Export destinations, one JSON file each under
    // Pictures/JalraVex Library/.destinations.
    public static class DestinationStorage
    {
        private static readonly string Dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "JalraVex Library", ".destinations");

        public static List<ExportDestination> LoadAll()
        {
            var list = new List<ExportDestination>();
            try
            {
                if (!System.IO.Directory.Exists(Dir)) return list;
                foreach (var f in System.IO.Directory.EnumerateFiles(Dir, "*.json"))
                {
                    try
                    {
                        // One unreadable or malformed file is skipped without hiding the other
                        // destinations.
                        var d = JsonSerializer.Deserialize<ExportDestination>(System.IO.File.ReadAllText(f));
                        if (d != null) list.Add(d);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return list.OrderBy(d => d.SortOrder).ToList();
        }

        public static void Save(ExportDestination d)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Dir);
                // Id is used directly as the file name. Saving again with the same Id replaces
                // that file, so Id must be a valid file-name fragment.
                d.ModifiedDate = DateTime.UtcNow;
                System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, d.Id + ".json"),
                    JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { AppCore.AppState.Shared.StatusMessage = $"⚠ Couldn't save destination {d.Name}: {ex.Message}"; }
        }

        public static void Delete(ExportDestination d)
        {
            try { System.IO.File.Delete(System.IO.Path.Combine(Dir, d.Id + ".json")); }
            catch (Exception) { }
        }
    }
}
