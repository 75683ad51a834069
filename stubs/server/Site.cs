// A stand-in for the lorraren.com site, so that LorraRen can be run and tested on this machine. It
// answers the paths that src/Api.cs calls, in the shapes that Api parses, from a data folder (the
// last argument): members.json, notices.json, alerts.json, streets.txt, shared.txt, and the zips
// NAME-VERSION.zip in addons/ and releases/. What it receives is written under received/ there.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

public static class Site
{
    record Member(string Key, string Name, bool Approved, bool Admin);
    record Notice(long Id, string Key, string Message);

    // An upload whose pieces are still coming.
    class Upload
    {
        public string FileName;
        public long Size;
        public int Next;
    }

    public static void Main(string[] args) => Build(args).Run();

    // The site, with ASP.NET's own arguments (--urls) first and the data folder last.
    public static WebApplication Build(string[] args)
    {
        var data = Path.GetFullPath(args[^1]);
        var received = Directory.CreateDirectory(Path.Combine(data, "received")).FullName;
        var delivered = Path.Combine(received, "delivered.txt");
        var uploads = new Dictionary<int, Upload>();
        var app = WebApplication.CreateBuilder(args[..^1]).Build();
        Console.WriteLine("What the site receives is written under " + received);

        T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(data, name)), JsonSerializerOptions.Web);
        IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
        Member Caller(HttpContext c) => (Member)c.Items["member"];
        string Url(HttpContext c, string path) => c.Request.Scheme + "://" + c.Request.Host + path;
        // A report's number: one more than the reports kept so far.
        int Next(string folder) => Directory.CreateDirectory(Path.Combine(received, folder)).GetDirectories().Length + 1;

        app.Use(async (c, next) =>
        {
            var member = Read<Member[]>("members.json").FirstOrDefault(m => c.Request.Headers.Authorization == "Bearer " + m.Key);
            if (member == null && !c.Request.Path.StartsWithSegments("/api/app"))
            {
                await Error("This key is not known to lorraren.com.", 401).ExecuteAsync(c);
                return;
            }
            c.Items["member"] = member;
            await next();
        });

        app.MapGet("/api/me", (HttpContext c) => Results.Json(new { name = Caller(c).Name, approved = Caller(c).Approved, admin = Caller(c).Admin }));

        app.MapPost("/api/places", async (HttpContext c) =>
        {
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            Directory.CreateDirectory(Path.Combine(received, "places"));
            await File.WriteAllTextAsync(Path.Combine(received, "places", Caller(c).Key + ".txt"), text);
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l != "");
            return Results.Json(new { said = lines.Select(l => "Noted " + l) });
        });

        app.MapGet("/api/notices", (HttpContext c) =>
        {
            var done = File.Exists(delivered) ? File.ReadAllLines(delivered) : new string[0];
            return Results.Json(Read<Notice[]>("notices.json")
                .Where(n => n.Key == Caller(c).Key && !done.Contains(n.Id.ToString()))
                .Select(n => new { id = n.Id, message = n.Message }));
        });

        app.MapPost("/api/notices", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            await File.AppendAllLinesAsync(delivered, form["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries));
            return Results.Json(new { delivered = true });
        });

        app.MapPost("/api/report", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var shot = form.Files["shot"];
            if (shot == null) return Error("A report needs a screenshot.");
            int number = Next("reports");
            var folder = Directory.CreateDirectory(Path.Combine(received, "reports", number.ToString())).FullName;
            await File.WriteAllTextAsync(Path.Combine(folder, "note.txt"), form["kind"] + " " + form["time"] + "\n" + form["note"]);
            using (var file = File.Create(Path.Combine(folder, Path.GetFileName(shot.FileName)))) await shot.CopyToAsync(file);
            return Results.Json(new { number });
        });

        app.MapGet("/api/streets", () => Results.Text(File.ReadAllText(Path.Combine(data, "streets.txt"))));
        app.MapGet("/api/shared", () => Results.Text(File.ReadAllText(Path.Combine(data, "shared.txt"))));
        app.MapGet("/api/alerts", () => Results.Text(File.ReadAllText(Path.Combine(data, "alerts.json")), "application/json"));

        app.MapGet("/api/addons", (HttpContext c) => Results.Json(Directory.GetFiles(Path.Combine(data, "addons"), "*.zip").Select(zip =>
        {
            using var archive = ZipFile.OpenRead(zip);
            var (name, version) = NameAndVersion(zip);
            var folders = archive.Entries.Select(e => e.FullName.Replace('\\', '/').Split('/')[0]).Distinct();
            return new { name, version, url = Url(c, "/api/addons/" + Path.GetFileName(zip)), sha256 = Sha256(zip), folders };
        }).ToList()));
        app.MapGet("/api/addons/{file}", (string file) => Results.File(Path.Combine(data, "addons", Path.GetFileName(file)), "application/zip"));

        app.MapGet("/api/app", (HttpContext c) =>
        {
            var newest = Directory.GetFiles(Path.Combine(data, "releases")).MaxBy(f => Version.Parse(NameAndVersion(f).Version));
            if (newest == null) return Results.Json(new { });
            return Results.Json(new { version = NameAndVersion(newest).Version, url = Url(c, "/api/app/" + Path.GetFileName(newest)), sha256 = Sha256(newest) });
        });
        app.MapGet("/api/app/{file}", (string file) => Results.File(Path.Combine(data, "releases", Path.GetFileName(file)), "application/octet-stream"));

        app.MapPost("/api/upload", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            int index = int.Parse(form["index"]), total = int.Parse(form["total"]), report = int.Parse(form["report"]);
            Upload upload;
            if (index == 0)
            {
                report = Next("uploads");
                upload = uploads[report] = new Upload { FileName = Path.GetFileName(form["filename"].ToString()), Size = long.Parse(form["size"]) };
                Directory.CreateDirectory(Path.Combine(received, "uploads", report.ToString()));
                await File.WriteAllTextAsync(Path.Combine(received, "uploads", report.ToString(), "title.txt"), form["title"]);
            }
            else if (!uploads.TryGetValue(report, out upload) || upload.Next != index)
                return Error("No upload of report " + report + " waits for piece " + index + ".");
            var folder = Path.Combine(received, "uploads", report.ToString());
            var gzPath = Path.Combine(folder, "upload.gz");
            using (var gz = new FileStream(gzPath, FileMode.Append)) await form.Files["chunk"].CopyToAsync(gz);
            upload.Next++;
            if (index < total - 1) return Results.Json(new { report });
            // The last piece: the joined gzip is unpacked under the log's own name.
            uploads.Remove(report);
            var log = Path.Combine(folder, upload.FileName);
            using (var gz = new GZipStream(File.OpenRead(gzPath), CompressionMode.Decompress))
            using (var file = File.Create(log))
                await gz.CopyToAsync(file);
            long length = new FileInfo(log).Length;
            if (length != upload.Size) return Error("The upload unpacked to " + length + " bytes, not " + upload.Size + ".");
            return Results.Json(new { report });
        });

        return app;
    }

    // "NAME-VERSION.zip" gives NAME and VERSION.
    static (string Name, string Version) NameAndVersion(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        int dash = name.LastIndexOf('-');
        return (name[..dash], name[(dash + 1)..]);
    }

    static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
}
