// Stand-in for Delimon.Win32.IO, a long-path variant of System.IO's File and Directory: the calls
// the code makes go to System.IO, which handles these paths here.
namespace Delimon.Win32.IO
{
    public static class File
    {
        public static void Copy(string sourceFileName, string destFileName, bool overwrite) { System.IO.File.Copy(sourceFileName, destFileName, overwrite); }
    }

    public static class Directory
    {
        public static bool Exists(string path) { return System.IO.Directory.Exists(path); }
        public static void CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); }
        public static string[] GetFiles(string path) { return System.IO.Directory.GetFiles(path); }
        public static string[] GetDirectories(string path) { return System.IO.Directory.GetDirectories(path); }
        public static void Delete(string path, bool recursive) { System.IO.Directory.Delete(path, recursive); }
    }
}
