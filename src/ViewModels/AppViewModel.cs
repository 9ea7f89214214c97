/*
 * Mirrors the shared AppState for a view: assets are copied into a local observable list,
 * selection maps to the state's current index, and commands forward to state operations.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using JalraVex.AppCore;
using JalraVex.Models;

namespace JalraVex.ViewModels;

public class AppViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly ObservableCollection<MediaAsset> _assets;

    public AppViewModel()
    {
        _state = AppState.Shared;
        _assets = new ObservableCollection<MediaAsset>(_state.Assets);
        // Each change to the shared list rebuilds the mirror wholesale, keeping its order
        // identical to AppState.Assets.
        _state.Assets.CollectionChanged += (_, _) =>
        {
            _assets.Clear();
            foreach (var asset in _state.Assets)
                _assets.Add(asset);
        };
    }

    public ObservableCollection<MediaAsset> Assets => _assets;

    public MediaAsset? SelectedAsset
    {
        get => _state.CurrentAsset;
        set
        {
            // Null, or an asset absent from the list, sets the index to -1.
            _state.CurrentIndex = value == null ? -1 : _state.Assets.IndexOf(value);
        }
    }

    public Bitmap? CurrentImage => null;

    public int CurrentIndex => _state.CurrentIndex;
    public int TotalCount => _state.Assets.Count;

    public string StatusMessage => _state.StatusMessage;

    // Commands — these wire to the existing AppCore logic
    public void NextPicture() => _state.NextPicture();
    public void PrevPicture() => _state.PrevPicture();
    public void DeletePicture() => _state.DeletePicture();
    /// <summary>
    /// 1.25 × 0.8 = 1.0, so one ZoomIn followed by one ZoomOut restores the zoom.
    /// </summary>
    public void ZoomIn() => _state.Zoom *= 1.25;
    public void ZoomOut() => _state.Zoom *= 0.8;
    public void RotateLeft() => _state.RotateLeft();
    public void RotateRight() => _state.RotateRight();
}
