/*
 * Builds and wires the parts of the settings window that let the user choose metadata fields, set
 * export defaults, manage the signing certificate and pick the app appearance. Each section reads
 * its starting values from SettingsService or the panel config, then attaches handlers that write
 * every change straight back. The field lists are rebuilt from scratch after each structural
 * change, so the list in _panelCfg is what the rows show. Export slider and rename edits are
 * debounced through one shared timer. The certificate status is refreshed after each enroll or
 * reset, and also when enrollment finishes elsewhere while the window is open.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Linq;
using System.Collections.Concurrent;
using Avalonia.Threading;
using JalraVex.Models;
using JalraVex.Services;
using Loc = JalraVex.Localization.Loc;
using JalraVex.Services.C2pa;

namespace JalraVex.Views;

public partial class SettingsWindow : Window
{
    void BuildStandardFieldList()
    {
        // Clearing first lets this run again without duplicating rows.
        StandardFieldList.Children.Clear();
        foreach (var group in StandardIptcFields.Groups)
        {
            var groupPanel = new StackPanel { Spacing = 2 };
            groupPanel.Children.Add(new TextBlock
            {
                Text = Loc.T(group), FontSize = 9, FontWeight = FontWeight.SemiBold,
                Foreground = Res("FtxTertiaryBrush", Brushes.Gray), Margin = new Thickness(0, 0, 0, 2)
            });
            foreach (var info in StandardIptcFields.InGroup(group))
            {
                var row = new StackPanel { Spacing = 0 };
                var cb = new CheckBox
                {
                    Content = Loc.T(info.Label), FontSize = 12,
                    IsChecked = _panelCfg.IsStandardVisible(info.Id), MinHeight = 0
                };
                // The handler captures only the field id and writes that one flag, saving the
                // panel config on every toggle.
                string captured = info.Id;
                cb.IsCheckedChanged += (_, _) =>
                {
                    _panelCfg.SetStandardVisible(captured, cb.IsChecked == true);
                    SavePanelConfig();
                };
                row.Children.Add(cb);
                // The raw wire format sits under the label, indented to line up with the checkbox
                // text.
                row.Children.Add(new TextBlock
                {
                    Text = info.WireFormat, FontSize = 9,
                    Foreground = Res("FtxQuaternaryBrush", Brushes.Gray),
                    FontFamily = new FontFamily("Menlo,Consolas,monospace"),
                    Margin = new Thickness(24, 0, 0, 0)
                });
                groupPanel.Children.Add(row);
            }
            StandardFieldList.Children.Add(groupPanel);
        }
    }

    void BuildCustomFieldList()
    {
        CustomFieldList.Children.Clear();
        // An empty list shows a placeholder line instead of rows and returns early.
        if (_panelCfg.CustomFields.Count == 0)
        {
            CustomFieldList.Children.Add(new TextBlock
            {
                Text = Loc.T("No custom fields yet."), FontSize = 11,
                Foreground = Res("FtxTertiaryBrush", Brushes.Gray)
            });
            return;
        }
        for (int i = 0; i < _panelCfg.CustomFields.Count; i++)
        {
            var def = _panelCfg.CustomFields[i];
            // A copy of the loop counter is needed because all closures in a for loop share one
            // variable, and every button would otherwise see the final count.
            int idx = i;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // Buttons docked right first so label occupies remainder
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            // Move Up is disabled on the first row and Move Down on the last row, so
            // MoveCustomField's bounds check normally never rejects a click.
            buttons.Children.Add(SmallBtn("sf.chevron.up", Loc.T("Move Up"), idx > 0, () => MoveCustomField(idx, -1)));
            buttons.Children.Add(SmallBtn("sf.chevron.down", Loc.T("Move Down"), idx < _panelCfg.CustomFields.Count - 1, () => MoveCustomField(idx, +1)));
            buttons.Children.Add(SmallBtn("sf.xmark.circle.fill", Loc.T("Remove"), true, () =>
            {
                // After RemoveAt the indices captured by the other rows are stale, so the whole
                // list is rebuilt straight away.
                _panelCfg.CustomFields.RemoveAt(idx);
                SavePanelConfig();
                BuildCustomFieldList();
            }));
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);

            // Visibility toggle, docked left
            var vis = new CheckBox
            {
                IsChecked = def.Visible,
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0)
            };
            ToolTip.SetTip(vis, Loc.T("Show in editors"));
            vis.IsCheckedChanged += (_, _) =>
            {
                // The definition object is changed in place, so the list holds the new flag before
                // it is saved.
                def.Visible = vis.IsChecked == true;
                SavePanelConfig();
            };
            DockPanel.SetDock(vis, Dock.Left);
            row.Children.Add(vis);

            var info = new StackPanel { Spacing = 0 };
            info.Children.Add(new TextBlock
            {
                Text = def.Label, FontSize = 12,
                Foreground = Res("FtxPrimaryBrush", Brushes.Gray)
            });
            info.Children.Add(new TextBlock
            {
                Text = $"{XmpFieldContract.WireFormatSubtitle(def)}  ·  {TypeLabel(def.ValueType)}",
                FontSize = 9,
                Foreground = Res("FtxQuaternaryBrush", Brushes.Gray),
                FontFamily = new FontFamily("Menlo,Consolas,monospace")
            });
            row.Children.Add(info);
            CustomFieldList.Children.Add(row);
        }
    }

    void MoveCustomField(int index, int delta)
    {
        int target = index + delta;
        // A move past either end is ignored.
        if (target < 0 || target >= _panelCfg.CustomFields.Count) return;
        var item = _panelCfg.CustomFields[index];
        // Removing and then inserting at the target swaps two neighbours in either direction. For
        // example, [A,B,C] with index 0 and delta +1 gives target 1, [B,C] after the removal, then
        // [B,A,C].
        _panelCfg.CustomFields.RemoveAt(index);
        _panelCfg.CustomFields.Insert(target, item);
        SavePanelConfig();
        BuildCustomFieldList();
    }

    void AddCustomField()
    {
        // The old error is cleared so only the current attempt's message shows.
        NewFieldError.Text = "";
        string label = (NewFieldName.Text ?? "").Trim();
        if (label.Length == 0)
        {
            NewFieldError.Text = Loc.T("Enter a field name.");
            return;
        }
        string xmp = (NewFieldXmp.Text ?? "").Trim();
        // A null result means the property passed validation; any other value is the message to
        // show.
        string? xmpErr = XmpFieldContract.ValidateProperty(xmp);
        if (xmpErr != null) { NewFieldError.Text = xmpErr; return; }
        // Picker index 1 maps to multi-line and 2 to list; anything else, including no selection,
        // maps to plain text.
        string type = NewFieldType.SelectedIndex switch { 1 => "textarea", 2 => "list", _ => "text" };
        var def = new CustomFieldDef
        {
            Label = label,
            ValueType = type,
            XmpProperty = xmp.Length > 0 ? xmp : null
        };
        // No two form fields may share a wire destination.
        string target = XmpFieldContract.WireFormatSubtitle(def);
        // Duplicates are found by comparing the computed destination strings, so two definitions
        // count as the same when they resolve to the same subtitle.
        if (_panelCfg.CustomFields.Any(d => XmpFieldContract.WireFormatSubtitle(d) == target))
        {
            NewFieldError.Text = Loc.T("A field already writes to {0}.", target);
            return;
        }
        _panelCfg.CustomFields.Add(def);
        SavePanelConfig();
        // The inputs are reset only after a successful add; on an error the typed values stay for
        // correction.
        NewFieldName.Text = "";
        NewFieldXmp.Text = "";
        NewFieldType.SelectedIndex = 0;
        BuildCustomFieldList();
    }

    /// <summary>
    /// Unknown type strings fall back to Text, matching the default in AddCustomField.
    /// </summary>
    static string TypeLabel(string t) => t switch
    {
        "textarea" => Loc.T("Multi-line"),
        "list" => Loc.T("List"),
        _ => Loc.T("Text")
    };

    Button SmallBtn(string icon, string tip, bool enabled, Action onClick)
    {
        var btn = new Button { Classes = { "toolbar" }, Padding = new Thickness(3), IsEnabled = enabled };
        // The icon is looked up without a theme variant. If it is missing or is not a geometry,
        // the tooltip text is used as the button label instead.
        if (Avalonia.Application.Current!.TryGetResource(icon, null, out var res)
            && res is StreamGeometry geo)
        {
            btn.Content = new PathIcon { Data = geo, Width = 11, Height = 11, Foreground = Res("FtxSecondaryBrush", Brushes.Gray) };
        }
        else
        {
            btn.Content = new TextBlock { Text = tip, FontSize = 10 };
        }
        ToolTip.SetTip(btn, tip);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    static IBrush Res(string key, IBrush fallback)
    {
        // The brush is resolved for the current theme variant. A missing key or a non-brush value
        // returns the caller's fallback.
        if (Avalonia.Application.Current!.TryGetResource(key, Avalonia.Application.Current!.ActualThemeVariant, out var r)
            && r is IBrush b) return b;
        return fallback;
    }

    // MARK: - Export Defaults

    void WireExportDefaultsSection()
    {
        var s = SettingsService.Load();

        ExpFormatPicker.ItemsSource = new[] { "JPEG", "TIFF", "PNG", "HEIC", "DNG", Loc.T("Original") };
        // ExportFormats is indexed in step with this picker. Array.IndexOf returns -1 for an
        // unknown stored format, and Math.Max turns that into the first entry.
        ExpFormatPicker.SelectedIndex = Math.Max(0, Array.IndexOf(ExportFormats, (s.ExportDefaultFormat ?? "jpeg").ToLowerInvariant()));
        // The handler is attached after the initial selection is set, so loading the window does
        // not write settings.
        ExpFormatPicker.SelectionChanged += (_, _) =>
        {
            int i = ExpFormatPicker.SelectedIndex;
            if (i < 0 || i >= ExportFormats.Length) return;
            // Each handler loads fresh settings before saving, so it does not overwrite values
            // other handlers have saved since the window opened.
            var st = SettingsService.Load();
            st.ExportDefaultFormat = ExportFormats[i];
            SettingsService.Save(st);
            SyncExportQualityVisibility();
        };

        // The stored quality is clamped to 0.5–1.0 and shown as a percentage; for example, 0.853
        // shows as 85%.
        ExpQualitySlider.Value = Math.Clamp(s.ExportDefaultQuality, 0.5, 1.0);
        ExpQualityLabel.Text = $"{(int)Math.Round(ExpQualitySlider.Value * 100)}%";
        ExpQualitySlider.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every slider property, so only Value changes are handled.
            if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty) return;
            ExpQualityLabel.Text = $"{(int)Math.Round(ExpQualitySlider.Value * 100)}%";
            ScheduleExportPersist();
        };

        ExpMaxDimPicker.ItemsSource = new[] { Loc.T("Original"), "1200 px", "2048 px", "4096 px", "6000 px" };
        // An unmatched stored dimension falls back to the first entry, Original.
        ExpMaxDimPicker.SelectedIndex = Math.Max(0, Array.IndexOf(ExportMaxDims, s.ExportDefaultMaxDimension));
        ExpMaxDimPicker.SelectionChanged += (_, _) =>
        {
            int i = ExpMaxDimPicker.SelectedIndex;
            if (i < 0 || i >= ExportMaxDims.Length) return;
            var st = SettingsService.Load();
            st.ExportDefaultMaxDimension = ExportMaxDims[i];
            SettingsService.Save(st);
        };

        ExpStripMeta.IsChecked = s.ExportStripMetadata;
        ExpStripMeta.IsCheckedChanged += (_, _) =>
        {
            var st = SettingsService.Load();
            st.ExportStripMetadata = ExpStripMeta.IsChecked == true;
            SettingsService.Save(st);
        };

        ExpSignC2pa.IsChecked = s.ExportSignC2pa;
        ExpSignC2pa.IsCheckedChanged += (_, _) =>
        {
            var st = SettingsService.Load();
            st.ExportSignC2pa = ExpSignC2pa.IsChecked == true;
            SettingsService.Save(st);
        };

        BuildC2paSection();

        // A missing pattern shows as {original}, the same default ScheduleExportPersist writes for
        // a blank one.
        ExpRenamePattern.Text = s.ExportRenamePattern ?? "{original}";
        ExpRenamePattern.TextChanged += (_, _) => ScheduleExportPersist();

        ExpTokenHelp.Text = Loc.T("Tokens: {original} original filename · {n} sequence number · {date} capture date · {title} IPTC title");
        ExpFooterNote.Text = Loc.T("The Export sheet opens pre-filled with these defaults. A saved Export Profile overrides them.");

        SyncExportQualityVisibility();
    }

    // MARK: - Certificates section

    void BuildC2paSection()
    {
        C2paEnrollBtn.Click += async (_, _) =>
        {
            C2paEnrollBtn.IsEnabled = false;
            C2paStatusText.Text = Loc.T("Enrolling…");
            // RefreshC2paStatus runs in every case and decides whether the button is enabled
            // again; a failure message goes into the detail text after it, so it stays shown.
            try { await C2paProvisioner.EnrollAsync(); }
            catch (Exception ex) { RefreshC2paStatus(); C2paDetail.Text = ex.Message; return; }
            RefreshC2paStatus();
        };
        C2paResetBtn.Click += (_, _) =>
        {
            // The key is reset while the device id is kept.
            C2paKeyStore.Reset(keepDeviceId: true);
            RefreshC2paStatus();
        };
        // Enrollment can finish after the settings page is already on screen; the static event
        // lets go of the window when it closes.
        Action onEnrolled = () => Dispatcher.UIThread.Post(RefreshC2paStatus);
        C2paProvisioner.Enrolled += onEnrolled;
        Closed += (_, _) => C2paProvisioner.Enrolled -= onEnrolled;
        RefreshC2paStatus();
    }

    void RefreshC2paStatus()
    {
        var st = C2paProvisioner.CurrentState();
        bool ready = st == C2paProvisioner.State.Ready;

        if (Application.Current!.TryGetResource(ready ? "sf.checkmark.circle.fill" : "sf.xmark.circle.fill",
                null, out var icon) && icon is StreamGeometry g)
            C2paStatusIcon.Data = g;
        // Ready and not-ready states get different fixed colours.
        C2paStatusIcon.Foreground = new SolidColorBrush(ready ? Color.FromRgb(52, 199, 89) : Color.FromRgb(255, 149, 0));

        C2paStatusText.Text = st switch
        {
            C2paProvisioner.State.Ready => Loc.T("This device can sign"),
            C2paProvisioner.State.NeedsPilotLogin => Loc.T("Sign in to Pilot to enable signing"),
            C2paProvisioner.State.ToolMissing => Loc.T("Signing tool missing from this install"),
            _ => Loc.T("This device is not enrolled"),
        };

        var expiry = C2paKeyStore.CertificateExpiry();
        // Expiry and device name are shown only when the device is ready and an expiry is known.
        // Otherwise the last provisioning error is shown, or the startup status if there is none.
        C2paDetail.Text = ready && expiry != null
            ? $"{Loc.T("Certificate valid until")} {expiry.Value:yyyy-MM-dd} · {Loc.T("Device")} {C2paKeyStore.DeviceName}"
            : C2paProvisioner.LastError ?? App.C2paStartupStatus;

        // Enrolling needs the signing tool and a token on the API client.
        C2paEnrollBtn.IsEnabled = st != C2paProvisioner.State.ToolMissing &&
                                  Services.PilotApiClient.Token != null;
        C2paResetBtn.IsEnabled = C2paKeyStore.HasKey;
        C2paTrustNote.Text = Loc.T("Signed by the Garmenex.media certificate authority. Signatures are cryptographically valid, but public validators show the issuer as unrecognized until an officially trusted certificate is in place.");
        // When signing is not ready, the export option repeats the status text so the user sees
        // why.
        ExpSignC2paNote.Text = ready ? Loc.T("Exports carry a signed record of their origin.") : C2paStatusText.Text;
    }

    void SyncExportQualityVisibility()
    {
        int idx = ExpFormatPicker.SelectedIndex;
        // An out-of-range selection is treated as JPEG, which keeps the quality row visible.
        string fmt = idx >= 0 && idx < ExportFormats.Length ? ExportFormats[idx] : "jpeg";
        ExpQualityRow.IsVisible = fmt is "jpeg" or "heic";
    }

    void ScheduleExportPersist()
    {
        // The timer is created once and reused. Its tick stops it, so each burst of edits saves
        // once, reading the slider and pattern as they are at that moment.
        _exportPersistTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) =>
        {
            _exportPersistTimer!.Stop();
            var s = SettingsService.Load();
            // Quality is rounded to two decimals, so 0.8467 is stored as 0.85.
            s.ExportDefaultQuality = Math.Round(ExpQualitySlider.Value, 2);
            // A blank or whitespace pattern is stored as {original}.
            s.ExportRenamePattern = string.IsNullOrWhiteSpace(ExpRenamePattern.Text) ? "{original}" : ExpRenamePattern.Text;
            SettingsService.Save(s);
        });
        // Stop followed by Start restarts the 400 ms countdown, so the save happens 400 ms after
        // the last edit.
        _exportPersistTimer.Stop();
        _exportPersistTimer.Start();
    }

    // MARK: - Appearance section

    void WireAppearanceSection()
    {
        // The modes list is kept in step with the picker labels, so a selected index maps directly
        // to the stored mode string.
        var modes = new List<string> { "system", "light", "dark" };
        AppearancePicker.ItemsSource = new[] { Loc.T("System"), Loc.T("Light"), Loc.T("Dark") };
        var s = SettingsService.Load();
        string current = (s.AppAppearance ?? "system").ToLowerInvariant();
        // An unknown stored appearance gives -1, which Math.Max maps to System.
        AppearancePicker.SelectedIndex = Math.Max(0, modes.IndexOf(current));
        AppearancePicker.SelectionChanged += (_, _) =>
        {
            int i = AppearancePicker.SelectedIndex;
            if (i < 0 || i >= modes.Count) return;
            var st = SettingsService.Load();
            st.AppAppearance = modes[i];
            SettingsService.Save(st);
            // The new appearance is saved first and then applied immediately.
            SkinService.ApplyAppearance(modes[i]);
        };

        BuildCanvasSwatches();
    }
}
