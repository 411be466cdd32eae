/*
 * Validates graphics profile settings for an installed client and its update bundles. Only the
 * single Compatibility id is accepted. The path helpers build profile-owned locations and check
 * that a bundle path has the shape bundle/{id}. AssertManifest checks a signed release manifest
 * against the launcher policy and rejects any file that looks like a third-party graphics add-on.
 * The file also defines the exception raised when the update site lacks a required file.
 */
using System;
using System.IO;
using GartaRio.Launcher;
namespace GartaRio.Launcher {
    /// <summary>Graphics profile rules.</summary>
    internal static class GraphicsProfiles {
        internal const string Compatibility = "compat";

        internal static string RequireId(string id) {
            // Every other member passes its id through here, so any id other than Compatibility
            // throws before a label or path is produced.
            if (id != Compatibility) throw new InvalidDataException("遊戲資料識別不符。");
            return id;
        }
        internal static string Label(string id) { RequireId(id); return "標準高清"; }
        /// <summary>Profile-owned destination in an installed client.</summary>
        internal static string Client(InstallationLayout layout, string id) { return SafePaths.Under(layout.Client, RequireId(id)); }
        /// <summary>A published graphics bundle lives at bundle/{profile}.</summary>
        internal static string Bundle(InstallationLayout layout, string id) { return SafePaths.Under(layout.Bundle, RequireId(id)); }
        /// <summary>
        /// Overlay sources are always refused; for a non-overlay bundle such as
        /// "C:\x\bundle\compat\", the trimmed name "compat" matches the id and the parent "bundle"
        /// matches ignoring case, so the result combines "C:\x\bundle" with "files".
        /// </summary>
        internal static string SourceRoot(string bundle, string id, bool overlay) {
            RequireId(id);
            if (overlay) throw new InvalidDataException("此版本不支援畫質外掛來源。");
            // Trailing separators are trimmed because Path.GetFileName of a path ending in a
            // separator returns an empty string, which would fail the id match.
            bundle = Path.GetFullPath(bundle).TrimEnd('\\', '/');
            if (!string.Equals(Path.GetFileName(bundle), id, StringComparison.Ordinal) || !string.Equals(Path.GetFileName(Path.GetDirectoryName(bundle)), "bundle", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("遊戲資料來源位置不符。");
            SafePaths.NoReparse(bundle);
            return SafePaths.Under(Path.GetDirectoryName(bundle), "files");
        }
        internal static string SourceFile(string bundle, string id, string file) { return SafePaths.Under(SourceRoot(bundle, id, false), file); }
        internal static void AssertManifest(ReleaseManifest manifest, LauncherPolicy policy) {
            // With no policy profile, the manifest must name neither a profile nor a config
            // policy; otherwise the manifest profile must equal the validated policy id, the
            // config policy must be absent and HdRuntimeAccepted must be false.
            if (policy.GraphicsProfile == null) {
                if (manifest.GraphicsProfile != null || manifest.GraphicsConfigPolicy != null) throw new InvalidDataException("此啟動來源未授權畫質模式。");
            } else if (manifest.GraphicsProfile != RequireId(policy.GraphicsProfile) || manifest.GraphicsConfigPolicy != null || policy.HdRuntimeAccepted)
                throw new InvalidDataException("簽署清單的標準畫質規則不符。");
            // The add-on scan runs on every manifest file in both policy branches, matching
            // case-insensitively on listed names, two directory prefixes and three extensions.
            foreach (ReleaseFile file in manifest.Files) {
                bool graphicsAddOn = System.Linq.Enumerable.Contains(Proxies, file.Path, StringComparer.OrdinalIgnoreCase) || file.Path.StartsWith("reshade-shaders/", StringComparison.OrdinalIgnoreCase) || file.Path.StartsWith("licenses/graphics/", StringComparison.OrdinalIgnoreCase)
                    || file.Path.EndsWith(".addon", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".addon32", StringComparison.OrdinalIgnoreCase) || file.Path.EndsWith(".addon64", StringComparison.OrdinalIgnoreCase);
                if (graphicsAddOn) throw new InvalidDataException("此版本不允許第三方畫質外掛。");
            }
        }
        /// <summary>
        /// Names are compared against the whole file.Path, so they match only at the manifest root:
        /// "d3d9.dll" is rejected, but "bin/d3d9.dll" is not caught by this list.
        /// </summary>
        static readonly string[] Proxies = { "d3d9.dll", "dxgi.dll", "d3d11.dll", "d3d10.dll", "d3d8.dll", "opengl32.dll", "ddraw.dll", "dinput8.dll", "winmm.dll", "version.dll", "reshade.ini", "gartario-clarity.ini" };
    }
    /// <summary>Marks a file missing from the update site.</summary>
    internal sealed class MissingUpdateFileException : IOException {
        internal MissingUpdateFileException() : base("更新站缺少必要檔案，請稍後重試。") { }
    }
}
