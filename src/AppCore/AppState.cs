using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JalraVex.Models;

namespace JalraVex.AppCore;

/// <summary>
/// The state hub shared by every view: the library and its filtered view, selection, view
/// options, status texts, tray, destinations and the Pilot session. One object for the whole
/// program: constructing it makes it <see cref="Shared"/>. Behaviour lives in the partial files
/// beside this one, one per concern.
/// </summary>
public partial class AppState : ObservableObject
{
    private static AppState? _shared;
    public static AppState Shared => _shared ??= new AppState();

    public AppState()
    {
        _shared = this;
        WatchTray();
    }

    // ── Library ───────────────────────────────────────────────────────────
    public ObservableCollection<MediaAsset> Assets { get; } = new();
    /// <summary>Assets after filter, search and sort; the same instance for the whole run.</summary>
    public ObservableCollection<MediaAsset> ViewAssets { get; } = new();
    [ObservableProperty] private string? _currentFolderPath;
    [ObservableProperty] private int _totalAssetCount;

    // ── Selection ─────────────────────────────────────────────────────────
    [ObservableProperty] private int _selectedAssetCount;
    [ObservableProperty] private int _selectionVersion;
    [ObservableProperty] private bool _isSelectMode;
    [ObservableProperty] private int _currentIndex = -1;
    [ObservableProperty] private double _zoom = 1.0;
    public bool HasSelection => SelectedAssetCount > 0;
    partial void OnSelectedAssetCountChanged(int value) => OnPropertyChanged(nameof(HasSelection));

    // ── View ──────────────────────────────────────────────────────────────
    [ObservableProperty] private DisplayMode _displayMode = DisplayMode.Grid;
    [ObservableProperty] private double _thumbnailSize = 160;
    [ObservableProperty] private double _effectiveCellSize = 160;
    [ObservableProperty] private SortField _sortField = SortField.LastModified;
    [ObservableProperty] private bool _sortAscending;
    [ObservableProperty] private AssetType? _filterAssetType;
    [ObservableProperty] private bool _hideSentPhotos;
    /// <summary>Minimum rating shown; 0 = off.</summary>
    [ObservableProperty] private int _ratingFilter;
    [ObservableProperty] private ColorLabel _colorLabelFilter = ColorLabel.None;
    [ObservableProperty] private bool _showPicksOnly;
    [ObservableProperty] private bool _showRejectsOnly;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _showColorPalette;

    // ── Culling and metadata ──────────────────────────────────────────────
    [ObservableProperty] private int _iptcPanelConfigVersion;
    public EditingState EditingState { get; } = new();

    // ── Status ────────────────────────────────────────────────────────────
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _scanMessage = "";
    [ObservableProperty] private string? _statusFilename;
    [ObservableProperty] private string? _statusDimensions;
    [ObservableProperty] private string? _statusFileSize;
    [ObservableProperty] private bool _isScanning;

    // ── Tray and send ─────────────────────────────────────────────────────
    public ObservableCollection<MediaAsset> Tray { get; } = new();
    [ObservableProperty] private bool _autoClearTray = true;
    [ObservableProperty] private bool _autoSendEnabled = true;
}
