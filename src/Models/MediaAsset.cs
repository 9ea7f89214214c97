/*
 * Observable model of one library item, built on the MVVM toolkit's source generator: each
 * `[ObservableProperty]` field becomes a public property that raises PropertyChanged when its
 * value changes. Two computed properties, `FileSizeDisplay` and `IsVideo`, read other properties
 * and are re-announced through `NotifyPropertyChangedFor` when those properties change. Remote
 * fields, `Id` and the custom-value dictionaries are plain auto-properties and raise no
 * notifications. `AdoptFileStamp` sets the stored file size and modification time together, and
 * `FormatSize` turns a byte count into the size text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalraVex.Models
{
    /// <summary>
    /// One library item: a local file or a remote (Pilot) asset, with its culling flags,
    /// IPTC/XMP metadata and C2PA provenance. Properties are bound in XAML and set on the UI thread.
    /// </summary>
    public partial class MediaAsset : ObservableObject
    {
        /// <summary>
        /// Each new instance gets a fresh Guid, which stays the same unless a caller assigns `Id`
        /// through its public setter.
        /// </summary>
        public MediaAsset() => Id = Guid.NewGuid();

        // ── Identity and file ─────────────────────────────────────────────
        public Guid Id { get; set; }
        [ObservableProperty] private string _filePath = "";
        [ObservableProperty] private string _filename = "";
        /// <summary>Extension without the dot, case kept.</summary>
        [ObservableProperty] private string _fileExtension = "";
        /// <summary>
        /// Also raises a change for `FileSizeDisplay`, so bound size text refreshes whenever
        /// `FileSize` changes.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(FileSizeDisplay))] private long _fileSize;
        /// <summary>UTC, compared with LastWriteTimeUtc.</summary>
        [ObservableProperty] private DateTime _lastModified;
        [ObservableProperty] private DateTime _created;
        [ObservableProperty] private DateTime _importDate;
        /// <summary>
        /// Also raises a change for `IsVideo`; without this attribute a view bound to `IsVideo`
        /// would keep showing the old type.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsVideo))] private AssetType _type;
        [ObservableProperty] private int _pixelWidth;
        [ObservableProperty] private int _pixelHeight;
        public bool IsVideo => Type == AssetType.Video;

        // ── Remote (Pilot) ────────────────────────────────────────────────
        public bool IsRemote { get; set; }
        /// <summary>
        /// These remote fields are plain properties, so setting them after binding does not update
        /// the UI.
        /// </summary>
        public string? RemoteId { get; set; }
        public string? RemoteThumbUrl { get; set; }
        public string? RemoteBigUrl { get; set; }

        // ── UI ────────────────────────────────────────────────────────────
        [ObservableProperty] private bool _isSelected;
        [ObservableProperty] private Bitmap? _thumbnail;

        /// <summary>
        /// Computed on every read from `FileSize`, with no stored copy; for example, 1536 bytes is
        /// below 1 MiB, so it shows as 1536 / 1024 = "1.5 KB".
        /// </summary>
        public string FileSizeDisplay => FormatSize(FileSize);

        // ── Culling ───────────────────────────────────────────────────────
        [ObservableProperty] private PickStatus _pickStatus;
        /// <summary>
        /// The stars converter clamps this value to 0–5, so a value outside that range shows as no
        /// stars or five stars.
        /// </summary>
        [ObservableProperty] private int _rating;
        /// <summary>
        /// The label converters use the enum value as an index into `Converters.LabelColors`, so
        /// this enum and that table must keep the same order.
        /// </summary>
        [ObservableProperty] private ColorLabel _colorLabel;
        [ObservableProperty] private SendStatus _sendStatus;

        // ── Metadata ──────────────────────────────────────────────────────
        [ObservableProperty] private bool _metadataLoaded;
        [ObservableProperty] private bool _isMetadataDirty;
        [ObservableProperty] private string _iptcObjectName = "";
        [ObservableProperty] private string _iptcHeadline = "";
        [ObservableProperty] private string _iptcCaption = "";
        /// <summary>", "-joined.</summary>
        [ObservableProperty] private string _iptcKeywords = "";
        /// <summary>", "-joined.</summary>
        [ObservableProperty] private string _iptcSupplementalCategories = "";
        /// <summary>"; "-joined.</summary>
        [ObservableProperty] private string _iptcHierarchicalSubject = "";
        [ObservableProperty] private string _iptcByline = "";
        [ObservableProperty] private string _iptcBylineTitle = "";
        [ObservableProperty] private string _iptcCredit = "";
        [ObservableProperty] private string _iptcSource = "";
        [ObservableProperty] private string _iptcCopyright = "";
        [ObservableProperty] private string _iptcContact = "";
        [ObservableProperty] private string _iptcCaptionWriter = "";
        [ObservableProperty] private string _iptcCity = "";
        [ObservableProperty] private string _iptcSublocation = "";
        [ObservableProperty] private string _iptcProvinceState = "";
        [ObservableProperty] private string _iptcCountryName = "";
        [ObservableProperty] private string _iptcCountryCode = "";
        [ObservableProperty] private string _iptcInstructions = "";
        [ObservableProperty] private string _iptcTransmissionRef = "";
        [ObservableProperty] private string _iptcCategory = "";
        [ObservableProperty] private string _iptcUrgency = "";
        [ObservableProperty] private string _iptcEditStatus = "";
        [ObservableProperty] private string _iptcObjectCycle = "";
        [ObservableProperty] private string _iptcOriginatingProgram = "";
        [ObservableProperty] private string _iptcLanguage = "";
        /// <summary>
        /// Editing entries inside these dictionaries raises no PropertyChanged; only replacing a
        /// whole dictionary through the setter does, and even that sends no notification.
        /// </summary>
        public Dictionary<string, string> CustomValues { get; set; } = new();
        public Dictionary<string, string> CustomOrphans { get; set; } = new();
        public bool CustomValuesLoaded { get; set; }

        // ── C2PA ──────────────────────────────────────────────────────────
        [ObservableProperty] private bool _c2paChecked;
        [ObservableProperty] private bool _c2paHasManifest;
        [ObservableProperty] private C2paStatus _c2paStatus;
        [ObservableProperty] private string? _c2paSigner;
        [ObservableProperty] private string? _c2paSignedDate;
        [ObservableProperty] private string? _c2paClaimGenerator;
        [ObservableProperty] private string? _c2paDigitalSourceType;
        [ObservableProperty] private string? _c2paAiTool;

        /// <summary>Takes the file's current size and modification time as the known state.</summary>
        public void AdoptFileStamp(long size, DateTime mtimeUtc)
        {
            // Each setter raises its own change notification, and `FileSize` also refreshes
            // `FileSizeDisplay`.
            FileSize = size;
            LastModified = mtimeUtc;
        }

        /// <summary>Thousands-separated count, e.g. 1,234.</summary>
        public static string FormatNumber(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Units are powers of 1024; `0.#` and `0.##` drop trailing zeros. For example, 1,300,000
        /// bytes is at least 1,048,576, so it shows as 1.24 → "1.2 MB". A negative count matches
        /// the first arm and prints as bytes.
        /// </summary>
        private static string FormatSize(long bytes) => bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
        };
    }
}
