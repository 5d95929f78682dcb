using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TCPServer.Printer
{
    /// <summary>
    /// Raw spooler printing: Open, then any of Print/PrintLine/PrintStr/PrintByte, then Close.
    /// Holds at most one handle. Every write returns false while HandlePrinter is IntPtr.Zero.
    /// </summary>
    public class LPrinter
    {
        // Structure and API declarions:
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            /// <summary>
            /// Field order must match DOC_INFO_1 because the layout is sequential. The strings are
            /// ANSI to match the ...A entry points.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }
        #region Printer Win32 API Imports
        /// <summary>
        /// The OpenPrinter function retrieves a handle that identifies the specified printer, 
        /// print server, print job, or print-job object. You can use the handle in subsequent 
        /// calls to the print spooler API's and the Graphics Device Interface (GDI) print functions.
        /// </summary>
        /// <param name="szPrinter">Long pointer to a null-terminated string that specifies the name 
        ///     of the printer, print server, print job, or print-job object to retrieve. </param>
        /// <param name="hPrinter">TRUE if operation is successful. Otherwise FALSE.</param>
        /// <param name="pd">If pd is not NULL, then the OpenPrinter function sets the fields of the 
        /// object to which pd points with the specified values. The other members of the 
        /// PRINTER_DEFAULTS object to which pd points are set to NULL.</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi,
        ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter,
          IntPtr pd);

        /// <summary>
        /// The ClosePrinter function closes the specified printer object.
        /// </summary>
        /// <param name="hPrinter">Handle to the printer object to close.</param>
        /// <returns>TRUE if successful, FALSE if not</returns>
        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// The StartDocPrinter function notifies the print spooler that a document is to be spooled
        /// for printing.
        /// </summary>
        /// <param name="hPrinter">Handle to the printer object on which to start the document.</param>
        /// <param name="level">Specifies the version of the structure to which pDocInfo points.</param>
        /// <param name="di">Pointer to a DOC_INFO_1 structure that
        /// contains the name of the document to print, the name of an output to the file (if any), and
        /// the type of data.</param>
        /// <returns>
        /// If the function succeeds, the return value is a job identifier for the document.
        /// If the function fails, the return value is zero. </returns>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi,
        ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level,
          [In, MarshalAs(UnmanagedType.LPStruct)] LPrinter.DOCINFOA di);

        /// <summary>
        /// The EndDocPrinter function ends a print job for the specified printer.
        /// </summary>
        /// <param name="hPrinter">Handle to the printer on which to end the document.</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        /// <summary>
        /// The StartPagePrinter function notifies the spooler that the application is beginning 
        /// a new page.
        /// </summary>
        /// <param name="hPrinter">Handle to the printer object on which to begin a new page.</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// The EndPagePrinter function notifies the spooler that the application is ending a page.
        /// </summary>
        /// <param name="hPrinter">Handle to the printer object in which the current page terminates.</param>
        /// <returns></returns>
        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// The WritePrinter function writes data to the specified printer.
        /// </summary>
        /// <param name="hPrinter">Handle to the printer object that is to be written to.</param>
        /// <param name="pBytes">Pointer to a buffer that contains the data to be written to the printer.</param>
        /// <param name="dwCount">Number of bytes to write.</param>
        /// <param name="dwWritten">Pointer to a 32-bit variable that receives the number of bytes written. </param>
        /// <returns></returns>
        [DllImport("winspool.Drv", SetLastError = true, ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes,
          Int32 dwCount, out Int32 dwWritten);
        #endregion
        /// <summary>
        /// IntPtr.Zero means no document is open. Open, Close and every write depend on this.
        /// </summary>
        private IntPtr HandlePrinter;
        private PrinterSettings ps;
        /// <summary>
        /// Print picks its code-page branch by substring. When empty, it is set to "1250-&gt;852"
        /// on the first Print, and that value stays.
        /// </summary>
        private string cp;

        public LPrinter()
        {
          HandlePrinter = IntPtr.Zero;
          ps = new PrinterSettings();
          cp = String.Empty;
        }

        public string PrinterName
        {
          get { return ps.PrinterName; }
          // Mono's PrinterSettings throws for a name without a CUPS queue after keeping it, where
          // Windows keeps it as not valid; Open then fails for it on both.
          set { try { ps.PrinterName = value; } catch (NullReferenceException) { } }
        }

        public string CP
        {
          get { return cp; }
          set { cp = value; }
        }

        /// <summary>
        /// Shows a modal WinForms dialog, so it must run on a UI thread. The settings are replaced
        /// only on OK.
        /// </summary>
        public bool ChoosePrinter()
        {
          PrintDialog pd = new PrintDialog();
          pd.PrinterSettings = ps;

          if (pd.ShowDialog() == DialogResult.OK)
          {
            ps = pd.PrinterSettings;
            return true;
          }
          return false;
        }

        /// <summary>
        /// Returns false while a document is already open.
        /// </summary>
        public bool Open(string DocName)
        {
            // If already open, return false.
            if (HandlePrinter != IntPtr.Zero) 
            {
                return false;
            }

            bool res = OpenPrinter(ps.PrinterName, out HandlePrinter, IntPtr.Zero);
            if (!res) 
            {
                return false;
            }
            DOCINFOA di = new DOCINFOA();
            di.pDocName = DocName;
            di.pOutputFile = null;
            // RAW makes the spooler pass bytes through untouched, so escape sequences reach the
            // printer as sent.
            di.pDataType = "RAW";
            
            // open the doc
            bool ok = StartDocPrinter(HandlePrinter, 1, di);
            if (ok) 
            {
                StartPagePrinter(HandlePrinter);
                return true;
            }
            // Resetting the handle after a failed StartDocPrinter keeps the open guard from
            // blocking the next Open.
            ClosePrinter(HandlePrinter);
            HandlePrinter = IntPtr.Zero;
            return false;
        }

        /// <summary>
        /// Ends page, then document, then closes, in that order. It stops at the first failure and
        /// leaves the handle set, so Open keeps returning false until a Close succeeds.
        /// </summary>
        public bool Close()
        {
            // If not already open, return false.
            if (this.HandlePrinter == IntPtr.Zero)
              return false;

            if (!EndPagePrinter(this.HandlePrinter))
              return false;

            if (!EndDocPrinter(this.HandlePrinter))
              return false;

            if (!ClosePrinter(this.HandlePrinter)) 
              return false;

            this.HandlePrinter = IntPtr.Zero;
            return true;
        }

        // Write(out)put 
        public bool Print(string outputstring)
        {
            if (this.HandlePrinter == IntPtr.Zero)
                return false;
            IntPtr unmanagedBytes = new IntPtr();
            Int32 dwWritten = 0;

            Byte[] bytes = null;
            Int32 nLength = 0;

            // Branches are tested in order ">csdz", ">437", ">1250", otherwise 852. A value
            // matching several takes the first. The default "1250->852" matches none and lands on
            // 852.
            if (String.IsNullOrEmpty(cp))
              cp = "1250->852";

            // PL 1250->852
            if (cp.Contains(">csdz"))
            {
              bytes = Encoding.GetEncoding(1250).GetBytes(outputstring);
              nLength = bytes.Length;
              
              // Rewrites ten cp1250 byte values to 7-bit values; every other byte passes through
              // unchanged. Characters missing from the code page have already become '?'.
              for (int i = 0; i < bytes.Length; i++)
              {
                if (bytes[i] == 0xe8) bytes[i] = 0x63;
                else if (bytes[i] == 0xc8) bytes[i] = 0x43;
                else if (bytes[i] == 0xe6) bytes[i] = 0x63;
                else if (bytes[i] == 0xc6) bytes[i] = 0x43;
                else if (bytes[i] == 0x9a) bytes[i] = 0x73;
                else if (bytes[i] == 0x8a) bytes[i] = 0x53;
                else if (bytes[i] == 0x9e) bytes[i] = 0x7a;
                else if (bytes[i] == 0x8e) bytes[i] = 0x5a;
                else if (bytes[i] == 0xd0) bytes[i] = 0x44;
                else if (bytes[i] == 0xf0) bytes[i] = 0x64;
              }
            }
            else if (cp.Contains(">437"))
            {
              bytes = Encoding.GetEncoding(1250).GetBytes(outputstring);
              nLength = bytes.Length;

              // Same ten source values as the ">csdz" branch, mapped to different 7-bit values;
              // keep both lists aligned when adding one.
              for (int i = 0; i < bytes.Length; i++)
              {
                if (bytes[i] == 0xe8) bytes[i] = 0x7e;
                else if (bytes[i] == 0xc8) bytes[i] = 0x5e;
                else if (bytes[i] == 0xe6) bytes[i] = 0x7d;
                else if (bytes[i] == 0xc6) bytes[i] = 0x5d;
                else if (bytes[i] == 0x9a) bytes[i] = 0x7b;
                else if (bytes[i] == 0x8a) bytes[i] = 0x5b;
                else if (bytes[i] == 0x9e) bytes[i] = 0x60;
                else if (bytes[i] == 0x8e) bytes[i] = 0x40;
                else if (bytes[i] == 0xd0) bytes[i] = 0x5c;
                else if (bytes[i] == 0xf0) bytes[i] = 0x7c;
              }
            }
            // PL 1250
            else if (cp.Contains(">1250"))
            {
              bytes = Encoding.GetEncoding(1250).GetBytes(outputstring);
              nLength = bytes.Length;
            }
            else
            {
              // Encodes straight to 852 with no byte substitution.
              bytes = Encoding.GetEncoding(852).GetBytes(outputstring);
              nLength = bytes.Length;
            }

            // The unmanaged copy is freed on both the success and the failure path. Success
            // reflects only WritePrinter's return, not dwWritten.
            unmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            Marshal.Copy(bytes, 0, unmanagedBytes, nLength);
            dwWritten = 0;
            if (!WritePrinter(this.HandlePrinter, unmanagedBytes, nLength, out dwWritten))
            {
              Marshal.FreeCoTaskMem(unmanagedBytes);
              return false;
            } 
            Marshal.FreeCoTaskMem(unmanagedBytes);

            return true;
        }

        // Write(out)put 
        public bool PrintLine(string outputstring)
        {
          // The CRLF is appended before encoding, so it goes through the same code-page branch as
          // the text.
          outputstring += "\r\n";
          return Print(outputstring);
        }

        /// <summary>
        /// Always encodes as 1250 and ignores CP, with none of Print's substitutions.
        /// </summary>
        public bool PrintStr(string outputstring)
        {

            if (this.HandlePrinter == IntPtr.Zero)
                return false;
            IntPtr unmanagedBytes = new IntPtr();
            Int32 dwWritten = 0;

            Byte[] bytes = null;
            Int32 nLength = 0;

            bytes = Encoding.GetEncoding(1250).GetBytes(outputstring);
            nLength = bytes.Length;

            unmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            Marshal.Copy(bytes, 0, unmanagedBytes, nLength);
            dwWritten = 0;

            bool ok = WritePrinter(this.HandlePrinter, unmanagedBytes, nLength, out dwWritten);
            Marshal.FreeCoTaskMem(unmanagedBytes);

            return ok;
        }

        /// <summary>
        /// Sends the bytes untouched. Use this for command values that a code page could alter. A
        /// null array throws.
        /// </summary>
        public bool PrintByte(Byte[] bytes_cp)
        {

        if (this.HandlePrinter == IntPtr.Zero)
            return false;
        IntPtr unmanagedBytes = new IntPtr();
        Int32 dwWritten = 0;

        Int32 nLength = bytes_cp.Length;

            unmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            Marshal.Copy(bytes_cp, 0, unmanagedBytes, nLength);
            dwWritten = 0;
            bool ok = WritePrinter(this.HandlePrinter, unmanagedBytes, nLength, out dwWritten);
            Marshal.FreeCoTaskMem(unmanagedBytes);

            return ok;
        }
  }
}
