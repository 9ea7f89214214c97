using System.Globalization;

namespace JalraVex.Localization;

/// <summary>
/// UI text lookup. The key is the English text; no translation tables ship with the program,
/// so a lookup returns the key. The chosen culture still decides number formats and the
/// reading direction (<see cref="IsRtl"/>).
/// </summary>
public static class Loc
{
    private static readonly CultureInfo SystemCulture = CultureInfo.CurrentUICulture;

    /// <summary>The culture chosen at start (FTX_UI_LANG or the settings file).</summary>
    public static CultureInfo Culture { get; private set; } = SystemCulture;

    /// <summary>True when the chosen language is written right to left.</summary>
    public static bool IsRtl => Culture.TextInfo.IsRightToLeft;

    /// <summary>Chooses the UI language: null, "" or "system" keep the system language,
    /// anything else is a culture code such as "de" or "ar-EG". An unknown code keeps the
    /// system language.</summary>
    public static void Initialize(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang) || lang.Equals("system", StringComparison.OrdinalIgnoreCase))
            Culture = SystemCulture;
        else
        {
            try { Culture = CultureInfo.GetCultureInfo(lang.Trim()); }
            catch (CultureNotFoundException) { Culture = SystemCulture; }
        }
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }

    /// <summary>The text for <paramref name="key"/>; formatted only when arguments are given,
    /// so texts holding literal braces such as "{original}" pass through unchanged.</summary>
    public static string T(string key, params object[] args)
    {
        if (args == null || args.Length == 0) return key;
        return string.Format(Culture, key, args);
    }
}
