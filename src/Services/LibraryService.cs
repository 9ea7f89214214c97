using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalraVex.AppCore;
using JalraVex.Models;
using JalraVex.Services.C2pa;

namespace JalraVex.Services
{
    /// <summary>
    /// The FTX Library — a permanent, canonical media collection at
    /// &lt;Pictures&gt;/FTX Library.
    /// </summary>
    public static class LibraryService
    {
        /// <summary>
        /// Resolved on every read, so the path follows the current user's Pictures folder rather
        /// than being cached.
        /// </summary>
        public static string Root =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "FTX Library");

        public static string EnsureRoot()
        {
            // CreateDirectory does nothing when the folder already exists, so this is safe to call
            // before every add.
            Directory.CreateDirectory(Root);
            return Root;
        }

        /// <summary>
        /// Copies assets into the Library, filed as YYYY/MM/DD (today),
        /// originals byte-for-byte. Remote assets are downloaded first.
        /// </summary>
        public static async Task<(int added, int failed)> AddAsync(IReadOnlyList<MediaAsset> assets)
        {
            var cm = AppState.Shared;
            string root = EnsureRoot();

            // Reads the clock once, so a batch started just before midnight is filed under one
            // date; every asset in one call shares this one folder.
            var now = DateTime.Now;
            string destFolder = Path.Combine(root,
                now.Year.ToString(),
                now.Month.ToString("00"),
                now.Day.ToString("00"));
            Directory.CreateDirectory(destFolder);

            int added = 0, failed = 0, signed = 0;
            for (int i = 0; i < assets.Count; i++)
            {
                var asset = assets[i];
                cm.StatusMessage = $"Adding to Library ({i + 1}/{assets.Count}): {asset.Filename}";
                try
                {
                    // A name already taken in this day's folder gets a number, so a second file
                    // of the same name never overwrites the first: IMG_0001_2.jpg, IMG_0001_3.jpg.
                    string dest = Path.Combine(destFolder, asset.Filename);
                    for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(destFolder, $"{Path.GetFileNameWithoutExtension(asset.Filename)}_{n}{Path.GetExtension(asset.Filename)}");
                    if (asset.IsRemote)
                    {
                        // The download lands in a staging file first and is then moved, so a
                        // failed download never leaves a partial file at the destination.
                        string staged = await ExportProcessor.DownloadRemoteAsync(asset);
                        File.Move(staged, dest, overwrite: true);
                    }
                    else
                    {
                        await Task.Run(() => File.Copy(asset.FilePath, dest, overwrite: true));
                    }
                    // Counted as added before signing, so a signing failure never turns a
                    // successful copy into a failure.
                    added++;
                    if (await SignLibraryCopyAsync(dest, asset)) signed++;
                }
                catch (Exception e)
                {
                    failed++;
                    Console.WriteLine($"[FTX-Library] add failed {asset.Filename}: {e.Message}");
                }
            }

            string sign = signed > 0 ? $", {signed} signed" : "";
            cm.StatusMessage = failed == 0
                ? $"Added {added} to FTX Library{sign}"
                : $"Added {added} to FTX Library{sign}, {failed} failed";
            return (added, failed);
        }

        /// <summary>Signs a fresh Library copy in place as an imported asset.</summary>
        private static async Task<bool> SignLibraryCopyAsync(string dest, MediaAsset asset)
        {
            // Returns false without throwing when signing is unavailable or the file type cannot
            // be signed, which keeps unsigned copies out of the signed count.
            if (!C2paManager.IsSigningAvailable || !C2paManager.CanSign(dest)) return false;
            try
            {
                // Only force a read when this asset hasn't been checked yet.
                bool forceRead = !asset.C2paChecked;
                // Validates the existing manifest against the copy only when an earlier check
                // found one; otherwise null is passed.
                string? validateFrom =
                    asset.C2paChecked && asset.C2paHasManifest ? dest : null;
                await C2paManager.SignInPlaceAsync(
                    dest, asset, "c2pa.imported", validateFrom,
                    forceRead);
                return true;
            }
            catch (Exception ex)
            {
                FtxLog.Error("[C2PA] library signing failed for " + asset.Filename, ex);
                return false;
            }
        }

        /// <summary>Library button: adds the selected assets.</summary>
        public static async Task AddSelectionAsync()
        {
            var cm = AppState.Shared;
            var items = cm.Assets.Where(a => a.IsSelected).ToList();
            if (items.Count == 0)
            {
                cm.StatusMessage = "Select photos to add to the Library";
                return;
            }
            await AddAsync(items);
        }
    }
}
