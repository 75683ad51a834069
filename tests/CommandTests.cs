/*
 * Each test drives Program.Run through the inherited Run helper, passing a logs folder from Game()
 * and the input lines with the key first. It then checks the printed text and the files the site
 * stored under Received or in the game folder. Report and upload numbers are read back from the
 * output with regular expressions, because the site hands them out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace SolvaNix.Tests
{
    // Each job through the program's command reading, against the stand-in.
    public class CommandTests : SiteTests
    {
        [Fact]
        public async Task SignInAsksAgainUntilTheKeyIsKnown()
        {
            var output = await Run(Game(), "not-a-key", Key, "quit");
            // The prompt has no newline, so the refusal lands on the same line as "Key: ";
            // carriage returns are dropped so the check holds with either line ending.
            Assert.Contains("Key: This key is not known to lorraren.com.\nKey: Signed in as Demo Member, approved.", output.Replace("\r", ""));
        }

        [Fact]
        public async Task PlacesSendsTheLogsAndAddOnsFolders()
        {
            var logs = Game();
            var output = await Run(logs, Key, "places");
            // The expected add-ons folder is Interface/AddOns under the parent of the logs folder.
            var addOns = Path.Combine(Path.GetDirectoryName(logs), "Interface", "AddOns");
            Assert.Equal("Logs: " + logs + "\nAddOns: " + addOns + "\n", File.ReadAllText(Path.Combine(Received, "places", Key + ".txt")));
            // Each line sent comes back as its own reply, and the program prints the replies
            // joined with "; ".
            Assert.Contains("Noted Logs: " + logs + "; Noted AddOns: " + addOns, output);
        }

        [Fact]
        public async Task ReportSendsTheScreenshotWithItsNoteAndTime()
        {
            var shot = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shot.png");
            // The bytes are only compared as a copy; the write time is set so the seconds expected
            // in note.txt are known.
            File.WriteAllBytes(shot, new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            File.SetLastWriteTimeUtc(shot, DateTimeOffset.FromUnixTimeSeconds(1765000000).UtcDateTime);
            var output = await Run(Game(), Key, "report feature " + shot, "Bigger maps, please");
            var number = Regex.Match(output, "Note: feature request (\\d+)").Groups[1].Value;
            var report = Path.Combine(Received, "reports", number);
            Assert.Equal(File.ReadAllBytes(shot), File.ReadAllBytes(Path.Combine(report, "shot.png")));
            Assert.Equal("feature 1765000000\nBigger maps, please", File.ReadAllText(Path.Combine(report, "note.txt")));
        }

        [Fact]
        public async Task ReportOfAMissingScreenshotSaysSoAndGoesOn()
        {
            // The empty line answers the note prompt, "report bug x" has an unknown kind, and
            // "streets" shows that commands still run after both.
            var output = await Run(Game(), Key, "report problem /no/such/shot.png", "", "report bug x", "streets");
            Assert.Contains("'/no/such/shot.png'", output);
            // The missing path appears in the printed exception message and no report is filed.
            Assert.DoesNotContain("problem report", output);
            Assert.Contains("Use: report problem PATH, or report feature PATH", output);
            Assert.Contains("Goldshire Road", output);
        }

        [Fact]
        public async Task StreetsAndSharedPrintTheSitesText()
        {
            var output = await Run(Game(), Key, "streets", "shared");
            Assert.Contains(File.ReadAllText(Path.Combine(Data, "streets.txt")), output);
            Assert.Contains(File.ReadAllText(Path.Combine(Data, "shared.txt")), output);
        }

        [Fact]
        public async Task AlertsPrintEachMessageWithItsLink()
        {
            var output = await Run(Game(), Key, "alerts");
            Assert.Contains("The site is down for upkeep on Sunday. https://lorraren.com/news", output);
        }

        [Fact]
        public async Task UploadSendsWhatIsNewInEachFinishedLog()
        {
            var logs = Game();
            var log = Path.Combine(logs, "WoWCombatLog-121526_010000.txt");
            var small = Path.Combine(logs, "WoWCombatLog-121526_020000.txt");
            // Each call builds 600 numbered lines starting at from, so Lines(600) is exactly what
            // is appended later and can be compared on its own.
            string Lines(int from) => string.Concat(Enumerable.Range(from, 600).Select(i => "12/15 01:00:00.000  SPELL_DAMAGE,Player-1,\"Lorra\",0x511,Creature-0,\"Boar\"," + i + "\n"));
            File.WriteAllText(log, Lines(0));
            File.WriteAllText(small, Lines(0).Substring(0, 1000));
            // Setting both files back by QuietFor makes them count as finished even while the game
            // runs.
            foreach (var file in new[] { log, small }) File.SetLastWriteTimeUtc(file, DateTime.UtcNow - CombatLogs.QuietFor);

            var first = await Run(logs, Key, "upload");
            var number = Regex.Match(first, "WoWCombatLog-121526_010000.txt: report (\\d+)").Groups[1].Value;
            Assert.Equal(File.ReadAllText(log), File.ReadAllText(Path.Combine(Received, "uploads", number, "WoWCombatLog-121526_010000.txt")));
            // The 1000-byte log must not be sent, so its name may not appear at all.
            Assert.DoesNotContain("020000", first);

            File.AppendAllText(log, Lines(600));
            // This run sends only the 600 appended lines, starting at the offset the first run
            // saved; its second "upload" finds nothing new and prints the last line checked below.
            var second = await Run(logs, Key, "upload", "upload");
            number = Regex.Match(second, "WoWCombatLog-121526_010000.txt: report (\\d+)").Groups[1].Value;
            Assert.Equal(Lines(600), File.ReadAllText(Path.Combine(Received, "uploads", number, "WoWCombatLog-121526_010000.txt")));
            Assert.EndsWith("No finished logs.\n", second.Replace("\r", ""));
        }

        [Fact]
        public async Task NoticesGoAfterTheKeptOnesOnce()
        {
            var logs = Game();
            var lua = Path.Combine(Path.GetDirectoryName(logs), "WTF", "Account", "ME", "SavedVariables", "LorraRen.lua");
            // One notice is already kept, holding an escaped backslash, quotes and a newline,
            // which must survive the rewrite unchanged.
            File.WriteAllText(lua, "LorraRenSeen = 3\nLorraRenNotices = {\n\"Kept in C:\\\\new folder, \\\"quoted\\\"\\nover two lines\", -- [1]\n}\n");

            Assert.Contains("2 notices written into the game.", await Run(logs, Key, "notices"));
            // The second run writes none, since the first marked the site's two notices delivered.
            Assert.Contains("0 notices written into the game.", await Run(logs, Key, "notices"));
            // New notices follow the kept one, numbered on from [1].
            Assert.Equal("LorraRenSeen = 3\nLorraRenNotices = {\n\"Kept in C:\\\\new folder, \\\"quoted\\\"\\nover two lines\", -- [1]\n" +
                "\"Welcome to LorraRen.\", -- [2]\n\"Your log from Tuesday is ready.\", -- [3]\n}\n", File.ReadAllText(lua));
        }

        [Fact]
        public async Task InstallListAndUndoAnAddOn()
        {
            var logs = Game();
            var addOn = Path.Combine(Path.GetDirectoryName(logs), "Interface", "AddOns", "LorraRen");
            Directory.CreateDirectory(addOn);
            File.WriteAllText(Path.Combine(addOn, "old.lua"), "old");

            // The lines are produced lazily, so the asserts between yields run when Run asks for
            // its next line: after install has finished and before addons and undo.
            IEnumerable<string> Lines()
            {
                yield return Key;
                yield return "install lorraren";
                Assert.True(File.Exists(Path.Combine(addOn, "LorraRen.toc")));
                Assert.False(File.Exists(Path.Combine(addOn, "old.lua")));
                // The replaced folder's old file now lies under AddOns.BackupFolder.
                Assert.True(File.Exists(Path.Combine(AddOns.BackupFolder, "LorraRen", "old.lua")));
                yield return "addons";
                yield return "undo";
            }
            var output = await Run(logs, Lines());
            Assert.Contains("LorraRen replaced", output);
            Assert.Contains("LorraRen 1.0 installed", output);
            Assert.Contains("The add-on is back as it was.", output);
            // After undo the folder holds exactly the old file and nothing of the install.
            Assert.Equal(new[] { "old.lua" }, Directory.GetFiles(addOn).Select(Path.GetFileName));
        }

        [Fact]
        public async Task UpdateFetchesTheNewerRelease()
        {
            var output = await Run(Game(), Key, "update");
            // The printed path is where Download stored the release; its bytes must equal the
            // site's release file.
            var path = Regex.Match(output, "Version 1.1.0 lies at (.*)").Groups[1].Value.Trim();
            Assert.Equal(File.ReadAllBytes(Path.Combine(Data, "releases", "LorraRen-1.1.0.zip")), File.ReadAllBytes(path));
        }
    }
}
