/*
 * Provides the dialog that edits one export destination (`_dest`) and returns it to the caller.
 * `InitializeComponent` builds the control tree in code, then looks each named control up in the
 * window's name scope and stores it in a field. The pill rows built by `BuildPills` write enum
 * choices into `_dest` as soon as one is clicked. `SaveAndClose` then copies every text box,
 * checkbox, slider and combo box into `_dest` and closes with it as the result, while Cancel
 * closes with null. The Test button opens a throwaway FluentFTP connection to check the host
 * settings without saving them.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using FluentFTP;
using JalraVex.AppCore;
using JalraVex.Controls;
using JalraVex.Irida;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalraVex.Views;

/// <summary>
/// Editor für ein Export-Ziel.
/// </summary>
public partial class DestinationEditorWindow : Window
{
    // Zieltypen: Label + Farbe (TypChip-Farben).
    private static readonly (DestinationType Type, string Label, Color Color)[] Types =
    {
        (DestinationType.Folder,        "Folder",     Color.FromRgb(0,   122, 255)),
        (DestinationType.Ftp,           "FTP",        Color.FromRgb(255, 149, 0  )),
        (DestinationType.PilotMiniDam,  "AirGallery", Color.FromRgb(50,  173, 230)),
        (DestinationType.PilotDam,      "Pilot DAM",  Color.FromRgb(175, 82,  222)),
    };

    // Named controls of InitializeLayout (this window has no .axaml, so nothing generates them).
    private Button CancelButton = null!, SaveButton = null!, ChooseFolderButton = null!, TestButton = null!;
    private TextBox FName = null!, FHost = null!, FPort = null!, FUser = null!, FPass = null!, FRemote = null!,
        FMaxDim = null!, FRenamePattern = null!, FSeqStart = null!, FSubfolderName = null!;
    private TextBlock FFolderLabel = null!, TestResult = null!, PilotSectionTitle = null!, PilotNotConnected = null!,
        QualityLabel = null!, TemplateHint = null!, RenameTokensHint = null!;
    private CheckBox FSftp = null!, FStripMeta = null!, FStripGps = null!, FAutoAdjust = null!, FSignC2pa = null!,
        FXmpSidecar = null!, FRenameEnabled = null!, FSubfolderEnabled = null!;
    private StackPanel TypeChips = null!, PilotCompanyRow = null!, FormatPills = null!, VideoFormatPills = null!, VideoResPills = null!,
        VideoQualityPills = null!, PhotosPane = null!, VideosPane = null!, FilesPane = null!, RenameFields = null!;
    private Border FolderSection = null!, FtpSection = null!, PilotSection = null!;
    private ComboBox FPilotCompany = null!, FTemplate = null!;
    private RadioButton TabPhotos = null!, TabVideos = null!, TabFiles = null!;
    private Slider QualitySlider = null!;

    /// <summary>Builds the tree in code and binds the named fields. Events are wired by the constructor's lambdas only.</summary>
    private void InitializeComponent()
    {
        InitializeLayout();
        var scope = NameScope.GetNameScope(this)!;
        T N<T>(string name) where T : class => scope.Find<T>(name) ?? throw new InvalidOperationException("missing control " + name);
        CancelButton = N<Button>("CancelButton"); SaveButton = N<Button>("SaveButton");
        ChooseFolderButton = N<Button>("ChooseFolderButton"); TestButton = N<Button>("TestButton");
        FName = N<TextBox>("FName"); FHost = N<TextBox>("FHost"); FPort = N<TextBox>("FPort"); FUser = N<TextBox>("FUser");
        FPass = N<TextBox>("FPass"); FRemote = N<TextBox>("FRemote"); FMaxDim = N<TextBox>("FMaxDim");
        FRenamePattern = N<TextBox>("FRenamePattern"); FSeqStart = N<TextBox>("FSeqStart"); FSubfolderName = N<TextBox>("FSubfolderName");
        FFolderLabel = N<TextBlock>("FFolderLabel"); TestResult = N<TextBlock>("TestResult");
        PilotSectionTitle = N<TextBlock>("PilotSectionTitle"); PilotNotConnected = N<TextBlock>("PilotNotConnected");
        QualityLabel = N<TextBlock>("QualityLabel"); TemplateHint = N<TextBlock>("TemplateHint"); RenameTokensHint = N<TextBlock>("RenameTokensHint");
        FSftp = N<CheckBox>("FSftp"); FStripMeta = N<CheckBox>("FStripMeta"); FStripGps = N<CheckBox>("FStripGps");
        FAutoAdjust = N<CheckBox>("FAutoAdjust"); FSignC2pa = N<CheckBox>("FSignC2pa"); FXmpSidecar = N<CheckBox>("FXmpSidecar");
        FRenameEnabled = N<CheckBox>("FRenameEnabled"); FSubfolderEnabled = N<CheckBox>("FSubfolderEnabled");
        TypeChips = N<StackPanel>("TypeChips"); PilotCompanyRow = N<StackPanel>("PilotCompanyRow"); FormatPills = N<StackPanel>("FormatPills");
        VideoFormatPills = N<StackPanel>("VideoFormatPills"); VideoResPills = N<StackPanel>("VideoResPills");
        VideoQualityPills = N<StackPanel>("VideoQualityPills"); PhotosPane = N<StackPanel>("PhotosPane");
        VideosPane = N<StackPanel>("VideosPane"); FilesPane = N<StackPanel>("FilesPane"); RenameFields = N<StackPanel>("RenameFields");
        FolderSection = N<Border>("FolderSection"); FtpSection = N<Border>("FtpSection"); PilotSection = N<Border>("PilotSection");
        FPilotCompany = N<ComboBox>("FPilotCompany"); FTemplate = N<ComboBox>("FTemplate");
        TabPhotos = N<RadioButton>("TabPhotos"); TabVideos = N<RadioButton>("TabVideos"); TabFiles = N<RadioButton>("TabFiles");
        QualitySlider = N<Slider>("QualitySlider");
    }

    /// <summary>
    /// Adds one rounded `Border` per label to `host`; clicking a pill clears every pill's fill,
    /// highlights the clicked one and passes its index to `onPick`. `selected` must be a valid
    /// index into `labels`; an empty array or an out-of-range value makes the `pills[selected]`
    /// lookup below throw.
    /// </summary>
    private void BuildPills(StackPanel host, string[] labels, int selected, Action<int> onPick)
    {
        var pills = new List<Border>();
        for (int i = 0; i < labels.Length; i++)
        {
            // Copies the loop counter so each handler keeps its own index; capturing `i` directly
            // would give every handler the final value, `labels.Length`.
            int idx = i;
            var pill = new Border
            {
                CornerRadius = new CornerRadius(11),
                Padding      = new Thickness(10, 5),
                Child        = new TextBlock { Text = labels[i], FontSize = 10, FontWeight = FontWeight.Medium },
                Cursor       = new Cursor(StandardCursorType.Hand),
            };
            pill.PointerPressed += (_, _) =>
            {
                foreach (var p in pills) p.Background = Brushes.Transparent;
                pill.Background = SegmentedPills.SelectedFill;
                onPick(idx);
            };
            pills.Add(pill);
            host.Children.Add(pill);
        }
        // Initialen Stand setzen (ohne onPick).
        foreach (var p in pills) p.Background = Brushes.Transparent;
        // Sets the first highlight directly, so `onPick` is not called while the window is being
        // built.
        pills[selected].Background = SegmentedPills.SelectedFill;
    }

    private void SaveAndClose()
    {
        var companies = AppState.Shared.PilotCompanies;
        // Writes the company only for an in-range selection; with no selection (-1), `_dest` keeps
        // its previous `PilotCompanyId`.
        if (FPilotCompany.SelectedIndex >= 0 && FPilotCompany.SelectedIndex < companies.Count)
        {
            _dest.PilotCompanyId = companies[FPilotCompany.SelectedIndex].Id;
        }

        // Combo index 0 means no template, and index n maps to `_templates[n - 1]`. For example,
        // index 2 gives `_templates[1].Id`.
        _dest.TemplateId = FTemplate.SelectedIndex > 0 && FTemplate.SelectedIndex <= _templates.Count
            ? _templates[FTemplate.SelectedIndex - 1].Id
            : (Guid?)null;

        // Uses the typed name if it isn't blank. Otherwise FTP falls back to the host text, or
        // "FTP" if that is null, and other types fall back to the folder label's last segment
        // ("/photos/out" gives "out"). An empty fallback becomes "Destination".
        _dest.Name     = !string.IsNullOrWhiteSpace(FName.Text) ? FName.Text! : ((_type == DestinationType.Ftp ? FHost.Text ?? "FTP" : Path.GetFileName(FFolderLabel.Text ?? "")) is { Length: > 0 } fallback ? fallback : "Destination");
        _dest.Type     = _type;
        // The placeholder label text is stored as an empty path.
        _dest.FolderPath = FFolderLabel.Text == "No folder selected" ? "" : FFolderLabel.Text ?? "";
        _dest.FtpHost              = FHost.Text ?? "";
        // Unparseable port text falls back to 21.
        _dest.FtpPort              = int.TryParse(FPort.Text, out var p) ? p : 21;
        _dest.FtpUsername          = FUser.Text ?? "";
        _dest.FtpPassword          = FPass.Text ?? "";
        _dest.FtpRemotePath        = string.IsNullOrWhiteSpace(FRemote.Text) ? "/" : FRemote.Text!;
        _dest.FtpUseSftp           = FSftp.IsChecked == true;
        // Stores the slider value rounded to two decimals, so 0.8567 becomes 0.86.
        _dest.Quality              = Math.Round(QualitySlider.Value, 2);
        // Zero, negative or non-numeric input stores null.
        _dest.MaxDimension         = int.TryParse(FMaxDim.Text, out var md) && md > 0 ? md : (int?)null;
        // The checkbox means "strip", so metadata is included only when it is unchecked.
        _dest.IncludeMetadata      = FStripMeta.IsChecked != true;
        _dest.StripGps             = FStripGps.IsChecked == true;
        _dest.ApplyAutoAdjust      = FAutoAdjust.IsChecked == true;
        _dest.SignC2pa             = FSignC2pa.IsChecked == true;
        _dest.AttachXmpSidecar     = FXmpSidecar.IsChecked == true;
        _dest.RenameEnabled        = FRenameEnabled.IsChecked == true;
        _dest.RenamePattern        = string.IsNullOrWhiteSpace(FRenamePattern.Text) ? "{original}" : FRenamePattern.Text!;
        _dest.SequenceStart        = int.TryParse(FSeqStart.Text, out var ss) ? ss : 1;
        _dest.CreateSubfolder      = FSubfolderEnabled.IsChecked == true;
        _dest.SubfolderName        = FSubfolderName.Text ?? "";

        // `_dest` itself becomes the dialog result.
        Close(_dest);
    }

    // ---- Event-Handler ---------------------------------------------------
    private void OnFormatPicked(int i) { _dest.Format = (ExportFormat)i; }
    /// <summary>
    /// These casts depend on each pill row listing its labels in the same order as the enum's
    /// declared values.
    /// </summary>
    private void OnVideoFormatPicked(int i) { _dest.VideoFormat = (VideoFormat)i; }
    private void OnVideoResolutionPicked(int i) { _dest.VideoResolution = (VideoResolution)i; }
    private void OnVideoQualityPicked(int i) { _dest.VideoQuality = (VideoQuality)i; }

    private void OnQualitySliderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Ignores every other property change; the label shows the value truncated to a whole
        // percent, so 0.857 shows 85%.
        if (e.Property == Slider.ValueProperty)
            QualityLabel.Text = $"{(int)(QualitySlider.Value * 100)}%";
    }
    private void OnTabPhotosChecked(object? sender, RoutedEventArgs e) { SyncTabs(); }
    private void OnTabVideosChecked(object? sender, RoutedEventArgs e) { SyncTabs(); }
    private void OnTabFilesChecked(object? sender, RoutedEventArgs e) { SyncTabs(); }
    /// <summary>
    /// Turning rename off disables its pattern and sequence fields but keeps their text, which
    /// `SaveAndClose` still stores.
    /// </summary>
    private void OnRenameEnabledChanged(object? sender, RoutedEventArgs e) { RenameFields.IsEnabled = FRenameEnabled.IsChecked == true; }
    private void OnSubfolderEnabledChanged(object? sender, RoutedEventArgs e) { FSubfolderName.IsEnabled = FSubfolderEnabled.IsChecked == true; }

    private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
    {
        // Asks for a single folder; cancelling the picker returns an empty list.
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
        // A folder without a local path leaves the label unchanged.
        if (result.Count > 0 && result[0].TryGetLocalPath() is { } path)
        {
            FFolderLabel.Text = path;
        }
    }

    /// <summary>
    /// Runs as async void, so every failure must be caught here; the status line shows gray
    /// progress, then green or red.
    /// </summary>
    private async void OnTestClick(object? sender, RoutedEventArgs e)
    {
        TestResult.Text       = Loc.T("Testing…");
        TestResult.Foreground = Brushes.Gray;
        try
        {
            // The null-forgiving operators only silence warnings; a null field or a connect
            // failure ends up in the catch block. AutoConnect gives null when no setting worked.
            using var client = new AsyncFtpClient(FHost.Text!, FUser.Text!, FPass.Text!,
                int.TryParse(FPort.Text, out var port) ? port : 21);
            // A null result from `AutoConnect` is turned into an exception so it reaches the same
            // red message as other failures.
            if (await client.AutoConnect() is null) throw new InvalidOperationException(Loc.T("No FTP server answered"));
            // Disconnects straight away, since the client only exists for this check.
            await client.Disconnect();
            TestResult.Text       = Loc.T("✓ Connected");
            TestResult.Foreground = new SolidColorBrush(Color.FromRgb(52, 199, 89));
        }
        catch (Exception ex)
        {
            // Shows only the first line of the exception message, keeping the status to one line.
            TestResult.Text       = "✕ " + ex.Message.Split('\n').First();
            TestResult.Foreground = new SolidColorBrush(Color.FromRgb(255, 59, 48));
        }
    }

    /// <summary>
    /// A null result tells the caller nothing was saved; edits already made by the pill rows remain
    /// on `_dest`.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);
    private void OnSaveClick(object? sender, RoutedEventArgs e) => SaveAndClose();
}
