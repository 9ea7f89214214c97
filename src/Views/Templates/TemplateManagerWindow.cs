/*
 * Shows the saved metadata templates in one manager window and runs the actions on them. Open
 * keeps at most one instance in the static _open slot and clears the slot when the window closes,
 * and ShowSaved lets other code refresh that instance and select a template by Id. Create, edit,
 * duplicate and delete each write through TemplateStorage and then call Reload, which re-reads
 * every template and reselects by Id. Button state depends on the list selection, the selected
 * local assets in the shared AppState and the _busy flag, so each change to any of these goes
 * through RefreshButtons. The constructor subscribes to AppState.PropertyChanged and OnClosed
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.Views.Templates;

/// <summary>
/// Singleton-style metadata-template manager. Lists every saved template with
/// double-click-to-edit, a right-click menu (Edit / Apply / Duplicate / Delete),
/// Create-from-current and Apply-to-selection toolbar actions, and reacts live to
/// the main window's photo selection.
/// </summary>
public sealed class TemplateManagerWindow : Window
{
    /// <summary>
    /// Holds the single open manager; it is non-null only from Open until that window's Closed
    /// event.
    /// </summary>
    private static TemplateManagerWindow? _open;

    private readonly AppState _state;
    private readonly ListBox _list;
    private readonly TextBlock _status;
    private readonly Button _createBtn, _syncBtn, _editBtn, _applyBtn;
    private readonly StackPanel _empty;

    private List<MetadataTemplate> _templates = new();
    private bool _busy;

    public static void Open(Window owner)
    {
        // A second Open call while the manager is showing brings the existing window forward
        // instead of creating another.
        if (_open is { } win) { win.Activate(); return; }

        _open = new TemplateManagerWindow();
        // Clearing the slot on Closed lets the next Open build a new window; without it Open would
        // try to Activate a closed one.
        _open.Closed += (_, _) => _open = null;
        _open.Show(owner);
    }

    /// <summary>A template saved outside the manager (FTX_TPL=edit): the open manager lists and selects it.</summary>
    public static void ShowSaved(Guid id) => _open?.Reload(id);

    // ── Reload & selection ─────────────────────────────────────────

    private void Reload(Guid? select = null)
    {
        // The list is replaced with newly loaded objects, so the old selected object is no longer
        // in it and a selection can only be restored by matching Id.
        _templates = TemplateStorage.LoadAll();
        _list.ItemsSource = _templates;

        // If the requested Id is not among the reloaded templates, no item is selected explicitly.
        if (select is { } id)
        {
            var match = _templates.FirstOrDefault(t => t.Id == id);
            if (match is not null)
                _list.SelectedItem = match;
        }

        // The placeholder and the list share one Grid cell, so only one of them is visible at a
        // time.
        _empty.IsVisible = _templates.Count == 0;
        _list.IsVisible = _templates.Count > 0;
        RefreshButtons();
    }

    private MetadataTemplate? Selected => _list.SelectedItem as MetadataTemplate;

    /// <summary>
    /// This is recomputed on each access: main-window assets that are selected and not remote. For
    /// example, three selected photos with one remote give two targets.
    /// </summary>
    private IReadOnlyList<MediaAsset> Targets => _state.Assets
        .Where(a => a is { IsSelected: true, IsRemote: false }).ToList();

    private bool CanApply => Selected is not null && Targets.Count > 0;

    private void RefreshButtons()
    {
        // While _busy is set, all three buttons are disabled; the sync button is toggled
        // separately by SyncFromPilotAsync.
        _editBtn.IsEnabled = !_busy && Selected is not null;
        _applyBtn.IsEnabled = !_busy && CanApply;
        _createBtn.IsEnabled = !_busy && Targets.Count > 0;
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two selection properties affect the buttons. Posting to the UI thread keeps
        // control updates on the UI thread, whichever thread raised the event.
        if (e.PropertyName is nameof(AppState.SelectedAssetCount) or nameof(AppState.SelectionVersion))
            Dispatcher.UIThread.Post(RefreshButtons);
    }

    private void SetStatus(string? text)
    {
        // Null or empty text hides the status line instead of leaving a blank row.
        _status.Text = text ?? "";
        _status.IsVisible = !string.IsNullOrEmpty(text);
    }

    // ── Actions ────────────────────────────────────────────────────

    private async Task CreateFromCurrentAsync()
    {
        // When several photos are selected, only the first target is used as the source.
        var asset = Targets.FirstOrDefault();
        if (asset is null) return;

        // Metadata is loaded before FromAsset so that the template captures the photo's real
        // values.
        if (!asset.MetadataLoaded)
            await MetadataService.ReadMetadataAsync(asset);

        var name = await TemplateNamePrompt.AskAsync(this, Loc.T("Create Template"),
            Loc.T("Save current photo's IPTC data as a reusable template."));
        // A null name means the prompt was cancelled, and nothing is saved.
        if (name is null) return;

        var template = MetadataTemplate.FromAsset(asset, name);
        TemplateStorage.Save(template);

        Reload(template.Id);
        SetStatus(Loc.T("Template '{0}' saved", name));
    }

    private async Task EditSelectedAsync()
    {
        if (Selected is not { } t) return;
        // The editor returns null on cancel; a saved result is stored and reselected by its Id.
        var saved = await new TemplateEditorWindow(t).ShowDialog<MetadataTemplate?>(this);
        if (saved is null) return;

        TemplateStorage.Save(saved);
        Reload(saved.Id);
        SetStatus(Loc.T("Template saved"));
    }

    private async Task SyncFromPilotAsync()
    {
        // Without a default company id the method returns at once. The button is also hidden in
        // that case, but only as set at construction.
        if (_state.PilotDefaultCompanyId is not { } companyId) return;

        // The busy flag and the disabled button are set before the first await so a second click
        // cannot start another run; the finally block restores them even if SyncAsync throws.
        _busy = true;
        _syncBtn.IsEnabled = false;
        RefreshButtons();
        SetStatus(Loc.T("Syncing…"));

        try
        {
            var result = await PilotTemplateSync.SyncAsync(companyId);
            // An error result still reloads the list, so any partial changes on disk are shown.
            SetStatus(result.Error is null
                ? Loc.T("Templates synced: {0} new, {1} updated", result.Added, result.Updated)
                : Loc.T("Templates: {0}", result.Error));
            Reload(Selected?.Id);
        }
        finally
        {
            _busy = false;
            _syncBtn.IsEnabled = true;
            RefreshButtons();
        }
    }

    private void Duplicate(MetadataTemplate source)
    {
        // The copy is saved as a separate template. Its name uses the localized format, so
        // "Portrait" becomes "Portrait Copy" in English.
        var dup = source.Copy();
        dup.Name = Loc.T("{0} Copy", source.Name);
        TemplateStorage.Save(dup);

        Reload(dup.Id);
        SetStatus(Loc.T("Template '{0}' saved", dup.Name));
    }

    private async Task DeleteAsync(MetadataTemplate template)
    {
        var confirm = await TemplateNamePrompt.ConfirmDeleteAsync(this,
            Loc.T("Delete Template?"),
            Loc.T("Delete the template '{0}'? This cannot be undone.", template.Name));
        if (!confirm) return;

        // Reload is called without an Id because the deleted template can no longer be selected.
        TemplateStorage.Delete(template);
        Reload();
        // The name is read from the object still in memory, after the stored copy is gone.
        SetStatus(Loc.T("Template '{0}' deleted", template.Name));
    }

    private async Task ApplyToSelectionAsync()
    {
        if (Selected is not { } template) return;
        // Targets is taken once so the count and items stay fixed even if the main-window
        // selection changes during the loop.
        var targets = Targets;
        if (targets.Count == 0) return;

        _busy = true;
        RefreshButtons();
        try
        {
            for (int i = 0; i < targets.Count; i++)
            {
                var asset = targets[i];
                // The counter starts at 1, so three targets show "1 of 3", then "2 of 3", then "3
                // of 3".
                SetStatus(Loc.T("Applying to {0} of {1}…", i + 1, targets.Count));
                if (!asset.MetadataLoaded)
                    await MetadataService.ReadMetadataAsync(asset);
                // Apply changes each asset in memory only; all of them are written together by the
                // flush after the loop.
                template.Apply(asset);
            }

            SetStatus(Loc.T("Saving…"));
            await _state.FlushDirtyMetadataAsync();
            // Bumping SelectionVersion notifies listeners, including OnStateChanged here, which
            // then refreshes the buttons.
            _state.SelectionVersion++;
            SetStatus(Loc.T("Applied to {0} photo(s)", targets.Count));
        }
        finally
        {
            _busy = false;
            RefreshButtons();
        }
    }

    // ── Input ──────────────────────────────────────────────────────

    private async void OnListDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        => await EditSelectedAsync();

    private void OnListPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // The handler sees every pointer press; only a right-button press goes on to build the
        // menu.
        var pt = e.GetCurrentPoint(_list);
        if (!pt.Properties.IsRightButtonPressed) return;

        // Right-click selects the row under the cursor before showing the menu.
        if (e.Source is Control { DataContext: MetadataTemplate hit })
            _list.SelectedItem = hit;

        // A right-click on empty space shows a menu for the existing selection, or no menu if
        // nothing is selected.
        if (_list.SelectedItem is not MetadataTemplate selected) return;

        var menu = new ContextMenu();
        var editItem = new MenuItem { Header = Loc.T("Edit…") };
        editItem.Click += async (_, _) => await EditSelectedAsync();
        menu.Items.Add(editItem);

        // Apply is disabled up front when no template is selected, no local photo is selected in
        // the main window, or an apply or sync is still running.
        var applyItem = new MenuItem { Header = Loc.T("Apply to Selection"), IsEnabled = !_busy && CanApply };
        applyItem.Click += async (_, _) => await ApplyToSelectionAsync();
        menu.Items.Add(applyItem);

        var dupItem = new MenuItem { Header = Loc.T("Duplicate") };
        // Duplicate and Delete use the template captured when the menu opened, while Edit and
        // Apply read Selected when clicked.
        dupItem.Click += (_, _) => Duplicate(selected);
        menu.Items.Add(dupItem);

        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = Loc.T("Delete") };
        deleteItem.Click += async (_, _) => await DeleteAsync(selected);
        menu.Items.Add(deleteItem);

        menu.Open(_list);
        // Marking the event handled stops the press from reaching further handlers after the menu
        // opens.
        e.Handled = true;
    }

    // ── Layout ─────────────────────────────────────────────────────

    public TemplateManagerWindow()
    {
        _state = AppState.Shared;
        Title = Loc.T("Metadata Templates");
        Width = 520; Height = 560; MinWidth = 420; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _createBtn = new Button { Content = Loc.T("Create from Selection"), FontSize = 12 };
        _createBtn.Click += OnCreate;
        // Visibility is set only here, so a company id that appears later does not reveal the
        // button.
        _syncBtn = new Button { Content = Loc.T("Sync from Pilot"), FontSize = 12, IsVisible = _state.PilotDefaultCompanyId is not null };
        _syncBtn.Click += OnSyncClicked;
        _editBtn = new Button { Content = Loc.T("Edit…"), FontSize = 12 };
        _editBtn.Click += OnEditClicked;
        // IsDefault lets the Enter key trigger Apply when the button is enabled.
        _applyBtn = new Button { Content = Loc.T("Apply to Selection"), FontSize = 12, IsDefault = true };
        _applyBtn.Click += OnApply;
        var close = new Button { Content = Loc.T("Close"), FontSize = 12 };
        close.Click += OnClose;

        _list = new ListBox
        {
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MetadataTemplate>((t, _) => new StackPanel
            {
                Spacing = 1, Margin = new Thickness(2),
                Children =
                {
                    new TextBlock { Text = t?.Name, FontSize = 13, FontWeight = FontWeight.Medium },
                    new TextBlock { Text = t?.Summary, FontSize = 10, Foreground = Dim(170), TextTrimming = TextTrimming.CharacterEllipsis },
                },
            }),
        };
        _list.DoubleTapped += OnListDoubleTapped;
        _list.SelectionChanged += OnSelectionChanged;
        // Tunnel plus handled-too: the list items take the press for selection first.
        _list.AddHandler(PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);

        _empty = new StackPanel
        {
            Spacing = 8, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Loc.T("No templates yet"), FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = Loc.T("Select a photo and choose Create from Selection."), FontSize = 11, Foreground = Dim(170), HorizontalAlignment = HorizontalAlignment.Center },
            },
        };
        _status = new TextBlock { FontSize = 11, Foreground = Dim(200), Margin = new Thickness(12, 0, 12, 8), IsVisible = false };

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(12), Children = { _createBtn, _syncBtn } };
        var bottom = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Right, Children = { _editBtn, _applyBtn, close },
        };
        // A DockPanel lets its last child fill the remaining space. Because bottom is docked
        // before _status, the status line sits just above the buttons.
        Content = new DockPanel
        {
            Children =
            {
                Docked(top, Dock.Top),
                Docked(bottom, Dock.Bottom),
                Docked(_status, Dock.Bottom),
                new Grid { Margin = new Thickness(12, 0), Children = { _list, _empty } },
            },
        };

        KeyDown += OnKeyDown;
        Closed += OnClosed;
        // This subscription is paired with the unsubscribe in OnClosed so that the shared AppState
        // does not keep calling into a closed window.
        _state.PropertyChanged += OnStateChanged;
        // The first Reload runs last because it uses _list, _empty and every button, which must
        // already exist.
        Reload();
    }


    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Escape closes the window the same way as the Close button.
        if (e.Key == Avalonia.Input.Key.Escape) Close();
    }

    private void OnClosed(object? sender, EventArgs e)
        => _state.PropertyChanged -= OnStateChanged;

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        => RefreshButtons();

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnCreate(object? sender, RoutedEventArgs e) => await CreateFromCurrentAsync();

    private async void OnEditClicked(object? sender, RoutedEventArgs e) => await EditSelectedAsync();

    private async void OnApply(object? sender, RoutedEventArgs e) => await ApplyToSelectionAsync();

    private async void OnSyncClicked(object? sender, RoutedEventArgs e) => await SyncFromPilotAsync();

    /// <summary>
    /// Returns a mid-grey brush with the given alpha; for example, 170 of 255 is about 67% opacity.
    /// </summary>
    private static SolidColorBrush Dim(byte a) => new(Color.FromArgb(a, 128, 128, 128));

    private static Control Docked(Control c, Dock dock)
    {
        // Sets the attached Dock property and returns the same control so it can be placed inline
        // in a Children initializer.
        DockPanel.SetDock(c, dock);
        return c;
    }
}
