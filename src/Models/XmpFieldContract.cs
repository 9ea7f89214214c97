/*
 * Maps custom field definitions to XMP property targets and to the matching ExifTool tag names. A
 * definition whose XmpProperty parses as a known "prefix:Name" uses that target; any other
 * definition goes under the ftx namespace with a name built from its label. TryParseProperty is
 * the shared check behind both ResolveTarget and ValidateProperty, so both accept the same
 * prefixes and name characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraVex.Models;

public static class XmpFieldContract
{
    public const string FtxPrefix = "ftx";
    public const string FtxNamespace = "http://ns.photoapp.example/ftx/1.0/";

    /// <summary>
    /// Only these prefixes pass TryParseProperty. Keys compare ordinally, so "DC" or "Dc" is
    /// rejected.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> KnownPrefixes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ftx"] = FtxNamespace,
        ["dc"] = "http://purl.org/dc/elements/1.1/",
        ["xmp"] = "http://ns.adobe.com/xap/1.0/",
        ["photoshop"] = "http://ns.adobe.com/photoshop/1.0/",
        ["Iptc4xmpCore"] = "http://iptc.org/std/Iptc4xmpCore/1.0/xmlns/",
        ["Iptc4xmpExt"] = "http://iptc.org/std/Iptc4xmpExt/2008-02-29/",
        ["lr"] = "http://ns.adobe.com/lightroom/1.0/",
        ["xmpRights"] = "http://ns.adobe.com/xap/1.0/rights/",
        ["aux"] = "http://ns.adobe.com/exif/1.0/aux/",
    };

    /// <summary>
    /// Any prefix not listed here is used unchanged as the ExifTool group name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExifToolGroups = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Iptc4xmpCore"] = "iptcCore",
        ["Iptc4xmpExt"] = "iptcExt",
    };

    /// <summary>
    /// A space becomes an underscore, and any character other than an ASCII letter, digit or
    /// underscore is dropped. For example, "2nd Owner!" gives "2nd_Owner", and because it starts
    /// with a digit the result is "F_2nd_Owner". A null or empty label gives "F_".
    /// </summary>
    public static string SanitizeName(string label)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in label ?? "")
        {
            if (c == ' ') sb.Append('_');
            else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_') sb.Append(c);
        }
        var result = sb.ToString();
        if (result.Length == 0) return "F_";
        if (result[0] >= '0' && result[0] <= '9') return "F_" + result;
        return result;
    }

    public static (string Prefix, string Name) ResolveTarget(CustomFieldDef def)
    {
        // An XmpProperty that fails to parse is ignored without error, and the target falls back
        // to the ftx name derived from the label.
        if (!string.IsNullOrWhiteSpace(def.XmpProperty) && TryParseProperty(def.XmpProperty, out var p, out var n))
            return (p, n);
        return (FtxPrefix, SanitizeName(def.Label));
    }

    public static bool TryParseProperty(string? value, out string prefix, out string name)
    {
        prefix = ""; name = "";
        var s = (value ?? "").Trim();
        var idx = s.IndexOf(':');
        // Rejects a value with no colon, an empty prefix (colon first) or an empty name (colon
        // last). The split is at the first colon, so "dc:a:b" yields the name "a:b", which the
        // character check below then rejects.
        if (idx <= 0 || idx == s.Length - 1) return false;
        var p = s.Substring(0, idx);
        var n = s[(idx + 1)..];
        if (!KnownPrefixes.ContainsKey(p)) return false;
        if (n.Length == 0 || (n[0] >= '0' && n[0] <= '9')) return false;
        foreach (var c in n)
        {
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false;
        }
        prefix = p; name = n;
        return true;
    }

    /// <summary>
    /// Returns null when the value is blank or acceptable, and otherwise a message for the user.
    /// The checks run from coarsest to finest, so the message describes the first problem found.
    /// </summary>
    public static string? ValidateProperty(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!value.Contains(':')) return "Use the form prefix:Name (e.g. photoshop:AuthorsPosition).";
        // The value is trimmed before splitting so that leading spaces don't end up in the prefix.
        // The Contains check above ensures IndexOf finds a colon.
        var prefix = value.Trim().Substring(0, value.Trim().IndexOf(':'));
        if (!KnownPrefixes.ContainsKey(prefix)) return $"Unknown prefix '{prefix}'. Allowed: {string.Join(", ", KnownPrefixes.Keys)}.";
        if (!TryParseProperty(value, out _, out _)) return "Name must be letters, digits or underscore, and cannot start with a digit.";
        return null;
    }

    public static string ExifToolGroup(string prefix) => ExifToolGroups.TryGetValue(prefix, out var g) ? g : prefix;

    /// <summary>
    /// For example, the prefix "Iptc4xmpCore" with the name "Location" gives
    /// "XMP-iptcCore:Location".
    /// </summary>
    public static string ExifToolTag(string prefix, string name) => $"XMP-{ExifToolGroup(prefix)}:{name}";

    public static string ExifToolTag(CustomFieldDef def)
    {
        var (prefix, name) = ResolveTarget(def);
        return ExifToolTag(prefix, name);
    }

    public static string WireFormatSubtitle(CustomFieldDef def)
    {
        var (prefix, name) = ResolveTarget(def);
        return $"{prefix}:{name}";
    }

    public static IEnumerable<string> UsedPrefixes(IptcPanelConfig cfg)
    {
        // ftx is always included, even when there are no custom fields, and duplicate prefixes are
        // removed.
        return cfg.CustomFields.Select(f => ResolveTarget(f).Prefix).Append(FtxPrefix).Distinct(StringComparer.Ordinal);
    }
}
