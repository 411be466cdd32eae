using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace GartaRio.Launcher
{
    /// <summary>
    /// Reads a signed game release: the envelope's signature under the signer's key, then the
    /// manifest, its expiry, its routes and its graphics rules.
    /// </summary>
    internal static class ManifestVerifier
    {
        /// <summary>
        /// DateTime.MinValue skips the expiry check, for a release that is already installed.
        /// The messages are the ones LaunchCheck.Describe matches.
        /// </summary>
        internal static VerifiedRelease Verify(byte[] gameWire, LauncherPolicy signer, DateTime expiryCheck)
        {
            byte[] payload, signature;
            try
            {
                Envelope envelope = Json.Read<Envelope>(gameWire);
                if (envelope == null) throw new FormatException();
                payload = Convert.FromBase64String(envelope.PayloadBase64);
                signature = Convert.FromBase64String(envelope.SignatureBase64);
            }
            catch (Exception error) when (error is SerializationException || error is FormatException ||
                error is ArgumentNullException)
            { throw new InvalidDataException("更新簽章驗證失敗，已停止更新。"); }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)
                { Flags = CspProviderFlags.CreateEphemeralKey }))
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(signer.ModulusBase64),
                    Exponent = Convert.FromBase64String(signer.ExponentBase64)
                });
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("更新簽章驗證失敗，已停止更新。");
            }
            ReleaseManifest manifest = Json.Read<ReleaseManifest>(payload);
            DateTime expires;
            if (manifest == null || manifest.Schema != 1 || manifest.Product != "GartaRio.Commercial.PC" ||
                manifest.Files == null || manifest.Routes == null ||
                !DateTime.TryParseExact(manifest.ExpiresUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
                throw new InvalidDataException("遊戲清單格式不符。");
            if (expiryCheck != DateTime.MinValue && expiryCheck.ToUniversalTime() >= expires)
                throw new InvalidDataException("更新清單已過期。");
            foreach (GameRoute route in manifest.Routes)
            {
                string arguments;
                if (route == null || !signer.RouteArguments.TryGetValue(route.Id, out arguments) || arguments != route.Arguments)
                    throw new InvalidDataException("遊戲線路不在啟動白名單。");
            }
            foreach (ReleaseFile file in manifest.Files) SafePaths.Relative(file.Path);
            GraphicsProfiles.AssertManifest(manifest, signer);
            return new VerifiedRelease { Manifest = manifest, EnvelopeBytes = gameWire, PayloadSha256 = Hash.Bytes(payload) };
        }
    }
}
