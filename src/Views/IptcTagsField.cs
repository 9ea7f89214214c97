/*
 * Edits a keyword list as removable chips plus a text box, while exposing it to the host as one
 * comma-joined string. _tags holds the list. Setting Value parses it into _tags and rebuilds the
 * chips without raising events. Typing and committing, or clicking a chip's remove button, changes
 * _tags, rebuilds the chips and raises ValueChanged. A separate icon button, hidden by default,
 * only raises VocabRequested.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalraVex.Localization;
using JalraVex.Services.Faces;

namespace JalraVex.Views;

/// <summary>
/// Schlüsselwörter (Stichworte) als Chip-Eingabefeld statt Komma-Freitext.
///
/// Der Wert bleibt die serialisierte Komma-Liste — diese Komponente rendert sie als
/// Chips und serialisiert jeden Eingriff wieder in Value zurück.
/// </summary>
public sealed class IptcTagsField : UserControl
{
    private readonly TextBox _input;
    private readonly Button _addBtn;
    private readonly Button _vocabBtn;
    private readonly WrapPanel _chips;
    /// <summary>
    /// This list is the single source for Value; the chips are always rebuilt from it.
    /// </summary>
    private System.Collections.Generic.List<string> _tags;
    private bool _syncing;

    public event Action? ValueChanged;
    public event Action? VocabRequested;

    /// <summary>
    /// The vocabulary button starts hidden; the host decides whether to show it.
    /// </summary>
    public bool ShowVocabulary
    {
        get => _vocabBtn.IsVisible;
        set => _vocabBtn.IsVisible = value;
    }

    public IptcTagsField()
    {
        _input = new TextBox
        {
            Watermark = Loc.T("Add keyword"),
            FontSize = 12,
            MinHeight = 0,
        };

        _addBtn = new Button
        {
            Content = Loc.T("Add"),
            FontSize = 11,
            Padding = new Thickness(10, 3),
            IsEnabled = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };

        _chips = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
            IsVisible = false,
        };

        _tags = new System.Collections.Generic.List<string>();

        // Icon («sf.tag»-Geometrie) öffnet das Schlüsselwort-Vokabular.
        object? tag = Application.Current?.TryGetResource("sf.tag", null, out object? t) == true ? t : null;
        object? accent = Application.Current?.TryGetResource("FtxAccentBrush", null, out object? ac) == true ? ac : null;
        _vocabBtn = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Content = new PathIcon
            {
                Data = (StreamGeometry?)tag,
                Width = 13,
                Height = 13,
                Foreground = accent as IBrush ?? Brushes.DodgerBlue,
            },
        };
        ToolTip.SetTip(_vocabBtn, Loc.T("Keywords Vocabulary — controlled terms, synonyms, paths (Shift+Ctrl+K)"));
        _vocabBtn.Click += (_, _) => VocabRequested?.Invoke();

        _input.TextChanged += (_, _) =>
        {
            // Add is enabled only when the box has non-whitespace text.
            _addBtn.IsEnabled = (_input.Text ?? "").Trim().Length > 0;
        };

        _input.KeyDown += (_, e) =>
        {
            // Return or the comma key commits the current text as a chip.
            if (e.Key is Avalonia.Input.Key.Return or Avalonia.Input.Key.OemComma)
            {
                CommitInput();
                e.Handled = true;
            }
        };

        _addBtn.Click += (_, _) => CommitInput();

        // The text box is added last, so it fills the width left over after both right-docked
        // buttons.
        DockPanel root = new();
        DockPanel.SetDock(_vocabBtn, Dock.Right);
        DockPanel.SetDock(_addBtn, Dock.Right);
        root.Children.Add(_vocabBtn);
        root.Children.Add(_addBtn);
        root.Children.Add(_input);

        StackPanel stack = new();
        stack.Children.Add(root);
        stack.Children.Add(_chips);
        Content = stack;
    }

    /// <summary>Die serialisierte Form (kommagetrennte Schlüsselwörter).</summary>
    public string Value
    {
        // The getter joins with ", ".
        get => string.Join(", ", _tags);
        set
        {
            System.Collections.Generic.List<string> parsed = FaceIptcWriter.SplitList(value).ToList();
            // The comparison depends on order. A value with the same tags in a different order
            // still rebuilds the chips. No ValueChanged is raised here, so a host assignment is
            // not reported back.
            if (parsed.SequenceEqual(_tags))
            {
                return; // Unveränderter Wert: Chips nicht neu aufbauen
            }
            _syncing = true;
            _tags = parsed;
            RebuildChips();
            _syncing = false;
        }
    }

    private void CommitInput()
    {
        // Strips surrounding spaces and trailing commas, so " red, " becomes "red". The box is
        // cleared even when nothing ends up added.
        string text = (_input.Text ?? "").Trim().TrimEnd(',').Trim();
        _input.Text = "";
        // Duplicates are rejected using an exact, case-sensitive string match. Pasted text with
        // inner commas gives one chip per item, as the comma-joined Value splits it there anyway.
        var added = FaceIptcWriter.SplitList(text).Distinct().Where(t => !_tags.Contains(t)).ToList();
        if (added.Count == 0)
        {
            return;
        }

        _tags.AddRange(added);
        RebuildChips();
        ValueChanged?.Invoke();
    }

    private void Remove(string tag)
    {
        // Removes only the first entry that matches the chip's text, and does nothing if that text
        // is already gone.
        if (!_tags.Remove(tag))
        {
            return;
        }
        RebuildChips();
        ValueChanged?.Invoke();
    }

    private void RebuildChips()
    {
        _chips.Children.Clear();
        // Hiding the panel when empty also drops its top margin.
        _chips.IsVisible = _tags.Count > 0;
        object? accent = Application.Current?.TryGetResource("FtxAccentBrush", null, out object? r) == true ? r : null;
        ISolidColorBrush? accentBrush = accent as ISolidColorBrush;
        // Chips use the accent colour's RGB at a fixed alpha of 0x1A, falling back to the stated
        // colour when no solid accent brush exists.
        SolidColorBrush chipBg = accentBrush is null
            ? new SolidColorBrush(Color.FromArgb(0x1A, 0x0A, 0x84, 0xFF)) // Akzentfarbe «#0A84FF» mit 10 % Deckkraft
            : new SolidColorBrush(Color.FromArgb(0x1A, accentBrush.Color.R, accentBrush.Color.G, accentBrush.Color.B));

        foreach (string tag in _tags)
        {
            string captured = tag;
            Button removeBtn = new()
            {
                Content = new TextBlock
                {
                    Text = "✕",
                    FontSize = 9,
                    FontWeight = FontWeight.Bold,
                },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Removal goes by text, not by position in the list.
            removeBtn.Click += (_, _) => Remove(captured);

            Border chip = new()
            {
                Background = chipBg,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3),
                Margin = new Thickness(0, 0, 5, 4),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = captured,
                            FontSize = 11,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        removeBtn,
                    },
                },
            };
            _chips.Children.Add(chip);
        }
    }
}
