using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalraVex.Models;

namespace JalraVex.Views
{
    public partial class UnifiedEditView
    {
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
            // Direct plus Bubble catches presses on the border itself and presses bubbling up from
            // the image child, so a click anywhere in the tile reaches the handler.
            cell.AddHandler(InputElement.PointerPressedEvent, OnFilmstripPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            cell.Bind(Border.BorderBrushProperty, new Binding("IsSelected")
            {
                Converter = Converters.SelectionRing
            });
            // Observing the resource keeps the background in step with theme changes.
            cell.Bind(Border.BackgroundProperty, cell.GetResourceObservable("FtxFilmstripCellBg"));

            // DownOnly shrinks larger thumbnails to fit but never enlarges small ones.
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
