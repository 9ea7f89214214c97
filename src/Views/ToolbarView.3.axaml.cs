using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;

namespace JalraVex.Views
{
    public partial class ToolbarView : UserControl
    {
        public ToolbarView()
        {
            // Named toolbar controls exist only after this loads the markup.
            InitializeComponent();
        }
    }
}
