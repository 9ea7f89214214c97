using Avalonia.Controls;
using JalraVex.AppCore;

namespace JalraVex.Views;

/// <summary>
/// The left sidebar: the folder currently open (its full path as tooltip; a click refreshes
/// it) and an Open Folder action.
/// </summary>
public partial class SourcePanelView : UserControl
{
    private readonly AppState _state = AppState.Shared;

    public SourcePanelView()
    {
        InitializeComponent();
        OpenFolderRow.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is MainWindow w)
                await w.PickAndOpenFolderAsync();
        };
        CurrentFolderRow.Click += async (_, _) => await _state.RefreshCurrentFolderAddedAsync();
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.CurrentFolderPath)) Sync();
        };
        Sync();
    }

    private void Sync()
    {
        var path = _state.CurrentFolderPath;
        CurrentFolderRow.IsVisible = path is not null;
        NoFolderText.IsVisible = path is null;
        CurrentFolderName.Text = path is null ? "" : Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } n ? n : path;
        ToolTip.SetTip(CurrentFolderRow, path);
    }
}
