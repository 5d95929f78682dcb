using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using TCPServer;
using Xunit;

namespace CloudBuildServer.Tests
{
    /// <summary>
    /// The 07 set-project request through the server's own client session (vfListeners on a
    /// loopback listener, login 00, then 07) and timerSetProject, which answers once the request
    /// has been worked off.
    /// </summary>
    public class SetProjectTests : IDisposable
    {
        readonly m_fmServer form = new m_fmServer();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpClient client = new TcpClient();
        StreamReader reader;
        StreamWriter writer;

        public void Dispose()
        {
            // The session thread stays in its read: closing the client would make it open a new
            // listener thread on a listener that is gone.
            ((System.Timers.Timer)Field("timerSetProject")).Enabled = false;
        }

        object Field(string strName)
        {
            return typeof(m_fmServer).GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        string Ask(string strLine)
        {
            writer.WriteLine(strLine);
            writer.Flush();
            return reader.ReadLine();
        }

        [Fact]
        public void RefusedRequestsAreAnsweredWithTheReasonBeforeEnd()
        {
            listener.Start();
            typeof(m_fmServer).GetField("tcpListener", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, listener);
            MethodInfo listen = typeof(m_fmServer).GetMethod("vfListeners", BindingFlags.Instance | BindingFlags.NonPublic);
            new Thread(() => listen.Invoke(form, null)) { IsBackground = true }.Start();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            client.ReceiveTimeout = 60000;
            reader = new StreamReader(client.GetStream(), Encoding.Unicode);
            writer = new StreamWriter(client.GetStream(), Encoding.Unicode);

            Assert.Equal("IXBENIX,00,00,T1,END", Ask("IXBENIX,00,02,tester,9.9.9.9,T1,END"));
            // Neither DELETE nor RENAME.
            Assert.Equal("IXBENIX,07,01,1,T2,END", Ask("IXBENIX,07,06,COPY,a,b,c,svn://x,p;A;B,T2,END"));
            // A RENAME needs "x;old;new".
            Assert.Equal("IXBENIX,07,01,2,T3,END", Ask("IXBENIX,07,06,RENAME,a,b,c,svn://x,p;A,T3,END"));
            // The project's SVN folder is looked up before Git, SVN or Excel are touched.
            string strMissing = new Uri(Path.Combine(Path.GetTempPath(), "cbs-none-" + Guid.NewGuid().ToString("N"))).AbsoluteUri;
            Assert.Equal("IXBENIX,07,01,3,T4,END", Ask("IXBENIX,07,06,DELETE,a,b,c," + strMissing + ",p,T4,END"));

            // As the Setting button does; the timer works the queue off one request a tick.
            ((System.Timers.Timer)Field("timerSetProject")).Enabled = true;

            Assert.Equal("IXBENIX,07,01,Mode Not Support!,END", reader.ReadLine());
            Assert.Equal("IXBENIX,07,01,Rename Args Error!,END", reader.ReadLine());
            Assert.Equal("IXBENIX,07,01,SVN Address Not Exist!,END", reader.ReadLine());
        }
    }
}
