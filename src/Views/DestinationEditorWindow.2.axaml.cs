/*
 * Builds the destination editor's entire control tree in code rather than from markup.
 * InitializeLayout creates one NameScope, builds a stack of section cards (general, folder, FTP,
 * pilot, media-type panes, template, rename, subfolder) inside a scroll area above a fixed footer,
 * and registers every control it names in that scope. The small static helpers each return the
 * element they were given, so naming, resource binding, translation and grid placement can be
 * chained and nested inside object initializers. The scope is attached to the window and completed
 * only after every control is built and registered, so all Named calls must happen before that
 * final step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using JalraVex.Localization;
using JalraVex.Models;
using JalraVex.Rename;
using JalraVex.Services;
using System.IO;

namespace JalraVex.Views
{
    /// <summary>
    /// Editor window for a single destination.
    /// </summary>
    public partial class DestinationEditorWindow : Window
    {
        private void InitializeLayout()
        {
            // Every Named call below registers into this one scope, so controls can later be found
            // by the names given here once the scope is attached to the window.
            var scope = new NameScope();

            Title = "Destination";
            Width = 600;
            Height = 780;
            MinHeight = 720;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The background is bound as a dynamic resource rather than read once, so a change to
            // the resource under that key is picked up by the live window.
            Res(this, TemplatedControl.BackgroundProperty, "FtxWindowBgBrush");

            // Footer with Cancel / Save
            var cancelButton = Named(scope, new Button { Padding = new Thickness(14, 6) }, "CancelButton");
            // The Cancel and Save buttons dock to opposite edges of a DockPanel whose
            // LastChildFill is false, so Save keeps its own width at the right instead of
            // stretching across the space left after Cancel.
            DockPanel.SetDock(cancelButton, Dock.Left);
            Tr(cancelButton, ContentControl.ContentProperty, "Cancel");

            var saveButton = Named(scope, new Button
            {
                Content = "Save",
                Padding = new Thickness(20, 6),
                Foreground = Brushes.White,
                CornerRadius = new CornerRadius(6),
            }, "SaveButton");
            DockPanel.SetDock(saveButton, Dock.Right);
            Res(saveButton, TemplatedControl.BackgroundProperty, "FtxAccentBrush");

            var footer = new Border
            {
                Padding = new Thickness(20, 10),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new DockPanel { LastChildFill = false, Children = { cancelButton, saveButton } },
            };
            // The footer is the first child of the outer DockPanel and docks to the bottom, so it
            // claims a fixed strip and the ScrollViewer added after it fills the rest as the
            // panel's last child.
            DockPanel.SetDock(footer, Dock.Bottom);
            Res(footer, Border.BorderBrushProperty, "FtxDividerBrush");

            // General
            var nameLabel = Secondary(Tr(new TextBlock
            {
                FontSize = 11,
                Width = 50,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            }, TextBlock.TextProperty, "Name"));
            // The label's Width of 50 plus its right margin of 8 gives 58, which is the same left
            // margin the type chips row uses, so the chips line up under the start of the name
            // box.
            DockPanel.SetDock(nameLabel, Dock.Left);

            var nameBox = Named(scope, new TextBox { Classes = { "iptc" }, Margin = new Thickness(0) }, "FName");
            Tr(nameBox, TextBox.WatermarkProperty, "My Destination");

            var typeChips = Named(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(58, 0, 0, 0),
            }, "TypeChips");

            var generalCard = SectionCard(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    SectionTitle("GENERAL"),
                    new DockPanel { Children = { nameLabel, nameBox } },
                    typeChips,
                },
            });

            // Local folder
            var chooseFolderButton = Named(scope, new Button
            {
                Padding = new Thickness(10, 4),
                Margin = new Thickness(8, 0, 0, 0),
            }, "ChooseFolderButton");
            DockPanel.SetDock(chooseFolderButton, Dock.Right);
            Tr(chooseFolderButton, ContentControl.ContentProperty, "Choose…");

            // The icon's geometry is looked up by key from the window's resources; the size of 13
            // sets both width and height.
            var folderIcon = Icon("sf.folder.fill", 13);
            folderIcon.VerticalAlignment = VerticalAlignment.Center;
            Res(folderIcon, TemplatedControl.ForegroundProperty, "FtxAccentBrush");

            var folderLabel = Secondary(Named(scope, new TextBlock
            {
                Text = "No folder selected",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, "FFolderLabel"));

            // The whole folder card is registered under a name, like the FTP and pilot cards
            // below, so it can be looked up and switched as a unit.
            var folderSection = Named(scope, SectionCard(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    SectionTitle("FOLDER"),
                    new DockPanel
                    {
                        Children =
                        {
                            chooseFolderButton,
                            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { folderIcon, folderLabel } },
                        },
                    },
                },
            }), "FolderSection");

            // FTP connection
            var sftpCheck = Named(scope, new CheckBox { FontSize = 11 }, "FSftp");
            // The SFTP checkbox docks right before the title is added, so the title takes the
            // remaining width on the left of the same row.
            DockPanel.SetDock(sftpCheck, Dock.Right);
            Tr(sftpCheck, ContentControl.ContentProperty, "SFTP");

            var ftpTitle = SectionTitle("FTP CONNECTION");
            ftpTitle.VerticalAlignment = VerticalAlignment.Center;

            // Columns are label (50), host (star, takes the leftover width), port label (40) and
            // port box (64). The User, Pass and Path boxes start in column 1 and span 3, so each
            // is as wide as the host box, port label and port box together.
            var ftpGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("50,*,40,64"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                Margin = new Thickness(0, 2, 0, 0),
                Children =
                {
                    GridLabel("Host", 0, 0),
                    Cell(Named(scope, new TextBox { Classes = { "iptc" }, Watermark = "ftp.example.com" }, "FHost"), 0, 1),
                    GridLabel("Port", 0, 2),
                    Cell(Named(scope, new TextBox { Classes = { "iptc" }, Text = "21" }, "FPort"), 0, 3),
                    GridLabel("User", 1, 0),
                    Cell(Named(scope, new TextBox { Classes = { "iptc" } }, "FUser"), 1, 1, 3),
                    GridLabel("Pass", 2, 0),
                    Cell(Named(scope, new TextBox { Classes = { "iptc" }, PasswordChar = '•' }, "FPass"), 2, 1, 3),
                    GridLabel("Path", 3, 0),
                    Cell(Named(scope, new TextBox { Classes = { "iptc" }, Text = "/" }, "FRemote"), 3, 1, 3),
                },
            };

            // The result text docks right and the test button, added after it, takes the remaining
            // space of that row.
            var testResult = Named(scope, new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, "TestResult");
            DockPanel.SetDock(testResult, Dock.Right);

            var testButton = Named(scope, new Button { Padding = new Thickness(10, 4), FontSize = 11 }, "TestButton");
            Tr(testButton, ContentControl.ContentProperty, "Test Connection");

            var ftpSection = Named(scope, SectionCard(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new DockPanel { Children = { sftpCheck, ftpTitle } },
                    ftpGrid,
                    new DockPanel { Children = { testResult, testButton } },
                },
            }), "FtpSection");
            // The FTP card starts hidden; only the general, folder and photo-related parts of the
            // form show at first.
            ftpSection.IsVisible = false;

            // Pilot account
            var pilotTitle = Named(scope, new TextBlock
            {
                Classes = { "iptcSection" },
                Text = "PILOT",
                Margin = new Thickness(0),
            }, "PilotSectionTitle");

            // The warning text and the company row are siblings in the pilot card; the warning is
            // visible by default while the company row starts hidden.
            var pilotNotConnected = Named(scope, new TextBlock { FontSize = 11 }, "PilotNotConnected");
            Tr(pilotNotConnected, TextBlock.TextProperty, "Not connected — sign in first.");
            Res(pilotNotConnected, TextBlock.ForegroundProperty, "FtxOrangeBrush");

            var companyLabel = Tr(new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Company");
            var pilotCompanyRow = Named(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                IsVisible = false,
                Children =
                {
                    companyLabel,
                    Named(scope, new ComboBox { MinWidth = 220, FontSize = 11 }, "FPilotCompany"),
                },
            }, "PilotCompanyRow");

            var pilotSection = Named(scope, SectionCard(new StackPanel
            {
                Spacing = 6,
                Children = { pilotTitle, pilotNotConnected, pilotCompanyRow },
            }), "PilotSection");
            // The pilot card starts hidden, like the FTP card above it.
            pilotSection.IsVisible = false;

            // Photos / Videos / Files segmented control
            var tabPhotos = SegmentTab(scope, "TabPhotos", "sf.photo", "Photos", 0);
            // The three tabs are RadioButtons in the same Grid with no group name, so Avalonia
            // treats them as one group where checking one unchecks the others. Photos starts
            // checked to match the photos pane being the only pane visible at first.
            tabPhotos.IsChecked = true;

            // The equal star columns give each of the three tabs one third of the track;
            // SegmentTab places each tab in the column index it is given (0, 1, 2).
            var segmentTrack = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                    Children =
                    {
                        tabPhotos,
                        SegmentTab(scope, "TabVideos", "sf.video.fill", "Videos", 1),
                        SegmentTab(scope, "TabFiles", "sf.doc.text", "Files", 2),
                    },
                },
            };
            Res(segmentTrack, Border.BackgroundProperty, "FtxSegmentTrackBrush");

            // Photos pane
            var qualityCaption = Secondary(Tr(new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            }, TextBlock.TextProperty, "Quality"));
            DockPanel.SetDock(qualityCaption, Dock.Left);

            // The label starts as "92%", matching the slider's starting value of 0.92 written as a
            // percentage. Its fixed Width of 36 keeps the slider from shifting as the text changes
            // length.
            var qualityLabel = Secondary(Named(scope, new TextBlock
            {
                Text = "92%",
                FontSize = 11,
                Width = 36,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
            }, "QualityLabel"));
            DockPanel.SetDock(qualityLabel, Dock.Right);

            // The slider holds a fraction from 0.1 to 1 with ticks every 0.05 and snapping
            // enabled, not a 0–100 percentage.
            var qualitySlider = Named(scope, new Slider
            {
                Minimum = 0.1,
                Maximum = 1,
                TickFrequency = 0.05,
                IsSnapToTickEnabled = true,
                Value = 0.92,
            }, "QualitySlider");

            var formatCard = SectionCard(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    SectionTitle("FORMAT"),
                    PillRow(scope, "FormatPills"),
                    new DockPanel
                    {
                        Margin = new Thickness(0, 4, 0, 0),
                        Children = { qualityCaption, qualityLabel, qualitySlider },
                    },
                },
            });

            // Res and Tr both return their target, so translation and the tertiary colour are
            // applied in one nested expression.
            var emptyHint = Res(Tr(new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Center },
                TextBlock.TextProperty, "Empty = original size"), TextBlock.ForegroundProperty, "FtxTertiaryBrush");

            var resizeCard = SectionCard(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    SectionTitle("RESIZE"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Secondary(Tr(new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Max")),
                            Named(scope, new TextBox { Classes = { "iptc" }, Width = 90, Margin = new Thickness(0) }, "FMaxDim"),
                            Secondary(new TextBlock { Text = "px", FontSize = 11, VerticalAlignment = VerticalAlignment.Center }),
                            emptyHint,
                        },
                    },
                },
            });

            // Content-credential signing is the only option checkbox that starts checked; the
            // strip and auto-adjust options start unchecked.
            var signC2pa = Option(scope, "FSignC2pa", "Sign with Content Credentials");
            signC2pa.IsChecked = true;

            var optionsCard = SectionCard(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    SectionTitle("OPTIONS"),
                    Option(scope, "FStripMeta", "Strip metadata"),
                    Option(scope, "FStripGps", "Strip GPS"),
                    Option(scope, "FAutoAdjust", "Auto-adjust"),
                    signC2pa,
                },
            });

            // The three media panes are stacked in the same parent right after the segment track;
            // the photos pane is visible by default while the videos and files panes start hidden.
            var photosPane = Named(scope, new StackPanel
            {
                Spacing = 12,
                Children = { formatCard, resizeCard, optionsCard },
            }, "PhotosPane");

            // Videos pane
            var videosPane = Named(scope, new StackPanel
            {
                Spacing = 12,
                IsVisible = false,
                Children =
                {
                    SectionCard(new StackPanel { Spacing = 8, Children = { SectionTitle("VIDEO FORMAT"), PillRow(scope, "VideoFormatPills") } }),
                    SectionCard(new StackPanel { Spacing = 8, Children = { SectionTitle("RESOLUTION"), PillRow(scope, "VideoResPills") } }),
                    SectionCard(new StackPanel { Spacing = 8, Children = { SectionTitle("QUALITY"), PillRow(scope, "VideoQualityPills") } }),
                },
            }, "VideosPane");

            // Files pane
            var filesNote = Secondary(Tr(new TextBlock { FontSize = 11 }, TextBlock.TextProperty,
                "Non-photo/video files are copied as-is to the destination."));

            var filesPane = Named(scope, new StackPanel
            {
                Spacing = 12,
                IsVisible = false,
                Children =
                {
                    SectionCard(new StackPanel
                    {
                        Spacing = 8,
                        Children = { SectionTitle("FILES"), filesNote, Option(scope, "FXmpSidecar", "Attach XMP sidecar") },
                    }),
                },
            }, "FilesPane");

            // IPTC template
            var templateLabel = Secondary(Tr(new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            }, TextBlock.TextProperty, "Template"));
            DockPanel.SetDock(templateLabel, Dock.Left);

            var templateHint = Res(Named(scope, new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap }, "TemplateHint"),
                TextBlock.ForegroundProperty, "FtxTertiaryBrush");

            var templateCard = SectionCard(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    SectionTitle("IPTC TEMPLATE"),
                    new DockPanel
                    {
                        Children =
                        {
                            templateLabel,
                            Named(scope, new ComboBox { MinWidth = 220, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left }, "FTemplate"),
                        },
                    },
                    templateHint,
                },
            });

            // Rename on send
            var renameFields = Named(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                IsEnabled = false,
                Children =
                {
                    Named(scope, new TextBox { Classes = { "iptc" }, Width = 240, Margin = new Thickness(0), Text = "{original}" }, "FRenamePattern"),
                    Secondary(Tr(new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Start #")),
                    Named(scope, new TextBox { Classes = { "iptc" }, Width = 60, Margin = new Thickness(0), Text = "1" }, "FSeqStart"),
                },
            }, "RenameFields");

            // The font family string is a comma-separated list that Avalonia reads as fallbacks,
            // so the first of these monospace fonts found on the system is used.
            var renameTokensHint = Res(Named(scope, new TextBlock
            {
                FontSize = 10,
                FontFamily = new FontFamily("Menlo,Consolas,monospace"),
            }, "RenameTokensHint"), TextBlock.ForegroundProperty, "FtxTertiaryBrush");

            var renameCard = SectionCard(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Named(scope, new CheckBox { FontSize = 11, Content = SectionTitle("RENAME ON SEND") }, "FRenameEnabled"),
                    renameFields,
                    renameTokensHint,
                },
            });

            // Subfolder
            var subfolderName = Named(scope, new TextBox
            {
                Classes = { "iptc" },
                Width = 240,
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = false,
            }, "FSubfolderName");
            Tr(subfolderName, TextBox.WatermarkProperty, "Subfolder name");

            var subfolderCard = SectionCard(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Named(scope, new CheckBox { FontSize = 11, Content = SectionTitle("CREATE SUBFOLDER") }, "FSubfolderEnabled"),
                    subfolderName,
                },
            });

            // The scroll area holds every card in display order; only this content scrolls, while
            // the footer stays fixed at the bottom.
            Content = new DockPanel
            {
                Children =
                {
                    footer,
                    new ScrollViewer
                    {
                        Content = new StackPanel
                        {
                            Margin = new Thickness(16, 14),
                            Spacing = 12,
                            Children =
                            {
                                generalCard,
                                folderSection,
                                ftpSection,
                                pilotSection,
                                segmentTrack,
                                photosPane,
                                videosPane,
                                filesPane,
                                templateCard,
                                renameCard,
                                subfolderCard,
                            },
                        },
                    },
                },
            };

            // The scope is attached to the window first and completed afterwards; once it is
            // completed, the scope accepts no more registrations, so every named control has to be
            // created before this point.
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Sets the element's Name and registers it in the given scope under the same string, then
        /// hands the element back so the call can wrap a constructor inline. Registering one name
        /// for two different elements in the same scope throws.
        /// </summary>
        private static T Named<T>(INameScope scope, T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Binds the property through a DynamicResourceExtension, so the value follows the resource
        /// under the key and updates if that resource changes, and returns the target for chaining.
        /// </summary>
        private static T Res<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        {
            target.Bind(property, new DynamicResourceExtension(key));
            return target;
        }

        /// <summary>
        /// Runs the translation markup extension directly in code, with no service provider, for
        /// the given key.
        /// </summary>
        private static T Tr<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        {
            var value = new TrExtension(key).ProvideValue(null!);
            // The extension may give back a binding or a plain value; a binding is attached to the
            // property, and anything else is set once as a fixed value.
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
            return target;
        }

        /// <summary>
        /// Applies the secondary text brush to the TextBlock and returns the same instance.
        /// </summary>
        private static TextBlock Secondary(TextBlock text) =>
            Res(text, TextBlock.ForegroundProperty, "FtxSecondaryBrush");

        /// <summary>
        /// Section headings share the "iptcSection" style class, a zero margin, and text translated
        /// from the key.
        /// </summary>
        private static TextBlock SectionTitle(string key) =>
            Tr(new TextBlock { Classes = { "iptcSection" }, Margin = new Thickness(0) }, TextBlock.TextProperty, key);

        /// <summary>
        /// Wraps content in a Border with the "sectionCard" class, so every card's look comes from
        /// styles rather than from this code.
        /// </summary>
        private static Border SectionCard(Control child) =>
            new Border { Classes = { "sectionCard" }, Child = child };

        /// <summary>
        /// Creates an empty horizontal row, registered under the given name, so pills can be added
        /// to it later by that name.
        /// </summary>
        private static StackPanel PillRow(INameScope scope, string name) =>
            Named(scope, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }, name);

        /// <summary>
        /// Creates a named checkbox with translated content; the font size of 12 sets these option
        /// rows slightly larger than the size-11 text used elsewhere.
        /// </summary>
        private static CheckBox Option(INameScope scope, string name, string key) =>
            Tr(Named(scope, new CheckBox { FontSize = 12 }, name), ContentControl.ContentProperty, key);

        /// <summary>
        /// Places the control in the given grid row and column. The column span is only set above
        /// 1, because 1 is already the grid's default span.
        /// </summary>
        private static T Cell<T>(T control, int row, int column, int columnSpan = 1) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            if (columnSpan > 1)
                Grid.SetColumnSpan(control, columnSpan);
            return control;
        }

        /// <summary>
        /// Creates a grid label with the "iptcLabel" style and translated text, placed at the given
        /// cell.
        /// </summary>
        private static TextBlock GridLabel(string key, int row, int column) =>
            Cell(Tr(new TextBlock { Classes = { "iptcLabel" } }, TextBlock.TextProperty, key), row, column);

        /// <summary>
        /// FindResource returns an object; the "as" cast leaves Data null when the key is missing
        /// or does not hold a Geometry, which gives an empty icon rather than an exception.
        /// </summary>
        private PathIcon Icon(string key, double size) =>
            new PathIcon { Data = this.FindResource(key) as Geometry, Width = size, Height = size };

        /// <summary>
        /// Builds one tab of the segmented control as a named RadioButton holding an icon and a
        /// translated label, and places it in the given grid column.
        /// </summary>
        private RadioButton SegmentTab(INameScope scope, string name, string iconKey, string labelKey, int column)
        {
            var label = Tr(new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium }, TextBlock.TextProperty, labelKey);
            // Stretch lets the tab fill its whole third of the track, while centred content keeps
            // the icon and label in the middle of that space.
            var tab = Named(scope, new RadioButton
            {
                Classes = { "segment" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Children = { Icon(iconKey, 11), label },
                },
            }, name);
            Grid.SetColumn(tab, column);
            return tab;
        }
    }
}
