/*
 * Edits one export destination: the constructor copies an existing ExportDestination, or one built
 * from saved export defaults, into the form controls and then wires their handlers. Format pills
 * write their choice into _dest as soon as they are clicked. Type chips change only _type, and
 * most other fields stay in their controls until the Save button calls SaveAndClose. SyncType and
 * SyncTabs work out which sections and panes are visible from _type and the tab toggles; they run
 * once at the end of the constructor and again on each chip or tab change. The FTP test connects
 * with whatever the text boxes hold at the moment it is clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services;
using System;
using System.Collections.Generic;
using JalraVex.Localization;
using FluentFTP;
using System.Linq;

namespace JalraVex.Views;

/// <summary>
/// The per-destination editor window: one tabbed modal covering every
/// setting for a photo/video/file destination.
/// </summary>

public partial class DestinationEditorWindow : Window
{
    /// <summary>
    /// The destination being edited; the pill callbacks assign its format and video fields directly
    /// on each click.
    /// </summary>
    private readonly ExportDestination _dest;
    /// <summary>
    /// The selected type, kept apart from _dest.Type; chip clicks change only this field, and
    /// SyncType reads it.
    /// </summary>
    private DestinationType _type;
    /// <summary>
    /// Each chip is paired with its type so SyncType can restyle every chip on each change.
    /// </summary>
    private readonly List<(Border Chip, DestinationType Type)> _chips = new();
    /// <summary>
    /// The template list is offset by one in the FTemplate combo, because index 0 is "None".
    /// </summary>
    private List<MetadataTemplate> _templates = new();

    /// <summary>
    /// Passing null makes this behave like a new destination, with fields built from the saved
    /// export defaults.
    /// </summary>
    public DestinationEditorWindow() : this(null!) { }

    /// <summary>A new destination starts from Settings > Export defaults.</summary>
    private static ExportDestination FromExportDefaults(SessionSettings s) => new()
    {
        Format = Enum.TryParse<ExportFormat>(s.ExportDefaultFormat, true, out var f) ? f : ExportFormat.Jpeg,
        Quality = s.ExportDefaultQuality,
        MaxDimension = s.ExportDefaultMaxDimension > 0 ? s.ExportDefaultMaxDimension : null,
        IncludeMetadata = !s.ExportStripMetadata,
        SignC2pa = s.ExportSignC2pa,
        RenameEnabled = s.ExportRenamePattern != "{original}",
        RenamePattern = s.ExportRenamePattern,
    };

    public DestinationEditorWindow(ExportDestination? existing)
    {
        InitializeComponent();

        // A null argument means a new destination, so the fields start from Settings rather than
        // from an existing record.
        _dest = existing ?? FromExportDefaults(SettingsService.Load());
        _type = _dest.Type;
        Title = existing == null ? Loc.T("New Destination") : Loc.T("Destination — {0}", _dest.Name);
        SaveButton.Content = existing == null ? Loc.T("Create") : Loc.T("Save");
        TemplateHint.Text = Loc.T("The template's fields are written into every photo sent to this destination (create templates from the grid: right-click → Apply Template → Save Current as Template).");
        RenameTokensHint.Text = Loc.T("Tokens: {original}  {n}  {date}  {title}");

        // General
        FName.Text = _dest.Name;
        // An empty path shows a placeholder label instead of blank text.
        FFolderLabel.Text = string.IsNullOrEmpty(_dest.FolderPath)
            ? "No folder selected" : _dest.FolderPath;
        FHost.Text = _dest.FtpHost;
        FPort.Text = _dest.FtpPort.ToString();
        FUser.Text = _dest.FtpUsername;
        FPass.Text = _dest.FtpPassword;
        FRemote.Text = _dest.FtpRemotePath;
        FSftp.IsChecked = _dest.FtpUseSftp;

        // Photos
        QualitySlider.Value = _dest.Quality;
        // Quality is shown as a whole percentage, and the cast truncates: 0.859 shows "85%".
        QualityLabel.Text = $"{(int)(_dest.Quality * 100)}%";
        // A null MaxDimension leaves the box empty.
        FMaxDim.Text = _dest.MaxDimension?.ToString() ?? "";
        // The checkbox is inverted: IncludeMetadata true shows "strip" unchecked.
        FStripMeta.IsChecked = !_dest.IncludeMetadata;
        FStripGps.IsChecked = _dest.StripGps;
        FAutoAdjust.IsChecked = _dest.ApplyAutoAdjust;
        FSignC2pa.IsChecked = _dest.SignC2pa;

        // Files
        FXmpSidecar.IsChecked = _dest.AttachXmpSidecar;

        // Rename & subfolders
        FRenameEnabled.IsChecked = _dest.RenameEnabled;
        FRenamePattern.Text = _dest.RenamePattern;
        FSeqStart.Text = _dest.SequenceStart.ToString();
        FSubfolderEnabled.IsChecked = _dest.CreateSubfolder;
        FSubfolderName.Text = _dest.SubfolderName;

        // Type chips
        BuildTypeChips();

        // The pill index is cast straight to the enum, so each label's position must match the
        // enum's numeric value; for example, clicking "Original" at index 5 stores
        // (ExportFormat)5.
        BuildPills(FormatPills, new[] { "JPEG", "TIFF", "PNG", "HEIC", "DNG", Loc.T("Original") },
                   (int)_dest.Format,
                   i => _dest.Format = (ExportFormat)i);
        BuildPills(VideoFormatPills, new[] { Loc.T("Original"), "H.264", "HEVC" },
                   (int)_dest.VideoFormat, i => _dest.VideoFormat = (VideoFormat)i);
        BuildPills(VideoResPills, new[] { Loc.T("Original"), "4K", "1080p", "720p" },
                   (int)_dest.VideoResolution, i => _dest.VideoResolution = (VideoResolution)i);
        BuildPills(VideoQualityPills, new[] { Loc.T("High"), Loc.T("Medium"), Loc.T("Low") },
                   (int)_dest.VideoQuality, i => _dest.VideoQuality = (VideoQuality)i);

        // Keeps the percentage label in step with the slider, using the same truncation as the
        // initial label.
        QualitySlider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                QualityLabel.Text = $"{(int)(QualitySlider.Value * 100)}%";
        };

        TabPhotos.IsCheckedChanged += (_, _) => SyncTabs();
        TabVideos.IsCheckedChanged += (_, _) => SyncTabs();
        TabFiles.IsCheckedChanged += (_, _) => SyncTabs();

        // These handlers fire only on change, so the two lines after them set the starting enabled
        // state from _dest.
        FRenameEnabled.IsCheckedChanged += (_, _) => RenameFields.IsEnabled = FRenameEnabled.IsChecked == true;
        FSubfolderEnabled.IsCheckedChanged += (_, _) => FSubfolderName.IsEnabled = FSubfolderEnabled.IsChecked == true;
        RenameFields.IsEnabled = _dest.RenameEnabled;
        FSubfolderName.IsEnabled = _dest.CreateSubfolder;

        // Only the label changes here. A picked folder with no local path (TryGetLocalPath returns
        // null) leaves the previous label in place.
        ChooseFolderButton.Click += async (_, _) =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(
                new Avalonia.Platform.Storage.FolderPickerOpenOptions { AllowMultiple = false });
            if (folders.Count > 0)
            {
                var localPath = folders[0].TryGetLocalPath();
                if (localPath != null)
                    FFolderLabel.Text = localPath;
            }
        };

        TestButton.Click += async (_, _) =>
        {
            TestResult.Text = Loc.T("Testing…");
            TestResult.Foreground = Brushes.Gray;
            try
            {
                // Uses the unsaved text fields. An unparsable port such as "abc" falls back to 21.
                using var client = new AsyncFtpClient(
                    FHost.Text,
                    FUser.Text,
                    FPass.Text,
                    int.TryParse(FPort.Text, out var p) ? p : 21);
                // AutoConnect tries connection settings until one works (no profile: none did);
                // Disconnect runs only if it succeeded, and the using block disposes the client either way.
                if (await client.AutoConnect() is null) throw new InvalidOperationException(Loc.T("No FTP server answered"));
                await client.Disconnect();
                TestResult.Text = Loc.T("✓ Connected");
                TestResult.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59));
            }
            catch (Exception ex)
            {
                // Only the first line of the exception message is shown, so a multi-line error
                // fits the result label.
                TestResult.Text = $"✕ {ex.Message.Split('\n')[0]}";
                TestResult.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30));
            }
        };

        // A null dialog result signals cancellation to the caller.
        CancelButton.Click += (_, _) => Close(null);
        SaveButton.Click += (_, _) => SaveAndClose();

        _templates = TemplateStorage.LoadAll();
        var templateNames = new List<string> { Loc.T("None") };
        templateNames.AddRange(_templates.ConvertAll(t => t.Name));
        FTemplate.ItemsSource = templateNames;
        // Maps the stored TemplateId to a combo index: found at list position 2 gives 3, while an
        // id that is missing (FindIndex gives -1, plus 1) or null gives 0, "None".
        int tIdx = _dest.TemplateId is { } tid ? Math.Max(0, _templates.FindIndex(t => t.Id == tid) + 1) : 0;
        FTemplate.SelectedIndex = tIdx;

        SyncType();
        SyncTabs();
    }

    /// <summary>
    /// Creates one clickable chip per Types entry; the colour is applied later by SyncType, not
    /// here.
    /// </summary>
    private void BuildTypeChips()
    {
        foreach (var (type, label, color) in Types)
        {
            var text = new TextBlock { Text = Loc.T(label), FontSize = 10, FontWeight = FontWeight.Medium };
            var chip = new Border
            {
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 5),
                Child = text,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            var captured = type;
            // A click sets the selected type and then restyles all chips and section visibility.
            chip.PointerPressed += (_, _) => { _type = captured; SyncType(); };
            _chips.Add((chip, type));
            TypeChips.Children.Add(chip);
        }
    }

    private void SyncType()
    {
        foreach (var (chip, type) in _chips)
        {
            var color = Array.Find(Types, x => x.Type == type).Color;
            bool active = type == _type;
            // An alpha of 51 out of 255 gives the active chip's tint; inactive chips get a faint
            // grey of alpha 15.
            chip.Background = new SolidColorBrush(active
                ? Color.FromArgb(51, color.R, color.G, color.B)   // ~20% tint
                : Color.FromArgb(15, 128, 128, 128));
            chip.BorderBrush = new SolidColorBrush(active
                ? Color.FromArgb(128, color.R, color.G, color.B)
                : Color.FromArgb(20, 128, 128, 128));
            chip.BorderThickness = new Thickness(1);
        }
        FolderSection.IsVisible = _type == DestinationType.Folder;
        FtpSection.IsVisible = _type == DestinationType.Ftp;
        // PilotDam and AirGallery (PilotMiniDam) share one section; only its title changes.
        PilotSection.IsVisible = _type is DestinationType.PilotDam or DestinationType.PilotMiniDam;
        // The combo is filled only while its ItemsSource is null, so later SyncType calls keep the
        // user's company choice.
        var companies = AppState.Shared.PilotCompanies;
        PilotCompanyRow.IsVisible = companies.Count > 0;
        PilotNotConnected.IsVisible = companies.Count == 0;
        if (companies.Count > 0 && FPilotCompany.ItemsSource == null)
        {
            FPilotCompany.ItemsSource = companies.ConvertAll(c => c.Name);
            int idx = companies.FindIndex(c => c.Id == _dest.PilotCompanyId);
            // Falls back to the app's active company when the destination's company is not listed;
            // if that is also absent, the index is -1 and nothing is selected.
            FPilotCompany.SelectedIndex = idx >= 0 ? idx
                : companies.FindIndex(c => c.Id == AppState.Shared.PilotActiveCompanyId);
        }
        // Any type other than PilotDam gets the AIRGALLERY title, but the title is seen only while
        // the Pilot section is visible.
        PilotSectionTitle.Text = _type == DestinationType.PilotDam
            ? Loc.T("PILOT DAM") : Loc.T("AIRGALLERY");
    }

    /// <summary>
    /// Each pane's visibility follows its tab toggle, so any pane whose tab is checked is shown.
    /// </summary>
    private void SyncTabs()
    {
        PhotosPane.IsVisible = TabPhotos.IsChecked == true;
        VideosPane.IsVisible = TabVideos.IsChecked == true;
        FilesPane.IsVisible = TabFiles.IsChecked == true;
    }
}
