using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalraVex.Localization;
using SkiaSharp;

namespace JalraVex.Services.Faces;

/// <summary>
/// One person candidate: the faces grouped together by <see cref="FaceDetectionService.Cluster"/>
/// (or added by hand), what Pilot said about them and what the user decided. Face Lab draws one
/// card per cluster from the display members below and drives it through the commands.
/// </summary>
public sealed partial class FaceCluster : ObservableObject
{
    public string Id { get; init; } = "";
    public List<DetectedFace> Faces { get; } = new();

    [ObservableProperty] private bool _isIgnored;
    [ObservableProperty] private bool _isConfirmed;
    [ObservableProperty] private string? _identifiedName;
    [ObservableProperty] private int? _identifiedPersonId;
    /// <summary>"local", "aws" or "manual".</summary>
    [ObservableProperty] private string? _identificationSource;
    [ObservableProperty] private double? _confidence;
    /// <summary>A below-threshold candidate from Pilot: shown as a hint, never taken as the name.</summary>
    [ObservableProperty] private string? _awsSuggestionName;
    [ObservableProperty] private double? _awsSuggestionConfidence;
    [ObservableProperty] private bool _isRechecking;
    /// <summary>The person id a correction replaces; sent with the next upsert so Pilot can fix it.</summary>
    [ObservableProperty] private int? _correctedFromPersonId;
    [ObservableProperty] private bool _showDiagnostics;
    [ObservableProperty] private bool _isEditing;

    /// <summary>The name held before Fix opened the editor; null when naming a new face.</summary>
    private string? _nameBeforeEdit;
    private string _nameInput = "";
    private byte[]? _bitmapSource;
    private Bitmap? _bitmap;

    /// <summary>
    /// Text of the name box. It raises no change: a repaint would rebuild the card and replace the
    /// box under the user's typing.
    /// </summary>
    public string NameInput
    {
        get => _nameInput;
        set => _nameInput = value ?? "";
    }

    // ── Face Lab context (set by the window before RefreshDerived) ─────

    public string? ActivePhotoPath { get; set; }
    public IReadOnlyList<string> RosterOptions { get; set; } = [];
    public int NeighborContaminationCount { get; set; }

    public DetectedFace? FaceOnActivePhoto =>
        ActivePhotoPath is null ? null : Faces.FirstOrDefault(f => f.SourcePath == ActivePhotoPath);

    /// <summary>The face that stands for the cluster: the one on the open photo, else the first with a crop.</summary>
    private DetectedFace? Representative =>
        FaceOnActivePhoto ?? Faces.FirstOrDefault(f => f.CropData.Length > 0) ?? Faces.FirstOrDefault();

    public byte[] RepresentativeCrop => Representative?.CropData ?? [];
    public byte[]? RepresentativeSourceImage => Representative is { SourceImageData.Length: > 0 } f ? f.SourceImageData : null;
    public SKRect RepresentativeBBoxNormalized => Representative?.BboxNormalized ?? SKRect.Empty;

    /// <summary>Recomputes the cached crop bitmap for the current photo.</summary>
    public void RefreshDerived()
    {
        var crop = RepresentativeCrop;
        if (ReferenceEquals(crop, _bitmapSource)) return;
        _bitmapSource = crop;
        _bitmap = null;
        if (crop.Length == 0) return;
        try { _bitmap = new Bitmap(new MemoryStream(crop)); }
        catch (Exception ex) { Console.WriteLine($"[FTX-Faces] crop decode failed for {Id}: {ex.Message}"); }
    }

    // ── Card modes (exactly one is true) ─────────────────────────────

    private bool HasName => !string.IsNullOrEmpty(IdentifiedName);
    public bool ModeIgnored => IsIgnored;
    public bool ModeEditing => !IsIgnored && IsEditing;
    public bool ModeConfirmed => !IsIgnored && !IsEditing && IsConfirmed && HasName;
    public bool ModeSuggested => !IsIgnored && !IsEditing && !IsConfirmed && HasName;
    public bool ModeEmpty => !IsIgnored && !IsEditing && !HasName;

    // ── Display ──────────────────────────────────────────────────────

    public IBrush CardBorderBrush => new SolidColorBrush(
        ModeConfirmed ? Color.FromArgb(140, 52, 199, 89)
        : ModeSuggested || ModeEditing ? Color.FromArgb(140, 10, 132, 255)
        : ModeIgnored ? Color.FromArgb(90, 229, 57, 53)
        : Color.FromArgb(60, 128, 128, 128));

    public IBrush CardBackground => new SolidColorBrush(
        ModeConfirmed ? Color.FromArgb(20, 52, 199, 89)
        : ModeSuggested || ModeEditing ? Color.FromArgb(20, 10, 132, 255)
        : Color.FromArgb(12, 128, 128, 128));

    public double CardOpacity => ModeIgnored ? 0.55 : 1.0;

    public Bitmap? DisplayCropBitmap
    {
        get { RefreshDerived(); return _bitmap; }
    }

    public string DisplayName => IdentifiedName ?? "";

    public string SourceChipText => IdentificationSource switch
    {
        null or "" => Loc.T("NEW"),
        "local" => Loc.T("PILOT"),
        var s => s.ToUpperInvariant(),
    };

    /// <summary>The detection method of the face shown, upper-cased ("SCRFD", "MANUAL", "ROSTER_QUICK_ADD").</summary>
    public string MethodChipText => (Representative?.DetectionMethod ?? "").ToUpperInvariant();

    public bool HasConfidence => Confidence is not null;
    public string ConfidenceChipText => Confidence is { } c ? $"{(int)Math.Round(c * 100)}%" : "";

    public string PhotosChipText
    {
        get
        {
            int n = Faces.Select(f => f.SourcePath).Distinct().Count();
            return n == 1 ? Loc.T("1 photo") : Loc.T("{0} photos", n);
        }
    }

    public bool IsCorrecting => ModeEditing && !string.IsNullOrEmpty(_nameBeforeEdit);
    public string ReplacingText => Loc.T("Replacing {0}", _nameBeforeEdit ?? "");

    public bool ShowAwsHint => !string.IsNullOrEmpty(AwsSuggestionName) && (ModeEditing || ModeEmpty);
    public string AwsHintText => AwsSuggestionConfidence is { } c
        ? Loc.T("Maybe {0} ({1}%)", AwsSuggestionName ?? "", (int)Math.Round(c * 100))
        : Loc.T("Maybe {0}", AwsSuggestionName ?? "");

    public bool HasRosterOptions => RosterOptions.Count > 0;

    /// <summary>Save stays usable while editing; a blank name is simply not saved (see Confirm).</summary>
    public bool CanSaveEdit => ModeEditing;
    public string SaveEditLabel => IsCorrecting ? Loc.T("Update") : Loc.T("Save");

    /// <summary>Pilot can only look at a face that has a crop (roster quick-adds have none).</summary>
    public bool ShowRecheck => !IsIgnored && !IsEditing && RepresentativeCrop.Length > 0;
    public string RecheckLabel => IsRechecking ? Loc.T("Checking with Pilot…") : Loc.T("Recheck with Pilot");

    public bool ShowContamination => NeighborContaminationCount > 0;
    public string ContaminationText => NeighborContaminationCount == 1
        ? Loc.T("1 other face in crop")
        : Loc.T("{0} other faces in crop", NeighborContaminationCount);

    // ── Diagnostics ──────────────────────────────────────────────────

    private static string RectText(SKRect r) => $"{(int)r.Left},{(int)r.Top} {(int)r.Width}×{(int)r.Height}";
    private static string SizeText(int bytes) => bytes >= 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes} B";

    public string DiagSourceSize => Representative is { } f ? $"{f.SourceImageWidth}×{f.SourceImageHeight}" : "—";
    public string DiagDetector => Representative?.DetectionMethod ?? "—";
    public string DiagTightBbox => Representative is { } f ? RectText(f.TightBbox) : "—";
    public string DiagPaddedBbox => Representative is { } f ? RectText(f.Bbox) : "—";
    public string DiagCropSize => SizeText(RepresentativeCrop.Length);
    public string DiagSourceJpegSize => SizeText(RepresentativeSourceImage?.Length ?? 0);
    public string DiagPersonId => IdentifiedPersonId?.ToString() ?? "—";
    public string DiagMatchSource => IdentificationSource ?? "—";
    public string DiagConfidence => Confidence is { } c ? $"{c:0.000}" : "—";
    public string DiagAwsGuess => AwsSuggestionName is { } n
        ? $"{n} ({AwsSuggestionConfidence ?? 0:0.000})"
        : "—";

    // ── Commands ─────────────────────────────────────────────────────

    /// <summary>Takes <paramref name="name"/> as this person's confirmed name, a correction when it replaces another.</summary>
    private void Confirm(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return;
        if (IdentifiedPersonId is { } previous && !string.Equals(name, IdentifiedName, StringComparison.Ordinal))
        {
            CorrectedFromPersonId = previous;
            IdentifiedPersonId = null;
            Confidence = null;
        }
        if (!string.Equals(name, IdentifiedName, StringComparison.Ordinal)) IdentificationSource = "manual";
        IdentifiedName = name;
        IsConfirmed = true;
        IsIgnored = false;
        IsEditing = false;
        _nameBeforeEdit = null;
        NameInput = "";
        FaceState.Shared.OnNameConfirmed(this, name);
    }

    /// <summary>"Yes, correct" on a name Pilot suggested.</summary>
    [RelayCommand]
    private void ConfirmName()
    {
        if (IdentifiedName is { } n) Confirm(n);
    }

    /// <summary>Fix: edit the current name.</summary>
    [RelayCommand]
    private void EnterEdit()
    {
        _nameBeforeEdit = IdentifiedName;
        NameInput = IdentifiedName ?? "";
        IsEditing = true;
    }

    [RelayCommand]
    private void BeginNaming()
    {
        _nameBeforeEdit = null;
        NameInput = "";
        IsEditing = true;
    }

    [RelayCommand]
    private void SaveEdit() => Confirm(NameInput);

    [RelayCommand]
    private void CancelEdit()
    {
        _nameBeforeEdit = null;
        NameInput = "";
        IsEditing = false;
    }

    [RelayCommand]
    private void Skip()
    {
        IsEditing = false;
        IsIgnored = true;
        FaceState.Shared.NotifyClustersChanged();
    }

    [RelayCommand]
    private void Restore()
    {
        IsIgnored = false;
        FaceState.Shared.NotifyClustersChanged();
    }

    [RelayCommand]
    private void SaveToPilot() => _ = FaceState.Shared.PushFaceCorrectionAsync(this);

    [RelayCommand]
    private void Recheck() => _ = FaceState.Shared.RecheckClusterAsync(Id);

    [RelayCommand]
    private void ToggleDiagnostics() => ShowDiagnostics = !ShowDiagnostics;

    /// <summary>Puts Pilot's below-threshold guess into the name box for the user to check and save.</summary>
    [RelayCommand]
    private void AcceptAwsHint()
    {
        if (string.IsNullOrEmpty(AwsSuggestionName)) return;
        NameInput = AwsSuggestionName!;
        IsEditing = true;
    }

    [RelayCommand]
    private void AssignFromRoster(string? name)
    {
        if (!string.IsNullOrWhiteSpace(name)) Confirm(name);
    }
}
