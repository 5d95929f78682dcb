/*
 * Prints order slips for kitchen stations and the bar. PrintNarudzba first sorts the items into
 * station flags by their Mj_boniranja code, then for each flagged station with a configured
 * printer slot it opens that slot, prints the slip with PrintKuhinja2x, and reprints the same code
 * on up to two copy slots named by iCopy1 and iCopy2 with PrintKuhinjaCopy2x. PrintKuhinja2x sets
 * Aktivna to 0 on what it prints while the copy method ignores Aktivna, so copies repeat the items
 * of the main slip. The fields lp and pr are shared by every step and reassigned before each
 * printer is used, and open failures are collected as text and returned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TCPServer.Models;
using TCPServer.Printer;

namespace TCPServer.Services
{
    class PrintingServices
    {

        /// <summary>
        /// One connection object used for every printer in turn; PrinterName and CP are set before
        /// each Open.
        /// </summary>
        private LPrinter lp;
        /// <summary>
        /// The printer model in use; the copy steps overwrite it with the copy target, so reads of
        /// pr after that refer to the target.
        /// </summary>
        private PrinterModel pr;

        public PrintingServices()
        {
            lp = new LPrinter();
        }

        /// <summary>
        /// Slot indices are 0-based: 1 is the kitchen, 2 is SANK, 3, 5 and 6 handle codes 27, 28
        /// and 29. Slot 0 is for receipts and is not used here. Returns the errors of the printers
        /// that failed to open, empty when all printed.
        /// </summary>
        public string PrintNarudzba(string sifra_blagajne, string stol, string operater, List<StavkeModel> artikli)
        {
            // fLastPrnt1 and fLastPrnt2 hold the source printer's disable-cut settings for the
            // slot 1 copies; fSekundarni marks items with code "2".
            bool fLastPrnt1, fLastPrnt2, fSekundarni = false;

            // One flag per course code 21 to 25, all printed on the kitchen printer in slot 1.
            bool fJelo1 = false, fSank = false, fJelo2 = false, fSalata = false, fDesert = false,
                fPizza = false;

            // Flags for codes 27, 28 and 29, which go to slots 3, 5 and 6.
            bool fKuhinja3 = false, fKuhinja4 = false, fKuhinja2 = false;

            // Header line shared by every slip of this order: the date as dd.MM.yyyy and the time
            // as HH:mm:ss between dashes. It is built once here, so all slips and copies show the
            // same time.
            string s = string.Format("--------- {0}  {1} ---------",
                DateTime.Today.ToString("dd.MM.yyyy"), DateTime.Now.ToString("HH:mm:ss"));

            // Mj_boniranja must not be null on any item, since its Length is read. The loop
            // changes the caller's items, as unlisted codes are cleared to "".
            foreach (var item in artikli)
            {
                // Items whose code starts with 'D' are never printed. Any code not listed,
                // including an empty one, goes to SANK (fSank) and is cleared, so the SANK
                // slip (position "") lists it.
                if (item.Mj_boniranja.Length == 0 || item.Mj_boniranja[0] != 'D')
                {
                    // Only the exact code "2" marks secondary items, and codes like "20" fall
                    // through to fSank.
                    if (item.Mj_boniranja == "2" && item.Mj_boniranja.TrimEnd().Length == 1) fSekundarni = true;
                    else if (item.Mj_boniranja == "21") fJelo1 = true;
                    else if (item.Mj_boniranja == "22") fJelo2 = true;
                    else if (item.Mj_boniranja == "23") fSalata = true;
                    else if (item.Mj_boniranja == "24") fDesert = true;
                    else if (item.Mj_boniranja == "25") fPizza = true;
                    else if (item.Mj_boniranja == "27") fKuhinja2 = true;
                    else if (item.Mj_boniranja == "28") fKuhinja3 = true;
                    else if (item.Mj_boniranja == "29") fKuhinja4 = true;
                    else { fSank = true; item.Mj_boniranja = ""; }
                }
            }

            // Error texts are appended without a separator, e.g. failures on slots 3 and 5 give
            // "Error printer PRN-4 !!Error printer PRN-6 !!".
            string szPrintMsg = "";            

            // Station slips: code 27 on slot 3, 28 on slot 5, 29 on slot 6 and SANK on slot 2. A
            // station whose slot is null is skipped without any error text.
            if ((fKuhinja2 || fKuhinja3 || fKuhinja4 || fSank))
            {
                // The non-short-circuit & still evaluates fKuhinja2, which has no side effects here,
                // so behaviour matches &&.
                if (AppSettings.Printers[3] != null & fKuhinja2)
                {
                    // The PRN-n names in the messages count from 1, so slot 3 is reported as
                    // PRN-4.
                    pr = AppSettings.Printers[3];
                    lp.PrinterName = pr.GetNaziv();
                    lp.CP = pr.szKodnaStrana;
                    // An opening failure records an error but does not stop the copy steps below,
                    // which still run from this slot's settings.
                    if (lp.Open(pr.GetNaziv()))
                    {
                        PrintKuhinja2x(lp, pr, "KUH-2", "27", s, artikli, operater, stol);
                        fKuhinja2 = false;
                        lp.Close();
                    }
                    else
                    {
                        szPrintMsg += "Error printer PRN-4 !!";
                    }
                    // iCopy1 and iCopy2 are 1-based slot numbers, converted here to indices; a
                    // value of 0 becomes -1 and means no copy. E.g. iCopy1 = 3 sends the copy to
                    // slot 2. The checks below keep the index within the seven slots and skip
                    // empty ones.
                    int iCopy1 = pr.iCopy1 - 1, iCopy2 = pr.iCopy2 - 1;
                    if (iCopy1 >= 0 && (iCopy1 < 7) && AppSettings.Printers[iCopy1] != null)
                    {
                        // The disable-cut flag is read from the source printer before pr is
                        // reassigned to the copy target. PrintFlags.bCut is never set back to true in
                        // this method.
                        if (pr.bDisableCut1) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy1];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            // The copy carries a ">>" prefix and the same code, and reprints those
                            // items even though the main slip has already set their Aktivna to 0.
                            PrintKuhinjaCopy2x(lp, pr, ">>KUH-2", "27", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-4 Copy1 !!";
                        }
                    }
                    // Copy2 may name the same slot as Copy1, in which case that printer gets two
                    // copies.
                    if (iCopy2 >= 0 && (iCopy2 < 7) && AppSettings.Printers[iCopy2] != null)
                    {
                        // pr may be the Copy1 target by now, so bDisableCut2 is read from the
                        // source slot. The same holds in the blocks below.
                        if (AppSettings.Printers[3].bDisableCut2) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy2];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            PrintKuhinjaCopy2x(lp, pr, ">>KUH-2", "27", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-4 Copy2 !!";
                        }
                    }
                }

                // Same pattern as the slot 3 block, for code 28 on slot 5.
                if (AppSettings.Printers[5] != null & fKuhinja3)
                {
                    pr = AppSettings.Printers[5];
                    lp.PrinterName = pr.GetNaziv();
                    lp.CP = pr.szKodnaStrana;
                    if (lp.Open(pr.GetNaziv()))
                    {
                        PrintKuhinja2x(lp, pr, "KUH-3", "28", s, artikli, operater, stol);
                        fKuhinja3 = false;
                        lp.Close();
                    }
                    else
                    {
                        szPrintMsg += "Error printer PRN-6 !!";
                    }
                    int iCopy1 = pr.iCopy1 - 1, iCopy2 = pr.iCopy2 - 1;
                    if (iCopy1 >= 0 && (iCopy1 < 7) && AppSettings.Printers[iCopy1] != null)
                    {
                        if (pr.bDisableCut1) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy1];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            PrintKuhinjaCopy2x(lp, pr, ">>KUH-3", "28", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-6 Copy1 !!";
                        }
                    }
                    if (iCopy2 >= 0 && (iCopy2 < 7) && AppSettings.Printers[iCopy2] != null)
                    {
                        if (AppSettings.Printers[5].bDisableCut2) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy2];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            PrintKuhinjaCopy2x(lp, pr, ">>KUH-3", "28", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-6 Copy2 !!";
                        }
                    }
                }

                // Same pattern for code 29 on slot 6.
                if (AppSettings.Printers[6] != null & fKuhinja4)
                {
                    pr = AppSettings.Printers[6];
                    lp.PrinterName = pr.GetNaziv();
                    lp.CP = pr.szKodnaStrana;
                    if (lp.Open(pr.GetNaziv()))
                    {
                        PrintKuhinja2x(lp, pr, "KUH-4", "29", s, artikli, operater, stol);
                        fKuhinja4 = false;
                        lp.Close();
                    }
                    else
                    {
                        szPrintMsg += "Error printer PRN-7 !!";
                    }
                    int iCopy1 = pr.iCopy1 - 1, iCopy2 = pr.iCopy2 - 1;
                    if (iCopy1 >= 0 && (iCopy1 < 7) && AppSettings.Printers[iCopy1] != null)
                    {
                        if (pr.bDisableCut1) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy1];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            PrintKuhinjaCopy2x(lp, pr, ">>KUH-4", "29", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-7 Copy1 !!";
                        }
                    }
                    if (iCopy2 >= 0 && (iCopy2 < 7) && AppSettings.Printers[iCopy2] != null)
                    {
                        if (AppSettings.Printers[6].bDisableCut2) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy2];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            PrintKuhinjaCopy2x(lp, pr, ">>KUH-4", "29", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-7 Copy2 !!";
                        }
                    }
                }

                // SANK uses position "", which matches both items sent with an empty code and
                // those cleared by the sorting loop, so any unrecognised code lands on this slip.
                if (AppSettings.Printers[2] != null & fSank)
                {
                    pr = AppSettings.Printers[2];
                    lp.PrinterName = pr.GetNaziv();
                    lp.CP = pr.szKodnaStrana;
                    if (lp.Open(pr.GetNaziv()))
                    {
                        PrintKuhinja2x(lp, pr, "SANK", "", s, artikli, operater, stol);
                        fSank = false;
                        lp.Close();
                    }
                    else
                    {
                        szPrintMsg += "Error printer PRN-3 !!";
                    }
                    int iCopy1 = pr.iCopy1 - 1, iCopy2 = pr.iCopy2 - 1;
                    if (iCopy1 >= 0 && (iCopy1 < 7) && AppSettings.Printers[iCopy1] != null)
                    {
                        if (pr.bDisableCut1) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy1];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            PrintKuhinjaCopy2x(lp, pr, ">>SANK", "", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-3 Copy1 !!";
                        }
                    }
                    if (iCopy2 >= 0 && (iCopy2 < 7) && AppSettings.Printers[iCopy2] != null)
                    {
                        if (AppSettings.Printers[2].bDisableCut2) PrintFlags.bCut = false;
                        pr = AppSettings.Printers[iCopy2];
                        lp.PrinterName = pr.GetNaziv();
                        lp.CP = pr.szKodnaStrana;
                        if (lp.Open(pr.GetNaziv()))
                        {
                            PrintKuhinjaCopy2x(lp, pr, ">>SANK", "", s, artikli, operater, stol);
                            lp.Close();
                        }
                        else
                        {
                            szPrintMsg += "Error printer PRN-3 Copy2 !!";
                        }
                    }
                }
            }

            // Kitchen slot 1 is handled outside the station block, so it runs whether or not any
            // station flag was set.
            if ((AppSettings.Printers[1] != null) && (fSekundarni | fJelo1 | fJelo2 | fSalata | fDesert | fPizza))
            {
                pr = AppSettings.Printers[1];
                lp.PrinterName = pr.GetNaziv();
                lp.CP = pr.szKodnaStrana;
                // All course slips go through one Open and Close, one slip per set flag in the
                // fixed order JELO 1, JELO 2, SALATA, DESERT, PIZZA, (2).
                if (lp.Open(pr.GetNaziv()))
                {                                                            
                    if (fJelo1) PrintKuhinja2x(lp, pr, "JELO 1", "21", s, artikli, operater, stol);
                    if (fJelo2) PrintKuhinja2x(lp, pr, "JELO 2", "22", s, artikli, operater, stol);
                    if (fSalata) PrintKuhinja2x(lp, pr, "SALATA", "23", s, artikli, operater, stol);
                    if (fDesert) PrintKuhinja2x(lp, pr, "DESERT", "24", s, artikli, operater, stol);
                    if (fPizza) PrintKuhinja2x(lp, pr, "PIZZA", "25", s, artikli, operater, stol);
                    if (fSekundarni) PrintKuhinja2x(lp, pr, "(2)", "2", s, artikli, operater, stol);
                    lp.Close();
                }
                else
                {
                    szPrintMsg += "Error printer kuhinje PRN-2 !!";
                }

                // The shared pr is reused: if slot 1 failed to open, pr is still AppSettings.Printers[1],
                // so the copies work the same either way.
                int iCopy1 = pr.iCopy1 - 1, iCopy2 = pr.iCopy2 - 1;
                // Each copy slot also gets one slip per set flag, in the same order as slot 1.
                if (iCopy1 >= 0 && (iCopy1 < 7) && AppSettings.Printers[iCopy1] != null)
                {
                    // The flag captures slot 1's bDisableCut1 before pr is overwritten by the copy
                    // target, and bCut is then cleared before each copy slip.
                    fLastPrnt1 = false;                
                    if (pr.bDisableCut1) fLastPrnt1 = true;
                    pr = AppSettings.Printers[iCopy1];
                    lp.PrinterName = pr.GetNaziv();
                    lp.CP = pr.szKodnaStrana;
                    if (lp.Open(pr.GetNaziv()))
                    {                        
                        if (fJelo1) { if (fLastPrnt1) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>JELO 1", "21", s, artikli, operater, stol); }
                        if (fJelo2) { if (fLastPrnt1) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>JELO 2", "22", s, artikli, operater, stol); }
                        if (fSalata) { if (fLastPrnt1) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>SALATA", "23", s, artikli, operater, stol); }
                        if (fDesert) { if (fLastPrnt1) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>DESERT", "24", s, artikli, operater, stol); }
                        if (fPizza) { if (fLastPrnt1) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>PIZZA", "25", s, artikli, operater, stol); }
                        if (fSekundarni) { if (fLastPrnt1) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>(2)", "2", s, artikli, operater, stol); }
                        lp.Close();
                    }
                    else
                    {
                        szPrintMsg += "Error printer kuhinje PRN-2 Copy1 !!";
                    }
                }
                // Second copy of the slot 1 slips, with the disable-cut setting read from slot 1
                // itself.
                if (iCopy2 >= 0 && (iCopy2 < 7) && AppSettings.Printers[iCopy2] != null)
                {
                    fLastPrnt2 = false;
                    if (AppSettings.Printers[1].bDisableCut2) fLastPrnt2 = true;
                    pr = AppSettings.Printers[iCopy2];
                    lp.PrinterName = pr.GetNaziv();
                    lp.CP = pr.szKodnaStrana;
                    if (lp.Open(pr.GetNaziv()))
                    {                        
                        if (fJelo1) { if (fLastPrnt2) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>JELO 1", "21", s, artikli, operater, stol); }
                        if (fJelo2) { if (fLastPrnt2) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>JELO 2", "22", s, artikli, operater, stol); }
                        if (fSalata) { if (fLastPrnt2) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>SALATA", "23", s, artikli, operater, stol); }
                        if (fDesert) { if (fLastPrnt2) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>DESERT", "24", s, artikli, operater, stol); }
                        if (fPizza) { if (fLastPrnt2) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>PIZZA", "25", s, artikli, operater, stol); }
                        if (fSekundarni) { if (fLastPrnt2) PrintFlags.bCut = false; PrintKuhinjaCopy2x(lp, pr, ">>(2)", "2", s, artikli, operater, stol); }                        
                        lp.Close();
                        // Returning here skips the error message below.
                        return szPrintMsg;
                    }
                    szPrintMsg += "Error printer PRN-3 Copy2 !!";
                }
            }
            // An empty string means no printer failed to open; NarudzbaServices.OnPrint treats
            // only that as success.
            return szPrintMsg;
        }

        /// <summary>
        /// Prints one slip with only the active items whose code matches position, and marks them
        /// printed by setting Aktivna to 0. Passing "" selects the SANK items, whose code
        /// PrintNarudzba has cleared.
        /// </summary>
        private void PrintKuhinja2x(LPrinter lp, PrinterModel pr, string printLoc, string position, string datumVrijeme, List<StavkeModel> lRa, string imeOperatera, string stol)
        {
            // The slip starts with the printer's initialisation and GetSkip blank lines before the
            // title.
            lp.Print(pr.Initialization());
            lp.Print(pr.FeedPaper(pr.GetSkip()));

            // Title such as "KUH-2 - STOL: 12" for table 12, followed by the order's date and time
            // line.
            string s = $"{printLoc} - STOL: {stol}";
            lp.PrintLine(pr.PrintTitle(s));            
            lp.PrintLine(pr.PrintText(datumVrijeme));
            foreach (var item in lRa)
            {
                // Codes starting with 'D' are filtered again here, so the slip never lists them.
                if (item.Mj_boniranja.Length == 0 || item.Mj_boniranja[0] != 'D')
                {
                    // Equals is an exact, case-sensitive match, so "21" does not match "21 ". Only
                    // items with Aktivna above 0 print, and each is set to 0 at once, so a second
                    // call with the same position and list prints a header with no items.
                    if (item.Aktivna > 0 && item.Mj_boniranja.Equals(position))
                    {
                        // This changes the caller's list items, so a later PrintNarudzba with the
                        // same list leaves them off the main slips.
                        item.Aktivna = 0;
                        // Item line: Roba padded right to 25 characters, with longer names not
                        // cut, then AppUtilities.Left of the unit with 3 in parentheses, then
                        // AppUtilities.StrDec of the quantity with 3, padded left to 10
                        // characters.
                        s = $"{item.Roba.PadRight(25)}({AppUtilities.Left(item.Jedinica_mjere, 3)}){AppUtilities.StrDec(item.Kolicina.ToString(), 3).PadLeft(10)}";
                        lp.PrintLine(pr.PrintTextDH(s));
                        // A non-blank Opis adds a second double-height line starting with "*";
                        // Opis must not be null.
                        if (item.Opis.TrimEnd().Length > 0) lp.PrintLine(pr.PrintTextDH("*" + item.Opis));
                        // With PrintFlags.bKuhProred, loaded from the registry value bProred, each
                        // item is followed by a blank line.
                        if (PrintFlags.bKuhProred) lp.PrintLine(pr.PrintSkipOne());
                    }
                }
            }
            // Footer: separator, the operator name, then GetSkip blank lines.
            lp.PrintLine(pr.PrintSeparator());
            lp.PrintLine(pr.PrintText(imeOperatera));
            lp.Print(pr.FeedPaper(pr.GetSkip()));            
            // PrintFinish gets lp.Print as a delegate rather than returning text, so its output
            // goes straight to the open printer.
            pr.PrintFinish(lp.Print);
        }

        /// <summary>
        /// Same layout as PrintKuhinja2x, but it neither checks nor changes Aktivna, so it prints
        /// every item of the position, including those the main slip just printed and those that
        /// were already inactive.
        /// </summary>
        private void PrintKuhinjaCopy2x(LPrinter lp, PrinterModel pr, string printLoc, string position, string datumVrijeme, List<StavkeModel> lRa, string imeOperatera, string stol)
        {
            lp.Print(pr.Initialization());
            lp.Print(pr.FeedPaper(pr.GetSkip()));

            string s = $"{printLoc} - STOL: {stol}";
            lp.PrintLine(pr.PrintTitle(s));            
            lp.PrintLine(pr.PrintText(datumVrijeme));
            foreach (var item in lRa)
            {
                if (item.Mj_boniranja.Length == 0 || item.Mj_boniranja[0] != 'D')
                {
                    if (item.Mj_boniranja.Equals(position))
                    {
                        s = $"{item.Roba.PadRight(25)}({AppUtilities.Left(item.Jedinica_mjere, 3)}){AppUtilities.StrDec(item.Kolicina.ToString(), 3).PadLeft(10)}";
                        lp.PrintLine(pr.PrintTextDH(s));
                        if (item.Opis.TrimEnd().Length > 0) lp.PrintLine(pr.PrintTextDH("*" + item.Opis));
                        if (PrintFlags.bKuhProred) lp.PrintLine(pr.PrintSkipOne());
                    }
                }
            }
            lp.PrintLine(pr.PrintSeparator());
            lp.PrintLine(pr.PrintText(imeOperatera));
            lp.Print(pr.FeedPaper(pr.GetSkip()));            
            pr.PrintFinish(lp.Print);
        }

    }
}
