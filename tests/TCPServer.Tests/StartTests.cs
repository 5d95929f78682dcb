using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TCPServer.Tests
{
    /// <summary>
    /// TCPServer.exe started as its own process, as the start command runs it: its own Mono
    /// registry (HOME) seeded with the fixed IP 127.0.0.1, its own data folder.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void Start_listens_on_the_fixed_IP_of_the_registry_and_answers_ping()
        {
            string home = Path.Combine(Path.GetTempPath(), "tcpserver-start-" + Guid.NewGuid().ToString("N"));
            int port = TcpServerFixture.FreePort(), nothing = TcpServerFixture.FreePort();
            Directory.CreateDirectory(Path.Combine(home, "ZENTEMEX", "TCP"));
            File.WriteAllText(Path.Combine(home, "ZENTEMEX", "TCP", "settings.json"),
                "{\"Ip\":5,\"Port\":" + port + ",\"Timeout\":1,\"ManualSettings\":true,\"Printers\":[null,null,null,null,null,null,null]}");
            // Fiscal link and certificate download on loopback ports where nothing listens.
            Run("csharp", "-e \"var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\\\"SOFTWARE\\RI.POS_MAT\\xprog\\Form\\\");"
                + " k.SetValue(\\\"FixIPAdrress\\\", \\\"127.0.0.1\\\"); k.SetValue(\\\"sbFixIP\\\", \\\"1\\\");"
                + " k.SetValue(\\\"Targetlink\\\", \\\"http://127.0.0.1:" + nothing + "/FiskalizacijaServiceTest\\\");"
                + " k.SetValue(\\\"URLTxt\\\", \\\"http://127.0.0.1:" + nothing + "/\\\"); k.Close();\"", home).WaitForExit();

            // The build output, not xunit's shadow copy of the assembly.
            Process p = Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TCPServer.exe") + "\"", home);
            try
            {
                PosReply r = null;
                for (int i = 0; i < 60 && r == null && !p.HasExited; i++)
                {
                    try { r = TcpServerFixture.SendTo(port, AppUtilities.EncriptRpl("{\"request\":\"server_ping\"}")); }
                    catch (SocketException) { Thread.Sleep(500); }
                }
                Assert.True(r != null, p.HasExited ? "TCPServer ended: " + p.ExitCode + " " + p.StandardError.ReadToEnd() : "no reply");
                Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", r.Body);
            }
            finally
            {
                if (!p.HasExited) p.Kill();
                p.WaitForExit();
                try { Directory.Delete(home, true); } catch (IOException) { }
            }
        }

        static Process Run(string exe, string args, string home)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = home };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["ZENTEMEX_DIR"] = Path.Combine(home, "ZENTEMEX");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }
    }
}
