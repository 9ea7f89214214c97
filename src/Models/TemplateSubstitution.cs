/*
 * Expands placeholder tokens in metadata templates using values taken from a media asset.
 * SubstitutionContext.From copies an asset's IPTC strings, file base name and a date into an
 * init-only context. Substitute then replaces each known token in turn by plain string
 * replacement, so a value inserted early can itself be expanded by a later token. ListItems and
 * Unioned work on comma-separated lists, merging new entries into an existing list without
 * repeats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalraVex.Models;

public sealed class SubstitutionContext
{
    public IReadOnlyList<string> SupplementalCategories { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    public string ObjectName { get; init; } = "";
    public string Headline { get; init; } = "";
    public string Caption { get; init; } = "";
    public string Credit { get; init; } = "";
    public string Source { get; init; } = "";
    public string City { get; init; } = "";
    public string CountryName { get; init; } = "";
    public string FileBaseName { get; init; } = "";
    public DateTime Date { get; init; } = DateTime.Now;

    /// <summary>
    /// Date falls back from Created to LastModified to the current time, where default means
    /// DateTime.MinValue; an asset with neither date set uses now.
    /// </summary>
    public static SubstitutionContext From(MediaAsset a) => new()
    {
        SupplementalCategories = Split(a.IptcSupplementalCategories),
        Keywords = Split(a.IptcKeywords),
        ObjectName = a.IptcObjectName,
        Headline = a.IptcHeadline,
        Caption = a.IptcCaption,
        Credit = a.IptcCredit,
        Source = a.IptcSource,
        City = a.IptcCity,
        CountryName = a.IptcCountryName,
        FileBaseName = Path.GetFileNameWithoutExtension(a.Filename),
        Date = a.Created != default ? a.Created : (a.LastModified != default ? a.LastModified : DateTime.Now),
    };

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones; for example, "a, b,,c " becomes [a,
    /// b, c].
    /// </summary>
    static List<string> Split(string joined) => joined.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

public static class TemplateSubstitution
{
    static readonly Regex CustomDate = new(@"\{date:([^}]+)\}", RegexOptions.Compiled);

    public static string? Substitute(string? template, SubstitutionContext ctx)
    {
        if (template is null) return null;
        if (template.Length == 0) return "";
        // A template that is only {empty}, apart from surrounding spaces, asks for the field to be
        // cleared and returns an empty string.
        if (template.Trim() == "{empty}") return "";

        string s = template;
        s = s.Replace("{/}", "\n").Replace("{br}", "\n").Replace("{nl}", "\n");
        s = s.Replace("{names}", string.Join(", ", ctx.SupplementalCategories));
        // Keeps only the first word of each category, so "Red Fox, Owl" becomes "Red, Owl"; an
        // entry made only of spaces is dropped.
        s = s.Replace("{firstname}", string.Join(", ", ctx.SupplementalCategories.Select(n => n.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").Where(n => n.Length > 0)));
        s = s.Replace("{title}", ctx.ObjectName);
        s = s.Replace("{headline}", ctx.Headline);
        s = s.Replace("{caption}", ctx.Caption);
        s = s.Replace("{credit}", ctx.Credit);
        s = s.Replace("{source}", ctx.Source);
        s = s.Replace("{city}", ctx.City);
        s = s.Replace("{country}", ctx.CountryName);
        s = s.Replace("{supcats}", string.Join(", ", ctx.SupplementalCategories));
        s = s.Replace("{keywords}", string.Join(", ", ctx.Keywords));
        s = s.Replace("{filename}", ctx.FileBaseName);
        // Handles {date:FORMAT} with a .NET date format string; for example, {date:yyyy} gives the
        // four-digit year. A format that throws FormatException leaves the token as written.
        s = CustomDate.Replace(s, m =>
        {
            try { return ctx.Date.ToString(m.Groups[1].Value, CultureInfo.InvariantCulture); }
            catch (FormatException) { return m.Value; }
        });
        s = s.Replace("{date}", ctx.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return s;
    }

    public static List<string> ListItems(string? joined)
        => joined is null ? new List<string>() : joined.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Keeps the base list as given, including any repeats in it, and appends each non-empty
    /// addition not already present under ordinal comparison; base [a, b] with additions [b, c, c,
    /// ""] gives [a, b, c].
    /// </summary>
    public static List<string> Unioned(IEnumerable<string> baseList, IEnumerable<string> additions)
    {
        var septs = baseList.ToList();
        var seen = new HashSet<string>(septs, StringComparer.Ordinal);
        foreach (var s in additions)
        {
            if (s.Length == 0) continue;
            if (seen.Add(s)) septs.Add(s);
        }
        return septs;
    }
}
