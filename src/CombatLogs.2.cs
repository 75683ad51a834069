using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;

namespace SolvaNix
{
    // Finds the WoWCombatLog files the game writes on this computer.
    internal static class CombatLogs
    {
        // Anything smaller is not a log worth reading.
        public const long MinimumBytes = 20 * 1024;

        /// <summary>
        /// How long a log must go unchanged before it counts as finished.
        /// </summary>
        public static readonly TimeSpan QuietFor = TimeSpan.FromMinutes(10);

        public static string FindLogsFolder()
        {
            var candidates = new List<string>();

            // The game records where it was installed. Both registry views are read so
            // that an install is found whichever hive it was recorded in.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hive.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\World of Warcraft"))
                    {
                        var path = key?.GetValue("InstallPath") as string;
                        if (path != null) candidates.Add(Path.Combine(path, "Logs"));
                    }
                }
                catch { }
            }

            // Plus the places WoW is usually installed.
            foreach (var root in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"C:\Games",
                @"D:\World of Warcraft",
                @"E:\World of Warcraft"
            })
            {
                if (string.IsNullOrEmpty(root)) continue;
                candidates.Add(Path.Combine(root, "World of Warcraft", "_retail_", "Logs"));
                candidates.Add(Path.Combine(root, "_retail_", "Logs"));
            }

            // The registry entries come first, so a recorded install wins over the usual folders.
            // An empty string means nothing was found.
            return candidates.FirstOrDefault(Directory.Exists) ?? "";
        }

        /// <summary>
        /// Every log in the folder, oldest first by creation time.
        /// </summary>
        public static List<FileInfo> List(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<FileInfo>();
            // The file name filter is matched case-insensitively by Windows.
            return new DirectoryInfo(folder).GetFiles("WoWCombatLog*.txt").OrderBy(f => f.CreationTimeUtc).ToList();
        }

        /// <summary>
        /// The size of a file the game may be writing at this moment. The client may still have it
        /// open, so FileShare.ReadWrite is required; -1 means it could not be opened.
        /// </summary>
        public static long LengthOf(string path)
        {
            try
            {
                // FileShare.Delete as well, so the open does not stop the game from removing or
                // renaming the file.
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return s.Length;
            }
            catch { return -1; }
        }

        /// <summary>Whether a WoW client is running.</summary>
        public static bool GameRunning()
        {
            // The process names of the game client's builds, without the .exe extension.
            foreach (var name in new[] { "Wow", "WowT", "WowB" })
                if (Process.GetProcessesByName(name).Length > 0) return true;
            return false;
        }

        /// <summary>
        /// Gzips [start, end) of the file as it stands, cut back to the last complete line,
        /// and returns where that was.
        /// </summary>
        public static long Compress(string path, long start, long end, string gzPath)
        {
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The file may have shrunk since end was measured, so end is clamped to its
                // current length.
                end = Math.Min(end, src.Length);
                // Cutting at the last newline keeps a half-written final line for a later call
                // that starts at the returned position.
                end = LastLineEnd(src, start, end);
                // LastLineEnd moved the position, so it is set back before copying.
                src.Position = start;
                using (var dst = File.Create(gzPath))
                using (var gz = new GZipStream(dst, CompressionLevel.Optimal))
                {
                    var buf = new byte[1 << 20];
                    long left = end - start;
                    while (left > 0)
                    {
                        // Reads at most what is left, so no bytes past end are compressed even if
                        // the file grows meanwhile.
                        int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        // Stops early if the file ends sooner than expected.
                        if (n <= 0) break;
                        gz.Write(buf, 0, n);
                        left -= n;
                    }
                }
            }
            return end;
        }

        private static long LastLineEnd(FileStream src, long start, long end)
        {
            // Only the last 256 KB before end are searched for a line break.
            const int SafetyTail = 256 * 1024;
            // The search never reaches before start. For start 0 and end 1,000,000 it covers bytes
            // 737,856 to 999,999.
            long tail = Math.Max(start, end - SafetyTail);
            var buf = new byte[end - tail];
            src.Position = tail;
            int read = 0, n;
            while (read < buf.Length && (n = src.Read(buf, read, buf.Length - read)) > 0) read += n;
            for (int i = read - 1; i >= 0; i--)
                if (buf[i] == (byte)'\n') return tail + i + 1;
            // With no newline in the searched range the whole range is kept, so a line longer than
            // 256 KB is sent cut.
            return end; // no newline found
        }
    }
}
