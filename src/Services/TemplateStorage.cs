/*
 * Stores metadata templates as one indented JSON file each, named by the template's Id, in a
 * ".templates" folder under the user's Pictures library. LoadAll reads every json file there and
 * returns the templates sorted by name. Save and Delete address the same Id-based file, so saving
 * a template again overwrites its earlier file. Failures are logged instead of thrown, and a
 * missing or unreadable folder yields an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using JalraVex.Models;

namespace JalraVex.Services;

/// <summary>Metadata templates: per-template json (the exact shape the import core reads) under the library.</summary>
public static class TemplateStorage
{
    private static readonly string Dir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
        "JalraVex Library", ".templates");

    public static List<MetadataTemplate> LoadAll()
    {
        var list = new List<MetadataTemplate>();
        try
        {
            if (!Directory.Exists(Dir)) return list;
            // Only top-level *.json files are read, and a file that fails to parse is logged and
            // skipped so one bad template does not hide the rest.
            foreach (var f in Directory.EnumerateFiles(Dir, "*.json"))
            {
                try
                {
                    var t = JsonSerializer.Deserialize<MetadataTemplate>(File.ReadAllText(f));
                    if (t != null) list.Add(t);
                }
                catch (System.Exception ex) { FtxLog.Error("template load failed " + Path.GetFileName(f), ex); }
            }
        }
        catch (System.Exception ex) { FtxLog.Error("template directory unreadable", ex); }
        return list.OrderBy(t => t.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void Save(MetadataTemplate t)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so the first save
            // creates it.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, t.Id.ToString() + ".json"),
                JsonSerializer.Serialize(t, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Exception ex) { FtxLog.Error("template save failed " + t.Name, ex); }
    }

    public static void Delete(MetadataTemplate t)
    {
        try { File.Delete(Path.Combine(Dir, t.Id.ToString() + ".json")); }
        catch (System.Exception ex) { FtxLog.Error("template delete failed " + t.Name, ex); }
    }
}
