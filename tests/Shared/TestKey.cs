/*
 * Test signing keys, each paired with a LauncherPolicy that holds the key's public modulus and
 * exponent, a pin and fixed route arguments. Sign wraps the UTF-8 JSON and its RSA SHA-256
 * signature in a base64 envelope. The builders produce launcher lists, game releases bound to a
 * launcher list, and the headers and file arrays they share. Pair trusts Primary and Reserve;
 * Stranger is in neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GartaRio.Launcher;

namespace GartaRio.Tests
{
    /// <summary>
    /// A signing key the test makes and trusts through its own LauncherPolicy, and the signed
    /// documents of one release: launcher list and game release bound to it.
    /// </summary>
    internal sealed class TestKey
    {
        /// <summary>
        /// Route arguments the policy allows; GameJson's default arguments equal this entry.
        /// </summary>
        internal static readonly Dictionary<string, string> Routes =
            new Dictionary<string, string>(StringComparer.Ordinal) { { "first-player-direct", "/app_run /windowed" } };
        /// <summary>
        /// Five launcher files; LauncherFiles builds their contents from these paths.
        /// </summary>
        internal static readonly string[] LauncherPaths =
            { "亂世代啟動器.exe", "亂世代啟動器.exe.config", "assets/brand.png", "assets/hero.png", "assets/player.ico" };

        /// <summary>Keys are slow to make under Mono, so the tests share these three.</summary>
        internal static readonly TestKey Primary = new TestKey(new string('1', 64)), Reserve = new TestKey(new string('2', 64)),
            Stranger = new TestKey(new string('3', 64));

        /// <summary>
        /// A new 3072-bit key is made for each instance.
        /// </summary>
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(3072);
        internal readonly LauncherPolicy Policy;

        TestKey(string pin)
        {
            // Only the public parts go into the policy.
            RSAParameters key = rsa.ExportParameters(false);
            Policy = new LauncherPolicy
            {
                GraphicsProfile = "compat",
                ModulusBase64 = Convert.ToBase64String(key.Modulus),
                KeyPin = pin,
                ExponentBase64 = Convert.ToBase64String(key.Exponent),
                RouteArguments = new Dictionary<string, string>(Routes, StringComparer.Ordinal)
            };
        }

        /// <summary>A release pointer as the launcher writes it.</summary>
        internal static ActiveState Pointer(long sequence, char fill)
        {
            // ReleaseId uses the sequence and the first 16 characters of the filled payload, for
            // example "11-bbbbbbbbbbbbbbbb".
            string payload = new string(fill, 64);
            return new ActiveState { Sequence = sequence, HighestSequence = sequence, PayloadSha256 = payload,
                HighestPayloadSha256 = payload, ReleaseId = sequence + "-" + payload.Substring(0, 16) };
        }

        internal static BridgeSignatures Pair()
        { return new BridgeSignatures(Primary.Policy, Reserve.Policy); }

        internal byte[] Sign(string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            // RSACryptoServiceProvider signs with PKCS#1 v1.5 padding over the SHA-256 of these
            // exact bytes.
            byte[] signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            // The signature covers the payload bytes exactly, so tests edit the JSON text before
            // signing, never after.
            return Encoding.ASCII.GetBytes("{\"PayloadBase64\":\"" + Convert.ToBase64String(payload) +
                "\",\"SignatureBase64\":\"" + Convert.ToBase64String(signature) + "\"}");
        }

        /// <summary>
        /// Shared header fields; channel defaults to "pc".
        /// </summary>
        internal static string Head(string kind, long sequence, string channel = "pc")
        {
            return "\"Schema\":1,\"Product\":\"GartaRio.Commercial.PC\",\"Kind\":\"" + kind + "\",\"Channel\":\"" +
                channel + "\",\"Sequence\":" + sequence;
        }

        internal static string Files(IEnumerable<KeyValuePair<string, byte[]>> files, Func<string, bool> mutable = null)
        {
            // Size and digest come from the bytes themselves; the mutable flag is added only where
            // the predicate returns true.
            return "[" + string.Join(",", files.Select(f => "{\"Path\":\"" + f.Key + "\",\"Size\":" + f.Value.Length +
                ",\"Sha256\":\"" + Hash.Bytes(f.Value) + "\"" +
                (mutable != null && mutable(f.Key) ? ",\"MutablePlayerState\":true" : "") + "}")) + "]";
        }

        internal static string LauncherJson(long sequence, string entryHash, IDictionary<string, byte[]> files)
        {
            return "{" + Head("launcher", sequence) + ",\"EntrySha256\":\"" + entryHash + "\",\"Files\":" + Files(files) + "}";
        }

        internal static string GameJson(long sequence, LauncherList launcher, IDictionary<string, byte[]> files,
            string expiresUtc, string routeArguments = "/app_run /windowed")
        {
            // Binds the release to the launcher list by its payload and exe digests, and marks
            // player files through LauncherPolicy.Mutable; tests replace the "Version" and
            // "BundleOnly" text verbatim, so their spelling here must stay as it is.
            return "{" + Head("game", sequence) + ",\"LauncherPayloadSha256\":\"" + launcher.PayloadSha256 +
                "\",\"LauncherExeSha256\":\"" + launcher.ExeSha256 + "\",\"Version\":\"1.0.0\",\"ExpiresUtc\":\"" +
                expiresUtc + "\",\"EntryPoint\":\"Game.exe\",\"Files\":" + Files(files, LauncherPolicy.Mutable) +
                ",\"Routes\":[{\"Id\":\"first-player-direct\",\"Name\":\"線路一\",\"Arguments\":\"" + routeArguments +
                "\"}],\"GraphicsProfile\":\"compat\",\"GraphicsConfigPolicy\":null,\"BundleOnly\":true}";
        }

        /// <summary>Game.exe and the two player-state files of a small release.</summary>
        internal static Dictionary<string, byte[]> GameFiles()
        {
            // option.ini is 20 bytes starting with 4, a shape ValidMutable accepts; the XML has
            // the upper-case root it requires.
            return new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                { "Game.exe", Encoding.ASCII.GetBytes("game image") },
                { "option.ini", new byte[] { 4, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 } },
                { "data/gui/widgetprop.xml", Encoding.ASCII.GetBytes("<WIDGETPROP format=\"2\" />") }
            };
        }

        internal static Dictionary<string, byte[]> LauncherFiles()
        {
            // Each file's content includes its path, so no two launcher files share a digest.
            return LauncherPaths.ToDictionary(p => p, p => Encoding.UTF8.GetBytes("launcher " + p), StringComparer.Ordinal);
        }
    }
}
