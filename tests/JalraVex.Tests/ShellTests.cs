using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services;
using JalraVex.Views;
using Xunit;

namespace JalraVex.Tests;

public class ShellTests
{
    /// <summary>Every test run gets its own home (settings.json, logs, caches, the Pictures
    /// library), so no test reads or overwrites the user's own files.</summary>
    [ModuleInitializer]
    internal static void IsolateHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "jalravex-tests-" + Environment.ProcessId);
        // Created up front: GetFolderPath returns "" for a folder that does not exist.
        foreach (var dir in new[] { ".config", ".local/share", "Pictures" })
            Directory.CreateDirectory(Path.Combine(home, dir));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local/share"));
    }

    [Fact]
    public void Loc_formats_only_when_arguments_are_given_and_reports_rtl()
    {
        // Texts with literal braces (rename tokens) must pass through untouched.
        Assert.Equal("Tokens: {original}  {n}", Loc.T("Tokens: {original}  {n}"));
        Assert.Equal("Saved 3/4 — see log", Loc.T("Saved {0}/{1} — see log", 3, 4));

        Loc.Initialize("he");
        Assert.True(Loc.IsRtl);
        Loc.Initialize("system");
        Assert.False(Loc.IsRtl);
    }

    [AvaloniaFact]
    public async Task Main_window_starts_with_styled_toolbar_and_keeps_layout_and_session_across_restart()
    {
        // A sidebar width below its 200 minimum falls back to the minimum.
        var s = SettingsService.Load();
        s.WinW = 1000; s.WinH = 700; s.WinX = 10; s.WinY = 20;
        s.SidebarWidth = 120; s.DetailWidth = 320;
        SettingsService.Save(s);

        var w = new MainWindow();
        // MainWindow's own AppState is the one every view shares.
        Assert.Same(AppState.Shared, w.DataContext);
        w.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(1000, w.Width);
        var columns = w.FindControl<Grid>("Columns")!;
        Assert.Equal(200, columns.ColumnDefinitions[0].Width.Value);
        Assert.Equal(320, columns.ColumnDefinitions[4].Width.Value);

        // The shared control styles are applied: a mode segment carries the pill template.
        var seg = w.GetVisualDescendants().OfType<RadioButton>().First(r => r.Name == "SegGrid");
        Assert.Contains(seg.GetVisualDescendants(), v => v is Border { Name: "PillBorder" });
        Assert.NotNull(w.FindControl<SourcePanelView>("SourcePanel"));
        Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "No Photos" && t.IsEffectivelyVisible);

        columns.ColumnDefinitions[0].Width = new GridLength(260);
        // IPTC mode on p3 with a new thumbnail size, the filmstrip bar following the canvas.
        var dir = BrowseTests.NewFolder();
        foreach (var n in new[] { "p2.jpg", "p3.jpg" }) BrowseTests.Still(dir, n);
        var state = AppState.Shared;
        await state.OpenFolderAsync(dir);
        state.Select(state.Assets.Single(a => a.Filename == "p3.jpg"));
        (state.DisplayMode, state.ThumbnailSize) = (Models.DisplayMode.Edit, 300);
        Dispatcher.UIThread.RunJobs();
        var edit = w.GetVisualDescendants().OfType<UnifiedEditView>().Single();
        var strip = edit.GetVisualDescendants().OfType<ScrollViewer>().First(v => v.Content is ItemsControl);
        foreach (var canvas in new[] { "black", "white" })
        {
            SkinService.ApplyCanvas(canvas);
            Assert.Same(Avalonia.Application.Current!.Resources[SkinService.FilmstripBg], strip.Background);
        }
        w.Close();

        var saved = SettingsService.Load();
        Assert.Equal(260, saved.SidebarWidth);
        Assert.Equal(320, saved.DetailWidth);
        Assert.Equal(1000, saved.WinW);
        Assert.Equal(700, saved.WinH);
        Assert.Equal((Path.Combine(dir, "p3.jpg"), "Edit", 300), (saved.LastFile, saved.DisplayMode, saved.ThumbnailSize));

        // FTX_RESTORE=1 comes back in IPTC mode on p3.
        new MainWindow().Show();
        await AppState.Shared.RestoreSessionAsync();
        Assert.Equal((Models.DisplayMode.Edit, "p3.jpg"), (AppState.Shared.DisplayMode, AppState.Shared.CurrentAsset?.Filename));
    }

    [AvaloniaFact]
    public void Menus_reach_their_handlers()
    {
        var w = new MainWindow();
        w.Show();
        var menus = NativeMenu.GetMenu(w)!.Items.OfType<NativeMenuItem>().ToList();
        Assert.Equal(new[] { "File", "View", "Photo", "Help" }, menus.Select(m => m.Header));
        void Click(string menu, string item)
        {
            var entry = menus.Single(m => m.Header == menu).Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == item);
            ((INativeMenuItemExporterEventsImplBridge)entry).RaiseClicked();
            Dispatcher.UIThread.RunJobs();
        }

        Click("View", "List");
        Assert.Equal(Models.DisplayMode.List, AppState.Shared.DisplayMode);

        // Without a selection the template command says so in the status line the bar shows.
        Click("Photo", "Save Selection as Template…");
        Assert.Equal("Select a photo first", AppState.Shared.ScanMessage);

        Click("Help", "About JalraVex");
        Assert.Contains(w.OwnedWindows, o => o is AboutWindow { IsVisible: true });
        w.Close();
    }

    [AvaloniaFact]
    public void Crop_keys_are_taken_before_mode_keys_even_in_a_text_box()
    {
        var w = new MainWindow();
        w.Show();
        var state = AppState.Shared;
        state.DisplayMode = Models.DisplayMode.Full;

        // Escape while cropping cancels the crop and stays in Full (not back to Grid): the crop
        // handler, registered after the hotkey handler, runs first in the tunnel.
        state.EditingState.IsCropping = true;
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(state.EditingState.IsCropping);
        Assert.Equal(Models.DisplayMode.Full, state.DisplayMode);

        // Return commits the crop even while a text field has focus.
        var search = w.GetVisualDescendants().OfType<TextBox>().First(t => t.Name == "SearchBox");
        search.Focus();
        state.EditingState.IsCropping = true;
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.False(state.EditingState.IsCropping);

        // Ctrl+Z in a text field undoes the typing there and leaves the photo's edits alone.
        state.DisplayMode = Models.DisplayMode.Edit;
        state.EditingState.PushUndo(); state.EditingState.Exposure = 1;
        search.Focus();
        w.KeyTextInput("ab");
        w.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal((1.0, ""), (state.EditingState.Exposure, search.Text ?? ""));
        state.EditingState.Reset();
        w.Close();
    }
}
