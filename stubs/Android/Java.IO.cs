// Stands in for Mono.Android's Java.IO: File (a path) and FileOutputStream.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            // As java.io.File does: no doubled and no trailing separator.
            Path = path.Length > 1 ? Regex.Replace(path, "/+", "/").TrimEnd('/') : path;
        }

        public string Path { get; }
    }

    public abstract class OutputStream : IDisposable
    {
        protected abstract Stream Stream { get; }

        public Task WriteAsync(byte[] buffer) => Stream.WriteAsync(buffer, 0, buffer.Length);

        public void Dispose() => Stream.Dispose();
    }

    public class FileOutputStream : OutputStream
    {
        private readonly FileStream _stream;

        public FileOutputStream(string name)
        {
            _stream = new FileStream(name, FileMode.Create, FileAccess.Write);
        }

        protected override Stream Stream => _stream;
    }
}
