using System;
using System.Collections.Generic;
using System.IO;

namespace GartaRio.Launcher
{
    /// <summary>
    /// Reads files of one folder by manifest path. Each file stays open, shared for reading only,
    /// until the caller or the scope closes it, so it cannot change between a hash and a
    /// second read.
    /// </summary>
    internal sealed class VerifiedFileScope : IDisposable
    {
        readonly string directory;
        readonly List<FileStream> opened = new List<FileStream>();
        bool disposed;

        internal VerifiedFileScope(string directory)
        {
            SafePaths.NoReparse(directory);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException("找不到遊戲資料夾 " + directory);
            this.directory = Path.GetFullPath(directory);
        }

        internal FileStream OpenRead(string relativePath)
        {
            if (disposed) throw new ObjectDisposedException("VerifiedFileScope");
            string path = SafePaths.Under(directory, relativePath);
            SafePaths.NoReparse(path);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            opened.Add(stream);
            return stream;
        }

        public void Dispose()
        {
            disposed = true;
            foreach (FileStream stream in opened) stream.Dispose();
            opened.Clear();
        }
    }
}
