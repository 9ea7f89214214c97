/*
 * Builds one list of columns from the panel config (fixed filename, rating, label and pick
 * columns, then visible standard fields, then visible custom fields) and runs every asset through
 * that list, as CSV rows or as JSON objects. Each writer rebuilds the columns, so the output
 * follows the config at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using JalraVex.Models;

namespace JalraVex.Services
{
    /// <summary>Exports the enabled IPTC metadata sets + rating/pick/label for
    /// a set of assets to CSV or JSON.</summary>
    public static class MetadataReportService
    {
        /// <summary>
        /// The getter turns one asset into the text for this column's cell.
        /// </summary>
        private sealed record Column(string Header, Func<MediaAsset, string> Get);

        private static List<Column> BuildColumns(IptcPanelConfig cfg)
        {
            // A rating of 0 and a None label or pick become empty cells, not "0" or "None".
            var cols = new List<Column>
            {
                new("Filename", a => a.Filename),
                new("Rating", a => a.Rating > 0 ? a.Rating.ToString() : ""),
                new("Color Label", a => a.ColorLabel != ColorLabel.None ? a.ColorLabel.ToString() : ""),
                new("Pick", a => a.PickStatus != PickStatus.None ? a.PickStatus.ToString() : ""),
            };
            // Only metadata fields that are enabled.
            foreach (var f in StandardIptcFields.All)
                if (cfg.IsStandardVisible(f.Id)) cols.Add(new Column(f.Label, f.Get));
            foreach (var f in cfg.CustomFields)
                if (f.Visible)
                {
                    // The getter keeps only the id, and an asset with no value for it yields an
                    // empty cell.
                    var id = f.Id;
                    cols.Add(new Column(f.Label, a =>
                        a.CustomValues.TryGetValue(id, out var v) ? v : ""));
                }
            return cols;
        }

        public static void WriteCsv(string path, IReadOnlyList<MediaAsset> assets, IptcPanelConfig cfg)
        {
            var cols = BuildColumns(cfg);
            var sb = new StringBuilder();
            // Rows end in CRLF.
            sb.Append(string.Join(",", cols.Select(c => Escape(c.Header)))).Append("\r\n");
            foreach (var a in assets)
                sb.Append(string.Join(",", cols.Select(c => Escape(c.Get(a))))).Append("\r\n");
            // Passing true writes a UTF-8 byte order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        public static void WriteJson(string path, IReadOnlyList<MediaAsset> assets, IptcPanelConfig cfg)
        {
            var cols = BuildColumns(cfg);
            var rows = new List<SortedDictionary<string, string>>(assets.Count);
            foreach (var a in assets)
            {
                // Ordinal sorting puts each object's keys in a fixed, culture-independent order
                // rather than in column order.
                var d = new SortedDictionary<string, string>(System.StringComparer.Ordinal);
                foreach (var c in cols)
                {
                    var v = c.Get(a);
                    // Empty values are left out, so an unrated asset has no "Rating" key at all.
                    if (!string.IsNullOrEmpty(v)) d[c.Header] = v;
                }
                // Path is added to every row and replaces any column whose header is "Path".
                d["Path"] = a.FilePath;
                rows.Add(d);
            }
            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            File.WriteAllText(path, JsonSerializer.Serialize(rows, opts), new UTF8Encoding(false));
        }

        private static string Escape(string? v)
        {
            v = v ?? "";
            // A comma, a quote, a line feed or a carriage return triggers quoting.
            if (v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r'))
                return "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }
    }
}
