/*
 * Wraps the client's HTTP calls to the configured server: status check, generation log,
 * announcement list and marking one announcement seen. Every public method goes through Call,
 * which sends the request with the API key header and turns the JSON reply into a dictionary, or
 * returns null on any failure. ToResult and the Bool/Str readers then copy fields into result
 * objects, whose defaults (false, empty string) stand when the server is unreachable or a field is
 * missing. Each request carries DeviceId.Value, and CheckStatus also sends AppVersion, which
 * HasUpdate compares with the server's latest version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace CalraRa
{
    // 服务端接口:状态、生成日志、公告。任何调用都不抛异常,失败时 Reachable = false
    public static class ApiClient
    {
        /// <summary>
        /// Sent with every status check and used as the baseline by ApiResult.HasUpdate.
        /// </summary>
        internal const string AppVersion = "1.0.2";
        /// <summary>
        /// Applies to both connecting and reading, so one call can take about 5 s per phase before
        /// it counts as unreachable.
        /// </summary>
        private const int TimeoutMs = 5000;

        public static ApiResult CheckStatus()
        {
            // Query values are URL-encoded; e.g. a device id containing a space goes out as "+".
            Dictionary<string, object> d = Call("GET", "/api/status?device=" + Esc(DeviceId.Value) + "&version=" + AppVersion, null);
            ApiResult r = ToResult(d);
            // With no reply, the status fields keep their defaults: Enabled and Banned false,
            // strings empty.
            if (d == null) return r;
            r.Enabled = Bool(d, "enabled");
            r.Banned = Bool(d, "banned");
            r.BanReason = Str(d, "banReason");
            r.LatestVersion = Str(d, "latestVersion");
            r.VersionNotes = Str(d, "versionNotes");
            r.VersionUrl = Str(d, "versionUrl");
            return r;
        }

        public static ApiResult Log(int qty, string content)
        {
            // The body is form-encoded and qty is written as a plain integer; multi-line content
            // is escaped, so its newlines survive as %0A.
            return ToResult(Call("POST", "/api/log", "device=" + Esc(DeviceId.Value) + "&qty=" + qty + "&content=" + Esc(content)));
        }

        public static AnnouncementsResult GetAnnouncements()
        {
            AnnouncementsResult r = new AnnouncementsResult();
            Dictionary<string, object> d = Call("GET", "/api/announcements?device=" + Esc(DeviceId.Value), null);
            // Unreachable leaves Reachable false and Items empty, the same shape as an empty list
            // from the server.
            if (d == null) return r;
            r.Reachable = true;
            r.Ok = Bool(d, "ok");
            object items;
            // JavaScriptSerializer yields JSON arrays as object[], so any other shape of "items"
            // is treated as no announcements.
            if (d.TryGetValue("items", out items) && items is object[])
            {
                foreach (object o in (object[])items)
                {
                    Dictionary<string, object> a = o as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped rather than failing the whole
                    // list.
                    if (a == null) continue;
                    object id;
                    // A missing id becomes 0; missing title or content become empty strings
                    // through Str.
                    r.Items.Add(new Announcement
                    {
                        Id = a.TryGetValue("id", out id) ? Convert.ToInt32(id) : 0,
                        Title = Str(a, "title"),
                        Content = Str(a, "content"),
                        Unseen = Bool(a, "unseen")
                    });
                }
            }
            return r;
        }

        public static ApiResult MarkSeen(int id)
        {
            return ToResult(Call("POST", "/api/announcements/seen", "device=" + Esc(DeviceId.Value) + "&id=" + id));
        }

        // 发送请求并解析 JSON 对象;连接失败、超时或内容无法解析时返回 null
        private static Dictionary<string, object> Call(string method, string path, string form)
        {
            // With no server configured, nothing is sent and every caller sees an unreachable
            // result.
            if (string.IsNullOrEmpty(AppConfig.ServerUrl)) return null;
            try
            {
                // ServerUrl has its trailing '/' stripped by AppConfig, so joining it with a path
                // that starts with '/' gives a single slash.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(AppConfig.ServerUrl + path);
                req.Method = method;
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                // Set on every request, including GETs; the value comes from client.ini or from
                // the test harness.
                req.Headers["X-Api-Key"] = AppConfig.ApiKey;
                if (form != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(form);
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = body.Length;
                    // ContentLength must be set before the request stream is opened; the bytes are
                    // UTF-8, matching the encoding used for the body.
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // A reply whose JSON root is an array or a scalar casts to null, which callers
                    // handle the same way as a network failure.
                    return new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>;
                }
            }
            catch
            {
                // GetResponse throws WebException for error statuses, so HTTP errors, timeouts and
                // parse errors all end here as null.
                return null;
            }
        }

        private static ApiResult ToResult(Dictionary<string, object> d)
        {
            ApiResult r = new ApiResult();
            if (d == null) return r;
            // Reachable means only that a JSON object came back; Ok is read separately from the
            // reply.
            r.Reachable = true;
            r.Ok = Bool(d, "ok");
            return r;
        }

        private static string Esc(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        private static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            // Only a real JSON true counts; a string "true" or the number 1 reads as false.
            return d.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing or null fields become "", and numbers are turned into text, so callers never
            // receive null from here.
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
    }

    public class ApiResult
    {
        public bool Reachable { get; set; }
        public bool Ok { get; set; }
        public bool Enabled { get; set; }
        public bool Banned { get; set; }
        public string BanReason { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public string VersionNotes { get; set; } = "";
        public string VersionUrl { get; set; } = "";

        // 服务端给出的版本比当前程序新
        public bool HasUpdate
        {
            get
            {
                Version latest;
                // Compares component by component, so "1.0.10" beats "1.0.2"; an empty or
                // unparsable LatestVersion gives false, and an equal version gives false.
                return Version.TryParse(LatestVersion, out latest) && latest > new Version(ApiClient.AppVersion);
            }
        }
    }

    public class AnnouncementsResult
    {
        public bool Reachable { get; set; }
        public bool Ok { get; set; }
        /// <summary>
        /// Never null: it starts empty and GetAnnouncements only appends to it.
        /// </summary>
        public List<Announcement> Items { get; private set; } = new List<Announcement>();
    }

    public class Announcement
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public bool Unseen { get; set; }
    }
}
