using System;
using System.Web.Script.Serialization;
using TCPServer.Printer;

namespace TCPServer.Models
{
    /// <summary>
    /// One printer slot as kept in settings.json (AppSettings.Printers, 7 slots), and the ESC/POS text of
    /// its slips: each method returns the string LPrinter.Print sends, built from the sequences of
    /// CEscape for this printer's margin, cutter, skip and code page and the PrintFlags flags.
    /// </summary>
    public class PrinterModel
    {
        private readonly SequenceInterface seq = new CEscape();

        /// <summary>Width of a slip line in characters of font A.</summary>
        private const int iLineWidth = 40;

        public int iPosition { get; set; }
        public string szNaziv { get; set; }
        public string szDriver { get; set; }
        public string szKodnaStrana { get; set; }
        public string szPort { get; set; }
        public bool bUpperHeader { get; set; }
        public bool bRaw { get; set; }
        public int iLeftMargin { get; set; }
        /// <summary>Lines fed before the cut, so the last line clears the cutter.</summary>
        public int iSjekac { get; set; }
        public int iWait { get; set; }
        public int iSkip { get; set; }
        /// <summary>1-based slots that get a copy of this printer's slips, 0 for none.</summary>
        public int iCopy1 { get; set; }
        public int iCopy2 { get; set; }
        public bool bDisableCut1 { get; set; }
        public bool bDisableCut2 { get; set; }
        /// <summary>Opens the cash drawer when a slip finishes. Not kept in settings.json.</summary>
        [ScriptIgnore]
        public bool bOpenDrawer { get; set; }

        public PrinterModel()
        {
        }

        public PrinterModel(int iPosition, string szNaziv, string szDriver, string szKodnaStrana, string szPort,
            bool bUpperHeader, bool bRaw, int iLeftMargin, int iSjekac, int iWait, int iSkip, int iCopy1, int iCopy2,
            bool bDisableCut1, bool bDisableCut2, bool bOpenDrawer = false)
        {
            this.iPosition = iPosition;
            this.szNaziv = szNaziv;
            this.szDriver = szDriver;
            this.szKodnaStrana = szKodnaStrana;
            this.szPort = szPort;
            this.bUpperHeader = bUpperHeader;
            this.bRaw = bRaw;
            this.iLeftMargin = iLeftMargin;
            this.iSjekac = iSjekac;
            this.iWait = iWait;
            this.iSkip = iSkip;
            this.iCopy1 = iCopy1;
            this.iCopy2 = iCopy2;
            this.bDisableCut1 = bDisableCut1;
            this.bDisableCut2 = bDisableCut2;
            this.bOpenDrawer = bOpenDrawer;
        }

        /// <summary>The spooler name of the printer.</summary>
        public string GetNaziv()
        {
            return (szNaziv ?? "").Trim();
        }

        public int GetSkip()
        {
            return Math.Max(iSkip, 0);
        }

        /// <summary>
        /// Resets the printer and selects the character table that matches the byte mapping LPrinter
        /// uses for szKodnaStrana: the Croatian national set for "->437", none for "->csdz" (plain
        /// ASCII) and "->1250", PC852 otherwise.
        /// </summary>
        public string Initialization()
        {
            string cp = szKodnaStrana ?? "";
            string table = cp.Contains(">437") ? seq.SelectCP437()
                : (cp.Contains(">csdz") || cp.Contains(">1250")) ? "" : seq.SelectCP852();
            return seq.InitializePrinter() + seq.SetLeftMarginInTextMode() + table + seq.PrintLeftText();
        }

        public string FeedPaper(int iLines)
        {
            return iLines > 0 ? seq.FeedPaper(iLines) : "";
        }

        /// <summary>Bold double-size heading, upper case when bUpperHeader is set.</summary>
        public string PrintTitle(string szText)
        {
            if (bUpperHeader) szText = szText.ToUpper();
            return seq.Set2H2WFontA() + Margin() + szText + seq.SetNormalFont() + seq.BoldOFF();
        }

        public string PrintText(string szText)
        {
            return Margin() + szText;
        }

        /// <summary>Double height text when PrintFlags.bDoubleHight is set, normal text otherwise.</summary>
        public string PrintTextDH(string szText)
        {
            if (!PrintFlags.bDoubleHight) return PrintText(szText);
            return seq.SetDoubleHeightFontA() + Margin() + szText + seq.SetNormalFont();
        }

        public string PrintSkipOne()
        {
            return seq.LF();
        }

        public string PrintSeparator()
        {
            return Margin() + new string('-', Math.Max(iLineWidth - iLeftMargin, 0));
        }

        /// <summary>
        /// Ends a slip: feeds iSjekac lines, cuts unless PrintFlags.bCut was cleared for this slip, and
        /// opens the cash drawer on pin 2 or pin 5 (PrintFlags.bDrawerPIN2) when bOpenDrawer is set.
        /// PrintFlags.bCut then returns to true, so a cleared cut applies to one slip only.
        /// </summary>
        public void PrintFinish(Func<string, bool> print)
        {
            print(FeedPaper(iSjekac));
            if (PrintFlags.bCut) print(seq.CutPaper());
            if (bOpenDrawer) print(PrintFlags.bDrawerPIN2 ? seq.OpenCashDrawer2Pin() : seq.OpenCashDrawer5Pin());
            PrintFlags.bCut = true;
        }

        /// <summary>QR code of the fiscal receipt ("datum;zki;jir;iznos"), see CEscape.PrintQr.</summary>
        public bool PrintQr(LPrinter lp, string sData)
        {
            return seq.PrintQr(lp, sData);
        }

        private string Margin()
        {
            return new string(' ', Math.Max(iLeftMargin, 0));
        }
    }
}
