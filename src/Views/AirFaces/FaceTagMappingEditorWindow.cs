/*
 * Builds a settings window whose controls edit a FaceTagMappingConfig in place. Each checkbox,
 * template box and the only-if-empty option writes its value into cfg through a setter delegate
 * and calls cfg.Save at once, so nothing is pending and Done or Escape simply close the window.
 * Local helpers build the rows and read the current values from cfg only once, when the window is
 * constructed. Reset restores the config defaults, saves and closes the window; it does not
 * refresh the rows. The content is a scrolling stack of sections above a Done button docked to the
 * bottom.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using JalraVex.Services.Faces;
using JalraVex.Localization;

namespace JalraVex.Views.AirFaces;

/// <summary>
/// AIR2-39 — Mapping editor in plain language. Each row is a *where*
/// (which IPTC tag?) with an optional template, plus a *condition*
/// (only if empty?) that applies to all of them.
/// </summary>
public sealed class FaceTagMappingEditorWindow : Window
{
    /// <summary>
    /// cfg is captured by every handler below and changed directly, with a Save after each change.
    /// </summary>
    public FaceTagMappingEditorWindow(FaceTagMappingConfig cfg)
    {
        Title = Loc.T("Face-Tag schemes (IPTC / XMP / Headline)");
        Width = 560;
        Height = 660;
        MinWidth = 520; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var tertiary  = new SolidColorBrush(Color.FromRgb(142, 142, 147));
        var secondary = new SolidColorBrush(Color.FromRgb(174, 174, 178));
        var stack = new StackPanel { Spacing = 10 };

        Control Hr() => new Avalonia.Controls.Shapes.Rectangle {
            Height = 1, Fill = new SolidColorBrush(Color.FromArgb(51, 128, 128, 128))
        };

        // Helper: section header
        Control SectionHeader(string text) => new TextBlock
        {
            Text = text, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = tertiary,
        };

        // Helper: checkbox row with caption
        Control SingleSchemeRow(string label, string caption,
                                Func<bool> get, Action<bool> set)
        {
            // The checkbox reads get() once at creation, so a later change to cfg made elsewhere
            // does not show here.
            var cb = new CheckBox { IsChecked = get() };
            cb.Content = new StackPanel
            {
                Spacing = 1,
                Children =
                {
                    new TextBlock { Text = label, FontSize = 12 },
                    new TextBlock { Text = caption, FontSize = 10, Foreground = secondary,
                                     TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                },
            };
            // Each toggle writes through set and persists straight away. IsChecked is nullable, so
            // only an explicit true counts as enabled.
            cb.IsCheckedChanged += (_, _) =>
            {
                set(cb.IsChecked == true);
                cfg.Save();
            };
            return cb;
        }

        // Helper: scheme row with optional template textbox
        void AddSchemeRow(string label,
                          Func<bool> get, Action<bool> set,
                          Func<string> getT, Action<string> setT)
        {
            var cb = new CheckBox
            {
                Content = new TextBlock { Text = label, FontSize = 12 },
                IsChecked = get(),
            };
            // The template box is enabled only while its row's checkbox is on. This holds both at
            // creation and on every toggle, so a template can be edited only for an enabled row.
            var box = new TextBox
            {
                Text = getT(), FontSize = 11,
                FontFamily = new Avalonia.Media.FontFamily("Menlo,Consolas,monospace"),
                Watermark = Loc.T("Template (e.g. Pictured: {names})"),
                IsEnabled = get(),
            };
            cb.IsCheckedChanged += (_, _) =>
            {
                set(cb.IsChecked == true);
                box.IsEnabled = cb.IsChecked == true;
                cfg.Save();
            };
            // Saves on every keystroke, and a null Text is stored as an empty string.
            box.TextChanged += (_, _) =>
            {
                setT(box.Text ?? "");
                cfg.Save();
            };
            // Unlike SingleSchemeRow, this helper adds its row to stack itself, so the order of
            // the calls sets the display order.
            stack.Children.Add(new StackPanel
            {
                Spacing = 4,
                Children = { cb, box },
            });
        }

        // ── WRITE TO TAGS ───────────────────────────────────────────────
        stack.Children.Add(SectionHeader(Loc.T("WRITE TO TAGS")));
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Pick one or more IPTC fields for names, captions, and instructions. Each is written only when its row is enabled below."),
            FontSize = 10, Foreground = tertiary, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });

        // One row per tag, with the per-tag template tucked inline.
        stack.Children.Add(SingleSchemeRow(
                Loc.T("IPTC Supplemental Categories"),
                Loc.T("Lowercase person names. Preserves capitalisation. Digikam's default name tag."),
                () => cfg.WriteToSupplementalCategories,
                v => cfg.WriteToSupplementalCategories = v));
        stack.Children.Add(SingleSchemeRow(
                Loc.T("IPTC Keywords"),
                Loc.T("Lowercase person names. Industry-standard Keywords tag (the one you see in Adobe Bridge / Lightroom 'Keywords' panel). AIR2-48: picking this also clears Supplemental Categories on write."),
                () => cfg.WriteToKeywords,
                v => cfg.WriteToKeywords = v));
        // Title, Headline, Caption and Special Instructions each pair an on/off flag with a
        // template property of their own on cfg.
        AddSchemeRow(
                Loc.T("Title"),
                () => cfg.WriteToTitle,
                v => cfg.WriteToTitle = v,
                () => cfg.TitleTemplate,
                v => cfg.TitleTemplate = v);
        AddSchemeRow(
                Loc.T("Headline"),
                () => cfg.WriteToHeadline,
                v => cfg.WriteToHeadline = v,
                () => cfg.HeadlineTemplate,
                v => cfg.HeadlineTemplate = v);
        AddSchemeRow(
                Loc.T("Caption"),
                () => cfg.WriteToCaption,
                v => cfg.WriteToCaption = v,
                () => cfg.CaptionTemplate,
                v => cfg.CaptionTemplate = v);
        AddSchemeRow(
                Loc.T("Special Instructions"),
                () => cfg.WriteToSpecialInstructions,
                v => cfg.WriteToSpecialInstructions = v,
                () => cfg.SpecialInstructionsTemplate,
                v => cfg.SpecialInstructionsTemplate = v);

        stack.Children.Add(Hr());

        // ── WHEN ────────────────────────────────────────────────────────
        stack.Children.Add(SectionHeader(Loc.T("WHEN")));
        // A single option that sits apart from the per-tag rows above and is stored as
        // cfg.OnlyIfEmpty.
        var onlyEmptyCb = new CheckBox
        {
            Content = new StackPanel
            {
                Spacing = 1,
                Children =
                {
                    new TextBlock { Text = Loc.T("Only if empty"), FontSize = 12 },
                    new TextBlock { Text = Loc.T("Skip filling a field that already has data — keeps your existing captions intact."),
                                     FontSize = 10, Foreground = secondary,
                                     TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                },
            },
            IsChecked = cfg.OnlyIfEmpty,
        };
        onlyEmptyCb.IsCheckedChanged += (_, _) =>
        {
            cfg.OnlyIfEmpty = onlyEmptyCb.IsChecked == true; cfg.Save();
        };
        stack.Children.Add(onlyEmptyCb);

        stack.Children.Add(Hr());

        var resetBtn = new Button
        {
            Content = Loc.T("Reset all to defaults"),
            FontSize = 11, Padding = new Avalonia.Thickness(14, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        resetBtn.Click += (_, _) =>
        {
            // Closing here, instead of refreshing, matters because every control was initialised
            // from cfg only once and would otherwise still show the values from before the reset.
            cfg.ResetToDefaults(); cfg.Save(); Close();
        };
        stack.Children.Add(resetBtn);

        var doneBtn = new Button
        {
            Content = Loc.T("Done"),
            FontSize = 11, Padding = new Avalonia.Thickness(14, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            IsDefault = true,
        };
        // Done only closes the window, because every edit was already saved when it was made.
        doneBtn.Click += (_, _) => Close();

        // The Done button is docked to the bottom before the scroll viewer is added. The scroll
        // viewer is the last child, so the DockPanel gives it all the remaining space.
        var rootDock = new DockPanel { Margin = new Avalonia.Thickness(14, 10) };
        Avalonia.Controls.DockPanel.SetDock(doneBtn, Avalonia.Controls.Dock.Bottom);
        rootDock.Children.Add(doneBtn);
        rootDock.Children.Add(new Avalonia.Controls.ScrollViewer
        {
            Content = stack,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });

        var rootOuter = new DockPanel();
        Avalonia.Controls.DockPanel.SetDock(rootDock, Avalonia.Controls.Dock.Top);
        rootOuter.Children.Add(rootDock);
        Avalonia.Controls.DockPanel.SetDock(rootDock, Avalonia.Controls.Dock.Bottom);
        Content = rootOuter;

        // Escape closes the window the same way Done does.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) Close();
        };
    }
}
