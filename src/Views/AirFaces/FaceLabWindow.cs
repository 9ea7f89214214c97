using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Services.Faces;

namespace JalraVex.Views.AirFaces;

/// <summary>
/// Face Lab — focused per-photo recognition workstation. Header (title +
/// status chips + action buttons) on top, then a 2-pane board: work area on
/// the left with its own centered <see cref="FaceBBoxView"/>, fixed-width
/// navigator (folder roster strip above the face cards) on the right. Bound
/// to the same shared <see cref="FaceState.FaceClusters"/> collection the
/// ViewModel uses, so host mutations propagate live.
/// </summary>
public sealed class FaceLabWindow : Window
{
    private readonly AppState _state;
    private readonly FaceState _faces;
    private readonly FaceTagMappingConfig _mapping;
    private MediaAsset _asset;
    private readonly TextBlock _filename;
    private readonly TextBlock _chipFaces;
    private readonly TextBlock _chipConfirmed;
    private readonly TextBlock _chipIgnored;
    private readonly TextBlock _status;
    private readonly FaceBBoxView _bboxView;
    private readonly StackPanel _rosterStrip;
    private readonly StackPanel _cards;
    // Per-photo set of names already written to IPTC by Face Lab in this
    // session — prevents repeated AddName calls when the board is rebuilt
    // for an already-named photo.
    private readonly Dictionary<string, HashSet<string>> _writtenNames = new(StringComparer.OrdinalIgnoreCase);
    // Per-cluster card shells, keyed by cluster id. Used by the per-cluster
    // subscription wired in RebuildCards to repaint only the affected card
    // when the cluster's properties change.
    private readonly Dictionary<string, Border> _cardShells = new(StringComparer.Ordinal);
    // The per-cluster handlers of the current board, removed on every rebuild and on close.
    private readonly Dictionary<FaceCluster, PropertyChangedEventHandler> _cardHandlers = new();

    public FaceLabWindow(MediaAsset asset)
    {
        _state = AppState.Shared;
        _faces = FaceState.Shared;
        _mapping = FaceTagMappingConfig.Load();
        _asset = asset;
        _filename = new TextBlock { FontSize = 11, Foreground = Dim(153) };
        _chipFaces = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold };
        _chipConfirmed = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold };
        _chipIgnored = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold };
        _status = new TextBlock
        {
            FontSize = 11, Foreground = Dim(153), Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _status.Text = StatusText();
        _bboxView = new FaceBBoxView();
        // The bottom margin makes up for the roster ScrollViewer leaving its padding out of its height.
        _rosterStrip = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 16) };
        _cards = new StackPanel { Spacing = 10, Margin = new Thickness(12) };

        Title = Loc.T("Face Lab");
        Width = 1180; Height = 760;
        MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = BuildLayout();

        _faces.ClustersChanged += OnClustersChanged;
        _faces.RosterChanged += RebuildRoster;
        _faces.PropertyChanged += OnFacesPropertyChanged;
        Closed += OnWindowClosed;
        KeyDown += OnWindowKeyDown;
        ShowAsset(asset);
    }

    /// <summary>
    /// Switches the window to another photo. The photo path is the key for which clusters, faces
    /// and written names apply.
    /// </summary>
    public void ShowAsset(MediaAsset asset)
    {
        _asset = asset;
        _filename.Text = asset.Filename;
        _bboxView.Load(asset.FilePath);
        RebuildAll();
    }

    private static SolidColorBrush Dim(byte a) => new(Color.FromArgb(a, 128, 128, 128));

    private Control BuildLayout()
    {
        var board = new DockPanel();

        // Face Lab title icon and accent brush, looked up from the app
        // resources. The accent falls back to a plain blue.
        Application.Current!.TryGetResource("sf.person.crop.rectangle.stack", null, out var faceLabIconResource);
        // If the resource lookup fails, the cast yields null and the title icon is left empty
        // rather than throwing.
        var faceLabIcon = (Avalonia.Media.StreamGeometry)faceLabIconResource;
        Application.Current!.TryGetResource("FtxAccentBrush", null, out var faceLabAccentObj);
        // A missing or non-brush resource falls back to DodgerBlue.
        var faceLabAccent = faceLabAccentObj as IBrush ?? Brushes.DodgerBlue;

        // Header band ------------------------------------------------------
        var header = new DockPanel { Margin = new Thickness(14, 10) };

        var closeBtn = new Button { Content = "✕", FontSize = 12, Padding = new Thickness(9, 4) };
        closeBtn.Click += (_, _) => Close();
        DockPanel.SetDock(closeBtn, Dock.Right);
        header.Children.Add(closeBtn);

        // IPTC rules button — opens the modal rule editor that defines what
        // Confirm does with the name.
        var rulesBtn = new Button
        {
            Content = Loc.T("IPTC rules"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(10, 4),
            Margin = new Thickness(0, 0, 16, 0),
        };
        ToolTip.SetTip(rulesBtn, Loc.T("Define which IPTC fields receive the confirmed face names."));
        rulesBtn.Click += (_, _) =>
        {
            var rules = new FaceTagMappingEditorWindow(_mapping);
            rules.ShowDialog(this);
        };
        DockPanel.SetDock(rulesBtn, Dock.Right);
        header.Children.Add(rulesBtn);

        // Manual mark face — drag a rectangle around a face the auto-detector
        // missed (occluded faces, weird angles, etc).
        var markManualBtn = new Button
        {
            Content = Loc.T("Mark face manually"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(10, 4),
            Margin = new Thickness(0, 0, 8, 0),
        };
        ToolTip.SetTip(markManualBtn, Loc.T("Draw a box around a face the detector missed (3/4-turn, occluded, edge-cropped, etc)."));
        markManualBtn.Click += (_, _) =>
        {
            var marker = new ManualFaceMarkerWindow(_asset.FilePath, cluster =>
            {
                // Adds the manually drawn face to the shared collection. The notification then
                // triggers a posted RebuildAll, which picks the new face up.
                _faces.FaceClusters.Add(cluster);
                _faces.NotifyClustersChanged();
            });
            marker.ShowDialog(this);
        };
        DockPanel.SetDock(markManualBtn, Dock.Right);
        header.Children.Add(markManualBtn);

        // Capsule chip helper — foreground = tint, background = same tint at
        // ~12% opacity, rounded ends.
        Border Chip(Control inner, Color tint)
        {
            // The foreground is set on the inner control itself, so the text takes the tint
            // whatever its type.
            inner.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(tint));
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(31, tint.R, tint.G, tint.B)),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 3),
                Margin = new Thickness(3, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = inner,
            };
        }

        var chipStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        chipStack.Children.Add(Chip(_chipFaces,     Color.FromRgb(10, 132, 255)));
        chipStack.Children.Add(Chip(_chipConfirmed, Color.FromRgb(52, 199, 89)));
        chipStack.Children.Add(Chip(_chipIgnored,   Color.FromRgb(229, 57, 53)));
        DockPanel.SetDock(chipStack, Dock.Right);
        header.Children.Add(chipStack);

        // Header title icon — stays empty if the resource didn't resolve.
        var faceIconOrNull = faceLabIcon;
        var faceTitleIcon = new PathIcon
        {
            Data = faceIconOrNull!,
            Width = 17, Height = 17,
            Foreground = faceLabAccent,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var titleStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
        };
        titleStack.Children.Add(faceTitleIcon);
        titleStack.Children.Add(new StackPanel
        {
            Spacing = 1,
            Children =
            {
                new TextBlock { Text = Loc.T("Face Lab"), FontSize = 14, FontWeight = FontWeight.SemiBold },
                _filename,
            },
        });
        titleStack.Children.Add(_status);
        header.Children.Add(titleStack);
        DockPanel.SetDock(header, Dock.Top);
        board.Children.Add(header);

        var headerDivider = new Avalonia.Controls.Shapes.Rectangle { Height = 1, Fill = Dim(51) };
        DockPanel.SetDock(headerDivider, Dock.Top);
        board.Children.Add(headerDivider);

        // Face Lab roster strip — "{n} people named in this folder" caption +
        // wrapping rounded chips, one per roster name. Click a chip to add
        // that name to the current photo's IPTC. ✓-prefixed chips mirror
        // names already on the photo.
        var rosterBar = new ScrollViewer
        {
            Content = _rosterStrip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(12, 8),
        };
        var faceBar = new ScrollViewer { Content = _cards };

        // Board (2-pane pattern):
        // left = work area (face bbox), right = 380px face navigator
        //        with the roster strip above the face cards.
        // The navigator and divider dock right first, so the bbox fills
        // whatever is left on the left side.
        var navigator = new DockPanel { Width = 380 };
        DockPanel.SetDock(rosterBar, Dock.Top);
        navigator.Children.Add(rosterBar);
        var navDivider = new Avalonia.Controls.Shapes.Rectangle { Height = 1, Fill = Dim(51) };
        DockPanel.SetDock(navDivider, Dock.Top);
        navigator.Children.Add(navDivider);
        navigator.Children.Add(faceBar);
        DockPanel.SetDock(navigator, Dock.Right);
        board.Children.Add(navigator);

        var divider = new Avalonia.Controls.Shapes.Rectangle { Width = 1, Fill = Dim(51) };
        DockPanel.SetDock(divider, Dock.Right);
        board.Children.Add(divider);

        // Centered bbox in the remaining left area. Inset padding so the face
        // doesn't kiss the edges.
        var bboxWell = new Border { Padding = new Thickness(12), Child = _bboxView };
        // Added last and without a dock, so it fills the space that the right-docked navigator and
        // divider leave free.
        board.Children.Add(bboxWell);
        return board;
    }

    /// <summary>
    /// Fires whenever the shared cluster collection changes.
    /// </summary>
    private void OnClustersChanged()
    {
        // Post to the UI thread rather than rebuilding synchronously inside
        // the shared collection's change notification, so the control tree
        // is never torn down while that notification is still running.
        Dispatcher.UIThread.Post(RebuildAll);
    }

    /// <summary>
    /// Recomputes everything for the current asset: chips, boxes, card state, roster, cards and
    /// IPTC writes. It must run after ShowAsset has set _asset.
    /// </summary>
    private void RebuildAll()
    {
        // Clusters that have a face on this photo, and the faces they have
        // here. Matched by SourcePath.
        var photo = _asset.FilePath;
        var myClusters = _faces.FaceClusters
            .Where(c => c.Faces.Any(f => f.SourcePath == photo))
            .ToList();
        // Ignored clusters are kept in myClusters, so the chips and cards still show them, but
        // they are dropped here, so the box view never draws their faces.
        var facesHere = _faces.FaceClusters
            .Where(c => !c.IsIgnored)
            .SelectMany(c => c.Faces)
            .Where(f => f.SourcePath == photo)
            .ToList();

        // Header chips
        _chipFaces.Text     = myClusters.Count.ToString();
        _chipConfirmed.Text = myClusters.Count(c => c.IsConfirmed).ToString();
        _chipIgnored.Text   = myClusters.Count(c => c.IsIgnored).ToString();

        // Central bbox: push faces and invalidate so it redraws.
        _bboxView.Faces = facesHere;
        _bboxView.InvalidateVisual();

        // Navigator cards. Roster options for this folder let the user pick
        // an already-named person instead of typing.
        var roster = _faces.RosterFor(Path.GetDirectoryName(_asset.FilePath)).ToList();
        foreach (var c in myClusters)
        {
            // ActivePhotoPath is assigned before FaceOnActivePhoto is read and before
            // RefreshDerived runs, so both of them see this photo rather than the previous one.
            c.ActivePhotoPath = _asset.FilePath;
            c.RosterOptions = roster;
            // Counts the other faces on this photo whose detector box overlaps this face's padded
            // box. Example: faces A, B and C, where A's Bbox crosses B's TightBbox only, gives A a
            // count of 1. A cluster with no face here gets 0.
            c.NeighborContaminationCount = c.FaceOnActivePhoto is { } me
                ? facesHere.Count(o => o.Id != me.Id && me.Bbox.IntersectsWith(o.TightBbox))
                : 0;
            c.RefreshDerived();
        }
        RebuildRoster();
        RebuildCards(myClusters);

        // IPTC auto-write: confirmed clusters with a non-empty name → add to
        // the photo's IPTC. Dedups via _writtenNames, so re-firing per
        // rebuild is harmless.
        ApplyConfirmedNamesToIptc(myClusters);
    }

    /// <summary>
    /// Rebuild the roster strip atop Face Lab: "People named in this folder"
    /// caption + wrapping pills for every roster name. Clicking a pill adds
    /// that name to this photo's IPTC (Keywords + Categories).
    /// Names already on the photo show a ✓ and a soft blue tint and are
    /// disabled.
    /// </summary>
    private void RebuildRoster()
    {
        // Posted to the UI thread, which also defers the rebuild when we are
        // already on it.
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared inside the posted callback, so back-to-back posts each rebuild the strip
            // from scratch rather than appending to it.
            _rosterStrip.Children.Clear();
            var roster = _faces.RosterFor(Path.GetDirectoryName(_asset.FilePath)).ToList();
            var countPill = new TextBlock
            {
                Text = roster.Count.ToString(),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Dim(153),
            };
            DockPanel.SetDock(countPill, Dock.Right);
            var caption = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            caption.Children.Add(countPill);
            caption.Children.Add(new TextBlock
            {
                Text = Loc.T("People named in this folder"),
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = Dim(153),
            });
            _rosterStrip.Children.Add(caption);

            // With an empty roster, only the caption and a hint are shown, and the photo's
            // keywords are not read.
            if (roster.Count == 0)
            {
                _rosterStrip.Children.Add(new TextBlock
                {
                    Text = Loc.T("None yet — confirm a face below to add it here."),
                    FontSize = 10,
                    Foreground = Dim(128),
                });
                return;
            }

            var presentInIptc = NamesAlreadyOnPhoto();
            var pillPanel = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var n in roster)
            {
                var captured = n;
                // The lookup is case-insensitive, so "anna" on the photo marks the "Anna" pill as
                // present.
                var isOnPhoto = presentInIptc.Contains(captured);
                var pillText = new TextBlock
                {
                    Text = isOnPhoto ? "✓ " + captured : "+ " + captured,
                    FontSize = 10,
                    FontWeight = FontWeight.Medium,
                };
                var pill = new Button
                {
                    Content = pillText,
                    Padding = new Thickness(8, 3),
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(10),
                    IsEnabled = !isOnPhoto,
                };
                if (isOnPhoto)
                {
                    pillText.Foreground = new SolidColorBrush(Color.FromRgb(77, 159, 255));
                    pill.Background = new SolidColorBrush(Color.FromArgb(38, 10, 132, 255));
                }
                ToolTip.SetTip(pill, isOnPhoto
                    ? Loc.T("Already in this photo's IPTC")
                    : Loc.T("Add \"{0}\" to this photo's IPTC", captured));
                pill.Click += (_, _) => QuickAddRosterName(captured);
                pillPanel.Children.Add(pill);
            }
            _rosterStrip.Children.Add(pillPanel);
        });
    }

    /// <summary>
    /// Synthesize a confirmed cluster from a roster chip click and add it to
    /// the shared FaceClusters. The confirmed name is then written to IPTC on
    /// the next RebuildAll via ApplyConfirmedNamesToIptc, which tracks the
    /// names already written per photo, so the name is added once.
    /// </summary>
    private void QuickAddRosterName(string name)
    {
        // Synthesize a placeholder face/bbox at the origin — only the name
        // and the confirmed flag matter for the IPTC write.
        var dummyFace = new DetectedFace
        {
            SourcePath = _asset.FilePath,
            CropData = Array.Empty<byte>(),
            SourceImageData = Array.Empty<byte>(),
            SourceImageWidth = 0,
            SourceImageHeight = 0,
            FacePrint = new byte[2048],
            DetectionMethod = "roster_quick_add",
            TightBbox = SkiaSharp.SKRect.Empty,
            Bbox = SkiaSharp.SKRect.Empty,
        };
        // The id is "roster-quick-" plus the first 8 of the 32 hex digits of a new Guid. Example:
        // "roster-quick-3f9a1c07".
        var synthetic = new FaceCluster { Id = "roster-quick-" + Guid.NewGuid().ToString("N")[..8] };
        synthetic.Faces.Add(dummyFace);
        synthetic.IdentifiedName = name;
        synthetic.IsConfirmed = true;
        synthetic.IdentificationSource = "manual";
        _faces.FaceClusters.Add(synthetic);
        Console.WriteLine($"[FTX-Faces] FaceLab roster click: added \"{name}\" to {_asset.Filename}");
        // This notification leads, through OnClustersChanged, to RebuildAll. That rebuild finds
        // the synthetic cluster on this photo and writes the name through
        // ApplyConfirmedNamesToIptc.
        _faces.NotifyClustersChanged();
    }

    /// <summary>
    /// Names already in this photo's IPTC (Keywords + Categories tokenized
    /// the same way FaceIptcWriter does it). Used to highlight roster pills
    /// that are already on the photo so the user can see at a glance which
    /// people are pre-tagged and which they're still missing.
    /// </summary>
    private HashSet<string> NamesAlreadyOnPhoto()
    {
        // Names from Keywords and Categories are merged case-insensitively, so duplicates across
        // the two fields count once.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in FaceIptcWriter.SplitList(_asset.IptcKeywords)) present.Add(n);
        foreach (var n in FaceIptcWriter.SplitList(_asset.IptcSupplementalCategories)) present.Add(n);
        return present;
    }

    /// <summary>
    /// Walk confirmed clusters in this board and add any new name to this
    /// photo's IPTC via PeopleTagging. Idempotent across repaints — tracked
    /// per-photo in a HashSet so the same name is never re-written within
    /// the session.
    /// </summary>
    private void ApplyConfirmedNamesToIptc(List<FaceCluster> myClusters)
    {
        // Names are trimmed and collapsed case-insensitively, so "Anna" and " anna " lead to a
        // single AddName call. Clusters that are ignored, unconfirmed or unnamed never reach IPTC.
        var confirmed = myClusters
            .Where(c => !c.IsIgnored && c.IsConfirmed && !string.IsNullOrEmpty(c.IdentifiedName))
            .Select(c => c.IdentifiedName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no confirmed names there is nothing to write, and the roster rebuild below is
        // skipped.
        if (confirmed.Count == 0) return;

        // The per-photo set is created lazily the first time this photo has a confirmed name.
        // Paths are compared case-insensitively.
        if (!_writtenNames.TryGetValue(_asset.FilePath, out var prior))
            _writtenNames[_asset.FilePath] = prior = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Once a name is in this set it is not sent again for this photo for the rest of the
        // window's life, even if the photo's keywords change by some other route.
        foreach (var name in confirmed.Where(n => !prior.Contains(n)))
        {
            prior.Add(name);
            PeopleTagging.AddName(_asset, name);
        }
        // Rebuilds the roster so its pills are re-checked against the photo's keywords after the
        // write.
        RebuildRoster();
    }

    /// <summary>
    /// Rebuilds one card per cluster on this photo. With none, it shows a hint pointing to the
    /// roster strip instead.
    /// </summary>
    private void RebuildCards(List<FaceCluster> myClusters)
    {
        _cards.Children.Clear();
        // The shell map is cleared together with the cards. A handler from an earlier build whose
        // cluster is no longer on this photo then finds no shell and does nothing.
        _cardShells.Clear();
        UnhookCards();
        if (myClusters.Count == 0)
        {
            _cards.Children.Add(new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(24, 60),
                Children =
                {
                    new TextBlock
                    {
                        // The empty state says "detecting" while processing is still running, so
                        // it is not read as "no faces found".
                        Text = _faces.IsFaceProcessing ? Loc.T("Detecting faces…") : Loc.T("No faces detected on this photo"),
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = Loc.T("Click a name in the folder roster above to caption this photo without marking a face."),
                        FontSize = 11,
                        Foreground = Dim(153),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                    },
                },
            });
            return;
        }
        foreach (var cluster in myClusters)
        {
            var shell = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
            };
            _cardShells[cluster.Id] = shell;

            // Repaint only this card when the cluster changes, looking the
            // shell up by id so a rebuilt board repaints its current shell.
            PropertyChangedEventHandler handler = (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_cardShells.TryGetValue(cluster.Id, out var capturedShell))
                    FillCard(capturedShell, cluster);
            });
            cluster.PropertyChanged += handler;
            _cardHandlers[cluster] = handler;

            FillCard(shell, cluster);
            _cards.Children.Add(shell);
        }
    }

    /// <summary>
    /// Replaces the shell's whole child on every call. Controls inside the card, such as the name
    /// box, are therefore new instances after each repaint.
    /// </summary>
    private void FillCard(Border shell, FaceCluster c)
    {
        Border ChipB(string text, Color tint) => new()
        {
            Background = new SolidColorBrush(Color.FromArgb(31, tint.R, tint.G, tint.B)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 2), Margin = new Thickness(0, 0, 4, 0),
            Child = new TextBlock { Text = text, FontSize = 9, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(tint) },
        };

        shell.BorderBrush = c.CardBorderBrush;
        shell.Background = c.CardBackground;
        shell.Opacity = c.CardOpacity;

        var left = new StackPanel { Spacing = 8 };

        // Fixed-size face crop thumbnail; "?" when no crop is available.
        var crop = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = Dim(34),
        };
        // The thumbnail is a fixed 72×72 size. UniformToFill crops the image rather than
        // letterboxing it.
        crop.Child = c.DisplayCropBitmap is { } bitmap
            ? new Image { Source = bitmap, Stretch = Stretch.UniformToFill }
            : new TextBlock
            {
                Text = "?",
                FontSize = 22,
                Foreground = Dim(128),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

        var grey = Color.FromRgb(128, 128, 128);
        var chips = new WrapPanel { Orientation = Orientation.Horizontal };
        chips.Children.Add(ChipB(c.SourceChipText, Color.FromRgb(10, 132, 255)));
        var method = c.MethodChipText;
        // An empty method text produces no chip at all.
        if (method.Length > 0)
        {
            // Manual and roster-added faces get the lighter grey tint.
            chips.Children.Add(ChipB(
                method == "ROSTER_QUICK_ADD" ? "ROSTER" : method,
                method == "MANUAL" || method == "ROSTER_QUICK_ADD" ? grey : Color.FromRgb(96, 96, 96)));
        }
        if (c.HasConfidence)
            chips.Children.Add(ChipB(c.ConfidenceChipText, grey));
        chips.Children.Add(ChipB(c.PhotosChipText, grey));

        var info = new StackPanel { Spacing = 4 };
        info.Children.Add(chips);
        if (c.ModeSuggested || c.ModeConfirmed)
        {
            info.Children.Add(new TextBlock
            {
                Text = c.DisplayName,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        else if (c.ModeIgnored)
        {
            info.Children.Add(new TextBlock
            {
                Text = Loc.T("Skipped — won't be tagged"),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(179, 229, 57, 53)),
            });
        }
        else
        {
            info.Children.Add(BuildEditingBlock(c));
        }

        var top = new DockPanel();
        top.Children.Add(DockLeft(crop));
        top.Children.Add(info);
        left.Children.Add(top);
        left.Children.Add(BuildActionRow(c));
        left.Children.Add(BuildDiagnostics(c));
        shell.Child = left;
    }

    private static Control DockLeft(Control ctl)
    {
        DockPanel.SetDock(ctl, Dock.Left);
        ctl.Margin = new Thickness(0, 0, 10, 0);
        ctl.VerticalAlignment = VerticalAlignment.Top;
        return ctl;
    }

    /// <summary>
    /// Builds the name-entry area. What it shows depends on the correcting, hint, editing and empty
    /// modes of the cluster.
    /// </summary>
    private Control BuildEditingBlock(FaceCluster c)
    {
        var block = new StackPanel { Spacing = 4 };

        if (c.IsCorrecting)
        {
            block.Children.Add(new TextBlock
            {
                Text = c.ReplacingText,
                FontSize = 10,
                Foreground = Dim(153),
                TextDecorations = Avalonia.Media.TextDecorations.Strikethrough,
            });
        }

        if (c.ShowAwsHint)
        {
            // Separate "suggested by AWS" hint. Click to accept the
            // suggested name via the cluster's command.
            var hint = new Button
            {
                Padding = new Thickness(7, 3),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(31, 255, 159, 10)),
                Content = new TextBlock
                {
                    Text = "💡 " + c.AwsHintText,
                    FontSize = 10,
                    FontWeight = FontWeight.Medium,
                    Foreground = new SolidColorBrush(Color.FromRgb(229, 139, 0)),
                },
                Command = c.AcceptAwsHintCommand,
            };
            ToolTip.SetTip(hint, Loc.T("Tap to use this name. AWS often wrong for non-US celebs."));
            block.Children.Add(hint);
        }

        if (c.ModeEditing || c.ModeEmpty)
        {
            // Roster pills — names seen on other photos in this folder, so
            // the user can pick instead of retyping.
            if (c.ModeEmpty && c.HasRosterOptions)
            {
                var rosterWrap = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (var n in c.RosterOptions)
                {
                    var pill = new Button
                    {
                        Content = new TextBlock { Text = n, FontSize = 10, FontWeight = FontWeight.Medium },
                        Padding = new Thickness(7, 2),
                        Margin = new Thickness(0, 0, 4, 4),
                        CornerRadius = new CornerRadius(9),
                        Command = c.AssignFromRosterCommand,
                        CommandParameter = n,
                    };
                    rosterWrap.Children.Add(pill);
                }
                block.Children.Add(rosterWrap);
            }

            if (c.ModeEditing)
            {
                var box = new TextBox
                {
                    Watermark = Loc.T("Type name…"),
                    FontSize = 12,
                    Text = c.NameInput,
                    CaretIndex = c.NameInput.Length,
                };
                // A null Text is stored as "", so NameInput is never set to null from here.
                box.TextChanged += (_, _) => c.NameInput = box.Text ?? "";
                box.KeyDown += (_, e) =>
                {
                    // Enter saves only when CanSaveEdit allows it, which matches the enabled state
                    // of the Save button.
                    if (e.Key == Key.Enter && c.CanSaveEdit)
                        c.SaveEditCommand.Execute(null);
                };
                // Auto-focus on appear so the user can start typing immediately.
                box.AttachedToVisualTree += (_, _) => box.Focus();
                block.Children.Add(box);
            }
        }

        return block;
    }

    /// <summary>
    /// Builds exactly one button row for the card's mode, with the recheck button added on top of
    /// whichever row applies.
    /// </summary>
    private Control BuildActionRow(FaceCluster c)
    {
        var row = new StackPanel { Spacing = 6 };

        var greenConfirm = Color.FromRgb(40, 167, 69);

        if (c.ModeSuggested)
        {
            // Yes, correct (left, tinted green) | Fix | Skip
            var confirmBtn = Btn(Loc.T("✓ Yes, correct"), c.ConfirmNameCommand, prominent: true, tint: greenConfirm);
            confirmBtn.HorizontalAlignment = HorizontalAlignment.Stretch;

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            Grid.SetColumn(confirmBtn, 0);
            var fix  = Btn(Loc.T("Fix"),  c.EnterEditCommand); Grid.SetColumn(fix, 1);  fix.Margin = new Thickness(6, 0, 0, 0);
            var skip = Btn(Loc.T("Skip"), c.SkipCommand);       Grid.SetColumn(skip, 2); skip.Margin = new Thickness(6, 0, 0, 0);
            grid.Children.Add(confirmBtn);
            grid.Children.Add(fix);
            grid.Children.Add(skip);
            row.Children.Add(grid);
        }
        else if (c.ModeConfirmed)
        {
            // ✓ Confirmed | Save to Pilot | Fix (right edge)
            var grid = new DockPanel();
            var fix = Btn(Loc.T("Fix"), c.EnterEditCommand);
            fix.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(fix, Dock.Right);

            // "Save to Pilot" — explicit one-shot upsert of this confirmed
            // cluster.
            var saveToPilot = Btn(Loc.T("Save to Pilot"), c.SaveToPilotCommand);
            ToolTip.SetTip(saveToPilot, Loc.T("Persist this confirmed cluster to Pilot now (creates/updates the person + prototype)."));
            DockPanel.SetDock(saveToPilot, Dock.Right);

            grid.Children.Add(fix);
            grid.Children.Add(saveToPilot);
            grid.Children.Add(new TextBlock
            {
                Text = Loc.T("✓ Confirmed"),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(greenConfirm),
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(grid);
        }
        else if (c.ModeEditing)
        {
            // Save/Update (left, prominent green) | Cancel
            var save = Btn(c.SaveEditLabel, c.SaveEditCommand, prominent: true, tint: greenConfirm);
            // The button is disabled from CanSaveEdit as it was when the card was built. It is
            // refreshed only when the card is filled again.
            save.IsEnabled = c.CanSaveEdit;
            save.HorizontalAlignment = HorizontalAlignment.Stretch;

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(save, 0);
            var cancel = Btn(Loc.T("Cancel"), c.CancelEditCommand); Grid.SetColumn(cancel, 1); cancel.Margin = new Thickness(6, 0, 0, 0);
            grid.Children.Add(save);
            grid.Children.Add(cancel);
            row.Children.Add(grid);
        }
        else if (c.ModeEmpty)
        {
            // Name this face (left, prominent blue) | Skip
            var nameBtn = Btn(Loc.T("✎ Name this face"), c.BeginNamingCommand,
                              prominent: true, tint: Color.FromRgb(10, 132, 255));
            nameBtn.HorizontalAlignment = HorizontalAlignment.Stretch;

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(nameBtn, 0);
            var skip = Btn(Loc.T("Skip"), c.SkipCommand); Grid.SetColumn(skip, 1); skip.Margin = new Thickness(6, 0, 0, 0);
            grid.Children.Add(nameBtn);
            grid.Children.Add(skip);
            row.Children.Add(grid);
        }
        else if (c.ModeIgnored)
        {
            var restore = Btn(Loc.T("↩ Restore"), c.RestoreCommand);
            restore.HorizontalAlignment = HorizontalAlignment.Right;
            row.Children.Add(restore);
        }

        // Recheck button — independent of the card mode; shown whenever the
        // cluster allows a recheck of its face crop.
        if (c.ShowRecheck)
        {
            // While a recheck is running, the label switches to the ⟳ glyph and the button is
            // disabled, so a second request cannot be started.
            var recheck = Btn(c.IsRechecking ? "⟳ " + c.RecheckLabel : "☁ " + c.RecheckLabel, c.RecheckCommand);
            recheck.IsEnabled = !c.IsRechecking;
            recheck.HorizontalAlignment = HorizontalAlignment.Stretch;
            ToolTip.SetTip(recheck, Loc.T("Sends this face's crop to Pilot: local DB first (free), then AWS Rekognize-Celebrities on miss (~$0.001)."));
            row.Children.Add(recheck);
        }

        return row;
    }

    /// <summary>
    /// Builds the diagnostics section. The body is built only while ShowDiagnostics is set, and
    /// toggling it goes through the cluster's command.
    /// </summary>
    private Control BuildDiagnostics(FaceCluster c)
    {
        var wrap = new StackPanel { Spacing = 4 };

        // Toggle row: chevron + Diagnostics label + contamination badge.
        var toggleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var toggle = new Button
        {
            Content = new TextBlock
            {
                Text = (c.ShowDiagnostics ? "▾ " : "▸ ") + Loc.T("Diagnostics"),
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                Foreground = Dim(153),
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            Command = c.ToggleDiagnosticsCommand,
        };
        toggleRow.Children.Add(toggle);
        if (c.ShowContamination)
        {
            toggleRow.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(31, 229, 57, 53)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 2),
                Child = new TextBlock
                {
                    Text = "⚠ " + c.ContaminationText,
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53)),
                },
            });
        }
        wrap.Children.Add(toggleRow);

        // Expanded body — debug rows read off the cluster's diagnostic
        // properties.
        if (c.ShowDiagnostics)
        {
            var rows = new StackPanel { Spacing = 3 };
            void Row(string label, string value, Color? color = null)
            {
                var line = new DockPanel();
                // The label is docked left with a fixed width, so the values
                // line up in a tidy column.
                var labelText = new TextBlock
                {
                    Text = label,
                    FontSize = 9,
                    FontWeight = FontWeight.Medium,
                    Foreground = Dim(153),
                    Width = 140,
                };
                line.Children.Add(DockLeftFixed(labelText));
                line.Children.Add(new TextBlock
                {
                    Text = value,
                    FontSize = 9,
                    FontFamily = new FontFamily("Menlo,Consolas,monospace"),
                    Foreground = color is { } col ? new SolidColorBrush(col) : Dim(204),
                });
                rows.Children.Add(line);
            }

            Row(Loc.T("Source img"),          c.DiagSourceSize);
            Row(Loc.T("Detector"),            c.DiagDetector);
            Row(Loc.T("Tight bbox (detector)"), c.DiagTightBbox, Color.FromRgb(229, 57, 53));
            Row(Loc.T("Padded crop (sent)"),  c.DiagPaddedBbox, Color.FromRgb(255, 159, 10));
            Row(Loc.T("Crop JPEG size"),      c.DiagCropSize);
            Row(Loc.T("Source JPEG (sent)"),  c.DiagSourceJpegSize);
            Row(Loc.T("Pilot person_id"),     c.DiagPersonId);
            Row(Loc.T("Match source"),        c.DiagMatchSource);
            Row(Loc.T("Confidence"),          c.DiagConfidence);
            Row(Loc.T("AWS guess (below thresh)"), c.DiagAwsGuess, Color.FromRgb(255, 159, 10));

            // Reveal button writes the face's crop JPEG to a stable temp path
            // and reveals it in the file manager so the user can share it
            // for remote debugging.
            var reveal = new Button
            {
                Content = new TextBlock { Text = Loc.T("Reveal crop in Finder"), FontSize = 10 },
                Padding = new Thickness(8, 3),
            };
            // For a cluster with no face on this photo, the crop is null and the click does
            // nothing.
            reveal.Click += (_, _) => RevealBytes(c.FaceOnActivePhoto?.CropData, "crop");
            rows.Children.Add(reveal);

            wrap.Children.Add(new Border
            {
                Background = Dim(20),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8),
                Child = rows,
            });
        }

        return wrap;
    }

    /// <summary>
    /// Docks the control left without the margin and alignment that DockLeft applies.
    /// </summary>
    private static Control DockLeftFixed(Control ctl)
    {
        DockPanel.SetDock(ctl, Dock.Left);
        return ctl;
    }

    /// <summary>Writes the bytes to a stable temp path under the user's cache folder
    /// (FTX-FaceLab) and reveals it in Finder / Explorer so the user can share it
    /// for remote debugging.</summary>
    private void RevealBytes(byte[]? bytes, string kind)
    {
        // Null or empty bytes return silently, with no file written and nothing revealed.
        if (bytes == null || bytes.Length == 0) return;
        try
        {
            var stable = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.InternetCache),
                "FTX-FaceLab");
            Directory.CreateDirectory(stable);
            // The file name only has a resolution of seconds. Two reveals of the same kind within
            // the same second, or at the same clock time on different days, write to the same
            // file.
            var out_ = Path.Combine(stable, $"{kind}-{DateTime.Now:HHmmss}.jpg");
            File.WriteAllBytes(out_, bytes);
            // macOS Finder reveal: "open -R <path>" — selects the file in Finder.
            // On Windows: explorer /select,path. Ignored on other platforms.
            if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("/usr/bin/open", new[] { "-R", out_ });
            else if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{out_}\""));
        }
        catch (Exception ex)
        {
            // Failures in creating the folder, writing the file or starting the process are logged
            // and swallowed, so the window keeps running.
            Console.WriteLine($"[FTX-Faces] reveal failed: {ex.Message}");
        }
    }

    private void OnFacesPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Status updates are posted because FaceState may raise the event off the UI thread.
        if (e.PropertyName == nameof(FaceState.FaceStatusMessage))
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _status.Text = StatusText());
        // Once the flag is latched the banner stays, since every later identify fails the same way.
        if (e.PropertyName == nameof(FaceState.FacialRecognitionNotActive) && _faces.FacialRecognitionNotActive)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _status.Text = StatusText());
    }

    private string StatusText() => _faces.FacialRecognitionNotActive
        ? Loc.T("Facial Recognition package not active on this company — ask your Pilot admin")
        : _faces.FaceStatusMessage ?? "";

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Unsubscribes from the shared FaceState so the closed window stops rebuilding on its
        // events.
        _faces.ClustersChanged -= OnClustersChanged;
        _faces.RosterChanged -= RebuildRoster;
        _faces.PropertyChanged -= OnFacesPropertyChanged;
        UnhookCards();
    }

    private void UnhookCards()
    {
        foreach (var (cluster, handler) in _cardHandlers) cluster.PropertyChanged -= handler;
        _cardHandlers.Clear();
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window.
        if (e.Key == Key.Escape) Close();
    }

    // ---------------------------------------------------------------
    // Helper builders
    // ---------------------------------------------------------------

    internal static Button Btn(string text, System.Windows.Input.ICommand? cmd, bool prominent = false, Color? tint = null)
    {
        var b = new Button
        {
            Padding = new Thickness(10, 5),
            HorizontalContentAlignment = HorizontalAlignment.Center, Command = cmd,
            Content = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
        };
        // The tint is applied only to prominent buttons. A tint without prominent: true is
        // ignored.
        if (prominent && tint is Color t) { b.Background = new SolidColorBrush(t); b.Foreground = Brushes.White; }
        return b;
    }
}
