using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalraVex.Models;

/// <summary>How a template's keywords and hierarchical keywords meet the photo's own.</summary>
public enum TemplateKeywordMode { Append, Replace }

/// <summary>
/// A reusable set of IPTC values. A null or empty field is skipped on apply, "{empty}" clears the
/// photo's field, and placeholders are resolved per photo (TemplateSubstitution).
/// </summary>
public sealed class MetadataTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int? PilotId { get; set; }
    public TemplateKeywordMode Mode { get; set; }
    public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;

    public string? ObjectName { get; set; }
    public string? Headline { get; set; }
    public string? Caption { get; set; }
    public string? Instructions { get; set; }
    public string? Keywords { get; set; }
    public string? SupplementalCategories { get; set; }
    public string? HierarchicalSubject { get; set; }
    public string? Byline { get; set; }
    public string? BylineTitle { get; set; }
    public string? Credit { get; set; }
    public string? Source { get; set; }
    public string? Copyright { get; set; }
    public string? Contact { get; set; }
    public string? City { get; set; }
    public string? Sublocation { get; set; }
    public string? ProvinceState { get; set; }
    public string? CountryName { get; set; }
    public string? CountryCode { get; set; }
    public string? Category { get; set; }
    public string? EditStatus { get; set; }
    public string? Urgency { get; set; }
    public string? ObjectCycle { get; set; }
    public string? TransmissionRef { get; set; }
    public string? OriginatingProgram { get; set; }
    public string? Language { get; set; }

    /// <summary>Short description of the set fields (tooltip in menus).</summary>
    [JsonIgnore]
    public string Summary => string.Join(" · ", new[] { Headline, Caption, Credit, City, Keywords }
        .Where(v => !string.IsNullOrEmpty(v)).Select(v => v!.Length > 40 ? v[..40] + "…" : v));

    // Scalar slots: template getter/setter paired with the asset's.
    private static readonly (Func<MetadataTemplate, string?> Get, Action<MetadataTemplate, string?> Set,
        Func<MediaAsset, string> AGet, Action<MediaAsset, string> ASet)[] Scalars =
    {
        (t => t.ObjectName, (t, v) => t.ObjectName = v, a => a.IptcObjectName, (a, v) => a.IptcObjectName = v),
        (t => t.Headline, (t, v) => t.Headline = v, a => a.IptcHeadline, (a, v) => a.IptcHeadline = v),
        (t => t.Caption, (t, v) => t.Caption = v, a => a.IptcCaption, (a, v) => a.IptcCaption = v),
        (t => t.Instructions, (t, v) => t.Instructions = v, a => a.IptcInstructions, (a, v) => a.IptcInstructions = v),
        (t => t.SupplementalCategories, (t, v) => t.SupplementalCategories = v, a => a.IptcSupplementalCategories, (a, v) => a.IptcSupplementalCategories = v),
        (t => t.Byline, (t, v) => t.Byline = v, a => a.IptcByline, (a, v) => a.IptcByline = v),
        (t => t.BylineTitle, (t, v) => t.BylineTitle = v, a => a.IptcBylineTitle, (a, v) => a.IptcBylineTitle = v),
        (t => t.Credit, (t, v) => t.Credit = v, a => a.IptcCredit, (a, v) => a.IptcCredit = v),
        (t => t.Source, (t, v) => t.Source = v, a => a.IptcSource, (a, v) => a.IptcSource = v),
        (t => t.Copyright, (t, v) => t.Copyright = v, a => a.IptcCopyright, (a, v) => a.IptcCopyright = v),
        (t => t.Contact, (t, v) => t.Contact = v, a => a.IptcContact, (a, v) => a.IptcContact = v),
        (t => t.City, (t, v) => t.City = v, a => a.IptcCity, (a, v) => a.IptcCity = v),
        (t => t.Sublocation, (t, v) => t.Sublocation = v, a => a.IptcSublocation, (a, v) => a.IptcSublocation = v),
        (t => t.ProvinceState, (t, v) => t.ProvinceState = v, a => a.IptcProvinceState, (a, v) => a.IptcProvinceState = v),
        (t => t.CountryName, (t, v) => t.CountryName = v, a => a.IptcCountryName, (a, v) => a.IptcCountryName = v),
        (t => t.CountryCode, (t, v) => t.CountryCode = v, a => a.IptcCountryCode, (a, v) => a.IptcCountryCode = v),
        (t => t.Category, (t, v) => t.Category = v, a => a.IptcCategory, (a, v) => a.IptcCategory = v),
        (t => t.EditStatus, (t, v) => t.EditStatus = v, a => a.IptcEditStatus, (a, v) => a.IptcEditStatus = v),
        (t => t.Urgency, (t, v) => t.Urgency = v, a => a.IptcUrgency, (a, v) => a.IptcUrgency = v),
        (t => t.ObjectCycle, (t, v) => t.ObjectCycle = v, a => a.IptcObjectCycle, (a, v) => a.IptcObjectCycle = v),
        (t => t.TransmissionRef, (t, v) => t.TransmissionRef = v, a => a.IptcTransmissionRef, (a, v) => a.IptcTransmissionRef = v),
        (t => t.OriginatingProgram, (t, v) => t.OriginatingProgram = v, a => a.IptcOriginatingProgram, (a, v) => a.IptcOriginatingProgram = v),
        (t => t.Language, (t, v) => t.Language = v, a => a.IptcLanguage, (a, v) => a.IptcLanguage = v),
    };

    /// <summary>A template holding the asset's current fields; empty fields stay unset.</summary>
    public static MetadataTemplate FromAsset(MediaAsset asset, string name)
    {
        var t = new MetadataTemplate { Name = name };
        foreach (var s in Scalars) s.Set(t, NullIfEmpty(s.AGet(asset)));
        t.Keywords = NullIfEmpty(asset.IptcKeywords);
        t.HierarchicalSubject = NullIfEmpty(asset.IptcHierarchicalSubject);
        return t;
    }

    /// <summary>Writes the template into the asset and marks it dirty; placeholders read the
    /// asset's values as they were before the apply.</summary>
    public void Apply(MediaAsset asset)
    {
        var ctx = SubstitutionContext.From(asset);
        foreach (var s in Scalars)
        {
            var raw = s.Get(this);
            if (string.IsNullOrEmpty(raw)) continue;
            s.ASet(asset, TemplateSubstitution.Substitute(raw, ctx) ?? "");
        }
        asset.IptcKeywords = ApplyList(asset.IptcKeywords, Keywords, ctx, ", ", TemplateSubstitution.ListItems);
        asset.IptcHierarchicalSubject = ApplyList(asset.IptcHierarchicalSubject, HierarchicalSubject, ctx, "; ",
            s => (s ?? "").Split("; ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList());
        asset.IsMetadataDirty = true;
    }

    private string ApplyList(string existing, string? raw, SubstitutionContext ctx, string sep, Func<string?, List<string>> split)
    {
        if (string.IsNullOrEmpty(raw)) return existing;
        var items = split(TemplateSubstitution.Substitute(raw, ctx));
        if (raw.Trim() == "{empty}" || Mode == TemplateKeywordMode.Replace) return string.Join(sep, items);
        return string.Join(sep, TemplateSubstitution.Unioned(split(existing), items));
    }

    /// <summary>A copy with a new Id.</summary>
    public MetadataTemplate Copy()
    {
        var c = (MetadataTemplate)MemberwiseClone();
        c.Id = Guid.NewGuid();
        // The copy is a local template; Pilot sync keeps updating only the original.
        c.PilotId = null;
        return c;
    }

    private static string? NullIfEmpty(string? v) => string.IsNullOrEmpty(v) ? null : v;
}
