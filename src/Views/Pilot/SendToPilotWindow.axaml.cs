/*
 * Builds a fixed-size dialog in code. If the shared app state has no Pilot connection, it only
 * offers a browser sign-in; otherwise the user picks a company and an optional gallery and uploads
 * the local, non-remote tray items one by one. Picking a company loads that company's collections
 * into the gallery picker. Every change to the pickers, the tray or the upload flag ends in
 * SyncSendButton, which rebuilds the Send label and its enabled state. The shared _uploading flag
 * is checked by the Close button, the Escape key and the Closing handler, so none of them close
 * the window while an upload runs. A CollectionChanged subscription on the tray is posted to the
 * UI thread and removed again when the window closes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.Views.Pilot;

/// <summary>
/// "Send to Pilot". If not connected, it opens the user's browser to sign in;
/// once connected, it shows the signed-in user plus Company/Gallery pickers
/// and a Send button.
///
/// After an upload this window stays open, so new tray items can be sent in
/// more than once.
/// </summary>
public sealed class SendToPilotWindow : Window
{
    /// <summary>
    /// Taken from AppState.Shared; the company list, default company, session and tray are all read
    /// from it rather than copied.
    /// </summary>
    private readonly AppState _state;
    private readonly ComboBox _companyPicker = new();
    private readonly ComboBox _galleryPicker = new();
    private readonly TextBlock _trayCount = new() { FontSize = 11 };
    /// <summary>
    /// Maximum is 1, so Value is the fraction of items already handled.
    /// </summary>
    private readonly ProgressBar _progress = new() { IsVisible = false, Height = 6, Margin = new Thickness(16, 4), Maximum = 1 };
    private readonly TextBlock _statusLine = new() { IsVisible = false, FontSize = 10, Foreground = new SolidColorBrush(Color.FromArgb(160, 128, 128, 128)), Margin = new Thickness(16, 0) };
    private readonly TextBlock _result = new() { IsVisible = false, FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(16, 4, 16, 0), TextWrapping = TextWrapping.Wrap };
    private readonly DockPanel _shareRow = new() { IsVisible = false, Margin = new Thickness(16, 0) };
    private readonly TextBlock _shareUrl = new() { FontSize = 10, Foreground = new SolidColorBrush(Color.FromArgb(200, 128, 128, 128)), Margin = new Thickness(0, 0, 6, 0) };
    private readonly Button _sendBtn = new() { Background = new SolidColorBrush(Color.FromRgb(10, 108, 255)), CornerRadius = new CornerRadius(10) };
    private readonly TextBlock _sendLabel = new() { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
    private readonly TextBlock _sendSub = new() { FontSize = 9, Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)) };
    /// <summary>
    /// Gallery picker index k maps to _collections[k - 1], because picker index 0 is the fixed "No
    /// gallery" entry.
    /// </summary>
    private List<PilotApiClient.PilotCollection> _collections = new();
    /// <summary>
    /// True from the start to the end of StartUploadAsync; it blocks closing, a second send and the
    /// Send button.
    /// </summary>
    private bool _uploading;

    public SendToPilotWindow()
    {
        _state = AppState.Shared;
        Title = Loc.T("Send to Pilot");
        Width = 440;
        Height = 440;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Build must run first because it attaches the company SelectionChanged handler.
        // SyncCompanies then sets SelectedIndex, which fires that handler and loads the galleries.
        // Reversed, the gallery picker would stay empty until the user changed company.
        Content = Build();
        SyncCompanies();
        SyncTray();
        KeyDown += OnKeyDown;
        // Cancelling Closing keeps the window open during an upload, including closes that do not
        // come from the Close button or Escape.
        Closing += (_, e) => { if (_uploading) e.Cancel = true; };
        _state.Tray.CollectionChanged += SyncStateSubscription;
        // Unsubscribing matters because the shared tray would otherwise keep a reference to the
        // closed window and keep calling SyncTray on it.
        Closed += (_, _) => _state.Tray.CollectionChanged -= SyncStateSubscription;
    }

    /// <summary>
    /// Gray at the given alpha; for example 153 gives about 60% opacity.
    /// </summary>
    private static SolidColorBrush Dim(byte a) => new(Color.FromArgb(a, 128, 128, 128));

    private static Control Hr() => new Rectangle { Height = 1, Fill = Dim(51) };

    private Control Build()
    {
        var root = new DockPanel();
        object? icon = null;
        // If the resource is missing, icon stays null and the PathIcon below gets null Data.
        Application.Current?.TryGetResource("sf.paperplane.fill", null, out icon);

        // Header bar: kicker on the left, Close on the right.
        var close = new Button { Content = Loc.T("Close"), FontSize = 12, Padding = new Thickness(12, 5), IsCancel = true };
        // Clicks are ignored during an upload, just as the Closing handler refuses to close.
        close.Click += (_, _) => { if (!_uploading) Close(); };
        var header = new DockPanel { Margin = new Thickness(16, 14) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                new PathIcon
                {
                    Data = (StreamGeometry?)icon,
                    Width = 15, Height = 15, Foreground = new SolidColorBrush(Color.FromRgb(50, 173, 230)), // cyan
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock { Text = Loc.T("Send to Pilot"), FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var headerRule = Hr();
        DockPanel.SetDock(headerRule, Dock.Top);
        root.Children.Add(headerRule);

        // PilotConnected is read only once, here. The window is not rebuilt if the connection
        // changes while it is open. On this path the pickers and Send controls are never added to
        // the tree.
        if (!_state.PilotConnected)
        {
            // Not connected: browser sign-in.
            var signIn = new Button
            {
                Content = Loc.T("Sign In with Browser"),
                FontSize = 13, Padding = new Thickness(18, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // This only opens the browser; nothing here updates this window after sign-in.
            signIn.Click += (_, _) => PilotWebAuth.OpenBrowserLogin();
            root.Children.Add(new StackPanel
            {
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = Loc.T("Connect to your Garmenex.media Pilot account"), FontSize = 12, Foreground = Dim(153), HorizontalAlignment = HorizontalAlignment.Center },
                    signIn,
                    new TextBlock { Text = Loc.T("The browser opens garmenex.media — you're most likely already signed in there."), FontSize = 10, Foreground = Dim(128), HorizontalAlignment = HorizontalAlignment.Center },
                },
            });
            return root;
        }

        var body = new StackPanel { Margin = new Thickness(16, 12), Spacing = 12 };

        // "Logged in as X" + logout.
        var logout = new Button { Content = Loc.T("Logout"), FontSize = 11, Padding = new Thickness(10, 3) };
        logout.Click += async (_, _) =>
        {
            await PilotApiClient.LogoutAsync();
            // Clears the session and replaces the company list with an empty one before closing,
            // so later windows start in the signed-out layout.
            _state.SetPilotSession(null, null, new List<PilotCompany>());
            Close();
        };
        var loggedIn = new DockPanel();
        DockPanel.SetDock(logout, Dock.Right);
        loggedIn.Children.Add(logout);
        loggedIn.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 7,
            Children =
            {
                new TextBlock { Text = "✓", FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(40, 199, 64)), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = _state.PilotUserName ?? Loc.T("Connected"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        body.Children.Add(loggedIn);

        // If the index does not match a company, no load happens, and the gallery picker and
        // _collections keep their previous contents.
        _companyPicker.SelectionChanged += async (_, _) =>
        {
            if (SelectedCompanyId() is { } id) await LoadCollectionsAsync(id);
            SyncSendButton();
        };
        body.Children.Add(LabeledRow(Loc.T("Company:"), _companyPicker));

        var newGallery = new Button
        {
            Content = new TextBlock { Text = "＋", FontSize = 14 },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4),
        };
        ToolTip.SetTip(newGallery, Loc.T("Create new gallery"));
        newGallery.Click += async (_, _) => await NewGalleryAsync();
        // Changing only the gallery changes the Send subtitle but not the collection list.
        _galleryPicker.SelectionChanged += (_, _) => SyncSendButton();
        body.Children.Add(LabeledRow(Loc.T("Gallery:"), _galleryPicker, newGallery));

        body.Children.Add(Hr());
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                new TextBlock { Text = "🗂", FontSize = 13, Foreground = Dim(153), VerticalAlignment = VerticalAlignment.Center },
                _trayCount,
            },
        });

        // Inline progress + outcome.
        body.Children.Add(_progress);
        body.Children.Add(_statusLine);
        body.Children.Add(_result);
        var copy = new Button { Content = new TextBlock { Text = Loc.T("Copy"), FontSize = 10 }, Padding = new Thickness(8, 2) };
        // Does nothing while the URL text is empty. If Clipboard is null, a completed task is
        // awaited instead.
        copy.Click += async (_, _) => { if (_shareUrl.Text is { Length: > 0 } url) await (Clipboard?.SetTextAsync(url) ?? Task.CompletedTask); };
        DockPanel.SetDock(copy, Dock.Right);
        _shareRow.Children.Add(copy);
        _shareRow.Children.Add(_shareUrl);
        body.Children.Add(_shareRow);

        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(body);

        // Send row
        _sendBtn.Background = new SolidColorBrush(Color.FromRgb(10, 108, 255));
        _sendBtn.Content = new StackPanel
        {
            Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { _sendLabel, _sendSub },
        };
        _sendBtn.Click += async (_, _) => await StartUploadAsync();
        var sendRow = new Border
        {
            Padding = new Thickness(16, 12),
            Child = _sendBtn,
        };
        DockPanel.SetDock(sendRow, Dock.Bottom);
        root.Children.Add(sendRow);
        // A DockPanel fills the remaining space with its last child by default. This empty panel
        // takes the middle, which keeps the send row pinned to the bottom.
        root.Children.Add(new Panel()); // fills the middle

        return root;
    }

    // ---- hydration + picker sync --------------------------------------------

    private void SyncCompanies()
    {
        // Picker items are company names in the same order as PilotCompanies, so a picker index is
        // also an index into that list.
        if (!_state.PilotConnected) return;
        _companyPicker.Items.Clear();
        foreach (var company in _state.PilotCompanies) _companyPicker.Items.Add(company.Name);
        var active = _state.PilotDefaultCompanyId;
        var i = _state.PilotCompanies.FindIndex(c => c.Id == active);
        // Selects the default company if it is in the list, otherwise the first company. With no
        // companies it selects -1, which leaves nothing selected.
        _companyPicker.SelectedIndex = i >= 0 ? i : (_state.PilotCompanies.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// The bounds check also turns -1, the index when nothing is selected, into null.
    /// </summary>
    private int? SelectedCompanyId() =>
        _companyPicker.SelectedIndex >= 0 && _companyPicker.SelectedIndex < _state.PilotCompanies.Count
            ? _state.PilotCompanies[_companyPicker.SelectedIndex].Id
            : null;

    /// <summary>
    /// Index 0 ("No gallery") gives null, meaning the assets upload without a collection. Index 3
    /// gives _collections[2].Id.
    /// </summary>
    private int? SelectedCollectionId() =>
        _galleryPicker.SelectedIndex > 0 && _galleryPicker.SelectedIndex - 1 < _collections.Count
            ? _collections[_galleryPicker.SelectedIndex - 1].Id
            : null;

    /// <summary>Collections for the picked company. The first entry is always
    /// "no gallery" — upload assets only.</summary>
    private async Task LoadCollectionsAsync(int companyId, int? select = null)
    {
        List<PilotApiClient.PilotCollection> loaded;
        // Any failure becomes an empty list, so the picker then shows only the "No gallery" entry.
        try { loaded = await PilotApiClient.GetCollectionsAsync(companyId); }
        catch (Exception) { loaded = new(); }
        // A load that ends after the company was changed again is dropped; the newer load fills the picker.
        if (SelectedCompanyId() != companyId) return;
        _collections = loaded;

        _galleryPicker.Items.Clear();
        _galleryPicker.Items.Add(Loc.T("No gallery (assets only)"));
        // A gallery with a positive item count shows it in parentheses, for example "Spring (12)";
        // a count of zero shows just the name.
        foreach (var c in _collections) _galleryPicker.Items.Add(c.ItemCount > 0 ? $"{c.Name} ({c.ItemCount})" : c.Name);

        // For example, if the requested id is at position 4 in _collections, picker index 5 is
        // selected. With no id, or an id that is not found, index 0 is selected.
        int idx = select is { } id ? _collections.FindIndex(c => c.Id == id) : -1;
        _galleryPicker.SelectedIndex = idx >= 0 ? idx + 1 : 0;
        SyncSendButton();
    }

    private async Task NewGalleryAsync()
    {
        // Without a selected company there is nowhere to create the gallery, so no dialog is
        // shown.
        if (SelectedCompanyId() is not { } companyId) return;
        var box = new TextBox { Watermark = Loc.T("Gallery name"), FontSize = 12, MinWidth = 240 };
        var error = new TextBlock { IsVisible = false, FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(208, 48, 48)), TextWrapping = TextWrapping.Wrap };
        var create = new Button { Content = Loc.T("Create"), Padding = new Thickness(14, 5), IsDefault = true };
        var cancel = new Button { Content = Loc.T("Cancel"), Padding = new Thickness(12, 5), IsCancel = true };
        var dlg = new Window
        {
            Title = Loc.T("New Gallery"), Width = 320, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20), Spacing = 12,
                Children =
                {
                    new TextBlock { Text = Loc.T("New Gallery"), FontSize = 14, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = Loc.T("Create a new gallery to organize your uploads."), FontSize = 11, Foreground = Dim(153) },
                    box, error,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, create },
                    },
                },
            },
        };
        cancel.Click += (_, _) => dlg.Close();
        create.Click += async (_, _) =>
        {
            string name = box.Text?.Trim() ?? "";
            // A blank or whitespace-only name does nothing; the dialog stays open with no message.
            if (name.Length == 0) return;
            // Disabled while the create call is awaited so repeated clicks cannot send duplicate
            // create requests. It is re-enabled only on failure.
            create.IsEnabled = false;
            var result = await PilotApiClient.CreateCollectionAsync(companyId, name, "gallery");
            if (result.Success && result.CollectionId is { } newId)
            {
                // Reloads with the new id so the picker selects the gallery that was just created.
                // The optional share URL is then shown in the main window's result area.
                await LoadCollectionsAsync(companyId, newId);
                if (result.ShareUrl is { } shareUrl) ShowShare(shareUrl, Loc.T("Gallery \"{0}\" created", name));
                dlg.Close();
            }
            else
            {
                error.Text = result.Error ?? Loc.T("Could not create gallery");
                error.IsVisible = true;
                create.IsEnabled = true;
            }
        };
        // Shown modally over this window, so the main pickers cannot change while the dialog is
        // open.
        await dlg.ShowDialog(this);
    }

    /// <summary>
    /// Remote assets are never uploaded; only local ones are counted and sent.
    /// </summary>
    private List<MediaAsset> LocalTray() => _state.Tray.Where(a => !a.IsRemote).ToList();

    private void SyncTray()
    {
        int local = LocalTray().Count;
        // For example, a tray of 5 items with 2 remote shows "3 items in tray (2 remote skipped)".
        int remote = _state.Tray.Count - local;
        _trayCount.Text = (local == 1 ? Loc.T("{0} item in tray", local) : Loc.T("{0} items in tray", local))
            + (remote > 0 ? Loc.T(" ({0} remote skipped)", remote) : "");
        SyncSendButton();
    }

    private void SyncSendButton()
    {
        // The label uses the company name; "…" appears only when no company resolves.
        string? destination = SelectedCompanyId() is { } cid
            ? _state.PilotCompanies.FirstOrDefault(c => c.Id == cid)?.Name : null;
        _sendLabel.Text = Loc.T("⬆ Send to {0}", destination ?? "…");
        string? destinationSub = SelectedCollectionId() is { } gid
            ? _collections.FirstOrDefault(c => c.Id == gid)?.Name : null;
        _sendSub.Text = destinationSub is null ? "" : "→ " + destinationSub;
        _sendSub.IsVisible = destinationSub is not null;
        // Enabled only when no upload is running, at least one local item exists and a company
        // name resolves.
        _sendBtn.IsEnabled = !_uploading && LocalTray().Count > 0 && destination is not null;
    }

    /// <summary>
    /// Used after creating a gallery. It reuses the upload result line and the share row.
    /// </summary>
    private void ShowShare(string url, string message)
    {
        _result.Text = "✓ " + message;
        _result.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69));
        _result.IsVisible = true;
        _shareUrl.Text = url;
        _shareRow.IsVisible = true;
    }

    /// <summary>Uploads the local tray into the picked destination.</summary>
    private async Task StartUploadAsync()
    {
        // These checks repeat the button's enabled rules because the click handler can run in
        // states the button did not reflect.
        if (_uploading) return;
        if (SelectedCompanyId() is not { } companyId) return;
        // The list is taken once, so tray changes during the upload do not alter which items this
        // pass sends.
        var items = LocalTray();
        if (items.Count == 0) return;

        int? collectionId = SelectedCollectionId();
        string? galleryName = collectionId is { } gid
            ? _collections.FirstOrDefault(c => c.Id == gid)?.Name : null;
        string companyName = _state.PilotCompanies.FirstOrDefault(c => c.Id == companyId)?.Name ?? "Pilot";
        // "Pilot · Gallery" or "Pilot · Company" for the send log.
        string destName = "Pilot · " + (galleryName ?? companyName);

        // Setting the flag before SyncSendButton disables the Send button for the whole loop.
        _uploading = true;
        _progress.IsVisible = true;
        _statusLine.IsVisible = true;
        _result.IsVisible = false;
        _shareRow.IsVisible = false;
        SyncSendButton();

        int uploaded = 0, failed = 0;
        string? shareUrl = null;
        string? lastError = null;
        // Uploads run one at a time, each awaited before the next starts. A failure does not stop
        // the loop.
        for (int i = 0; i < items.Count; i++)
        {
            var asset = items[i];
            _statusLine.Text = Loc.T("{0} of {1}: {2}", i + 1, items.Count, asset.Filename);
            // Set before each upload. With 4 items, the third item (i = 2) shows 2 / 4 = 0.5.
            _progress.Value = (double)i / items.Count;
            asset.SendStatus = SendStatus.Sending;

            var outcome = await PilotApiClient.UploadAssetAsync(asset, companyId, collectionId, "incoming");
            if (outcome.Success)
            {
                uploaded++;
                asset.SendStatus = SendStatus.Sent;
                // If several uploads return a share URL, the last one wins.
                if (outcome.ShareUrl is { } url) shareUrl = url;
            }
            else
            {
                failed++;
                asset.SendStatus = SendStatus.Failed;
                // Only the most recent error is kept for the summary.
                lastError = outcome.Error;
            }
            // Every asset gets one log entry, whether it succeeded or failed.
            _state.AddSendLog(new SendLogEntry(DateTime.Now, asset.Filename, destName, outcome.Success, outcome.Error));
        }

        _progress.Value = 1;
        _statusLine.IsVisible = false;
        _progress.IsVisible = false;
        // The flag is cleared before the final SyncSendButton so the button can be enabled again
        // for another pass.
        _uploading = false;

        if (failed == 0)
        {
            // The singular text is used only when exactly one item was uploaded. The gallery name
            // is appended only when a gallery was chosen.
            _result.Text = Loc.T(uploaded == 1 ? "✓ Uploaded {0} item to {1}" : "✓ Uploaded {0} items to {1}", uploaded, companyName)
                + (galleryName is null ? "" : " → " + galleryName);
            _result.Foreground = new SolidColorBrush(Color.FromRgb(40, 167, 69));
        }
        else
        {
            // For example, 3 uploaded and 1 failed shows "⚠ Uploaded 3, 1 failed", followed by the
            // last error if one was returned.
            _result.Text = Loc.T("⚠ Uploaded {0}, {1} failed", uploaded, failed) + (lastError is null ? "" : " — " + lastError);
            _result.Foreground = new SolidColorBrush(Color.FromRgb(208, 48, 48));
        }
        _result.IsVisible = true;
        // The share row was hidden when the upload started, so it reappears only if this pass
        // returned a URL.
        if (shareUrl is { } shown) { _shareUrl.Text = shown; _shareRow.IsVisible = true; }

        SyncSendButton();
        // The window stays open — more tray items can be sent in another pass.
    }

    private void OnKeyDown(object? _, Avalonia.Input.KeyEventArgs e)
    {
        // Escape is ignored during an upload, just as the Close button is.
        if (e.Key == Avalonia.Input.Key.Escape && !_uploading) Close();
    }

    /// <summary>
    /// Posting keeps SyncTray on the UI thread even when the tray raises CollectionChanged from
    /// another thread.
    /// </summary>
    private void SyncStateSubscription(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(SyncTray);

    /// <summary>
    /// The fixed 76-pixel, right-aligned label keeps the fields lined up across rows. The optional
    /// extra control is placed after the field.
    /// </summary>
    internal static Control LabeledRow(string label, Control field, Control? extra = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = Dim(153),
            Width = 76, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(field);
        if (extra is not null) row.Children.Add(extra);
        return row;
    }
}
