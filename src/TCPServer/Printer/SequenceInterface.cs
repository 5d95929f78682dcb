namespace TCPServer.Printer
{
    /// <summary>
    /// ESC/POS control sequences of a receipt printer, as strings that LPrinter.Print sends as they
    /// are (CEscape is the Epson set). PrinterModel builds its slips from these.
    /// </summary>
    public interface SequenceInterface
    {
        string InitializePrinter();
        string SetLeftMarginInTextMode();
        string SelectCP437();
        string SelectCP852();
        string PrintLeftText();
        string FeedPaper(int pNumLines);
        string Set2H2WFontA();
        string SetDoubleHeightFontA();
        string SetNormalFont();
        string BoldOFF();
        string LF();
        string CutPaper();
        string OpenCashDrawer2Pin();
        string OpenCashDrawer5Pin();
        bool PrintQr(LPrinter lp, string sData);
    }
}
