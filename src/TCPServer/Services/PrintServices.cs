/*
 * Prints test slips that show a printer's name, driver, code page and port followed by a row of
 * Croatian letters, either on every configured slot or on a single given printer.
 */
using System;
using System.Windows.Forms;
using TCPServer.Models;
using TCPServer.Printer;

namespace TCPServer.Services
{

    class PrintServices
    {
        private string szBlag;
        private string szArhiv = string.Empty;

        public PrintServices(string szBlag)
        {
            this.szBlag = szBlag;
        }

        #region Fast Typing / Print for TEST 

        // Test svih mogucih dostupnih printera - mora biti podeseno

        public static void PrintTestAll(string device)
        {
            // One LPrinter is reused for all slots; each slot sets its name and code page, opens,
            // prints and closes before the next.
            LPrinter lp = new LPrinter();
            foreach (var pr in AppSettings.Printers)
            {
                if (pr != null)
                {
                    lp.PrinterName = pr.GetNaziv();
                    lp.CP = pr.szKodnaStrana;
                    // A slot that fails to open prints nothing, and the loop goes on to the next
                    // slot.
                    if (lp.Open(pr.GetNaziv()))
                    {
                        lp.Print(pr.Initialization());
                        lp.Print(pr.PrintSkipOne());
                        // The device argument heads every slip in double height.
                        lp.PrintLine(pr.PrintTextDH(device));
                        lp.PrintLine(pr.PrintText(""));
                        // Backslashes become slashes, so a share name such as \\PC\KUH prints as
                        // //PC/KUH.
                        lp.PrintLine(pr.PrintTitle(pr.szNaziv.Replace("\\", "/")));
                        lp.PrintLine(pr.PrintText("DRIVER: " + pr.szDriver));
                        lp.PrintLine(pr.PrintText("CODE PAGE: " + pr.szKodnaStrana));
                        lp.PrintLine(pr.PrintText("PORT: " + pr.szPort));
                        lp.PrintLine(pr.PrintText("==================================="));
                        // Prints each of č, ć, ž, š, đ and their capitals to check that the
                        // configured code page renders them.
                        lp.PrintLine(pr.PrintText("čćžšđČĆŽŠĐčćžšđČĆŽŠĐčćžšđČĆŽŠĐčćžšđČĆŽŠĐ"));
                        lp.Print(pr.PrintSkipOne());
                        lp.Print(pr.PrintSkipOne());
                        lp.Print(pr.PrintSkipOne());
                        // Three fixed blank lines plus GetSkip more, e.g. a skip of 2 feeds five
                        // lines before PrintFinish.
                        for (int j = 0; j < pr.GetSkip(); ++j) lp.Print(pr.PrintSkipOne());
                        pr.PrintFinish(lp.Print);
                    }
                    lp.Close();
                }
            }
        }

        // Test tranutno odabranog printera
        public static bool PrintTest(PrinterModel pr)
        {
            // if nothing for us to check: return;
            if (pr == null) return false;
            // Returns true only when the printer opened and the slip was sent.
            LPrinter lp = new LPrinter();
            lp.PrinterName = pr.GetNaziv();
            lp.CP = pr.szKodnaStrana;
            if (lp.Open(pr.GetNaziv()))
            {
                lp.Print(pr.Initialization());
                lp.Print(pr.PrintSkipOne());
                lp.PrintLine(pr.PrintTextDH(pr.szNaziv.Replace("\\", "/")));
                lp.PrintLine(pr.PrintText("DRIVER: " + pr.szDriver));
                lp.PrintLine(pr.PrintText("CODE PAGE: " + pr.szKodnaStrana));
                lp.PrintLine(pr.PrintText("PORT: " + pr.szPort));
                lp.PrintLine(pr.PrintText("==================================="));
                lp.PrintLine(pr.PrintText("čćžšđČĆŽŠĐčćžšđČĆŽŠĐčćžšđČĆŽŠĐčćžšđČĆŽŠĐ"));
                lp.Print(pr.PrintSkipOne());
                lp.Print(pr.PrintSkipOne());
                lp.Print(pr.PrintSkipOne());
                for (int j = 0; j < pr.GetSkip(); ++j) lp.Print(pr.PrintSkipOne());
                pr.PrintFinish(lp.Print);
                lp.Close();
                return true;
            }
            lp.Close();
            return false;
        }
        #endregion
    }
}
