using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using JalraVex.AppCore;
using JalraVex.Models;

namespace JalraVex.Services.Faces;

public sealed partial class FaceState : ObservableObject {
    /// <summary>
    /// There is one shared instance, and the private constructor keeps it that way. All cluster and
    /// roster state lives for the whole app session.
    /// </summary>
    public static FaceState Shared { get; } = new();
    public ObservableCollection<FaceCluster> FaceClusters { get; } = new();

    [ObservableProperty] private string? _faceStatusMessage;
    [ObservableProperty] private bool _isFaceProcessing;

    /// <summary>Surfaces a non-blocking "Facial Recognition Package not active"
    /// banner. Set when a Pilot faces call fails with HTTP 402 or the
    /// sentinel 'Facial Recognition Package'.
    /// Latches true once but never resets — the license state doesn't change
    /// at runtime, and a fresh app launch starts the field back at false.</summary>
    [ObservableProperty] private bool _facialRecognitionNotActive;

    /// <summary>Per-folder person roster — names the user has confirmed in
    /// that folder. Kept in memory.</summary>
    private readonly Dictionary<string, List<string>> _folderRoster = new(StringComparer.OrdinalIgnoreCase);

    private FaceState() {
    }

    /// <summary>Raised when Pilot needs a login. Listeners prompt for
    /// credentials.</summary>
    public event Action? PilotLoginRequired;

    /// <summary>
    /// True when any cluster holds a face detected in the given photo.
    /// </summary>
    public bool HasFacesDetectedFor(string photoPath) =>
        FaceClusters.Any(c => c.Faces.Any(f => f.SourcePath == photoPath));

    /// <summary>
    /// Filter the sidebar face list down to clusters with at least one
    /// detected face in the given photo. Used when a single thumb is
    /// selected so the sidebar shows only that photo's faces.
    /// </summary>
    public void FilterClustersToPhoto(string photoPath) {
        var toRemove = FaceClusters
            .Where(c => !c.Faces.Any(f => f.SourcePath == photoPath))
            .ToList();
        foreach (var c in toRemove) FaceClusters.Remove(c);
        // Listeners are notified only when something was removed.
        if (toRemove.Count > 0) NotifyClustersChanged();
    }

    /// <summary>
    /// Detect faces in one photo and fold its clusters into FaceClusters.
    /// </summary>
    public void DetectFacesInAsset(MediaAsset asset, bool additive = true) {
        // Without a Pilot connection, no detection or status change happens. Only the login event
        // fires.
        if (!AppState.Shared.PilotConnected) {
            // Not connected to Pilot: prompt for login instead of
            // running detection.
            PilotLoginRequired?.Invoke();
            return;
        }
        var path = asset.FilePath;
        IsFaceProcessing = true;
        FaceStatusMessage = $"Detecting faces in {asset.Filename}…";
        if (!additive) {
            // Non-additive mode drops every cluster, including those from other photos and any
            // names already identified.
            FaceClusters.Clear();
        } else {
            // Drop clusters made up only of this photo (so re-selecting
            // the same thumb doesn't stack duplicates).
            foreach (var c in FaceClusters.Where(c => c.Faces.All(f => f.SourcePath == path)).ToList())
                FaceClusters.Remove(c);
        }
        NotifyClustersChanged();
        // Detection runs off the UI thread. Every change to FaceClusters and the observable
        // properties is marshalled back through the Dispatcher, because the collection is bound to
        // the UI.
        Task.Run(async () => {
            try {
                var faces = await FaceDetectionService.DetectFacesInFileAsync(path);
                await Dispatcher.UIThread.InvokeAsync(() => {
                    if (faces.Count == 0) {
                        FaceStatusMessage = $"No faces detected in {asset.Filename}";
                        IsFaceProcessing = false;
                        NotifyClustersChanged();
                        return;
                    }
                    // Each call clusters only this photo's faces, so new clusters are never merged
                    // with existing ones.
                    var clusters = FaceDetectionService.Cluster(faces, 0.42f);
                    foreach (var c in clusters) FaceClusters.Add(c);
                    FaceStatusMessage = $"Found {clusters.Count} face{(clusters.Count == 1 ? "" : "s")} in {asset.Filename}";
                    IsFaceProcessing = false;
                    NotifyClustersChanged();
                    // Fire-and-forget identify for the newly-added clusters.
                    _ = IdentifyUnknownFacesAsync(allowAws: true);
                });
            } catch (PilotLoginRequiredException) {
                await Dispatcher.UIThread.InvokeAsync(() => {
                    IsFaceProcessing = false;
                    PilotLoginRequired?.Invoke();
                });
            } catch (Exception ex) {
                await Dispatcher.UIThread.InvokeAsync(() => {
                    FaceStatusMessage = $"Detection error: {ex.Message}";
                    IsFaceProcessing = false;
                });
            }
        });
    }

    /// <summary>Raised when the clusters change in place.
    /// Thin façade so the panel
    /// doesn't need to know about ObservableCollection mechanics for
    /// in-place property changes (rename, identify result).</summary>
    public event Action? ClustersChanged;
    public void NotifyClustersChanged() => ClustersChanged?.Invoke();

    /// <summary>Raised when a folder's roster gains a name.</summary>
    public event Action? RosterChanged;

    /// <summary>Names the user has confirmed in this folder.</summary>
    public IReadOnlyList<string> RosterFor(string folderPath) =>
        folderPath != null && _folderRoster.TryGetValue(folderPath, out var names) ? names : new List<string>();

    public void AddToFolderRoster(string folderPath, string name) {
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        if (!_folderRoster.TryGetValue(folderPath, out var list)) {
            list = new List<string>();
            _folderRoster[folderPath] = list;
        }
        // The duplicate check ignores case like the sort and the folder keys, so "anna" after
        // "Anna" is not kept twice.
        if (list.Contains(trimmed, StringComparer.OrdinalIgnoreCase)) return;
        list.Add(trimmed);
        // Sorting after every add keeps the roster in case-insensitive alphabetical order for
        // suggestion lists.
        list.Sort(StringComparer.OrdinalIgnoreCase);
        RosterChanged?.Invoke();
    }

    /// <summary>Rewrite SourcePath + roster keyed to oldPath when a file
    /// is renamed on disk, so face thumbnails + name suggestions stay
    /// attached to the new filename without re-running detection.
    /// </summary>
    public void RenameSource(string oldPath, string newPath) {
        // Paths are compared case-sensitively here, but folders are compared case-insensitively
        // below. A case-only rename of a file still rewrites the faces.
        if (string.Equals(oldPath, newPath, StringComparison.Ordinal)) return;
        var touched = false;
        foreach (var cluster in FaceClusters) {
            foreach (var face in cluster.Faces) {
                if (string.Equals(face.SourcePath, oldPath, StringComparison.Ordinal)) {
                    face.SourcePath = newPath;
                    touched = true;
                }
            }
        }
        // When the file moved to another folder, carry the old folder's
        // roster names over to the new one.
        var oldDir = Path.GetDirectoryName(oldPath);
        var newDir = Path.GetDirectoryName(newPath);
        if (oldDir != null && newDir != null && !string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase)) {
            // A copy is taken before adding names to the other folder's list. Any name added
            // raises RosterChanged, not ClustersChanged.
            foreach (var name in RosterFor(oldDir).ToList())
                AddToFolderRoster(newDir, name);
        }
        // Raised only when a face path actually changed. Roster moves notify through RosterChanged
        // instead.
        if (touched) NotifyClustersChanged();
    }

    // ── Identify ────────────────────────────────────────────────────

    private List<PilotFacesApi.DamSite>? _cachedSites;

    /// <summary>Fetch the site list (cached for the session) and pick the
    /// default company's site, else the first one. Returns null if Pilot
    /// has no sites.</summary>
    private async Task<int?> ResolveSiteIdAsync() {
        // The site list is fetched once and kept. A failed fetch is stored as an empty list, so
        // every later call resolves to null until InvalidateSiteCache is called.
        if (_cachedSites == null) {
            try { _cachedSites = await PilotFacesApi.GetDamSitesAsync(); }
            catch (Exception ex) {
                Console.WriteLine($"[FTX-Faces] getDamSites failed: {ex.Message}");
                _cachedSites = new List<PilotFacesApi.DamSite>();
            }
        }
        var defaultCid = AppState.Shared.PilotDefaultCompanyId;
        var site = defaultCid != null
            ? _cachedSites.FirstOrDefault(s => s.CompanyId == defaultCid.Value)
            : null;
        // Falls back to the first site when there is no default company or no site belongs to it.
        site ??= _cachedSites.FirstOrDefault();
        return site?.Id;
    }

    /// <summary>Force re-fetch of the site cache.</summary>
    public void InvalidateSiteCache() { _cachedSites = null; }

    /// <summary>Run identify on every cluster with no identified name.
    /// Sends up to 64 crops per request, merges per-cluster matches into
    /// the in-memory FaceState, and bubbles changes through ClustersChanged
    /// so the panel repaints.</summary>
    /// <param name="allowAws">Whether the server may use AWS for this
    /// pass.</param>
    public async Task IdentifyUnknownFacesAsync(bool allowAws = true) {
        // Ignored clusters and clusters that already have a name are never sent again. Use
        // RecheckClusterAsync to refresh a named cluster.
        var unknown = FaceClusters.Where(c => !c.IsIgnored && string.IsNullOrEmpty(c.IdentifiedName)).ToList();
        if (unknown.Count == 0) {
            FaceStatusMessage = "Nothing to identify";
            return;
        }

        var siteId = await ResolveSiteIdAsync();
        // Returns before IsFaceProcessing is set, so a missing site leaves the processing flag and
        // status unchanged.
        if (siteId == null) {
            Console.WriteLine("[FTX-Faces] auto-identify skipped: no Pilot site available");
            return;
        }

        IsFaceProcessing = true;

        // Batch in chunks of 64.
        var batches = new List<List<FaceCluster>>();
        // Splits the unknown clusters into requests of at most 64 each. For example, 130 unknown
        // clusters become batches of 64, 64 and 2.
        for (var i = 0; i < unknown.Count; i += 64) batches.Add(unknown.Skip(i).Take(64).ToList());

        int totalLocal = 0, totalAws = 0;
        double totalCost = 0.0;
        string? anyError = null;
        for (var bi = 0; bi < batches.Count; bi++) {
            var chunk = batches[bi];
            FaceStatusMessage = $"Identifying batch {bi + 1}/{batches.Count} ({chunk.Count} faces)…";
            var crops = chunk.Select(c => new PilotFacesApi.FaceCropRequest {
                ClusterId = c.Id, Crop = c.RepresentativeCrop,
                SourceImage = c.RepresentativeSourceImage,
                FaceBboxNormalized = c.RepresentativeBBoxNormalized,
                SourceFilename = c.Faces.FirstOrDefault() is { } first1
                    ? Path.GetFileName(first1.SourcePath)
                    : null,
            }).ToList();
            try {
                var resp = await PilotFacesApi.IdentifyFacesAsync(siteId.Value, crops, "celeb_first",
                    threshold: 0.55, allowAws: allowAws);
                await Dispatcher.UIThread.InvokeAsync(() => {
                    ApplyIdentifyResults(resp);
                });
                // Totals only add up batches that succeeded. A failed batch adds nothing and
                // leaves its clusters unidentified, and the loop moves on to the next batch.
                totalLocal += resp.Stats.MatchesLocal;
                totalAws   += resp.Stats.MatchesAws;
                totalCost  += resp.Stats.AwsCostEstimateUsd;
            } catch (Exception ex) {
                anyError = ex.Message;
                Console.WriteLine($"[FTX-Faces] identify batch {bi + 1} failed: {ex.Message}");
                // The license state is recognised only by text in the exception message. If the
                // wording from PilotFacesApi changes, the banner will no longer appear.
                if (ex.Message.Contains("HTTP 402") || ex.Message.Contains("Facial Recognition Package")) {
                    // Toggle the non-blocking "package not active" banner
                    // so the user sees why nothing was identified.
                    await Dispatcher.UIThread.InvokeAsync(() => FacialRecognitionNotActive = true);
                }
            }
        }
        await Dispatcher.UIThread.InvokeAsync(() => {
            FaceStatusMessage = anyError != null
                ? $"Partial: {totalLocal+totalAws} identified, {unknown.Count - totalLocal - totalAws} failed ({anyError})"
                : $"Identified {totalLocal + totalAws} of {unknown.Count} ({totalLocal} local · {totalAws} AWS · ${totalCost:F4})";
            IsFaceProcessing = false;
            NotifyClustersChanged();
        });
    }

    /// <summary>Merge a server response into the in-memory clusters.
    /// Matches by cluster id; non-matching results are dropped.</summary>
    private void ApplyIdentifyResults(PilotFacesApi.FaceIdentifyResponse resp) {
        foreach (var result in resp.Results) {
            var cluster = FaceClusters.FirstOrDefault(c => c.Id == result.ClusterId);
            // Results for clusters removed while the request was in flight are dropped.
            if (cluster == null) continue;
            if (result.Match is { } m) {
                cluster.IdentifiedName = m.Name;
                cluster.IdentifiedPersonId = m.PersonId;
                cluster.IdentificationSource = m.Source;
                cluster.Confidence = m.Confidence;
            } else if (result.Candidates?.FirstOrDefault() is { } cand) {
                // Suggestion below threshold — kept as a non-authoritative
                // hint, not as the identified name.
                cluster.AwsSuggestionName = cand.Name;
                cluster.AwsSuggestionConfidence = cand.Confidence;
            }
        }
        NotifyClustersChanged();
    }

    /// <summary>Re-run identify for ONE cluster without re-running the
    /// whole batch.
    /// </summary>
    public async Task RecheckClusterAsync(string clusterId, bool allowAws = true) {
        var cluster = FaceClusters.FirstOrDefault(c => c.Id == clusterId);
        if (cluster == null || cluster.Faces.Count == 0) {
            Console.WriteLine($"[FTX-Faces] recheck: cluster {clusterId} not found / empty");
            return;
        }
        if (!AppState.Shared.PilotConnected) {
            Console.WriteLine($"[FTX-Faces] recheck: not connected to Pilot");
            PilotLoginRequired?.Invoke();
            return;
        }
        var siteId = await ResolveSiteIdAsync();
        if (siteId == null) {
            Console.WriteLine("[FTX-Faces] recheck: no Pilot site available");
            return;
        }

        // Set before the request and reset in the finally block, so the spinner clears on failure
        // and on an empty result alike.
        cluster.IsRechecking = true;
        // Wipe previous results so the badge transitions through "—" while
        // we're waiting on Pilot. Otherwise stale green color sits there
        // until the response lands (and looks like the recheck button is
        // a no-op when the response is slow). They are put back when the
        // request fails or brings no result for this cluster.
        var previous = (cluster.IdentifiedName, cluster.IdentifiedPersonId, cluster.IdentificationSource,
            cluster.Confidence, cluster.AwsSuggestionName, cluster.AwsSuggestionConfidence);
        void RestorePrevious() => (cluster.IdentifiedName, cluster.IdentifiedPersonId, cluster.IdentificationSource,
            cluster.Confidence, cluster.AwsSuggestionName, cluster.AwsSuggestionConfidence) = previous;
        cluster.IdentifiedName = null;
        cluster.IdentifiedPersonId = null;
        cluster.IdentificationSource = null;
        cluster.Confidence = null;
        cluster.AwsSuggestionName = null;
        cluster.AwsSuggestionConfidence = null;

        var req = new PilotFacesApi.FaceCropRequest {
            ClusterId = cluster.Id,
            Crop = cluster.RepresentativeCrop,
            SourceImage = cluster.RepresentativeSourceImage,
            FaceBboxNormalized = cluster.RepresentativeBBoxNormalized,
            SourceFilename = cluster.Faces.FirstOrDefault() is { } first
                ? Path.GetFileName(first.SourcePath)
                : null,
        };
        try {
            Console.WriteLine($"[FTX-Faces] recheck {clusterId}: sending crop={req.Crop.Length}B " +
                $"src={req.SourceImage?.Length ?? 0}B allowAWS={allowAws}");
            var resp = await PilotFacesApi.IdentifyFacesAsync(siteId.Value,
                new[] { req }, "celeb_first", threshold: 0.55, allowAws: allowAws);
            // Only the result whose id matches this cluster is used. Any other results in the
            // response are ignored.
            var result = resp.Results.FirstOrDefault(r => r.ClusterId == clusterId);
            await Dispatcher.UIThread.InvokeAsync(() => {
                // Always write something — even a no-match outcome lets the
                // user distinguish "got a fresh answer" from "we never asked".
                if (result == null) {
                    Console.WriteLine($"[FTX-Faces] recheck {clusterId}: server returned no result");
                    FaceStatusMessage = "Recheck returned no result — check Pilot logs";
                    RestorePrevious();
                    return;
                }
                if (result.Match is { } m) {
                    cluster.IdentifiedName = m.Name;
                    cluster.IdentifiedPersonId = m.PersonId;
                    cluster.IdentificationSource = m.Source;
                    cluster.Confidence = m.Confidence;
                    Console.WriteLine($"[FTX-Faces] recheck {clusterId}: MATCH {m.Name} " +
                        $"({m.Source} {(int)(m.Confidence * 100)}%) person_id={m.PersonId ?? -1}");
                } else if (result.Candidates?.FirstOrDefault() is { } cand) {
                    cluster.AwsSuggestionName = cand.Name;
                    cluster.AwsSuggestionConfidence = cand.Confidence;
                    Console.WriteLine($"[FTX-Faces] recheck {clusterId}: HINT {cand.Name} " +
                        $"({(int)(cand.Confidence * 100)}%) — below-threshold");
                } else {
                    Console.WriteLine($"[FTX-Faces] recheck {clusterId}: no match, no candidates");
                }
                var pieces = new List<string>();
                // The status pieces come from the server's stats for this one-crop request, so "no
                // match" means neither a local nor an AWS match was counted.
                if (resp.Stats.MatchesLocal > 0) pieces.Add("local ✓");
                if (resp.Stats.MatchesAws > 0) pieces.Add("AWS ✓");
                if (resp.Stats.AwsCostEstimateUsd > 0) pieces.Add($"${resp.Stats.AwsCostEstimateUsd:F4}");
                FaceStatusMessage = $"Rechecked {clusterId} — " +
                    (pieces.Count == 0 ? "no match" : string.Join(" · ", pieces));
                NotifyClustersChanged();
            });
        } catch (Exception ex) {
            Console.WriteLine($"[FTX-Faces] recheck {clusterId} failed: {ex.Message}");
            await Dispatcher.UIThread.InvokeAsync(() => {
                if (ex.Message.Contains("HTTP 402") || ex.Message.Contains("Facial Recognition Package")) {
                    FacialRecognitionNotActive = true;
                }
                FaceStatusMessage = $"Recheck failed: {ex.Message}";
                RestorePrevious();
            });
        } finally {
            // Runs through the Dispatcher because IsRechecking drives the UI and this code may
            // continue on a thread-pool thread after the await.
            await Dispatcher.UIThread.InvokeAsync(() => cluster.IsRechecking = false);
        }
    }

    // ── Confirm + correct ────────────────────────────────────────────

    /// <summary>Called by the cluster row after the user confirms a name.
    /// We update the folder roster and push the name to Pilot.</summary>
    public void OnNameConfirmed(FaceCluster cluster, string name) {
        var first = cluster.Faces.FirstOrDefault();
        if (first != null) {
            // The roster is keyed by the folder of the cluster's first face only. Faces from other
            // folders in the same cluster do not add the name there.
            var dir = Path.GetDirectoryName(first.SourcePath);
            if (dir != null) AddToFolderRoster(dir, name);
        }
        // Confirm ALWAYS pushes the user's choice to Pilot, even when the
        // suggested name matches the chosen one.
        _ = PushFaceCorrectionAsync(cluster);
        NotifyClustersChanged();
    }

    /// <summary>Push the chosen name back to Pilot.
    ///
    /// Carries the previously-wrong person id (if any) so Pilot can
    /// correct the earlier misidentification.
    /// </summary>
    public async Task PushFaceCorrectionAsync(FaceCluster cluster) {
        var name = cluster.IdentifiedName;
        // Reads the name from the cluster, not from the confirmed name passed to OnNameConfirmed.
        // The caller must set IdentifiedName before confirming, or nothing is pushed.
        if (string.IsNullOrEmpty(name)) return;
        var siteId = await ResolveSiteIdAsync();
        if (siteId == null) {
            Console.WriteLine("[FTX-Faces] correction push skipped: no Pilot site available");
            return;
        }
        var crop = cluster.RepresentativeCrop;
        // An empty crop has nothing for the server to match, so the push is skipped silently.
        if (crop.Length == 0) return;
        var wrongId = cluster.CorrectedFromPersonId;
        try {
            // Upsert the person under the confirmed name; on success the
            // cluster takes the returned person id and is marked manual.
            var resp = await PilotFacesApi.UpsertPersonAsync(
                siteId.Value, name, crop,
                type: "civilian", characteristics: null,
                wrongPersonId: wrongId);
            await Dispatcher.UIThread.InvokeAsync(() => {
                cluster.IdentifiedPersonId = resp.PersonId;
                // Cleared only after a successful upsert. A failed push keeps the wrong id so the
                // next push still carries it.
                cluster.CorrectedFromPersonId = null;
                cluster.IdentificationSource = "manual";
            });
            Console.WriteLine($"[FTX-Faces] correction pushed: person_id={resp.PersonId} " +
                $"(was correcting from {wrongId?.ToString() ?? "—"})");
        } catch (Exception ex) {
            Console.WriteLine($"[FTX-Faces] correction push failed: {ex.Message}");
            await Dispatcher.UIThread.InvokeAsync(() => FaceStatusMessage = $"Save to Pilot failed: {ex.Message}");
        }
    }
}
