/*
 * Three modal prompts built on one private Dialog layout: a title, a wrapped message, an optional
 * input, then Cancel and a confirm button supplied by the caller. Dialog wires up only Cancel and
 * Escape, and both close with null. Each public method attaches its own confirm handler after
 * Dialog returns, because that handler needs the window in order to close it with a result.
 * AskAsync yields a string, and the other two yield a bool through ShowDialog<bool>.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalraVex.Localization;

namespace JalraVex.Views.Templates;

/// <summary>Small modal prompts: ask for a name, confirm a delete, choose between two answers.</summary>
public static class TemplateNamePrompt
{
    /// <summary>The trimmed name, or null when cancelled. OK stays disabled while the name is blank.</summary>
    public static async Task<string?> AskAsync(Window owner, string title, string message, string initial = "")
    {
        var box = new TextBox { Text = initial, Watermark = Loc.T("Template name"), FontSize = 12 };
        // Starts disabled when the initial value is blank; "   " trims to length 0, for example.
        var ok = new Button { Content = Loc.T("Save"), IsDefault = true, Padding = new Thickness(16, 4), IsEnabled = initial.Trim().Length > 0 };
        // Re-evaluated on every edit, so Save follows the text as it is typed.
        box.TextChanged += (_, _) => ok.IsEnabled = (box.Text ?? "").Trim().Length > 0;
        var dlg = Dialog(title, message, box, ok, Loc.T("Cancel"));
        // The length check repeats the button's rule, so a click only ever closes with a non-blank
        // trimmed name; "  Logo " comes back as "Logo".
        ok.Click += (_, _) => { var n = (box.Text ?? "").Trim(); if (n.Length > 0) dlg.Close(n); };
        // Focus is set once the window is open, so typing goes straight into the name box.
        dlg.Opened += (_, _) => box.Focus();
        return await dlg.ShowDialog<string?>(owner);
    }

    /// <summary>True when the confirm choice is taken; Cancel and Escape answer false.</summary>
    public static async Task<bool> ChooseAsync(Window owner, string title, string message, string confirmText, string cancelText)
    {
        var confirm = new Button { Content = confirmText, Padding = new Thickness(16, 4) };
        var dlg = Dialog(title, message, null, confirm, cancelText);
        confirm.Click += (_, _) => dlg.Close(true);
        return await dlg.ShowDialog<bool>(owner);
    }

    public static async Task<bool> ConfirmDeleteAsync(Window owner, string title, string message)
    {
        // The red background (D9 3B 3B) with white text sets the destructive choice apart from
        // Cancel.
        var del = new Button { Content = Loc.T("Delete"), Padding = new Thickness(16, 4), Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(0xD9, 0x3B, 0x3B)) };
        var dlg = Dialog(title, message, null, del, Loc.T("Cancel"));
        del.Click += (_, _) => dlg.Close(true);
        return await dlg.ShowDialog<bool>(owner);
    }

    private static Window Dialog(string title, string message, Control? input, Button confirm, string cancelText)
    {
        var dlg = new Window
        {
            Title = title, Width = 400, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var cancel = new Button { Content = cancelText, IsCancel = true, Padding = new Thickness(14, 4) };
        cancel.Click += (_, _) => dlg.Close(null);
        var stack = new StackPanel { Margin = new Thickness(18), Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new TextBlock { Text = message, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        // Only AskAsync passes an input; the other prompts go straight from the message to the
        // buttons.
        if (input != null) stack.Children.Add(input);
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, confirm },
        });
        dlg.Content = stack;
        // Escape closes with null from anywhere in the window, the same answer Cancel gives.
        dlg.KeyDown += (_, e) => { if (e.Key == Key.Escape) dlg.Close(null); };
        return dlg;
    }
}
