using System.Formats.Tar;
using System.IO.Compression;
using TelmeVex.Interfaces;

namespace TelmeVex.IO
{
    /// <summary>
    /// Unpacks runtime archives, replacing files already there. On Linux and macOS the entries'
    /// modes (tar) and external attributes (zip) give the files their run bits.
    /// </summary>
    public static class ArchiveUtils
    {
        public static void ExtractTarGzWithProgress(string archive, string targetDir, IProgressHandler handler)
        {
            Directory.CreateDirectory(targetDir);
            using FileStream file = File.OpenRead(archive);
            using TarReader reader = new(new GZipStream(file, CompressionMode.Decompress));
            while (reader.GetNextEntry() is TarEntry entry)
            {
                string path = Path.Combine(targetDir, entry.Name);
                if (entry.EntryType == TarEntryType.Directory)
                {
                    Directory.CreateDirectory(path);
                }
                else if (entry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    entry.ExtractToFile(path, true);
                }
                handler.SetProgress((int)(file.Position * 100 / file.Length));
            }
        }

        public static void ExtractZipWithProgress(string archive, string targetDir, IProgressHandler handler)
        {
            Directory.CreateDirectory(targetDir);
            using ZipArchive zip = ZipFile.OpenRead(archive);
            int done = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string path = Path.Combine(targetDir, entry.FullName);
                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Deleted first: an overwritten file would keep its old mode, not the entry's.
                    File.Delete(path);
                    entry.ExtractToFile(path);
                }
                handler.SetProgress(++done * 100 / zip.Entries.Count);
            }
        }
    }
}
