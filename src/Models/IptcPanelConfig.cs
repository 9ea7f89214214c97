using System;
using System.Collections.Generic;

namespace JalraVex.Models;

/// <summary>
/// Which standard fields the metadata panel shows and the user's custom XMP fields; stored as JSON
/// inside the settings file.
/// </summary>
public sealed class IptcPanelConfig
{
    /// <summary>Ids of standard fields the user has hidden; every other field is visible.</summary>
    public List<string> HiddenStandardFields { get; set; } = new();
    public List<CustomFieldDef> CustomFields { get; set; } = new();

    public bool IsStandardVisible(string id) => !HiddenStandardFields.Contains(id);

    public void SetStandardVisible(string id, bool visible)
    {
        HiddenStandardFields.Remove(id);
        if (!visible) HiddenStandardFields.Add(id);
    }
}

/// <summary>A user-defined metadata field, stored under XmpProperty or ftx:&lt;sanitized label&gt;.</summary>
public sealed class CustomFieldDef
{
    /// <summary>Stable storage key; the label may be renamed.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "";
    /// <summary>"text", "textarea" or "list".</summary>
    public string ValueType { get; set; } = "text";
    /// <summary>"prefix:Name", or null for the ftx namespace.</summary>
    public string? XmpProperty { get; set; }
    public bool Visible { get; set; } = true;
}

public static class CustomFieldTypes
{
    public static bool IsList(string? valueType) => valueType == "list";
}
