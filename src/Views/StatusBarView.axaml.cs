using System.IO;
using Avalonia.Controls;
using Avalonia.Layout;
using JalraVex.AppCore;

namespace JalraVex.Views;

public partial class StatusBarView : UserControl
{
    private readonly AppState _state = AppState.Shared;

    public StatusBarView()
    {
        InitializeComponent();
        System.ComponentModel.PropertyChangedEventHandler onChange = (_, _) => Sync();
        // The shared state outlives the view, so the handler is held only while the view is in a
        // window, and a view put back catches up at once.
        AttachedToVisualTree += (_, _) => { _state.PropertyChanged += onChange; Sync(); };
        DetachedFromVisualTree += (_, _) => _state.PropertyChanged -= onChange;
        // The shared state may already hold values before any change fires, so sync once now.
        Sync();
    }

    private void Sync()
    {
        SourceIndicator.IsVisible = _state.CurrentFolderPath is not null;
        // Trailing separators are trimmed first because Path.GetFileName("/pics/Trips/") returns
        // an empty string; once trimmed, it gives "Trips".
        SourceLabel.Text = _state.CurrentFolderPath is { } p
            ? Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar))
            : "";

        FileLabel.IsVisible = _state.StatusFilename is not null;
        FileLabel.Text = _state.StatusFilename ?? "";

        DimensionsLabel.IsVisible = _state.StatusDimensions is not null;
        DimensionsLabel.Text = _state.StatusDimensions ?? "";

        SizeLabel.IsVisible = _state.StatusFileSize is not null;
        SizeLabel.Text = _state.StatusFileSize ?? "";

        C2paLabel.IsVisible = _state.StatusC2pa is not null;
        C2paLabel.Text = _state.StatusC2pa ?? "";

        StatusMessage.Text = _state.StatusMessage ?? "";
        // A whitespace-only message hides the block rather than leaving an empty gap.
        StatusMessage.IsVisible = !string.IsNullOrWhiteSpace(_state.StatusMessage);

        // The scan message also carries short notices (template saved, send result) outside a scan.
        ScanProgress.IsVisible = _state.IsScanning || !string.IsNullOrEmpty(_state.ScanMessage);
        ScanBar.IsVisible = _state.IsScanning;
        ScanLabel.Text = _state.ScanMessage ?? "";

        TotalCount.Text   = _state.TotalAssetCount.ToString();
        SelectedCount.Text = _state.SelectedAssetCount.ToString();
    }
}
