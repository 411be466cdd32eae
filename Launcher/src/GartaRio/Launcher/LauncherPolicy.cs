using System;
using System.Collections.Generic;
using System.IO;

namespace GartaRio.Launcher
{
    /// <summary>
    /// One signing key of the launcher with the graphics profile and the game routes it approves.
    /// </summary>
    internal sealed class LauncherPolicy
    {
        internal string GraphicsProfile { get; set; }
        internal string ModulusBase64 { get; set; }
        internal string KeyPin { get; set; }
        internal string ExponentBase64 { get; set; }
        internal Dictionary<string, string> RouteArguments { get; set; }
        internal bool HdRuntimeAccepted { get; set; }

        /// <summary>
        /// The two files a release may mark as player state; every other file is replaced as
        /// shipped.
        /// </summary>
        internal static bool Mutable(string manifestPath)
        {
            return manifestPath == "option.ini" || manifestPath == "data/gui/widgetprop.xml";
        }

        static bool Canonical(string base64)
        {
            try { return !string.IsNullOrEmpty(base64) && Convert.ToBase64String(Convert.FromBase64String(base64)) == base64; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Throws unless the key parts are canonical Base64, the pin is a lowercase SHA-256 text,
        /// the graphics profile is absent or known, and every route has an id and arguments.
        /// </summary>
        internal void Validate()
        {
            if (!Canonical(ModulusBase64) || !Canonical(ExponentBase64) || !BridgeSignatures.Digest(KeyPin) ||
                RouteArguments == null)
                throw new InvalidDataException("啟動器的驗證設定無效。");
            if (GraphicsProfile != null) GraphicsProfiles.RequireId(GraphicsProfile);
            foreach (KeyValuePair<string, string> route in RouteArguments)
                if (string.IsNullOrEmpty(route.Key) || route.Value == null)
                    throw new InvalidDataException("啟動器的驗證設定無效。");
        }
    }
}
