using System;
using System.Diagnostics;
using System.IO;

namespace WellaZa.Tests
{
    /// <summary>The web API stand-in (stubs/api/server.py) on a free loopback port, for one test.</summary>
    internal class ApiServer : IDisposable
    {
        readonly Process process;
        public readonly string Url;

        public ApiServer(string dataFile = null)
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Harness.Root, "stubs", "api", "server.py") + "\" 0"
                + (dataFile != null ? " \"" + dataFile + "\"" : "")) { UseShellExecute = false, RedirectStandardOutput = true };
            process = Process.Start(psi);
            Url = process.StandardOutput.ReadLine().Replace("listening on ", "");
        }

        /// <summary>settings.txt that points the program at this server.</summary>
        public string Settings(string mode) => "Api=" + Url + "\nAuth=" + Url + "/oauth/authorize\nDisc=" + Url + "/.well-known/openid-configuration\nMode=" + mode + "\n";

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(); } catch { }
            process.Dispose();
        }
    }
}
