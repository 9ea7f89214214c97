/*
 * Holds one image's editing parameters as observable properties, along with an undo/redo history
 * of value snapshots capped at eight entries per stack. Callers call PushUndo before a change so
 * the current values are recorded. Undo and Redo move the current Snapshot onto one stack and
 * restore the top entry of the other through RestoreFrom. Reset returns every property to its
 * neutral value and empties both stacks. EditSnapshot stores crop, rotation, the thirteen color
 * values and the auto flag, and repeats the derived checks so a stored state can be inspected
 * without the live object.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalraVex.Models
{
    public partial class EditingState : ObservableObject
    {
        /// <summary>
        /// Null means no crop; HasMeaningfulCrop tests the rectangle against bounds of 0 and 1.
        /// </summary>
        [ObservableProperty] private Rect?           _cropRect;
        [ObservableProperty] private CropAspectRatio _cropAspectRatio;
        [ObservableProperty] private bool            _isCropping;
        [ObservableProperty] private double          _rotationDegrees;

        [ObservableProperty] private double _exposure;
        [ObservableProperty] private double _brightness;
        /// <summary>
        /// Contrast and Saturation are neutral at 1 and Temperature at 6500, while the other color
        /// values are neutral at 0; Reset, HasColorEdits and the EditSnapshot defaults all use
        /// these same neutral values and must stay in step.
        /// </summary>
        [ObservableProperty] private double _contrast            = 1.0;
        [ObservableProperty] private double _highlights;
        [ObservableProperty] private double _shadows;
        [ObservableProperty] private double _saturation          = 1.0;
        [ObservableProperty] private double _vibrance;
        [ObservableProperty] private double _temperature         = 6500;
        [ObservableProperty] private double _tint;
        [ObservableProperty] private double _sharpen;
        [ObservableProperty] private double _definition;
        [ObservableProperty] private double _noiseReduction;
        [ObservableProperty] private double _vignette;

        [ObservableProperty] private bool   _isTrimming;
        [ObservableProperty] private double _trimStartTime;
        [ObservableProperty] private double _trimEndTime;
        [ObservableProperty] private double _trimDuration;

        [ObservableProperty] private bool    _isAutoAdjusted;
        [ObservableProperty] private Bitmap? _adjustedImage;
        [ObservableProperty] private string? _activePresetId;

        /// <summary>
        /// Applies to each stack separately: once a stack holds more than eight entries, index 0,
        /// the oldest, is removed.
        /// </summary>
        private const int MaxUndo = 8;
        private readonly List<EditSnapshot> _undo = new();
        private readonly List<EditSnapshot> _redo = new();
        /// <summary>
        /// True only while RestoreFrom assigns properties, so any PushUndo reached during a restore
        /// neither adds an entry nor clears the redo stack.
        /// </summary>
        private bool _restoring;
        [ObservableProperty] private bool _canUndo;
        [ObservableProperty] private bool _canRedo;

        // Shadow Recovery emerges from Shadows >= 0.
        // Highlight Recovery emerges from Highlights <= 0.
        public double ShadowRecovery    => Math.Max(0.0, Shadows);
        /// <summary>
        /// Only a negative Highlights value yields recovery: Highlights -0.4 gives 0.4 and +0.3
        /// gives 0; ShadowRecovery likewise turns Shadows 0.3 into 0.3 and -0.3 into 0.
        /// </summary>
        public double HighlightRecovery => Math.Max(0.0, -Highlights);

        /// <summary>
        /// The thresholds absorb rounding: (0.0005, 0, 1, 1) counts as no crop, but a width of 0.99
        /// counts as a crop.
        /// </summary>
        public bool HasMeaningfulCrop => CropRect is { } r && (
            r.X > 0.001 || r.Y > 0.001 || r.Width < 0.999 || r.Height < 0.999);

        /// <summary>
        /// Trim values, AdjustedImage and ActivePresetId do not count toward this result.
        /// </summary>
        public bool HasEdits =>
            HasMeaningfulCrop ||
            RotationDegrees != 0 ||
            IsAutoAdjusted ||
            HasColorEdits;

        /// <summary>
        /// The comparisons are exact, so any floating-point drift from a neutral value, such as
        /// Temperature 6500.0001, counts as an edit.
        /// </summary>
        public bool HasColorEdits =>
            Exposure       != 0 ||
            Brightness     != 0 ||
            Contrast       != 1 ||
            Highlights     != 0 ||
            Shadows        != 0 ||
            Saturation     != 1 ||
            Vibrance       != 0 ||
            Temperature    != 6500.0 ||
            Tint           != 0 ||
            Sharpen        != 0 ||
            Definition     != 0 ||
            NoiseReduction != 0 ||
            Vignette       != 0;

        /// <summary>
        /// Covers trim, cropping mode and preset state, which snapshots leave out, and then empties
        /// the history, so a reset cannot be undone.
        /// </summary>
        public void Reset()
        {
            CropRect        = null;
            CropAspectRatio = CropAspectRatio.Free;
            IsCropping      = false;
            RotationDegrees = 0;

            Exposure       = 0;
            Brightness     = 0;
            Contrast       = 1;
            Highlights     = 0;
            Shadows        = 0;
            Saturation     = 1;
            Vibrance       = 0;
            Temperature    = 6500;
            Tint           = 0;
            Sharpen        = 0;
            Definition     = 0;
            NoiseReduction = 0;
            Vignette       = 0;

            IsTrimming    = false;
            TrimStartTime = 0;
            TrimEndTime   = 0;
            TrimDuration  = 0;

            IsAutoAdjusted = false;
            AdjustedImage  = null;
            ActivePresetId = null;
            ClearHistory();
        }

        /// <summary>
        /// Overwrites all thirteen color values and leaves crop and rotation alone; a preset whose
        /// Id is "original" clears ActivePresetId instead of storing it. Nothing is recorded here,
        /// so to make a preset undoable, PushUndo must run before this call.
        /// </summary>
        public void ApplyPreset(ColorPreset preset)
        {
            var a = preset.Adjustments;
            Exposure       = a.Exposure;
            Brightness     = a.Brightness;
            Contrast       = a.Contrast;
            Highlights     = a.Highlights;
            Shadows        = a.Shadows;
            Saturation     = a.Saturation;
            Vibrance       = a.Vibrance;
            Temperature    = a.Temperature;
            Tint           = a.Tint;
            Sharpen        = a.Sharpen;
            Definition     = a.Definition;
            NoiseReduction = a.NoiseReduction;
            Vignette       = a.Vignette;

            IsAutoAdjusted = preset.IsAuto;
            ActivePresetId = preset.Id == "original" ? null : preset.Id;
        }

        /// <summary>
        /// Captures exactly the fields RestoreFrom writes back; any field added here must also be
        /// restored there.
        /// </summary>
        public EditSnapshot Snapshot() => new()
        {
            CropRect        = CropRect,
            RotationDegrees = RotationDegrees,

            Exposure       = Exposure,
            Brightness     = Brightness,
            Contrast       = Contrast,
            Highlights     = Highlights,
            Shadows        = Shadows,
            Saturation     = Saturation,
            Vibrance       = Vibrance,
            Temperature    = Temperature,
            Tint           = Tint,
            Sharpen        = Sharpen,
            Definition     = Definition,
            NoiseReduction = NoiseReduction,
            Vignette       = Vignette,

            IsAutoAdjusted = IsAutoAdjusted,
        };

        /// <summary>
        /// Records the state as it is before a change; a new change invalidates the redo path, so
        /// the redo stack is emptied.
        /// </summary>
        public void PushUndo()
        {
            if (_restoring) return;
            _undo.Add(Snapshot());
            if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
            _redo.Clear();
            SyncUndoFlags();
        }

        /// <summary>
        /// Example: state A, then PushUndo, then a change to B; Undo moves B onto the redo stack
        /// and restores A, and Redo then brings back B.
        /// </summary>
        public void Undo()
        {
            if (_undo.Count == 0) return;
            _redo.Add(Snapshot());
            if (_redo.Count > MaxUndo) _redo.RemoveAt(0);
            var s = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
            RestoreFrom(s);
            SyncUndoFlags();
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            _undo.Add(Snapshot());
            if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
            var s = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
            RestoreFrom(s);
            SyncUndoFlags();
        }

        /// <summary>
        /// Both paths end with CanUndo and CanRedo false.
        /// </summary>
        public void ClearHistory()
        {
            if (_undo.Count == 0 && _redo.Count == 0)
            {
                CanUndo = false;
                CanRedo = false;
                return;
            }
            _undo.Clear(); _redo.Clear();
            SyncUndoFlags();
        }

        /// <summary>
        /// Must run after every stack change so command bindings that read CanUndo and CanRedo
        /// reflect the new counts.
        /// </summary>
        private void SyncUndoFlags()
        {
            CanUndo = _undo.Count > 0;
            CanRedo = _redo.Count > 0;
        }

        /// <summary>
        /// Each assignment goes through a generated setter and raises its own change notification,
        /// so listeners see the fields change one by one.
        /// </summary>
        private void RestoreFrom(EditSnapshot s)
        {
            _restoring = true;
            CropRect        = s.CropRect;
            RotationDegrees = s.RotationDegrees;

            Exposure       = s.Exposure;
            Brightness     = s.Brightness;
            Contrast       = s.Contrast;
            Highlights     = s.Highlights;
            Shadows        = s.Shadows;
            Saturation     = s.Saturation;
            Vibrance       = s.Vibrance;
            Temperature    = s.Temperature;
            Tint           = s.Tint;
            Sharpen        = s.Sharpen;
            Definition     = s.Definition;
            NoiseReduction = s.NoiseReduction;
            Vignette       = s.Vignette;

            IsAutoAdjusted = s.IsAutoAdjusted;
            _restoring = false;
        }
    }

    /// <summary>
    /// Snapshot values are set only at construction; the defaults match the neutral values, so an
    /// empty snapshot represents an unedited image.
    /// </summary>
    public sealed class EditSnapshot
    {
        public Rect?  CropRect        { get; init; }
        public double RotationDegrees { get; init; }

        public double Exposure        { get; init; }
        public double Brightness      { get; init; }
        public double Contrast        { get; init; } = 1.0;
        public double Highlights      { get; init; }
        public double Shadows         { get; init; }
        public double Saturation      { get; init; } = 1.0;
        public double Vibrance        { get; init; }
        public double Temperature     { get; init; } = 6500;
        public double Tint            { get; init; }
        public double Sharpen         { get; init; }
        public double Definition      { get; init; }
        public double NoiseReduction  { get; init; }
        public double Vignette        { get; init; }

        public bool IsAutoAdjusted { get; init; }

        public double ShadowRecovery    => Math.Max(0.0, Shadows);
        public double HighlightRecovery => Math.Max(0.0, -Highlights);
        public bool HasMeaningfulCrop => CropRect is { } r && (
            r.X > 0.001 || r.Y > 0.001 || r.Width < 0.999 || r.Height < 0.999);
        public bool HasColorEdits =>
            Exposure       != 0 || Brightness  != 0 || Contrast    != 1 ||
            Highlights     != 0 || Shadows     != 0 || Saturation  != 1 ||
            Vibrance       != 0 || Temperature != 6500.0 || Tint   != 0 ||
            Sharpen        != 0 || Definition  != 0 || NoiseReduction != 0 || Vignette != 0;
        public bool HasEdits => HasMeaningfulCrop || RotationDegrees != 0 || IsAutoAdjusted || HasColorEdits;
    }
}
