// Stand-in for the ZipStorer class (no package registry serves it): only the members that
// src/TCPServer/ZipClass.cs calls, handing the work on to System.IO.Compression.ZipArchive.
// Entry and archive comments are accepted and not written (ZipArchive has no comment API).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TCPServer
{
    public class ZipStorer
    {
        public enum Compression { Store, Deflate }

        public class ZipFileEntry
        {
            public string FilenameInZip;
            public DateTime ModifyTime;
        }

        /// <summary>
        /// Stored and never read, because ZipArchive chooses the entry-name encoding itself.
        /// ZipStorer writes names in code page 437 unless this is set.
        /// </summary>
        public bool EncodeUTF8 { get; set; }

        private readonly FileStream stream;
        private readonly ZipArchive archive;

        private ZipStorer(string path, FileMode mode, FileAccess access, ZipArchiveMode zipMode)
        {
            stream = new FileStream(path, mode, access);
            archive = new ZipArchive(stream, zipMode, false);
        }

        public static ZipStorer Create(string path, string comment)
        {
            return new ZipStorer(path, FileMode.Create, FileAccess.ReadWrite, ZipArchiveMode.Create);
        }

        public static ZipStorer Open(string path, FileAccess access)
        {
            if (access == FileAccess.Read)
                return new ZipStorer(path, FileMode.Open, FileAccess.Read, ZipArchiveMode.Read);
            return new ZipStorer(path, FileMode.Open, FileAccess.ReadWrite, ZipArchiveMode.Update);
        }

        public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
        {
            using (FileStream fs = new FileStream(pathname, FileMode.Open, FileAccess.Read))
            {
                AddStream(method, filenameInZip, fs, File.GetLastWriteTime(pathname), comment);
            }
        }

        public void AddStream(Compression method, string filenameInZip, Stream source, DateTime modTime, string comment)
        {
            ZipArchiveEntry entry = archive.CreateEntry(filenameInZip,
                method == Compression.Deflate ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
            entry.LastWriteTime = modTime;
            using (Stream es = entry.Open())
            {
                source.CopyTo(es);
            }
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> dir = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                dir.Add(new ZipFileEntry { FilenameInZip = e.FullName, ModifyTime = e.LastWriteTime.DateTime });
            }
            return dir;
        }

        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            ZipArchiveEntry e = archive.GetEntry(entry.FilenameInZip);
            if (e == null)
                return false;
            string dir = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            e.ExtractToFile(filename, true);
            return true;
        }

        public bool ExtractZipFileToString(ZipFileEntry entry, out string content)
        {
            content = "";
            ZipArchiveEntry e = archive.GetEntry(entry.FilenameInZip);
            if (e == null)
                return false;
            using (StreamReader r = new StreamReader(e.Open(), System.Text.Encoding.UTF8))
            {
                content = r.ReadToEnd();
            }
            return true;
        }

        public void Close()
        {
            archive.Dispose();
            stream.Dispose();
        }
    }
}
