using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace WellaZa
{
    /// <summary>Writes config.psd1, the PowerShell data file the engine reads.</summary>
    internal static class ConfigWriter
    {
        public static void Write(string api, string prefix, string mode, string tokenEndpoint, string clientId,
            string omegaDir, bool recalculate, bool importWhileOpen, List<Pairing> pairings)
        {
            var sb = new StringBuilder();
            sb.AppendLine("@{");
            sb.AppendLine("    Api = " + Q(api));
            sb.AppendLine("    Prefix = " + Q(prefix));
            sb.AppendLine("    Mode = " + Q(mode));
            sb.AppendLine("    TokenEndpoint = " + Q(tokenEndpoint));
            sb.AppendLine("    ClientId = " + Q(clientId));
            sb.AppendLine("    OmegaDir = " + Q(omegaDir));
            sb.AppendLine("    AutoImportPrepocty = " + B(recalculate));
            sb.AppendLine("    AutoImportWhileOpen = " + B(importWhileOpen));
            sb.AppendLine("    Pairings = @(");
            foreach (var p in pairings)
                sb.AppendLine("        @{ SubjectId = " + Q(p.SubjectId) + "; SubjectName = " + Q(p.SubjectName)
                    + "; OmegaFirm = " + Q(p.OmegaFirm) + "; OutDir = " + Q(p.OutDir) + "; EveryMinutes = " + p.EveryMinutes
                    + "; Issued = " + B(p.Issued) + "; Received = " + B(p.Received) + "; AutoImportBat = " + Q(p.AutoImportBat)
                    + "; OmegaFirmId = " + Q(p.OmegaFirmId) + "; OmegaUser = " + Q(p.OmegaUser) + "; AutoImport = " + B(p.AutoImport)
                    + "; Mode = " + Q(p.Mode) + "; OmegaDbPath = " + Q(p.OmegaDbPath) + " }");
            sb.AppendLine("    )");
            sb.AppendLine("}");
            File.WriteAllText(Paths.Config, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>A single-quoted PowerShell string; each quote character (PowerShell also takes the
        /// typographic ones) is doubled.</summary>
        static string Q(string s)
        {
            return "'" + Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        static string B(bool b)
        {
            return b ? "$true" : "$false";
        }
    }
}
