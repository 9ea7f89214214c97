using System;
using System.Collections.Generic;
using System.Linq;
using JalraVex.Models;

namespace JalraVex.Services;

// Pulls the DAM's templates — everything the Pilot company admin saved
// as metadata characteristics — and imports them as local templates.
//
// Pilot field keys are matched case-insensitively against IPTC-style
// names ("Byline", "Credit", "Copyright", "City"…, and the "iptc"-prefixed
// forms such as "iptcByline"): an alias match fills the matching slot,
// anything else is counted as ignored. An empty value clears the slot.
public static class PilotTemplateSync
{
    // An import updates the existing template linked to the same Pilot id,
    // or adds a new one; templates without a matching Pilot id are never
    // touched. How much changed comes back in the counts (updated = was
    // there before).
    public static async System.Threading.Tasks.Task<Result> SyncAsync(int companyId)
    {
        // Any failure, whether in the fetch, the load or a save, stops the loop. Templates saved
        // before it stay saved, but the Result reports zero counts and carries only the message.
        try
        {
            var pilot = await PilotApiClient.GetTemplatesAsync(companyId);
            var local = TemplateStorage.LoadAll();
            var added = 0;
            var updated = 0;
            var ignored = 0;
            foreach (var pt in pilot)
            {
                // The first local template with this Pilot id wins. If two local templates share
                // an id, only the first is ever updated.
                var existing = local.FirstOrDefault(t => t.PilotId == pt.Id);
                // A new template only gets its Pilot id here. Name, fields and mode are filled by
                // the same steps that refresh an existing one.
                var tpl = existing ?? new MetadataTemplate { PilotId = pt.Id };
                tpl.Name = pt.Name;
                // Ignored keys add up across every Pilot template. A key unknown to all of them is
                // counted once per template that carries it.
                ignored += ApplyFields(tpl, pt.Fields);
                // Any KeywordMode other than "replace" (in any case), including null or an unknown
                // word, falls back to Append.
                tpl.Mode = string.Equals(pt.KeywordMode, "replace", StringComparison.OrdinalIgnoreCase)
                    ? TemplateKeywordMode.Replace
                    : TemplateKeywordMode.Append;
                // This stamp is UTC and is set on every import, even when no field value changed.
                tpl.ModifiedDate = DateTime.UtcNow;
                TemplateStorage.Save(tpl);
                // "added" and "updated" count Pilot templates processed, not changed values.
                // Importing the same template twice counts one add, then one update.
                if (existing is null) added++;
                else updated++;
            }
            return new Result(added, updated, ignored, null);
        }
        catch (Exception ex)
        {
            FtxLog.Error($"pilot template sync failed (company {companyId})", ex);
            return new Result(0, 0, 0, ex.Message);
        }
    }

    // "Byline" / "byline" / "iptcByline" → "Byline"; rights synonyms
    // ("copyright", "rights", "copyrightnotice") → Copyright; unknown
    // keys are counted as ignored. Values present in Pilot SET the slot
    // (an empty one clears it); keys absent from a template leave the
    // existing values alone.
    public static int ApplyFields(MetadataTemplate template, IReadOnlyDictionary<string, string> fields)
    {
        var ignored = 0;
        foreach (var (key, value) in fields)
        {
            // Lower-casing with the invariant culture is what makes the Ordinal alias table
            // case-insensitive. "IptcByline", "iptcByline" and "IPTCBYLINE" all hit the
            // "iptcbyline" entry.
            var k = key.ToLowerInvariant();
            if (!FieldAliases.TryGetValue(k, out var property))
            {
                ignored++;
                continue;
            }
            // Only a zero-length value clears the slot. Whitespace is kept as given, despite the
            // variable's name.
            var trimmed = value.Length == 0 ? null : value;
            if (trimmed is not null && ListFields.Contains(property))
            {
                // canonical list form: keyword lists joined ", ",
                // subject paths "; "
                var items = TemplateSubstitution.ListItems(trimmed);
                // For example, "a,b;c" as Keywords becomes "a, b, c" if ListItems splits on both
                // separators. A list that yields no items clears the slot rather than storing an
                // empty string.
                trimmed = items.Count == 0 ? null : string.Join(property == "HierarchicalSubject" ? "; " : ", ", items);
            }
            // An alias whose property has no case in Assign is silently dropped and not counted as
            // ignored, so the table and the switch must be kept in step.
            Assign(template, property, trimmed);
        }
        return ignored;
    }

    /// <summary>
    /// The property names here must match the alias table's values exactly, since the match is
    /// ordinal.
    /// </summary>
    private static void Assign(MetadataTemplate t, string property, string? value)
    {
        switch (property)
        {
            case "ObjectName": t.ObjectName = value; break;
            case "Headline": t.Headline = value; break;
            case "Caption": t.Caption = value; break;
            case "Keywords": t.Keywords = value; break;
            case "SupplementalCategories": t.SupplementalCategories = value; break;
            case "HierarchicalSubject": t.HierarchicalSubject = value; break;
            case "Byline": t.Byline = value; break;
            case "BylineTitle": t.BylineTitle = value; break;
            case "Credit": t.Credit = value; break;
            case "Source": t.Source = value; break;
            case "Copyright": t.Copyright = value; break;
            case "Contact": t.Contact = value; break;
            case "City": t.City = value; break;
            case "Sublocation": t.Sublocation = value; break;
            case "ProvinceState": t.ProvinceState = value; break;
            case "CountryName": t.CountryName = value; break;
            case "CountryCode": t.CountryCode = value; break;
            case "Instructions": t.Instructions = value; break;
            case "Category": t.Category = value; break;
            case "EditStatus": t.EditStatus = value; break;
            case "Urgency": t.Urgency = value; break;
            case "ObjectCycle": t.ObjectCycle = value; break;
            case "TransmissionRef": t.TransmissionRef = value; break;
            case "OriginatingProgram": t.OriginatingProgram = value; break;
            case "Language": t.Language = value; break;
        }
    }

    // The Pilot characteristic field set: lower-cased metadata keys
    // (IPTC-style, plain or "iptc"-prefixed) that name a template's
    // metadata slot. Anything else counts as ignored.
    private static readonly Dictionary<string, string> FieldAliases = new(StringComparer.Ordinal)
    {
        ["byline"] = "Byline",
        ["creator"] = "Byline",
        ["bylinetitle"] = "BylineTitle",
        ["credit"] = "Credit",
        ["source"] = "Source",
        ["copyright"] = "Copyright",
        ["copyrightnotice"] = "Copyright",
        ["rights"] = "Copyright",
        ["contact"] = "Contact",
        ["city"] = "City",
        ["sublocation"] = "Sublocation",
        ["state"] = "ProvinceState",
        ["province"] = "ProvinceState",
        ["provincestate"] = "ProvinceState",
        ["country"] = "CountryName",
        ["countryname"] = "CountryName",
        ["countrycode"] = "CountryCode",
        ["category"] = "Category",
        ["instructions"] = "Instructions",
        ["specialinstructions"] = "Instructions",
        ["headline"] = "Headline",
        ["caption"] = "Caption",
        ["description"] = "Caption",
        ["objectname"] = "ObjectName",
        ["title"] = "ObjectName",
        ["editstatus"] = "EditStatus",
        ["urgency"] = "Urgency",
        ["originaltransmissionref"] = "TransmissionRef",
        ["language"] = "Language",
        ["keywords"] = "Keywords",
        ["supplementalcategories"] = "SupplementalCategories",
        ["hierarchicalsubject"] = "HierarchicalSubject",
        ["hierarchicalkeywords"] = "HierarchicalSubject",
        ["objectcycle"] = "ObjectCycle",
        ["originatingprogram"] = "OriginatingProgram",
        // camelCase "iptc..." keys
        ["iptcbyline"] = "Byline",
        ["iptcbylinetitle"] = "BylineTitle",
        ["iptccredit"] = "Credit",
        ["iptcsource"] = "Source",
        ["iptccopyrightnotice"] = "Copyright",
        ["iptccontact"] = "Contact",
        ["iptccity"] = "City",
        ["iptcsublocation"] = "Sublocation",
        ["iptcprovincestate"] = "ProvinceState",
        ["iptccountryname"] = "CountryName",
        ["iptccountrycode"] = "CountryCode",
        ["iptccategory"] = "Category",
        ["iptcspecialinstructions"] = "Instructions",
        ["iptcheadline"] = "Headline",
        ["iptccaption"] = "Caption",
        ["iptcobjectname"] = "ObjectName",
        ["iptceditstatus"] = "EditStatus",
        ["iptcurgency"] = "Urgency",
        ["iptcobjectcycle"] = "ObjectCycle",
        ["iptcoriginaltransmissionref"] = "TransmissionRef",
        ["iptcoriginatingprogram"] = "OriginatingProgram",
        ["iptclanguage"] = "Language",
        ["iptckeywords"] = "Keywords",
        ["iptcsupplementalcategories"] = "SupplementalCategories",
        ["iptchierarchicalsubject"] = "HierarchicalSubject",
    };

    // List fields store comma (or ';' for hierarchical paths) separated —
    // normalise here so the template value uses the canonical form.
    private static readonly HashSet<string> ListFields = new(StringComparer.Ordinal)
    {
        "Keywords", "SupplementalCategories", "HierarchicalSubject"
    };

    /// <summary>
    /// Error is null on success. When it is set, all three counts are zero.
    /// </summary>
    public sealed record Result(int Added, int Updated, int Ignored, string? Error);
}
