using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CenterControlDll;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The window's controls that act on the server's own state: Send (its group box is hidden by
    /// the designer, so the button's handler is called) delivers a line to a logged-in client, and
    /// the restore button clears the center-control work error; and the version-folder rule of
    /// the client settings the window's IC/FW table and its timers read.
    /// </summary>
    public class WindowControlTests
    {
        readonly m_fmServer form = new m_fmServer();

        void Click(string strHandler)
        {
            typeof(m_fmServer).GetMethod(strHandler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { form, EventArgs.Empty });
        }

        T Field<T>(string strName)
        {
            return (T)typeof(m_fmServer).GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        [Fact]
        public void SendDeliversTheMessageWithATimetickToTheClientNamed()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            typeof(m_fmServer).GetField("tcpListener", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, listener);
            MethodInfo listen = typeof(m_fmServer).GetMethod("vfListeners", BindingFlags.Instance | BindingFlags.NonPublic);
            new Thread(() => listen.Invoke(form, null)) { IsBackground = true }.Start();
            // Neither the client nor the listener is closed: the session thread would then start a
            // new listener thread on a listener that is gone.
            TcpClient client = new TcpClient();
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                client.ReceiveTimeout = 30000;
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.Unicode);
                StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.Unicode);
                writer.WriteLine("IXBENIX,00,02,tester,9.9.9.9,T1,END");
                writer.Flush();
                Assert.Equal("IXBENIX,00,00,T1,END", reader.ReadLine());

                Field<TextBox>("m_txbEndPoint").Text = client.Client.LocalEndPoint.ToString();
                Field<TextBox>("m_txbMessage").Text = "IXBENIX,02,01,hello,END";
                Click("m_btSend_Click");
                Assert.Matches("^IXBENIX,02,01,hello,\\d+,END$", reader.ReadLine());
            }
        }

        [Fact]
        public void ClientSettingFolderIsTheHighestVersionNotAboveTheClients()
        {
            string strRoot = Path.Combine(Path.GetTempPath(), "cbs-ver-" + Guid.NewGuid().ToString("N")) + "/";
            foreach (string strVersion in new[] { "1.0.0.0", "1.0.1.0", "1.5.0.0", "2.0.0.0", "2.1.0.0" })
                Directory.CreateDirectory(strRoot + strVersion);
            MethodInfo get = typeof(m_fmServer).GetMethod("vsGetVerFolder", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                Assert.Equal("2.0.0.0", get.Invoke(form, new object[] { "2.0.0.0", strRoot }));
                Assert.Equal("1.5.0.0", get.Invoke(form, new object[] { "1.7", strRoot }));
                Assert.Equal("2.1.0.0", get.Invoke(form, new object[] { "9.9.9.9", strRoot }));
                // None below: the client's own version.
                Assert.Equal("0.9", get.Invoke(form, new object[] { "0.9", strRoot }));
            }
            finally
            {
                Directory.Delete(strRoot, true);
            }
        }

        [Fact]
        public void RestoreButtonClearsTheWorkError()
        {
            NetProtocol.boWorkError = true;
            Click("m_btnSetWork_Click");
            Assert.False(NetProtocol.boWorkError);
        }
    }
}
