using System;
using System.IO;
using System.Text;

namespace Kitbag
{
    // A text log of what Kitbag reported. One file per character, moved aside
    // to .old when it grows past two megabytes.
    internal sealed class Journal : IDisposable
    {
        private const long MaxBytes = 2 * 1024 * 1024;

        private readonly StreamWriter _writer;

        private Journal(StreamWriter writer) => _writer = writer;

        public static Journal Open(string characterKey)
        {
            try
            {
                Directory.CreateDirectory(LoadoutStore.Folder);
                var path = Path.Combine(LoadoutStore.Folder, characterKey + ".journal.txt");

                // Rotation is checked only when the journal is opened, so one session can grow the
                // file past 2 MB.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    var old = path + ".old";
                    // File.Move fails if the target exists, so the old backup is deleted first.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }

                // Appends without a byte-order mark so lines written in later sessions don't get
                // one in the middle.
                return new Journal(new StreamWriter(path, append: true, new UTF8Encoding(false)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't open the journal: " + e.Message);
                // Callers must handle a null journal.
                return null; // and nothing else should have to care
            }
        }

        /// <summary>
        /// Not flushed per line; text reaches disk when the buffer fills or on Dispose.
        /// </summary>
        public void Line(string text) => _writer.WriteLine(text);

        public void Dispose() => _writer.Dispose();
    }
}
