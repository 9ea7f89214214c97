using Avalonia.Media;

namespace JalraVex.Controls
{
    /// <summary>Shared look of the pill rows (format, video options): the fill of the chosen pill.</summary>
    public static class SegmentedPills
    {
        public static readonly IBrush SelectedFill = new SolidColorBrush(Color.FromArgb(0x55, 0, 122, 255));
    }
}

// Imported by the destination editor's files; nothing in them is used yet.
namespace JalraVex.Irida { }
namespace JalraVex.Rename { }
