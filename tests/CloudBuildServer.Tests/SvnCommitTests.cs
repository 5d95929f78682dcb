using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TCPServer;
using Xunit;

// m_fmServer keeps its settings in static fields (the SVN login among them) that every new
// window sets again, so the tests of this assembly run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// m_fmServer.vbSVNCommitFunc (the build result commit) against a local repository made with
    /// svnadmin and reached by a file:// URL, through AutoLoginSvnClient and the svn client.
    /// </summary>
    public class SvnCommitTests : IDisposable
    {
        readonly string strRoot = Path.Combine(Path.GetTempPath(), "cbs-svn-" + Guid.NewGuid().ToString("N"));
        readonly string strUrl;
        readonly string strWc;

        public SvnCommitTests()
        {
            Directory.CreateDirectory(strRoot);
            Run("svnadmin", "create", strRoot + "/repo");
            strUrl = "file://" + strRoot + "/repo";
            strWc = strRoot + "/wc";
            Run("svn", "checkout", "-q", strUrl, strWc);
            Directory.CreateDirectory(strWc + "/SourceCode/Trunk_9881H/Cmodel");
            Directory.CreateDirectory(strWc + "/SourceCode/Trunk_9881H/TDDI");
            File.WriteAllText(strWc + "/keep.txt", "1");
            File.WriteAllText(strWc + "/old.txt", "1");
            Run("svn", "add", "-q", strWc + "/SourceCode", strWc + "/keep.txt", strWc + "/old.txt");
            Run("svn", "commit", "-q", "-m", "init", strWc);
        }

        public void Dispose()
        {
            try { Directory.Delete(strRoot, true); } catch (IOException) { }
        }

        [Fact]
        public void CommitSendsNewChangedAndMissingFilesAsTheSvnLoginUser()
        {
            File.WriteAllText(strWc + "/new.txt", "2");
            File.WriteAllText(strWc + "/keep.txt", "2");
            File.Delete(strWc + "/old.txt");
            m_fmServer form = new m_fmServer();
            m_fmServer.strSVNUsername = "cbs-bot";
            m_fmServer.strSVNPassword = "secret";

            // The program names its folders Windows-style.
            Assert.True(form.vbSVNCommitFunc(true, "Build PASS", strRoot + "\\wc"));

            Assert.Equal("2", form.strCommitRevision);
            XElement entry = XDocument.Parse(Run("svn", "log", "-v", "--xml", "-r", "2", strUrl)).Root.Element("logentry");
            Assert.Equal("cbs-bot", entry.Element("author").Value);
            Assert.Equal("Build PASS", entry.Element("msg").Value);
            Assert.Equal(new[] { "A /new.txt", "D /old.txt", "M /keep.txt" },
                entry.Element("paths").Elements().Select(p => p.Attribute("action").Value + " " + p.Value).OrderBy(s => s));
            Assert.Equal("", Run("svn", "status", strWc));
        }

        [Fact]
        public void AutoTuningCommitLeavesNewCmodelFilesOut()
        {
            File.WriteAllText(strWc + "/SourceCode/Trunk_9881H/Cmodel/gen.c", "x");
            File.WriteAllText(strWc + "/SourceCode/Trunk_9881H/TDDI/para.h", "x");
            m_fmServer form = new m_fmServer();
            FieldInfo buildType = typeof(m_fmServer).GetField("stuCurrentBuildType", BindingFlags.Instance | BindingFlags.NonPublic);
            buildType.SetValue(form, Enum.Parse(buildType.FieldType, "AutoTuning"));

            Assert.True(form.vbSVNCommitFunc(true, "Tuning", strRoot + "\\wc"));

            Assert.Equal("?       " + strWc + "/SourceCode/Trunk_9881H/Cmodel/gen.c", Run("svn", "status", strWc).Trim());
            Assert.Contains("SourceCode/Trunk_9881H/TDDI/para.h\n", Run("svn", "list", "-R", strUrl));
        }

        [Fact]
        public void OutOfDateCommitFailsAndClearsTheLastRevision()
        {
            Run("svn", "checkout", "-q", strUrl, strRoot + "/other");
            File.WriteAllText(strRoot + "/other/keep.txt", "other");
            Run("svn", "commit", "-q", "-m", "other", strRoot + "/other");
            File.WriteAllText(strWc + "/keep.txt", "mine");
            m_fmServer form = new m_fmServer();
            form.strCommitRevision = "1";

            Assert.False(form.vbSVNCommitFunc(true, "Build PASS", strRoot + "\\wc"));

            Assert.Equal("", form.strCommitRevision);
        }

        internal static string Run(string strProgram, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(strProgram, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(psi))
            {
                string strOutput = process.StandardOutput.ReadToEnd();
                string strError = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, strProgram + " " + string.Join(" ", args) + ": " + strError);
                return strOutput;
            }
        }
    }
}
