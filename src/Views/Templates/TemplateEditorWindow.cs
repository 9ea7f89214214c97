/*
 * Edits a MetadataTemplate in a dialog window. The constructor creates the text boxes and toggles,
 * copies the template's values into them, lays them out in a scrollable column of sections and
 * then attaches the event handlers. Plain text fields map one to one onto template properties.
 * Hierarchical keyword paths live in the _paths list and are drawn as removable rows. Vocabulary
 * picks and the {} token menus write into those same boxes and that list. Save trims the fields,
 * turns blanks into null, writes the values back into the same template object and closes with it
 * as the dialog result; Cancel and the close button close with null.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services.Vocabulary;
using VocabView = JalraVex.Views.Vocabulary;
using static JalraVex.Models.TemplateSubstitution;

namespace JalraVex.Views.Templates;

public sealed class TemplateEditorWindow : Window
{
    /// <summary>
    /// Font fallback list used by every monospace box and label; the first installed family in the
    /// list is used.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Menlo,Consolas,monospace");

    /// <summary>
    /// The object being edited. SaveAndClose writes the edited values straight into this instance,
    /// so the caller sees the changes through the dialog result and through its own reference.
    /// </summary>
    private readonly MetadataTemplate _template;

    // Fields, in dialog order.
    private readonly TextBox _name, _title, _headline, _caption, _instructions, _keywords,
        _supCats, _byline, _credit, _source, _copyright, _city, _country;
    private readonly TextBox _pathEntry;
    private readonly Button _pathAdd;
    private readonly StackPanel _pathList;
    /// <summary>
    /// Hierarchical keyword paths, one entry per path, each segment separated by '|'. The contents
    /// are persisted as a single "; "-joined string and split again on load. The list is the source
    /// of truth, and _pathList is only redrawn from it.
    /// </summary>
    private readonly List<string> _paths;
    /// <summary>
    /// Two toggle buttons that act as a radio pair. SetMode keeps exactly one of them checked, and
    /// only _modeAppend is read on save.
    /// </summary>
    private readonly ToggleButton _modeAppend, _modeReplace;
    private readonly TextBox _category, _bylineTitle, _contact, _sublocation, _provinceState,
        _countryCode, _transmissionRef, _editStatus, _urgency, _objectCycle, _originatingProgram,
        _language;
    private readonly CheckBox _showPlaceholders, _showAdvanced, _showExif;
    private readonly Button _save;

    // Collapsible sections
    private Control _placeholderSection = null!;
    /// <summary>
    /// Assigned in BuildLayout. The visibility handlers in WireEvents read these fields when they
    /// fire, so BuildLayout must run before any checkbox changes.
    /// </summary>
    private Control _advancedSection = null!;
    private Control _exifSection = null!;

    /// <summary>
    /// The order of the calls below matters. LoadFromTemplate fills the boxes before WireEvents
    /// subscribes to TextChanged, so loading raises no handlers. For that reason the Save and Add
    /// enabled states and the path rows are refreshed explicitly at the end.
    /// </summary>
    public TemplateEditorWindow(MetadataTemplate template)
    {
        _template = template;

        // Multiline(min, max) sets the box height from line counts; for example, the caption's (3,
        // 10) gives MinHeight 63 and MaxHeight 182.
        _name = Field(Loc.T("Required")); _title = Multiline(1, 3); _headline = Multiline(1, 3);
        _caption = Multiline(3, 10); _instructions = Multiline(2, 5);
        _keywords = Mono(Loc.T("comma, separated")); _supCats = Mono(Loc.T("comma, separated · use {names}"));
        _byline = Field(); _credit = Field(); _source = Field(); _copyright = Field();
        _city = Field(); _country = Field();

        _pathEntry = Mono(Loc.T("Path, e.g. Events|Awards|ACME Awards"));
        _pathAdd = new Button { Content = Loc.T("Add"), FontSize = 11, Padding = new Thickness(10, 3) };
        _pathList = new StackPanel { Spacing = 2 };
        _paths = [];

        _modeAppend = new ToggleButton { Content = Loc.T("Append to existing"), FontSize = 11, Padding = new Thickness(12, 4) };
        _modeReplace = new ToggleButton { Content = Loc.T("Replace existing"), FontSize = 11, Padding = new Thickness(12, 4) };

        // Advanced
        _category = Field(); _bylineTitle = Field(); _contact = Field();
        _sublocation = Field(); _provinceState = Field();
        // Passing a width makes the box fixed-width and left-aligned instead of stretching across
        // the row.
        _countryCode = Field(Loc.T("ISO 3166 (e.g. FR)"), 120);
        _transmissionRef = Field(); _editStatus = Field();
        _urgency = Field(Loc.T("1-8"), 80); _objectCycle = Field(Loc.T("a / p / b"), 80);
        _originatingProgram = Field(); _language = Field(null, 120);

        _showPlaceholders = new CheckBox { Content = Loc.T("Placeholders quick reference"), FontSize = 12 };
        _showAdvanced = new CheckBox { Content = Loc.T("Advanced IPTC fields"), FontSize = 12 };
        _showExif = new CheckBox { Content = Loc.T("EXIF placeholders (camera, lens, ISO, GPS…)"), FontSize = 12 };

        _save = new Button { Content = Loc.T("Save"), FontSize = 12, Padding = new Thickness(18, 5), IsDefault = true };

        Title = Loc.T("Edit Template");
        Width = 720; Height = 720;
        MinWidth = 620; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        LoadFromTemplate();
        // BuildLayout also attaches the Save click handler, so it must be called only once, or
        // Save would run twice per click.
        Content = BuildLayout();
        WireEvents();
        RefreshSaveEnabled();
        RefreshPathAddEnabled();
        RebuildPathList();
    }

    // Layout

    private Control BuildLayout()
    {
        // DockPanel fills its last child into the remaining space. The header and footer are
        // docked first, so the ScrollViewer added last takes the middle.
        var root = new DockPanel();

        var closeButton = new Button { Content = new TextBlock { Text = "✕", FontSize = 13 }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 2) };
        ToolTip.SetTip(closeButton, Loc.T("Close"));
        closeButton.Click += (_, _) => Close(null);

        // Inside the header, the close button is docked right before the title stack is added, so
        // the title stack fills whatever width remains.
        var header = new Border { Padding = new Thickness(16, 12), BorderBrush = Dim(51), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel
            {
                Children =
                {
                    Docked(closeButton, Dock.Right),
                    new StackPanel { Spacing = 2, Children =
                    {
                        new TextBlock { Text = Loc.T("Edit Template"), FontSize = 14, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = Loc.T("Empty = skip · type {empty} to clear · use placeholders for per-photo values"), FontSize = 10, Foreground = Dim(153), TextWrapping = TextWrapping.Wrap },
                    }}
                }
            }
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Footer, docked to the bottom.
        var cancel = new Button { Content = Loc.T("Cancel"), FontSize = 12, Padding = new Thickness(14, 5), IsCancel = true };
        // Closing with null tells the caller that nothing was saved. The button is also IsCancel,
        // so Escape triggers it.
        cancel.Click += (_, _) => Close(null);
        _save.Click += (_, _) => SaveAndClose();
        var footer = new Border { Padding = new Thickness(16, 10), BorderBrush = Dim(51), BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, _save } } };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // ---- Section content widgets ----
        _placeholderSection = BuildPlaceholderSection();
        _advancedSection = BuildAdvancedSection();
        _exifSection = BuildExifSection();

        // The optional sections start hidden and are shown only through the Show More checkboxes
        // wired in WireEvents.
        _placeholderSection.IsVisible = false;
        _advancedSection.IsVisible = false;
        _exifSection.IsVisible = false;

        var content = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(16, 12),
            Children =
            {
                _placeholderSection,
                BuildCommonSection(),
                _advancedSection,
                _exifSection,
                BuildShowMoreSection(),
            }
        };
        // Disabling horizontal scrolling constrains the content to the window width, which lets
        // the wrapping text blocks and multiline boxes wrap instead of growing sideways.
        root.Children.Add(new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        return root;
    }

    /// <summary>
    /// Only the four free-text fields get a {} token button. Keywords takes plain comma lists, and
    /// Sup. Categories gets a vocabulary picker instead.
    /// </summary>
    private Control BuildCommonSection() => Section(Loc.T("Common Fields"), new[]
    {
        Row(Loc.T("Template name"), _name),
        Row(Loc.T("Title"), _title, TokenButton(_title)),
        Row(Loc.T("Headline"), _headline, TokenButton(_headline)),
        Row(Loc.T("Caption"), _caption, TokenButton(_caption)),
        Row(Loc.T("Special Instructions"), _instructions, TokenButton(_instructions)),
        Row(Loc.T("Keywords"), _keywords),
        Row(Loc.T("Hierarchical Keywords"), BuildHierarchyBlock()),
        Row(Loc.T("Keyword Mode"), BuildKeywordModeBlock()),
        Row(Loc.T("Sup. Categories"), _supCats, VocabularyButton(VocabDestination.SupplementalCategories)),
        Row(Loc.T("Byline (Creator)"), _byline),
        Row(Loc.T("Credit"), _credit),
        Row(Loc.T("Source"), _source),
        Row(Loc.T("Copyright"), _copyright),
        Row(Loc.T("City"), _city),
        Row(Loc.T("Country"), _country),
    });

    private Control BuildHierarchyBlock()
    {
        // The actions panel is docked right and added before _pathEntry, so the entry box fills
        // the space to its left.
        var entry = new DockPanel { LastChildFill = true };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 0, 0, 0) };
        actions.Children.Add(_pathAdd);
        actions.Children.Add(VocabularyButton(VocabDestination.Hierarchy));
        DockPanel.SetDock(actions, Dock.Right);
        entry.Children.Add(actions);
        entry.Children.Add(_pathEntry);

        return new StackPanel { Spacing = 6, Children = { entry, _pathList } };
    }

    private Control BuildKeywordModeBlock() => new StackPanel
    {
        Spacing = 4,
        Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, Children = { _modeAppend, _modeReplace } },
            new TextBlock
            {
                Text = Loc.T("Applies to Keywords and Hierarchical Keywords."),
                FontSize = 10, Foreground = Dim(153), TextWrapping = TextWrapping.Wrap,
            }
        }
    };

    private Control BuildAdvancedSection() => Section(Loc.T("Advanced IPTC"), new[]
    {
        Row(Loc.T("Category"), _category),
        Row(Loc.T("Byline Title"), _bylineTitle),
        Row(Loc.T("Contact"), _contact),
        Row(Loc.T("Sublocation"), _sublocation),
        Row(Loc.T("State / Province"), _provinceState),
        Row(Loc.T("Country Code"), _countryCode),
        Row(Loc.T("Job ID"), _transmissionRef),
        Row(Loc.T("Edit Status"), _editStatus),
        Row(Loc.T("Urgency"), _urgency),
        Row(Loc.T("Object Cycle"), _objectCycle),
        Row(Loc.T("Originating Program"), _originatingProgram),
        Row(Loc.T("Language"), _language),
    });

    /// <summary>
    /// This section is reference text only: the tokens are shown as labels and are not wired to any
    /// field.
    /// </summary>
    private Control BuildExifSection()
    {
        var tokens = new List<Control>
        {
            ExifRow("{camera}", Loc.T("Make + Model - \"Canon EOS R5\"")),
            ExifRow("{cameramake}", Loc.T("Manufacturer - \"Canon\"")),
            ExifRow("{cameramodel}", Loc.T("Model - \"EOS R5\"")),
            ExifRow("{lens}", Loc.T("Lens model - \"RF24-240mm F4-6.3 IS USM\"")),
            ExifRow("{iso}", Loc.T("ISO sensitivity - \"800\"")),
            ExifRow("{aperture}", Loc.T("F-stop - \"f/7.1\"")),
            ExifRow("{shutter}", Loc.T("Shutter speed - \"1/200\"")),
            ExifRow("{focal}", Loc.T("Focal length - \"85mm\"")),
            ExifRow("{focal35}", Loc.T("35mm equivalent - \"135mm (35mm eq.)\"")),
            ExifRow("{dimensions}", Loc.T("Width × height - \"6000x4000\"")),
            ExifRow("{gps}", Loc.T("GPS coords - \"43.55222,7.01708\"")),
        };
        tokens.Add(new TextBlock { Text = Loc.T("Use these in any text field above. Each photo gets its own value at apply time."), FontSize = 10, Foreground = Dim(153), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        return Section(Loc.T("EXIF Placeholders (read-only reference)"), tokens.ToArray());
    }

    private Control BuildPlaceholderSection() => Section(Loc.T("Placeholders"), new[]
    {
        PlaceholderRow("{names}", Loc.T("Names from SupplementalCategories: \"Brad Pitt, Margot Robbie\"")),
        PlaceholderRow("{firstname}", Loc.T("First names only: \"Brad, Margot\"")),
        PlaceholderRow("{empty}", Loc.T("Explicitly clear the field")),
        PlaceholderRow("{/}", Loc.T("Line break (alias: {br}, {nl})")),
        Hr(),
        PlaceholderRow("{date}", Loc.T("ISO date - \"2026-05-13\"")),
        PlaceholderRow("{date:MMMM d, yyyy}", Loc.T("Custom format - \"May 13, 2026\"")),
        Hr(),
        new TextBlock { Text = Loc.T("IPTC field placeholders: {title} {headline} {caption} {credit} {source} {city} {country} {supcats} {keywords} {filename} - pull existing IPTC values from each photo."), FontSize = 10, Foreground = Dim(153), TextWrapping = TextWrapping.Wrap },
    });

    /// <summary>
    /// Each checkbox's IsCheckedChanged handler toggles the matching hidden section's visibility.
    /// </summary>
    private Control BuildShowMoreSection() => Section(Loc.T("Show More"), new Control[]
    {
        _showPlaceholders,
        _showAdvanced,
        _showExif,
    });

    // ----- micro-layout helpers -----

    private static Control Section(string title, params Control[] rows)
    {
        var inner = new StackPanel { Spacing = 6 };
        foreach (var row in rows) inner.Children.Add(row);
        return new StackPanel { Spacing = 6, Children =
        {
            new TextBlock { Text = title.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Dim(153) },
            new Border { Background = Dim(18), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10), Child = inner }
        }};
    }

    /// <summary>
    /// Builds a three-column grid: a fixed 150-pixel wrapping label, the field stretched across the
    /// middle, and an optional trailing button sized to its content. The trailing control's margin
    /// and alignment are overwritten here.
    /// </summary>
    private static Control Row(string label, Control field, Control? trailing = null)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*,Auto") };
        var lbl = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 4, 10, 0), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(lbl, 0);
        grid.Children.Add(lbl);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        if (trailing is not null)
        {
            trailing.Margin = new Thickness(6, 0, 0, 0);
            trailing.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }
        return grid;
    }

    private static Control PlaceholderRow(string token, string description)
    {
        // Gives the token a fixed 165-pixel column so descriptions line up across rows; long
        // descriptions wrap in the star column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("165,*") };
        grid.Children.Add(Col(new TextBlock { Text = token, FontSize = 11, FontFamily = MonoFont }, 0));
        grid.Children.Add(Col(new TextBlock { Text = description, FontSize = 11, Foreground = Dim(153), TextWrapping = TextWrapping.Wrap }, 1));
        return grid;
    }

    private static Control ExifRow(string token, string description) => PlaceholderRow(token, description);
    private static Control Col(Control c, int column) { Grid.SetColumn(c, column); return c; }
    private static Control Docked(Control c, Dock dock) { DockPanel.SetDock(c, dock); return c; }

    private static Control Hr() => new Rectangle { Height = 1, Fill = Dim(34), Margin = new Thickness(0, 3) };

    /// <summary>
    /// The same mid-gray at a chosen alpha, from 18 for panel backgrounds up to 170 for icons, so
    /// every tint is a translucency over whatever lies behind it.
    /// </summary>
    private static SolidColorBrush Dim(byte a) => new(Color.FromArgb(a, 128, 128, 128));

    private static TextBox Field(string? watermark = null, double? maxWidth = null)
    {
        var box = new TextBox { FontSize = 12, Watermark = watermark };
        if (maxWidth is { } width) { box.MaxWidth = width; box.HorizontalAlignment = HorizontalAlignment.Left; box.Width = width; }
        return box;
    }
    private static TextBox Mono(string watermark) => new() { FontSize = 12, FontFamily = MonoFont, Watermark = watermark };

    /// <summary>
    /// Height is 17 per line plus 12; for example, Multiline(1, 3) gives a range of 29 to 63.
    /// </summary>
    private static TextBox Multiline(int min, int max) => new()
    {
        FontSize = 12, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        MinHeight = min * 17 + 12, MaxHeight = max * 17 + 12,
    };

    /// Editor's {} — appends a placeholder token to the field. The flyout is
    /// anchored to the button, so it always lands near the clicked field.
    private Button TokenButton(TextBox target)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = "{ }", FontSize = 11, FontWeight = FontWeight.SemiBold, FontFamily = MonoFont },
            Padding = new Thickness(6, 3), MinWidth = 30,
        };
        ToolTip.SetTip(button, Loc.T("Insert an IPTC variable. Appends to the end of this field."));

        var flyout = new MenuFlyout();
        AddTokenHeader(flyout, Loc.T("Per-photo values"));
        AddToken(flyout, target, "{names}", Loc.T("supp. categories"));
        AddToken(flyout, target, "{firstname}", Loc.T("first names only"));
        AddToken(flyout, target, "{date}", Loc.T("ISO date"));
        AddToken(flyout, target, "{date:MMMM d, yyyy}");
        flyout.Items.Add(new Separator());
        AddTokenHeader(flyout, Loc.T("IPTC field reuse"));
        foreach (var token in new[] { "{title}", "{headline}", "{caption}", "{city}", "{country}", "{filename}" })
            AddToken(flyout, target, token);
        flyout.Items.Add(new Separator());
        AddTokenHeader(flyout, Loc.T("Special"));
        AddToken(flyout, target, "{/}", Loc.T("line break"));
        AddToken(flyout, target, "{empty}", Loc.T("clear field"));

        button.Flyout = flyout;
        return button;
    }

    /// <summary>
    /// Disabled menu items serve as non-clickable group labels inside the flyout.
    /// </summary>
    private static void AddTokenHeader(MenuFlyout flyout, string title)
        => flyout.Items.Add(new MenuItem { Header = title, IsEnabled = false });

    private static void AddToken(MenuFlyout flyout, TextBox target, string token, string? note = null)
    {
        // The menu label shows the note after the token when one is given, but the click always
        // inserts only the bare token.
        var item = new MenuItem { Header = note is null ? token : $"{token}  -  {note}" };
        item.Click += (_, _) => AppendToken(target, token);
        flyout.Items.Add(item);
    }

    /// <summary>
    /// Adds a single space only when the text is non-empty and does not already end in a space or
    /// newline. For example, "Hello" becomes "Hello {names}", "" becomes "{names}", and "Line\n"
    /// becomes "Line\n{names}". The caret then moves to the end and the box takes focus so typing
    /// continues after the token.
    /// </summary>
    private static void AppendToken(TextBox target, string token)
    {
        var text = target.Text ?? "";
        bool needsSpace = text.Length > 0 && !text.EndsWith(' ') && !text.EndsWith('\n');
        target.Text = text + (needsSpace ? " " : "") + token;
        target.CaretIndex = target.Text.Length;
        target.Focus();
    }

    private Button VocabularyButton(VocabDestination destination)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = Loc.T("🏷 Vocabulary"), FontSize = 11 },
            Padding = new Thickness(8, 3),
        };
        ToolTip.SetTip(button, Loc.T("Pick a controlled term. Its path and keywords follow your write policy."));
        // Both destinations open the picker with the Keywords target. The destination is captured
        // in the callback and decides only where the returned result is written.
        button.Click += (_, _) => VocabView.KeywordsVocabularyWindow.OpenForSink(
            this, VocabularyStore.ApplyTarget.Keywords,
            result => ApplyVocabularyResult(result, destination));
        return button;
    }

    /// <summary>
    /// For the hierarchy destination, the result's keywords merge into the Keywords box and its
    /// path joins _paths, unless the path is empty or already present (exact string match). For
    /// supplemental categories, only the keywords merge into that box. The path here is not passed
    /// through NormalizedPath.
    /// </summary>
    private void ApplyVocabularyResult(VocabPolicy.Result result, VocabDestination destination)
    {
        if (destination == VocabDestination.Hierarchy)
        {
            MergeIntoCommaField(_keywords, result.Keywords);
            if (result.HierarchicalSubject.Length > 0 && !_paths.Contains(result.HierarchicalSubject))
            {
                _paths.Add(result.HierarchicalSubject);
                RebuildPathList();
            }
        }
        else
        {
            MergeIntoCommaField(_supCats, result.Keywords);
        }
    }

    /// <summary>
    /// Parses the box's current comma list, combines it with the additions through Unioned, and
    /// rewrites the whole box joined with ", ".
    /// </summary>
    private static void MergeIntoCommaField(TextBox box, IReadOnlyList<string> additions)
    {
        var merged = Unioned(ListItems(box.Text), additions);
        box.Text = string.Join(", ", merged);
    }

    /// <summary>
    /// Trims each '|' segment and drops empty ones; for example, " Events | | Awards " becomes
    /// "Events|Awards", and null or all-blank input becomes "".
    /// </summary>
    private static string NormalizedPath(string? raw)
        => string.Join('|', (raw ?? "").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A duplicate or empty path is ignored, but the entry box is cleared in every case and the Add
    /// button re-evaluated.
    /// </summary>
    private void AddTypedPath()
    {
        var path = NormalizedPath(_pathEntry.Text);
        if (path.Length > 0 && !_paths.Contains(path))
        {
            _paths.Add(path);
            RebuildPathList();
        }
        _pathEntry.Text = "";
        RefreshPathAddEnabled();
    }

    /// <summary>
    /// Add is enabled only when the typed text still contains a non-blank segment after
    /// normalization, so input like " | " keeps it disabled.
    /// </summary>
    private void RefreshPathAddEnabled() => _pathAdd.IsEnabled = NormalizedPath(_pathEntry.Text).Length > 0;

    private void RebuildPathList()
    {
        // The rows are rebuilt from scratch on every change, so their remove buttons always match
        // the current _paths contents.
        _pathList.Children.Clear();
        if (_paths.Count == 0)
        {
            _pathList.Children.Add(new TextBlock { Text = Loc.T("No hierarchy yet. Pick a term from the vocabulary, or type a path."), FontSize = 10, Foreground = Dim(153), TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var path in _paths)
        {
            // Each remove handler holds its own path string. RemoveAll drops every equal entry,
            // then the rows are redrawn.
            string captured = path;
            var remove = new Button { Content = new TextBlock { Text = "✕", FontSize = 10, Foreground = Dim(170) }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 0) };
            ToolTip.SetTip(remove, Loc.T("Remove"));
            remove.Click += (_, _) => { _paths.RemoveAll(p => p == captured); RebuildPathList(); };
            // A leading ellipsis trims the start of a long path so its deepest segment stays
            // visible; the tooltip shows the full path.
            var label = new TextBlock { Text = path, FontSize = 11, FontFamily = MonoFont, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.LeadingCharacterEllipsis };
            ToolTip.SetTip(label, path);

            var row = new DockPanel();
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children = { new TextBlock { Text = "↳", FontSize = 10, Foreground = Dim(119), VerticalAlignment = VerticalAlignment.Center }, label } });
            _pathList.Children.Add(row);
        }
    }

    private void LoadFromTemplate()
    {
        // Null template values become empty strings so the boxes never hold null. The name is
        // copied without that fallback.
        _name.Text = _template.Name;
        _title.Text = _template.ObjectName ?? ""; _headline.Text = _template.Headline ?? "";
        _caption.Text = _template.Caption ?? ""; _instructions.Text = _template.Instructions ?? "";
        _keywords.Text = _template.Keywords ?? ""; _supCats.Text = _template.SupplementalCategories ?? "";
        _byline.Text = _template.Byline ?? ""; _credit.Text = _template.Credit ?? "";
        _source.Text = _template.Source ?? ""; _copyright.Text = _template.Copyright ?? "";
        _city.Text = _template.City ?? ""; _country.Text = _template.CountryName ?? "";
        _category.Text = _template.Category ?? ""; _bylineTitle.Text = _template.BylineTitle ?? "";
        _contact.Text = _template.Contact ?? ""; _sublocation.Text = _template.Sublocation ?? "";
        _provinceState.Text = _template.ProvinceState ?? ""; _countryCode.Text = _template.CountryCode ?? "";
        _transmissionRef.Text = _template.TransmissionRef ?? ""; _editStatus.Text = _template.EditStatus ?? "";
        _urgency.Text = _template.Urgency ?? ""; _objectCycle.Text = _template.ObjectCycle ?? "";
        _originatingProgram.Text = _template.OriginatingProgram ?? ""; _language.Text = _template.Language ?? "";

        _paths.Clear();
        // Splits on the exact "; " separator that SaveAndClose joins with, trimming entries and
        // dropping empty ones.
        if (_template.HierarchicalSubject is { Length: > 0 } subject)
            _paths.AddRange(subject.Split("; ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

        // Any mode other than Append shows as Replace.
        bool append = _template.Mode == TemplateKeywordMode.Append;
        _modeAppend.IsChecked = append;
        _modeReplace.IsChecked = !append;
    }

    private void SaveAndClose()
    {
        // Guards the default button: IsDefault lets Enter trigger Save even though Save is
        // disabled for a blank name, and a blank name leaves the template untouched.
        var name = (_name.Text ?? "").Trim();
        if (name.Length == 0) return;

        _template.Name = name;
        // Opt trims each value and stores null for blank input; for example, "  Paris " is saved
        // as "Paris" and "   " as null.
        _template.ObjectName = Opt(_title.Text); _template.Headline = Opt(_headline.Text);
        _template.Caption = Opt(_caption.Text); _template.Instructions = Opt(_instructions.Text);
        _template.Byline = Opt(_byline.Text); _template.Credit = Opt(_credit.Text);
        _template.Source = Opt(_source.Text); _template.Copyright = Opt(_copyright.Text);
        _template.City = Opt(_city.Text); _template.CountryName = Opt(_country.Text);
        _template.Category = Opt(_category.Text); _template.BylineTitle = Opt(_bylineTitle.Text);
        _template.Contact = Opt(_contact.Text); _template.Sublocation = Opt(_sublocation.Text);
        _template.ProvinceState = Opt(_provinceState.Text); _template.CountryCode = Opt(_countryCode.Text);
        _template.TransmissionRef = Opt(_transmissionRef.Text); _template.EditStatus = Opt(_editStatus.Text);
        _template.Urgency = Opt(_urgency.Text); _template.ObjectCycle = Opt(_objectCycle.Text);
        _template.OriginatingProgram = Opt(_originatingProgram.Text); _template.Language = Opt(_language.Text);

        // List fields are re-parsed and re-joined, so their spacing is rewritten as ", ". An empty
        // list is stored as null rather than "".
        _template.Keywords = OptList(ListItems(_keywords.Text), ", ");
        _template.SupplementalCategories = OptList(ListItems(_supCats.Text), ", ");
        // Paths are joined with "; ", the separator LoadFromTemplate splits on.
        _template.HierarchicalSubject = OptList(_paths, "; ");
        _template.Mode = _modeAppend.IsChecked == true ? TemplateKeywordMode.Append : TemplateKeywordMode.Replace;

        // The modification stamp is set only on a successful save, in UTC.
        _template.ModifiedDate = DateTime.UtcNow;
        // The edited template is the dialog result. A null result means cancelled.
        Close(_template);
    }

    /// <summary>
    /// Trims the text and maps an empty result to null, so blank boxes clear their template
    /// property.
    /// </summary>
    private static string? Opt(string? raw) { var value = (raw ?? "").Trim(); return value.Length > 0 ? value : null; }
    /// <summary>
    /// Joins the items with the given separator, or returns null when there are no items.
    /// </summary>
    private static string? OptList(IReadOnlyList<string> items, string separator) => items.Count > 0 ? string.Join(separator, items) : null;

    private void WireEvents()
    {
        _name.TextChanged += (_, _) => RefreshSaveEnabled();
        _pathAdd.Click += (_, _) => AddTypedPath();
        _pathEntry.TextChanged += (_, _) => RefreshPathAddEnabled();
        // Enter in the path box adds the typed path and marks the key handled so it is not
        // processed further.
        _pathEntry.KeyDown += (_, e) => { if (e.Key == Key.Enter) { AddTypedPath(); e.Handled = true; } };
        // A ToggleButton flips its own state before Click runs. SetMode then forces the pair back
        // to one checked button, so clicking the active one does not uncheck it.
        _modeAppend.Click += (_, _) => SetMode(true);
        _modeReplace.Click += (_, _) => SetMode(false);
        _showPlaceholders.IsCheckedChanged += (_, _) => _placeholderSection.IsVisible = _showPlaceholders.IsChecked == true;
        _showAdvanced.IsCheckedChanged += (_, _) => _advancedSection.IsVisible = _showAdvanced.IsChecked == true;
        _showExif.IsCheckedChanged += (_, _) => _exifSection.IsVisible = _showExif.IsChecked == true;
    }

    /// <summary>
    /// Sets all three Show More checkboxes, and their IsCheckedChanged handlers make every optional
    /// section visible.
    /// </summary>
    internal void RevealAllSectionsForCapture()
    {
        _showPlaceholders.IsChecked = true;
        _showAdvanced.IsChecked = true;
        _showExif.IsChecked = true;
    }

    private void SetMode(bool append) { _modeAppend.IsChecked = append; _modeReplace.IsChecked = !append; }
    /// <summary>
    /// Save is enabled only while the trimmed name is non-empty, which matches the check in
    /// SaveAndClose.
    /// </summary>
    private void RefreshSaveEnabled() => _save.IsEnabled = (_name.Text ?? "").Trim().Length > 0;

    /// <summary>
    /// Selects where a vocabulary pick is written: the Keywords box plus the path list, or the Sup.
    /// Categories box.
    /// </summary>
    private enum VocabDestination { Hierarchy, SupplementalCategories }
}
