/*
 * IOException naming a file that another program holds open; File keeps the path, and the
 * underlying error stays available as the inner exception.
 */
using System;
using System.IO;

namespace VelbeTo.Core
{
    /// <summary>Güncellenecek dosya başka bir program tarafından kullanılıyor.</summary>
    public sealed class FileInUseException : IOException
    {
        public string File { get; }

        public FileInUseException(string file, Exception inner)
            : base(file + " başka bir program tarafından kullanılıyor.", inner)
        {
            File = file;
        }
    }
}
