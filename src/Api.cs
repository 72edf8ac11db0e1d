using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace WellaZa
{
    /// <summary>Calls of the elnoza.si connector API and the sentences its errors give the person.</summary>
    internal static class Api
    {
        public static List<Subject> Subjects(string apiBase, string prefix, string bearer)
        {
            var j = Json.Parse(Http.Get(apiBase.TrimEnd('/') + prefix + "/subjects", bearer));
            var list = new List<Subject>();
            object items;
            if (j.TryGetValue("subjects", out items) && items is IEnumerable)
                foreach (var item in (IEnumerable)items)
                {
                    var s = item as Dictionary<string, object>;
                    if (s == null) continue;
                    list.Add(new Subject { Id = Json.Str(s, "id"), Name = Json.Str(s, "name"), Ico = Json.Str(s, "ico"), Role = Json.Str(s, "role") });
                }
            return list;
        }

        public static string Explain(Exception ex)
        {
            var api = ex as ApiException;
            if (api != null)
            {
                switch (api.Status)
                {
                    case 401: return "Prihlásenie vypršalo alebo API kľúč nie je platný – prihláste sa znova.";
                    case 403: return "Váš účet nemá k tomu vo elnoza.si prístup.";
                    case 404: return "Adresa na serveri elnoza.si neexistuje – skontrolujte adresu API v rozšírených nastaveniach.";
                    default: return "Chyba servera elnoza.si (kód " + api.Status + (api.Code.Length > 0 ? ", " + api.Code : "") + ").";
                }
            }
            if (ex is WebException) return "Server elnoza.si je nedostupný – skontrolujte pripojenie na internet.";
            return ex.Message;
        }
    }
}
