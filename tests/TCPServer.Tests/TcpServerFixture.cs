using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TCPServer;
using TCPServer.Services;
using Xunit;

// The program keeps its state in static holders, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TCPServer.Tests
{
    /// <summary>
    /// Starts the real TCPServer listener in this process the way Program.Main joins it:
    /// InitServices.InitAll on a seeded settings.json, then AppUtilities.TcpServer on 127.0.0.1
    /// and a free port. The data folder (settings.json, logs) lies under a temp folder.
    /// Use it with [Collection("TCPServer")] and a constructor argument TcpServerFixture.
    /// </summary>
    public class TcpServerFixture : IDisposable
    {
        public string DataDir { get; }
        public int Port { get; }

        public TcpServerFixture()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "tcpserver-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(DataDir, "TCP"));
            AppSettings.ZentemexDir = DataDir;
            Port = FreePort();
            // ManualSettings true: a normal start, no "Error LoadManualParams" message box.
            File.WriteAllText(Path.Combine(DataDir, "TCP", "settings.json"),
                "{\"Ip\":0,\"Port\":" + Port + ",\"Timeout\":1,\"ManualSettings\":true,\"Printers\":[null,null,null,null,null,null,null]}");

            AppSettings.AssemblyProduct = AppUtilities.GetAssembProduct();
            AppSettings.AssemblyVersion = AppUtilities.GetAssembVer();
            DbSettings.sStartupPath = Path.GetDirectoryName(typeof(AppUtilities).Assembly.Location) + "\\";
            new InitServices().InitAll();

            IPAddress ip = IPAddress.Loopback;
            Task.Factory.StartNew(() => AppUtilities.TcpServer(ip, AppSettings.TcpPort), TaskCreationOptions.LongRunning);
            WaitListening();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        void WaitListening()
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, Port);
                        // A connection that sends nothing and closes its side: the server answers and closes.
                        c.Client.Shutdown(SocketShutdown.Send);
                        c.GetStream().CopyTo(Stream.Null);
                        return;
                    }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("TCPServer listener did not start on port " + Port);
        }

        /// <summary>Sends one request as a POS client does and returns the decoded reply.</summary>
        public PosReply Send(string json)
        {
            return SendRaw(AppUtilities.EncriptRpl(json));
        }

        /// <summary>Sends the payload as given (already encoded) followed by the end marker.</summary>
        public PosReply SendRaw(string payload)
        {
            return SendTo(Port, payload);
        }

        /// <summary>SendRaw to a listener on another port of 127.0.0.1.</summary>
        public static PosReply SendTo(int port, string payload)
        {
            using (var c = new TcpClient())
            {
                c.ReceiveTimeout = 20000;
                c.Connect(IPAddress.Loopback, port);
                var s = c.GetStream();
                byte[] req = Encoding.UTF8.GetBytes(payload + "<#O#>");
                s.Write(req, 0, req.Length);
                var ms = new MemoryStream();
                s.CopyTo(ms);
                byte[] buf = ms.ToArray();
                return new PosReply
                {
                    Length = BitConverter.ToInt32(buf, 0),
                    Type = BitConverter.ToInt32(buf, 4),
                    Body = AppUtilities.DecriptRpl(Encoding.UTF8.GetString(buf, 8, buf.Length - 8))
                };
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }

    /// <summary>A framed reply: int32 length, int32 type, then the decoded body.</summary>
    public class PosReply
    {
        public int Length;
        public int Type;
        public string Body;
    }

    [CollectionDefinition("TCPServer")]
    public class TcpServerCollection : ICollectionFixture<TcpServerFixture>
    {
    }
}
