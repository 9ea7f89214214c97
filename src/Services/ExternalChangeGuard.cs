using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalraVex.Models;

namespace JalraVex.Services
{
    /// <summary>
    /// Guards unsaved rating/keyword/GPS work against files that change on disk behind our back.
    ///
    /// When another program changes a file the user still has unsaved work on, the guard holds
    /// that file and lets the user decide instead: keep mine (our version is written over the
    /// external one) or use the disk copy (our in-RAM work is discarded).
    /// </summary>
    public static class ExternalChangeGuard
    {
        public enum Verdict { Unchanged, Refreshed, Held }

        // id → filename of every file currently held.
        private static readonly ConcurrentDictionary<Guid, string> HeldAssets = new ConcurrentDictionary<Guid, string>();

        public static bool IsHeld(MediaAsset a) => HeldAssets.ContainsKey(a.Id);
        public static int  HeldCount            => HeldAssets.Count;

        /// <summary>The held file names — for the status bar and the folder-close guard.</summary>
        public static IReadOnlyCollection<string> HeldNames => HeldAssets.Values.ToArray();

        /// <summary>
        /// Takes the file's current size and modification time as the known version and
        /// drops any hold on it. Remote files and files that cannot be read are left alone.
        /// </summary>
        public static void AdoptCurrentStamp(MediaAsset a)
        {
            if (a.IsRemote) return;
            // Nothing is adopted when the file cannot be read, so an existing hold stays in place.
            if (Stamp(a.FilePath) is not (var size, var mtime)) return;

            a.AdoptFileStamp(size, mtime);
            HeldAssets.TryRemove(a.Id, out _);
        }

        // ---------------------------------------------------------------- the user's two answers

        /// <summary>
        /// "Take the disk copy": the external change wins, and our in-RAM work is discarded.
        /// The thumbnail and the metadata are then reloaded from the file.
        /// </summary>
        public static void UseDisk(MediaAsset a)
        {
            Release(a);
            a.IsMetadataDirty    = false;
            a.MetadataLoaded     = false;
            a.CustomValuesLoaded = false;
            a.CustomValues.Clear();
            a.CustomOrphans.Clear();
            a.C2paChecked        = false;                              // the C2PA check follows the file too

            ImageProcessingService.InvalidateCache(a.FilePath);        // the preview must not show the old pixels
            ThumbnailService.DropDiskEntry(a);

            // The stamp is adopted only after the dirty flag and caches are reset; a check running
            // in between finds no pending work and refreshes quietly rather than holding the file
            // again.
            AdoptCurrentStamp(a);                                      // after here this version is the agreed one
            a.Thumbnail = null;
            _ = ThumbnailService.LoadThumbnailAsync(a);
            _ = MetadataService.ReadMetadataAsync(a);
        }

        /// <summary>
        /// "Keep my work": write OUR versions over the external ones. The dirty flag is only
        /// cleared when the write succeeds; the file's current stamp is adopted either way.
        /// </summary>
        public static async Task KeepMineAsync(MediaAsset a)
        {
            Release(a);
            // If the write fails the asset stays dirty, but the stamp below still takes the
            // external version as known, so the next check will not hold it again for the same
            // change.
            if (await MetadataWriter.WriteAsync(a)) a.IsMetadataDirty = false;
            AdoptCurrentStamp(a);                                      // ours now, whether or not the attempt landed
        }

        /// <summary>Drops the hold on the file without touching the asset.</summary>
        public static void Release(MediaAsset a) => HeldAssets.TryRemove(a.Id, out _);

        // ---------------------------------------------------------------- the check

        /// <summary>
        /// Called on every re-scan of every known file. Cheap when nothing changed — one stat
        /// call and two comparisons — because that is the common case by far.
        ///
        /// hasPendingWork is passed in rather than read off the asset so that the caller
        /// decides it at the moment of the check.
        /// </summary>
        public static Verdict Check(MediaAsset a, bool hasPendingWork)
        {
            if (a.IsRemote) return Verdict.Unchanged;   // remote files are not checked
            // A file that is missing or cannot be stat'ed counts as unchanged, so a deleted or
            // locked file is never held and never refreshed here.
            if (Stamp(a.FilePath) is not (var size, var mtime)) return Verdict.Unchanged;

            // Both size and modification time must match; an edit that keeps the size still
            // differs in mtime, and a copy that keeps the mtime can still differ in size.
            bool unchanged = mtime == a.LastModified && size == a.FileSize;
            // A file that went back to its known stamp loses any hold, so a hold lasts only as
            // long as the change does.
            if (unchanged) { HeldAssets.TryRemove(a.Id, out _); return Verdict.Unchanged; }

            if (!hasPendingWork)
            {
                // Without pending work there is nothing to lose, so the new stamp simply becomes
                // the known one.
                a.AdoptFileStamp(size, mtime);                         // refresh quietly; the next save writes onto this file
                HeldAssets.TryRemove(a.Id, out _);
                return Verdict.Refreshed;
            }

            // TryAdd succeeds only for the first check that finds this change, so repeated
            // re-scans of a held file log the warning once and keep returning Held.
            if (HeldAssets.TryAdd(a.Id, a.Filename))
                FtxLog.Warn($"held: {a.Filename} changed on disk while it had unsaved work");
            return Verdict.Held;
        }

        private static (long Size, DateTime Mtime)? Stamp(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                // Modification time is kept in UTC so that clock-zone changes do not count as an
                // edit.
                return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : null;
            }
            catch { return null; }
        }
    }
}
