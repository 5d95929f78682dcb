using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace Global
{
	/// <summary>
	/// Shared helpers of the Cloud Build Server: INI files, file and folder deletion, zip
	/// extraction, delays, logs, the build error text, the spreadsheet reader and a registry write.
	/// INI files are read and written here as plain text with the Windows profile rules, so the
	/// same calls behave alike on Windows and elsewhere:
	/// - "[section]" starts a section, "key=value" is an entry, blank lines and lines starting with
	///   ';' are skipped; names and values are trimmed, sections and keys match ignoring case and
	///   the first match wins; a value wrapped in matching quotes is read without them.
	/// - A missing key reads as the default (trailing blanks dropped); text is cut to size - 1.
	/// - Writing replaces the entry in place, adds a missing key at the end of its section and a
	///   missing section at the end of the file; a null value removes the key, a null key the
	///   section. A file that cannot be written is left as it is, as the Windows call does.
	/// - A byte order mark is kept; a file without one is read as UTF-8, or as the system code page
	///   when its bytes are not UTF-8, and written back the same way.
	/// </summary>
	public static class Tool
	{
		static readonly object oIniLock = new object();
		static readonly object oLogLock = new object();
		static readonly ManualResetEvent mreAppExit = new ManualResetEvent(false);

		static Tool()
		{
			// Delays end early once the program is closing, so no wait holds up the exit.
			Application.ApplicationExit += (s, e) => mreAppExit.Set();
		}

		#region INI
		/// <summary>Reads a string entry; a missing key gives strDefault.</summary>
		public static string IniReadValue(string strSection, string strKey, string strDefault, int inSize, string strIniPath)
		{
			string strValue;
			lock (oIniLock)
			{
				strValue = vsFindValue(vlsReadLines(strIniPath, null), strSection, strKey);
			}
			if (strValue == null)
				strValue = (strDefault ?? "").TrimEnd(' ', '\t');
			return inSize <= 0 ? "" : (strValue.Length >= inSize ? strValue.Substring(0, inSize - 1) : strValue);
		}

		/// <summary>
		/// Reads an integer entry; a missing key gives inDefault. As GetPrivateProfileInt, the
		/// leading decimal digits (with an optional sign) are taken, and a value without digits is 0.
		/// </summary>
		public static int IniReadValue(string strSection, string strKey, int inDefault, int inSize, string strIniPath)
		{
			string strValue;
			lock (oIniLock)
			{
				strValue = vsFindValue(vlsReadLines(strIniPath, null), strSection, strKey);
			}
			if (strValue == null)
				return inDefault;
			if (inSize > 0 && strValue.Length >= inSize)
				strValue = strValue.Substring(0, inSize - 1);

			int inPos = 0, inSign = 1;
			long lnValue = 0;
			if (inPos < strValue.Length && (strValue[inPos] == '-' || strValue[inPos] == '+'))
				inSign = strValue[inPos++] == '-' ? -1 : 1;
			while (inPos < strValue.Length && char.IsDigit(strValue[inPos]) && lnValue <= int.MaxValue)
				lnValue = lnValue * 10 + (strValue[inPos++] - '0');
			return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, inSign * lnValue));
		}

		/// <summary>Writes an entry; a null value removes the key, a null key removes the section.</summary>
		public static void IniWriteValue(string strSection, string strKey, string strValue, string strIniPath)
		{
			lock (oIniLock)
			{
				Encoding enc;
				List<string> lsLines = vlsReadLines(strIniPath, null, out enc);
				int inStart, inEnd;
				bool boHaveSection = vbFindSection(lsLines, strSection, out inStart, out inEnd);

				if (strKey == null)
				{
					if (!boHaveSection)
						return;
					lsLines.RemoveRange(inStart, inEnd - inStart);
				}
				else
				{
					int inKeyLine = -1;
					for (int i = inStart + 1; boHaveSection && i < inEnd && inKeyLine < 0; i++)
					{
						string strName, strVal;
						if (vbParseEntry(lsLines[i], out strName, out strVal) && string.Equals(strName, strKey.Trim(), StringComparison.OrdinalIgnoreCase))
							inKeyLine = i;
					}
					string strEntry = strKey.Trim() + "=" + strValue;
					if (strValue == null)
					{
						if (inKeyLine < 0)
							return;
						lsLines.RemoveAt(inKeyLine);
					}
					else if (inKeyLine >= 0)
						lsLines[inKeyLine] = strEntry;
					else if (boHaveSection)
					{
						// After the last non-blank line of the section.
						int inInsert = inEnd;
						while (inInsert > inStart + 1 && lsLines[inInsert - 1].Trim() == "")
							inInsert--;
						lsLines.Insert(inInsert, strEntry);
					}
					else
					{
						lsLines.Add("[" + strSection.Trim() + "]");
						lsLines.Add(strEntry);
					}
				}
				vfWriteLines(strIniPath, lsLines, enc);
			}
		}

		/// <summary>
		/// Replaces the whole section with the entries in strValue (separated by '\0' or line
		/// breaks); null removes the section.
		/// </summary>
		public static void SetINISection(string strSection, string strValue, string strIniPath)
		{
			lock (oIniLock)
			{
				if (strValue == null)
				{
					IniWriteValue(strSection, null, null, strIniPath);
					return;
				}
				Encoding enc;
				List<string> lsLines = vlsReadLines(strIniPath, null, out enc);
				int inStart, inEnd;
				List<string> lsEntries = strValue.Split(new[] { '\0', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				if (vbFindSection(lsLines, strSection, out inStart, out inEnd))
					lsLines.RemoveRange(inStart + 1, inEnd - inStart - 1);
				else
				{
					inStart = lsLines.Count;
					lsLines.Add("[" + strSection.Trim() + "]");
				}
				lsLines.InsertRange(inStart + 1, lsEntries);
				vfWriteLines(strIniPath, lsLines, enc);
			}
		}

		/// <summary>The section's lines as written ("key=value", or a bare line), trimmed.</summary>
		public static List<string> GetINISection(string strSection, string strIniPath)
		{
			List<string> lsResult = new List<string>();
			lock (oIniLock)
			{
				List<string> lsLines = vlsReadLines(strIniPath, null);
				int inStart, inEnd;
				if (vbFindSection(lsLines, strSection, out inStart, out inEnd))
				{
					for (int i = inStart + 1; i < inEnd; i++)
					{
						string strName, strVal;
						if (vbParseEntry(lsLines[i], out strName, out strVal))
							lsResult.Add(lsLines[i].Trim());
					}
				}
			}
			return lsResult;
		}

		/// <summary>The key names of the section, in file order; the file is read with enc unless it has a byte order mark.</summary>
		public static List<string> GetINI_SectionAllKeys(string strSection, string strIniPath, Encoding enc)
		{
			List<string> lsResult = new List<string>();
			lock (oIniLock)
			{
				List<string> lsLines = vlsReadLines(strIniPath, enc);
				int inStart, inEnd;
				if (vbFindSection(lsLines, strSection, out inStart, out inEnd))
				{
					for (int i = inStart + 1; i < inEnd; i++)
					{
						string strName, strVal;
						if (vbParseEntry(lsLines[i], out strName, out strVal) && !lsResult.Contains(strName, StringComparer.OrdinalIgnoreCase))
							lsResult.Add(strName);
					}
				}
			}
			return lsResult;
		}

		/// <summary>The section names of the file, in file order.</summary>
		public static string[] GetAllSectionNames(string strIniPath)
		{
			List<string> lsResult = new List<string>();
			lock (oIniLock)
			{
				foreach (string strLine in vlsReadLines(strIniPath, null))
				{
					string strName = vsSectionName(strLine);
					if (strName != null && !lsResult.Contains(strName, StringComparer.OrdinalIgnoreCase))
						lsResult.Add(strName);
				}
			}
			return lsResult.ToArray();
		}

		static string vsSectionName(string strLine)
		{
			string strTrim = strLine.Trim();
			if (!strTrim.StartsWith("["))
				return null;
			int inClose = strTrim.LastIndexOf(']');
			return (inClose > 0 ? strTrim.Substring(1, inClose - 1) : strTrim.Substring(1)).Trim();
		}

		static bool vbParseEntry(string strLine, out string strName, out string strValue)
		{
			strName = null;
			strValue = null;
			string strTrim = strLine.Trim();
			if (strTrim == "" || strTrim.StartsWith(";") || strTrim.StartsWith("["))
				return false;
			int inEqual = strTrim.IndexOf('=');
			strName = (inEqual < 0 ? strTrim : strTrim.Substring(0, inEqual)).Trim();
			strValue = inEqual < 0 ? "" : strTrim.Substring(inEqual + 1).Trim();
			if (strValue.Length >= 2 && (strValue[0] == '"' || strValue[0] == '\'') && strValue[strValue.Length - 1] == strValue[0])
				strValue = strValue.Substring(1, strValue.Length - 2);
			return true;
		}

		/// <summary>inStart is the header line, inEnd the line after the section's last line.</summary>
		static bool vbFindSection(List<string> lsLines, string strSection, out int inStart, out int inEnd)
		{
			inStart = -1;
			inEnd = -1;
			for (int i = 0; i < lsLines.Count; i++)
			{
				string strName = vsSectionName(lsLines[i]);
				if (strName == null)
					continue;
				if (inStart >= 0)
				{
					inEnd = i;
					return true;
				}
				if (string.Equals(strName, strSection.Trim(), StringComparison.OrdinalIgnoreCase))
					inStart = i;
			}
			inEnd = lsLines.Count;
			return inStart >= 0;
		}

		static string vsFindValue(List<string> lsLines, string strSection, string strKey)
		{
			int inStart, inEnd;
			if (!vbFindSection(lsLines, strSection, out inStart, out inEnd))
				return null;
			for (int i = inStart + 1; i < inEnd; i++)
			{
				string strName, strValue;
				if (vbParseEntry(lsLines[i], out strName, out strValue) && string.Equals(strName, strKey.Trim(), StringComparison.OrdinalIgnoreCase))
					return strValue;
			}
			return null;
		}

		static List<string> vlsReadLines(string strIniPath, Encoding encWanted)
		{
			Encoding enc;
			return vlsReadLines(strIniPath, encWanted, out enc);
		}

		static List<string> vlsReadLines(string strIniPath, Encoding encWanted, out Encoding enc)
		{
			enc = encWanted ?? new UTF8Encoding(false);
			if (!File.Exists(strIniPath))
				return new List<string>();
			byte[] abyData = File.ReadAllBytes(strIniPath);
			int inSkip = 0;
			if (abyData.Length >= 3 && abyData[0] == 0xEF && abyData[1] == 0xBB && abyData[2] == 0xBF)
			{
				enc = new UTF8Encoding(true);
				inSkip = 3;
			}
			else if (abyData.Length >= 2 && abyData[0] == 0xFF && abyData[1] == 0xFE)
			{
				enc = new UnicodeEncoding(false, true);
				inSkip = 2;
			}
			else if (abyData.Length >= 2 && abyData[0] == 0xFE && abyData[1] == 0xFF)
			{
				enc = new UnicodeEncoding(true, true);
				inSkip = 2;
			}
			else if (encWanted == null)
			{
				try
				{
					new UTF8Encoding(false, true).GetString(abyData);
				}
				catch (DecoderFallbackException)
				{
					enc = Encoding.Default;
				}
			}
			string strText = enc.GetString(abyData, inSkip, abyData.Length - inSkip);
			List<string> lsLines = strText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).ToList();
			if (lsLines[lsLines.Count - 1] == "")
				lsLines.RemoveAt(lsLines.Count - 1);
			return lsLines;
		}

		static void vfWriteLines(string strIniPath, List<string> lsLines, Encoding enc)
		{
			try
			{
				File.WriteAllText(strIniPath, string.Concat(lsLines.Select(x => x + "\r\n")), enc);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
		#endregion

		#region Files
		/// <summary>Deletes the folder with everything in it, read-only files too; true when it is gone.</summary>
		public static bool DeleteDirectory(string strFolderPath)
		{
			if (!Directory.Exists(strFolderPath))
				return true;
			try
			{
				foreach (string strFile in Directory.GetFiles(strFolderPath, "*", SearchOption.AllDirectories))
					File.SetAttributes(strFile, FileAttributes.Normal);
				Directory.Delete(strFolderPath, true);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return !Directory.Exists(strFolderPath);
		}

		/// <summary>Deletes the file, read-only too; true when it is gone (a missing file counts).</summary>
		public static bool vbDeleteFiles(string strFilePath)
		{
			try
			{
				if (File.Exists(strFilePath))
				{
					File.SetAttributes(strFilePath, FileAttributes.Normal);
					File.Delete(strFilePath);
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return !File.Exists(strFilePath);
		}

		/// <summary>Deletes every file; true when all of them are gone. It goes on past a failure.</summary>
		public static bool vbDeleteFiles(string[] strFilePaths)
		{
			bool boResult = true;
			foreach (string strFilePath in strFilePaths)
				boResult &= vbDeleteFiles(strFilePath);
			return boResult;
		}

		/// <summary>Extracts the zip file into the folder.</summary>
		public static void ExtractZip(string strDestFolder, string strZipPath)
		{
			ZipFile.ExtractToDirectory(strZipPath, strDestFolder);
		}
		#endregion

		/// <summary>
		/// Waits the given time. On a thread with a message loop the window keeps handling its
		/// messages meanwhile; the wait ends early when the program exits.
		/// </summary>
		public static void vfCancelableDelay_ms(int inDelay_ms)
		{
			DateTime dtEnd = DateTime.Now.AddMilliseconds(inDelay_ms);
			bool boPump = Application.MessageLoop;
			while (true)
			{
				int inLeft = (int)(dtEnd - DateTime.Now).TotalMilliseconds;
				if (inLeft <= 0)
					return;
				if (boPump)
					Application.DoEvents();
				if (mreAppExit.WaitOne(boPump ? Math.Min(inLeft, 10) : inLeft))
					return;
			}
		}

		/// <summary>
		/// The error text of a build fail log (the build output followed by the line that failed
		/// it): the compiler's error lines ("error:", "#error"), else the lines that failed the build
		/// ("Error", "Stop", "Merge Tool Fail"), each once, one per line. No file gives "".
		/// </summary>
		public static string vsGetBuildErrorCode(string strFailLogPath)
		{
			if (!File.Exists(strFailLogPath))
				return "";
			List<string> lsLines = File.ReadAllLines(strFailLogPath).Select(x => x.Trim()).Where(x => x != "").ToList();
			List<string> lsErrors = lsLines.Where(x => x.Contains("error:") || x.Contains("#error")).Distinct().ToList();
			if (lsErrors.Count == 0)
				lsErrors = lsLines.Where(x => x.Contains("Error") || x.Contains("Stop") || x.Contains("Merge Tool Fail")).Distinct().ToList();
			return string.Join("\n", lsErrors);
		}

		/// <summary>The name of the field or property in the lambda, e.g. GetVarName(() => dicCheckSame) is "dicCheckSame".</summary>
		public static string GetVarName<T>(Expression<Func<T>> expression)
		{
			return ((MemberExpression)expression.Body).Member.Name;
		}

		/// <summary>Sets the key's value, adding the key when missing and the dictionary when null.</summary>
		public static void vfSetDicValue<TKey, TValue>(ref Dictionary<TKey, TValue> dic, TKey key, TValue value)
		{
			if (dic == null)
				dic = new Dictionary<TKey, TValue>();
			dic[key] = value;
		}

		/// <summary>Appends a timed line to the day's log, StartupPath\strFolder\yyyy-MM-dd.txt.</summary>
		public static void STC_Save_tmp_Log(string strMessage, string strFolder)
		{
			lock (oLogLock)
			{
				try
				{
					string strFolderPath = Path.Combine(Application.StartupPath, strFolder);
					Directory.CreateDirectory(strFolderPath);
					DateTime dt = DateTime.Now;
					File.AppendAllText(Path.Combine(strFolderPath, dt.ToString("yyyy-MM-dd") + ".txt"), dt.ToString("yyyy-MM-dd HH:mm:ss") + "：" + strMessage + "\r\n");
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The sheet as a table of text cells, over the sheet's used range. With boHeader the first
		/// row names the columns (an empty or repeated name becomes "ColumnN"). Null when the file
		/// or the sheet cannot be read.
		/// </summary>
		public static DataTable ExcelToDataTable(string strFilePath, string strSheetName, bool boHeader)
		{
			try
			{
				using (XLWorkbook workbook = new XLWorkbook(strFilePath))
				{
					DataTable dt = new DataTable(strSheetName);
					IXLRange range = workbook.Worksheet(strSheetName).RangeUsed();
					if (range == null)
						return dt;
					int inColumns = range.ColumnCount();
					int inFirstRow = boHeader ? 2 : 1;
					for (int c = 1; c <= inColumns; c++)
					{
						string strName = boHeader ? range.Cell(1, c).GetFormattedString().Trim() : "";
						if (strName == "" || dt.Columns.Contains(strName))
							strName = "Column" + c;
						dt.Columns.Add(strName, typeof(string));
					}
					for (int r = inFirstRow; r <= range.RowCount(); r++)
					{
						DataRow row = dt.NewRow();
						for (int c = 1; c <= inColumns; c++)
							row[c - 1] = range.Cell(r, c).GetFormattedString();
						dt.Rows.Add(row);
					}
					return dt;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>Writes a string value under HKEY_CURRENT_USER\strRegPath\strSubKey.</summary>
		public static void vfRegWriteValue(string strSubKey, string strName, string strValue, string strRegPath)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(strRegPath + "\\" + strSubKey))
			{
				key.SetValue(strName, strValue);
			}
		}
	}
}
