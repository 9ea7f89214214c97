using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;

namespace JalraVex.Services;

/// <summary>
/// The photo edit commands of the menus, toolbar and shortcuts. They act on the selected local
/// photo and <see cref="AppState.EditingState"/>; the edits are non-destructive until Save a Copy
/// writes them into a new file.
/// </summary>
public static class EditingActions
{
    private static AppState S => AppState.Shared;
    private static EditingState E => S.EditingState;

    // The file the current edits belong to; another selection starts from a clean state.
    private static string? _editPath;
    // The frame while cropping; ApplyCrop commits it, CancelCrop drops it.
    private static Rect _pendingCrop = new(0, 0, 1, 1);
    private static int _renderGen;

    private static MediaAsset? Selected => S.Assets.FirstOrDefault(a => a.IsSelected);
    private static MediaAsset? LocalPhoto => Selected is { Type: AssetType.Photo, IsRemote: false } a ? a : null;

    /// <summary>The crop frame being edited, in normalised coordinates of the rotated image.</summary>
    public static Rect PendingCrop
    {
        get => _pendingCrop;
        set => _pendingCrop = value;
    }

    /// <summary>Ties the edit state to the selected asset: when the selection moves to another
    /// file, the edits and their history are reset.</summary>
    public static void SyncTarget()
    {
        var path = Selected?.FilePath;
        if (path == _editPath) return;
        _editPath = path;
        _pendingCrop = new Rect(0, 0, 1, 1);
        E.Reset();
        RequestRender();
    }

    public static void RotateBy(int degrees)
    {
        SyncTarget();
        if (Selected is not { IsRemote: false } a || a.Type is not (AssetType.Photo or AssetType.Video)) return;
        E.PushUndo();
        // The crop is held in the rotated image's coordinates, so it turns with the image.
        if (E.CropRect is { } r) E.CropRect = TurnRect(r, degrees);
        _pendingCrop = TurnRect(_pendingCrop, degrees);
        E.RotationDegrees = ((E.RotationDegrees + degrees) % 360 + 360) % 360;
    }

    /// <summary>A normalised rectangle after turning its image by a multiple of 90° clockwise.</summary>
    public static Rect TurnRect(Rect r, int degrees)
    {
        int steps = (((int)Math.Round(degrees / 90.0)) % 4 + 4) % 4;
        for (int i = 0; i < steps; i++) r = new Rect(1 - r.Bottom, r.X, r.Height, r.Width);
        return r;
    }

    /// <summary>Starts cropping (switching to Full when a browser view is up), or commits the
    /// frame when cropping is already on.</summary>
    public static void ToggleCrop()
    {
        SyncTarget();
        if (E.IsCropping) { ApplyCrop(); return; }
        if (LocalPhoto == null) return;
        _pendingCrop = E.CropRect ?? new Rect(0, 0, 1, 1);
        E.IsCropping = true;
        if (S.DisplayMode is not (DisplayMode.Edit or DisplayMode.Full)) S.DisplayMode = DisplayMode.Full;
    }

    public static void ApplyCrop()
    {
        if (!E.IsCropping) return;
        Rect? crop = _pendingCrop;
        // A frame covering the whole image is no crop.
        if (crop is { X: <= 0.001, Y: <= 0.001, Width: >= 0.999, Height: >= 0.999 }) crop = null;
        if (crop != E.CropRect)
        {
            E.PushUndo();
            E.CropRect = crop;
        }
        E.IsCropping = false;
    }

    public static void CancelCrop()
    {
        if (!E.IsCropping) return;
        _pendingCrop = E.CropRect ?? new Rect(0, 0, 1, 1);
        E.IsCropping = false;
    }

    public static void ResetEdits()
    {
        SyncTarget();
        if (LocalPhoto == null) return;
        E.Reset();
        _pendingCrop = new Rect(0, 0, 1, 1);
        S.StatusMessage = Loc.T("Edits reset");
    }

    /// <summary>Turns automatic levels on or off (one undo step) and renders the result.</summary>
    public static async Task AutoAdjustAsync()
    {
        SyncTarget();
        if (LocalPhoto == null) return;
        E.PushUndo();
        E.IsAutoAdjusted = !E.IsAutoAdjusted;
        await RenderAsync();
    }

    /// <summary>Applies a colour preset from the palette as one undo step.</summary>
    public static void ApplyPreset(ColorPreset preset)
    {
        SyncTarget();
        if (LocalPhoto == null) return;
        E.PushUndo();
        E.ApplyPreset(preset);
    }

    /// <summary>Writes the edited photo to a new file chosen in a save picker (beside the
    /// original as "name_edit.ext" without a window). The original file is never written.</summary>
    public static async Task SaveCopyAsAsync(TopLevel? topLevel)
    {
        SyncTarget();
        var asset = LocalPhoto;
        if (asset == null || !E.HasEdits) return;
        var source = await ThumbnailService.EnsureDecodablePathAsync(asset);
        if (source == null) { S.StatusMessage = Loc.T("This photo cannot be decoded"); return; }

        var dir = Path.GetDirectoryName(asset.FilePath)!;
        var ext = Path.GetExtension(source).ToLowerInvariant() is ".png" or ".webp" ? Path.GetExtension(source) : ".jpg";
        var suggested = Path.GetFileNameWithoutExtension(asset.FilePath) + "_edit" + ext;
        string? target;
        if (topLevel?.StorageProvider is { CanSave: true } sp)
        {
            var file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Loc.T("Save a Copy"),
                SuggestedFileName = suggested,
                SuggestedStartLocation = await sp.TryGetFolderFromPathAsync(dir),
                DefaultExtension = ext.TrimStart('.'),
            });
            if (file == null) return;
            target = file.TryGetLocalPath();
        }
        else
        {
            target = Path.Combine(dir, suggested);
            for (int n = 2; File.Exists(target); n++)
                target = Path.Combine(dir, Path.GetFileNameWithoutExtension(asset.FilePath) + $"_edit{n}" + ext);
        }
        if (target == null) return;
        if (Path.GetFullPath(target) == Path.GetFullPath(asset.FilePath))
        {
            S.StatusMessage = Loc.T("Choose another name: the original is never overwritten");
            return;
        }

        var snap = E.Snapshot();
        try
        {
            await Task.Run(() =>
            {
                using var full = ImageProcessingService.Decode(source) ?? throw new IOException(Loc.T("This photo cannot be decoded"));
                using var edited = ImageProcessingService.Render(full, snap);
                ImageProcessingService.Save(edited, target);
            });
            // The copy joins the open folder's list when it was saved there.
            await S.RefreshCurrentFolderAddedAsync();
            S.StatusMessage = Loc.T("Saved copy → {0}", Path.GetFileName(target));
        }
        catch (Exception ex)
        {
            S.StatusMessage = Loc.T("Save failed: {0}", ex.Message);
        }
    }

    /// <summary>Schedules a render of the current edits into EditingState.AdjustedImage; calls
    /// in quick succession (slider drags) collapse into one.</summary>
    public static void RequestRender()
    {
        int gen = ++_renderGen;
        DispatcherTimer.RunOnce(() => { if (gen == _renderGen) _ = RenderAsync(); }, TimeSpan.FromMilliseconds(40));
    }

    /// <summary>Renders the selected photo's edits at preview size. While cropping the crop is
    /// left out, so the overlay can frame the whole rotated image.</summary>
    public static async Task RenderAsync()
    {
        int gen = ++_renderGen;
        var asset = LocalPhoto;
        if (asset == null) { E.AdjustedImage = null; return; }
        // Only Edit and Full mode show the photo; the browser views need no render.
        if (S.DisplayMode is not (DisplayMode.Edit or DisplayMode.Full)) return;
        var snap = E.Snapshot();
        bool cropping = E.IsCropping;
        var source = await ThumbnailService.EnsureDecodablePathAsync(asset);
        if (source == null) return;
        var bmp = await Task.Run(() =>
        {
            var src = ImageProcessingService.GetPreviewSource(source);
            if (src == null) return null;
            using var rendered = ImageProcessingService.Render(src, snap, applyCrop: !cropping);
            return ImageDecoder.ToAvaloniaPublic(rendered);
        });
        // A newer render or another selection has taken over meanwhile.
        if (gen != _renderGen || asset != LocalPhoto) return;
        E.AdjustedImage = bmp;
    }
}
