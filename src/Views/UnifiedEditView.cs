/*
 * Handles the pick/reject header buttons and the multi-photo batch form of the edit view.
 * SyncBatchGate reads the grid selection to decide whether the single-photo Form or the BatchForm
 * is shown, and rebuilds the batch form only when the set of selected local photos changes. Every
 * batch row writes into the shared _staging object and calls TouchBatch. TouchBatch marks the key
 * dirty, reruns every dirty-dot sync that the current build registered, and shows Apply once
 * anything is staged. Each rebuild clears _batchDirtySyncs first, so only live rows get refreshed.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using JalraVex.Services;
using JalraVex.Models;
using JalraVex.AppCore;
using JalraVex.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalraVex.Views;

public partial class UnifiedEditView : UserControl
{
    /// <summary>
    /// Builds a round 30×30 icon button. The border is the given colour at alpha 102 of 255 (about
    /// 40%), and the icon is the same colour fully opaque. The icon geometry is looked up from
    /// application resources with no theme variant.
    /// </summary>
    private static Button PickButton(string iconKey, Color color, string tip)
    {
        Application.Current!.TryGetResource(iconKey, null, out var geom);
        var btn = new Button
        {
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(15),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, color.R, color.G, color.B)),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new PathIcon
            {
                Data = (StreamGeometry)geom!,
                Width = 13,
                Height = 13,
                Foreground = new SolidColorBrush(color),
            },
        };
        ToolTip.SetTip(btn, tip);
        return btn;
    }

    // Mirror the current asset's pick into the header buttons.
    private void SyncPickReject()
    {
        // The buttons may not exist yet, so syncing before they are created is a no-op.
        if (_pickBtn is null || _rejectBtn is null) return;
        // With no current asset, the status is treated as None, so both buttons show inactive.
        var p = _current?.PickStatus ?? PickStatus.None;
        Active(_pickBtn, PickGreen, p == PickStatus.Pick);
        Active(_rejectBtn, RejectRed, p == PickStatus.Reject);
    }

    // Toggle: pressing the active state again clears it.
    private void TogglePick()
    {
        if (_current is null) return;
        // Pick goes to None, and None or Reject goes to Pick. Because one status field holds both
        // states, pick and reject are mutually exclusive.
        _current.PickStatus = _current.PickStatus == PickStatus.Pick ? PickStatus.None : PickStatus.Pick;
        SyncPickReject();
    }

    private void ToggleReject()
    {
        if (_current is null) return;
        // Reject goes to None, and None or Pick goes to Reject, mirroring TogglePick.
        _current.PickStatus = _current.PickStatus == PickStatus.Reject ? PickStatus.None : PickStatus.Reject;
        SyncPickReject();
    }

    // Theme-aware brush lookup with a fallback.
    private static IBrush BRes(string key, IBrush fallback)
        => Application.Current!.TryGetResource(key, Application.Current!.ActualThemeVariant, out var o) && o is IBrush b ? b : fallback;

    // Drives gate visibility from the grid selection and (re)builds the whole
    // batch form's content when the set changes.
    private void SyncBatchGate()
    {
        // Batch state is cleared only if a batch was built. Resetting _batchKey to "" makes a
        // later reselection of the same set rebuild instead of being skipped.
        if (_state.SelectedAssetCount <= 1)
        {
            BatchForm.IsVisible = false;
            Form.IsVisible = true;
            if (_batchAssets.Count > 0)
            {
                _batchAssets = new();
                _batchKey = "";
                _staging.Reset();
                BatchForm.Children.Clear();
            }
            ActiveBatchApply = null;
            return;
        }

        // Remote assets are excluded. For example, 3 selected with 2 remote leaves 1 photo, so
        // batch is false and the single form shows.
        var photos = _state.Assets.Where(a => a.IsSelected && !a.IsRemote).ToList();
        bool batch = photos.Count > 1;
        BatchForm.IsVisible = batch;
        Form.IsVisible = !batch;

        if (!batch)
        {
            if (_batchAssets.Count > 0)
            {
                _batchAssets = new();
                _batchKey = "";
                _staging.Reset();
                BatchForm.Children.Clear();
            }
            ActiveBatchApply = null;
            return;
        }

        // The ids are sorted before joining, so the same set picked in any order gives the same
        // key. For example, B then A gives "A|B", which skips the rebuild and keeps staged edits.
        var key = string.Join("|", photos.Select(a => a.Id).OrderBy(g => g));
        if (key == _batchKey) return;

        _batchKey = key;
        _batchAssets = photos;
        // A new set starts with nothing staged, so edits never carry over to a different
        // selection.
        _staging.Reset();

        // Missing metadata is read one asset at a time on the UI dispatcher. Meanwhile the form
        // below is built at once from whatever values are already loaded.
        var unloaded = photos.Where(a => !a.MetadataLoaded).ToList();
        if (unloaded.Count > 0)
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                foreach (var a in unloaded)
                    await MetadataService.ReadMetadataAsync(a);
                // The key is captured per build, so a result that arrives after the selection
                // changed is dropped; staged edits are never thrown away by the rebuild.
                if (_batchKey != key || _staging.HasChanges) return; // selection moved on meanwhile
                // The form was built before the load finished: rebuild it from the loaded values.
                BuildBatchForm();
            });

        // Custom values are preloaded only for selections of at most 50 photos.
        if (_panelCfg.CustomFields.Count > 0 && photos.Count <= 50)
            foreach (var a in photos) EnsureCustomValuesLoaded(a);

        BuildBatchForm();
        // Set only on this path; every path that leaves batch mode clears it.
        ActiveBatchApply = ApplyBatch;
    }

    private void BuildBatchForm()
    {
        BatchForm.Children.Clear();
        // The old dot closures belong to discarded rows, so they are dropped before new rows
        // register theirs.
        _batchDirtySyncs.Clear();
        int n = _batchAssets.Count;

        // Head: count + Apply.
        var head = new DockPanel();
        // Hidden until TouchBatch finds staged changes. Every call site builds with nothing
        // staged, so starting hidden matches the state.
        _batchApplyBtn = new Button
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Padding = new Thickness(14, 4),
            CornerRadius = new CornerRadius(12),
            Foreground = Brushes.White,
            Background = BRes("FtxAccentBrush", new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xFF))),
            IsVisible = false,
            Content = Loc.T("Apply to {0}", n),
        };
        ToolTip.SetTip(_batchApplyBtn, Loc.T("Write the staged fields to all {0} photos (Ctrl+S)", n));
        _batchApplyBtn.Click += (_, _) => ApplyBatch();
        // Close, right of Apply.
        var batchClose = new Button { Classes = { "toolbar" }, Padding = new Thickness(3), Margin = new Thickness(6, 0, 0, 0) };
        if (Application.Current!.TryGetResource("sf.xmark.circle.fill", null, out var xg) && xg is StreamGeometry xsg)
            batchClose.Content = new PathIcon { Data = xsg, Width = 16, Height = 16, Foreground = BRes("FtxSecondaryBrush", Brushes.Gray) };
        else
            batchClose.Content = new TextBlock { Text = "✕", FontSize = 12 };
        ToolTip.SetTip(batchClose, Loc.T("Close"));
        // Only switches back to the grid; staged values are left in _staging.
        batchClose.Click += (_, _) => _state.DisplayMode = DisplayMode.Grid;
        // The first right-docked child takes the far right edge, so Close sits outermost with
        // Apply to its left. The count panel, added last, fills the remaining space.
        DockPanel.SetDock(batchClose, Dock.Right);
        head.Children.Add(batchClose);
        DockPanel.SetDock(_batchApplyBtn, Dock.Right);
        head.Children.Add(_batchApplyBtn);
        var count = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 8, 0) };
        count.Children.Add(new TextBlock { Text = Loc.T("Editing {0} photos", n), FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BRes("FtxPrimaryBrush", Brushes.Gray) });
        count.Children.Add(new TextBlock { Text = Loc.T("Touch a field to stage it, then Apply to all {0}. Untouched fields stay per-photo.", n), FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = BRes("FtxTertiaryBrush", Brushes.Gray) });
        head.Children.Add(count);
        BatchForm.Children.Add(head);

        // Rating & label: always present.
        BatchForm.Children.Add(SectionHeader(Loc.T("RATING & COLOR")));
        BatchForm.Children.Add(BuildBatchStarsRow());
        BatchForm.Children.Add(BuildBatchColorRow());

        // Standard IPTC, grouped with their editors.
        foreach (var group in StandardIptcFields.Groups)
        {
            // Groups with no visible fields get no section header.
            var infos = StandardIptcFields.InGroup(group).Where(f => _panelCfg.IsStandardVisible(f.Id)).ToList();
            if (infos.Count == 0) continue;
            BatchForm.Children.Add(SectionHeader(Loc.T(group)));
            foreach (var f in infos)
            {
                // editStatus gets no batch row.
                if (f.Id == "editStatus") continue;
                if (f.Id == "keywords" || f.Id == "supCats")
                    BatchForm.Children.Add(BuildBatchTagsRow(f));
                else
                    BatchForm.Children.Add(BuildBatchScalarRow(f.Id, Loc.T(f.Label), f.Id == "caption", BatchIptcStaging.CommonValue(_batchAssets, f.Get)));
            }
        }

        // Custom fields.
        var customs = _panelCfg.CustomFields.Where(d => d.Visible).ToList();
        if (customs.Count > 0)
        {
            BatchForm.Children.Add(SectionHeader(Loc.T("CUSTOM FIELDS")));
            foreach (var def in customs)
            {
                // The prefix keeps custom keys from colliding with standard field ids in the same
                // staging Values map.
                string key = "custom:" + def.Id;
                BatchForm.Children.Add(BuildBatchScalarRow(key, def.Label, def.ValueType == "textarea",
                    BatchIptcStaging.CommonValue(_batchAssets, a => a.CustomValues.TryGetValue(def.Id, out var v) ? v : "")));
            }
        }
    }

    private TextBlock SectionHeader(string text) => new() { Classes = { "iptcSection" }, Text = text };

    private Ellipse DirtyDot(string key)
    {
        var dot = new Ellipse
        {
            Width = 6, Height = 6, StrokeThickness = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        // Brushes are re-read on every sync, so a theme change shows up at the next touch.
        void Sync()
        {
            // Opacity rather than IsVisible keeps the dot's 10 px (6 wide plus 4 margin) of
            // layout, so labels stay aligned.
            dot.Opacity = _staging.IsDirty(key) ? 1 : 0;
            dot.Fill = BRes("FtxAccentBrush", new SolidColorBrush(Color.FromRgb(0x00, 0x8F, 0x77)));
            dot.Stroke = BRes("FtxTertiaryBrush", new SolidColorBrush(Color.FromRgb(0xAE, 0xB1, 0xB4)));
        }
        Sync();
        _batchDirtySyncs.Add(Sync);
        return dot;
    }

    // Dirty + dot syncs + Apply visibility after a touch; nothing else rebuilds.
    private void TouchBatch(string key)
    {
        _staging.MarkDirty(key);
        // Every row's dot is re-evaluated, not just the touched key's.
        foreach (var s in _batchDirtySyncs) s();
        if (_batchApplyBtn is not null) _batchApplyBtn.IsVisible = _staging.HasChanges;
    }

    // Plain scalar row: one TextBox bound to the staged value, mixed-aware
    // placeholder; no rebuild — the box keeps its content and caret.
    private Control BuildBatchScalarRow(string key, string label, bool multiline, string? common)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,68,*") };
        var dot = DirtyDot(key);
        Grid.SetColumn(dot, 0);
        row.Children.Add(dot);
        var lbl = new TextBlock { Classes = { "iptcLabel" }, Text = label };
        Grid.SetColumn(lbl, 1);
        row.Children.Add(lbl);

        // A mixed field starts empty with a ⟨Mixed⟩ watermark, so nothing is staged unless the
        // user types.
        var box = new TextBox { Classes = { "iptc" }, Text = common ?? "", Watermark = common is null ? "⟨Mixed⟩" : null };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.Height = 60;
        }
        box.TextChanged += (_, _) =>
        {
            // Until the key is dirty, events whose text equals the initial common value are
            // ignored, including the one raised by setting Text above. Once dirty, every change is
            // staged. For example, typing over "Paris" and then restoring "Paris" still stages
            // "Paris".
            if (!_staging.IsDirty(key) && (box.Text ?? "") == (common ?? "")) return;
            _staging.Values[key] = box.Text ?? "";
            TouchBatch(key);
        };
        Grid.SetColumn(box, 2);
        row.Children.Add(box);
        return row;
    }

    // Keywords / supplemental-categories row: tags editor + Replace toggle.
    private Control BuildBatchTagsRow(StandardFieldInfo f)
    {
        string key = f.Id;
        bool isKeywords = f.Id == "keywords";
        var col = new StackPanel { Spacing = 2 };
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,68,*") };
        var dot = DirtyDot(key);
        Grid.SetColumn(dot, 0);
        body.Children.Add(dot);
        var lbl = new TextBlock { Classes = { "iptcLabel" }, Text = Loc.T(f.Label), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 8, 4) };
        Grid.SetColumn(lbl, 1);
        body.Children.Add(lbl);
        var tags = new IptcTagsField();
        // Evaluated once per build; later metadata loads update it only through a rebuild.
        bool mixed = BatchIptcStaging.IsMixedList(_batchAssets, f.Get);
        tags.ValueChanged += () =>
        {
            var cur = isKeywords ? _staging.Keywords : _staging.SupplementalCategories;
            cur.Clear();
            // Each change replaces the whole staged list with the split tags, sorted
            // case-insensitively.
            cur.AddRange(BatchIptcStaging.SplitList(tags.Value).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            TouchBatch(key);
        };
        Grid.SetColumn(tags, 2);
        body.Children.Add(tags);
        col.Children.Add(body);

        // The 78 px left margin is the dot's 10 px plus the 68 px label column, which lines this
        // row up under the tags editor.
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(78, 0, 0, 0) };
        if (mixed) meta.Children.Add(new TextBlock { Text = "⟨Mixed⟩", FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Foreground = BRes("FtxTertiaryBrush", Brushes.Gray) });
        var replace = new CheckBox { Content = Loc.T("Replace existing"), FontSize = 10, MinHeight = 0 };
        replace.IsCheckedChanged += (_, _) =>
        {
            // Toggling Replace marks the key dirty even if no tags were entered, so Apply can
            // stage a replace-with-current-list.
            if (isKeywords) _staging.KeywordsReplace = replace.IsChecked == true;
            else _staging.SupCatsReplace = replace.IsChecked == true;
            TouchBatch(key);
        };
        meta.Children.Add(replace);
        col.Children.Add(meta);

        return col;
    }
}
