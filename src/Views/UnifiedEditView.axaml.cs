/*
 * Builds the edit-mode screen: the photo view above a horizontal filmstrip of the view's assets on
 * the left, and an IPTC metadata form on the right. The constructor lays out these controls,
 * builds the single-photo form and subscribes to AppState so that SyncFields re-runs on the UI
 * thread when the selection, the selected count, the current index or the shown photo's loaded
 * metadata changes. SyncFields picks the photo in focus, copies its fields into the editors under
 * a guard flag, and starts a metadata read if one is needed. Editor events write values back onto
 * that asset and mark it dirty. Leaving a field or pressing Cmd/Ctrl+S flushes dirty metadata
 * through AppState.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalraVex.Views
{
    public partial class UnifiedEditView
    {
        // Batch Cmd+S hook: set while the batch form is up; true when it applied staged fields.
        public static Func<bool>? ActiveBatchApply;

        /// <summary>
        /// Accent colours passed to PickButton for the pick and reject buttons.
        /// </summary>
        private static readonly Color PickGreen = Color.FromRgb(0x34, 0xC7, 0x59);
        private static readonly Color RejectRed = Color.FromRgb(0xFF, 0x3B, 0x30);

        /// <summary>
        /// Shared application state; selection, the current index and metadata flushing all go
        /// through it.
        /// </summary>
        private readonly AppState _state = AppState.Shared;
        /// <summary>
        /// Asset whose fields the form shows; null only when the view has no assets, and edits are
        /// ignored while it is null or remote.
        /// </summary>
        private MediaAsset? _current;
        private Button? _pickBtn, _rejectBtn;
        private List<MediaAsset> _batchAssets = new();
        private string _batchKey = "";
        private readonly BatchIptcStaging _staging = new();
        private IptcPanelConfig _panelCfg = new();
        private readonly List<Action> _batchDirtySyncs = new();
        private readonly List<Action> _customSyncs = new();
        private bool _syncingCustom;
        /// <summary>
        /// True while SyncFields writes editor values, so the change handlers don't treat those
        /// writes as user edits.
        /// </summary>
        private bool _syncingFields;
        private Button? _batchApplyBtn;

        // Layout parts.
        private readonly ItemsControl Filmstrip = new();
        /// <summary>
        /// Right-hand column holding the forms; EditorVisible shows or hides it.
        /// </summary>
        private readonly Border EditorPane = new();
        private readonly TextBlock FileNameText = new() { FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel Form = new() { Spacing = 4 };
        private readonly StackPanel BatchForm = new() { Spacing = 4, IsVisible = false };
        private readonly StackPanel CustomFieldsSection = new() { Spacing = 4 };
        private readonly StackPanel SecContent = new(), SecCreator = new(), SecLocation = new(), SecWorkflow = new();
        private readonly Button ManageFieldsButton = new() { Classes = { "toolbar" }, Padding = new Thickness(4) };
        private readonly Button TemplateMenuButton = new() { Classes = { "toolbar" }, Padding = new Thickness(8, 3), FontSize = 11 };
        /// <summary>
        /// One editor per standard text field; the caption and instructions boxes are multiline.
        /// </summary>
        private readonly TextBox FTitle = Box(), FHeadline = Box(), FCaption = Box(true), FByline = Box(), FBylineTitle = Box(),
            FCredit = Box(), FSource = Box(), FCopyright = Box(), FContact = Box(), FWriter = Box(), FCity = Box(),
            FSublocation = Box(), FState = Box(), FCountry = Box(), FCountryCode = Box(), FInstructions = Box(true),
            FTransmissionRef = Box(), FCategories = Box(), FUrgency = Box(), FEditStatus = Box();
        private readonly IptcTagsField FKeywords = new() { ShowVocabulary = true }, FSupCats = new() { ShowVocabulary = true };

        /// <summary>
        /// Multiline boxes accept Return, wrap text and have a fixed 60 px height; both kinds carry
        /// the "iptc" style class.
        /// </summary>
        private static TextBox Box(bool multiline = false) => multiline
            ? new TextBox { Classes = { "iptc" }, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60 }
            : new TextBox { Classes = { "iptc" } };

        public UnifiedEditView()
        {
            // Photo (image area over the filmstrip) on the left, the metadata editor on the right.
            Filmstrip.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(BuildFilmstripItemsPanel);
            // The template ignores its arguments; each cell reaches its asset through the bindings
            // set up in BuildFilmstripCell.
            Filmstrip.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MediaAsset>((_, _) => BuildFilmstripCell());
            // The filmstrip lists the view's assets, so it follows any change to that collection.
            Filmstrip.ItemsSource = _state.ViewAssets;
            var strip = new ScrollViewer
            {
                Content = Filmstrip, Height = 70, Padding = new Thickness(6, 4),
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
            // Bound to a resource observable rather than set once, so a skin change recolours the
            // strip live.
            strip.Bind(BackgroundProperty, strip.GetResourceObservable(SkinService.FilmstripBg));
            var left = new DockPanel();
            // The strip must be added before the photo view, because the DockPanel's last child
            // fills whatever space is left.
            DockPanel.SetDock(strip, Dock.Bottom);
            left.Children.Add(strip);
            left.Children.Add(new PhotoEditView());

            BuildForm();
            EditorPane.Width = 360;
            EditorPane.BorderThickness = new Thickness(1, 0, 0, 0);
            EditorPane.BorderBrush = BRes("FtxSeparatorBrush", new SolidColorBrush(Color.FromArgb(0x33, 0x80, 0x80, 0x80)));
            EditorPane.Child = new ScrollViewer
            {
                Content = new StackPanel { Margin = new Thickness(12, 10), Spacing = 6, Children = { Form, BatchForm } },
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
            var root = new DockPanel();
            // The editor pane goes in first for the same reason: it docks right and the photo side
            // fills the rest.
            DockPanel.SetDock(EditorPane, Dock.Right);
            root.Children.Add(EditorPane);
            root.Children.Add(left);
            Content = root;

            InitManageFields();
            InitTemplateMenu();
            _state.PropertyChanged += (_, e) =>
            {
                // The refresh is posted to the dispatcher, so it runs later on the UI thread
                // instead of inside AppState's change handler.
                if (e.PropertyName is nameof(AppState.SelectionVersion) or nameof(AppState.SelectedAssetCount) or nameof(AppState.CurrentIndex))
                    Dispatcher.UIThread.Post(SyncFields);
            };
            // Metadata loaded for any other asset is ignored; only the photo being shown needs its
            // form refreshed.
            _state.MetadataLoadedChanged += a => { if (ReferenceEquals(a, _current)) Dispatcher.UIThread.Post(SyncFields); };
            PropertyChanged += (_, e) =>
            {
                if (e.Property != IsVisibleProperty) return;
                // SyncFields does nothing while the view is hidden, so the form catches up here
                // when the view appears.
                if (IsVisible) SyncFields();
                // Hidden (grid/list): Cmd+S must not apply a batch staged for an older selection.
                else { ActiveBatchApply = null; _batchKey = ""; }
            };
            // Cmd+S inside a field: the main window leaves text boxes alone, so the save lands here.
            KeyDown += (_, e) =>
            {
                // Ctrl+S and Cmd+S trigger a save; adding Shift, as in Ctrl+Shift+S, does not.
                if (e.Key == Key.S && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0 && (e.KeyModifiers & KeyModifiers.Shift) == 0)
                {
                    // The flush is not awaited; marking the event handled stops it from bubbling
                    // further.
                    _ = _state.FlushDirtyMetadataAsync();
                    e.Handled = true;
                }
            };
        }

        /// <summary>Edit mode shows the metadata editor beside the photo; Full mode hides it.</summary>
        public bool EditorVisible
        {
            get => EditorPane.IsVisible;
            set => EditorPane.IsVisible = value;
        }

        /// <summary>
        /// Example: an active pick button gets a solid green background and a white icon, while an
        /// inactive one is transparent with a green icon.
        /// </summary>
        private static void Active(Button btn, Color color, bool active)
        {
            btn.Background = active ? new SolidColorBrush(color) : Brushes.Transparent;
            if (btn.Content is PathIcon icon) icon.Foreground = active ? Brushes.White : new SolidColorBrush(color);
        }

        // Single-photo form: header, the four standard groups, custom fields.
        private void BuildForm()
        {
            _pickBtn = PickButton("sf.flag.fill", PickGreen, Loc.T("Pick (P)"));
            _pickBtn.Click += (_, _) => TogglePick();
            _rejectBtn = PickButton("sf.xmark.circle.fill", RejectRed, Loc.T("Reject (X)"));
            _rejectBtn.Click += (_, _) => ToggleReject();
            TemplateMenuButton.Content = Loc.T("Templates ▾");
            // If the gear geometry resource is missing, a plain text glyph is used instead.
            if (Application.Current!.TryGetResource("sf.gearshape", null, out var gear) && gear is StreamGeometry gg)
                ManageFieldsButton.Content = new PathIcon { Data = gg, Width = 13, Height = 13 };
            else ManageFieldsButton.Content = "⚙";
            ToolTip.SetTip(ManageFieldsButton, Loc.T("Manage fields"));
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _pickBtn, _rejectBtn, TemplateMenuButton, ManageFieldsButton } };
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(buttons, Dock.Right);
            head.Children.Add(buttons);
            head.Children.Add(FileNameText);
            Form.Children.Add(head);

            // Groups map onto these panels by position, so StandardIptcFields.Groups is expected
            // to hold at most four entries.
            var sections = new[] { SecContent, SecCreator, SecLocation, SecWorkflow };
            for (int gi = 0; gi < StandardIptcFields.Groups.Count; gi++)
            {
                var sec = sections[gi];
                sec.Spacing = 4;
                sec.Children.Add(SectionHeader(Loc.T(StandardIptcFields.Groups[gi])));
                // Two columns: labels at 74 px, and the editor taking the remaining width.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("74,*"), RowDefinitions = new RowDefinitions() };
                int row = 0;
                foreach (var f in StandardIptcFields.InGroup(StandardIptcFields.Groups[gi]))
                {
                    // A field with no editor control gets no row, so row only advances for fields
                    // that are actually placed.
                    if (ControlForField(f.Id) is not { } editor) continue;
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    var lbl = new TextBlock { Classes = { "iptcLabel" }, Text = Loc.T(f.Label), VerticalAlignment = VerticalAlignment.Center };
                    // The label's tooltip shows the field's wire format.
                    ToolTip.SetTip(lbl, f.WireFormat);
                    Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0);
                    Grid.SetRow(editor, row); Grid.SetColumn(editor, 1);
                    editor.Margin = new Thickness(0, 2);
                    grid.Children.Add(lbl);
                    grid.Children.Add(editor);
                    WireEditor(f, editor);
                    row++;
                }
                sec.Children.Add(grid);
                Form.Children.Add(sec);
            }
            Form.Children.Add(CustomFieldsSection);
            // Each tag field's vocabulary request opens the vocabulary window aimed at its own
            // target list.
            FKeywords.VocabRequested += () => OpenVocabulary(Services.Vocabulary.VocabularyStore.ApplyTarget.Keywords);
            FSupCats.VocabRequested += () => OpenVocabulary(Services.Vocabulary.VocabularyStore.ApplyTarget.SupplementalCategories);
        }

        private void OpenVocabulary(Services.Vocabulary.VocabularyStore.ApplyTarget target)
        {
            // The window needs an owner, so nothing opens unless the view is hosted in a Window.
            if (TopLevel.GetTopLevel(this) is Window w) Vocabulary.KeywordsVocabularyWindow.Open(w, target);
        }

        // Every edit goes straight onto the shown photo and marks it dirty; leaving a field saves.
        private void WireEditor(StandardFieldInfo f, Control editor)
        {
            // Writes an edit onto the shown asset. It skips guard-flag writes, a missing or remote
            // asset, and values equal to the stored one, so re-showing an unchanged value never
            // marks the photo dirty.
            void Changed(string value)
            {
                if (_syncingFields || _current is null || _current.IsRemote || f.Get(_current) == value) return;
                f.Set(_current, value);
                _current.IsMetadataDirty = true;
            }
            // A null Text counts as an empty string.
            if (editor is TextBox box) box.TextChanged += (_, _) => Changed(box.Text ?? "");
            else if (editor is IptcTagsField tags) tags.ValueChanged += () => Changed(tags.Value);
            // Leaving any editor saves, but only when the shown asset actually has unsaved
            // changes.
            editor.LostFocus += (_, _) => { if (_current is { IsMetadataDirty: true }) _ = _state.FlushDirtyMetadataAsync(); };
        }

        /// <summary>
        /// Shows the photo in focus (the current asset when selected, else the first selected one),
        /// loads its metadata once, and switches between the single and the batch form.
        /// </summary>
        public void SyncFields()
        {
            // The visibility handler in the constructor calls this again once the view is shown.
            if (!IsVisible) return;
            var cur = _state.CurrentAsset;
            // Example: if the current asset is selected, it is shown; otherwise the first selected
            // asset in the view; otherwise the current asset; otherwise the first asset in the
            // view. The result is null when the view is empty.
            _current = cur is { IsSelected: true } ? cur
                : _state.ViewAssets.FirstOrDefault(a => a.IsSelected) ?? cur ?? _state.ViewAssets.FirstOrDefault();
            SyncBatchGate();
            FileNameText.Text = _current?.Filename ?? "";
            // All editor writes below happen under the guard, so their change events don't reach
            // Changed.
            _syncingFields = true;
            foreach (var f in StandardIptcFields.All)
            {
                var v = _current is null ? "" : f.Get(_current);
                // Text is only written when it differs, and the box becomes read-only when there
                // is no asset or the asset is remote.
                if (ControlForField(f.Id) is TextBox box) { if (box.Text != v) box.Text = v; box.IsReadOnly = _current is null or { IsRemote: true }; }
                else if (ControlForField(f.Id) is IptcTagsField tags) tags.Value = v;
            }
            _syncingFields = false;
            SyncPickReject();
            EnsureCustomValuesLoaded(_current);
            SyncCustomFields();
            // Remote assets are never read here, and an asset whose metadata is already loaded is
            // not read again.
            if (_current is { MetadataLoaded: false, IsRemote: false } asset)
                _ = LoadAndResyncAsync(asset);
        }

        private async Task LoadAndResyncAsync(MediaAsset asset)
        {
            await MetadataService.ReadMetadataAsync(asset);
            // The form is re-synced only if the user is still on this asset, so a late read cannot
            // overwrite the form of another photo.
            if (ReferenceEquals(asset, _current) && asset.MetadataLoaded) SyncFields();
        }

        // A filmstrip press selects that photo alone.
        private void OnFilmstripPressed(object? sender, PointerPressedEventArgs e)
        {
            // The cell's DataContext is the asset it displays; a press on anything else is
            // ignored.
            if (sender is not Control { DataContext: MediaAsset asset }) return;
            _state.Select(asset);
            // The index is taken from the full Assets list, not from ViewAssets.
            _state.CurrentIndex = _state.Assets.IndexOf(asset);
            e.Handled = true;
        }
        // Items panel of the filmstrip: one horizontal row of cells.
        private static Panel BuildFilmstripItemsPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
        }

        // One filmstrip cell: a rounded tile holding the thumbnail, with a
        // selection ring and a press handler for picking the asset.
        private Control BuildFilmstripCell()
        {
            var cell = new Border
            {
                Width = 58,
                Height = 54,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                BorderThickness = new Thickness(2)
            };
            // Handled for both direct and bubbling routes, so a press on the thumbnail inside the
            // cell still reaches the handler.
            cell.AddHandler(InputElement.PointerPressedEvent, OnFilmstripPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The converter turns the asset's IsSelected flag into the ring brush.
            cell.Bind(Border.BorderBrushProperty, new Binding("IsSelected")
            {
                Converter = Converters.SelectionRing
            });
            cell.Bind(Border.BackgroundProperty, cell.GetResourceObservable("FtxFilmstripCellBg"));

            // DownOnly lets large thumbnails shrink to fit the cell but never enlarges small ones.
            var image = new Image
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly
            };
            image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            cell.Child = image;
            return cell;
        }
    }
}
