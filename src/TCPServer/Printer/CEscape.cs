/*
 * Builds printer control sequences as short strings, one method per command. Each starts with byte
 * 27 (ESC) or 29 (GS) and ends with fixed parameter bytes, and the caller sends it through an
 * LPrinter print call such as Print or PrintStr. The string builders keep no state and never touch
 * the printer, so they can be called in any order and joined into one string. PrintQr is the
 * exception: it takes an open LPrinter and writes raw byte commands straight to it with PrintByte,
 * first defining a QR symbol from semicolon-separated fields and then printing it.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TCPServer.Printer
{
    /// <summary>
    /// Has no fields. Every method builds its result on each call, from constants or from its
    /// argument.
    /// </summary>
    public class CEscape: SequenceInterface
    {
        public CEscape()
        {
        }

        /// <summary>
        /// Differs from OpenCashDrawer5Pin only in the third byte (0 here, 1 there), which picks
        /// the drawer connector pin. The two trailing 30s are the pulse timing parameters of the
        /// ESC p command.
        /// </summary>
        public string OpenCashDrawer2Pin()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)112);
            seq.Append((char)0);
            seq.Append((char)30);
            seq.Append((char)30);

            return seq.ToString();
        }

        public string OpenCashDrawer5Pin()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)112);
            seq.Append((char)1);
            seq.Append((char)30);
            seq.Append((char)30);

            return seq.ToString();
        }

        /// <summary>
        /// ESC @ resets the printer to its defaults, which also clears any alignment, bold, font or
        /// underline sequence sent earlier.
        /// </summary>
        public string InitializePrinter()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)64);

            return seq.ToString();
        }

        /// <summary>
        /// ESC a takes one alignment byte. This method sends 1, PrintLeftText sends 0 and
        /// PrintRightText sends 2.
        /// </summary>
        public string PrintCenterText()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)97);
            seq.Append((char)1);

            return seq.ToString();
        }

        /// <summary>
        /// ESC E with 1 turns emphasis on; BoldOFF sends the same pair with 0.
        /// </summary>
        public string BoldON()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)69);
            seq.Append((char)1);

            return seq.ToString();
        }

        public string BoldOFF()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)69);
            seq.Append((char)0);

            return seq.ToString();
        }

        public string PrintLeftText()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)97);
            seq.Append((char)0);

            return seq.ToString();
        }

        public string PrintRightText()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)97);
            seq.Append((char)2);

            return seq.ToString();
        }

        /// <summary>
        /// Produces the same three bytes as SetEXYuFont, written in hex: 0x1B 0x52 0x0F equals 27,
        /// 82, 15. It differs from SelectCP852, which uses 0x74 as its second byte.
        /// </summary>
        public string SelectCP437()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)0x1B);
            seq.Append((char)0x52);
            seq.Append((char)0x0F);

            return seq.ToString();
        }
        public string SelectTextMode()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)0x1B);
            seq.Append((char)0x53);

            return seq.ToString();
        }

        public string SelectCP852()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)0x1B);
            seq.Append((char)0x74);
            seq.Append((char)0x12);

            return seq.ToString();
        }

        /// <summary>
        /// Four bytes: the two command bytes followed by two parameter bytes.
        /// </summary>
        public string CutPaper()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)105);
            seq.Append((char)0);
            seq.Append((char)25);

            return seq.ToString();
        }
        /// <summary>
        /// Appends pNumLines as a single char code with no range check. For example, FeedPaper(3)
        /// yields 27, 100, 3.
        /// </summary>
        public string FeedPaper(int pNumLines)
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)100);
            seq.Append((char)pNumLines);

            return seq.ToString();
        }
        /// <summary>
        /// Produces exactly the same bytes as FeedPaper for the same count.
        /// </summary>
        public string PrintAndFeedPaper(int pNumLines)
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)100);
            seq.Append((char)pNumLines);

            return seq.ToString();
        }
        /// <summary>
        /// ESC M selects the font by its last byte: 1 here, 0 in SelectFontA.
        /// </summary>
        public string SelectFontB()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)77);
            seq.Append((char)01);

            return seq.ToString();
        }

        public string SelectFontA()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)77);
            seq.Append((char)00);

            return seq.ToString();
        }

        /// <summary>
        /// ESC ! takes a bit-flag byte: 16 is double height, 32 double width, 8 emphasis and 1 font
        /// B. So 17 below is 16 + 1, 56 is 32 + 16 + 8, and 57 is 56 + 1.
        /// </summary>
        public string SetDoubleHeightFontA()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)33);
            seq.Append((char)16);

            return seq.ToString();
        }

        public string SetDoubleHeightFontB()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)33);
            seq.Append((char)17);

            return seq.ToString();
        }

        public string SetDoubleWidthFontA()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)33);
            seq.Append((char)32);

            return seq.ToString();
        }

        public string Set2H2WFontA()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)33);
            seq.Append((char)56);

            return seq.ToString();
        }

        public string Set2H2WFontB()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)33);
            seq.Append((char)57);

            return seq.ToString();
        }

        /// <summary>
        /// Starts with 29 (GS), so it is a different command from the ESC ! sequences above. Its
        /// zero parameter byte selects normal character size.
        /// </summary>
        public string SetNormalFont()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)29);
            seq.Append((char)33);
            seq.Append((char)00);

            return seq.ToString();
        }

        /// <summary>
        /// The two parameter bytes are the margin as a low byte and a high byte, so 0 + 0 × 256
        /// gives a margin of 0. SetLeftMarginInTextMode emits the same four bytes.
        /// </summary>
        public string SetLeftMarginTo0()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)29);
            seq.Append((char)76);
            seq.Append((char)00);
            seq.Append((char)00);

            return seq.ToString();
        }

        public string SetEXYuFont()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)82);
            seq.Append((char)15);

            return seq.ToString();
        }

        /// <summary>
        /// GS B switches reverse printing; TurnOffReversePrinting sends the same pair with 0.
        /// </summary>
        public string TurnOnReversePrinting()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)29);
            seq.Append((char)66);
            seq.Append((char)0x01);

            return seq.ToString();
        }

        public string TurnOffReversePrinting()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)29);
            seq.Append((char)66);
            seq.Append((char)0x00);

            return seq.ToString();
        }

        /// <summary>
        /// ESC - sets the underline by its last byte: 0 off, 1 one dot, 2 two dots.
        /// </summary>
        public string UnderlineOFF()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)45);
            seq.Append((char)0);

            return seq.ToString();
        }

        public string Underline1Dot()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)45);
            seq.Append((char)1);

            return seq.ToString();
        }

        public string Underline2Dot()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)27);
            seq.Append((char)45);
            seq.Append((char)2);

            return seq.ToString();
        }

        public string SetLeftMarginInTextMode()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)29);
            seq.Append((char)76);
            seq.Append((char)00);
            seq.Append((char)00);

            return seq.ToString();
        }

        public string CR()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)13);

            return seq.ToString();
        }

        public string FF()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)12);

            return seq.ToString();
        }

        public string LF()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)10);

            return seq.ToString();
        }

        /// <summary>
        /// Emits LF before CR, the opposite order to the "\r\n" that LPrinter.PrintLine appends.
        /// </summary>
        public string LFCR()
        {
            StringBuilder seq = new StringBuilder();
            seq.Append((char)10);
            seq.Append((char)13);

            return seq.ToString();
        }

        /// <summary>
        /// Writes directly to lp and does not return a string like the other methods, so lp must
        /// already be open. Each command goes out through lp.PrintByte.
        /// </summary>
        public bool PrintQr(LPrinter lp, string sData)
        {
            // Expects "Datum;Zki;Jir;Izn". With fewer than four fields it returns false before
            // writing anything, and it ignores any fields after the fourth.
            string[] aD = sData.Split(';');
            if (aD.Length < 4)
                return false;

            string Datum = aD[0];
            string Zki = aD[1];
            string Jir = aD[2];
            string Izn = aD[3];
            string sQR = "";
            // A Jir exactly 36 characters long, the length of a hyphenated UUID, selects the
            // jir-based URL. Any other length, including empty, falls back to the Zki-based URL.
            if (Jir.Length == 36)
                sQR = "https://porezna.gov.hr/rn?jir=" + Jir + "&datv=" + Datum + "&izn=" + Izn;
            else
                sQR = "https://porezna.gov.hr/rn?zki=" + Zki + "&datv=" + Datum + "&izn=" + Izn;

            // The pL/pH header counts every byte after itself: the three bytes 0x31, 0x50, 0x30
            // plus the data. A 120-character URL gives sl = 123, so pL = 123 and pH = 0. A
            // 300-character URL gives sl = 303, so pL = 47 and pH = 1.
            int sl = sQR.Length + 3;
            byte myPL = (byte)(sl % 256);
            byte myPH = (byte)(sl / 256);

            // In each GS ( k array, the two bytes after 0x1D 0x28 0x6B give the count of bytes
            // that follow, low byte first. For example, Size has 0x03, 0x00 for its three trailing
            // bytes 0x31, 67, 0x04.
            byte[] model = new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 };
            byte[] Size = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 67, 0x04 };
            byte[] ErrorLevel = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 };
            byte[] DataLength = new byte[] { 0x1D, 0x28, 0x6B, myPL, myPH, 0x31, 0x50, 0x30 };
            byte[] FinalStep = new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 };
            byte[] center = new byte[] { 0x1b, 0x61, 0x30 };
            byte[] left = new byte[] { 0x1b, 0x61, 0x31 };
            // The setup commands (model, size, error level) come first, then the data store, then
            // FinalStep, which prints the stored data. ASCII encoding gives one byte per character
            // for ASCII text, which keeps the DataLength header equal to the number of bytes
            // actually sent. Alignment sequences are written before and after the symbol.
            lp.PrintByte(left);
            lp.PrintByte(model);
            lp.PrintByte(Size);
            lp.PrintByte(ErrorLevel);
            lp.PrintByte(DataLength);
            lp.PrintByte(Encoding.ASCII.GetBytes(sQR));
            lp.PrintByte(FinalStep);
            lp.PrintByte(center);
            // The PrintByte results are not checked, so true means only that sData had at least
            // four fields.
            return true;
        }
    }
}
