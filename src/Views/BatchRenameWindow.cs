/*
 * Builds a dialog that renames a batch of local media files by a chosen name pattern. Targets come
 * from the tray when it holds items, otherwise from the selection in click order, and remote
 * assets are dropped. Every input change calls Sync, which re-evaluates the Rename button and
 * redraws a preview of up to twenty new names. PerformRenameAsync snapshots the inputs on the UI
 * thread and moves files on a background thread. It then carries face metadata to the new paths,
 * rebuilds and persists the shared state, and closes the window after a second on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;

namespace JalraVex.Views;

public sealed class BatchRenameWindow : Window
{
    /// <summary>
    /// Placeholders expanded by BuildName: {name} is the base name, {n} the offset index padded to
    /// four digits, {date} today's date, {original} the file's own stem; {original} alone keeps
    /// each stem and changes only the extension case.
    /// </summary>
    private static readonly string[] Patterns =
        { "{name}_{n}", "{name}-{n}", "{n}_{name}", "{name}_{date}_{n}", "{original}" };

    private readonly AppState _state;
    /// <summary>
    /// Fixed when the window opens; later tray or selection changes do not alter it.
    /// </summary>
    private readonly System.Collections.Generic.List<MediaAsset> _targets;
    private readonly TextBox _baseName;
    private readonly TextBox _startNumber;
    private readonly ComboBox _pattern;
    private readonly CheckBox _lowercaseExt;
    private readonly StackPanel _previewRows;
    private readonly TextBlock _result;
    private readonly Button _renameBtn;
    private readonly TextBlock _title;
    /// <summary>
    /// True while a rename runs; Sync and PerformRenameAsync read it to keep the button disabled
    /// and block re-entry.
    /// </summary>
    private bool _renaming;

    public BatchRenameWindow()
    {
        _state = AppState.Shared;
        _targets = (_state.Tray.Count > 0
                ? _state.Tray.AsEnumerable()
                : _state.SelectionInClickOrder())
            .Where(a => !a.IsRemote)
            .ToList();

        _baseName        = new TextBox { Watermark = Loc.T("Base name"), FontSize = 12 };
        _startNumber     = new TextBox { Text = "1", Width = 60, FontSize = 12,
                                         HorizontalContentAlignment = HorizontalAlignment.Right };
        _pattern         = new ComboBox { FontSize = 12, MinWidth = 170 };
        _lowercaseExt    = new CheckBox { Content = Loc.T("Lowercase extension"), IsChecked = true, FontSize = 12 };
        _previewRows     = new StackPanel { Spacing = 2 };
        _result          = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69)),
                                             VerticalAlignment = VerticalAlignment.Center };
        _renameBtn       = new Button { Content = Loc.T("Rename"), Padding = new Thickness(18, 5), IsDefault = true };
        _title           = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold,
                                             VerticalAlignment = VerticalAlignment.Center };

        Title = Loc.T("Batch Rename");
        Width = 500;
        Height = 520;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _title.Text = Loc.T("Rename {0} files", _targets.Count);

        var cancelBtn = new Button { Content = Loc.T("Cancel"), Padding = new Thickness(12, 5), IsCancel = true };
        cancelBtn.Click += (_, _) => Close();

        // ---- Header (Cancel trailing) ----
        Control FormRow(string label, Control field)
        {
            // A fixed 90-pixel label docked left lets the field fill the rest, so fields line up
            // across rows.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var lbl = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Width = 90,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(lbl, Dock.Left);
            row.Children.Add(lbl);
            row.Children.Add(field);
            return row;
        }

        var header = new DockPanel { Margin = new Thickness(16, 12) };
        // Cancel is docked right before the title is added, so the title, as last child, takes the
        // remaining width.
        DockPanel.SetDock(cancelBtn, Dock.Right);
        header.Children.Add(cancelBtn);
        header.Children.Add(_title);

        // ---- Form ----
        foreach (var p in Patterns) _pattern.Items.Add(p);
        // Selecting the first pattern up front means SnapshotInputs normally gets a string; its
        // Patterns[0] fallback covers a null selection.
        _pattern.SelectedIndex = 0;

        var startRow = new StackPanel { Orientation = Orientation.Horizontal };
        startRow.Children.Add(_startNumber);
        var patRow = new StackPanel { Orientation = Orientation.Horizontal };
        patRow.Children.Add(_pattern);

        var form = new StackPanel { Margin = new Thickness(16, 12) };
        form.Children.Add(FormRow(Loc.T("Base Name:"), _baseName));
        form.Children.Add(FormRow(Loc.T("Start #:"), startRow));
        form.Children.Add(FormRow(Loc.T("Pattern:"), patRow));
        form.Children.Add(_lowercaseExt);

        // ---- Preview ----
        var previewLabel = new TextBlock
        {
            Text = Loc.T("Preview:"), FontSize = 11, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromArgb(153, 128, 128, 128)),
            Margin = new Thickness(0, 0, 0, 4)
        };
        var previewScroll = new ScrollViewer { Content = _previewRows, MaxHeight = 200 };
        var previewSection = new StackPanel { Margin = new Thickness(16, 12) };
        previewSection.Children.Add(previewLabel);
        previewSection.Children.Add(previewScroll);

        _renameBtn.Click += async (_, _) => await PerformRenameAsync();

        Control Divider() => new Avalonia.Controls.Shapes.Rectangle
        {
            Height = 1,
            Fill = new SolidColorBrush(Color.FromArgb(51, 128, 128, 128))
        };

        var bottomRow = new DockPanel { Margin = new Thickness(16, 12) };
        DockPanel.SetDock(_renameBtn, Dock.Right);
        bottomRow.Children.Add(_renameBtn);
        bottomRow.Children.Add(_result);

        var root = new DockPanel();
        // Docked children are laid out in insertion order: top pieces stack downward, bottom
        // pieces stack upward, and the undocked preview takes what is left.
        root.Children.Add(Docked(header, Dock.Top));
        root.Children.Add(Docked(Divider(), Dock.Top));
        root.Children.Add(Docked(form, Dock.Top));
        root.Children.Add(Docked(Divider(), Dock.Top));
        root.Children.Add(Docked(bottomRow, Dock.Bottom));
        root.Children.Add(Docked(Divider(), Dock.Bottom));
        root.Children.Add(previewSection);   // fills remainder
        Content = root;

        // ---- Defaults ----
        if (_targets.FirstOrDefault() is { } first)
            _baseName.Text = Path.GetFileNameWithoutExtension(first.Filename);

        // The base name is set before these handlers attach, so the single explicit Sync below
        // builds the first preview.
        _baseName.TextChanged        += (_, _) => Sync();
        _startNumber.TextChanged     += (_, _) => Sync();
        _pattern.SelectionChanged    += (_, _) => Sync();
        _lowercaseExt.IsCheckedChanged += (_, _) => Sync();

        Sync();

        static Control Docked(Control c, Dock dock)
        {
            DockPanel.SetDock(c, dock);
            return c;
        }
    }

    // ---- Helpers ----

    private int StartNumber =>
        int.TryParse(_startNumber.Text, out var n) ? n : 1;

    // Snapshot of the name-pattern inputs — captured on the UI thread before we
    // hop to the Task.Run background thread (Avalonia controls must not be
    // touched off the UI thread).
    private sealed record NameInputs(string Pattern, string BaseName, bool LowercaseExt);

    /// <summary>
    /// Reads the controls once so every name in one pass uses the same values; a null base name
    /// becomes an empty string.
    /// </summary>
    private NameInputs SnapshotInputs() =>
        new(
            (_pattern.SelectedItem as string) ?? Patterns[0],
            _baseName.Text ?? "",
            _lowercaseExt.IsChecked == true);

    /// <summary>
    /// Example: pattern {name}_{n}, base name Trip, index 7, extension JPG with lowercasing gives
    /// Trip_0007.jpg. {date} reads the local clock on each call, and because {name} is substituted
    /// first, placeholders typed into the base name are expanded too.
    /// </summary>
    private static string BuildName(MediaAsset asset, int index, NameInputs inputs)
    {
        var originalBase = Path.GetFileNameWithoutExtension(asset.Filename);
        var stem = inputs.Pattern
            .Replace("{name}",     inputs.BaseName)
            .Replace("{n}",        index.ToString("0000"))
            .Replace("{original}", originalBase)
            .Replace("{date}",     DateTime.Now.ToString("yyyyMMdd"));
        var ext = inputs.LowercaseExt ? asset.FileExtension.ToLowerInvariant() : asset.FileExtension;
        return stem + "." + ext;
    }

    private void Sync()
    {
        // A non-blank base name is required even for the {original} pattern, which does not use
        // it.
        _renameBtn.IsEnabled = !string.IsNullOrWhiteSpace(_baseName.Text) && !_renaming && _targets.Count > 0;

        _previewRows.Children.Clear();
        // Only the first 20 targets get rows; with 35 targets a trailing line reports 15 more.
        const int preview = 20;
        var mono     = new FontFamily("Menlo,Consolas,monospace");
        var grayBrush = new SolidColorBrush(Color.FromArgb(153, 128, 128, 128));
        var lightGray = new SolidColorBrush(Color.FromArgb(0x55, 128, 128, 128));
        // A Start # that does not parse as an integer counts as 1, so target i is numbered i + 1.
        var start     = StartNumber;
        var inputs    = SnapshotInputs();

        foreach (var (asset, i) in _targets.Take(preview).Select((a, i) => (a, i)))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = asset.Filename, FontSize = 11, FontFamily = mono,
                                             Foreground = grayBrush, MaxWidth = 200,
                                             TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(new TextBlock { Text = "→", FontSize = 9, Foreground = lightGray,
                                             VerticalAlignment = VerticalAlignment.Center });
            // i + start matches the numbering PerformRenameAsync uses, so the preview shows the
            // names the rename will produce.
            row.Children.Add(new TextBlock { Text = BuildName(asset, i + start, inputs), FontSize = 11, FontFamily = mono,
                                             FontWeight = FontWeight.Medium,
                                             TextTrimming = TextTrimming.CharacterEllipsis,
                                             MaxWidth = 230 });
            _previewRows.Children.Add(row);
        }

        if (_targets.Count > preview)
        {
            _previewRows.Children.Add(new TextBlock
            {
                Text = Loc.T("… {0} more", _targets.Count - preview),
                FontSize = 10, Foreground = lightGray
            });
        }
    }

    // ---- Rename ----

    private async Task PerformRenameAsync()
    {
        // Guards against a second click arriving while a rename is already underway.
        if (_renaming) return;
        _renaming = true;
        _renameBtn.IsEnabled = false;

        int renamed = 0, failed = 0;
        // Capture all AvaloniaObject reads on the UI thread before offloading.
        var start   = StartNumber;
        var inputs  = SnapshotInputs();
        // Only successful moves are recorded, so face metadata is carried forward for exactly
        // those files once the loop ends.
        var renames = new List<(string oldPath, string newPath)>();

        try
        {
            // File-name building + disk moves run on a background thread so the
            // UI thread stays free for progress repaints.
            await Task.Run(() =>
            {
                for (int i = 0; i < _targets.Count; i++)
                {
                    var asset   = _targets[i];
                    var newName = BuildName(asset, i + start, inputs);
                    // The new name is combined with the file's own directory, so files never move
                    // between folders.
                    var dir     = Path.GetDirectoryName(asset.FilePath)!;
                    var newPath = Path.Combine(dir, newName);

                    // Unchanged paths are skipped without a move and count as neither renamed nor
                    // failed.
                    if (newPath == asset.FilePath) continue;
                    try
                    {
                        var oldPath = asset.FilePath;
                        // File.Move throws if newPath already exists, including when two targets
                        // build the same name; that target counts as failed and the loop
                        // continues.
                        File.Move(oldPath, newPath);
                        // Asset fields change only after a successful move, so a failed target
                        // keeps its old path and name.
                        asset.FilePath = newPath;
                        asset.Filename = newName;
                        renames.Add((oldPath, newPath));
                        renamed++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        Console.WriteLine($"[FTX] Rename failed: {asset.Filename} → {newName}: {ex.Message}");
                    }
                }
            });
            // Sidecar carry-forward: move any face meta keyed under old absolute
            // paths to the renamed paths.
            foreach (var (oldP, newP) in renames)
                JalraVex.Services.Faces.FaceState.Shared.RenameSource(oldP, newP);

            // This runs after the await on the UI thread; bumping SelectionVersion signals
            // observers that selection-related data changed.
            _state.RebuildViewAssets();
            _state.PersistSession();
            _state.SelectionVersion++;

            _result.Text = failed == 0
                ? Loc.T("Renamed {0} files", renamed)
                : Loc.T("Renamed {0}, {1} failed", renamed, failed);
            // Singular or plural is chosen from the renamed count alone; failures are reported
            // only in this window.
            _state.StatusMessage = renamed == 1
                ? Loc.T("Renamed {0} file", renamed)
                : Loc.T("Renamed {0} files", renamed);
        }
        catch (Exception ex)
        {
            // Reached only for exceptions outside the per-file catch; the button is re-enabled for
            // a retry and the window stays open.
            _result.Text = Loc.T("Rename failed: ") + ex.Message;
            _result.Foreground = new SolidColorBrush(Color.FromRgb(208, 48, 48));
            _renaming = false;
            _renameBtn.IsEnabled = true;
            return;
        }

        _renaming = false;
        // The result text stays visible for one second before closing; the button stays disabled
        // unless an input edit triggers Sync.
        await Task.Delay(1000);
        Close();
    }
}
