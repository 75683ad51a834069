/*
 * Runs a console client for a web service: once a key is accepted, each input line becomes one
 * command that calls Api, CombatLogs, GameNotices or AddOns and prints the outcome. Run owns both
 * loops, and Do picks the command by its first word. The command methods share the key, the logs
 * folder, the reader and the writer held by one Program. Upload keeps a byte offset per log on
 * disk so only new finished lines are sent, while the last install is kept only in memory, so undo
 * works only within the same run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SolvaNix
{
    // The start: LorraRen [LOGS_FOLDER]. Signs in with the member's key, then reads one command a line.
    class Program : IProgress<int>
    {
        /// <summary>
        /// Printed whenever a line matches no command, an empty line included.
        /// </summary>
        const string Commands = "Commands: places, upload, notices, report problem|feature PATH, streets, shared, alerts, addons, install NAME, undo, update, quit";

        readonly string key, logsFolder;
        readonly TextReader input;
        readonly TextWriter output;
        // What the last install of this run replaced, for undo.
        Dictionary<string, bool> lastInstall;

        Program(string key, string logsFolder, TextReader input, TextWriter output)
        {
            this.key = key;
            this.logsFolder = logsFolder;
            this.input = input;
            this.output = output;
        }

        static Task Main(string[] args)
        {
            // A first argument, when given, takes the place of the logs folder CombatLogs would
            // find.
            return Run(args.Length > 0 ? args[0] : CombatLogs.FindLogsFolder(), Console.In, Console.Out);
        }

        // Asks for the key until the site takes one, then runs commands until "quit" or the end of input.
        internal static async Task Run(string logsFolder, TextReader input, TextWriter output)
        {
            Api.Me me = null;
            string key = null;
            while (me == null)
            {
                output.Write("Key: ");
                key = input.ReadLine();
                // End of input before any key was accepted ends the program without running a
                // command.
                if (key == null) return;
                key = key.Trim();
                // Only an ApiException counts as a refused key and asks again; any other exception
                // leaves Run.
                try { me = await Api.WhoAmI(key); }
                catch (ApiException ex) { output.WriteLine(ex.Message); }
            }
            output.WriteLine("Signed in as " + me.Name + (me.Approved ? ", approved" : ", not approved yet") + (me.Admin ? ", admin." : "."));
            var program = new Program(key, logsFolder, input, output);
            string line;
            // Lines are trimmed before the quit check, so " quit " also stops.
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    // A failing command prints its message and the loop reads on;
                    // InvalidDataException is named apart because it does not derive from
                    // IOException, and any other exception type leaves Run.
                    if (!await program.Do(line.Trim())) output.WriteLine(Commands);
                }
                catch (Exception ex) when (ex is ApiException || ex is IOException || ex is InvalidDataException)
                {
                    output.WriteLine(ex.Message);
                }
            }
        }

        // Runs one command, or returns false when the line is none.
        async Task<bool> Do(string line)
        {
            // Splitting at the first space only keeps spaces in the rest, e.g. "report feature
            // C:\My Shots\a.png" gives "report" and "feature C:\My Shots\a.png"; command words are
            // matched case-sensitively.
            var words = line.Split(' ', 2);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "places":
                    output.WriteLine(await Api.SendPlaces(key, "Logs: " + logsFolder + "\nAddOns: " + AddOns.FindAddOnsFolder(logsFolder) + "\n"));
                    return true;
                case "report":
                    await SendReport(rest);
                    return true;
                case "streets":
                    output.WriteLine(await Api.Streets(key));
                    return true;
                case "shared":
                    output.WriteLine(await Api.Shared(key));
                    return true;
                case "alerts":
                    var alerts = await Api.Alerts(key);
                    foreach (var alert in alerts)
                        output.WriteLine(string.IsNullOrEmpty(alert.Link) ? alert.Message : alert.Message + " " + alert.Link);
                    if (alerts.Length == 0) output.WriteLine("No alerts.");
                    return true;
                case "upload":
                    await Upload();
                    return true;
                case "notices":
                    int written = await GameNotices.Refresh(key, logsFolder);
                    // A negative count means GameNotices left the game's files alone because the
                    // game is running.
                    output.WriteLine(written < 0 ? "The game is open; the notices wait until it is closed." : written + " notices written into the game.");
                    return true;
                case "addons":
                case "install":
                case "undo":
                    await AddOnCommand(words[0], rest);
                    return true;
                case "update":
                    await Update();
                    return true;
            }
            return false;
        }

        // report problem PATH or report feature PATH: the screenshot at PATH with a note.
        async Task SendReport(string rest)
        {
            var words = rest.Split(' ', 2);
            // "report problem" with no path, or a kind other than problem or feature, only prints
            // the usage.
            if (words.Length < 2 || (words[0] != "problem" && words[0] != "feature"))
            {
                output.WriteLine("Use: report problem PATH, or report feature PATH");
                return;
            }
            output.Write("Note: ");
            // The note is read before the screenshot is touched, so a line meant as the note is
            // used up even when the path turns out to be missing.
            var note = input.ReadLine() ?? "";
            var path = words[1].Trim();
            // The time sent is the screenshot's last write time in Unix seconds, not the time of
            // the report.
            long at = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
            output.WriteLine(await Api.SendShot(key, at, words[0], note, path));
        }

        // Sends the part of each finished log that was not sent yet.
        async Task Upload()
        {
            if (!Directory.Exists(logsFolder))
            {
                output.WriteLine("No logs folder was found.");
                return;
            }
            int sent = 0;
            foreach (var log in CombatLogs.List(logsFolder))
            {
                bool finished = !CombatLogs.GameRunning() || DateTime.UtcNow - log.LastWriteTimeUtc >= CombatLogs.QuietFor;
                // The end of the last upload of this log is kept in a file of its own.
                var sentTo = Path.Combine(Settings.Folder, log.Name + ".sent");
                // With no .sent file nothing of the log was sent yet, so the upload starts at byte
                // 0.
                long start = File.Exists(sentTo) ? long.Parse(File.ReadAllText(sentTo)) : 0;
                long length = CombatLogs.LengthOf(log.FullName);
                // Skips logs still being written and logs with fewer than CombatLogs.MinimumBytes
                // new bytes since the last upload.
                if (!finished || length - start < CombatLogs.MinimumBytes) continue;
                var gzPath = Path.Combine(Settings.Folder, log.Name + ".gz");
                // Compress packs from start and returns where it stopped, cut back to the last
                // line end, so a half-written line waits for a later upload; "one\ntwo\nhalf a li"
                // packed from 0 returns 8.
                long end = CombatLogs.Compress(log.FullName, start, length, gzPath);
                // The size passed is the unpacked byte count, end - start, and this object
                // receives the progress through Report.
                int report = await Api.Upload(key, gzPath, log.Name, Path.GetFileNameWithoutExtension(log.Name), end - start, this);
                output.WriteLine();
                output.WriteLine(log.Name + ": report " + report);
                // The offset is saved only after Api.Upload returned, so a failed upload leaves
                // start unchanged and the same bytes go next time.
                File.WriteAllText(sentTo, end.ToString());
                File.Delete(gzPath);
                sent++;
            }
            if (sent == 0) output.WriteLine("No finished logs.");
        }

        // The upload's progress, in percent.
        public void Report(int percent)
        {
            // Written without a newline so all percentages of one upload share a line, which
            // Upload then ends.
            output.Write(percent + "% ");
        }

        async Task AddOnCommand(string command, string name)
        {
            var folder = AddOns.FindAddOnsFolder(logsFolder);
            // An empty string from FindAddOnsFolder means no add-ons folder, and even undo stops
            // here.
            if (folder == "")
            {
                output.WriteLine("No add-ons folder was found.");
                return;
            }
            if (command == "undo")
            {
                if (lastInstall == null)
                {
                    output.WriteLine("No add-on was installed in this run.");
                    return;
                }
                // lastInstall is cleared only after Undo returns, so an Undo that throws can be
                // run again.
                AddOns.Undo(lastInstall, folder);
                lastInstall = null;
                output.WriteLine("The add-on is back as it was.");
                return;
            }
            var addOns = await Api.AddOns(key);
            if (command == "addons")
            {
                foreach (var a in addOns)
                    output.WriteLine(a.Name + " " + a.Version + (AddOns.IsInstalled(folder, a) ? " installed" : ""));
                return;
            }
            // Names match without regard to case, so a name typed in lower case still finds its
            // add-on.
            var addOn = addOns.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (addOn == null)
            {
                output.WriteLine("The site has no add-on named " + name + ".");
                return;
            }
            var zipPath = await Download(key, addOn.Url, addOn.Sha256);
            // The zip is deleted whether Install succeeds or throws; when it throws, lastInstall
            // keeps the earlier install because the assignment never happens.
            try { lastInstall = AddOns.Install(zipPath, addOn, folder); }
            finally { File.Delete(zipPath); }
            foreach (var pair in lastInstall)
                output.WriteLine(pair.Key + (pair.Value ? " replaced" : " new"));
        }

        async Task Update()
        {
            var app = await Api.NewestApp();
            if (app == null)
                output.WriteLine("The site offers no release of the program.");
            else if (app.Version <= typeof(Program).Assembly.GetName().Version)
                output.WriteLine("This is the newest version.");
            else
                output.WriteLine("Version " + app.Version + " lies at " + await Download(null, app.Url, app.Sha256));
        }

        // Downloads into the program's folder under the url's file name, and deletes a download whose
        // checksum is not the one given.
        static async Task<string> Download(string key, string url, string sha256)
        {
            // The local name is the last segment of the url's path, e.g.
            // ".../api/addons/X-1.0.zip" becomes X-1.0.zip in Settings.Folder, so a later download
            // of the same name overwrites it.
            var path = Path.Combine(Settings.Folder, Path.GetFileName(new Uri(url).LocalPath));
            await Api.Download(key, url, path);
            // The checksum strings are compared exactly, case included; on a mismatch the file is
            // removed first, and Run prints the InvalidDataException.
            if (AddOns.Sha256Of(path) == sha256) return path;
            File.Delete(path);
            throw new InvalidDataException("The download from " + url + " does not match its checksum.");
        }
    }
}
