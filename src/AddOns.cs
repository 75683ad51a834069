using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SolvaNix
{
    // Puts the add-ons the server knows about into the add-ons folder of this computer. What was there
    // before is kept in the backup folder and can be put back.
    static class AddOns
    {
        public static string BackupFolder { get { return Path.Combine(Settings.Folder, "addon-backup"); } }
        static string StagingFolder { get { return Path.Combine(Settings.Folder, "addon-staging"); } }

        // The add-ons folder of the game that wrote the counted log.
        public static string FindAddOnsFolder(string logsFolder)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(logsFolder))
            {
                // GetParent of a path that ends in a separator returns that same folder, so the
                // trailing separator is trimmed first. That way "...\_retail_\Logs\" gives
                // "...\_retail_".
                var game = Directory.GetParent(logsFolder.TrimEnd('\\', '/'));
                if (game != null) candidates.Add(Path.Combine(game.FullName, "Interface", "AddOns"));
            }
            var folder = CombatLogs.FindLogsFolder();
            if (folder != "")
            {
                var game = Directory.GetParent(folder.TrimEnd('\\', '/'));
                if (game != null) candidates.Add(Path.Combine(game.FullName, "Interface", "AddOns"));
            }
            // The game that wrote the log comes first, and the found install is only a fallback.
            // The result is "" when neither candidate folder exists.
            return candidates.FirstOrDefault(Directory.Exists) ?? "";
        }

        public static string Sha256Of(string path)
        {
            using (var algorithm = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(algorithm.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        public static bool IsInstalled(string addOnsFolder, Api.AddOn a)
        {
            // An add-on with no folders never counts as installed.
            return a.Folders.Length != 0 && a.Folders.All(f => Directory.Exists(Path.Combine(addOnsFolder, f)));
        }

        // Unpacks the zip into a work folder, takes the add-on folders out and puts them into the add-ons
        // folder. What is already there goes to the backup folder. Returns, per folder, whether it had
        // been there.
        public static Dictionary<string, bool> Install(string zipPath, Api.AddOn a, string addOnsFolder)
        {
            // Each call gets its own subfolder, so concurrent installs and leftovers from an
            // earlier failed run never mix.
            var staging = Path.Combine(StagingFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var existed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // The finally below always removes the work folder, and ignores a failure to do so so
            // that it cannot hide the exception that got there. A failure part-way undoes the
            // folders already put in, so the add-ons folder is left as it was.
            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var name = entry.FullName.Replace('\\', '/');
                        // Every entry, folder entries too, must lie under one of the add-on's
                        // folders and hold no "..". A single stray entry aborts the install before
                        // anything in the add-ons folder is touched.
                        var safe = !name.Contains("..") &&
                            a.Folders.Any(f => name.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase));
                        if (!safe) throw new InvalidDataException("The download holds a file outside the add-on's folder: " + name);
                        // Folder entries carry no data; the folders come from the files' own
                        // paths.
                        if (name.EndsWith("/")) continue;
                        var target = Path.Combine(staging, name.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                Directory.CreateDirectory(BackupFolder);
                foreach (var folder in a.Folders)
                {
                    var from = Path.Combine(staging, folder);
                    if (!Directory.Exists(from)) throw new InvalidDataException("The download does not hold the " + folder + " folder.");
                    var target = Path.Combine(addOnsFolder, folder);
                    var backup = Path.Combine(BackupFolder, folder);
                    var had = Directory.Exists(target);
                    // Only one backup per folder is kept, so the previous backup is dropped before
                    // the current copy moves in.
                    if (Directory.Exists(backup)) Directory.Delete(backup, true);
                    // The old folder must be out of the way before the new one moves in, since
                    // Directory.Move fails when the target exists.
                    if (had) MoveFolder(target, backup);
                    // Noted only once the old folder is in the backup, so an undo never takes an
                    // incomplete backup for it.
                    existed[folder] = had;
                    MoveFolder(from, target);
                }
                return existed;
            }
            catch { Undo(existed, addOnsFolder); throw; }
            finally { try { Directory.Delete(staging, true); } catch { } }
        }

        public static void Undo(Dictionary<string, bool> existed, string addOnsFolder)
        {
            foreach (var pair in existed)
            {
                var target = Path.Combine(addOnsFolder, pair.Key);
                var backup = Path.Combine(BackupFolder, pair.Key);
                // This is checked before the target is deleted, so the current copy stays when
                // there is nothing to put back.
                if (pair.Value && !Directory.Exists(backup)) throw new IOException("The previous version of " + pair.Key + " is no longer kept.");
                if (Directory.Exists(target)) Directory.Delete(target, true);
                // A folder that was not there before the install is only removed.
                if (pair.Value) MoveFolder(backup, target);
            }
        }

        static void MoveFolder(string from, string to)
        {
            // Directory.Move throws IOException across volumes, for instance; the folder is then
            // copied and the source deleted.
            try { Directory.Move(from, to); }
            catch (IOException) { CopyFolder(from, to); Directory.Delete(from, true); }
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (var folder in Directory.GetDirectories(from)) CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }
}
