// Stand-in for the SharpSvn library (its NuGet build is a Windows mixed-mode assembly that Mono
// cannot load). SvnClient runs the Subversion command-line client `svn` (Debian package
// "subversion"; svn.exe on PATH on Windows) and reads its --xml output. Only the members that the
// Cloud Build Server calls are here. A failing command throws SvnException, or returns false when
// the call's args set ThrowOnError = false. Local paths may be written with backslashes; they are
// handed to svn with the platform's separator and given back in the style the caller used.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace SharpSvn
{
    /// <summary>
    /// Carries only a message built from svn's error output. SharpSvn's SvnException also exposes
    /// an SvnErrorCode, which this one lacks.
    /// </summary>
    public class SvnException : Exception
    {
        public SvnException(string message) : base(message) { }
    }

    public enum SvnDepth { Empty, Infinity }

    public enum SvnStatus { None, NotVersioned, Normal, Added, Missing, Deleted, Replaced, Modified, Merged, Conflicted, Obstructed, Ignored, External, Incomplete }

    public enum SvnNodeKind { None, File, Directory, Unknown }

    public class SvnRevision
    {
        public long Number { get; private set; }
        public SvnRevision(long number) { Number = number; }
        public static implicit operator SvnRevision(long number) { return new SvnRevision(number); }
    }

    /// <summary>A repository URL or a working copy path.</summary>
    public abstract class SvnTarget
    {
        public string TargetName { get; protected set; }

        public static SvnTarget FromString(string target)
        {
            Uri uri;
            if (target.Contains("://") && Uri.TryCreate(target, UriKind.Absolute, out uri))
                return new SvnUriTarget(uri);
            return new SvnPathTarget(target);
        }

        public static implicit operator SvnTarget(string target) { return FromString(target); }
        public static implicit operator SvnTarget(Uri uri) { return new SvnUriTarget(uri); }
    }

    public class SvnUriTarget : SvnTarget
    {
        public Uri Uri { get; private set; }
        public SvnUriTarget(Uri uri) { Uri = uri; TargetName = uri.AbsoluteUri; }
        public SvnUriTarget(string uri) : this(new Uri(uri)) { }
        public static implicit operator SvnUriTarget(Uri uri) { return new SvnUriTarget(uri); }
    }

    public class SvnPathTarget : SvnTarget
    {
        public SvnPathTarget(string path) { TargetName = path; }
    }

    public class SvnClientArgs
    {
        public bool ThrowOnError { get; set; } = true;
    }

    public class SvnClientArgsWithCommit : SvnClientArgs
    {
        public string LogMessage { get; set; }
    }

    public class SvnInfoArgs : SvnClientArgs { }
    public class SvnCommitArgs : SvnClientArgsWithCommit { }
    public class SvnCreateDirectoryArgs : SvnClientArgsWithCommit { }
    public class SvnDeleteArgs : SvnClientArgsWithCommit { }
    public class SvnImportArgs : SvnClientArgsWithCommit { }
    public class SvnMoveArgs : SvnClientArgsWithCommit { }

    public class SvnRevertArgs : SvnClientArgs
    {
        public SvnDepth Depth { get; set; }
    }

    public class SvnCheckOutArgs : SvnClientArgs
    {
        public SvnRevision Revision { get; set; }
    }

    public class SvnLogEventArgs : EventArgs
    {
        public long Revision { get; internal set; }
    }

    public class SvnDirEntry
    {
        public SvnNodeKind NodeKind { get; internal set; }
    }

    public class SvnListEventArgs : EventArgs
    {
        /// <summary>Entry name relative to the listed target; "" for the target itself.</summary>
        public string Path { get; internal set; }
        /// <summary>Entry URL; a directory's URL ends with '/'.</summary>
        public Uri Uri { get; internal set; }
        public SvnDirEntry Entry { get; internal set; }
    }

    public class SvnInfoEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
        public long LastChangeRevision { get; internal set; }
        public SvnNodeKind NodeKind { get; internal set; }
    }

    public class SvnStatusEventArgs : EventArgs
    {
        public string Path { get; internal set; }
        public string FullPath { get; internal set; }
        public SvnStatus LocalContentStatus { get; internal set; }
    }

    public class SvnAuthentication
    {
        public NetworkCredential DefaultCredentials { get; set; }

        public void Clear()
        {
            DefaultCredentials = null;
        }
    }

    public class SvnClient : IDisposable
    {
        static readonly bool boUnix = System.IO.Path.DirectorySeparatorChar == '/';

        public SvnAuthentication Authentication { get; } = new SvnAuthentication();

        public bool CheckOut(SvnUriTarget url, string path)
        {
            return CheckOut(url, path, new SvnCheckOutArgs());
        }

        public bool CheckOut(SvnUriTarget url, string path, SvnCheckOutArgs args)
        {
            if (args.Revision != null)
                return Run(args, null, "checkout", "-r", args.Revision.Number.ToString(), url.TargetName, LocalPath(path)) != null;
            return Run(args, null, "checkout", url.TargetName, LocalPath(path)) != null;
        }

        public bool Update(string path)
        {
            return Run(null, null, "update", LocalPath(path)) != null;
        }

        public bool CleanUp(string path)
        {
            return Run(null, null, "cleanup", LocalPath(path)) != null;
        }

        public bool Add(string path)
        {
            return Run(null, null, "add", LocalPath(path)) != null;
        }

        public bool Delete(string path)
        {
            return Run(null, null, "delete", LocalPath(path)) != null;
        }

        public bool Revert(string path, SvnRevertArgs args)
        {
            return Run(args, null, "revert", "--depth", args.Depth == SvnDepth.Infinity ? "infinity" : "empty", LocalPath(path)) != null;
        }

        public bool Commit(string path, SvnCommitArgs args)
        {
            return Run(args, args.LogMessage, "commit", LocalPath(path)) != null;
        }

        /// <summary>Exports into toPath, also when that folder exists already.</summary>
        public bool Export(SvnTarget from, string toPath)
        {
            // --force lets svn write over an existing toPath. SharpSvn's Export does that only
            // when SvnExportArgs.Overwrite is set, and fails on an existing target otherwise.
            return Run(null, null, "export", "--force", Target(from), LocalPath(toPath)) != null;
        }

        public bool RemoteCreateDirectory(Uri uri, SvnCreateDirectoryArgs args)
        {
            return Run(args, args.LogMessage, "mkdir", uri.AbsoluteUri) != null;
        }

        public bool RemoteDelete(Uri uri, SvnDeleteArgs args)
        {
            return Run(args, args.LogMessage, "delete", uri.AbsoluteUri) != null;
        }

        public bool RemoteImport(string path, Uri target, SvnImportArgs args)
        {
            return Run(args, args.LogMessage, "import", LocalPath(path), target.AbsoluteUri) != null;
        }

        public bool RemoteMove(Uri source, Uri destination, SvnMoveArgs args)
        {
            return Run(args, args.LogMessage, "move", source.AbsoluteUri, destination.AbsoluteUri) != null;
        }

        /// <summary>Log of the target's history, newest first, up to the repository's HEAD.</summary>
        public bool GetLog(SvnTarget target, out Collection<SvnLogEventArgs> logItems)
        {
            logItems = new Collection<SvnLogEventArgs>();
            XmlDocument doc = RunXml(null, "log", "-r", "HEAD:0", Target(target));
            if (doc == null)
                return false;
            foreach (XmlElement e in doc.SelectNodes("/log/logentry"))
                logItems.Add(new SvnLogEventArgs { Revision = long.Parse(e.GetAttribute("revision")) });
            return true;
        }

        /// <summary>The target itself (Path "") followed by its direct children.</summary>
        public bool GetList(SvnTarget target, out Collection<SvnListEventArgs> list)
        {
            list = new Collection<SvnListEventArgs>();
            Collection<SvnInfoEventArgs> info;
            if (!GetInfo(target, new SvnInfoArgs(), out info))
                return false;
            XmlDocument doc = RunXml(null, "list", Target(target));
            if (doc == null)
                return false;
            string strBase = info[0].Uri.AbsoluteUri.TrimEnd('/');
            list.Add(new SvnListEventArgs { Path = "", Uri = new Uri(strBase + (info[0].NodeKind == SvnNodeKind.Directory ? "/" : "")), Entry = new SvnDirEntry { NodeKind = info[0].NodeKind } });
            if (info[0].NodeKind != SvnNodeKind.Directory)
                return true;
            foreach (XmlElement e in doc.SelectNodes("/lists/list/entry"))
            {
                string strName = e.SelectSingleNode("name").InnerText;
                SvnNodeKind kind = Kind(e.GetAttribute("kind"));
                list.Add(new SvnListEventArgs
                {
                    Path = strName,
                    Uri = new Uri(strBase + "/" + Uri.EscapeDataString(strName) + (kind == SvnNodeKind.Directory ? "/" : "")),
                    Entry = new SvnDirEntry { NodeKind = kind }
                });
            }
            return true;
        }

        public bool GetInfo(SvnTarget target, out SvnInfoEventArgs info)
        {
            Collection<SvnInfoEventArgs> infos;
            bool boResult = GetInfo(target, new SvnInfoArgs(), out infos);
            info = boResult ? infos[0] : null;
            return boResult;
        }

        public bool GetInfo(SvnTarget target, SvnInfoArgs args, out Collection<SvnInfoEventArgs> info)
        {
            info = new Collection<SvnInfoEventArgs>();
            XmlDocument doc = RunXml(args, "info", Target(target));
            if (doc == null)
                return false;
            foreach (XmlElement e in doc.SelectNodes("/info/entry"))
            {
                XmlElement commit = (XmlElement)e.SelectSingleNode("commit");
                info.Add(new SvnInfoEventArgs
                {
                    Uri = new Uri(e.SelectSingleNode("url").InnerText),
                    LastChangeRevision = commit == null ? 0 : long.Parse(commit.GetAttribute("revision")),
                    NodeKind = Kind(e.GetAttribute("kind"))
                });
            }
            return true;
        }

        public Uri GetUriFromWorkingCopy(string path)
        {
            SvnInfoEventArgs info;
            GetInfo(new SvnPathTarget(path), out info);
            return info.Uri;
        }

        /// <summary>Local changes below path (modified, missing, unversioned, ...), one entry each.</summary>
        public bool GetStatus(string path, out Collection<SvnStatusEventArgs> statuses)
        {
            statuses = new Collection<SvnStatusEventArgs>();
            XmlDocument doc = RunXml(null, "status", System.IO.Path.GetFullPath(LocalPath(path)));
            if (doc == null)
                return false;
            foreach (XmlElement e in doc.SelectNodes("/status/target/entry"))
            {
                string strPath = CallerPath(e.GetAttribute("path"), path);
                statuses.Add(new SvnStatusEventArgs
                {
                    Path = strPath,
                    FullPath = strPath,
                    LocalContentStatus = Status(((XmlElement)e.SelectSingleNode("wc-status")).GetAttribute("item"))
                });
            }
            return true;
        }

        /// <summary>
        /// Does nothing here: every call runs its own svn process and nothing is kept between
        /// calls. SharpSvn's client holds a native context that Dispose frees.
        /// </summary>
        public void Dispose() { }

        static SvnNodeKind Kind(string strKind)
        {
            switch (strKind)
            {
                case "dir": return SvnNodeKind.Directory;
                case "file": return SvnNodeKind.File;
                case "none": return SvnNodeKind.None;
                default: return SvnNodeKind.Unknown;
            }
        }

        static SvnStatus Status(string strItem)
        {
            switch (strItem)
            {
                case "unversioned": return SvnStatus.NotVersioned;
                case "normal": return SvnStatus.Normal;
                case "added": return SvnStatus.Added;
                case "missing": return SvnStatus.Missing;
                case "deleted": return SvnStatus.Deleted;
                case "replaced": return SvnStatus.Replaced;
                case "modified": return SvnStatus.Modified;
                case "merged": return SvnStatus.Merged;
                case "conflicted": return SvnStatus.Conflicted;
                case "obstructed": return SvnStatus.Obstructed;
                case "ignored": return SvnStatus.Ignored;
                case "external": return SvnStatus.External;
                case "incomplete": return SvnStatus.Incomplete;
                default: return SvnStatus.None;
            }
        }

        static string LocalPath(string path)
        {
            path = boUnix ? path.Replace('\\', '/') : path;
            // A trailing separator is dropped: "dir\" would otherwise end a quoted argument on Windows.
            return path.Length > 1 ? path.TrimEnd('/', '\\') : path;
        }

        static string CallerPath(string path, string callerPath)
        {
            return boUnix && callerPath.Contains("\\") ? path.Replace('/', '\\') : path;
        }

        static string Target(SvnTarget target)
        {
            return target is SvnUriTarget ? target.TargetName : LocalPath(target.TargetName);
        }

        XmlDocument RunXml(SvnClientArgs args, string command, params string[] arguments)
        {
            string[] all = new string[arguments.Length + 2];
            all[0] = command;
            all[1] = "--xml";
            arguments.CopyTo(all, 2);
            string strOutput = Run(args, null, all);
            if (strOutput == null)
                return null;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strOutput);
            return doc;
        }

        /// <summary>
        /// Runs svn with the arguments; a log message goes through a UTF-8 file. Returns the
        /// standard output, or null on failure when args.ThrowOnError is false.
        /// </summary>
        string Run(SvnClientArgs args, string strLogMessage, params string[] arguments)
        {
            StringBuilder sbArgs = new StringBuilder("--non-interactive");
            NetworkCredential credential = Authentication.DefaultCredentials;
            if (credential != null && !string.IsNullOrEmpty(credential.UserName))
                sbArgs.Append(" --no-auth-cache --username ").Append(Quote(credential.UserName)).Append(" --password ").Append(Quote(credential.Password ?? ""));
            string strMessageFile = null;
            if (strLogMessage != null)
            {
                strMessageFile = System.IO.Path.GetTempFileName();
                // Line ends made one style, as SharpSvn does (svn refuses a message that mixes them).
                File.WriteAllText(strMessageFile, strLogMessage.Replace("\r\n", "\n"), new UTF8Encoding(false));
                sbArgs.Append(" --encoding UTF-8 -F ").Append(Quote(strMessageFile));
            }
            foreach (string strArg in arguments)
                sbArgs.Append(' ').Append(Quote(strArg));

            ProcessStartInfo psi = new ProcessStartInfo("svn", sbArgs.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            if (boUnix)
                psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            try
            {
                using (Process process = Process.Start(psi))
                {
                    var stderr = process.StandardError.ReadToEndAsync();
                    string strOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                        return strOutput;
                    if (args != null && !args.ThrowOnError)
                        return null;
                    throw new SvnException("svn " + arguments[0] + " failed: " + stderr.Result.Trim());
                }
            }
            finally
            {
                if (strMessageFile != null)
                    File.Delete(strMessageFile);
            }
        }

        static string Quote(string strArg)
        {
            if (boUnix)
                strArg = strArg.Replace("\\", "\\\\");
            return "\"" + strArg.Replace("\"", "\\\"") + "\"";
        }
    }
}
