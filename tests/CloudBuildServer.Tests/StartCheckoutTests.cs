using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The SVN part of the start (vfCheckOutSVNInfo, run by the Shown handler): the base code and
    /// the history folders of the task types, with the SVN paths read from Default.ini, from a
    /// local repository made with svnadmin and reached by a file:// URL.
    /// </summary>
    public class StartCheckoutTests : IDisposable
    {
        readonly string strRoot = Path.Combine(Path.GetTempPath(), "cbs-start-" + Guid.NewGuid().ToString("N"));
        readonly string strIniDefaultPath = m_fmServer.strIniDefaultPath;
        readonly string strSVNFolderPath = m_fmServer.strSVNFolderPath;

        public void Dispose()
        {
            m_fmServer.strIniDefaultPath = strIniDefaultPath;
            m_fmServer.strSVNFolderPath = strSVNFolderPath;
            foreach (string strFolder in new[] { strRoot, Application.StartupPath + "/FW" })
            {
                try { Directory.Delete(strFolder, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void BaseCodeAndTheHistoryOfKnownTaskTypesAreCheckedOut()
        {
            foreach (string strFile in new[] { "base/Trunk_9881H/TDDI/readme.txt", "target/Agent/HistoryBuildInfo/agent.txt",
                "target/Internal/HistoryBuildInfo/internal.txt", "target/Others/others.txt", "target/Junk/HistoryBuildInfo/junk.txt",
                "am/Product/0_HistoryBuildInfo/product.txt", "am/Junk/0_HistoryBuildInfo/junk.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(strRoot + "/imp/" + strFile));
                File.WriteAllText(strRoot + "/imp/" + strFile, strFile);
            }
            Run("svnadmin", "create", strRoot + "/repo");
            string strUrl = "file://" + strRoot + "/repo";
            Run("svn", "import", "-q", "-m", "init", strRoot + "/imp", strUrl);
            File.WriteAllText(strRoot + "/Default.ini", "[Server Parameter]\r\nFWVersion=1.0.2\r\n[SVN Path]\r\nSVNSourcePathDebug225=" + strUrl + "/base/Trunk_9881H\r\n" +
                "SVNTargerPathDebug225=" + strUrl + "/target\r\nAutomobileSVNTargerPathDebug225=" + strUrl + "/am\r\n");
            m_fmServer.strIniDefaultPath = strRoot + "\\Default.ini";
            m_fmServer.strSVNFolderPath = strRoot + "\\svn";
            m_fmServer form = new m_fmServer();
            // A sub server leaves the Automobile code (Git) out.
            form.boSubServer = true;

            typeof(m_fmServer).GetMethod("vfCheckOutSVNInfo", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);

            Assert.True(File.Exists(strRoot + "/svn/TDDI/Trunk_Debug_v1.0.2/Trunk_9881H/TDDI/readme.txt"));
            string strFW = Application.StartupPath + "/FW/";
            Assert.True(File.Exists(strFW + "Agent/HistoryBuildInfo/agent.txt"));
            Assert.True(File.Exists(strFW + "Internal/HistoryBuildInfo/internal.txt"));
            Assert.True(File.Exists(strFW + "Others/others.txt"));
            Assert.True(File.Exists(strFW + "Automobile/Product/0_HistoryBuildInfo/product.txt"));
            Assert.False(Directory.Exists(strFW + "Junk"));
            Assert.False(Directory.Exists(strFW + "Automobile/Junk"));
        }

        static void Run(string strProgram, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(strProgram, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(psi))
            {
                string strError = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, strProgram + " " + string.Join(" ", args) + ": " + strError);
            }
        }
    }
}
