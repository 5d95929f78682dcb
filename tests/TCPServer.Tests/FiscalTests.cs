using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace TCPServer.Tests
{
    /// <summary>
    /// The fiscal-service stand-in (stubs/fiscal) on a free port, with the test certificates from
    /// stubs/fiscal/certs.sh; the program is pointed at it as Program.Main does from the registry.
    /// </summary>
    public class FiscalStandIn : IDisposable
    {
        public readonly string Dir, Link;
        readonly Process proc;

        /// <summary>
        /// The compiler fills in this file's own path, so the stubs are found relative to the test
        /// sources rather than the working directory.
        /// </summary>
        static string Src([CallerFilePath] string src = null) { return src; }

        public FiscalStandIn()
        {
            string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Src()), "..", "..", "stubs", "fiscal"));
            // certs.sh prints the directory it wrote the certificates to. Run asserts exit code 0,
            // so a failing script fails the fixture.
            Dir = Run("/bin/sh", "\"" + Path.Combine(stubs, "certs.sh") + "\"").Trim();
            // Port 0 lets the OS choose a port, which is then released for the service to bind.
            int port = FreePort();
            Link = "http://127.0.0.1:" + port + "/FiskalizacijaServiceTest";
            proc = Start("mono", "FiscalService.exe " + port + " pos.pfx service.pfx test", Dir);
            // Without this wait, the first test can reach a port nobody listens on yet and look
            // like the unreachable-service case.
            WaitPort(port);
            FiscalSettings.Targetlink = Link;
            FiscalSettings.sAplCerPath = Path.Combine(Dir, "fiskalcistest.cer");
            FiscalSettings.sCisRespon = "1";
            AppSettings.PrivateCertName = "FISKAL 1";
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static Process Start(string file, string args, string dir)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.BeginErrorReadLine();
            return p;
        }

        public static void WaitPort(int port)
        {
            // Gives up after 100 tries of 100 ms, about 10 s.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("nothing listens on " + port);
        }

        static string Run(string file, string args)
        {
            using (Process p = Start(file, args, "/"))
            {
                // Stdout is read to the end before WaitForExit, so a full pipe cannot stall the
                // script.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return o;
            }
        }

        public void Dispose()
        {
            proc.Kill();
            proc.Dispose();
        }
    }

    [Collection("TCPServer")]
    public class FiscalTests : IClassFixture<FiscalStandIn>
    {
        readonly TcpServerFixture srv;
        readonly FiscalStandIn cis;

        public FiscalTests(TcpServerFixture srv, FiscalStandIn cis)
        {
            this.srv = srv;
            this.cis = cis;
            // xUnit builds a new instance per test, so this resets whatever an earlier test
            // pointed elsewhere.
            FiscalSettings.Targetlink = cis.Link;
            FiscalSettings.sAplCerPath = Path.Combine(cis.Dir, "fiskalcistest.cer");
        }

        static string Racun(string oib)
        {
            // DatVrijeme carries a 'T' and IznosUkupno a comma. The ZKI test signs them as
            // "13.12.2026 18:45:07" and "12.50".
            return "<tns:Racun><tns:Oib>" + oib + "</tns:Oib><tns:USustPdv>true</tns:USustPdv><tns:DatVrijeme>13.12.2026T18:45:07</tns:DatVrijeme>"
                + "<tns:OznSlijed>P</tns:OznSlijed><tns:BrRac><tns:BrOznRac>17</tns:BrOznRac><tns:OznPosPr>POS1</tns:OznPosPr><tns:OznNapUr>2</tns:OznNapUr></tns:BrRac>"
                + "<tns:Pdv><tns:Porez><tns:Stopa>25.00</tns:Stopa><tns:Osnovica>10.00</tns:Osnovica><tns:Iznos>2.50</tns:Iznos></tns:Porez></tns:Pdv>"
                + "<tns:IznosUkupno>12,5</tns:IznosUkupno><tns:NacinPlac>K</tns:NacinPlac><tns:OibOper>98765432106</tns:OibOper><tns:NakDost>false</tns:NakDost></tns:Racun>";
        }

        Dictionary<string, object> Fiskaliziraj(string racun, decimal napojnica = 0)
        {
            var req = new Dictionary<string, object> { { "request", "server_fiskaliziraj" }, { "Sifra_blagajne", "1" }, { "Fiskalni_racun", "17/POS1/2" },
                { "Operater", "Ana" }, { "Nacin_placanja_napojnice", "K" }, { "Iznos_napojnice", napojnica }, { "data", racun } };
            var js = new JavaScriptSerializer();
            return js.Deserialize<Dictionary<string, object>>(srv.Send(js.Serialize(req)).Body);
        }

        [Fact]
        public void Valid_receipt_gets_status_1_with_ZKI_UUID_and_a_new_JIR()
        {
            // Two identical receipts must still get distinct UUIDs and JIRs.
            var r1 = Fiskaliziraj(Racun("12345678903"));
            var r2 = Fiskaliziraj(Racun("12345678903"));
            Assert.Equal("1", r1["Status"]);
            Assert.Equal("OK", r1["Msg"]);
            // 32 lowercase hex digits: the 16-byte MD5 written as hex.
            Assert.Matches("^[0-9a-f]{32}$", (string)r1["ZKI"]);
            Assert.True(Guid.TryParse((string)r1["UUID"], out _) && Guid.TryParse((string)r1["JIR"], out _));
            Assert.Equal(false, r1["Is_napojnica"]);
            Assert.NotEqual(r1["UUID"], r2["UUID"]);
            Assert.NotEqual(r1["JIR"], r2["JIR"]);
        }

        [Fact]
        public void ZKI_is_the_MD5_of_the_RSA_SHA1_signature_over_the_receipt_fields()
        {
            var r = Fiskaliziraj(Racun("12345678903"));
            var pos = new X509Certificate2(Path.Combine(cis.Dir, "pos.pfx"), "test");
            // Signed string is OIB + date with a space + BrOznRac + OznPosPr + OznNapUr + total
            // with two decimals and a dot, e.g. "12,5" becomes "12.50".
            byte[] sig = pos.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes("12345678903" + "13.12.2026 18:45:07" + "17" + "POS1" + "2" + "12.50"),
                                                         HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            // BitConverter gives "AB-CD-..."; dashes are dropped and letters lowercased to match
            // the reply.
            Assert.Equal(BitConverter.ToString(MD5.Create().ComputeHash(sig)).Replace("-", "").ToLowerInvariant(), r["ZKI"]);
        }

        [Fact]
        public void Total_ending_in_a_comma_is_read_as_whole_units()
        {
            // "12," must not be refused as a malformed amount.
            var r = Fiskaliziraj(Racun("12345678903").Replace(">12,5<", ">12,<"));
            Assert.Equal("1", r["Status"]);
            Assert.Equal("OK", r["Msg"]);
        }

        [Fact]
        public void A_tip_above_0_is_sent_for_the_last_receipt()
        {
            // Any tip above 0 sets Is_napojnica when the receipt succeeds.
            var r = Fiskaliziraj(Racun("12345678903"), 5.5m);
            Assert.Equal("1", r["Status"]);
            Assert.Equal(true, r["Is_napojnica"]);
        }

        [Theory]
        [InlineData("98765432106", "fiskalcistest.cer", "ERROR s005 ")]        // the service refuses: OIB is not the certificate's
        [InlineData("12345678903", "pos.crt", "ERROR potpis odgovora")]        // answer not signed by the service certificate
        [InlineData("12345678900", "fiskalcistest.cer", "ERROR OIB: ")]        // OIB check digit wrong, nothing is sent
        public void Refused_receipt_gets_the_error_reply(string oib, string serviceCer, string uuidStart)
        {
            // The constructor of the next test restores the service certificate path.
            FiscalSettings.sAplCerPath = Path.Combine(cis.Dir, serviceCer);
            // The 5 tip is still reported as false when the receipt is refused.
            var r = Fiskaliziraj(Racun(oib), 5m);
            Assert.Equal("0", r["Status"]);
            Assert.Equal("ERROR create Soap Message", r["Msg"]);
            Assert.StartsWith(uuidStart, (string)r["UUID"]);
            Assert.Equal("", r["ZKI"]);
            Assert.Equal(false, r["Is_napojnica"]);
        }

        [Fact]
        public void Unreachable_service_issues_the_receipt_without_JIR()
        {
            // A freshly released port, so the connection is refused.
            FiscalSettings.Targetlink = "http://127.0.0.1:" + FiscalStandIn.FreePort() + "/FiskalizacijaServiceTest";
            var r = Fiskaliziraj(Racun("12345678903"), 5m);
            Assert.Equal("1", r["Status"]);
            Assert.Equal(32, ((string)r["ZKI"]).Length);
            Assert.Equal(36, ((string)r["UUID"]).Length);
            // The leading spaces are part of the expected text.
            Assert.Equal("      RAČUN JE IZDAN BEZ JIR-a", r["JIR"]);
            Assert.Equal(false, r["Is_napojnica"]);
        }

        [Fact]
        public void Missing_service_certificate_is_downloaded_and_unzipped_at_start()
        {
            string app = Path.Combine(srv.DataDir, "app");
            Directory.CreateDirectory(app);
            int port = FiscalStandIn.FreePort();
            // Serves the www folder of the certificate directory over plain HTTP.
            using (Process http = FiscalStandIn.Start("python3", "-m http.server " + port + " --bind 127.0.0.1", Path.Combine(cis.Dir, "www")))
            {
                try
                {
                    FiscalStandIn.WaitPort(port);
                    AppParams.URLTxt = "http://127.0.0.1:" + port + "/";
                    AppUtilities.DohvatiCertZipFile(app, app + @"\fiskalcistest.cer");
                }
                finally { http.Kill(); }
            }
            Assert.Equal(File.ReadAllBytes(Path.Combine(cis.Dir, "fiskalcistest.cer")), File.ReadAllBytes(Path.Combine(app, "fiskalcistest.cer")));
        }

        [Fact]
        public void Zip_keeps_same_named_files_of_subfolders_and_unzip_of_an_absent_entry_fails()
        {
            string src = Path.Combine(srv.DataDir, "zsrc"), zip = Path.Combine(srv.DataDir, "z.zip");
            foreach (string d in new[] { "a", "b" })
            {
                Directory.CreateDirectory(Path.Combine(src, d));
                File.WriteAllText(Path.Combine(src, d, "x.txt"), d);
            }
            Assert.True(ZipClass.CreateFromDirectory(src, zip, "", out _));
            // Both entries are named x.txt. Entry names use '/' and each must return its own
            // folder's content.
            Assert.Equal(new[] { "a", "b" }, new[] { "a/x.txt", "b/x.txt" }.Select(n => ZipClass.UnZipFileToString(zip, n, out _)));

            // The zip holds no fiskalcistest.cer, and the message names only the entry, not the
            // full path.
            Assert.False(ZipClass.UnzipFile(zip, Path.Combine(srv.DataDir, "fiskalcistest.cer"), out string msg));
            Assert.Equal("File not exist in Zip: fiskalcistest.cer", msg);
        }
    }
}
