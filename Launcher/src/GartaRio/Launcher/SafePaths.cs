using System;
using System.IO;

namespace GartaRio.Launcher
{
    /// <summary>
    /// Path checks for manifest paths and for folders the launcher writes to.
    /// </summary>
    internal static class SafePaths
    {
        static InvalidDataException Invalid()
        { return new InvalidDataException("檔案路徑不符，已停止。"); }

        /// <summary>
        /// A manifest path is relative, uses '/', and has no empty, "." or ".." segment, no drive,
        /// stream or invalid character, and no segment ending in a dot or a space.
        /// </summary>
        internal static string Relative(string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.IndexOf('\\') >= 0 || relative.IndexOf(':') >= 0 ||
                relative.IndexOfAny(Path.GetInvalidPathChars()) >= 0) throw Invalid();
            foreach (string part in relative.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw Invalid();
            }
            return relative;
        }

        /// <summary>
        /// The full path of a manifest path below root; a result that does not stay below root is
        /// refused.
        /// </summary>
        internal static string Under(string root, string relative)
        {
            string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(top, Relative(relative).Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw Invalid();
            return full;
        }

        /// <summary>
        /// Refuses a link or junction anywhere on the path. Parts that do not exist yet pass, so
        /// it can run before a first write.
        /// </summary>
        internal static void NoReparse(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(current); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("遊戲路徑含連結，已停止。");
            }
        }

        /// <summary>
        /// Creates the folder that will hold path, after the reparse check.
        /// </summary>
        internal static void CreateParent(string path)
        {
            string parent = Path.GetDirectoryName(Path.GetFullPath(path));
            NoReparse(parent);
            Directory.CreateDirectory(parent);
        }
    }
}
