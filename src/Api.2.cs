using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolvaNix
{
    internal class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    // Talks to lorraren.com. Every call carries the member's key as a Bearer token.
    //
    // The endpoints speak JSON. Parsing is done by hand: the keys are fixed
    // and the shapes shallow.
    internal static class Api
    {
        private const string BaseUrl = "https://lorraren.com";

        // A log is sent in pieces of this size (1.5 MB).
        private const int ChunkBytes = 1572864;

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        public class Me
        {
            public string Name;
            public bool Approved;
        }

        /// <summary>
        /// Uploads one log, in pieces, and returns the report number the site made for it.
        /// progress runs from 0 to 100 across the pieces sent so far.
        /// </summary>
        public static async Task<int> Upload(string key, string gzPath, string fileName, string title, long size, IProgress<int> progress)
        {
            long total = new FileInfo(gzPath).Length;
            // Ceiling division by ChunkBytes, at least one piece even for an empty file. A
            // 4,000,000-byte gzip gives (4,000,000 + 1,572,863) / 1,572,864 = 3 pieces.
            int chunks = (int)Math.Max(1, (total + ChunkBytes - 1) / ChunkBytes);
            int report = 0;
            // One buffer is reused for every piece; each part is sent and awaited before the next
            // read overwrites it.
            var buffer = new byte[ChunkBytes];

            using (var src = File.OpenRead(gzPath))
            {
                for (int i = 0; i < chunks; i++)
                {
                    // A Read may return less than was asked for, so fill the buffer fully.
                    int read = 0;
                    int n;
                    while (read < buffer.Length && (n = src.Read(buffer, read, buffer.Length - read)) > 0)
                        read += n;

                    // Every piece repeats its index, the piece count and the report number known
                    // so far, which is 0 until the site has returned one.
                    var form = new MultipartFormDataContent
                    {
                        { new StringContent(i.ToString()), "index" },
                        { new StringContent(chunks.ToString()), "total" },
                        { new StringContent(report.ToString()), "report" }
                    };
                    // Only the first piece carries the file name, title and original size; later
                    // pieces are tied to it through the report number.
                    if (i == 0)
                    {
                        form.Add(new StringContent(fileName), "filename");
                        form.Add(new StringContent(title), "title");
                        form.Add(new StringContent(size.ToString()), "size");
                    }
                    // Only the bytes read are sent, so the last piece may be shorter than
                    // ChunkBytes and an empty file sends zero bytes.
                    var part = new ByteArrayContent(buffer, 0, read);
                    part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    form.Add(part, "chunk", fileName);

                    var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/upload") { Content = form };
                    string page = await Send(req, key);

                    // A piece whose answer has no report number keeps the previous one; if none
                    // ever arrives the method returns 0.
                    var m = Regex.Match(page, "\"report\"\\s*:\\s*(\\d+)");
                    if (m.Success && int.TryParse(m.Groups[1].Value, out int r))
                        report = r;

                    if (progress != null)
                        progress.Report((i + 1) * 100 / chunks);
                }
            }
            return report;
        }

        public class Alert
        {
            public string Message;
            public string Link;
        }

        /// <summary>The alerts the site has for this member.</summary>
        public static async Task<Alert[]> Alerts(string key)
        {
            string page = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/alerts"), key);

            var found = new List<Alert>();
            // Every alert is a flat {...} object, so the ones that matter can be pulled
            // as flat objects too.
            foreach (Match obj in Regex.Matches(page, @"\{[^{}]*\}"))
            {
                // Objects without a message, such as an outer wrapper left flat after nesting, are
                // skipped.
                string message = Field(obj.Value, "message");
                if (message == null) continue;
                found.Add(new Alert { Message = message, Link = Field(obj.Value, "link") });
            }
            return found.ToArray();
        }

        /// <summary>Who a key acts for. Throws when the site refuses the key.</summary>
        public static async Task<Me> WhoAmI(string key)
        {
            string page = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/me"), key);
            // A missing name falls back to a fixed label; approved is false unless the answer
            // literally has "approved": true.
            return new Me
            {
                Name = Field(page, "name") ?? "LorraRen member",
                Approved = Regex.IsMatch(page, "\"approved\"\\s*:\\s*true")
            };
        }

        private static async Task<string> Send(HttpRequestMessage req, string key)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            req.Headers.UserAgent.ParseAdd("LorraRen-Windows/1.1");

            HttpResponseMessage res;
            try
            {
                // Any failure to send, timeouts included, becomes an ApiException with the
                // underlying message attached.
                res = await http.SendAsync(req);
            }
            catch (Exception ex)
            {
                throw new ApiException("lorraren.com could not be reached. Check your internet connection. (" + ex.GetBaseException().Message + ")");
            }

            string page = await res.Content.ReadAsStringAsync();

            // The site answers a refusal with { "error": "..." }, so that message is shown verbatim.
            string error = Field(page, "error");
            // An "error" field is treated as a refusal even on a success status.
            if (!res.IsSuccessStatusCode || error != null)
                throw new ApiException(error ?? ("lorraren.com answered with an error (" + (int)res.StatusCode + ")."));

            return page;
        }

        private static string Field(string json, string name)
        {
            // The value must be a JSON string; numbers, booleans and null are not matched and give
            // null.
            var m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            // Regex.Unescape handles common escapes; if it throws, the raw captured text is
            // returned instead.
            try { return Regex.Unescape(m.Groups[1].Value); } catch { return m.Groups[1].Value; }
        }
    }
}
