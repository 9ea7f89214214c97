/*
 * Builds the edit view's batch controls and keeps its IPTC panel in step with settings. The star
 * and colour rows write straight onto every asset in _batchAssets. ApplyBatch copies only the
 * staged, dirty fields onto each asset, then resets staging and starts a metadata flush. A config
 * reload shows or hides the built-in editors with their labels, rebuilds the custom-field rows
 * with one sync closure per row, and then runs those closures. The templates menu saves the
 * current local asset as a template, or applies a template to it after its metadata is loaded.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services;
using JalraVex.Models;
using JalraVex.Views;

namespace JalraVex.Views;

public partial class UnifiedEditView : UserControl
{
    // -- Batch star row --
    private Control BuildBatchStarsRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(10, 0, 0, 0) };
        for (int s = 1; s <= 5; s++)
        {
            // Copy of the loop variable: a C# for-loop shares one s across all iterations, so
            // without it every button would set a rating of 6, the value s ends at.
            int star = s;
            var btn = new Button { Classes = { "toolbar" }, Padding = new Thickness(4, 2) };
            btn.Content = new TextBlock { Text = new string('★', s), FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)) };
            // The count in the tooltip is fixed when the row is built, but the status message in
            // the click handler reads the count again at click time.
            ToolTip.SetTip(btn, Loc.T("Set {0}★ on {1}", star, _batchAssets.Count));
            btn.Click += (_, _) =>
            {
                // Ratings go onto the assets directly rather than through staging, and
                // IsMetadataDirty marks each one for a later write.
                foreach (var a in _batchAssets) { a.Rating = star; a.IsMetadataDirty = true; }
                _state.StatusMessage = Loc.T("Set {0}★ on {1}", star, _batchAssets.Count);
                // Bumping SelectionVersion announces the change through AppState without altering
                // which assets are selected.
                _state.SelectionVersion++;
            };
            row.Children.Add(btn);
        }
        var clearBtn = new Button { Classes = { "toolbar" }, Padding = new Thickness(4, 2) };
        // If the resource is missing or is not a StreamGeometry, the clear button shows the text
        // "0" instead of the icon.
        if (Application.Current!.TryGetResource("sf.star.slash", null, out var r) && r is StreamGeometry g)
            clearBtn.Content = new PathIcon { Data = g, Width = 11, Height = 11 };
        else
            clearBtn.Content = new TextBlock { Text = "0", FontSize = 11 };
        ToolTip.SetTip(clearBtn, Loc.T("Clear rating on {0}", _batchAssets.Count));
        clearBtn.Click += (_, _) =>
        {
            foreach (var a in _batchAssets) { a.Rating = 0; a.IsMetadataDirty = true; }
            _state.StatusMessage = Loc.T("Cleared rating on {0}", _batchAssets.Count);
            _state.SelectionVersion++;
        };
        row.Children.Add(clearBtn);
        return row;
    }

    // -- Batch colour row --
    private Control BuildBatchColorRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(10, 0, 0, 2) };
        // Nine buttons, indexes 0 to 8. Index 0 means no label and draws as a hollow outlined
        // circle. Indexes 1 to 8 are cast to ColorLabel and fill from Converters.LabelColors,
        // which must therefore have at least 9 entries.
        for (int i = 0; i <= 8; i++)
        {
            int idx = i;
            var btn = new Button { Classes = { "toolbar" }, Padding = new Thickness(2) };
            var circle = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 12, Height = 12,
                Fill = idx == 0 ? Brushes.Transparent : new SolidColorBrush(Converters.LabelColors[idx], 1),
                Stroke = idx == 0 ? new SolidColorBrush(Color.FromArgb(0x66, 0x80, 0x80, 0x80), 1) : null,
                StrokeThickness = idx == 0 ? 1 : 0
            };
            btn.Content = circle;
            // The colour name comes from the enum member's name and is localised before it goes
            // into the tooltip.
            ToolTip.SetTip(btn, idx == 0 ? Loc.T("Clear label on {0}", _batchAssets.Count) : Loc.T("Set {0} label on {1}", Loc.T(((ColorLabel)idx).ToString()), _batchAssets.Count));
            btn.Click += (_, _) =>
            {
                foreach (var a in _batchAssets) { a.ColorLabel = (ColorLabel)idx; a.IsMetadataDirty = true; }
                _state.StatusMessage = idx == 0 ? Loc.T("Cleared label on {0}", _batchAssets.Count) : Loc.T("Set {0} label on {1}", Loc.T(((ColorLabel)idx).ToString()), _batchAssets.Count);
                _state.SelectionVersion++;
            };
            row.Children.Add(btn);
        }
        return row;
    }

    // -- Batch apply --
    private bool ApplyBatch()
    {
        // Returns false when nothing is staged or there is no batch, so the caller can tell that
        // nothing was applied.
        if (!_staging.HasChanges || _batchAssets.Count == 0) return false;

        foreach (var a in _batchAssets)
        {
            // Apply staged string fields.
            foreach (var std in StandardIptcFields.All)
            {
                // The two list fields are skipped here because they are merged below. Non-dirty
                // fields are skipped so each photo keeps its own value for any field the user did
                // not touch.
                if (std.Id is "keywords" or "supCats" || !_staging.IsDirty(std.Id)) continue;
                // A field that is dirty but has no entry in Values is left unchanged on the asset.
                if (_staging.Values.TryGetValue(std.Id, out var val))
                    std.Set(a, val);
            }
            // Apply staged list fields.
            if (_staging.IsDirty("keywords"))
                a.IptcKeywords = BatchIptcStaging.MergeList(a.IptcKeywords, _staging.Keywords, _staging.KeywordsReplace);
            if (_staging.IsDirty("supCats"))
                a.IptcSupplementalCategories = BatchIptcStaging.MergeList(a.IptcSupplementalCategories, _staging.SupplementalCategories, _staging.SupCatsReplace);
            // Apply staged custom values (overwrite each dirty photo's own value — no read-back).
            foreach (var f in _panelCfg.CustomFields)
            {
                // Custom fields are staged under the prefixed key; for example, field id "x" is
                // looked up as "custom:x", which keeps custom ids apart from the standard ones.
                var key = "custom:" + f.Id;
                if (_staging.IsDirty(key) && _staging.Values.TryGetValue(key, out var cv))
                    a.CustomValues[f.Id] = cv;
            }
            a.IsMetadataDirty = true;
        }

        _state.StatusMessage = Loc.T("Applied to {0} photos", _batchAssets.Count);
        // Staging is cleared before the batch key, so the forced reload that follows starts with
        // no pending changes.
        _staging.Reset();
        _batchKey = ""; // force batch reload
        SyncBatchGate();
        // The flush is started and not awaited, so ApplyBatch returns true right away.
        _ = _state.FlushDirtyMetadataAsync();
        return true;
    }

    // -- Manage Fields button --
    private void InitManageFields()
    {
        ManageFieldsButton.Click += (_, _) =>
        {
            // The settings window opens on its Metadata tab, owned by the window that hosts this
            // view; nothing opens if the top level is not a Window.
            if (TopLevel.GetTopLevel(this) is Window w) new SettingsWindow(SettingsWindow.Tab.Metadata).Show(w);
        };
        // Loads the config once at startup; after that it reloads only when IptcPanelConfigVersion
        // changes.
        ReloadPanelConfig();
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.IptcPanelConfigVersion))
                Dispatcher.UIThread.Post(ReloadPanelConfig);
        };
    }

    private void ReloadPanelConfig()
    {
        // A settings file without a panel config falls back to a default IptcPanelConfig.
        _panelCfg = SettingsService.Load().IptcPanelConfig ?? new IptcPanelConfig();
        ApplyStandardFieldVisibility();
        BuildCustomFieldRows();
        // Must run after BuildCustomFieldRows, because that method fills the _customSyncs list
        // this call replays.
        SyncCustomFields();
    }

    // StandardFieldInfo.Id -> the static editor hosting that field.
    private Control? ControlForField(string id) => id switch
    {
        "objectName" => FTitle, "headline" => FHeadline, "caption" => FCaption,
        "keywords" => FKeywords, "supCats" => FSupCats,
        "byline" => FByline, "bylineTitle" => FBylineTitle, "credit" => FCredit,
        "source" => FSource, "copyright" => FCopyright, "contact" => FContact,
        "writer" => FWriter, "city" => FCity, "sublocation" => FSublocation,
        "state" => FState, "country" => FCountry, "countryCode" => FCountryCode,
        "instructions" => FInstructions, "transRef" => FTransmissionRef,
        "category" => FCategories, "urgency" => FUrgency, "editStatus" => FEditStatus,
        _ => null
    };

    // Built-in fields: per-field + per-group hide, mirroring the Settings mask.
    private void ApplyStandardFieldVisibility()
    {
        foreach (var std in StandardIptcFields.All)
        {
            // Standard fields that have no static editor are skipped.
            if (ControlForField(std.Id) is not { } ctl) continue;
            var vis = _panelCfg.IsStandardVisible(std.Id);
            ctl.IsVisible = vis;
            if (LabelFor(ctl) is { } lbl) lbl.IsVisible = vis;
        }
        // Section visibility is applied per group on top of the per-field visibility, so hiding a
        // group hides its whole section.
        SecContent.IsVisible = StandardIptcFields.IsGroupVisible(_panelCfg, "CONTENT");
        SecCreator.IsVisible = StandardIptcFields.IsGroupVisible(_panelCfg, "CREATOR");
        SecLocation.IsVisible = StandardIptcFields.IsGroupVisible(_panelCfg, "LOCATION");
        SecWorkflow.IsVisible = StandardIptcFields.IsGroupVisible(_panelCfg, "WORKFLOW");
    }

    // The label TextBlock that sits in the same row as an input (col 0).
    private static Control? LabelFor(Control input)
    {
        // Works only when the input is a direct child of a Grid; otherwise no label is found and
        // the label's visibility is left as it was.
        if (input.Parent is not Grid grid) return null;
        int row = Grid.GetRow(input);
        // Excluding the input itself means an input placed in column 0 is never returned as its
        // own label.
        return grid.Children.FirstOrDefault(c => !ReferenceEquals(c, input)
            && Grid.GetRow(c) == row && Grid.GetColumn(c) == 0);
    }

    private void BuildCustomFieldRows()
    {
        // Old sync closures are cleared together with the old rows, so a later sync never writes
        // into text boxes that were removed.
        _customSyncs.Clear();
        CustomFieldsSection.Children.Clear();
        var visible = _panelCfg.CustomFields.Where(f => f.Visible).ToList();
        CustomFieldsSection.IsVisible = visible.Count > 0;
        if (visible.Count == 0) return;

        CustomFieldsSection.Children.Add(new TextBlock { Classes = { "iptcSection" }, Text = Loc.T("CUSTOM FIELDS") });
        // A fixed 74-pixel label column with the editor filling the rest, and one auto-height row
        // for each visible field.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("74,*") };
        for (int i = 0; i < visible.Count; i++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int i = 0; i < visible.Count; i++)
        {
            var f = visible[i];
            var label = new TextBlock { Classes = { "iptcLabel" }, Text = f.Label };
            // Hover the label cell for the field's role + exact on-disk wire format.
            ToolTip.SetTip(label, XmpFieldContract.WireFormatSubtitle(f));
            Grid.SetRow(label, i); Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var box = new TextBox { Classes = { "iptc" } };
            if (f.ValueType == "textarea") { box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; box.Height = 60; }
            else if (f.ValueType == "list") box.Watermark = Loc.T("Comma-separated");
            Grid.SetRow(box, i); Grid.SetColumn(box, 1);
            grid.Children.Add(box);

            var id = f.Id;
            // Sentinel-guarded sync: re-read this row's value onto its input.
            _customSyncs.Add(() =>
            {
                // Reads _current when the closure runs, not when it was built; a missing value
                // shows as an empty box.
                var v = _current != null && _current.CustomValues.TryGetValue(id, out var s) ? s : "";
                // The _syncingCustom guard is raised around the programmatic Text change so the
                // TextChanged handler below neither records the value nor marks the asset dirty.
                if (box.Text != v) { _syncingCustom = true; box.Text = v; _syncingCustom = false; }
            });
            box.TextChanged += (_, _) =>
            {
                if (_syncingCustom || _current == null) return;
                var nv = box.Text ?? "";
                _current.CustomValues.TryGetValue(id, out var ov);
                // A missing value counts as "", so an edit that ends where it began does not dirty
                // the asset.
                if ((ov ?? "") == nv) return;
                _current.CustomValues[id] = nv;
                _current.IsMetadataDirty = true;
            };
        }
        CustomFieldsSection.Children.Add(grid);
    }

    // Re-read every custom field's value onto its row editor (called on value load).
    private void SyncCustomFields()
    {
        foreach (var sync in _customSyncs) sync();
    }

    // Load custom values for the shown photo once (async; re-syncs when ready).
    private void EnsureCustomValuesLoaded(MediaAsset? asset)
    {
        // Remote assets and assets already loaded are skipped.
        if (asset == null || asset.IsRemote || asset.CustomValuesLoaded) return;
        if (_panelCfg.CustomFields.Count == 0) return;
        // The flag is set before the async read starts, so a second call made while the read is
        // running does not start another one.
        asset.CustomValuesLoaded = true;
        // Takes a snapshot of the config, so a panel reload during the read does not change which
        // fields are read.
        var cfg = _panelCfg;
        _ = Task.Run(async () =>
        {
            var vals = await CustomFieldService.ReadAsync(asset, cfg);
            // Results are merged on the UI thread. The editors re-sync only if the asset is still
            // the one shown, since the user may have moved on during the read.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var (id, v) in vals.ByFieldId) asset.CustomValues[id] = v;
                foreach (var (k, v) in vals.Orphans) asset.CustomOrphans[k] = v;
                if (ReferenceEquals(_current, asset)) SyncCustomFields();
            });
        });
    }

    // -- Templates menu --
    private void InitTemplateMenu()
    {
        TemplateMenuButton.Click += (_, _) => OpenTemplateMenu();
    }

    private void OpenTemplateMenu()
    {
        var flyout = new MenuFlyout();

        var saveItem = new MenuItem { Header = Loc.T("Save as Template...") };
        // Saving needs a current local asset; the menu item is disabled when nothing is shown or
        // the asset is remote.
        saveItem.IsEnabled = _current is { IsRemote: false };
        saveItem.Click += async (_, _) => await SaveCurrentAsTemplateAsync();
        flyout.Items.Add(saveItem);

        // Templates are read from storage each time the menu opens, so changes made in the manager
        // appear the next time it opens.
        var templates = TemplateStorage.LoadAll();
        if (templates.Count > 0)
        {
            flyout.Items.Add(new Separator());
        }
        foreach (var tpl in templates)
        {
            var captured = tpl;
            var item = new MenuItem { Header = tpl.Name };
            item.IsEnabled = _current is { IsRemote: false };
            ToolTip.SetTip(item, tpl.Summary);
            item.Click += async (_, _) => await ApplyTemplateToCurrentAsync(captured);
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new Separator());
        var manageItem = new MenuItem { Header = Loc.T("Manage Templates...") };
        manageItem.Click += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Window w) Templates.TemplateManagerWindow.Open(w);
        };
        flyout.Items.Add(manageItem);

        flyout.ShowAt(TemplateMenuButton);
    }

    private async Task SaveCurrentAsTemplateAsync()
    {
        var asset = _current;
        if (asset is null || asset.IsRemote) return;
        if (TopLevel.GetTopLevel(this) is not Window host) return;

        var name = await Templates.TemplateNamePrompt.AskAsync(host,
            Loc.T("Save as Template"),
            Loc.T("Save the current IPTC fields as a reusable template."));
        // A null name means the prompt was cancelled.
        if (name is null) return;

        TemplateStorage.Save(MetadataTemplate.FromAsset(asset, name));
        _state.ScanMessage = Loc.T("Template '{0}' saved", name);
    }

    private async Task ApplyTemplateToCurrentAsync(MetadataTemplate template)
    {
        var asset = _current;
        if (asset is null || asset.IsRemote) return;
        // Metadata is loaded first if needed, so the template is applied on top of the file's own
        // values.
        if (!asset.MetadataLoaded) await MetadataService.ReadMetadataAsync(asset);

        template.Apply(asset);

        // Announces the changed metadata through AppState, then refreshes this view's editors from
        // the asset.
        _state.NotifyMetadataLoaded(asset);
        SyncFields();
        _state.ScanMessage = Loc.T("Applied '{0}' to {1}", template.Name, asset.Filename);
    }
}
