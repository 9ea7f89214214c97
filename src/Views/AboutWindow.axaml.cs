/*
 * Shows an about window whose label gets the assembly's informational version, formatted through
 * localization, when that attribute exists.
 */
using System.Reflection;
using Avalonia.Controls;
using JalraVex.Localization;

namespace JalraVex.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Loads the markup and sets the named controls, so it must run before VersionLabel is
            // used.
            InitializeComponent();
            var version = Assembly.GetExecutingAssembly()
                                  .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Without the attribute, the label keeps its markup text.
            if (version != null)
                VersionLabel.Text = Loc.T("Version {0} — Windows Edition", version);
        }
    }
}
