/*
 * Sidebar block that rebuilds its rows from the shared AppState whenever the connection, the
 * company list, the active catalog name or the catalog collection changes. Signed out, it offers
 * one row that opens PilotLoginWindow. Signed in, it shows the user name, a company picker when
 * there is more than one company, and one button per catalog that opens it. Picking a company
 * stores its id in AppState and in saved settings, then reloads the catalogs, whose collection
 * change triggers the next rebuild.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services;

namespace JalraVex.Views.Pilot;

/// <summary>
/// The sidebar's Pilot section: "Connect to Pilot…" while signed out; once
/// connected, the company picker and its catalogs — a catalog opens its
/// stories in the Pilot grid.
/// </summary>
public sealed class PilotSourceSection : UserControl
{
    private readonly AppState _state = AppState.Shared;
    private readonly StackPanel _rows = new() { Spacing = 4 };
    /// <summary>
    /// A single picker instance, detached by each rebuild's Clear and added back when it is needed.
    /// </summary>
    private readonly ComboBox _company = new() { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// True while Sync fills the picker, so those programmatic selection changes are not taken as
    /// the user choosing a company.
    /// </summary>
    private bool _syncing;

    public PilotSourceSection()
    {
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(new TextBlock { Classes = { "sectionHeader" }, Text = Loc.T("PILOT"), Margin = new Thickness(4, 0, 0, 4) });
        panel.Children.Add(_rows);
        Content = panel;

        _company.SelectionChanged += (_, _) =>
        {
            // An index of -1 (no match, or cleared) and any index past the company list are
            // ignored.
            if (_syncing || _company.SelectedIndex < 0 || _company.SelectedIndex >= _state.PilotCompanies.Count) return;
            _state.PilotActiveCompanyId = _state.PilotCompanies[_company.SelectedIndex].Id;
            var s = SettingsService.Load();
            s.PilotActiveCompanyId = _state.PilotActiveCompanyId;
            SettingsService.Save(s);
            // Not awaited; the rows refresh when the catalog collection changes.
            _ = _state.PilotLoadCatalogsAsync();
        };
        _state.PilotCatalogs.CollectionChanged += (_, _) => Sync();
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.PilotConnected) or nameof(AppState.PilotCompanies)
                or nameof(AppState.PilotActiveCatalogName)) Sync();
        };
        Sync();
    }

    private void Sync()
    {
        // Every rebuild starts from an empty panel, so catalog buttons and their click handlers
        // never pile up.
        _rows.Children.Clear();
        if (!_state.PilotConnected)
        {
            var connect = Row(Loc.T("Connect to Pilot…"));
            connect.Click += async (_, _) =>
            {
                // The dialog's result is not used; a successful connection reaches this view
                // through PilotConnected, which triggers a rebuild.
                if (TopLevel.GetTopLevel(this) is Window w) await new PilotLoginWindow().ShowDialog<bool>(w);
            };
            _rows.Children.Add(connect);
            return;
        }

        _syncing = true;
        _company.ItemsSource = _state.PilotCompanies.Select(c => c.Name).ToList();
        // FindIndex gives -1 when the stored id is not in the list, which leaves the picker with
        // no selection.
        _company.SelectedIndex = _state.PilotCompanies.FindIndex(c => c.Id == _state.PilotActiveCompanyId);
        _syncing = false;
        _rows.Children.Add(new TextBlock { Classes = { "sidebarEmpty" }, Text = _state.PilotUserName ?? Loc.T("Connected") });
        if (_state.PilotCompanies.Count > 1) _rows.Children.Add(_company);
        if (_state.PilotCatalogs.Count == 0)
            _rows.Children.Add(new TextBlock { Classes = { "sidebarEmpty" }, Text = Loc.T("No catalogs") });
        foreach (var catalog in _state.PilotCatalogs)
        {
            // The active catalog's row ends in two spaces and a dot, for example "News  ●".
            var row = Row(catalog.Name + (catalog.Name == _state.PilotActiveCatalogName ? "  ●" : ""));
            row.Click += (_, _) => _ = _state.PilotOpenCatalogAsync(catalog);
            _rows.Children.Add(row);
        }
    }

    private static Button Row(string text) => new()
    {
        Classes = { "sidebarRow" },
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Content = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
    };
}
