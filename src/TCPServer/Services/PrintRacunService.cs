/*
 * Prints a receipt on printer slot 0, one line per row, with each row's Cmd choosing how its Opis
 * text is printed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TCPServer.Models;
using TCPServer.Printer;

namespace TCPServer.Services
{
    class PrintRacunService
    {
        private LPrinter lp;
        private PrinterModel pr;
        public PrintRacunService()
        {
            lp = new LPrinter();
        }

        public bool PrintRacun(string sifra_blagajne, string sFiskalRAc, string operater, List<RacunModel> lRows)
        {
            // A missing receipt printer or an empty or null row list returns true, so the caller
            // reports success although nothing is printed.
            if (AppSettings.Printers[0] == null) return true;
            if (lRows == null || lRows.Count() == 0) return true;

            pr = AppSettings.Printers[0];
            lp.PrinterName = pr.GetNaziv();
            lp.CP = pr.szKodnaStrana;
            // If the printer fails to open, nothing is printed, Close is not called and false is
            // returned.
            if (lp.Open(pr.GetNaziv()))
            {
                lp.Print(pr.Initialization());
                foreach (var item in lRows)
                {
                    // Cmd is compared exactly and case-sensitively; any other value, null
                    // included, prints the row as plain text.
                    if (item.Cmd == "DBLH")
                    {
                        lp.PrintLine(pr.PrintTextDH(item.Opis));
                    }
                    else if (item.Cmd == "DBL")
                    {
                        lp.PrintLine(pr.PrintTitle(item.Opis));
                    }
                    else if (item.Cmd == "QR")
                    {
                        // The QR row is written by the printer model through lp itself rather than
                        // returned for PrintLine.
                        pr.PrintQr(lp, item.Opis);
                    }
                    else
                    {
                        lp.PrintLine(pr.PrintText(item.Opis));
                    }
                }

                // Feeds GetSkip lines after the last row, then passes lp.Print to PrintFinish.
                lp.Print(pr.FeedPaper(pr.GetSkip()));
                pr.PrintFinish(lp.Print);
                lp.Close();
                return true;
            }
            return false;
        }
    }
}
