/*
 * Hosts the main window: it creates the shared AppState, makes it the data context, builds the
 * native menus, restores and saves window and panel geometry, and routes keyboard shortcuts to the
 * state and to editing actions. Menu items and hotkeys mostly reach the same operations, such as
 * display-mode changes, tray, templates, crop and rotate, either through _state or through static
 * helpers. Geometry is read from the Columns grid definitions at indexes 0 and 4, with their
 * splitters at 1 and 3, so the XAML column layout must keep those positions. Environment variables
 * can add extra startup steps that run once the window has opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created once in the constructor and never replaced; every menu action, hotkey and close or
    /// deactivate handler acts on this one instance.
    /// </summary>
    private readonly AppState _state;

    // ⌘ on macOS, Ctrl elsewhere
    private static readonly KeyModifiers CmdMod =
        OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// The order matters: the state must exist before it becomes the DataContext, and
    /// InitializeComponent must run before RestoreEnvironment, which reads the Columns grid that
    /// the XAML creates.
    /// </summary>
    public MainWindow()
    {
        _state = new AppState();
        DataContext = _state;
        InitializeComponent();

        BuildMenus();
        PickingEngine.Attach(_state);
        RestoreEnvironment();
        // Window geometry is written to settings before the session is persisted, because both
        // happen on the same close.
        Closing += (_, _) => { SaveEnvironment(); _state.PersistSession(); };
        Closing += (_, _) => _state.FlushDirtyMetadataAsync();   // commit pending metadata edits to disk
        // Losing focus also flushes pending metadata, so switching to another application commits
        // edits without closing the window.
        Deactivated += (_, _) => _state.FlushDirtyMetadataAsync();
        // Tunnel stage so hotkeys work even while a TextBox has focus
        AddHandler(KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Crop commit/cancel: TextBoxes consume Enter and Escape in bubble, so the crop keys must
        // be intercepted on the way down, before a focused edit field sees them.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // Read up front but only consulted inside the FTX_TEMPLATES handler below.
        var openTpl = Environment.GetEnvironmentVariable("FTX_TPL");
        // FTX_TEMPLATE_WINDOW takes precedence: when it is set, FTX_TEMPLATES is ignored. Both
        // attach to Opened, so they run only after the window is on screen.
        if (Environment.GetEnvironmentVariable("FTX_TEMPLATE_WINDOW") is { } shotDir)
            Opened += (_, _) => CaptureTemplateWindowsAsync(shotDir);
        else if (Environment.GetEnvironmentVariable("FTX_TEMPLATES") is not null)
            // open the Template Manager and, when FTX_TPL=edit, the editor for the first template
            Opened += async (_, _) =>
            {
                Views.Templates.TemplateManagerWindow.Open(this);
                if (openTpl == "edit")
                {
                    // Only the first stored template is opened; with no templates the manager
                    // stays open and nothing else happens.
                    var t = Services.TemplateStorage.LoadAll().FirstOrDefault();
                    // The editor hands the edited template back; it is saved as the manager saves its edits.
                    if (t != null && await new Views.Templates.TemplateEditorWindow(t).ShowDialog<Models.MetadataTemplate?>(this) is { } saved)
                    {
                        // A cancelled dialog yields null, which the pattern above skips, so only a
                        // confirmed edit reaches storage.
                        Services.TemplateStorage.Save(saved);
                        Views.Templates.TemplateManagerWindow.ShowSaved(saved.Id);
                    }
                }
            };
        // Only the exact value "1" restores the previous session on open.
        if (Environment.GetEnvironmentVariable("FTX_RESTORE") == "1")
            Opened += (_, _) => _state.RestoreSessionAsync();
        // The first value opens the dedicated capture window; "1" or "sim" opens CaptureWindow;
        // any other value opens neither.
        if (Environment.GetEnvironmentVariable("FTX_CAPTURE") == "canon")
            Opened += (_, _) => JalraVex.Views.Capture.CanonCaptureWindow.Open(this);
        else if (Environment.GetEnvironmentVariable("FTX_CAPTURE") is "1" or "sim")
            Opened += (_, _) => Views.Capture.CaptureWindow.Open(this);
    }

    /// <summary>
    /// Applies saved window geometry and panel widths; runs once, from the constructor.
    /// </summary>
    private void RestoreEnvironment()
    {
        var s = SettingsService.Load();
        // Both dimensions must pass, and a null width or height fails the pattern. For example,
        // WinW 1200 with WinH 250 skips both size and position, leaving the XAML defaults.
        if (s.WinW is > 400 && s.WinH is > 300)    // ignore absurd saved geometry
        {
            // Position is restored only when both coordinates were saved.
            if (s.WinX is { } x && s.WinY is { } y) Position = new PixelPoint(x, y);
            Width = s.WinW.Value; Height = s.WinH.Value;
        }
        // Index 0 is the sidebar column and index 4 the detail column; ToggleSidebar and
        // ToggleDetailPanel use the same indexes.
        var left = (Columns.ColumnDefinitions[0]);
        var right = (Columns.ColumnDefinitions[4]);
        // A missing width, or one below the column's MinWidth, falls back to MinWidth; with
        // MinWidth 200, a saved 150 restores as 200.
        if (s.SidebarWidth is { } sw && sw >= left.MinWidth) left.Width = new GridLength(sw);
        else left.Width = new GridLength(left.MinWidth);
        if (s.DetailWidth is { } dw && dw >= right.MinWidth) right.Width = new GridLength(dw);
        else right.Width = new GridLength(right.MinWidth);
    }

    /// <summary>
    /// Called from Closing. It reloads the current settings first so fields this window does not
    /// own are written back unchanged.
    /// </summary>
    private void SaveEnvironment()
    {
        try
        {
            var s = SettingsService.Load();
            // Bounds are stored only in the Normal state, so a maximized or minimized window does
            // not overwrite the last normal size and position.
            if (WindowState == WindowState.Normal)
            {
                s.WinX = Position.X; s.WinY = Position.Y;
                // The cast truncates fractional sizes, so 1024.6 is saved as 1024.
                s.WinW = (int)Width; s.WinH = (int)Height;
            }
            // don't persist a collapsed (hidden) sidebar as a 0-width preference
            s.SidebarWidth = _sidebarHidden ? (double?)null : Columns.ColumnDefinitions[0].Width.Value;
            // Any exception from loading, reading or saving settings is swallowed so closing still
            // proceeds.
            s.DetailWidth = Columns.ColumnDefinitions[4].Width.Value;
            SettingsService.Save(s);
        }
        catch { /* non-fatal */ }
    }

    // ---- menus ---------------------------------------------------------------

    private void BuildMenus()
    {
        // The application-level menu is attached to Application.Current rather than the window.
        var appMenu = new NativeMenu();
        appMenu.Add(Item(Loc.T("About JalraVex"), () => new Views.AboutWindow().Show(this)));
        appMenu.Add(new NativeMenuItemSeparator());
        // Settings appears in both the application menu and the File menu, but only this entry
        // carries the shortcut.
        appMenu.Add(Item(Loc.T("Settings…"), () => new Views.SettingsWindow().Show(this), "Cmd+OemComma"));
        NativeMenu.SetMenu(Application.Current!, appMenu);

        var fileMenu = new NativeMenuItem(Loc.T("File"));
        var fileItems = new NativeMenu()
        {
            Item(Loc.T("Open Folder…"), () => PickAndOpenFolderAsync(), "Cmd+O"),
            new NativeMenuItemSeparator(),
            Item(Loc.T("Send Tray to Destinations"), () => SendService.SendTrayAsync()),
            Item(Loc.T("Send Log…"), () => new Views.SendLogWindow().Show(this)),
            new NativeMenuItemSeparator(),
            Item(Loc.T("Settings…"), () => new Views.SettingsWindow().Show(this)),
        };
        fileMenu.Menu = fileItems;

        var viewMenu = new NativeMenuItem(Loc.T("View"));
        var viewItems = new NativeMenu()
        {
            Item(Loc.T("Grid"), () => _state.DisplayMode = DisplayMode.Grid, "Cmd+D1"),
            Item(Loc.T("List"), () => _state.DisplayMode = DisplayMode.List, "Cmd+D2"),
            Item(Loc.T("IPTC"), () => _state.DisplayMode = DisplayMode.Edit, "Cmd+D3"),
            Item(Loc.T("Full"), () => _state.DisplayMode = DisplayMode.Full, "Cmd+D4"),
            new NativeMenuItemSeparator(),
            Item(Loc.T("Refresh Folder"), () => _state.RefreshCurrentFolderAddedAsync(), "F5"),
        };
        viewMenu.Menu = viewItems;

        var photoMenu = new NativeMenuItem(Loc.T("Photo"));
        var photoItems = new NativeMenu()
        {
            Item(Loc.T("Select All / None"), () => _state.ToggleSelectAll(), "Cmd+A"),
            Item(Loc.T("Add to Tray"), () => _state.AddSelectionToTray(), "Cmd+T"),
            new NativeMenuItemSeparator(),
            Item(Loc.T("Apply Template…"), () => Views.Templates.TemplateManagerWindow.Open(this), "Cmd+Shift+T"),
            Item(Loc.T("Save Selection as Template…"), () => _ = SaveSelectionAsTemplateAsync()),
            new NativeMenuItemSeparator(),
            Item(Loc.T("Keywords Vocabulary…"), () => Views.Vocabulary.KeywordsVocabularyWindow.Open(this, Services.Vocabulary.VocabularyStore.ApplyTarget.Keywords), "Cmd+Shift+K"),
            Item(Loc.T("Batch Rename…"),
                () => { if (_state.HasSelection || _state.Tray.Count > 0) new Views.BatchRenameWindow().ShowDialog(this); }, "Cmd+Shift+R"),
            new NativeMenuItemSeparator(),
            Item(Loc.T("RAW Metadata…"),
                () => { var a = _state.Assets.FirstOrDefault(a2 => a2.IsSelected); if (a != null) new Views.RawMetadataWindow(a).Show(this); }),
            Item(OperatingSystem.IsMacOS() ? Loc.T("Show in Finder") : Loc.T("Show in Explorer"), () =>
            {
                var a = _state.Assets.FirstOrDefault(a2 => a2.IsSelected); if (a == null) return;
                Views.UnifiedGridView.RevealInFileManager(a);
            }),
            new NativeMenuItemSeparator(),
            Item(Loc.T("Rotate Left"), () => EditingActions.RotateBy(-90), "Cmd+OemOpenBrackets"),
            Item(Loc.T("Rotate Right"), () => EditingActions.RotateBy(90), "Cmd+OemCloseBrackets"),
            Item(Loc.T("Crop"), () => EditingActions.ToggleCrop(), "Cmd+Alt+C"),
            Item(Loc.T("Auto-Adjust"), () => EditingActions.AutoAdjustAsync(), "Cmd+Shift+A"),
        };
        photoMenu.Menu = photoItems;

        var helpMenu = new NativeMenuItem(Loc.T("Help"));
        helpMenu.Menu = new NativeMenu() { Item(Loc.T("About JalraVex"), () => new Views.AboutWindow().Show(this)) };

        // The four top-level menus are attached to the window in this order.
        NativeMenu.SetMenu(this, new NativeMenu() { fileMenu, viewMenu, photoMenu, helpMenu });
    }

    /// <summary>Build a native menu item; "Cmd+" in the gesture becomes "Ctrl+" outside macOS.</summary>
    internal static NativeMenuItem Item(string header, Action action, string? gesture = null)
    {
        // An unparseable gesture is swallowed by the catch below, so the item is still added, just
        // without a shortcut.
        var item = new NativeMenuItem(header);
        if (gesture != null)
        {
            try
            {
                // For example, "Cmd+Shift+T" becomes "Ctrl+Shift+T" off macOS, while "F5" has no
                // "Cmd+" and passes through unchanged.
                var text = OperatingSystem.IsMacOS() ? gesture : gesture.Replace("Cmd+", "Ctrl+");
                item.Gesture = KeyGesture.Parse(text);
            }
            catch { }
        }
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>Sidebar (the source panel) shown or collapsed.</summary>
    private bool _sidebarHidden;
    /// <summary>
    /// Shows or collapses column 0 together with its splitter column 1.
    /// </summary>
    public void ToggleSidebar()
    {
        _sidebarHidden = !_sidebarHidden;
        var left = Columns.ColumnDefinitions[0];
        var leftSplit = Columns.ColumnDefinitions[1];
        if (_sidebarHidden)
        {
            // MinWidth is cleared first; otherwise the column's minimum would keep it visible
            // despite the zero width.
            left.MinWidth = 0; left.Width = new GridLength(0);
            leftSplit.Width = new GridLength(0);
        }
        else
        {
            // Showing again uses fixed widths of 250 with a minimum of 200, not the width restored
            // from settings.
            left.MinWidth = 200; left.Width = new GridLength(250);
            leftSplit.Width = new GridLength(6);
        }
    }

    private bool _detailHidden;
    /// <summary>
    /// Mirrors ToggleSidebar for detail column 4 and its splitter column 3, reopening at 300 wide
    /// with a 250 minimum.
    /// </summary>
    public void ToggleDetailPanel()
    {
        _detailHidden = !_detailHidden;
        var right = Columns.ColumnDefinitions[4];
        var rightSplit = Columns.ColumnDefinitions[3];
        if (_detailHidden)
        {
            right.MinWidth = 0; right.Width = new GridLength(0);
            rightSplit.Width = new GridLength(0);
        }
        else
        {
            right.MinWidth = 250; right.Width = new GridLength(300);
            rightSplit.Width = new GridLength(6);
        }
    }

    /// <summary>Dev-loop tool (FTX_TEMPLATE_WINDOW): open the Template Manager and, over it,
    /// the editor sheet for the first loaded template, each as its own top-level window, and
    /// grab each one's render tree to PNG, then close the main window.</summary>
    private async Task CaptureTemplateWindowsAsync(string dir)
    {
        try
        {
            // Any failure in the sequence is logged to the console, and the main window closes
            // afterwards either way.
            Directory.CreateDirectory(dir);
            var manager = new Views.Templates.TemplateManagerWindow();
            manager.Show(this);
            // The fixed delay gives the new window time to lay out and render before its tree is
            // captured.
            await Task.Delay(900);
            Shot(manager, Path.Combine(dir, "win-template-manager.png"));

            var tpl = Services.TemplateStorage.LoadAll().FirstOrDefault();
            if (tpl != null)
            {
                var editor = new Views.Templates.TemplateEditorWindow(tpl);
                editor.Show(this);
                await Task.Delay(900);
                Shot(editor, Path.Combine(dir, "win-template-editor.png"));
                // second frame: same window with every section revealed
                editor.RevealAllSectionsForCapture();
                await Task.Delay(700);
                Shot(editor, Path.Combine(dir, "win-template-editor-all-sections.png"));
            }
        }
        catch (Exception ex) { Console.WriteLine($"[FTX] capture failed: {ex}"); }
        Close();
    }

    /// <summary>Render the window's visual tree to a PNG (helper for visual QA).</summary>
    private static void Shot(Avalonia.Controls.Window window, string path)
    {
        // Max(1, …) keeps the bitmap at least 1×1 when a window has no laid-out bounds yet.
        var size = new PixelSize(Math.Max(1, (int)window.Bounds.Width), Math.Max(1, (int)window.Bounds.Height));
        // At 96 DPI one bitmap pixel equals one device-independent unit, so the PNG size matches
        // Bounds; the using statement disposes the bitmap after saving.
        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(size, new Vector(96, 96));
        bmp.Render(window);
        bmp.Save(path);
        Console.WriteLine($"[FTX] wrote {path} ({size.Width}x{size.Height})");
    }

    /// <summary>Save the current IPTC field values as a named, reusable metadata template.</summary>
    private async Task SaveSelectionAsTemplateAsync()
    {
        // Uses the first selected asset that is not remote; remote assets are skipped entirely.
        var asset = _state.Assets.FirstOrDefault(a => a is { IsSelected: true, IsRemote: false });
        if (asset == null) { _state.ScanMessage = Loc.T("Select a photo first"); return; }
        // Metadata is loaded first when needed so the template captures real field values rather
        // than unloaded ones.
        if (!asset.MetadataLoaded) await MetadataService.ReadMetadataAsync(asset);
        var name = await Views.Templates.TemplateNamePrompt.AskAsync(this, Loc.T("Save as Template"), Loc.T("Save the current IPTC fields as a reusable template."), "");
        // A null name means the prompt was cancelled, so nothing is saved and no message is shown.
        if (name == null) return;
        Services.TemplateStorage.Save(Models.MetadataTemplate.FromAsset(asset, name));
        _state.ScanMessage = Loc.T("Template '{0}' saved", name);
    }

    /// <summary>Shared by ⌘O and the File menu.</summary>
    public async Task PickAndOpenFolderAsync()
    {
        // Only one folder can be chosen; an empty result means the picker was dismissed.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Loc.T("Open Folder"), AllowMultiple = false });
        if (folders.Count > 0)
        {
            // TryGetLocalPath returns null for storage items without a local file-system path, and
            // those are ignored.
            var path = folders[0].TryGetLocalPath();
            if (path != null) await _state.OpenFolderAsync(path);
        }
    }

    /// <summary>The Return/Escape crop keys, intercepted in the tunnel so they work while a
    /// metadata TextBox — which would otherwise swallow them — has focus. Return commits,
    /// Escape cancels; both leave the crop state, which is what restores every hotkey.</summary>
    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        // Acts only while a crop is in progress and only on bare keys, so modified Return or
        // Escape combinations pass through.
        if (!_state.EditingState.IsCropping || e.KeyModifiers != KeyModifiers.None) return;

        // Marking the event handled in the tunnel stops it from reaching the focused TextBox.
        if (e.Key == Key.Escape) { EditingActions.CancelCrop(); e.Handled = true; }
        else if (e.Key == Key.Enter) { EditingActions.ApplyCrop(); e.Handled = true; }
    }

    // ---- shortcuts -----------------------------------------------------------

    private void ApplyPick(PickStatus status)
    {
        // Applies the pick status to the current selection through the state.
        _state.SetPickOnSelection(status);
    }

    /// <summary>
    /// Runs in the tunnel stage, before the focused control sees the key. Bare keys run first, then
    /// Cmd combinations; each handled case returns or breaks.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a TextBox that is the direct event source counts as being in a text field.
        bool inTextBox = e.Source is TextBox;

        // F5 refreshes under any modifiers, but never while typing in a text field.
        if (e.Key == Key.F5 && !inTextBox)
        {
            _ = _state.RefreshCurrentFolderAddedAsync();
            _state.StatusMessage = Loc.T("Refreshing folder…");
            e.Handled = true;
            return;
        }

        // Single-letter shortcuts run only with no modifiers and outside text fields, so typing
        // letters into metadata fields is never hijacked.
        if (e.KeyModifiers == KeyModifiers.None && !inTextBox)
        {
            switch (e.Key)
            {
                case Key.Left: _state.SelectAdjacent(-1); e.Handled = true; return;
                case Key.Right: _state.SelectAdjacent(1); e.Handled = true; return;
                case Key.A: _state.ToggleSelectAll(); e.Handled = true; return;
                case Key.P: ApplyPick(PickStatus.Pick); e.Handled = true; return;
                case Key.X: ApplyPick(PickStatus.Reject); e.Handled = true; return;
                case Key.U: ApplyPick(PickStatus.None); e.Handled = true; return;
                case Key.Escape:
                    // In Grid mode Escape is left unhandled, so other controls can still receive
                    // it.
                    if (_state.DisplayMode != DisplayMode.Grid) { _state.DisplayMode = DisplayMode.Grid; e.Handled = true; }
                    return;
                // bare Return jumps from the browser views to the metadata editor
                case Key.Return: if (_state.DisplayMode is DisplayMode.Grid or DisplayMode.List && _state.HasSelection)
                    { _state.DisplayMode = DisplayMode.Edit; e.Handled = true; } return;
            }
        }

        // HasFlag matches Cmd together with any extra modifiers, which is why the cases below
        // check shift and alt themselves. D1 to D4 and O act even inside a text field.
        if (e.KeyModifiers.HasFlag(CmdMod))
        {
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            switch (e.Key)
            {
                case Key.D1: _state.DisplayMode = DisplayMode.Grid; e.Handled = true; break;
                case Key.D2: _state.DisplayMode = DisplayMode.List; e.Handled = true; break;
                case Key.D3: _state.DisplayMode = DisplayMode.Edit; e.Handled = true; break;
                case Key.D4: _state.DisplayMode = DisplayMode.Full; e.Handled = true; break;

                // Cmd+Shift+A auto-adjusts even from a text field, while plain Cmd+A is left to
                // the TextBox for its own select-all.
                case Key.A: if (shift) { _ = EditingActions.AutoAdjustAsync(); e.Handled = true; }
                    else if (e.Source is not TextBox) { _state.ToggleSelectAll(); e.Handled = true; } break;
                case Key.C: if (alt) { EditingActions.ToggleCrop(); e.Handled = true; } break;
                case Key.D: if (shift && !alt) { ToggleDetailPanel(); e.Handled = true; } break;
                case Key.E: if (alt) { this.FindControl<Views.ToolbarView>("Toolbar")?.OpenTranscribe(); e.Handled = true; } break;
                case Key.F: if (alt) { this.FindControl<Views.ToolbarView>("Toolbar")?.OpenFaceLab(); e.Handled = true; } break;
                case Key.K: if (shift && !alt) { Views.Vocabulary.KeywordsVocabularyWindow.Open(this, Services.Vocabulary.VocabularyStore.ApplyTarget.Keywords); e.Handled = true; } break;
                case Key.O: _ = PickAndOpenFolderAsync(); e.Handled = true; break;
                case Key.P: if (alt) { _state.ShowColorPalette = !_state.ShowColorPalette; e.Handled = true; } break;
                case Key.R:
                    // Plain Cmd+R needs exactly the command modifier; Cmd+Shift+R marks the key
                    // handled even when there is nothing to rename.
                    if (e.KeyModifiers == CmdMod) { this.FindControl<Views.ToolbarView>("Toolbar")?.StartReview(); e.Handled = true; }
                    else if (shift && !alt) { if (_state.HasSelection || _state.Tray.Count > 0) new Views.BatchRenameWindow().ShowDialog(this); e.Handled = true; }
                    else if (alt) { EditingActions.ResetEdits(); e.Handled = true; }
                    break;
                case Key.S:
                    if (!shift && !alt)
                    {
                        // give whichever batch control owns this area first refusal
                        if (Views.UnifiedEditView.ActiveBatchApply?.Invoke() == true) { e.Handled = true; break; }
                        // Inside a text field without an active batch control, Cmd+S is left
                        // unhandled.
                        if (e.Source is TextBox) break;
                        // common save shortcut: write metadata
                        if (this.FindControl<Views.ToolbarView>("Toolbar") is { } tb) { tb.SaveMetadataAsync(); e.Handled = true; }
                    }
                    else if (shift) { _ = EditingActions.SaveCopyAsAsync(this); e.Handled = true; }
                    break;
                // Shift opens the template manager, Alt toggles trim, and plain Cmd+T adds the
                // selection to the tray, but only outside a text field.
                case Key.T: if (shift && !alt) { Views.Templates.TemplateManagerWindow.Open(this); e.Handled = true; }
                    else if (alt) { this.FindControl<Views.ToolbarView>("Toolbar")?.ToggleTrim(); e.Handled = true; }
                    else if (e.Source is not TextBox) { _state.AddSelectionToTray(); e.Handled = true; } break;
                // Undo and redo act only in Edit or Full mode and outside a text field, which keeps
                // Cmd+Z for its own text undo; elsewhere Cmd+Z is left unhandled.
                case Key.Z: if (inTextBox) break;
                    if (!shift && !alt && _state.DisplayMode is DisplayMode.Edit or DisplayMode.Full) { _state.EditingState.Undo(); e.Handled = true; }
                    else if (shift && !alt && _state.DisplayMode is DisplayMode.Edit or DisplayMode.Full) { _state.EditingState.Redo(); e.Handled = true; } break;
                // Bracket rotation turns by 90 degrees per press and is skipped inside text
                // fields.
                case Key.OemOpenBrackets: if (inTextBox) break; EditingActions.RotateBy(-90); e.Handled = true; break;
                case Key.OemCloseBrackets: if (inTextBox) break; EditingActions.RotateBy(90); e.Handled = true; break;
            }
        }
    }
}
