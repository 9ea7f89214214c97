using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;

namespace JalraVex.Views;

/// <summary>
/// The colour palette (Cmd+Alt+P): the built-in and custom presets as tiles, one
/// PhotosStyleSlider per colour value, and saving the current values as a custom preset.
/// </summary>
public sealed class ColorPaletteView : UserControl
{
    private readonly AppState _state = AppState.Shared;
    private readonly JustifiedWrapPanel _tiles = new();
    private readonly List<(PhotosStyleSlider Slider, Func<EditingState, double> Get)> _sliders = new();
    private bool _sliderEditing;

    public ColorPaletteView()
    {
        Background = new SolidColorBrush(Color.FromArgb(235, 28, 28, 30));
        var body = new StackPanel { Spacing = 6, Margin = new Thickness(12) };

        var close = new Button { Content = "✕", Padding = new Thickness(6, 2), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => _state.ShowColorPalette = false;
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = Loc.T("Colors"), FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(header);
        body.Children.Add(_tiles);

        var e = _state.EditingState;
        AddSlider(body, Loc.T("Exposure"), -2, 2, 0, s => s.Exposure, (s, v) => s.Exposure = v);
        AddSlider(body, Loc.T("Brightness"), -0.5, 0.5, 0, s => s.Brightness, (s, v) => s.Brightness = v);
        AddSlider(body, Loc.T("Contrast"), 0.5, 1.5, 1, s => s.Contrast, (s, v) => s.Contrast = v);
        AddSlider(body, Loc.T("Highlights"), -1, 1, 0, s => s.Highlights, (s, v) => s.Highlights = v);
        AddSlider(body, Loc.T("Shadows"), -1, 1, 0, s => s.Shadows, (s, v) => s.Shadows = v);
        AddSlider(body, Loc.T("Saturation"), 0, 2, 1, s => s.Saturation, (s, v) => s.Saturation = v);
        AddSlider(body, Loc.T("Vibrance"), -1, 1, 0, s => s.Vibrance, (s, v) => s.Vibrance = v);
        AddSlider(body, Loc.T("Temperature"), 3000, 10000, 6500, s => s.Temperature, (s, v) => s.Temperature = v);
        AddSlider(body, Loc.T("Tint"), -100, 100, 0, s => s.Tint, (s, v) => s.Tint = v);
        AddSlider(body, Loc.T("Sharpen"), 0, 1, 0, s => s.Sharpen, (s, v) => s.Sharpen = v);
        AddSlider(body, Loc.T("Definition"), 0, 1, 0, s => s.Definition, (s, v) => s.Definition = v);
        AddSlider(body, Loc.T("Noise Reduction"), 0, 1, 0, s => s.NoiseReduction, (s, v) => s.NoiseReduction = v);
        AddSlider(body, Loc.T("Vignette"), -1, 1, 0, s => s.Vignette, (s, v) => s.Vignette = v);

        var name = new TextBox { Watermark = Loc.T("Preset name") };
        var save = new Button { Content = Loc.T("Save as Preset") };
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return;
            ColorPreset.SaveCustomPreset(ColorPreset.FromCurrentState(_state.EditingState, name.Text.Trim()));
            name.Text = "";
            BuildTiles();
        };
        var saveRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(save, Dock.Right);
        saveRow.Children.Add(save);
        saveRow.Children.Add(name);
        body.Children.Add(saveRow);

        Content = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        e.PropertyChanged += OnEditChanged;
        BuildTiles();
    }

    private void BuildTiles()
    {
        _tiles.Children.Clear();
        // AllPresets re-reads custom_presets.json, so it is read once per rebuild.
        foreach (var preset in ColorPreset.AllPresets)
        {
            var tile = new Border
            {
                Width = 76, Height = 30, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 6),
                BorderThickness = new Thickness(2), Cursor = new Cursor(StandardCursorType.Hand), Tag = preset.Id,
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                Child = new TextBlock { Text = preset.Name, FontSize = 11, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            ToolTip.SetTip(tile, preset.Name);
            tile.PointerPressed += (_, _) => EditingActions.ApplyPreset(preset);
            _tiles.Children.Add(tile);
        }
        SyncTiles();
    }

    private void SyncTiles()
    {
        var active = _state.EditingState.ActivePresetId ?? "original";
        foreach (var c in _tiles.Children)
            if (c is Border b)
                b.BorderBrush = (string?)b.Tag == active ? new SolidColorBrush(Color.FromRgb(255, 149, 0)) : Brushes.Transparent;
    }

    private void AddSlider(Panel host, string label, double min, double max, double neutral,
        Func<EditingState, double> get, Action<EditingState, double> set)
    {
        var slider = new PhotosStyleSlider { Minimum = min, Maximum = max, Neutral = neutral, Height = 18 };
        slider.SyncValue(get(_state.EditingState));
        slider.ValueChanged += () =>
        {
            // One undo step per drag: the state before the first change of the drag is recorded.
            if (!_sliderEditing) { EditingActions.SyncTarget(); _state.EditingState.PushUndo(); _sliderEditing = true; }
            set(_state.EditingState, slider.Value);
        };
        slider.EditEnd += () => _sliderEditing = false;
        host.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)) });
        host.Children.Add(slider);
        _sliders.Add((slider, get));
    }

    private void OnEditChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditingState.ActivePresetId)) { SyncTiles(); return; }
        // Undo, presets and reset change the values from outside; the sliders follow silently.
        foreach (var (slider, get) in _sliders) slider.SyncValue(get(_state.EditingState));
    }
}
