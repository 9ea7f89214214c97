/*
 * Keeps the Send Log as one JSON array. Load falls back to an empty list, and Save writes the
 * first 500 entries in the order given, under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using JalraVex.Models;

namespace JalraVex.Services;

// The Send Log, kept across launches. Entries live in one small JSON file
// in AppData; at most the first 500 entries are written.
public static class SendLogStorage
{
    private static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraVex", "sendlog.json");
    private static readonly object Gate = new();

    public static List<SendLogEntry> Load()
    {
        try
        {
            // A missing file, a JSON null or any read or parse error all give an empty list.
            if (System.IO.File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<SendLogEntry>>(System.IO.File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception) { }
        return new();
    }

    public static void Save(IEnumerable<SendLogEntry> entries)
    {
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                // Take(500) keeps the leading entries, so callers must put the ones to keep first.
                // Any error is swallowed.
                System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(entries.Take(500)));
            }
        }
        catch (Exception) { }
    }
}
