using System;
using System.IO;

namespace GartaRio.Launcher
{
    /// <summary>
    /// The folders of one installation root: client\ for the game and App\bundle\ for the
    /// graphics bundle.
    /// </summary>
    internal sealed class InstallationLayout
    {
        internal string Client { get; private set; }
        internal string Bundle { get; private set; }

        internal InstallationLayout(string root)
        {
            root = Normalize(root);
            Client = Path.Combine(root, "client");
            Bundle = Path.Combine(root, "App", "bundle");
        }

        /// <summary>
        /// The full path without a trailing separator. A drive root is refused, because every
        /// installation sits in a folder of its own.
        /// </summary>
        internal static string Normalize(string root)
        {
            string full = Path.GetFullPath(root);
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length == 0 || string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("安裝位置不符，請選擇資料夾。");
            return trimmed;
        }
    }
}
