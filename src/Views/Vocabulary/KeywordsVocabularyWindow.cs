/*
 * A floating window for browsing a controlled keyword vocabulary held in the shared
 * VocabularyStore and applying a picked term either to the selected photo or to a caller-supplied
 * callback. RebuildAll lays out the frame (header, rule, status line, then either the loaded view
 * or an empty-state prompt), and RebuildContent refills only the scrolling area from the search
 * box: pinned and recent chips plus a collapsible tree when the query is blank, ranked hits
 * otherwise. Clicking a term focuses it, and RefreshPreview then shows its breadcrumb and the
 * keywords the current write policy would produce. Store changes re-run RebuildAll on the UI
 * thread, and the subscription is dropped when the window closes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalraVex.AppCore;
using JalraVex.Localization;
using JalraVex.Services.Vocabulary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalraVex.Views.Vocabulary;

public sealed partial class KeywordsVocabularyWindow : Window
{
    /// <summary>
    /// The one window opened through Open, reused on later calls and cleared when it closes;
    /// windows from OpenForSink are not tracked here, so several of them can coexist.
    /// </summary>
    private static KeywordsVocabularyWindow? _open;

    /// <summary>
    /// When set, picked terms are handed to this callback as a policy result instead of being
    /// written to a photo, and _target is not used.
    /// </summary>
    private readonly Action<VocabPolicy.Result>? _sink;
    /// <summary>
    /// Where ApplyToAssetAsync writes on a photo (keywords or supplemental categories); Open can
    /// change it on an already open window.
    /// </summary>
    private VocabularyStore.ApplyTarget _target;
    /// <summary>
    /// These four controls are created once and moved into each newly built header or loaded view,
    /// which is why RebuildAll detaches them first.
    /// </summary>
    private readonly TextBlock _targetChip;
    private readonly VocabularyStore _vocab;
    private readonly AppState _state;

    private readonly TextBox _query;
    private readonly StackPanel _content;
    private readonly TextBlock _status;
    private readonly DockPanel _root;

    /// <summary>
    /// Hosts from the latest RebuildAll; _previewHost stays null until a loaded view has been
    /// built, which RefreshPreview checks.
    /// </summary>
    private Control? _headerHost, _loadedHost, _emptyHost;
    private Border? _previewHost;
    /// <summary>
    /// Term shown in the preview dock and highlighted in search results; kept across content
    /// rebuilds.
    /// </summary>
    private VocabTerm? _focused;
    private bool _treeExpanded;
    /// <summary>
    /// Ids of tree nodes the user has opened, so expansion survives every RebuildContent.
    /// </summary>
    private readonly HashSet<int> _expandedNodes = [];

    private KeywordsVocabularyWindow(Action<VocabPolicy.Result>? sink)
    {
        // The store and app state are process-wide singletons, so every window instance reads and
        // changes the same vocabulary.
        _sink = sink;
        _vocab = VocabularyStore.Shared;
        _state = AppState.Shared;
        Title = Loc.T("Keywords Vocabulary");
        Width = 560; Height = 640; MinWidth = 420; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _targetChip = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        _query = new TextBox { Watermark = Loc.T("Search keywords"), FontSize = 13, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _query.TextChanged += OnQueryTextChanged;
        _content = new StackPanel { Spacing = 6, Margin = new Thickness(12, 10) };
        _status = new TextBlock { FontSize = 11, Margin = new Thickness(12, 6), Foreground = Dim(0xCC), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _root = new DockPanel();
        Content = _root;

        // Subscribed on the shared store; OnWindowClosed unsubscribes so a closed window is not
        // kept alive or rebuilt by later changes.
        _vocab.Changed += OnVocabChanged;
        Closed += OnWindowClosed;
        KeyDown += OnWindowKeyDown;
        // Builds the whole layout once up front; the header reads the store's state, so the frame
        // is right before the window is shown.
        RebuildAll();
    }

    /// <summary>
    /// A second call retargets and brings forward the existing window rather than opening another.
    /// </summary>
    public static void Open(Window owner, VocabularyStore.ApplyTarget target = VocabularyStore.ApplyTarget.Keywords)
    {
        if (_open is { } existing)
        {
            existing._target = target;
            existing.RefreshTargetChip();
            existing.Activate();
            return;
        }

        // The target is assigned after the constructor has already run RebuildAll.
        _open = new KeywordsVocabularyWindow(null) { _target = target };
        _open.Closed += (_, _) => _open = null;
        _open.Show(owner);
    }

    /// <summary>
    /// Each call makes an independent window that is not stored in _open; the chip is refreshed
    /// after the target is set so it shows the template label.
    /// </summary>
    public static void OpenForSink(Window owner, VocabularyStore.ApplyTarget target, Action<VocabPolicy.Result> sink)
    {
        var win = new KeywordsVocabularyWindow(sink) { _target = target };
        win.RefreshTargetChip();
        win.Show(owner);
    }

    /// <summary>
    /// Sink mode always reads as template; otherwise the label follows _target, with anything other
    /// than supplemental categories shown as keywords.
    /// </summary>
    private void RefreshTargetChip() => _targetChip.Text = _sink != null ? Loc.T("→ Template")
        : _target == VocabularyStore.ApplyTarget.SupplementalCategories ? Loc.T("→ Sup. Categories") : Loc.T("→ Keywords");

    /// <summary>
    /// Post queues RebuildAll on the UI thread whatever thread raised Changed, and defers it past
    /// the store's own update.
    /// </summary>
    private void OnVocabChanged() => Dispatcher.UIThread.Post(RebuildAll);

    // MARK: - ROOT STRUCTURE -------------------------------------------

    private static SolidColorBrush Dim(byte a) => new(Color.FromArgb(a, 0x80, 0x80, 0x80));

    /// <summary>
    /// One-pixel translucent grey divider.
    /// </summary>
    private static Avalonia.Controls.Control Hr() => new Rectangle { Height = 1, Fill = Dim(0x33) };

    /// <summary>
    /// A control can have only one parent, so the reused controls must be taken out of their old
    /// container before a rebuilt layout adds them again; each case handles one kind of parent.
    /// </summary>
    private static void Detach(Control c)
    {
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            case Decorator d when ReferenceEquals(d.Child, c): d.Child = null; break;
            case ContentControl cc when ReferenceEquals(cc.Content, c): cc.Content = null; break;
        }
    }

    private void RebuildAll()
    {
        // Clearing _root alone would leave these still attached inside the old header row, search
        // border and scroll viewer.
        Detach(_targetChip);
        Detach(_query);
        Detach(_content);
        _root.Children.Clear();

        _headerHost = BuildHeader();
        DockPanel.SetDock(_headerHost, Dock.Top);
        _root.Children.Add(_headerHost);

        var rule = Hr();
        DockPanel.SetDock(rule, Dock.Top);
        _root.Children.Add(rule);

        // Docked before the fill child because a DockPanel gives its last child the remaining
        // space; _status sits directly in _root, so the Clear above frees it.
        DockPanel.SetDock(_status, Dock.Bottom);
        _root.Children.Add(_status);

        // The un-docked host added last fills the middle of the window.
        if (_vocab.IsLoaded)
        {
            _loadedHost = BuildLoaded();
            _root.Children.Add(_loadedHost);
        }
        else
        {
            _emptyHost = BuildEmpty();
            _root.Children.Add(_emptyHost);
        }

        // Fills _content for the loaded view; in the empty state it only refreshes the preview.
        RebuildContent();
    }

    private Control BuildHeader()
    {
        // Falls back to a fixed blue below if the app defines no accent brush.
        Application.Current!.TryGetResource("FtxAccentBrush", null, out var accent);

        var stack = new StackPanel { Margin = new Thickness(12), Spacing = 8 };
        var row = new DockPanel();

        // IsCancel lets Escape activate Done as well as the window's own key handler.
        var done = new Button { Content = Loc.T("Done"), FontSize = 12, Padding = new Thickness(12, 4), IsCancel = true };
        done.Click += (_, _) => Close();
        DockPanel.SetDock(done, Dock.Right);
        row.Children.Add(done);

        // With a vocabulary loaded the import button becomes a menu offering add, replace and
        // remove; otherwise a single import replaces.
        if (_vocab.IsLoaded)
        {
            var btn = new Button { Content = Loc.T("⤓ Catalogs ▾"), FontSize = 12, Padding = new Thickness(10, 4), Margin = new Thickness(0, 0, 8, 0) };
            var flyout = new MenuFlyout();
            var add = new MenuItem { Header = Loc.T("Add catalog…") }; add.Click += async (_, _) => await ImportAsync(true);
            var rep = new MenuItem { Header = Loc.T("Replace all…") }; rep.Click += async (_, _) => await ImportAsync(false);
            var rem = new MenuItem { Header = Loc.T("Remove vocabulary") };
            // Focus is dropped because the focused term belonged to the cleared vocabulary.
            rem.Click += (_, _) => { _vocab.Clear(); _focused = null; SetStatus(Loc.T("Vocabulary removed")); };
            flyout.Items.Add(add); flyout.Items.Add(rep); flyout.Items.Add(new Separator()); flyout.Items.Add(rem);
            btn.Flyout = flyout;
            DockPanel.SetDock(btn, Dock.Right);
            row.Children.Add(btn);
        }
        else
        {
            var imp = new Button { Content = Loc.T("⤓ Import catalog…"), FontSize = 12, Padding = new Thickness(10, 4), Margin = new Thickness(0, 0, 8, 0) };
            imp.Click += async (_, _) => await ImportAsync(false);
            DockPanel.SetDock(imp, Dock.Right);
            row.Children.Add(imp);
        }

        _targetChip.Foreground = accent as IBrush ?? Brushes.DodgerBlue;
        RefreshTargetChip();

        row.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 7,
            Children =
            {
                new TextBlock { Text = "🏷", FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = Loc.T("Keywords Vocabulary"), FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                _targetChip
            }
        });
        stack.Children.Add(row);

        if (_vocab.IsLoaded)
        {
            var policyRow = new DockPanel();
            // Items follow enum declaration order, and the casts below treat each item's index as
            // the enum's numeric value, so the two must line up.
            var policy = new ComboBox { FontSize = 11, MinWidth = 170 };
            foreach (var m in Enum.GetValues<VocabPolicyMode>()) policy.Items.Add(VocabularyStore.Label(m));
            // Set before the handler is attached, so the initial selection does not write back to
            // the store.
            policy.SelectedIndex = (int)_vocab.PolicyMode;
            policy.SelectionChanged += (_, _) =>
            {
                // Index -1 means no selection and leaves the policy unchanged; content is rebuilt
                // in either case.
                if (policy.SelectedIndex >= 0) _vocab.PolicyMode = (VocabPolicyMode)policy.SelectedIndex;
                RebuildContent();
            };
            ToolTip.SetTip(policy, Loc.T("Write policy — how a picked term lands in IPTC keywords"));
            DockPanel.SetDock(policy, Dock.Right);
            policyRow.Children.Add(policy);

            // The catalog count is shown only when more than one catalog has been merged.
            var more = _vocab.CatalogCount > 1 ? Loc.T(" · {0} catalogs", _vocab.CatalogCount) : "";
            policyRow.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = _vocab.VocabularyName ?? Loc.T("Vocabulary"), FontSize = 13, FontWeight = FontWeight.Medium },
                    new TextBlock { Text = Loc.T("{0} terms", _vocab.TermCount) + more, FontSize = 13, Foreground = Dim(0x99) }
                }
            });
            stack.Children.Add(policyRow);
        }

        return stack;
    }

    private Control BuildEmpty()
    {
        var importBig = new Button { Content = Loc.T("⤓ Import catalog…"), FontSize = 13, Padding = new Thickness(14, 7), HorizontalAlignment = HorizontalAlignment.Center };
        importBig.Click += async (_, _) => await ImportAsync(false);

        var stack = new StackPanel { Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = "📖", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Dim(0x66) });
        stack.Children.Add(new TextBlock { Text = Loc.T("No vocabulary loaded"), FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Import a controlled-vocabulary catalog (.txt) exported from\nLightroom, Photo Mechanic, or the CVKC."),
            FontSize = 12, Foreground = Dim(0x99), TextAlignment = TextAlignment.Center
        });
        stack.Children.Add(importBig);
        return stack;
    }

    /// <summary>
    /// Stacks the search box at top and the hidden preview dock at bottom, leaving the scrolling
    /// term list to fill the space between.
    /// </summary>
    private Control BuildLoaded()
    {
        var doc = new DockPanel();

        // If the icon resource is missing, the cast yields null and the icon draws nothing.
        Application.Current!.TryGetResource("sf.magnifyingglass", null, out var magRes);
        var searchRow = new Border
        {
            Background = Dim(0x1A), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8),
            Margin = new Thickness(12, 10, 12, 0),
            Child = new DockPanel
            {
                Children =
                {
                    DockedLeft(new PathIcon { Data = (StreamGeometry?)magRes, Width = 12, Height = 12, Foreground = Dim(0x99), Margin = new Thickness(0, 0, 6, 0) }),
                    _query
                }
            }
        };
        DockPanel.SetDock(searchRow, Dock.Top);
        doc.Children.Add(searchRow);

        _previewHost = new Border { Background = Dim(0x14), IsVisible = false };
        DockPanel.SetDock(_previewHost, Dock.Bottom);
        doc.Children.Add(_previewHost);

        doc.Children.Add(new ScrollViewer { Content = _content });
        return doc;
    }

    private static Control DockedLeft(Control c) { DockPanel.SetDock(c, Dock.Left); return c; }

    // MARK: - CONTENT (working set / search results / tree) ------------

    private void RebuildContent()
    {
        // Nothing to list without a vocabulary; RefreshPreview then hides the dock or returns if
        // none was built.
        if (!_vocab.IsLoaded) { RefreshPreview(); return; }
        _content.Children.Clear();

        // A whitespace-only query counts as blank, but a non-blank query is passed to search
        // untrimmed.
        var q = _query.Text ?? "";
        if (q.Trim().Length == 0)
        {
            BuildWorkingSet();
            BuildTree();
        }
        else
        {
            BuildResults(q);
        }
        RefreshPreview();
    }

    /// <summary>
    /// Shows the store's pinned and recent terms as chips, or a hint when both lists are empty.
    /// </summary>
    private void BuildWorkingSet()
    {
        var pinned = _vocab.PinnedNodes;
        var recent = _vocab.RecentNodes;

        if (pinned.Count > 0) AddChipSection(Loc.T("PINNED"), pinned);
        if (recent.Count > 0) AddChipSection(Loc.T("RECENT"), recent);

        if (pinned.Count == 0 && recent.Count == 0)
            _content.Children.Add(new TextBlock
            {
                Text = Loc.T("Start typing to find keywords. Pin the ones you'll reuse — day 2 of an event starts with day 1's terms."),
                FontSize = 12, Foreground = Dim(0x99), TextWrapping = TextWrapping.Wrap
            });
    }

    /// <summary>
    /// Each chip applies its term on click; a right button press instead focuses it for the preview
    /// and marks the event handled so it goes no further.
    /// </summary>
    private void AddChipSection(string title, IReadOnlyList<VocabTerm> nodes)
    {
        _content.Children.Add(new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Dim(0x99) });
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var n in nodes)
        {
            var chip = new Button
            {
                Content = new TextBlock { Text = n.Term, FontSize = 12 },
                Padding = new Thickness(9, 4), Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(11)
            };
            // The tooltip shows the term's full path, joined with " › ".
            ToolTip.SetTip(chip, _vocab.Pack.Breadcrumb(n, " › ") + Loc.T(" — click to add, right-click to inspect"));
            chip.Click += async (_, _) => await ApplyAsync(n);
            chip.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(chip).Properties.IsRightButtonPressed) { _focused = n; RefreshPreview(); e.Handled = true; }
            };
            wrap.Children.Add(chip);
        }
        _content.Children.Add(wrap);
    }

    private void BuildResults(string q)
    {
        // Results are capped at 60.
        var hits = _vocab.Pack.Search(q, 60);
        if (hits.Count == 0)
        {
            _content.Children.Add(new TextBlock
            {
                Text = Loc.T("No match. It'll be kept as a free keyword if you type it into the IPTC field."),
                FontSize = 12, Foreground = Dim(0x99), TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        var deepOrange = new SolidColorBrush(Color.FromRgb(0xE5, 0x8B, 0x00));
        foreach (var node in hits)
        {
            // A synonym hit is shown under its resolved preferred term with the synonym in orange
            // beside it; the breadcrumb still follows the hit itself.
            var resolved = _vocab.Pack.Resolve(node);

            var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            title.Children.Add(new TextBlock { Text = resolved.Term, FontSize = 13, FontWeight = FontWeight.Medium });
            if (node.Flag == VocabFlag.Synonym)
                title.Children.Add(new TextBlock { Text = "‹ " + node.Term, FontSize = 11, Foreground = deepOrange, VerticalAlignment = VerticalAlignment.Center });

            var pin = new Button
            {
                Content = new TextBlock { Text = _vocab.IsPinned(resolved.Id) ? "📌" : "📍", FontSize = 12 },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4)
            };
            ToolTip.SetTip(pin, Loc.T("Pin to working set"));
            // Pins the resolved id, so pinning a synonym hit pins its preferred term; content is
            // rebuilt to update the pin glyph.
            pin.Click += (_, _) => { _vocab.TogglePin(resolved.Id); RebuildContent(); };

            var add = new Button
            {
                Content = new TextBlock { Text = Loc.T("Add"), FontSize = 11, FontWeight = FontWeight.SemiBold },
                Padding = new Thickness(10, 3),
                Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x84, 0xFF)), Foreground = Brushes.White,
                CornerRadius = new CornerRadius(6)
            };
            // Passes the hit as found, not the resolved term; ApplyAsync and the store decide what
            // is written.
            add.Click += async (_, _) => await ApplyAsync(node);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { pin, add } };

            var row = new DockPanel { Margin = new Thickness(0, 2) };
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            row.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    title,
                    new TextBlock { Text = _vocab.Pack.Breadcrumb(node, " › "), FontSize = 11, Foreground = Dim(0x99), TextTrimming = TextTrimming.CharacterEllipsis }
                }
            });

            var card = new Border
            {
                Child = row, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 4),
                Background = _focused?.Id == node.Id ? new SolidColorBrush(Color.FromArgb(0x1A, 0x0A, 0x84, 0xFF)) : Brushes.Transparent
            };
            // Content is rebuilt as well as the preview so the highlight moves to this card.
            card.PointerPressed += (_, _) => { _focused = node; RefreshPreview(); RebuildContent(); };
            _content.Children.Add(card);
        }
    }

    // MARK: - BROWSE TREE ----------------------------------------------

    private void BuildTree()
    {
        var toggle = new Button
        {
            Content = new TextBlock { Text = (_treeExpanded ? "▾ " : "▸ ") + Loc.T("☰ Browse tree"), FontSize = 13 },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(2)
        };
        toggle.Click += (_, _) => { _treeExpanded = !_treeExpanded; RebuildContent(); };
        _content.Children.Add(toggle);

        if (!_treeExpanded) return;
        var host = new StackPanel { Spacing = 1 };
        foreach (var root in _vocab.Pack.Roots) AddTreeNode(host, root, 0);
        _content.Children.Add(host);
    }

    /// <summary>
    /// Adds one indented row per node in pre-order, descending only into nodes whose ids are in
    /// _expandedNodes.
    /// </summary>
    private void AddTreeNode(StackPanel host, VocabTerm node, int depth)
    {
        // Synonyms are left out of the tree, so a node whose only children are synonyms gets no
        // expander.
        var children = _vocab.Pack.ChildrenOf(node.Id).Where(c => c.Flag != VocabFlag.Synonym).ToList();

        // Each level indents 14 pixels; depth 2 starts 28 pixels in.
        var row = new DockPanel { Margin = new Thickness(depth * 14, 0, 0, 0) };
        // Only writable terms get an Add button; the others are also dimmed below.
        if (node.IsWritable)
        {
            var add = new Button
            {
                Content = new TextBlock { Text = Loc.T("Add"), FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(0x4D, 0x9F, 0xFF)) },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 1)
            };
            add.Click += async (_, _) => await ApplyAsync(node);
            DockPanel.SetDock(add, Dock.Right);
            row.Children.Add(add);
        }

        var labels = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (children.Count > 0)
        {
            var toggle = new Button
            {
                Content = new TextBlock { Text = _expandedNodes.Contains(node.Id) ? "▾" : "▸", FontSize = 9, Foreground = Dim(0x99) },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(2), Width = 18
            };
            var id = node.Id;
            // Remove returns false when the id was absent, in which case it is added, so one click
            // toggles expansion.
            toggle.Click += (_, _) => { if (!_expandedNodes.Remove(id)) _expandedNodes.Add(id); RebuildContent(); };
            labels.Children.Add(toggle);
        }
        else
        {
            // An 18-pixel spacer, matching the toggle's width, keeps leaf terms aligned with their
            // siblings.
            labels.Children.Add(new Border { Width = 18 });
        }

        var term = new TextBlock { Text = node.Term, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        if (!node.IsWritable) term.Foreground = Dim(0x99);
        labels.Children.Add(term);
        if (node.Flag == VocabFlag.Excluded)
            labels.Children.Add(new TextBlock { Text = Loc.T("excluded"), FontSize = 9, Foreground = Dim(0x66), VerticalAlignment = VerticalAlignment.Center });

        row.Children.Add(labels);

        var rowCard = new Border { Child = row, Padding = new Thickness(2) };
        // Focuses the node for the preview without rebuilding, so tree rows show no highlight.
        rowCard.PointerPressed += (_, _) => { _focused = node; RefreshPreview(); };
        host.Children.Add(rowCard);

        if (_expandedNodes.Contains(node.Id))
            foreach (var child in children) AddTreeNode(host, child, depth + 1);
    }

    // MARK: - PREVIEW DOCK (bottom) ------------------------------------

    private void RefreshPreview()
    {
        // Null until BuildLoaded has run.
        if (_previewHost == null) return;

        var node = _focused;
        if (node == null || !_vocab.IsLoaded)
        {
            _previewHost.IsVisible = false;
            return;
        }

        // The preview is computed from the resolved term under the current policy, which may
        // return null.
        var resolved = _vocab.Pack.Resolve(node);
        var result = _vocab.Preview(resolved, _vocab.PolicyMode);

        var add = new Button
        {
            Content = new TextBlock { Text = _sink == null ? Loc.T("+ Add to photo") : Loc.T("+ Add to template"), FontSize = 11, FontWeight = FontWeight.SemiBold },
            Padding = new Thickness(10, 3),
            Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x84, 0xFF)), Foreground = Brushes.White,
            CornerRadius = new CornerRadius(6),
            IsEnabled = _sink != null || _state.Assets.Any(a => a.IsSelected)
        };
        // Applies the focused node as clicked, not its resolved form.
        add.Click += async (_, _) => await ApplyAsync(node);

        var head = new DockPanel();
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        head.Children.Add(new TextBlock { Text = _vocab.Pack.Breadcrumb(node, " › "), FontSize = 11, Foreground = Dim(0x99), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

        var stack = new StackPanel { Spacing = 6, Margin = new Thickness(12, 8), Children = { head } };
        // The list of keywords to be written is shown only when the store returned a result,
        // limited to two lines.
        if (result != null)
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("Writes: ") + string.Join(", ", result.Keywords),
                FontSize = 10, Foreground = Dim(0x99), TextWrapping = TextWrapping.Wrap, MaxLines = 2
            });

        _previewHost.Child = stack;
        _previewHost.IsVisible = true;
    }

    // MARK: - ACTIONS ---------------------------------------------------

    private async Task ImportAsync(bool additive)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Import keyword catalog"), AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Keyword catalog (.txt, .utf8)")) { Patterns = ["*.txt", "*.utf8"] },
                              new FilePickerFileType(Loc.T("All files")) { Patterns = ["*"] }]
        });
        // A cancelled picker or a file with no local path ends the import silently.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;

        try
        {
            var pack = _vocab.ImportLocalTxt(path, additive);
            // Reports "Added" only when this was an additive import and more than one catalog is
            // now loaded, otherwise "Loaded".
            var verb = additive && _vocab.CatalogCount > 1 ? Loc.T("Added") : Loc.T("Loaded");
            SetStatus(Loc.T("{0} {1} terms from {2} — {3} total", verb, pack.Terms.Count, System.IO.Path.GetFileName(path), _vocab.TermCount));
        }
        catch (Exception ex) { SetStatus(Loc.T("Import failed: ") + ex.Message); }
    }

    private async Task ApplyAsync(VocabTerm node)
    {
        // Callback mode: append to a caption/title template instead of
        // writing a photo. Selection is irrelevant to it.
        if (_sink != null)
        {
            // A null result from the store is reported as no vocabulary loaded.
            var r = _vocab.Apply(node);
            if (r != null) { _sink(r); SetStatus(Loc.T("Added to the template")); RebuildContent(); }
            else SetStatus(Loc.T("No vocabulary loaded"));
            return;
        }

        // Only the first selected asset is written to, even when several are selected.
        var asset = _state.Assets.FirstOrDefault(a => a.IsSelected);
        if (asset == null)
        {
            // With nothing selected, the status shows what would have been written, or nothing if
            // the preview returned null.
            var wouldWrite = _vocab.Preview(_vocab.Pack.Resolve(node), _vocab.PolicyMode)?.Keywords ?? [];
            SetStatus(Loc.T("Select a photo first — would write: ") + string.Join(", ", wouldWrite));
            return;
        }
        if (asset.IsRemote)
        {
            SetStatus(Loc.T("Remote DAM items are read-only — open a local photo"));
            return;
        }

        // The store returns the status text to show; content is rebuilt afterwards so the recent
        // and pinned chips reflect the write.
        SetStatus(await _vocab.ApplyToAssetAsync(node, asset, _target));
        RebuildContent();
    }

    /// <summary>
    /// An empty string hides the status line rather than leaving a blank row.
    /// </summary>
    private void SetStatus(string text) { _status.Text = text; _status.IsVisible = text.Length > 0; }

    /// <summary>
    /// Each keystroke rebuilds the list from scratch.
    /// </summary>
    private void OnQueryTextChanged(object? sender, TextChangedEventArgs e) => RebuildContent();

    private void OnWindowClosed(object? sender, EventArgs e) => _vocab.Changed -= OnVocabChanged;

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window even when focus is not on the Done button.
        if (e.Key == Key.Escape) Close();
    }
}
