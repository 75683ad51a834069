using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaNix.Tests
{
    // Starts the lorraren.com stand-in once for all tests, on a loopback port with its shipped data,
    // and points the program at it, and its own folder at a new one, before Api and Settings are
    // first used.
    public abstract class SiteTests
    {
        protected const string Key = "demo-key";
        protected static readonly string Data = Path.Combine(AppContext.BaseDirectory, "site");
        protected static readonly string Received = Path.Combine(Data, "received");

        static SiteTests()
        {
            if (Directory.Exists(Received)) Directory.Delete(Received, true);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            var site = Site.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", Data });
            site.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("LORRAREN_URL", site.Urls.First());
        }

        // A game folder on disk, with one account; returns its Logs folder.
        protected static string Game()
        {
            var game = Directory.CreateTempSubdirectory("game").FullName;
            foreach (var folder in new[] { "Logs", "Interface/AddOns", "WTF/Account/ME/SavedVariables" })
                Directory.CreateDirectory(Path.Combine(game, folder));
            return Path.Combine(game, "Logs");
        }

        // Types the lines to the program as a user would, and returns what it printed.
        protected static async Task<string> Run(string logs, IEnumerable<string> lines)
        {
            var output = new StringWriter();
            await Program.Run(logs, new Lines(lines.GetEnumerator()), output);
            return output.ToString();
        }

        protected static Task<string> Run(string logs, params string[] lines)
        {
            return Run(logs, (IEnumerable<string>)lines);
        }

        // Hands the program one line at a time, so that a test can look at the disk between commands.
        class Lines : TextReader
        {
            readonly IEnumerator<string> lines;

            public Lines(IEnumerator<string> lines) { this.lines = lines; }

            public override string ReadLine() { return lines.MoveNext() ? lines.Current : null; }
        }
    }
}
