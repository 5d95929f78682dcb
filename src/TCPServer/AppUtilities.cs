/*
 * Static helpers for a TCP server program. They cover assembly metadata, starting the socket
 * listener, building and testing a BLG database connection through DbSettings, and daily text logs
 * under AppSettings.ZentemexDir. Further groups hold reversible character-shift and substitution
 * encodings, decimal and ID checks, a stateful substring scanner over XML text, file and ACL
 * helpers, a self-restart and a reset of shared receipt state. The class keeps no state of its
 * own: what it shares lives in other static classes such as DbSettings, XmlState, the Receipt
 * classes and AppParams. DbCheckOpenBlg reads the string that GetConStringBlg writes, so that call
 * has to come first.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace TCPServer
{
    /// <summary>
    /// Declared static because Right is an extension method on string, which C# allows only in a
    /// static non-generic class; every piece of shared state the methods touch lives in other
    /// static classes.
    /// </summary>
    public static class AppUtilities
    {
        public static string GetAssembVer()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        public static string GetAssembProduct()
        {
            // Passing false for inherit limits the search to attributes declared on the assembly
            // itself; an absent attribute yields an empty string rather than null, and the other
            // attribute getters below follow the same pattern.
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyProductAttribute)customAttributes[0]).Product;
        }
        public static string GetAssembTitle()
        {
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (customAttributes.Length != 0)
            {
                AssemblyTitleAttribute assemblyTitleAttribute = (AssemblyTitleAttribute)customAttributes[0];
                // An empty title counts as missing, so both an absent attribute and a blank one
                // fall back to the file name.
                if (assemblyTitleAttribute.Title != "")
                {
                    return assemblyTitleAttribute.Title;
                }
            }
            return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
        }
        public static string GetAssembDescription()
        {
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyDescriptionAttribute)customAttributes[0]).Description;
        }
        public static string GetAssembCopyright()
        {
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyCopyrightAttribute)customAttributes[0]).Copyright;
        }
        public static void TcpServer(IPAddress selectedIP, Int32 port)
        {
            // Creates a fresh listener on each call and hands it the address and port; this method
            // returns only when StartListening returns.
            synsocketserver ss = new synsocketserver();
            ss.StartListening(selectedIP, port);
        }
        public static string GetAssembCompany()
        {
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (customAttributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyCompanyAttribute)customAttributes[0]).Company;
        }
        public static void GetConStringBlg()
        {
            // An empty host defaults to localhost; a null host would throw here on Length.
            if (DbSettings.szHostBlg.Length == 0) { DbSettings.szHostBlg = "localhost"; }

            // Unless the stored password equals the literal compared here, a fixed suffix is
            // appended and written back into DbSettings.BlgPassword, so each further call appends
            // it again.
            if (DbSettings.BlgPassword != "ssRoot") { DbSettings.BlgPassword = DbSettings.BlgPassword + "PASSWORD_SUFFIX"; }
            // The string is assembled in ADO.NET key=value form from four settings, each inserted
            // as is; DbCheckOpenBlg reads the result from BlgConnectionString.
            DbSettings.BlgConnectionString = string.Format("Data Source={0};" + "Initial Catalog={1};" + "User ID={2};" + "Password={3};", DbSettings.szHostBlg, DbSettings.szDatabaseBlg, DbSettings.szUidBlg, DbSettings.BlgPassword);
        }
        public static int DbCheckOpenBlg(out string sErrMsg)
        {
            sErrMsg = "";
            int iRet = 0;

            // Overwrites the shared DbSettings.ConnectionString with the BLG string before
            // SqlHelper is constructed; the value is not restored afterwards, so later users of
            // DbSettings.ConnectionString see the BLG string.
            DbSettings.ConnectionString = DbSettings.BlgConnectionString;
            SqlHelper dbh = new SqlHelper();
            // A -1 from CheckOpenConnection gives -1 and a 0 gives -2. Any other value counts as
            // success, closes the connection and returns 0 with an empty message.
            int idbh = dbh.CheckOpenConnection();
            if (idbh == -1)
            {
                sErrMsg = "BLG Connection is already open.";
                return -1;
            }
            else if (idbh == 0)
            {
                sErrMsg = "BLG Error open connection.. ?";
                return -2;
            }
            // Only the success path closes; the two error returns leave the connection as
            // SqlHelper left it.
            dbh.CloseConnection();
            return iRet;
        }
        public static void TrcLogA(string sDesc, string sLogString)
        {
            // The date is formatted into the name as yyyyMMdd, so each day gets its own A-prefixed
            // file; AppendText creates the file but not the TCP\log folder, which must already
            // exist.
            using (StreamWriter w = File.AppendText(string.Format(AppSettings.ZentemexDir + @"\TCP\log\A{0:yyyyMMdd}.log", DateTime.Now)))
            {
                // PadRight(4) aligns descriptions shorter than four characters while longer ones
                // are written whole; TimeOfDay prints as hh:mm:ss with a seven-digit fraction.
                w.WriteLine("{0} Time:{1}/{2}", sDesc.PadRight(4), DateTime.Now.TimeOfDay, sLogString);
                w.Flush();
                w.Close();
            }
        }
        public static void TrcLogF(string sDesc, string sLogString)
        {
            // Same daily file scheme as TrcLogA but with an F prefix and no time in the line.
            using (StreamWriter w = File.AppendText(string.Format(AppSettings.ZentemexDir + @"\TCP\log\F{0:yyyyMMdd}.log", DateTime.Now)))
            {
                w.WriteLine("{0} {1}", sDesc.PadRight(4), sLogString);
                w.Flush();
                w.Close();
            }
        }

        /// <summary>
        /// Inverts EncriptStr: the first char is copied and each later char has the same cycling
        /// offset subtracted, so "ADFHF" decodes back to "ABCDE".
        /// </summary>
        public static string DecriptStr(string sStrIn)
        {
            Char[] cIn = sStrIn.ToCharArray();
            Int32 iLen = cIn.Length;
            Char[] cOut = new Char[iLen];
            int icc = 0;
            for (int i = 0; i < iLen; i++)
            {
                // icc runs 1, 2, 3, 4 and then resets, but position 0 uses up the 1 without
                // applying it, so positions 1, 2, 3, 4, 5 onward get offsets 2, 3, 4, 1, 2 and so
                // on.
                icc += 1;
                if (i == 0)
                {
                    cOut[i] = cIn[i];
                }
                else
                {
                    int ioo = cIn[i] - icc;
                    // The int result is cast without a range check, so a char whose code is below
                    // its offset wraps around to the top of the char range.
                    cOut[i] = (Char)ioo;
                }
                if (icc == 4) { icc = 0; }
            }
            string sRet = new string(cOut);
            return sRet;
        }
        /// <summary>
        /// Shifts each char after the first up by the cycling offset: "ABCDE" becomes 'A', 'B'+2,
        /// 'C'+3, 'D'+4, 'E'+1, that is "ADFHF". An empty string returns empty, and a null input
        /// throws at ToCharArray.
        /// </summary>
        public static string EncriptStr(string sStrIn)
        {
            Char[] cIn = sStrIn.ToCharArray();
            Int32 iLen = cIn.Length;
            Char[] cOut = new Char[iLen];
            int icc = 0;
            for (int i = 0; i < iLen; i++)
            {
                icc += 1;
                if (i == 0)
                {
                    cOut[i] = cIn[i];
                }
                else
                {
                    int ioo = cIn[i] + icc;
                    cOut[i] = (Char)ioo;
                }
                if (icc == 4) { icc = 0; }
            }
            string sRet = new string(cOut);
            return sRet;
        }
        /// <summary>
        /// Applies the same shift as EncriptStr and returns the shifted text as UTF-8 bytes, so any
        /// shifted char above 0x7F takes two or more bytes.
        /// </summary>
        public static byte[] EncriptToByte(string sStrIn)
        {
            Char[] cIn = sStrIn.ToCharArray();
            Int32 iLen = cIn.Length;
            Char[] cOut = new Char[iLen];
            int icc = 0;
            for (int i = 0; i < iLen; i++)
            {
                icc += 1;
                if (i == 0)
                {
                    cOut[i] = cIn[i];
                }
                else
                {
                    int ioo = cIn[i] + icc;
                    cOut[i] = (Char)ioo;
                }
                if (icc == 4) { icc = 0; }
            }
            string s1 = new string(cOut);
            return Encoding.GetEncoding("UTF-8").GetBytes(s1);
        }
        /// <summary>
        /// Replaces each char found in a fixed list with its partner and copies all others
        /// unchanged. Braces, brackets and parentheses swap pairwise, and the other listed chars
        /// form a chain where each maps to the next, so "T9" becomes "iS". Null or empty input
        /// returns an empty string.
        /// </summary>
        public static string EncriptRpl(string sStrIn)
        {
            if (string.IsNullOrEmpty(sStrIn))
            {
                return "";
            }
            string code = string.Empty;
            int iLen = sStrIn.Length;
            for (int ii = 0; ii < iLen; ii++)
            {
                // Each char is tested once against the original input, so it is replaced a single
                // time even when its replacement is itself in the list.
                if (sStrIn[ii] == '{')
                {
                    code += "}";
                }
                else if (sStrIn[ii] == '}')
                {
                    code += "{";
                }
                else if (sStrIn[ii] == '[')
                {
                    code += "]";
                }
                else if (sStrIn[ii] == ']')
                {
                    code += "[";
                }
                else if (sStrIn[ii] == '(')
                {
                    code += ")";
                }
                else if (sStrIn[ii] == ')')
                {
                    code += "(";
                }
                else if (sStrIn[ii] == ' ')
                {
                    code += ":";
                }
                else if (sStrIn[ii] == ':')
                {
                    code += "1";
                }
                else if (sStrIn[ii] == '1')
                {
                    code += "\"";
                }
                else if (sStrIn[ii] == '\"')
                {
                    code += "3";
                }
                else if (sStrIn[ii] == '3')
                {
                    code += "9";
                }
                else if (sStrIn[ii] == '9')
                {
                    code += "S";
                }
                else if (sStrIn[ii] == 'S')
                {
                    code += "5";
                }
                else if (sStrIn[ii] == '5')
                {
                    code += "F";
                }
                else if (sStrIn[ii] == 'F')
                {
                    code += "0";
                }
                else if (sStrIn[ii] == '0')
                {
                    code += "=";
                }
                else if (sStrIn[ii] == '=')
                {
                    code += "6";
                }
                else if (sStrIn[ii] == '6')
                {
                    code += "M";
                }
                else if (sStrIn[ii] == 'M')
                {
                    code += "a";
                }
                else if (sStrIn[ii] == 'a')
                {
                    code += ".";
                }
                else if (sStrIn[ii] == '.')
                {
                    code += "4";
                }
                else if (sStrIn[ii] == '4')
                {
                    code += "b";
                }
                else if (sStrIn[ii] == 'b')
                {
                    code += "c";
                }
                else if (sStrIn[ii] == 'c')
                {
                    code += "T";
                }
                else if (sStrIn[ii] == 'T')
                {
                    code += "i";
                }
                else if (sStrIn[ii] == 'i')
                {
                    code += "E";
                }
                else if (sStrIn[ii] == 'E')
                {
                    code += "j";
                }
                else if (sStrIn[ii] == 'j')
                {
                    code += "t";
                }
                else if (sStrIn[ii] == 't')
                {
                    code += "P";
                }
                else if (sStrIn[ii] == 'P')
                {
                    code += "%";
                }
                else if (sStrIn[ii] == '%')
                {
                    code += "7";
                }
                else if (sStrIn[ii] == '7')
                {
                    code += "I";
                }
                else if (sStrIn[ii] == 'I')
                {
                    code += "8";
                }
                else if (sStrIn[ii] == '8')
                {
                    code += "x";
                }
                else if (sStrIn[ii] == 'x')
                {
                    code += "`";
                }
                else
                {
                    code += sStrIn[ii].ToString();
                }
            }
            return code;
        }
        /// <summary>
        /// Inverts each replacement listed in EncriptRpl, for example "iS" back to "T9"; a backtick
        /// becomes x, and any char not listed passes through unchanged.
        /// </summary>
        public static string DecriptRpl(string sStrIn)
        {
            if (string.IsNullOrEmpty(sStrIn))
            {
                return "";
            }
            string code = string.Empty;
            int iLen = sStrIn.Length;
            for (int ii = 0; ii < iLen; ii++)
            {
                if (sStrIn[ii] == '}')
                {
                    code += "{";
                }
                else if (sStrIn[ii] == '{')
                {
                    code += "}";
                }
                else if (sStrIn[ii] == ']')
                {
                    code += "[";
                }
                else if (sStrIn[ii] == '[')
                {
                    code += "]";
                }
                else if (sStrIn[ii] == ')')
                {
                    code += "(";
                }
                else if (sStrIn[ii] == '(')
                {
                    code += ")";
                }
                else if (sStrIn[ii] == ':')
                {
                    code += " ";
                }
                else if (sStrIn[ii] == '1')
                {
                    code += ":";
                }
                else if (sStrIn[ii] == '\"')
                {
                    code += "1";
                }
                else if (sStrIn[ii] == '3')
                {
                    code += "\"";
                }
                else if (sStrIn[ii] == '9')
                {
                    code += "3";
                }
                else if (sStrIn[ii] == 'S')
                {
                    code += "9";
                }
                else if (sStrIn[ii] == '5')
                {
                    code += "S";
                }
                else if (sStrIn[ii] == 'F')
                {
                    code += "5";
                }
                else if (sStrIn[ii] == '0')
                {
                    code += "F";
                }
                else if (sStrIn[ii] == '=')
                {
                    code += "0";
                }
                else if (sStrIn[ii] == '6')
                {
                    code += "=";
                }
                else if (sStrIn[ii] == 'M')
                {
                    code += "6";
                }
                else if (sStrIn[ii] == 'a')
                {
                    code += "M";
                }
                else if (sStrIn[ii] == '.')
                {
                    code += "a";
                }
                else if (sStrIn[ii] == '4')
                {
                    code += ".";
                }
                else if (sStrIn[ii] == 'b')
                {
                    code += "4";
                }
                else if (sStrIn[ii] == 'c')
                {
                    code += "b";
                }
                else if (sStrIn[ii] == 'T')
                {
                    code += "c";
                }
                else if (sStrIn[ii] == 'i')
                {
                    code += "T";
                }
                else if (sStrIn[ii] == 'E')
                {
                    code += "i";
                }
                else if (sStrIn[ii] == 'j')
                {
                    code += "E";
                }
                else if (sStrIn[ii] == 't')
                {
                    code += "j";
                }
                else if (sStrIn[ii] == 'P')
                {
                    code += "t";
                }
                else if (sStrIn[ii] == '%')
                {
                    code += "P";
                }
                else if (sStrIn[ii] == '7')
                {
                    code += "%";
                }
                else if (sStrIn[ii] == 'I')
                {
                    code += "7";
                }
                else if (sStrIn[ii] == '8')
                {
                    code += "I";
                }
                else if (sStrIn[ii] == 'x')
                {
                    code += "8";
                }
                else if (sStrIn[ii] == '`')
                {
                    code += "x";
                }
                else
                {
                    code += sStrIn[ii].ToString();
                }
            }
            return code;
        }
        /// <summary>
        /// Blank input and a lone comma both become "0,00", which parses as zero where the comma is
        /// the decimal separator. Convert.ToDecimal and String.Format follow the current culture,
        /// and Math.Round uses banker's rounding, so with iDec 2 the value 2.345 gives 2.34 and
        /// 2.355 gives 2.36. A null input throws at Trim.
        /// </summary>
        public static decimal RoundDec(string sInString, Int32 iDec)
        {
            string sInn;
            if (string.IsNullOrEmpty(sInString.Trim()) || sInString.Trim().Length == 0)
            {
                sInn = "0,00";
            }
            else { sInn = sInString.Trim(); }
            if (sInn.Length == 1 && sInn == ",") { sInn = "0,00"; }

            decimal dOut = Math.Round(Convert.ToDecimal(sInn), iDec);
            // The value is formatted with exactly iDec decimals and parsed back, giving a decimal
            // whose scale matches iDec, so 2 with iDec 2 comes back as 2.00.
            return Convert.ToDecimal(String.Format("{0:0." + new String('0', iDec) + "}", dOut));
        }
        /// <summary>
        /// Normalises a decimal string to a dot separator and exactly two fractional digits by
        /// padding or cutting, never rounding: "12,5" gives "12.50", "3.14159" gives "3.14" and "7"
        /// gives "7.00". Blank input returns an empty string, and input with more than one
        /// separator comes back as given, untrimmed and with commas kept.
        /// </summary>
        public static string StrDec(string sInString, Int32 iDec)
        {
            if (string.IsNullOrEmpty(sInString.Trim()) || sInString.Trim().Length == 0)
            {
                return "";
            }
            string sRet = sInString.Trim().Replace(",", ".");
            string[] iList = sRet.Split(new[] { '.' });
            if (iList.Length == 1)
            {
                sRet = iList[0] + ".00";
            }
            else if (iList.Length == 2)
            {
                if (iList[1].Length < 2) { iList[1] = iList[1].PadRight(2, '0'); }
                sRet = iList[0] + "." + iList[1].Substring(0, 2);
            }
            else
            {
                sRet = sInString;
            }
            return sRet;
        }
        /// <summary>
        /// Returns true for keys outside the allowed set of digits, backspace (8), enter (13),
        /// minus and comma, and for a comma when sText already holds one. A minus passes at any
        /// position and any number of times.
        /// </summary>
        public static bool ChecNumber(char keyChar, string sText)
        {
            if (keyChar == ',' && sText.Contains(","))
            {
                return true;
            }
            if (!char.IsDigit(keyChar) && keyChar != 08 && keyChar != 13 && keyChar != ',' && keyChar != '-')
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Checks an 11-digit string whose last digit is the ISO 7064 MOD 11,10 check digit of the
        /// first ten; any length other than 11 or any non-digit fails before the arithmetic.
        /// </summary>
        public static bool VerifyOIB(string sOib)
        {
            if (sOib.Length != 11) { return false; }
            for (int ii = 0; ii < 11; ii++)
            {
                if (sOib[ii] < '0' || sOib[ii] > '9') { return false; }
            }
            int ik = 10;
            // The running value starts at 10; each digit is added mod 10 with 0 turned into 10,
            // then the value is doubled mod 11. For ten zeros it goes 9, 7, 3, 6, 1, 2, 4, 8, 5,
            // 10, so the check digit is 11 - 10 = 1 and "00000000001" passes.
            for (int ii = 0; ii < 10; ii++)
            {
                ik = ik + (sOib[ii] - '0');
                ik = ik % 10;
                if (ik == 0) { ik = 10; }
                ik = ik * 2;
                ik = ik % 11;
            }
            int iK2 = 11 - ik;
            // A final running value of 1 would give 10, which is not a single digit, so it becomes
            // 0.
            if (iK2 == 10) { iK2 = 0; }
            if (iK2 != (sOib[10] - '0')) { return false; }
            return true;
        }
        /// <summary>
        /// An empty string returns true because there is no char to reject; only ASCII 0 to 9 count
        /// as digits, and a null input throws at Length.
        /// </summary>
        public static bool IsNumber(string sText)
        {
            int iLen = sText.Length;
            for (int ii = 0; ii < iLen; ii++)
            {
                if (sText[ii] < '0' || sText[ii] > '9') { return false; }
            }
            return true;

        }
        /// <summary>
        /// Returns at most the last iMaxLength chars, so "abcdef".Right(3) gives "def"; null or
        /// empty gives an empty string and shorter values come back unchanged.
        /// </summary>
        public static string Right(this string sValue, int iMaxLength)
        {
            if (string.IsNullOrEmpty(sValue)) { sValue = string.Empty; }
            else if (sValue.Length > iMaxLength) { sValue = sValue.Substring(sValue.Length - iMaxLength, iMaxLength); }
            return sValue;
        }
        /// <summary>
        /// Returns at most the first iLength chars, with null giving an empty string; unlike Right
        /// this is a plain static method, not an extension.
        /// </summary>
        public static string Left(string sValue, int iLength)
        {
            if (string.IsNullOrEmpty(sValue)) { return string.Empty; }
            if (sValue.Length < iLength) { return sValue; }
            return sValue.Substring(0, iLength);
        }
        /// <summary>
        /// Writes each char code as lowercase hex with at least two digits, so "AB" becomes "4142";
        /// HexToStr reads back only chars below 0x100, whose codes fit in two digits.
        /// </summary>
        public static string StrToHex(string asciiString)
        {
            string sRet = "";
            string asciithis = asciiString;
            for (var ix = 0; ix < asciithis.Length; ix++)
            {
                var acode = (int)asciithis[ix];
                sRet += string.Format("{0:x2}", Convert.ToUInt32(acode.ToString()));
            }
            return sRet;
        }
        /// <summary>
        /// Consumes two hex digits per char until nothing is left, so "4142" gives "AB". An empty
        /// input returns an empty string, and an odd length throws on the last single digit.
        /// </summary>
        public static string HexToStr(string HexValue)
        {
            string sRet = "";
            while (HexValue.Length > 0)
            {
                sRet += Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return sRet;
        }
        /// <summary>
        /// Adds a cycling offset to each char: 6, 8, 10 and so on up to 24, then back to 6, a cycle
        /// of ten. "00" becomes "68".
        /// </summary>
        public static string EncodeTo(string HexValue)
        {
            int i, iLen;
            int iPotencija;
            string sRet = "";
            iLen = HexValue.Length;
            iPotencija = 6;

            for (i = 0; i < iLen; i++)
            {
                // The reset is tested before the offset is used, so 24 is applied once and the
                // next char gets 6 again.
                if (iPotencija > 24) { iPotencija = 6; }
                sRet += ((char)(HexValue[i] + iPotencija)).ToString();
                iPotencija += 2;
            }
            return sRet;
        }
        /// <summary>
        /// Subtracts the same 6 to 24 cycle that EncodeTo adds, starting again at 6 with the first
        /// char, so "68" decodes to "00".
        /// </summary>
        public static string DecodeFom(string sEncoded)
        {
            int i, iLen;
            int iPotencija;
            string sRet = "";
            iLen = sEncoded.Length;
            iPotencija = 6;
            for (i = 0; i < iLen; i++)
            {
                if (iPotencija > 24) { iPotencija = 6; }
                sRet += ((char)(sEncoded[i] - iPotencija)).ToString();
                iPotencija += 2;
            }
            return sRet;
        }

        /// <summary>
        /// Extracts successive values between sValueBeg and sValueEnd from sXml, keeping its
        /// position in the shared XmlState so consecutive calls walk forward. The value lands in
        /// XmlState.sMid; a failure returns false with its text in XmlState.sMsg. iMod -1 resets
        /// the state and first moves past sGroupBeg, iMod 0 resets to the start of sXml, and any
        /// other value continues from the previous call's cursor.
        /// </summary>
        public static bool PXml(string sXml, string sValueBeg, string sValueEnd, string sGroupBeg, string sGroupEnd, Int32 iMod)
        {
            if (iMod == -1 || iMod == 0)
            {
                XmlState.bInit = false;
                XmlState.BeginIndex = 0;
                XmlState.iEnd = 0;
                XmlState.iCursor = 0;
                XmlState.sMid = "";
                XmlState.sMsg = "";
                if (iMod == 0)
                {
                    XmlState.iEnd = 999999;
                }
            }
            //----------------postavi range to prvo drugo
            if (iMod == -1)
            {
                XmlState.bInit = true;
                if (string.IsNullOrEmpty(sGroupBeg.Trim()) || string.IsNullOrEmpty(sGroupEnd.Trim()))
                {
                    XmlState.sMsg = @"Error group params ?"; return false;
                }
                // The group begin is searched from index 0 and the cursor placed just after it;
                // the group end only has to exist after that point, because iEnd is overwritten by
                // the value search below.
                XmlState.BeginIndex = sXml.IndexOf(sGroupBeg, 0);
                if (XmlState.BeginIndex < 0) { XmlState.sMsg = @"Error begin group value not found ?"; return false; }

                XmlState.iCursor = XmlState.BeginIndex + sGroupBeg.Length;

                XmlState.iEnd = sXml.IndexOf(sGroupEnd, XmlState.iCursor);
                if (XmlState.iEnd < 0) { XmlState.sMsg = @"Error end group value not found ?"; return false; }
            }
            if (string.IsNullOrEmpty(sValueBeg.Trim()) || string.IsNullOrEmpty(sValueEnd.Trim()))
            {
                XmlState.sMsg = @"Error search params ?"; return false;
            }
            // With sXml "<a><v>1</v><v>2</v></a>", value tags <v> and </v> and group tags <a> and
            // </a>, mode -1 returns "1" and leaves the cursor after the first </v>. A following
            // call with mode 1 returns "2", and a third returns false because no further <v>
            // exists.
            XmlState.BeginIndex = sXml.IndexOf(sValueBeg, XmlState.iCursor);
            if (XmlState.BeginIndex < 0) { XmlState.sMsg = @"Error begin search params not found ?"; return false; }

            XmlState.iCursor = XmlState.BeginIndex + sValueBeg.Length;

            XmlState.iEnd = sXml.IndexOf(sValueEnd, XmlState.iCursor);
            if (XmlState.iEnd < 0) { XmlState.sMsg = @"Error search end params not found ?"; return false; }

            XmlState.sMid = sXml.Substring(XmlState.iCursor, (XmlState.iEnd - XmlState.iCursor));
            // A failure before a value begin is found leaves the cursor unchanged, while a missing
            // value end leaves it just after the value begin.
            XmlState.iCursor = XmlState.iEnd + sValueEnd.Length;

            return true;
        }

        /// <summary>
        /// Looks for osk.exe first under WINDIR\sysnative, which on 64-bit Windows lets a 32-bit
        /// process reach the native system folder past file-system redirection. It then tries
        /// WINDIR\system32, and finally leaves the bare name for Process.Start to resolve. If
        /// WINDIR is unset, Path.Combine throws on the null value.
        /// </summary>
        public static void StartOSK()
        {
            string sWinDir = Environment.GetEnvironmentVariable("WINDIR");
            string exePath = null;
            if (exePath == null)
            {
                exePath = Path.Combine(Path.Combine(sWinDir, "sysnative"), "osk.exe");
                if (!File.Exists(exePath)) { exePath = null; }
            }
            if (exePath == null)
            {
                exePath = Path.Combine(Path.Combine(sWinDir, "system32"), "osk.exe");
                if (!File.Exists(exePath)) { exePath = null; }
            }
            if (exePath == null) { exePath = "osk.exe"; }
            System.Diagnostics.Process.Start(exePath);
        }
        /// <summary>
        /// Seconds since local midnight, 0 to 86399: 13:05:20 gives 20 + 300 + 46800 = 47120. The
        /// count restarts at 0 each midnight, so values from different days do not compare.
        /// </summary>
        public static Int32 GetCurrentIntTime()
        {
            DateTime dtto = DateTime.Now;

            return dtto.Second + (dtto.Minute * 60) + (dtto.Hour * 3600);
        }
        public static void TrcLogError(string sDesc, string sLogString)
        {
            // The "s" format gives a sortable local timestamp with a T between date and time; the
            // file is named by the date followed by -Error and sits directly in the TCP folder,
            // not in TCP\log.
            string sLogTime = string.Format("{0:s}", DateTime.Now);
            string sLogDay = string.Format("{0:yyyyMMdd}-Error", DateTime.Now);
            using (StreamWriter w = File.AppendText(string.Format(AppSettings.ZentemexDir + @"\TCP\{0}.log", sLogDay)))
            {
                w.WriteLine("{0} {1} {2}", sDesc, sLogTime, sLogString);
                w.Flush();
                w.Close();
            }
        }
        /// <summary>
        /// ping -n 3 waits about two seconds before cmd starts the executable again. This lets this
        /// instance finish Application.Exit first. Outside Windows sh waits the same two seconds and
        /// starts the executable again under mono.
        /// </summary>
        public static void RestartAppItself(string sWay)
        {
            // The reason is logged first, so a failing log write throws before any new process is
            // started.
            TrcLogError("App Restarted..", sWay);
            bool bWin = Environment.OSVersion.Platform == PlatformID.Win32NT;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                Arguments = bWin ? "/C ping 127.0.0.1 -n 3 && \"" + System.Windows.Forms.Application.ExecutablePath + "\""
                                 : "-c \"sleep 2 && exec mono '" + System.Windows.Forms.Application.ExecutablePath + "'\"",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = bWin ? "cmd.exe" : "/bin/sh"
            });
            // Application.Exit signals the message loops to close and then returns, so code after
            // the call site still runs.
            System.Windows.Forms.Application.Exit();
        }
        
        /// <summary>
        /// Input of length 0 or over 10 fails with an empty sMsg; anything else goes to
        /// Convert.ToInt32, whose exception text becomes sMsg. "2147483648" passes the length test
        /// but overflows, so it fails with the overflow message. A null sIn throws at Length.
        /// </summary>
        public static bool CovertStrToInt32(string sIn, out Int32 iOut, out string sMsg)
        {
            iOut = 0;
            sMsg = "";
            if (sIn.Length == 0 || sIn.Length > 10)
            {
                return false;
            }
            try { iOut = Convert.ToInt32(sIn); }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Accepts only inputs that parse to 10000000 through 99999999, that is eight digits with
        /// no leading zero: "12345678" passes, while "01234567" parses to 1234567 and fails. Parse
        /// failures pass on the conversion message, which is empty when the length test rejected
        /// the input.
        /// </summary>
        public static bool VerifyIDST(string sIn, out string sMsg)
        {
            sMsg = "";
            Int32 iOib = 0;
            string sMsgM = "";
            if (CovertStrToInt32(sIn, out iOib, out sMsgM))
            {
                if (iOib > 99999999 || iOib < 10000000) { sMsg = "Error - Davčna številka "; return false; }
            }
            else
            {
                sMsg = sMsgM;
                return false;
            }
            return true;
        }
        /// <summary>
        /// A missing path returns true without touching any ACL.
        /// </summary>
        public static bool GrantAccess(string fullPath)
        {
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            {
                return true;
            }
            // The ACL is read from the existing object, and the new rule changes only this
            // in-memory copy; exceptions while reading it reach the caller, since only the write
            // below is wrapped.
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            System.Security.AccessControl.DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // Adds an inheritable full-control allow rule for the current user. Returns false only
            // if applying it throws.
            dSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            System.Security.Principal.WindowsIdentity.GetCurrent().User,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit,
            System.Security.AccessControl.PropagationFlags.NoPropagateInherit,
            System.Security.AccessControl.AccessControlType.Allow));
            System.Threading.Thread.Sleep(50);
            try
            {
                dInfo.SetAccessControl(dSecurity);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// R and H each replace all existing attributes with that single one, and any other code
        /// sets Normal, which clears them all; a missing file returns without change.
        /// </summary>
        public static void SetFileAtribut(string fullPath, string sAtr)
        {

            if (!File.Exists(fullPath))
            {
                return;
            }
            if (sAtr == "R")
            {
                FileAttributes attributes = File.GetAttributes(fullPath);
                File.SetAttributes(fullPath, FileAttributes.ReadOnly);
            }
            else if (sAtr == "H")
            {
                FileAttributes attributes = File.GetAttributes(fullPath);
                File.SetAttributes(fullPath, FileAttributes.Hidden);
            }
            else
            {
                FileAttributes attributes = File.GetAttributes(fullPath);
                File.SetAttributes(fullPath, FileAttributes.Normal);
            }
            System.Threading.Thread.Sleep(50);
        }

        /// <summary>
        /// Puts an underscore before the part after the last backslash: C:\data\a.txt gives
        /// C:\data\_a.txt, and a name with no backslash gets the underscore in front. An empty
        /// string returns empty, and forward slashes are not treated as separators.
        /// </summary>
        public static string sRenameFor(string strIn)
        {
            string sRet = "";
            string sFor;
            int iiLen = strIn.Length;
            if (iiLen == 0) { return sRet; }
            int iNom = strIn.LastIndexOf(@"\");
            if (iNom < 0)
            {
                sRet = "_" + strIn;
            }
            else
            {
                int iDio2 = iNom + 1;
                sFor = "";
                string sDio1 = strIn.Substring(0, iDio2);
                sFor = strIn.Substring(iDio2, (iiLen - iDio2));
                sRet = sDio1 + "_" + sFor;
            }
            return sRet;
        }
        /// <summary>
        /// File.Delete does not throw for a file that does not exist, so that case also returns
        /// true; other failures return false with the exception message.
        /// </summary>
        public static bool TryToDelete(string sFilePath, out string strMsg)
        {
            strMsg = "";
            try
            {
                System.IO.File.Delete(sFilePath);
                return true;

            }
            catch (Exception ex)
            {
                strMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Deletes any old fiskalcis.zip in sDirApp, then downloads a new one from AppParams.URLTxt
        /// into the same folder. It unzips into sAplCerPath only when the download reports success
        /// and the file exists. Messages from the delete and the unzip stay in sMsg and are not
        /// returned.
        /// </summary>
        public static void DohvatiCertZipFile(string sDirApp, string sAplCerPath)
        {
            string sMsg = "";
            string sDirFile = "";
            string sDir = "fiskalcis.zip";

            sDirFile = sDirApp + @"\";
            string sStrone = sDirFile + sDir;
            if (File.Exists(sStrone))
            {
                TryToDelete(sStrone, out sMsg);
            }
            sMsg = "";
            if (webdata.downloadFromWeb(AppParams.URLTxt, sDir, sDirFile))
            {
                if (File.Exists(sStrone))
                {
                    ZipClass.UnzipFile(sStrone, sAplCerPath, out sMsg);
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Resets the shared static receipt fields listed here: numbers to 0, flags to false and
        /// text to empty, except BrOznRac and ProknjBrojRac, which become the string "0". It also
        /// empties AppParams.sLastUnsignedRacunXml, so code reading these fields afterwards sees
        /// only these defaults.
        /// </summary>
        public static void ClearRacunParams()
        {
            ReceiptParams.iPDV = 0;
            ReceiptParams.iPP = 0;
            ReceiptParams.iOP = 0;
            ReceiptParams.iNAK = 0;
            ReceiptParams.bDescRacun = false;
            ReceiptParams.bDescEcho = false;

            ReceiptFiles.sFilePath = "";
            ReceiptFiles.sFileBody = "";
            ReceiptFiles.sFileExt = "";
            ReceiptFiles.sFileOut = "";
            ReceiptFiles.sFileNameErr = "";
            ReceiptFiles.sFileWait = "";
            ReceiptFiles.BrOznRac = "0";
            ReceiptFiles.OznPosPr = "";
            ReceiptFiles.OznNapUr = "";
            ReceiptFiles.ProknjBrojRac = "0";
            ReceiptHeaderData.Oib = "";
            ReceiptHeaderData.USustPdv = false;
            ReceiptHeaderData.DatVrijeme = "";
            ReceiptHeaderData.OznSlijed = "";
            ReceiptOptionalAmounts.IznosOslobPdvSpecified = false;
            ReceiptOptionalAmounts.IznosOslobPdv = "";
            ReceiptOptionalAmounts.IznosMarzaSpecified = false;
            ReceiptOptionalAmounts.IznosMarza = "";
            ReceiptOptionalAmounts.IznosNePodlOporSpecified = false;
            ReceiptOptionalAmounts.IznosNePodlOpor = "";
            ReceiptDetails.IznosUkupno = "";
            ReceiptDetails.NacinPlac = "";
            ReceiptDetails.OibOper = "";
            ReceiptDetails.ZastKod = "";
            ReceiptDetails.NakDost = false;
            ReceiptDetails.ParagonBrRac = "";
            ReceiptDetails.SpecNamj = "";
            AppParams.sLastUnsignedRacunXml = "";
        }
    }
}
