using System;
using System.Diagnostics;
using System.Threading;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The program started as a user starts it (mono CloudBuildServer.exe on this display): the
    /// window opens and its Shown handler names it.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void WindowOpensAndIsNamedByItsShownHandler()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(m_fmServer).Assembly.Location + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(psi))
            {
                try
                {
                    string strTitle = "";
                    for (int i = 0; i < 120 && !strTitle.Contains("_Debug Mode"); i++)
                    {
                        Thread.Sleep(500);
                        Assert.False(program.HasExited, "the program ended");
                        strTitle = Xdotool("search", "--name", "^Cloud Build Server_V", "getwindowname");
                    }
                    Assert.StartsWith("Cloud Build Server_V", strTitle);
                    Assert.Contains("_Debug Mode", strTitle);
                }
                finally
                {
                    program.Kill();
                }
            }
        }

        static string Xdotool(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(psi))
            {
                string strOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return strOutput.Trim();
            }
        }
    }
}
