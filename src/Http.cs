using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WellaZa
{
    /// <summary>GET and form POST to the API; an answer outside 2xx throws ApiException.</summary>
    internal static class Http
    {
        public static string Get(string url, string bearer)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Accept = "application/json";
            if (!string.IsNullOrEmpty(bearer)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            return Send(req);
        }

        public static string PostForm(string url, Dictionary<string, string> form)
        {
            var body = Encoding.UTF8.GetBytes(string.Join("&",
                form.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? ""))));
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Accept = "application/json";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = body.Length;
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            return Send(req);
        }

        static string Send(HttpWebRequest req)
        {
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse()) return Read(resp);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                int status;
                string text;
                using (var resp = (HttpWebResponse)ex.Response)
                {
                    status = (int)resp.StatusCode;
                    text = Read(resp);
                }
                string code = "", detail = "";
                try
                {
                    var j = Json.Parse(text);
                    code = Json.Str(j, "error");
                    detail = Json.Str(j, "error_description");
                    if (detail.Length == 0) detail = Json.Str(j, "message");
                }
                catch { }
                throw new ApiException(status, code, detail,
                    "HTTP " + status + (code.Length > 0 ? " " + code : "") + (detail.Length > 0 ? ": " + detail : ""));
            }
        }

        static string Read(HttpWebResponse resp)
        {
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }
    }
}
