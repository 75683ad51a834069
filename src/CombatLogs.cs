using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;

namespace SolvaNix
{
    static class CombatLogs
    {
        // The smallest size of a log, in bytes.
        public const long MinimumBytes = 20 * 1024;

        // How long a log must be untouched before the game is taken to have finished writing it.
        public static readonly TimeSpan QuietFor = TimeSpan.FromMinutes(10);

        // The Logs folder of the World of Warcraft install, or "" when it cannot be told.
        public static string FindLogsFolder()
        {
            var candidates = new List<string>();
            // Both registry views are read, since 32-bit and 64-bit program entries are kept apart
            // on 64-bit Windows. Registry entries come before the fixed guesses below.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                // A view or key that cannot be opened is skipped.
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = root.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\World of Warcraft"))
                    {
                        var path = key?.GetValue("InstallPath") as string;
                        if (path != null) candidates.Add(Path.Combine(path, "Logs"));
                    }
                }
                catch { }
            }
            foreach (var root in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"C:\Games", @"D:\World of Warcraft", @"E:\World of Warcraft"
            })
            {
                // GetFolderPath can return "" for a special folder the system does not have.
                if (string.IsNullOrEmpty(root)) continue;
                candidates.Add(Path.Combine(root, "World of Warcraft", "_retail_", "Logs"));
                candidates.Add(Path.Combine(root, "_retail_", "Logs"));
            }
            return candidates.FirstOrDefault(Directory.Exists) ?? "";
        }

        // The combat logs in a folder, oldest first.
        public static List<FileInfo> List(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<FileInfo>();
            // Oldest by creation time, which can differ from name order.
            return new DirectoryInfo(folder).GetFiles("WoWCombatLog*.txt").OrderBy(f => f.CreationTimeUtc).ToList();
        }

        // The current length of a file the game may still be writing to, or -1 when it cannot be read.
        public static long LengthOf(string path)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the file open while the game holds it for
                // writing.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return f.Length;
            }
            catch { return -1; }
        }

        // Whether a program of the game is running.
        public static bool GameRunning()
        {
            foreach (var name in new[] { "Wow", "WowT", "WowB" })
                if (Process.GetProcessesByName(name).Length > 0) return true;
            return false;
        }

        // Writes the bytes from start to end as one gz file and returns the end it used: a log the game
        // was still writing to can end part-way through a line, and that last one is left out.
        public static long Compress(string path, long start, long end, string gzPath)
        {
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // end is first clamped to the current length.
                end = Math.Min(end, src.Length);
                // Then end is pulled back to a line end. For example, with start 0, end 1000 and
                // the last newline at 950, end becomes 951.
                end = LastLineEnd(src, start, end);
                src.Position = start;
                using (var dst = File.Create(gzPath))
                using (var gz = new GZipStream(dst, CompressionLevel.Optimal))
                {
                    var buffer = new byte[1 << 20];
                    long left = end - start;
                    while (left > 0)
                    {
                        int read = src.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        // Stops early if the file has become shorter than expected.
                        if (read <= 0) break;
                        gz.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            // The end actually used, so the next range can start there.
            return end;
        }

        // The position just behind the last line ending before end; end itself when there is none in the
        // last 256 KiB of the range.
        static long LastLineEnd(FileStream src, long start, long end)
        {
            // 1 << 18 = 262144. For example, end 1,000,000 searches from 737,856, or from start
            // when that is later.
            long from = Math.Max(start, end - (1 << 18));
            var tail = new byte[end - from];
            src.Position = from;
            // Read may return fewer bytes than asked for, so the loop keeps reading until the tail
            // is full or the file ends.
            int read = 0, got;
            while (read < tail.Length && (got = src.Read(tail, read, tail.Length - read)) > 0) read += got;
            for (int i = read - 1; i >= 0; i--)
                if (tail[i] == '\n') return from + i + 1;
            return end;
        }
    }
}
