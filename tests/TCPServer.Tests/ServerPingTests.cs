using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace TCPServer.Tests
{
    /// <summary>
    /// Tests in this collection share one server fixture and run one at a time, so static settings
    /// and the shared data directory are never touched by two tests at once.
    /// </summary>
    [Collection("TCPServer")]
    public class ServerPingTests
    {
        readonly TcpServerFixture srv;

        public ServerPingTests(TcpServerFixture srv)
        {
            this.srv = srv;
        }

        [Fact]
        public void Ping_gets_OK_in_a_type_1_frame()
        {
            PosReply r = srv.Send("{\"request\":\"server_ping\"}");
            // A reply to a valid ping comes in a frame of type 1.
            Assert.Equal(1, r.Type);
            Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", r.Body);
            // The frame's length field must equal the character count of the body.
            Assert.Equal(r.Body.Length, r.Length);
        }

        [Fact]
        public void Ping_with_noise_around_the_json_is_still_answered()
        {
            PosReply r = srv.SendRaw("\u0002" + TCPServer.AppUtilities.EncriptRpl("{\"request\":\"server_ping\",\"x\":1}") + "\u0003");
            Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", r.Body);
        }

        /// <summary>
        /// Request names match case-sensitively. SERVER_PING fails at command lookup, while an
        /// unsupported name or plain text fails earlier, at JSON extraction.
        /// </summary>
        [Theory]
        [InlineData("{\"request\":\"server_reboot\"}", "{\"Msg\":\"ERROR extracting JSON: Nije pronađen valjan JSON za podržani request\",\"Status\":\"0\"}")]
        [InlineData("{\"request\":\"SERVER_PING\"}", "{\"Msg\":\"Error command not found?\",\"Status\":\"0\"}")]
        [InlineData("no json at all", "{\"Msg\":\"ERROR extracting JSON: Nije pronađen valjan JSON za podržani request\",\"Status\":\"0\"}")]
        public void Unknown_or_malformed_request_gets_the_error_reply(string json, string expected)
        {
            Assert.Equal(expected, srv.Send(json).Body);
        }

        [Fact]
        public void Empty_payload_gets_the_decode_error()
        {
            // An empty raw payload fails at decoding, before any JSON is looked for.
            PosReply r = srv.SendRaw("");
            Assert.Equal("{\"Msg\":\"ERROR DecriptRpl returned empty payload\",\"Status\":\"0\"}", r.Body);
        }

        [Fact]
        public void Listener_thread_aborted_at_process_exit_does_not_restart_the_program()
        {
            // Mono aborts the listener thread, blocked in Accept, when the program exits (Zatvori,
            // Ponovno pokretanje); that must not start the program again.
            int port = TcpServerFixture.FreePort();
            var t = new Thread(() => AppUtilities.TcpServer(IPAddress.Loopback, port)) { IsBackground = true };
            t.Start();
            PosReply r = null;
            // Polls up to 50 times, 100 ms apart (about 5 s), until the new listener accepts a
            // connection.
            for (int i = 0; i < 50 && r == null; i++)
            {
                try { r = TcpServerFixture.SendTo(port, AppUtilities.EncriptRpl("{\"request\":\"server_ping\"}")); }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
            Assert.NotNull(r);
            t.Abort();
            Assert.True(t.Join(10000));
            // A restart would leave a "Restarted by Exception" line in an error log under
            // DataDir\TCP.
            Assert.Empty(Directory.GetFiles(Path.Combine(srv.DataDir, "TCP"), "*-Error.log")
                .SelectMany(File.ReadAllLines).Where(l => l.Contains("Restarted by Exception")));
        }
    }
}
