using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using TCPServer.Models;
using TCPServer.Server;
using TCPServer.Services;
using Xunit;

namespace TCPServer.Tests
{
    /// <summary>
    /// Print jobs end to end: the request through the real listener, LPrinter's winspool calls
    /// through the stand-in (stubs/winspool) to raw CUPS queues, whose job files are read back.
    /// Slots 0..6: T_RACUN, T_KUH1, T_SANK, T_KUH2, T_REZ, T_KUH3, T_KUH4.
    /// </summary>
    [Collection("TCPServer")]
    public class PrintingTests : IDisposable
    {
        /// <summary>
        /// Order matters: index i is iPosition i+1, and Printers[i] in the tests below.
        /// </summary>
        static readonly string[] Names = { "T_RACUN", "T_KUH1", "T_SANK", "T_KUH2", "T_REZ", "T_KUH3", "T_KUH4" };
        /// <summary>
        /// 28591 maps every byte to the char of the same value, so job bytes compare as strings.
        /// </summary>
        static readonly Encoding Cp852 = Encoding.GetEncoding(852), Latin1 = Encoding.GetEncoding(28591);
        readonly TcpServerFixture srv;
        readonly string prnDir, settings, before;

        public PrintingTests(TcpServerFixture srv)
        {
            this.srv = srv;
            // A fresh job directory per test keeps jobs of earlier tests out of Jobs().
            prnDir = Path.Combine(srv.DataDir, "prn-" + Guid.NewGuid().ToString("N"));
            settings = Path.Combine(srv.DataDir, "TCP", "settings.json");
            // Kept so Dispose can restore the settings for the other tests in the collection.
            before = File.ReadAllText(settings);
            Run(Path.Combine(RepoDir(), "stubs", "winspool", "setup.sh"),
                "\"" + Path.GetDirectoryName(typeof(AppUtilities).Assembly.Location) + "\" " + string.Join(" ", Names));
            // Only filled when no earlier test has done it.
            if (AppSettings.IPs == null) AppSettings.IPs = TCPSrv.getAvailableNetworkAdapters();
            // The expected heading sequences below are written with this flag on.
            PrintFlags.bDoubleHight = true;
        }

        public void Dispose()
        {
            File.WriteAllText(settings, before);
            // Reloads the restored file so the printer slots match it again.
            new InitServices().LoadManualPrinterParams();
        }

        static string RepoDir([CallerFilePath] string f = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f), "..", ".."));

        string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["TCPSERVER_PRN_DIR"] = prnDir;
            using (var p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " failed");
                return o;
            }
        }

        /// <summary>Writes the slots to settings.json and loads them the way PU_CONFIG does.</summary>
        void Slots(params string[] slots)
        {
            // ManualSettings true makes the loader take the printers from this list.
            File.WriteAllText(settings,
                "{\"Ip\":0,\"Port\":" + srv.Port + ",\"Timeout\":1,\"ManualSettings\":true,\"Printers\":[" + string.Join(",", slots) + "]}");
            new InitServices().LoadManualPrinterParams();
        }

        /// <summary>
        /// Code page "1250-&gt;852" is why expected text goes through B. copy1/copy2 are 1-based
        /// positions, 0 meaning no copy.
        /// </summary>
        static string Slot(int pos, string name, int copy1 = 0, int copy2 = 0, bool noCut1 = false, bool noCut2 = false) =>
            "{\"iPosition\":" + pos + ",\"szNaziv\":\"" + name + "\",\"szDriver\":\"Epson TM-T88\",\"szKodnaStrana\":\"1250->852\",\"szPort\":\"FILE\","
            + "\"bUpperHeader\":true,\"bRaw\":true,\"iLeftMargin\":1,\"iSjekac\":4,\"iWait\":4,\"iSkip\":1,\"iCopy1\":" + copy1 + ",\"iCopy2\":" + copy2
            + ",\"bDisableCut1\":" + (noCut1 ? "true" : "false") + ",\"bDisableCut2\":" + (noCut2 ? "true" : "false") + "}";

        static string[] AllSlots() => Names.Select((n, i) => Slot(i + 1, n)).ToArray();

        /// <summary>Text as the printer gets it in code page 852, one char per byte like the jobs.</summary>
        static string B(string s) => Latin1.GetString(Cp852.GetBytes(s));
        static string X(params int[] b) => new string(b.Select(c => (char)c).ToArray());

        /// <summary>Waits until CUPS has passed every job on, then returns the jobs of the queue in order, one char per byte.</summary>
        string[] Jobs(string queue)
        {
            // Empty "lpstat -o" means no job is pending. After 100 polls of 100 ms, it reads
            // whatever has arrived.
            for (int i = 0; i < 100 && Run("lpstat", "-o").Trim().Length > 0; i++) Thread.Sleep(100);
            string d = Path.Combine(prnDir, queue);
            // No directory means the queue never got a job. That yields an empty array, not an
            // error.
            return Directory.Exists(d) ? Directory.GetFiles(d).OrderBy(f => f).Select(f => Latin1.GetString(File.ReadAllBytes(f))).ToArray() : new string[0];
        }

        static string Item(string code, string roba, int aktivna = 1, string opis = "") =>
            "{\"Mj_boniranja\":\"" + code + "\",\"Aktivna\":" + aktivna + ",\"Roba\":\"" + roba + "\",\"Jedinica_mjere\":\"kom\",\"Kolicina\":2,\"Opis\":\"" + opis + "\"}";

        static string Order(params string[] items) =>
            "{\"request\":\"server_print_order\",\"Sifra_blagajne\":\"1\",\"Stol\":\"7\",\"Operater\":\"Ana\",\"artikli\":[" + string.Join(",", items) + "]}";

        /// <summary>
        /// Counting this sequence tells cut slips from uncut copies.
        /// </summary>
        const string Cut = "\x1bi\0\x19";

        [Fact]
        public void Order_prints_one_slip_per_slot_and_copies_without_cut()
        {
            string[] s = AllSlots();
            // copy1 5 sends copies of T_KUH1's slips to position 5, T_REZ. noCut1 drops the cut
            // only on those copies.
            s[1] = Slot(2, "T_KUH1", copy1: 5, noCut1: true);
            Slots(s);

            // Per the asserts: 21/22 go to T_KUH1 as JELO 1/2, "" and 20 to T_SANK, 27 to T_KUH2,
            // 28 to T_KUH3, 29 to T_KUH4. D1 goes nowhere, and inactive Kruh reaches only the
            // copy.
            PosReply r = srv.Send(Order(Item("21", "Juha", opis: "bez luka"), Item("22", "Odrezak"), Item("21", "Kruh", aktivna: 0),
                Item("", "Pivo"), Item("20", "Sok"), Item("27", "Ćevapi"), Item("28", "Pizza mala"), Item("29", "Palačinke"), Item("D1", "Dostava")));
            Assert.Equal("{\"Msg\":\"OK Printing Order\",\"Status\":\"1\"}", r.Body);

            string kuh = Jobs("T_KUH1").Single();
            Assert.Contains("\x1b!8 JELO 1 - STOL: 7", kuh);
            Assert.Contains("\x1b!\x10 Juha ", kuh);
            Assert.Contains("\x1b!\x10 *bez luka\x1d!\0", kuh);
            // JELO 1 and JELO 2 are separate slips with a cut between them.
            Assert.True(kuh.IndexOf(Cut) > kuh.IndexOf("Juha") && kuh.IndexOf(Cut) < kuh.IndexOf("JELO 2 - STOL: 7"));
            Assert.DoesNotContain("Kruh", kuh);
            // Two cuts: noCut1 does not affect the source printer's own slips.
            Assert.Equal(2, kuh.Split(new[] { Cut }, StringSplitOptions.None).Length - 1);

            string copy = Jobs("T_REZ").Single();
            Assert.Contains(">>JELO 1 - STOL: 7", copy);
            Assert.Contains(">>JELO 2 - STOL: 7", copy);
            Assert.Contains("Kruh", copy);
            Assert.DoesNotContain(Cut, copy);

            Assert.Contains("SANK - STOL: 7", Jobs("T_SANK").Single());
            Assert.Contains(" Pivo ", Jobs("T_SANK").Single());
            Assert.Contains(" Sok ", Jobs("T_SANK").Single());
            Assert.Contains(B("Ćevapi"), Jobs("T_KUH2").Single());
            Assert.Contains("KUH-3 - STOL: 7", Jobs("T_KUH3").Single());
            Assert.Contains("KUH-4 - STOL: 7", Jobs("T_KUH4").Single());
            Assert.Empty(Jobs("T_RACUN"));
            Assert.DoesNotContain(Names.SelectMany(Jobs), j => j.Contains("Dostava"));
        }

        [Fact]
        public void Long_order_keeps_its_letters_across_the_receive_chunks()
        {
            Slots(AllSlots());
            // 600 two-byte letters are 1200 UTF-8 bytes, more than one 1024-byte chunk.
            string roba = new string('č', 600);
            // One of the two table numbers puts a 2-byte letter across the 1024-byte chunk border.
            foreach (string stol in new[] { "7", "77" })
                srv.Send(Order(Item("", roba)).Replace("\"Stol\":\"7\"", "\"Stol\":\"" + stol + "\""));
            Assert.Equal(2, Jobs("T_SANK").Count(j => j.Contains(B(roba))));
        }

        [Fact]
        public void Copy_cut_flags_come_from_the_source_slot_and_hold_for_one_slip()
        {
            string[] s = AllSlots();
            // Position 3 copies to 6 (T_KUH3) with a cut, and to 5 (T_REZ) without one because of
            // noCut2.
            s[2] = Slot(3, "T_SANK", copy1: 6, copy2: 5, noCut2: true);
            Slots(s);

            srv.Send(Order(Item("", "Pivo"), Item("2", "Prilog")));

            Assert.Contains(Cut, Jobs("T_SANK").Single());
            Assert.Contains(">>SANK - STOL: 7", Jobs("T_KUH3").Single());
            Assert.Contains(Cut, Jobs("T_KUH3").Single());
            Assert.Contains(">>SANK - STOL: 7", Jobs("T_REZ").Single());
            Assert.DoesNotContain(Cut, Jobs("T_REZ").Single());
            string kuh = Jobs("T_KUH1").Single();
            Assert.Contains("(2) - STOL: 7", kuh);
            // The next slip, on T_KUH1, is cut again: noCut2 held only for the copy.
            Assert.EndsWith(Cut, kuh);
        }

        [Fact]
        public void Receipt_prints_its_rows_and_the_QR_code_on_slot_0()
        {
            Slots(AllSlots());
            string jir = "6b1c4d3e-0f2a-4b5c-8d9e-0a1b2c3d4e5f", url = "https://porezna.gov.hr/rn?jir=" + jir + "&datv=20261213_1830&izn=1250";

            // The QR row gives date;ZKI;JIR;amount. The printed URL keeps only JIR, date and
            // amount.
            PosReply r = srv.Send("{\"request\":\"server_print_racun\",\"Sifra_blagajne\":\"1\",\"Fiskalni_racun\":\"15/1/1\",\"Operater\":\"Ana\",\"lRows\":["
                + "{\"Cmd\":\"DBL\",\"Opis\":\"Račun 15/1/1\"},{\"Cmd\":\"\",\"Opis\":\"Pivo 2 x 6,25\"},{\"Cmd\":\"DBLH\",\"Opis\":\"UKUPNO 12,50\"},"
                + "{\"Cmd\":\"QR\",\"Opis\":\"20261213_1830;0123456789abcdef0123456789abcdef;" + jir + ";1250\"}]}");
            Assert.Equal("{\"Msg\":\"OK\",\"Status\":\"1\"}", r.Body);

            string j = Jobs("T_RACUN").Single();
            Assert.StartsWith("\x1b@", j);
            // bUpperHeader upper-cases the DBL row. A row with an empty Cmd prints plain, and DBLH
            // is double height.
            Assert.Contains("\x1b!8 " + B("RAČUN 15/1/1") + "\x1d!\0\u001bE\0\r\n Pivo 2 x 6,25\r\n\x1b!\x10 UKUPNO 12,50\x1d!\0\r\n", j);
            // The store command's length counts 3 bytes (0x31 0x50 0x30) plus the URL. Here 94 + 3
            // = 97, so low byte 97 and high byte 0.
            int n = url.Length + 3;
            Assert.Contains(X(0x1b, 0x61, 0x31, 0x1d, 0x28, 0x6b, 4, 0, 0x31, 0x41, 0x32, 0, 0x1d, 0x28, 0x6b, 3, 0, 0x31, 0x43, 4,
                0x1d, 0x28, 0x6b, 3, 0, 0x31, 0x45, 0x31, 0x1d, 0x28, 0x6b, n % 256, n / 256, 0x31, 0x50, 0x30) + url
                + X(0x1d, 0x28, 0x6b, 3, 0, 0x31, 0x51, 0x30, 0x1b, 0x61, 0x30), j);
            Assert.EndsWith(Cut, j);
        }

        [Fact]
        public void Test_button_prints_the_test_page_of_the_selected_slot()
        {
            Slots(AllSlots());
            using (var f = new PU_CONFIG())
            {
                ((System.Windows.Forms.ComboBox)typeof(PU_CONFIG).GetField("cb_printer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).SelectedIndex = 2;
                typeof(PU_CONFIG).GetMethod("btn_test_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { null, EventArgs.Empty });
            }

            string j = Jobs("T_SANK").Single();
            Assert.Contains("\x1b!\x10 T_SANK\x1d!\0\r\n DRIVER: Epson TM-T88\r\n CODE PAGE: 1250->852\r\n", j);
            Assert.Contains("\x1bt\x12", j);
            Assert.Contains(B("čćžšđČĆŽŠĐ"), j);
            Assert.EndsWith(Cut, j);
            Assert.Empty(Names.Where(n => n != "T_SANK").SelectMany(Jobs));
        }

        [Fact]
        public void Font_B_double_size_and_margin_0_send_their_whole_parameters()
        {
            var e = new TCPServer.Printer.CEscape();
            Assert.Equal("\x1b!9", e.Set2H2WFontB());
            // Both NUL parameter bytes must be present, not cut off at the first NUL.
            Assert.Equal("\x1dL\0\0", e.SetLeftMarginTo0());
        }

        [Fact]
        public void Missing_printer_fails_to_open_and_its_copies_still_print()
        {
            string[] s = AllSlots();
            // Position 4 (T_KUH2) cannot open, but its copy to position 5 must still reach T_REZ.
            s[3] = Slot(4, "NEMA_TAKVOG", copy1: 5);
            // Slot 0 is also missing, so the receipt request below fails.
            s[0] = Slot(1, "NEMA_TAKVOG");
            Slots(s);

            // Printers[3] is the missing printer from position 4.
            Assert.False(PrintServices.PrintTest(AppSettings.Printers[3]));
            PosReply r = srv.Send(Order(Item("27", "Ćevapi")));

            Assert.Equal("{\"Msg\":\"ERROR Printing Order\",\"Status\":\"0\"}", r.Body);
            Assert.Equal("{\"Msg\":\"ERROR Printing Racun\",\"Status\":\"0\"}",
                srv.Send("{\"request\":\"server_print_racun\",\"lRows\":[{\"Cmd\":\"\",\"Opis\":\"Pivo\"}]}").Body);
            Assert.Contains(">>KUH-2 - STOL: 7", Jobs("T_REZ").Single());
            Assert.Contains(B("Ćevapi"), Jobs("T_REZ").Single());
        }
    }
}
