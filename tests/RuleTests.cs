/*
 * Checks CombatLogs.Compress, GameNotices.Find, AddOns.Install and AddOns.Undo directly on
 * temporary files, without the command loop or the site's replies.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace SolvaNix.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests : SiteTests
    {
        [Fact]
        public void CompressCutsBackToTheLastLineEnd()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var log = Path.Combine(folder, "WoWCombatLog.txt");
            var gz = Path.Combine(folder, "part.gz");
            File.WriteAllText(log, "one\ntwo\nhalf a li");

            // The length allowed, 1000, lies past the end of the file, yet Compress stops at 8,
            // the end of "one\ntwo\n", since the last line has no line end.
            Assert.Equal(8, CombatLogs.Compress(log, 0, 1000, gz));
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(gz), CompressionMode.Decompress)))
                Assert.Equal("one\ntwo\n", reader.ReadToEnd());
        }

        // rest is the file with the table cut out, as Refresh cuts it.
        [Theory]
        [InlineData("LorraRenNotices = {\n\"a\", -- [1]\n}\n\nX = 1\n", true, "X = 1\n", "a")]
        [InlineData("X = 1\nLorraRenNotices = {\n\"a\", -- [1]\n\"b\", -- [2]\n}\n", true, "X = 1\n", "a|b")]
        [InlineData("X = 1\nLorraRenNotices = nil\nY = 2\n", true, "X = 1\nY = 2\n", "")]
        [InlineData("X = 1\n", true, "X = 1\n", "")]
        [InlineData("LorraRenNotices = 5\n", false, null, "")]
        [InlineData("LorraRenNotices = {\n\"a\",", false, null, "")]
        [InlineData("LorraRenNotices = {\n\"C:\\\\new \\\"x\\\"\\nnext\",\n}\n", true, "", "C:\\new \"x\"\nnext")]
        public void FindReadsTheNoticesTable(string lua, bool readable, string rest, string notices)
        {
            var waiting = new List<string>();
            // Find gives in start and end the span of the table, its name line through its closing
            // line, and returns false for a value that is neither a table nor nil and for a table
            // that never closes; readable notices go into waiting with their escapes undone.
            Assert.Equal(readable, GameNotices.Find(lua, out int start, out int end, waiting));
            // A negative start means the file has no table, as for "X = 1\n", and the whole file
            // is the rest.
            if (readable) Assert.Equal(rest, start < 0 ? lua : lua.Substring(0, start) + lua.Substring(end));
            Assert.Equal(notices, string.Join("|", waiting));
        }

        // A stray file, or a folder missing from the download after another was put in.
        [Theory]
        [InlineData("../evil.lua", "Stray")]
        [InlineData("Stray/more.lua", "Stray", "Missing")]
        public void InstallThatFailsLeavesTheAddOnsFolderAsItWas(string entry, params string[] folders)
        {
            var addOns = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(addOns, "Stray"));
            File.WriteAllText(Path.Combine(addOns, "Stray", "old.lua"), "old");
            var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Stray-1.0.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntry("Stray/new.lua");
                archive.CreateEntry(entry);
            }
            // Folders names what the install must write: only Stray in the first case, and Stray
            // plus Missing in the second, where the zip has no Missing folder.
            var addOn = new Api.AddOn { Name = "Stray", Folders = folders };

            Assert.Throws<InvalidDataException>(() => AddOns.Install(zip, addOn, addOns));
            // After the failure the only file left is the original old.lua: nothing from the zip
            // and no backup copy inside the add-ons folder.
            Assert.Equal(new[] { Path.Combine(addOns, "Stray", "old.lua") }, Directory.GetFiles(addOns, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void UndoRemovesANewFolderAndRefusesWithoutABackup()
        {
            var addOns = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(addOns, "Fresh"));
            Directory.CreateDirectory(Path.Combine(addOns, "Unkept"));

            // false marks a folder the install created, so Undo deletes it.
            AddOns.Undo(new Dictionary<string, bool> { { "Fresh", false } }, addOns);
            Assert.False(Directory.Exists(Path.Combine(addOns, "Fresh")));
            // true says the folder replaced another, but no backup exists to restore, so Undo
            // throws IOException and leaves the folder in place.
            Assert.Throws<IOException>(() => AddOns.Undo(new Dictionary<string, bool> { { "Unkept", true } }, addOns));
            Assert.True(Directory.Exists(Path.Combine(addOns, "Unkept")));
        }
    }
}
