/*
 * Holds a plain Subject record and the Vault, which keeps the Subject key and OAuth tokens as
 * DPAPI-protected files scoped to the current Windows user.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WellaZa
{
	internal class Subject
	{
		public string Id;
		public string Name;
		public string Ico;
		public string Role;
	}

	/// <summary>The Subject key and tokens are protected with DPAPI (the current Windows user).</summary>
	internal static class Vault
	{
		public static void SaveKey(string key) { File.WriteAllBytes(Paths.KeyFile, Protect(Encoding.UTF8.GetBytes(key))); }
		public static bool HasKey() { return File.Exists(Paths.KeyFile); }
		public static string LoadKey()
		{
			// A missing file gives null, but a file that fails to unprotect throws.
			if (!HasKey()) return null;
			return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(Paths.KeyFile)));
		}

		public static void SaveTokens(Dictionary<string, object> t) { File.WriteAllBytes(Paths.TokenFile, Protect(Encoding.UTF8.GetBytes(Json.Serialize(t)))); }
		public static Dictionary<string, object> LoadTokens()
		{
			// Any failure, whether decryption or JSON parsing, yields null, the same as a missing
			// file.
			try { return File.Exists(Paths.TokenFile) ? Json.Parse(Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(Paths.TokenFile)))) : null; }
			catch { return null; }
		}
		/// <summary>Deletes the stored tokens.</summary>
		public static void ClearTokens() { if (File.Exists(Paths.TokenFile)) File.Delete(Paths.TokenFile); }

		/// <summary>
		/// No extra entropy is passed, so any process of the same user can unprotect the data.
		/// </summary>
		public static byte[] Protect(byte[] p) { return ProtectedData.Protect(p, null, DataProtectionScope.CurrentUser); }
        public static byte[] Unprotect(byte[] enc) { return ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser); }
    }
}
