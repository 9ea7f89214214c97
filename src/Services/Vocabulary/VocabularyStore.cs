namespace JalraVex.Services.Vocabulary;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// Shared vocabulary working set: the loaded pack, recents, pins, and apply
/// policy. Apply writes keywords through MetadataWriter.
public sealed class VocabularyStore {
    public static VocabularyStore Shared { get; } = new VocabularyStore();

    VocabPolicyMode _policyMode = VocabPolicyMode.Path;
    List<int> _recents = new();
    List<int> _pinned = new();
    const int MaxRecents = 40;

    public VocabularyPack? Pack { get; private set; }
    public bool IsLoaded => Pack != null;
    public string? VocabularyName => Pack?.Vocab.Name;
    public int TermCount => Pack?.Terms.Count ?? 0;
    public int CatalogCount { get; private set; }

    static readonly string VocabDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "Vocabulary");
    static string LocalPackPath => Path.Combine(VocabDir, "vocabulary.local.pack.json");

    public event Action? Changed;

    public VocabPolicyMode PolicyMode {
        get => _policyMode;
        set {
            if (_policyMode == value) return;
            _policyMode = value;
            PersistSettings();
            Changed?.Invoke();
        }
    }

    // Policy labels live here so any consumer gets the app's wording.
    public static string Label(VocabPolicyMode m) => m switch {
        VocabPolicyMode.Term => "Term only",
        VocabPolicyMode.Path => "Full path",
        VocabPolicyMode.PathSynEnd => "Path + synonyms at end",
        VocabPolicyMode.PathSynAlong => "Path + synonyms along path",
        _ => m.ToString()
    };

    private VocabularyStore() {
        var s = SettingsService.Load();
        // An unrecognised stored policy falls back to Path instead of failing startup.
        try { _policyMode = VocabPolicy.FromWire(s.CvkcPolicyMode ?? "path"); }
        catch { _policyMode = VocabPolicyMode.Path; }
        _recents = s.CvkcRecents ?? new();
        _pinned = s.CvkcPinned ?? new();
        CatalogCount = s.CvkcCatalogCount;
        // Restore the last working set, if its pack file survived.
        if (s.CvkcPackPath is { } p && File.Exists(p)) {
            try {
                Load(VocabularyPack.Load(p));
                // A restored pack is never shown as zero catalogs.
                if (CatalogCount == 0) CatalogCount = 1;
            } catch (Exception ex) { Console.WriteLine($"[CVKC] pack restore failed: {ex.Message}"); }
        }
    }

    public void Load(VocabularyPack pack) {
        Pack = pack;
        // Recents and pins that are missing from the new pack are dropped before listeners are
        // notified.
        PruneWorkingSet();
        Changed?.Invoke();
    }

    /// Load a local CVKC txt file. additive=true merges with the current pack
    /// (id-offset append), false replaces it.
    public VocabularyPack ImportLocalTxt(string path, bool additive = true) {
        var pack = CvkcTextParser.Parse(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
        if (additive && Pack != null) Merge(pack); else { Load(pack); CatalogCount = 1; }
        PersistActivePack();
        return pack;
    }

    /// Append another pack into the current one, remapping ids past the current max.
    /// The merged working set becomes the active pack.
    public void Merge(VocabularyPack incoming) {
        if (Pack == null) { Load(incoming); CatalogCount = 1; return; }
        // Incoming ids are shifted past the current highest id so the two id ranges cannot
        // collide. For example, with a max of 120, incoming id 5 with parent 3 becomes 125 with
        // parent 123. A parent of 0 marks a root and stays 0. An empty current pack gives an
        // offset of 0.
        int offset = Pack.Terms.Count == 0 ? 0 : Pack.Terms.Max(t => t.Id);
        var terms = Pack.Terms.ToList();
        terms.AddRange(incoming.Terms.Select(t => new VocabTerm {
            Id = t.Id + offset,
            ParentId = t.ParentId == 0 ? 0 : t.ParentId + offset,
            Term = t.Term,
            Flag = t.Flag,
        }));
        Load(VocabularyPack.Create(Pack.Vocab, terms));
        // A pack restored with a count of 0 still counts as one catalog before this one is added,
        // so the count goes 0 → 2 and 2 → 3.
        CatalogCount = Math.Max(CatalogCount, 1) + 1;
        // Only settings are saved here. The merged pack file is written by the caller, as
        // ImportLocalTxt does.
        PersistSettings();
    }

    /// Forget the working set entirely (pack, counts, persisted pointer).
    public void Clear() {
        Pack = null;
        CatalogCount = 0;
        // A failed delete is ignored, and the settings pointer is still cleared. Recents, pins and
        // the policy are kept.
        try { if (File.Exists(LocalPackPath)) File.Delete(LocalPackPath); } catch { }
        var s = SettingsService.Load();
        s.CvkcPackPath = null;
        s.CvkcCatalogCount = 0;
        SettingsService.Save(s);
        Changed?.Invoke();
    }

    void PersistActivePack() {
        if (Pack == null) return;
        try {
            Directory.CreateDirectory(VocabDir);
            File.WriteAllText(LocalPackPath, Pack.ToJson());
            var s = SettingsService.Load();
            s.CvkcPackPath = LocalPackPath;
            s.CvkcCatalogCount = CatalogCount;
            SettingsService.Save(s);
        } catch (Exception ex) { Console.WriteLine($"[CVKC] pack persist failed: {ex.Message}"); }
    }

    void PersistSettings() {
        // Settings are reloaded before saving so that fields this class does not own are
        // preserved.
        var s = SettingsService.Load();
        s.CvkcPolicyMode = VocabPolicy.ToWire(_policyMode);
        s.CvkcRecents = _recents;
        s.CvkcPinned = _pinned;
        s.CvkcCatalogCount = CatalogCount;
        SettingsService.Save(s);
    }

    // Resolve the persisted ids against the loaded pack (ids that vanished are skipped).
    public IReadOnlyList<VocabTerm> RecentNodes =>
        Pack == null ? new List<VocabTerm>() : _recents.Select(Pack.ById).Where(n => n != null).Select(n => n!).ToList();

    public IReadOnlyList<VocabTerm> PinnedNodes =>
        Pack == null ? new List<VocabTerm>() : _pinned.Select(Pack.ById).Where(n => n != null).Select(n => n!).ToList();

    public bool IsPinned(int id) => _pinned.Contains(id);

    public void RecordRecent(int id) {
        // This moves the id to the front with no duplicates and keeps at most 40 entries. It does
        // not raise Changed.
        _recents.Remove(id);
        _recents.Insert(0, id);
        if (_recents.Count > MaxRecents) _recents.RemoveRange(MaxRecents, _recents.Count - MaxRecents);
        PersistSettings();
    }

    public void TogglePin(int id) {
        // Remove returns false when the id was not pinned, so the id is pinned in that case and
        // unpinned otherwise.
        if (!_pinned.Remove(id)) _pinned.Add(id);
        PersistSettings();
        Changed?.Invoke();
    }

    void PruneWorkingSet() {
        if (Pack == null) return;
        _recents = _recents.Where(id => Pack.ById(id) != null).ToList();
        _pinned = _pinned.Where(id => Pack.ById(id) != null).ToList();
        PersistSettings();
    }

    /// Preview the expansion without touching anything (no recents bookkeeping).
    public VocabPolicy.Result? Preview(VocabTerm node, VocabPolicyMode mode) =>
        Pack == null ? null : VocabPolicy.Apply(Pack, node, mode);

    /// Expand to keywords per the working-set policy and record the chosen term.
    /// The hierarchical subject comes with the policy result.
    public VocabPolicy.Result? Apply(VocabTerm node) {
        if (Pack == null) return null;
        var result = VocabPolicy.Apply(Pack, node, _policyMode);
        // The recent entry stores the id of the resolved term, not the id of the node passed in.
        // Recording happens before any file write, so it stays even if the write fails.
        RecordRecent(Pack.Resolve(node).Id);
        return result;
    }

    /// Where apply-to-image writes: the Keywords panel, or the Supplemental
    /// Categories panel. Hierarchical subject applies only to the keywords target.
    public enum ApplyTarget { Keywords, SupplementalCategories }

    /// Apply the term per policy, append its keywords to the chosen field of the
    /// image (adding the hierarchical subject for the keywords target), and write.
    public async System.Threading.Tasks.Task<string?> ApplyToAssetAsync(VocabTerm node, JalraVex.Models.MediaAsset asset,
        ApplyTarget target = ApplyTarget.Keywords) {
        var result = Apply(node);
        if (result == null) return "No vocabulary loaded";
        // Metadata is read first so that appending builds on the file's existing values instead of
        // replacing unloaded empty fields.
        if (!asset.MetadataLoaded) await MetadataService.ReadMetadataAsync(asset);

        var box = target == ApplyTarget.SupplementalCategories ? asset.IptcSupplementalCategories : asset.IptcKeywords;
        var keywords = JalraVex.Services.Faces.FaceIptcWriter.SplitList(box).ToList();
        // Duplicates are matched ordinally, so case differences count as distinct keywords.
        // Existing order is kept, and only new keywords are appended.
        var existing = new HashSet<string>(keywords, StringComparer.Ordinal);
        foreach (var k in result.Keywords)
            if (existing.Add(k)) keywords.Add(k);
        var newBox = string.Join(", ", keywords);
        if (target == ApplyTarget.SupplementalCategories) asset.IptcSupplementalCategories = newBox;
        else asset.IptcKeywords = newBox;

        // Hierarchical subject: keywords target only, no duplicates.
        if (target == ApplyTarget.Keywords && result.HierarchicalSubject.Length > 0) {
            // The field is split and joined on exactly "; ", so entries separated any other way
            // are compared as one string.
            var hier = asset.IptcHierarchicalSubject.Length == 0 ? new List<string>()
                : asset.IptcHierarchicalSubject.Split("; ", StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!hier.Contains(result.HierarchicalSubject)) {
                hier.Add(result.HierarchicalSubject);
                asset.IptcHierarchicalSubject = string.Join("; ", hier);
            }
        }

        // Panels show the staged edit immediately, whether or not the file write took.
        JalraVex.AppCore.AppState.Shared.NotifyMetadataLoaded(asset);

        var ok = await MetadataWriter.WriteAsync(asset);
        var where = target == ApplyTarget.SupplementalCategories ? "Sup. Categories" : "keyword(s)";
        return ok ? $"Added {result.Keywords.Count} {where} to {asset.Filename}" : "Set in app; file write failed (see log)";
    }
}
