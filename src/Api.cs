/*
 * Wraps the site's HTTP endpoints in static methods that share one HttpClient, one base address
 * and one User-Agent. Most calls go through Send, which adds the bearer key when there is one,
 * turns a failed connection or an "error" field into an ApiException, and returns the raw body.
 * Answers are read with regular expressions instead of a JSON parser: Field pulls out one string
 * value, and list endpoints are split into objects with a pattern that only matches braces holding
 * no nested braces. Download streams a body to a file, and Upload posts a file in numbered pieces,
 * passing the report number from each answer into the next request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolvaNix
{
    /// <summary>
    /// Its message is meant to be shown as it is: either the server's own error text or a note that
    /// the site could not be reached.
    /// </summary>
    class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    // Talks to lorraren.com: who owns a key, sends this computer's places, and in the end a finished
    // combat log. Getting no answer at all throws an ApiException with a message of its own.
    static class Api
    {
        // The environment variable LORRAREN_URL, when it is set, points the program at another site.
        static readonly string BaseUrl = Environment.GetEnvironmentVariable("LORRAREN_URL") ?? "https://lorraren.com";

        /// <summary>
        /// For example "LorraRen-Windows/1.2.3", taken from the first three parts of the assembly
        /// version.
        /// </summary>
        static readonly string UserAgent = "LorraRen-Windows/" + typeof(Api).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Every call shares this one client. The timeout applies to each request separately, so it
        /// covers each upload piece and each whole Download response.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        public class Me
        {
            public string Name;
            public bool Approved;
            public bool Admin;
        }

        public static async Task<Me> WhoAmI(string key)
        {
            var json = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/me"), key);
            // Name falls back to a fixed text when the answer has no string "name". Approved and
            // Admin are true only when a bare true follows the key, so a missing key, false, or
            // the quoted string "true" all give false.
            return new Me
            {
                Name = Field(json, "name") ?? "LorraRen member",
                Approved = Regex.IsMatch(json, "\"approved\"\\s*:\\s*true"),
                Admin = Regex.IsMatch(json, "\"admin\"\\s*:\\s*true")
            };
        }

        public static async Task<string> SendPlaces(string key, string text)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/places")
            {
                Content = new StringContent(text, Encoding.UTF8, "text/plain")
            };
            var json = await Send(req, key);
            // The server answers with the lines it says.
            var said = new List<string>();
            // With no "said" array the group is empty and the result is an empty string. Each
            // quoted item is unescaped with Regex.Unescape, and an item it rejects is kept raw.
            // For example, ["a","b"] gives "a; b".
            var array = Regex.Match(json, "\"said\"\\s*:\\s*\\[(.*)\\]", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(array.Groups[1].Value, "\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                try { said.Add(Regex.Unescape(m.Groups[1].Value)); } catch { said.Add(m.Groups[1].Value); }
            }
            return string.Join("; ", said);
        }

        // The notices for this account.
        public class Notice
        {
            public long Id;
            public string Message;
        }

        public static async Task<Notice[]> Notices(string key)
        {
            var json = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/notices"), key);
            var list = new List<Notice>();
            // Each brace pair with no braces inside counts as one notice. An object with no string
            // "message" or no numeric "id" is skipped.
            foreach (Match m in Regex.Matches(json, "\\{[^{}]*\\}"))
            {
                var msg = Field(m.Value, "message");
                long id;
                if (msg != null && long.TryParse(Regex.Match(m.Value, "\"id\"\\s*:\\s*(\\d+)").Groups[1].Value, out id))
                    list.Add(new Notice { Id = id, Message = msg });
            }
            return list.ToArray();
        }

        public static async Task NoticesDelivered(string key, IEnumerable<long> ids)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/notices");
            // Ids go as one comma-separated form field, so 4, 7 and 9 are sent as "4,7,9". An
            // empty sequence sends an empty value.
            req.Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("ids", string.Join(",", ids))
            });
            await Send(req, key);
        }

        // Sends a problem report or a feature request with a screenshot. Comes back with the number it got.
        public static async Task<string> SendShot(string key, long at, string kind, string note, string path)
        {
            var content = new MultipartFormDataContent
            {
                { new StringContent(at.ToString()), "time" },
                { new StringContent(kind), "kind" },
                { new StringContent(note ?? ""), "note" }
            };
            var shot = new ByteArrayContent(File.ReadAllBytes(path));
            // The extension is compared without regard to case, and any extension other than .png
            // is labelled JPEG.
            bool png = Path.GetExtension(path).ToLowerInvariant() == ".png";
            shot.Headers.ContentType = new MediaTypeHeaderValue(png ? "image/png" : "image/jpeg");
            // The quotes are added here by hand because the header writes Name and FileName
            // exactly as given.
            shot.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                { Name = "\"shot\"", FileName = "\"" + Path.GetFileName(path) + "\"" };
            content.Add(shot);
            var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/report") { Content = content };
            var json = await Send(req, key);
            // When the answer has no numeric "number", the group is empty and the text ends with
            // nothing after the kind. Any kind other than "problem" is labelled a feature request.
            string number = Regex.Match(json, "\"number\"\\s*:\\s*(\\d+)").Groups[1].Value;
            return (kind == "problem" ? "problem report " : "feature request ") + number;
        }

        public static async Task<string> Streets(string key)
        {
            return await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/streets"), key);
        }

        public static async Task<string> Shared(string key)
        {
            return await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/shared"), key);
        }

        public class Alert
        {
            public string Message;
            public string Link;
        }

        // The add-ons the server knows about.
        public class AddOn
        {
            public string Name;
            public string Version;
            public string Url;
            public string Sha256;
            public string[] Folders;
        }

        public class AppRelease
        {
            public Version Version;
            public string Url;
            public string Sha256;
        }

        public static async Task<AddOn[]> AddOns(string key)
        {
            var json = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/addons"), key);
            var list = new List<AddOn>();
            foreach (Match m in Regex.Matches(json, @"\{[^{}]*\}"))
            {
                var name = Field(m.Value, "name");
                var url = Field(m.Value, "url");
                // Only download links that start with BaseUrl plus a slash are kept, so add-ons
                // offered from another host are dropped.
                if (name == null || url == null || !url.StartsWith(BaseUrl + "/")) continue;
                var folders = new List<string>();
                // Only folder names made of letters, digits, underscores and hyphens are taken.
                // AddOns.Install relies on these names to accept zip entries and to build paths
                // under the add-ons folder.
                foreach (Match f in Regex.Matches(Regex.Match(m.Value, "\"folders\"\\s*:\\s*\\[([^\\]]*)\\]").Groups[1].Value, "\"([A-Za-z0-9_\\-]+)\""))
                    folders.Add(f.Groups[1].Value);
                if (folders.Count == 0) continue;
                list.Add(new AddOn
                {
                    Name = name,
                    Version = Field(m.Value, "version") ?? "",
                    Url = url,
                    Sha256 = (Field(m.Value, "sha256") ?? "").ToLowerInvariant(),
                    Folders = folders.ToArray()
                });
            }
            return list.ToArray();
        }

        public static async Task<AppRelease> NewestApp()
        {
            // Sent without a key, so there is no Authorization header. The result is null when the
            // version cannot be parsed, when there is no url, or when the url points to another
            // host.
            var json = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/app"), null);
            var url = Field(json, "url");
            Version newest;
            if (!Version.TryParse(Field(json, "version") ?? "", out newest) || url == null || !url.StartsWith(BaseUrl + "/"))
                return null;
            return new AppRelease { Version = newest, Url = url, Sha256 = (Field(json, "sha256") ?? "").ToLowerInvariant() };
        }

        public static async Task<Alert[]> Alerts(string key)
        {
            var json = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/alerts"), key);
            var list = new List<Alert>();
            foreach (Match m in Regex.Matches(json, "\\{[^{}]*\\}"))
            {
                var message = Field(m.Value, "message");
                // Link stays null when the object has no string "link".
                if (message != null) list.Add(new Alert { Message = message, Link = Field(m.Value, "link") });
            }
            return list.ToArray();
        }

        public static async Task Download(string key, string url, string path)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            // This repeats Send's headers and its handling of a missing connection. However, a
            // successful status is not checked for an "error" field, and the body is written to
            // the file exactly as it arrives.
            if (!string.IsNullOrEmpty(key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            req.Headers.UserAgent.ParseAdd(UserAgent);
            HttpResponseMessage res;
            try { res = await http.SendAsync(req); }
            catch (Exception ex) { throw new ApiException("lorraren.com could not be reached. Check your internet connection. (" + ex.GetBaseException().Message + ")"); }
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new ApiException(Field(body, "error") ?? "lorraren.com answered with an error (" + (int)res.StatusCode + ").");
            }
            // File.Create replaces any file already at the path.
            using (var file = File.Create(path)) await res.Content.CopyToAsync(file);
        }

        const int ChunkBytes = 1572864; // 1.5 mebibytes

        // Sends the finished combat log as pieces, returning the report number.
        public static async Task<int> Upload(string key, string gzPath, string fileName, string title, long size, IProgress<int> progress)
        {
            long length = new FileInfo(gzPath).Length;
            // Rounded up so the last part-filled piece is counted. A 4,000,000-byte file gives
            // (4,000,000 + 1,572,863) / 1,572,864 = 3 pieces, the last holding 854,272 bytes. An
            // empty file still sends one piece of zero bytes.
            int total = (int)Math.Max(1, (length + ChunkBytes - 1) / ChunkBytes);
            // The first request sends report 0. Each answer's "report" number is then sent with
            // the following pieces. If an answer lacks the number, the previous value is kept.
            int report = 0;
            var buffer = new byte[ChunkBytes];
            using (var file = File.OpenRead(gzPath))
            {
                for (int index = 0; index < total; index++)
                {
                    int got = 0, read;
                    while (got < buffer.Length && (read = file.Read(buffer, got, buffer.Length - got)) > 0) got += read;
                    var content = new MultipartFormDataContent
                    {
                        { new StringContent(index.ToString()), "index" },
                        { new StringContent(total.ToString()), "total" },
                        { new StringContent(report.ToString()), "report" }
                    };
                    // The file name, title and the caller's size value, which is separate from the
                    // gz length, go only with the first piece.
                    if (index == 0)
                    {
                        content.Add(new StringContent(fileName), "filename");
                        content.Add(new StringContent(title), "title");
                        content.Add(new StringContent(size.ToString()), "size");
                    }
                    // The content covers only the first got bytes of the shared buffer. The buffer
                    // is refilled only after Send has awaited the answer to this piece.
                    var data = new ByteArrayContent(buffer, 0, got);
                    data.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    data.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = "\"chunk\"",
                        FileName = "\"" + fileName + "\""
                    };
                    content.Add(data);

                    var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/upload") { Content = content };
                    var json = await Send(req, key);
                    int returned;
                    if (int.TryParse(Regex.Match(json, "\"report\"\\s*:\\s*(\\d+)").Groups[1].Value, out returned)) report = returned;
                    // Progress is an integer percent. With 3 pieces it reports 33, 66 and 100.
                    if (progress != null) progress.Report((index + 1) * 100 / total);
                }
            }
            return report;
        }

        // One request to the server. Throws ApiException with the server's message when it answers with
        // an error, and with a message of its own when there is no answer at all.
        static async Task<string> Send(HttpRequestMessage req, string key)
        {
            // A null or empty key means the request goes out without an Authorization header.
            if (!string.IsNullOrEmpty(key))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            req.Headers.UserAgent.ParseAdd(UserAgent);
            HttpResponseMessage res;
            try { res = await http.SendAsync(req); }
            catch (Exception ex) { throw new ApiException("lorraren.com could not be reached. Check your internet connection. (" + ex.GetBaseException().Message + ")"); }
            // The body is read before the status is checked so that the server's "error" text can
            // become the message. A success status whose body holds a string "error" is treated as
            // a failure too.
            var body = await res.Content.ReadAsStringAsync();
            var error = Field(body, "error");
            if (!res.IsSuccessStatusCode || error != null)
                throw new ApiException(error ?? "lorraren.com answered with an error (" + (int)res.StatusCode + ").");
            return body;
        }

        static string Field(string json, string name)
        {
            // The name is placed into the pattern as it is, and only a string value matches, which
            // is why numeric fields such as id and report use their own patterns. The first match
            // anywhere in the text is used, and a value that Regex.Unescape rejects is returned
            // raw.
            var m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            try { return Regex.Unescape(m.Groups[1].Value); } catch { return m.Groups[1].Value; }
        }
    }
}
