using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A new folder under the temp folder, removed on dispose; Path ends with a separator, as the
    /// installer's directory properties do.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        public void Write(string name, string text)
        {
            File.WriteAllText(Path + name, text);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
