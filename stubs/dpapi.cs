// Helper of the DPAPI stand-in (stubs/dpapi.ps1), run with mono: `dpapi.exe protect|unprotect [entropy]`
// reads base64 bytes from stdin, protects or unprotects them with Mono's own ProtectedData for the
// current user (the same keys the program uses under Mono) and writes the result as base64.
using System;
using System.Security.Cryptography;

static class Dpapi
{
    static int Main(string[] args)
    {
        try
        {
            byte[] data = Convert.FromBase64String(Console.In.ReadToEnd().Trim());
            byte[] entropy = args.Length > 1 ? Convert.FromBase64String(args[1]) : null;
            byte[] result = args[0] == "protect"
                ? ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser)
                : ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
            Console.Write(Convert.ToBase64String(result));
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("dpapi: " + e.Message);
            return 1;
        }
    }
}
