/*
 * Defines the fixed catalogue of standard IPTC fields the program edits, grouped into content,
 * creator, location and workflow sections. Each entry pairs a stable id and a display label with
 * its group, a namespaced property name such as dc:title, and a getter and a setter on a
 * MediaAsset string property. Callers can therefore read or write any field generically by
 * iterating the table. Lookups go by id or by group with ordinal comparison, and a group counts as
 * visible when an IptcPanelConfig shows at least one of its fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraVex.Models;

public static class StandardIptcFields
{
    /// <summary>
    /// Group keys are compared ordinally, so the exact spelling and upper case here must match the
    /// group values passed to InGroup and IsGroupVisible.
    /// </summary>
    public const string GroupContent = "CONTENT";
    public const string GroupCreator = "CREATOR";
    public const string GroupLocation = "LOCATION";
    public const string GroupWorkflow = "WORKFLOW";

    /// <summary>
    /// Lists the four groups in the order content, creator, location, workflow, which is also the
    /// order their fields appear in All.
    /// </summary>
    public static readonly IReadOnlyList<string> Groups = new[] { GroupContent, GroupCreator, GroupLocation, GroupWorkflow };

    /// <summary>
    /// Holds 22 entries with distinct ids: five content, seven creator, five location and five
    /// workflow fields. Keywords and supplemental categories are read and written as single
    /// strings, which SubstitutionContext.From splits on commas.
    /// </summary>
    public static readonly IReadOnlyList<StandardFieldInfo> All = new[]
    {
        new StandardFieldInfo("objectName",       "Title",            GroupContent,  "dc:title",               a => a.IptcObjectName,               (a, v) => a.IptcObjectName = v),
        new StandardFieldInfo("headline",         "Headline",         GroupContent,  "photoshop:Headline",      a => a.IptcHeadline,                 (a, v) => a.IptcHeadline = v),
        new StandardFieldInfo("caption",          "Caption",          GroupContent,  "dc:description",          a => a.IptcCaption,                  (a, v) => a.IptcCaption = v),
        new StandardFieldInfo("keywords",         "Keywords",         GroupContent,  "dc:subject",              a => a.IptcKeywords,                 (a, v) => a.IptcKeywords = v),
        new StandardFieldInfo("supCats",          "Sup. Categories",  GroupContent,  "photoshop:SupplementalCategories", a => a.IptcSupplementalCategories, (a, v) => a.IptcSupplementalCategories = v),

        new StandardFieldInfo("byline",           "Creator",          GroupCreator,  "dc:creator",              a => a.IptcByline,                   (a, v) => a.IptcByline = v),
        new StandardFieldInfo("bylineTitle",      "Creator Title",    GroupCreator,  "photoshop:AuthorsPosition",a => a.IptcBylineTitle,              (a, v) => a.IptcBylineTitle = v),
        new StandardFieldInfo("credit",           "Credit",           GroupCreator,  "photoshop:Credit",        a => a.IptcCredit,                   (a, v) => a.IptcCredit = v),
        new StandardFieldInfo("source",           "Source",           GroupCreator,  "photoshop:Source",        a => a.IptcSource,                   (a, v) => a.IptcSource = v),
        new StandardFieldInfo("copyright",        "Copyright",        GroupCreator,  "dc:rights",               a => a.IptcCopyright,                (a, v) => a.IptcCopyright = v),
        new StandardFieldInfo("contact",          "Contact",          GroupCreator,  "Iptc4xmpCore:CiEmailWork",a => a.IptcContact,                  (a, v) => a.IptcContact = v),
        new StandardFieldInfo("writer",           "Writer",           GroupCreator,  "photoshop:CaptionWriter", a => a.IptcCaptionWriter,            (a, v) => a.IptcCaptionWriter = v),

        new StandardFieldInfo("city",             "City",             GroupLocation, "photoshop:City",          a => a.IptcCity,                     (a, v) => a.IptcCity = v),
        new StandardFieldInfo("sublocation",      "Sublocation",      GroupLocation, "Iptc4xmpCore:Location",   a => a.IptcSublocation,              (a, v) => a.IptcSublocation = v),
        new StandardFieldInfo("state",            "State",            GroupLocation, "photoshop:State",         a => a.IptcProvinceState,            (a, v) => a.IptcProvinceState = v),
        new StandardFieldInfo("country",          "Country",          GroupLocation, "photoshop:Country",       a => a.IptcCountryName,              (a, v) => a.IptcCountryName = v),
        new StandardFieldInfo("countryCode",      "Country Code",     GroupLocation, "Iptc4xmpCore:CountryCode",a => a.IptcCountryCode,              (a, v) => a.IptcCountryCode = v),

        new StandardFieldInfo("instructions",     "Instructions",     GroupWorkflow, "photoshop:Instructions",  a => a.IptcInstructions,             (a, v) => a.IptcInstructions = v),
        new StandardFieldInfo("transRef",         "Job ID",           GroupWorkflow, "photoshop:TransmissionReference", a => a.IptcTransmissionRef,  (a, v) => a.IptcTransmissionRef = v),
        new StandardFieldInfo("category",         "Category",         GroupWorkflow, "photoshop:Category",      a => a.IptcCategory,                 (a, v) => a.IptcCategory = v),
        new StandardFieldInfo("urgency",          "Urgency",          GroupWorkflow, "photoshop:Urgency",       a => a.IptcUrgency,                  (a, v) => a.IptcUrgency = v),
        new StandardFieldInfo("editStatus",       "Edit Status",      GroupWorkflow, "IPTC:EditStatus",          a => a.IptcEditStatus,               (a, v) => a.IptcEditStatus = v),
    };

    /// <summary>
    /// Linear, case-sensitive search that returns null for an unknown id; for example,
    /// ById("Title") finds nothing because that field's id is objectName.
    /// </summary>
    public static StandardFieldInfo? ById(string id) => All.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Yields fields lazily in table order, and an unknown group name gives an empty sequence.
    /// </summary>
    public static IEnumerable<StandardFieldInfo> InGroup(string group) => All.Where(f => string.Equals(f.Group, group, StringComparison.Ordinal));

    /// <summary>
    /// A group with no fields, such as an unknown name, is never visible because Any on an empty
    /// sequence is false.
    /// </summary>
    public static bool IsGroupVisible(IptcPanelConfig cfg, string group) => InGroup(group).Any(f => cfg.IsStandardVisible(f.Id));
}
