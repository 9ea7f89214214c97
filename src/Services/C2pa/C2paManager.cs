using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using JalraVex.Models;

namespace JalraVex.Services.C2pa;

/// <summary>
/// C2PA content credentials, via the c2patool CLI.
///
/// Verification needs NO key — `c2patool file.jpg` shows signer, date and tool
/// for anything with a manifest. Signing needs an enrolled signing key and
/// certificate chain.
///
/// Manifests use the c2patool 0.9.x JSON format (`title`, `claim_generator`).
/// The c2patool release we pin is 0.9.12; the manifest format differs in 0.26+,
/// so re-verify the whole signing path before any bump.
/// </summary>
public static class C2paManager
{
    /// <summary>Our claim generator identity, embedded in every manifest we sign.</summary>
    public const string ClaimGenerator = "JalraVex/10.1";

    /// <summary>
    /// The c2patool release we pin. Any other version is reported as a warning
    /// by <see cref="VerifyToolAsync"/>.
    /// </summary>
    public const string PinnedToolVersion = "0.9.12";

    /// <summary>
    /// The c2patool binary used by this build, or null when it is unavailable.
    /// Resolved next to the executable first, then in the Homebrew locations on
    /// non-Windows systems. It always runs as a separate process.
    /// </summary>
    public static readonly string? ToolPath = ResolveTool();

    private static string? ResolveTool()
    {
        string[] candidates = OperatingSystem.IsWindows()
            ? [Path.Combine(AppContext.BaseDirectory, "c2patool", "c2patool.exe"),
               Path.Combine(AppContext.BaseDirectory, "c2patool.exe")]
            : [Path.Combine(AppContext.BaseDirectory, "c2patool", "c2patool"),
               // Homebrew: Apple Silicon Macs use /opt/homebrew, Intel /usr/local.
               "/opt/homebrew/bin/c2patool",
               "/usr/local/bin/c2patool"];
        foreach (string candidate in candidates)
        {
            // The first existing file wins, so a bundled binary always takes precedence over the
            // Homebrew locations.
            if (File.Exists(candidate)) return candidate;
            // A directory at a candidate path is logged and skipped, and the search continues with
            // the next candidate.
            if (Directory.Exists(candidate))
                FtxLog.Error($"[C2PA] {candidate} is a DIRECTORY, not the binary — bundling is broken");
        }
        return null;
    }

    private static readonly HashSet<string> SignableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "webp", "avif", "heic", "heif", "tif", "tiff", "dng",
        "mp4", "m4a", "mov", "wav", "mp3", "svg",
    };

    /// <summary>
    /// None is also cached, so "no manifest" answers are not re-run until the file changes.
    /// </summary>
    private static readonly Provenance None = new(false, C2paStatus.Unknown, null, null, null, null, null, null);

    public static async Task<string> VerifyToolAsync()
    {
        // Root certificate first, independent of the tool: a broken entry here is
        // reported before anything is signed.
        try
        {
            // Assert throws when the embedded root cannot be parsed. The message is returned
            // before the tool is checked, so that this failure is never masked by a missing tool.
            string info = C2paCertificates.Assert();
            FtxLog.Info($"[C2PA] {info}");
        }
        catch (Exception ex)
        {
            FtxLog.Error("[C2PA] EMBEDDED ROOT CERTIFICATE IS UNPARSEABLE — signing cannot work", ex);
            return $"C2PA broken: embedded root certificate is invalid ({ex.Message})";
        }

        if (ToolPath is null)
        {
            FtxLog.Error("[C2PA] c2patool not found next to the executable — signing unavailable");
            return "C2PA unavailable: c2patool is missing from this install";
        }
        try
        {
            string version = (await RunAsync(ToolPath, ["--version"], TimeSpan.FromSeconds(20))).Trim();
            FtxLog.Info($"[C2PA] tool: {version} at {ToolPath}");
            // Containment rather than equality is used because the version output carries the tool
            // name as a prefix.
            if (!version.Contains(PinnedToolVersion, StringComparison.Ordinal))
            {
                FtxLog.Warn($"[C2PA] expected c2patool {PinnedToolVersion}, found '{version}' — "
                            + "signing may fail (manifest format differs between 0.9.x and 0.26+)");
                return $"C2PA warning: bundled c2patool is {version}, expected {PinnedToolVersion}";
            }
            return $"C2PA ready ({version})";
        }
        catch (Exception ex)
        {
            FtxLog.Error("[C2PA] c2patool failed to run", ex);
            return $"C2PA unavailable: c2patool failed to run ({ex.Message})";
        }
    }

    public static bool CanSign(string path)
        => SignableExtensions.Contains(Path.GetExtension(path).TrimStart('.'));

    /// <summary>
    /// Signing needs BOTH the tool and an enrolled device key. The tool alone is
    /// not the gate: verification works without a key.
    /// </summary>
    public static bool IsSigningAvailable => ToolPath is not null && C2paKeyStore.IsSigningReady;

    /// <summary>
    /// Creates a manifest over <paramref name="source"/> and writes it to
    /// <paramref name="destination"/>, leaving the source untouched. For a source
    /// that already carries a manifest, that existing chain becomes the PARENT in
    /// the new manifest.
    /// </summary>
    /// <param name="parentPath">Explicit ingredient source. Null means "probe the
    /// source for its own manifest" when <paramref name="probeForParent"/> is set.</param>
    /// <param name="probeForParent">Whether to probe the source for an existing
    /// manifest when no <paramref name="parentPath"/> is given.</param>
    public static async Task SignAsync(string source, string destination, MediaAsset? asset = null,
        string action = "c2pa.imported", string? parentPath = null,
        string? digitalSourceType = null, bool probeForParent = true,
        CancellationToken ct = default)
    {
        if (ToolPath is null) throw new InvalidOperationException("c2patool is missing from this install");
        // The checks run before any work directory is created, so a refusal leaves nothing on
        // disk.
        if (!C2paKeyStore.IsSigningReady)
            throw new InvalidOperationException("C2PA is not enrolled — sign in to Pilot to enable signing");
        if (!File.Exists(source)) throw new FileNotFoundException("Source file not found", source);
        if (!CanSign(source))
            throw new NotSupportedException($"C2PA cannot embed a manifest in .{Path.GetExtension(source).TrimStart('.')} files");

        string? pem = C2paKeyStore.ExportPrivateKeyPem()
                      ?? throw new InvalidOperationException("Could not read the signing key");
        string chainPem = C2paKeyStore.SigningChainPem()
                          ?? throw new InvalidOperationException("Signing certificate chain is not available");

        string work = Path.Combine(WorkRoot, "sign-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        string keyFile = Path.Combine(work, "key.pem");
        string chainFile = Path.Combine(work, "chain.pem");
        string manifestFile = Path.Combine(work, "manifest.json");
        try
        {
            await File.WriteAllTextAsync(keyFile, pem, ct);
            await File.WriteAllTextAsync(chainFile, chainPem, ct);

            // An explicit parentPath always wins, even when probeForParent is false. The probe
            // goes through ReadAsync and its cache, and HasManifestAsync turns any read failure
            // into "no parent".
            string? parent = parentPath ?? (probeForParent && await HasManifestAsync(source, ct) ? source : null);
            string manifestJson = BuildManifest(asset, source, action, chainFile, keyFile, digitalSourceType);
            await File.WriteAllTextAsync(manifestFile, manifestJson, ct);

            var args = new List<string> { source };
            if (parent is not null)
            {
                args.Add("-p");
                args.Add(parent);
            }
            // --force lets the tool overwrite an existing destination. SignInPlaceAsync relies on
            // this less than on the rename, but a caller passing an existing path depends on it.
            args.AddRange(["-m", manifestFile, "-o", destination, "--force"]);
            string output = await RunAsync(ToolPath, args, TimeSpan.FromMinutes(10), ct);

            // A zero exit code alone is not trusted. A missing or empty output file is treated as
            // failure and carries the first 400 characters of the tool's output.
            if (!File.Exists(destination) || new FileInfo(destination).Length == 0)
                throw new InvalidOperationException("c2patool produced no output: " + Trim(output));

            FtxLog.Info($"[C2PA] signed {Path.GetFileName(destination)} ({action})");
            // The destination may have been cached earlier as unsigned under the same path, so
            // every entry for it is dropped.
            InvalidateCache(destination);
        }
        finally
        {
            // The key is overwritten before the directory is removed. If the delete below fails,
            // SweepWorkRoot can shred and remove the leftover later.
            TryShred(keyFile); // private key: zero before delete
            try { Directory.Delete(work, recursive: true); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Signs a file that already exists, in place. C2PA cannot write into its
    /// input, so this signs to a scratch file and swaps it in.
    /// <paramref name="probeForParent"/> is forwarded to <see cref="SignAsync"/>.
    /// </summary>
    public static async Task SignInPlaceAsync(string path, MediaAsset? asset = null,
        string action = "c2pa.imported", string? parentPath = null, bool probeForParent = true,
        CancellationToken ct = default)
    {
        string scratch = Path.Combine(WorkRoot, "sign-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        // The original extension is kept because the tool picks the container format from the
        // output file's extension.
        string tmp = Path.Combine(scratch, "out" + Path.GetExtension(path));
        try
        {
            await SignAsync(path, tmp, asset, action, parentPath, digitalSourceType: null, probeForParent, ct);
            // The signed file replaces the original only after SignAsync has fully succeeded. On
            // failure the original is left untouched and the scratch directory is removed.
            File.Move(tmp, path, overwrite: true);
            // The rename changes the path's mtime and size, so the cache key also changes. Entries
            // under the old key are removed explicitly.
            InvalidateCache(path);
        }
        finally
        {
            try { Directory.Delete(scratch, recursive: true); }
            catch (Exception) { }
        }
    }

    private static string BuildManifest(MediaAsset? asset, string sourcePath, string action,
        string chainFile, string keyFile, string? digitalSourceType)
    {
        // The asset's library filename is preferred over the path's name, because the source may
        // be a scratch copy.
        string fileName = asset?.Filename ?? Path.GetFileName(sourcePath);
        string ext = Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();

        var actions = new JsonObject
        {
            ["actions"] = new JsonArray(new JsonObject
            {
                ["action"] = action,
                ["softwareAgent"] = ClaimGenerator,
                ["when"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            }),
        };
        var assertions = new JsonArray(new JsonObject
        {
            ["label"] = "c2pa.actions.v2",
            ["data"] = actions,
        });

        // stds.iptc credit_line from the asset's IPTC credit, else its byline.
        // Omitted when there is none rather than emitted empty.
        var iptc = new JsonObject();
        string? credit = FirstNonEmpty(asset?.IptcCredit, asset?.IptcByline);
        if (credit is not null) iptc["credit_line"] = credit;
        if (digitalSourceType is not null) iptc["digitalSourceType"] = digitalSourceType;
        // The stds.iptc assertion is added only when it has at least one field.
        if (iptc.Count > 0)
            assertions.Add(new JsonObject { ["label"] = "stds.iptc", ["data"] = iptc });

        var manifest = new JsonObject
        {
            ["sign_cert"] = chainFile,
            ["private_key"] = keyFile,
            ["alg"] = "es256",
            ["claim_generator"] = ClaimGenerator,
            ["title"] = fileName,
            ["format"] = MimeType(ext),
            ["assertions"] = assertions,
        };
        // The key and chain are referenced by file path, so the manifest file is only valid while
        // the work directory exists.
        return manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private static string MimeType(string ext) => ext switch
    {
        "jpg" or "jpeg" => "image/jpeg",
        "png" => "image/png",
        "webp" => "image/webp",
        "avif" => "image/avif",
        "heic" => "image/heic",
        "heif" => "image/heif",
        "tif" or "tiff" => "image/tiff",
        "dng" => "image/x-adobe-dng",
        "svg" => "image/svg+xml",
        "mp4" => "video/mp4",
        "mov" => "video/quicktime",
        "m4a" => "audio/mp4",
        "wav" => "audio/wav",
        "mp3" => "audio/mpeg",
        _ => "application/octet-stream",
    };

    public static async Task<Provenance> ReadAsync(string path, CancellationToken ct = default)
    {
        if (ToolPath is null || !File.Exists(path)) return None;

        // Cached on the file's path + mtime + size, so only a changed file is
        // read again.
        string key = CacheKey(path);
        if (Cache.TryGetValue(key, out var cached))
            return cached;

        string output;
        // Cancellation is rethrown rather than turned into None, so a cancelled scan does not mark
        // an asset as checked.
        try { output = await RunAsync(ToolPath, [path], TimeSpan.FromSeconds(60), ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Tool failures and timeouts are not cached, so the next read tries again. Only empty
            // output and parsed results are stored.
            FtxLog.Warn($"[C2PA] could not read {Path.GetFileName(path)}: {ex.Message}");
            return None;
        }

        if (string.IsNullOrWhiteSpace(output))
        {
            Store(key, None);
            return None;
        }

        Provenance result;
        try { result = Parse(output); }
        catch (Exception ex)
        {
            FtxLog.Warn($"[C2PA] unparseable manifest in {Path.GetFileName(path)}: {ex.Message}");
            // Output that is not valid JSON still proves a manifest exists, so it is cached as
            // Unverified rather than as None. The file is not re-run until it changes.
            result = None with { HasManifest = true, Status = C2paStatus.Unverified };
        }
        Store(key, result);
        return result;
    }

    /// <summary>
    /// Reads the asset's own file and copies the result onto the asset. Remote
    /// assets and assets already checked are skipped.
    /// </summary>
    public static async Task ReadIntoAsync(MediaAsset asset, CancellationToken ct = default)
    {
        // C2paChecked is set on the UI thread below, so an asset is read at most once per session.
        // This holds even when the result was None.
        if (asset.IsRemote || asset.C2paChecked) return;

        Provenance p = await ReadAsync(asset.FilePath, ct);
        // MediaAsset properties are bound to the UI and are only assigned on the dispatcher
        // thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            asset.C2paHasManifest = p.HasManifest;
            asset.C2paStatus = p.Status;
            asset.C2paSigner = p.Signer;
            asset.C2paSignedDate = p.SignedDate;
            asset.C2paClaimGenerator = p.ClaimGenerator;
            asset.C2paDigitalSourceType = p.DigitalSourceType;
            asset.C2paAiTool = p.AiTool;
            asset.C2paChecked = true;
        });
    }

    /// <summary>Whether the file currently has a manifest at all.</summary>
    public static async Task<bool> HasManifestAsync(string path, CancellationToken ct = default)
    {
        try { return (await ReadAsync(path, ct)).HasManifest; }
        catch (Exception) { return false; }
    }

    // ── Parsing ──────────────────────────────────────────────────────────────

    private static Provenance Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        string? activeLabel = Str(root, "active_manifest");
        JsonElement manifest = root;
        // When active_manifest names a manifest inside "manifests", that manifest is read.
        // Otherwise the root object itself is treated as the manifest.
        if (activeLabel is not null && root.TryGetProperty("manifests", out var manifests)
            && manifests.TryGetProperty(activeLabel, out var active))
            manifest = active;

        string? signer = null, signedDate = null;
        if (manifest.TryGetProperty("signature_info", out var sig))
        {
            // issuer is preferred over common_name. Str treats an empty string as absent, so the
            // fallback also applies to "".
            signer = Str(sig, "issuer") ?? Str(sig, "common_name");
            signedDate = Str(sig, "time");
        }

        // claim_generator is a plain string in 0.9.x, an array of objects in
        // c2pa-rs 0.26+. Handle both so a tool bump alone cannot blind the reader.
        string? claimGenerator = null;
        if (manifest.TryGetProperty("claim_generator", out var cg))
            claimGenerator = cg.ValueKind switch
            {
                JsonValueKind.String => cg.GetString(),
                JsonValueKind.Array when cg.GetArrayLength() > 0 => Str(cg[0], "name"),
                _ => null,
            };

        string? digitalSourceType = null, aiTool = null;
        bool hasEditAction = false;
        if (manifest.TryGetProperty("assertions", out var assertions) && assertions.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in assertions.EnumerateArray())
            {
                // Labels are matched by substring so that versioned labels such as c2pa.actions.v2
                // are matched as well.
                string label = Str(a, "label") ?? "";
                if (!a.TryGetProperty("data", out var data)) continue;

                if (label.Contains("stds.exif") || label.Contains("stds.iptc"))
                {
                    string? dst = Str(data, "digitalSourceType") ?? Str(data, "Exif:DigitalSourceType");
                    // Only the last assertion with a source type counts. ShortDst keeps the last
                    // path segment, so a full IPTC URI compares equal to the bare term used below.
                    if (dst is not null) digitalSourceType = ShortDst(dst);
                }

                if (label.Contains("c2pa.actions") && data.TryGetProperty("actions", out var acts)
                    && acts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var act in acts.EnumerateArray())
                    {
                        string an = Str(act, "action") ?? "";
                        if (an.Contains("edited") || an.Contains("placed") || an.Contains("color"))
                            hasEditAction = true;

                        string? agent = SoftwareAgent(act);
                        // The last matching agent across all actions wins. The claim generator is
                        // used only when no action names a known AI tool.
                        if (agent is not null && IsKnownAiAgent(agent)) aiTool = agent;
                    }
                }
            }
        }
        if (aiTool is null && claimGenerator is not null && IsKnownAiAgent(claimGenerator))
            aiTool = claimGenerator;

        // validation_status codes. Only signingCredential.untrusted can mean
        // Untrusted: that is the specific finding for a good signature whose
        // credential does not chain to an approved root. Any other code that is
        // not a success code means the manifest or content cannot be trusted at all.
        var codes = new List<string>();
        if (root.TryGetProperty("validation_status", out var vs) && vs.ValueKind == JsonValueKind.Array)
            foreach (var item in vs.EnumerateArray())
            {
                string? code = Str(item, "code");
                if (code is not null && code.Length > 0) codes.Add(code);
            }

        // Integrity failures decide validity on their own. A manifest with no validation codes at
        // all is treated as valid.
        bool hasIntegrityFailure = codes.Any(IsIntegrityFailure);
        bool signatureTrusted = !hasIntegrityFailure && codes.Any(c => c == "signingCredential.untrusted");
        bool signatureValid = !hasIntegrityFailure;

        // trustLevel is computed from the same codes as the status, but it is stored separately
        // from it.
        string trustLevel = hasIntegrityFailure ? "invalid"
            : signatureTrusted ? "untrusted"
            : "conforming";

        // Order matters: Invalid outranks everything, and an AI signal outranks digitalCapture. An
        // edit action with no source type maps to EditedWithAi.
        C2paStatus status;
        if (!signatureValid) status = C2paStatus.Invalid;
        else if (aiTool is not null || digitalSourceType == "trainedAlgorithmicMedia") status = C2paStatus.AiGenerated;
        else if (digitalSourceType == "digitalCapture") status = C2paStatus.HumanCaptured;
        else if (digitalSourceType is "compositeCapture" or "digitalArt" || hasEditAction) status = C2paStatus.EditedWithAi;
        else status = C2paStatus.Unverified;

        return new Provenance(true, status, signer, signedDate, claimGenerator,
                              digitalSourceType, aiTool, trustLevel);
    }

    /// <summary>
    /// Every validation code counts as an integrity failure except the
    /// untrusted-credential finding and the success codes (<c>.validated</c>,
    /// <c>.trusted</c>).
    /// </summary>
    private static bool IsIntegrityFailure(string code) => code switch
    {
        "signingCredential.untrusted" => false,
        _ when code.EndsWith(".validated", StringComparison.Ordinal) => false,
        _ when code.EndsWith(".trusted", StringComparison.Ordinal) => false,
        _ => true,
    };

    private static string ShortDst(string uri)
    {
        int i = uri.LastIndexOf('/');
        // "a/b/" ends in a slash and is returned whole. Without the check it would produce an
        // empty string that matches no status.
        return i < 0 || i == uri.Length - 1 ? uri : uri[(i + 1)..];
    }

    private static string? SoftwareAgent(JsonElement action)
    {
        if (!action.TryGetProperty("softwareAgent", out var a)) return null;
        return a.ValueKind switch
        {
            JsonValueKind.Object => Str(a, "name"),
            JsonValueKind.String => a.GetString(),
            _ => null,
        };
    }

    private static readonly string[] AiAgents =
    [
        "firefly", "dall-e", "dalle", "midjourney", "stable diffusion", "stablediffusion",
        "imagen", "gemini", "veo", "sora", "runway", "leonardo.ai", "nano-banana", "flux",
        "adobe generative", "generative fill", "photoshop generative",
    ];

    private static bool IsKnownAiAgent(string agent)
        => AiAgents.Any(a => agent.Contains(a, StringComparison.OrdinalIgnoreCase));

    private static string? Str(JsonElement e, string key)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            string? s = value.GetString();
            if (s is not null && s.Length > 0) return s;
        }
        return null;
    }

    public sealed record Provenance(bool HasManifest, C2paStatus Status, string? Signer, string? SignedDate,
                                    string? ClaimGenerator, string? DigitalSourceType, string? AiTool,
                                    string? TrustLevel);

    // ── Cache ────────────────────────────────────────────────────────────────

    private static readonly string CacheFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "c2pa-cache.json");
    private static readonly ConcurrentDictionary<string, Provenance> Cache = LoadCache();
    private static readonly object SaveGate = new();
    private static Timer? _saveTimer;

    private static string CacheKey(string path)
    {
        // size -1 marks a missing file, so that it differs from an empty existing file of size 0.
        long stamp = 0, size = -1;
        try
        {
            var info = new FileInfo(path);
            if (info.Exists) { stamp = info.LastWriteTimeUtc.Ticks; size = info.Length; }
        }
        catch (Exception) { }
        return $"{path}|{stamp}|{size}";
    }

    private static ConcurrentDictionary<string, Provenance> LoadCache()
    {
        try
        {
            if (File.Exists(CacheFile))
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, Provenance>>(File.ReadAllText(CacheFile));
                if (stored is not null) return new ConcurrentDictionary<string, Provenance>(stored);
            }
        }
        catch (Exception) { }
        return new ConcurrentDictionary<string, Provenance>();
    }

    private static void Store(string key, Provenance p)
    {
        Cache[key] = p;
        lock (SaveGate)
        {
            // The timer is created once and re-armed on every store. A burst of reads therefore
            // writes the file once, 3 seconds after the last store.
            _saveTimer ??= new Timer(_ => SaveCache());
            _saveTimer.Change(3000, Timeout.Infinite);
        }
    }

    private static void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            // A snapshot is taken first because the dictionary can change while the timer thread
            // serializes it.
            string json = JsonSerializer.Serialize(Cache.ToDictionary(k => k.Key, v => v.Value));
            string tmp = CacheFile + ".tmp";
            File.WriteAllText(tmp, json);
            // Writing to .tmp and then renaming means a crash mid-write leaves the previous cache
            // file intact. LoadCache starts empty if the file is unreadable.
            File.Move(tmp, CacheFile, overwrite: true);
        }
        catch (Exception) { }
    }

    private static void InvalidateCache(string path)
    {
        // The keys are copied with ToList before removal. Matching requires the "|" separator so
        // that "a.jpg" does not remove "a.jpg.bak" entries.
        foreach (string key in Cache.Keys.Where(k => k.StartsWith(path + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            Cache.TryRemove(key, out _);
    }

    // ── Process plumbing ─────────────────────────────────────────────────────

    /// <summary>
    /// Messages that mean "the tool ran fine, this file simply has no
    /// manifest" — not failures, and the reader's everyday answer.
    ///
    ///   - "No claim found"
    ///   - "ManifestNotFound / JumbfNotFound"
    ///   - "no JUMBF"
    ///   - "Unsupported file type": files the tool cannot read any manifest from
    /// </summary>
    private static bool IsNoManifestMessage(string s)
        => s.Contains("No claim found", StringComparison.Ordinal)
           || s.Contains("ManifestNotFound", StringComparison.Ordinal)
           || s.Contains("JumbfNotFound", StringComparison.Ordinal)
           || s.Contains("no JUMBF", StringComparison.Ordinal)
           || s.Contains("Unsupported file type", StringComparison.Ordinal);

    private static async Task<string> RunAsync(string exe, IReadOnlyList<string> args,
        TimeSpan timeout, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string a in args) psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {exe}");
        // Drain both streams concurrently — a full stdout pipe would otherwise
        // deadlock against WaitForExitAsync on the other.
        Task<string> stdout = proc.StandardOutput.ReadToEndAsync(ct);
        Task<string> stderr = proc.StandardError.ReadToEndAsync(ct);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        // Only the linked token carries the timeout. When the caller's own token is cancelled,
        // OperationCanceledException is rethrown unchanged, so cancellation is never reported as a
        // timeout.
        try { await proc.WaitForExitAsync(timeoutCts.Token); }
        catch (OperationCanceledException)
        {
            // On a timeout or a cancel, the whole process tree is killed so that no child keeps
            // writing to the destination or holds the file open.
            try { proc.Kill(entireProcessTree: true); } catch (Exception) { }
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException($"c2patool timed out after {timeout.TotalSeconds:0}s");
        }

        string output = await stdout;
        string err = await stderr;

        // c2patool splits its streams: the no-manifest answer can land in the
        // error stream with nothing on stdout, so it is recognised before any
        // error output is treated as a failure.
        string diagnostic = string.IsNullOrWhiteSpace(err) ? output : err;
        // The no-manifest check runs before the exit code is examined, because the tool can report
        // a missing manifest as an error. An empty string is what callers read as "no manifest",
        // and ReadAsync caches that as None.
        if (IsNoManifestMessage(diagnostic)) return "";
        if (proc.ExitCode != 0 || diagnostic.StartsWith("Error:", StringComparison.Ordinal))
            throw new InvalidOperationException(Trim(diagnostic));
        return output;
    }

    private static string Trim(string s)
    {
        s = s.Trim();
        // Tool output is capped at 400 characters so that exception messages and logs stay
        // bounded.
        return s.Length > 400 ? s[..400] + "…" : s;
    }

    private static string WorkRoot
    {
        get
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "JalraVex", "c2pa", "work");
            // The directory is created on every access, so callers may assume it exists.
            Directory.CreateDirectory(p);
            return p;
        }
    }

    private static void TryShred(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // Key files are a few hundred bytes, so the cast to int cannot overflow here. The
            // zeros are written at the same length before the delete.
            int len = (int)new FileInfo(path).Length;
            File.WriteAllBytes(path, new byte[len]);
            File.Delete(path);
        }
        catch (Exception) { try { File.Delete(path); } catch (Exception) { } }
    }

    /// <summary>
    /// Removes leftover signing work directories, shredding any key file in them first.
    /// </summary>
    public static void SweepWorkRoot()
    {
        try
        {
            foreach (string dir in Directory.EnumerateDirectories(WorkRoot, "sign-*"))
            {
                // Only key.pem is shredded. The chain and manifest files hold no secret and are
                // removed with the directory.
                foreach (string keyFile in Directory.EnumerateFiles(dir, "key.pem"))
                    TryShred(keyFile);

                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }
}
