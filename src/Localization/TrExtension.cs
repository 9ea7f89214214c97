using Avalonia.Markup.Xaml;

namespace JalraVex.Localization;

/// <summary>XAML <c>{loc:Tr 'text'}</c>: the UI text for the given key.</summary>
public class TrExtension : MarkupExtension
{
    public string Key { get; set; }

    public TrExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
