using System;
using System.IO;
using System.Linq;
using System.Text;
using JalraVex.Models;

namespace JalraVex.Services;

/// <summary>
/// Writes the exiftool config that declares the ftx XMP namespace and the custom properties placed
/// in it, so exiftool can write them (list fields as bags).
/// </summary>
public static class FtxExifToolConfig
{
    private static readonly object Gate = new();

    /// <summary>Returns the config path, or null when it could not be written.</summary>
    public static string? Ensure(IptcPanelConfig cfg)
    {
        var sb = new StringBuilder();
        sb.Append("%Image::ExifTool::UserDefined = (\n");
        sb.Append("    'Image::ExifTool::XMP::Main' => {\n");
        foreach (var prefix in XmpFieldContract.UsedPrefixes(cfg).Where(p => p == XmpFieldContract.FtxPrefix))
            sb.Append($"        {prefix} => {{ SubDirectory => {{ TagTable => 'Image::ExifTool::UserDefined::{prefix}' }} }},\n");
        sb.Append("    },\n);\n");
        sb.Append("%Image::ExifTool::UserDefined::ftx = (\n");
        sb.Append("    GROUPS => { 0 => 'XMP', 1 => 'XMP-ftx', 2 => 'Image' },\n");
        sb.Append($"    NAMESPACE => {{ 'ftx' => '{XmpFieldContract.FtxNamespace}' }},\n");
        sb.Append("    WRITABLE => 'string',\n");
        foreach (var d in cfg.CustomFields)
        {
            var (prefix, name) = XmpFieldContract.ResolveTarget(d);
            if (prefix != XmpFieldContract.FtxPrefix) continue;
            sb.Append(CustomFieldTypes.IsList(d.ValueType) ? $"    {name} => {{ List => 'Bag' }},\n" : $"    {name} => {{ }},\n");
        }
        sb.Append(");\n1;\n");

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalraVex", "ftx-exiftool.config");
        lock (Gate)
        {
            try
            {
                var text = sb.ToString();
                // Rewritten only when the definitions changed.
                if (!File.Exists(path) || File.ReadAllText(path) != text)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, text);
                }
                return path;
            }
            catch (Exception ex) { FtxLog.Error("exiftool config write failed", ex); return null; }
        }
    }
}
