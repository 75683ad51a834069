using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolvaNix
{
    // Puts the notices for the account into the add-on's saved variables.
    static class GameNotices
    {
        const string Name = "LorraRenNotices";

        static bool GameRunning()
        {
            // Only Wow and WowT are checked here.
            return Process.GetProcessesByName("Wow").Length > 0 || Process.GetProcessesByName("WowT").Length > 0;
        }

        // The saved variables file of every account of the game folder.
        static string[] Files(string logsFolder)
        {
            if (string.IsNullOrEmpty(logsFolder)) return new string[0];
            var game = Directory.GetParent(logsFolder.TrimEnd('\\', '/'));
            // The game folder is the parent of Logs, and each folder under WTF\Account is one
            // account.
            var account = game == null ? "" : Path.Combine(game.FullName, "WTF", "Account");
            if (!Directory.Exists(account)) return new string[0];
            return Directory.GetDirectories(account)
                .Select(a => Path.Combine(a, "SavedVariables", "LorraRen.lua"))
                .Where(File.Exists).ToArray();
        }

        /// <summary>
        /// Escapes backslash, quote and newline, and drops carriage returns. Find undoes the first
        /// three.
        /// </summary>
        static string LuaQuote(string text)
        {
            var s = new StringBuilder("\"");
            foreach (var c in text)
            {
                if (c == '\\') s.Append("\\\\");
                else if (c == '"') s.Append("\\\"");
                else if (c == '\n') s.Append("\\n");
                else if (c != '\r') s.Append(c);
            }
            return s.Append('"').ToString();
        }

        // The LorraRenNotices table in the file, by its extent (start -1 when there is none) and the
        // notices it holds, or false when the table cannot be read.
        internal static bool Find(string lua, out int start, out int end, List<string> waiting)
        {
            // The assignment counts only at the start of a line, either at the very start of the
            // file or right after a newline.
            start = lua.StartsWith(Name + " = ") ? 0 : lua.IndexOf("\n" + Name + " = ", StringComparison.Ordinal);
            end = -1;
            if (start < 0) return true;
            // Skips the newline so that start points at the name.
            if (start > 0) start++;
            // The 3 is for " = ".
            int valueStart = start + Name.Length + 3;
            // A nil table is removed up to and including its line end.
            if (string.CompareOrdinal(lua, valueStart, "nil", 0, 3) == 0) { end = lua.IndexOf('\n', valueStart); end = end < 0 ? lua.Length : end + 1; return true; }
            if (valueStart >= lua.Length || lua[valueStart] != '{') return false;
            // The table is taken to end at the first line that begins with "}".
            int close = lua.IndexOf("\n}", valueStart, StringComparison.Ordinal);
            if (close < 0) return false;
            // Reverses LuaQuote's escapes for quote, newline and backslash in one pass, so that an
            // escaped backslash followed by n stays a backslash and an n.
            foreach (Match m in Regex.Matches(lua.Substring(valueStart, close - valueStart), "\"((?:[^\"\\\\]|\\\\.)*)\""))
                waiting.Add(Regex.Replace(m.Groups[1].Value, "\\\\(.)", e => e.Groups[1].Value == "n" ? "\n" : e.Groups[1].Value));
            // Following line breaks are included too, so cutting the table out leaves no blank
            // lines.
            end = close + 2;
            while (end < lua.Length && (lua[end] == '\r' || lua[end] == '\n')) end++;
            return true;
        }

        // Puts the waiting notices there. Returns how many were put, or -1 when the game is open and the
        // file is kept for another time.
        public static async Task<int> Refresh(string key, string logsFolder)
        {
            // Returns -1 before asking the server for anything.
            if (GameRunning()) return -1;
            var files = Files(logsFolder);
            if (files.Length == 0) return 0;
            var notices = await Api.Notices(key);
            if (notices.Length == 0) return 0;
            bool written = false;
            foreach (var file in files)
            {
                // Checked again before each file, since the game can start while files are
                // written. Files already written keep their notices, which are then marked
                // delivered below.
                if (GameRunning()) { if (written) break; return -1; }
                string lua;
                try { lua = File.ReadAllText(file, Encoding.UTF8); }
                catch (IOException) { continue; }
                var waiting = new List<string>();
                int start, end;
                if (!Find(lua, out start, out end, waiting)) continue;
                // The old table is cut out. Its notices stay in waiting and are written again
                // ahead of the new ones.
                if (start >= 0) lua = lua.Substring(0, start) + lua.Substring(end);
                waiting.AddRange(notices.Select(n => n.Message));
                var table = new StringBuilder(Name + " = {\n");
                for (int i = 0; i < waiting.Count; i++)
                    table.Append(LuaQuote(waiting[i])).Append(", -- [").Append(i + 1).Append("]\n");
                table.Append("}\n");
                if (lua.Length > 0 && !lua.EndsWith("\n")) lua += "\n";
                try
                {
                    // A copy of the file is made before it is overwritten.
                    File.Copy(file, file + ".app-backup", true);
                    // Written as UTF-8 without a byte order mark.
                    File.WriteAllText(file, lua + table.ToString(), new UTF8Encoding(false));
                    written = true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Notices are marked delivered only when at least one file was written; otherwise the
            // server still offers them next time.
            if (!written) return 0;
            await Api.NoticesDelivered(key, notices.Select(n => n.Id));
            return notices.Length;
        }
    }
}
