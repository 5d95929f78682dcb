/*
 * Prepares firmware code for a build and reports the results: code-setting keys are read from the
 * INI file at strIniInfoPath, each key is matched to a row of a client-specific XML file to find a
 * C header and #define, and that define's value is rewritten in place. Rebuild steps, recursive
 * folder copy and delete, FTP uploads with retries, and version readers that parse #define lines
 * from headers are also kept here. One version reader packs several defines into a display version
 * number. Requested hex files are mailed, and AutoTuning sources are exported from SVN, with a
 * reply sent to the requesting endpoint. The methods share form fields for paths, encoding, flags
 * and socket lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        #region Modify XML
        /// <summary>
        /// Walks every key in the CodeSetting section, whose values have the form
        /// "SetValue,SupportItem". vbReadXML resolves each key to a header file, a define name and
        /// a final value, and vfSetParaToH writes that value into the file. Keys whose value has no
        /// comma are skipped.
        /// </summary>
        public void vfSetCodeSettingPara(string strProjectPathSVN, string strBasePath)
        {
            vfUpdateTextAppend("Set Code Setting\n", m_rtbLog, true);
            List<string> lsItems;
            string[] strLineData;
            string[] strModifiedFile_Array;
            string[] strModifiedDefine_Array;
            string[] strSetValue_Array;
            // Only the key names are read here; each value is read again inside the loop.
            lsItems = Global.Tool.GetINI_SectionAllKeys("CodeSetting", strIniInfoPath, System.Text.Encoding.UTF8);

            foreach (string str in lsItems)
            {
                // The default " " has no comma, so a key with no value splits to one element and
                // is skipped by the length check below.
                strLineData = Global.Tool.IniReadValue("CodeSetting", str, " ", 1024, strIniInfoPath).Split(',');
                if (strLineData.Length > 1)
                {
                    vfPrintLog("Need Set CodePara : " + str);
                    string strSetValue = strLineData[0];
                    string strSupportItem = strLineData[1];
                    #region BIST Control Spectail
                    // "BIST Mode" is a gate as well as a setting: any value other than "ON" stores
                    // the value and skips the key entirely, while "ON" sets boBISTModeON and still
                    // goes on to the XML lookup.
                    if (str.Equals("BIST Mode"))
                    {
                        strBISTMode = strSetValue;

                        if (!strBISTMode.Equals("ON"))
                        {
                            continue;
                        }
                        else
                        {
                            vfUpdateTextAppend("Set BIST Mode ON\n", m_rtbLog, true);
                            boBISTModeON = true;
                        }
                    }
                    #endregion

                    // MPVersion is copied into the Version section and is then still handled like
                    // any other key.
                    if (str.Equals("MPVersion"))
                    {
                        Global.Tool.IniWriteValue("Version", "MPVersion", strSetValue, strIniInfoPath);
                    }

                    string strModifiedFile = "";
                    string strModifiedDefine = "";
                    bool boIsSpecialFun = false;

                    // Each call gets fresh empty strings, because vbReadXML appends to
                    // strModifiedFile, strModifiedDefine and strSetValue in the special-function
                    // case instead of assigning them.
                    bool boResult = vbReadXML(ref strModifiedFile, ref strModifiedDefine, ref strSetValue, ref boIsSpecialFun, str, strSupportItem, strProjectPathSVN, strBasePath);

                    if (boResult)
                    {
                        vfUpdateTextAppend("Read XML:" + str.ToString() + "," + strSupportItem + "\n" , m_rtbLog, true);
                        // In the special-function case the three strings are parallel
                        // ';'-separated lists, one entry per SpecialFun/Item. For example
                        // "a.h;b.h;", "X;Y;" and "1;2;" give the pairs (a.h, X, 1) and (b.h, Y,
                        // 2).
                        if (boIsSpecialFun)// THP Mode Spectail Control
                        {
                            vfUpdateTextAppend("Set THP Mode ON\n", m_rtbLog, true);
                            strModifiedFile_Array = strModifiedFile.Split(';');
                            strModifiedDefine_Array = strModifiedDefine.Split(';');
                            strSetValue_Array = strSetValue.Split(';');

                            // Each list ends with ';', so the split yields a trailing empty entry.
                            // File.Exists("") is false, so that entry is skipped by the check
                            // below.
                            for (int i = 0; i < strModifiedFile_Array.Length; i++)
                            {
                                // Entries with a missing file or an empty define or value are
                                // skipped silently; the remaining entries are still applied.
                                if (File.Exists(strModifiedFile_Array[i]) && strModifiedDefine_Array[i] != "" && strSetValue_Array[i] != "")
                                {
                                    vfSetParaToH(strModifiedFile_Array[i], strModifiedDefine_Array[i], strSetValue_Array[i]);
                                }
                            }
                        }
                        else
                        {
                            // In the plain case strSetValue may already have been replaced by an
                            // Alias mapping inside vbReadXML.
                            vfSetParaToH(strModifiedFile, strModifiedDefine, strSetValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the XML row whose Name equals strParaName and whose condition string equals
        /// strSupportItem, then fills the ref outputs from that row. The XML file is
        /// CodeSetting_Debug.xml in the client setting folder named by ClientVersion. Only the
        /// first matching row is used. The method returns false when no row matches, when the file
        /// is missing, when a special-function row is not enabled, or when any expected node or
        /// attribute is absent, since that throws and is caught below.
        /// </summary>
        private bool vbReadXML(ref string strModifiedFile, ref string strModifiedDefine, ref string strSetValue, ref bool boIsSpecialFun, string strParaName, string strSupportItem, string strProjectPathSVN, string strBasePath)
        {
            bool boResult = false;
            // Reset first so that a false result never leaves the caller's flag set from an
            // earlier key.
            boIsSpecialFun = false;
            string strFolderName = vsIniReadValue("ClientVersion", "ClientVersion", "", 256, strIniInfoPath);
            string strClientSettingFolderName = vsGetClientSettingFolder(strFolderName);
            string strXmlPath = strClientSettingFolderName + "\\CodeSetting_Debug.xml";

            if (File.Exists(strXmlPath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // A null resolver stops XmlDocument from loading any external resource the
                    // file references, such as a DTD.
                    doc.XmlResolver = null;
                    doc.Load(strXmlPath);
                    XmlNodeList xmlnList = doc.DocumentElement.ChildNodes;
                    foreach (XmlNode row in xmlnList)
                    {
                        // A row without a Name attribute throws here, and the catch below ends the
                        // whole search.
                        string strName = row.Attributes["Name"].Value;
                        string strItemValue = "";

                        //檢查XML是否馬有
                        XmlNodeList conditions = row.SelectNodes("Condition/Item");
                        //如果XML馬有任何Spec就灌入
                        if ((conditions == null || conditions.Count == 0))
                        {
                            // A row with no Condition/Item children matches only a SupportItem of
                            // exactly "All".
                            strItemValue = "All";
                        }
                        else
                        {
                            foreach (XmlNode item in conditions)
                            {
                                // Conditions are joined with no separator, in document order. For
                                // example, items with Type "A" and SupportItem "1", then Type "B"
                                // and SupportItem "2", give "A1B2", and strSupportItem must equal
                                // that string exactly.
                                strItemValue += item.Attributes["Type"].Value + item.Attributes["SupportItem"].Value;
                            }
                        }

                        if (strItemValue == strSupportItem && strName == strParaName)
                        {
                            #region THP
                            // A SpecialFun node whose State is "True" marks a row that drives
                            // several defines from one switch.
                            if (row.SelectSingleNode("SpecialFun") != null)
                            {
                                if (row.SelectSingleNode("SpecialFun").Attributes["State"].Value.Equals("True"))
                                {
                                    boIsSpecialFun = true;

                                    // For such rows the INI value is only an on/off switch:
                                    // "ENABLE" clears strSetValue so that it can collect the
                                    // per-item values, and anything else returns false at once, so
                                    // no file is touched.
                                    if (strSetValue == "ENABLE")
                                    {
                                        strSetValue = "";
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                            }

                            // Each SpecialFun/Item appends one "file;", "define;" and "value;"
                            // entry, which keeps the three lists index-aligned for the split in
                            // vfSetCodeSettingPara.
                            if (boIsSpecialFun)
                            {
                                XmlNodeList SpecialFun_Items = row.SelectNodes("SpecialFun/Item");

                                foreach (XmlNode SpecialFun_item in SpecialFun_Items)
                                {
                                    string strItemIsProductSel = SpecialFun_item.Attributes["IsProductSel"].Value;
                                    if (strItemIsProductSel == "True")
                                    {
                                        // IsProductSel "True" places the file under
                                        // strProjectPathSVN with a backslash; otherwise
                                        // strBasePath is prepended with no separator, so
                                        // strBasePath must end with one.
                                        strModifiedFile += strProjectPathSVN + "\\" + SpecialFun_item.Attributes["ModifiedFile"].Value + ";";
                                    }
                                    else
                                    {
                                        strModifiedFile += strBasePath + SpecialFun_item.Attributes["ModifiedFile"].Value + ";";
                                    }

                                    strModifiedDefine += SpecialFun_item.Attributes["ModifiedDefine"].Value + ";";
                                    strSetValue += SpecialFun_item.Attributes["Value"].Value + ";";
                                }
                                boResult = true;
                                // The special-function path returns here without reading
                                // RepresentationOfData, Alias or ModifiedFile from the row.
                                break;
                            }
                            #endregion

                            #region Style
                            // A row without RepresentationOfData/Default throws a
                            // NullReferenceException here, and the catch turns it into a false
                            // result.
                            string Style = row.SelectSingleNode("RepresentationOfData/Default").InnerText;
                            switch (Style)
                            {
                                case "Hexadecimal":
                                    break;
                                case "Decimal":
                                    break;
                                // Alias maps the INI value through Alias/Replace name/value pairs;
                                // for example, a Replace with name "High" and value "3" turns
                                // "High" into "3". A value with no matching name is kept
                                // unchanged. Hexadecimal and Decimal values are passed through as
                                // written.
                                case "Alias":
                                    XmlNodeList Alias_Items = row.SelectNodes("Alias/Replace");
                                    foreach (XmlNode item in Alias_Items)
                                    {
                                        if (item.Attributes["name"].Value == strSetValue)
                                        {
                                            strSetValue = item.Attributes["value"].Value;
                                        }
                                    }
                                    break;
                            }
                            #endregion

                            // The ModifiedFile element must have an IsProductSel attribute; the
                            // path is then built the same way as in the special-function items.
                            strModifiedFile = row.SelectSingleNode("ModifiedFile").InnerText;
                            string strIsProductSel = row.SelectSingleNode("ModifiedFile").Attributes["IsProductSel"].Value;
                            if (strIsProductSel == "True")
                            {
                                strModifiedFile = strProjectPathSVN + "\\" + strModifiedFile;
                            }
                            else
                            {
                                strModifiedFile = strBasePath + strModifiedFile;
                            }
                            strModifiedDefine = row.SelectSingleNode("ModifiedDefine").InnerText;
                            // Reaching this point means the first matching row has been fully
                            // read, so the search stops.
                            boResult = true;
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Errors are only logged; the method then returns the current boResult, which
                    // is still false at this point.
                    vfPrintLog("Read CodeSetting.XML EX" + exception.ToString());

                }
            }
            else
            {
                vfPrintLog("Read CodeSetting.XML Fail Xml Not Exists, XML=" + strXmlPath);
            }
            return boResult;
        }

        /// <summary>
        /// Replaces the value of every "#define NAME (value" occurrence in the file with
        /// strSetValue and writes the whole file back. The file is left untouched when it does not
        /// exist or when the define is not found.
        /// </summary>
        private void vfSetParaToH(string strModifiedFile, string strModifiedDefine, string strSetValue)
        {
            if (!File.Exists(strModifiedFile))
            {
                vfPrintLog("SetParaToH Missing " + strModifiedFile + " file.");
                return;
            }

            // The whole file is read into memory so that it can be replaced and rewritten in one
            // pass.
            StreamReader sourceReader = new StreamReader(strModifiedFile);
            string strAll = sourceReader.ReadToEnd();
            sourceReader.Close();
            // The pattern matches "#define", one whitespace character, the define name,
            // whitespace, "(" and an optional space, followed by the word-character value in group
            // 5. For example, "#define FOO (0x10)" with strSetValue "0x20" becomes "#define FOO
            // (0x20)". The define name is inserted raw, so any regex characters in it are treated
            // as regex syntax.
            string strMatch = "(#define(\\s)" + strModifiedDefine + "(\\s)+\\((|\\s))(\\w+)";
            MatchCollection mcHeaderName = Regex.Matches(
                strAll, strMatch, (
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline));
            if (mcHeaderName.Count > 0)
            {
                for (int i = 0; i < mcHeaderName.Count; i++)
                {
                    string strStartName = mcHeaderName[i].ToString();
                    // Group 1 is the define up to the value, with or without a space after "(".
                    string strIncludeName = mcHeaderName[i].Groups[1].ToString() + strSetValue;
                    // String.Replace changes every occurrence of the matched text, not only the
                    // match at this position.
                    strAll = strAll.Replace(strStartName, strIncludeName);
                    vfPrintLog("Set Code Setting: File=" + strModifiedFile + "  Define:" + strModifiedDefine + " = " + strSetValue);
                }
            }
            else
            {
                // Returning here skips the write, so a file with no matching define keeps its
                // original contents and timestamp.
                vfPrintLog("SetParaToH Missing " + strModifiedFile + " Define.");
                return;
            }

            // Overwrites the file with the modified text; this is reached only after at least one
            // match.
            StreamWriter resultWriter = new StreamWriter(strModifiedFile);
            resultWriter.Write(strAll);
            resultWriter.Close();
        }
        #endregion Modify XML

        #region Build Work
        /// <summary>
        /// Switches BIST mode off in module_config.h and then starts a normal rebuild.
        /// common_config.h is prepared through vbModifyAutoBuild first, in the same way vfReBuildFW
        /// prepares it.
        /// </summary>
        private void vfReBuildBISTModeOFF()
        {
            string strErrorMessage = "";
            vbModifyAutoBuild(strProjectPathConfig + "\\common_config.h", true, ref strErrorMessage);
            vfUpdateTextAppend("Parse common_config.h For BISTMode OFF\n", m_rtbLog, true);

            //Set BISTMode OFF Begin
            string strDefinePath = strProjectPathSVN + "\\module_config.h";

            // The file is read with the form's encoding field, and carriage returns are stripped
            // so that the split below works on "\n" alone.
            string strReadAll = System.IO.File.ReadAllText(strDefinePath, encoding);
            strReadAll = strReadAll.Replace("\r", "");
            if (strReadAll != "")
            {
                string[] strLine = Regex.Split(strReadAll, "\n");
                for (int i = 0; i < strLine.Length; i++)
                {
                    // Only the two chip values tested here get their ENABLE_BIST_MODE_COMPATIBLE
                    // define set to OFF. For any other chip the lines are written back unchanged
                    // apart from line endings.
                    if (strChip.Equals("9881H") || strChip.Equals("7807G"))
                    {
                        if (strLine[i].Contains("#define ENABLE_BIST_MODE_COMPATIBLE"))
                        {
                            strLine[i] = vsChangeParameter(strLine[i], "OFF");
                            vfPrintLog("Set BISTMode OFF OK");
                            // Only the first line containing that define is changed.
                            break;
                        }
                    }
                }
                // WriteAllLines rejoins the lines with the platform newline, so the file is always
                // rewritten when it is non-empty.
                System.IO.File.WriteAllLines(strDefinePath, strLine);
            }
            //Set BISTMode OFF End

            inTimeOutCount = 0;
            // inTimeOutCount is cleared just before this call, so the rebuild starts with a fresh
            // timeout count.
            vfReBuildFW();
        }

        /// <summary>
        /// Starts a firmware rebuild of the release folder built from strWorkFolderPath,
        /// strReleaseCodeStartName and strFWVersion, and sets inFWAutoBuildCount to 1 for it.
        /// </summary>
        private void vfReBuildFW()
        {
            inFWAutoBuildCount = 1;
            string strFolderPath = strWorkFolderPath + strReleaseCodeStartName + strFWVersion;
            vfUpdateTextAppend("AndeSight ReBuild FW Start\n", m_rtbLog, true);
            string strErrorMessage = "";
            vbModifyAutoBuild(strProjectPathConfig + "\\common_config.h", true, ref strErrorMessage);
            vbSetAndesBuild("", "", strFolderPath + "\\Trunk_9881H\\TDDI\\", true, ref strErrorMessage);
        }

        /// <summary>
        /// Despite the name, every line containing strKeyText is replaced in full by strInserText,
        /// and all other lines are kept. The result is written back with CRLF endings, including
        /// after the last line. Returns false only when the file cannot be opened.
        /// </summary>
        bool ModifyFileByInsert(string strModifyFile, string strKeyText, string strInserText)
        {
            StreamReader sr = null;
            string strReadLine = string.Empty;
            string strAll = string.Empty;
            try
            {
                sr = new StreamReader(strModifyFile);
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.Message);
                vfUpdateTextAppend(ex.Message + "\n", m_rtbLog, true);
                return false;
            }
            // Lines are collected into one string and the file is rewritten only after the reader
            // is closed, because the same path is opened again for writing.
            while ((strReadLine = sr.ReadLine()) != null)
            {
                if (strReadLine.IndexOf(strKeyText) != -1)
                {
                    strAll += strInserText + "\r\n";// format easliy 回車
                }
                else
                {
                    strAll += strReadLine + "\r\n";// format easliy 回車
                }
            }
            sr.Close();
            StreamWriter destStream = new StreamWriter(strModifyFile, false);
            destStream.Write(strAll);
            destStream.Flush();
            destStream.Close();

            return true;
        }
        /// <summary>
        /// Like ModifyFileByInsert, but only the strKeyText occurrences inside a matching line are
        /// replaced. For example, key "OFF" and replacement "ON" turn "#define X OFF" into "#define
        /// X ON".
        /// </summary>
        bool ModifyFileByReplace(string strModifyFile, string strKeyText, string strReplaceText)
        {
            StreamReader sr = null;
            string strReadLine = string.Empty;
            string strAll = string.Empty;
            try
            {
                sr = new StreamReader(strModifyFile);
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.Message);
                vfUpdateTextAppend(ex.Message + "\n", m_rtbLog, true);
                return false;
            }
            while ((strReadLine = sr.ReadLine()) != null)
            {
                if (strReadLine.IndexOf(strKeyText) != -1)
                {
                    strAll += strReadLine.Replace(strKeyText, strReplaceText) + "\r\n";
                }
                else
                {
                    strAll += strReadLine + "\r\n";// format easliy 回車
                }

            }
            sr.Close();
            StreamWriter destStream = new StreamWriter(strModifyFile, false);
            destStream.Write(strAll);
            destStream.Flush();
            destStream.Close();

            return true;
        }

        /// <summary>
        /// Boardcast
        /// </summary>
        /// <param name="strSVNType"></param>
        private void vfBoardcast(string strSVNType)
        {
            string strSend;
            // Any SVN type other than "Others" first sets boNeedUpdateNewXML and refreshes the
            // matching part of the XML through vfUpdatePartXML. Every client then gets the same
            // command.
            if (strSVNType != "Others")
            {
                vfUpdateTextAppend("Update XML\n", m_rtbLog, true);
                boNeedUpdateNewXML = true;
                strSend = strSVNType;
                vfUpdatePartXML(strSend, "");
            }

            // The command is passed through vsGetTimetick once and the result is sent to every
            // endpoint in lsSocketInfo, in list order.
            string strCMD = "IXBENIX,F0,00,END";
            strCMD = vsGetTimetick(strCMD);
            for (int i = 0; i < lsSocketInfo.Count; i++)
            {
                vfSendMessage((lsSocketInfo[i]).strEndPoint, strCMD);
            }
            vfUpdateTextAppend("Boardcast Finish!\n", m_rtbLog, true);

        }

        /// <summary>
        /// Recursively copies a folder tree, overwriting files that already exist and skipping any
        /// subfolder whose path ends in strSkipName. Files at each level are always copied, even
        /// when their name matches strSkipName.
        /// </summary>
        public void vfCopy(string strSourceDir, string strTargetDir, string strSkipName = ".svn")
        {
            Directory.CreateDirectory(strTargetDir);

            foreach (string file in Directory.GetFiles(strSourceDir))
                File.Copy(file, Path.Combine(strTargetDir, Path.GetFileName(file)), true);
            foreach (var folder in Directory.GetDirectories(strSourceDir))
            {
                // "\{0}" places a backslash before the first character of strSkipName, so ".svn"
                // becomes the pattern "(\.svn$)" with a literal dot. Any folder whose name ends in
                // ".svn" is skipped, not only a folder named exactly ".svn".
                string regexFormat = string.Format(@"(\{0}$)", strSkipName);
                if (!Regex.Match(folder, regexFormat).Success)
                {
                    vfCopy(folder, Path.Combine(strTargetDir, Path.GetFileName(folder)), strSkipName);
                }
            }
        }

        /// <summary>
        /// Recursively copies a whole folder tree with no exclusions, overwriting files that
        /// already exist.
        /// </summary>
        public void vfLongCopy(string strSourceDir, string strTargetDir)
        {
            if (!Directory.Exists(strTargetDir))
            {
                Directory.CreateDirectory(strTargetDir);
            }

            foreach (string file in Directory.GetFiles(strSourceDir))
            {
                File.Copy(file, Path.Combine(strTargetDir, Path.GetFileName(file)), true);
            }

            foreach (string folder in Directory.GetDirectories(strSourceDir))
            {
                vfLongCopy(folder, Path.Combine(strTargetDir, Path.GetFileName(folder)));
            }
        }

        public void vfLongDeleteDir(string strTargetDir)
        {
            try
            {
                if (Directory.Exists(strTargetDir))
                {
                    // Deletes recursively. Any exception is logged and not rethrown, so callers
                    // cannot tell whether the folder is gone.
                    Directory.Delete(strTargetDir, true);
                }
            }
            catch (Exception ex)
            {
                vfPrintLog("vfLongDeleteDir EX: " + ex.ToString());
            }
        }

        /// <summary>
        /// Uploads each SVNInfo entry's Excel file to the FTP history folder, keeping its file
        /// name.
        /// </summary>
        private void vfCopyExcelToFTP()
        {
            string strExcelFilePath = "";
            foreach (SVNInfo item in lsSVNInfo)
            {
                strExcelFilePath = item.strExcelPath;
                bool boUploadResult = false;
                // The loop runs from 3 down to 0, so each file gets up to four attempts and each
                // failure is logged. A file that fails all four attempts is only logged, and the
                // next file is still tried.
                for (int i = 3; i >= 0; i--)
                {
                    boUploadResult = ftp.File_UpLoad(strExcelFilePath, strFTPHistoryBuildInfoFolderPath + "\\" + Path.GetFileName(strExcelFilePath));
                    if (!boUploadResult)
                    {
                        vfPrintLog("vfCopyExcelToFTP Fail , strExcelFilePath=" + strExcelFilePath);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the control's Text into the strErrorMessage field on the UI thread. When called
        /// from another thread, it re-enters itself through a synchronous Invoke, so the field is
        /// set by the time the call returns.
        /// </summary>
        public void vfDownloadText(Control control)
        {
            if (control.InvokeRequired)
            {
                DownloadUI d = new DownloadUI(vfDownloadText);
                control.Invoke(d, new object[] { control });
            }
            else
            {
                // This assigns the form field; the other methods in this file declare their own
                // local strErrorMessage.
                strErrorMessage = control.Text;
            }
        }

        /// <summary>
        /// Builds "MAJOR.MINOR.BUILD.REVISION" from the CORE_VER_* defines in para_version.h and
        /// records the OFFICIAL_RELEASE value. A define that is not found leaves an empty part, so
        /// a file without these defines yields "...". When the file is missing, "" is returned and
        /// no field is changed.
        /// </summary>
        public string vsGetFWCoreVersion(string strParaFilePath = "", bool boInit = false, bool boUpdateUI = false)
        {
            string strFWVer = "";
            if (strParaFilePath == "")
            {
                // With no path given, the default checkout path is used and the UI update is
                // forced on, whatever the caller passed.
                boUpdateUI = true;
                string strFolderPath = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion;
                strParaFilePath = strFolderPath + "\\Trunk_9881H\\TDDI\\FW\\Product\\common\\para_version.h";
            }

            if (!File.Exists(strParaFilePath))
            {
                vfPrintLog("GetFWCoreVersion Fail, Not Exist File : " + strParaFilePath);
                return strFWVer;
            }

            string strReadAll = System.IO.File.ReadAllText(strParaFilePath, encoding);
            strReadAll = strReadAll.Replace("\r", "");
            string strFWCoreVer_Major = "";
            string strFWCoreVer_Minor = "";
            string strFWCoreVer_Build = "";
            string strFWCoreVer_Revision = "";
            string strOfficialRelease = "";
            if (strReadAll != "")
            {
                string[] strLine = Regex.Split(strReadAll, "\n");
                for (int i = 0; i < strLine.Length; i++)
                {
                    // The else-if chain tests each line against one define at a time; if the same
                    // define appears again later, the later line's value wins.
                    if (strLine[i].Contains("#define CORE_VER_MAJOR"))
                    {
                        strFWCoreVer_Major = vsGetParameter(strLine[i]);
                    }
                    else if (strLine[i].Contains("#define CORE_VER_MINOR"))
                    {
                        strFWCoreVer_Minor = vsGetParameter(strLine[i]);
                    }
                    else if (strLine[i].Contains("#define CORE_VER_BUILD"))
                    {
                        strFWCoreVer_Build = vsGetParameter(strLine[i]);
                    }
                    else if (strLine[i].Contains("#define CORE_VER_REVISION"))
                    {
                        strFWCoreVer_Revision = vsGetParameter(strLine[i]);
                    }
                    else if (strLine[i].Contains("#define OFFICIAL_RELEASE"))
                    {
                        strOfficialRelease = vsGetParameter(strLine[i]);
                    }
                }
            }

            strFWVer = strFWCoreVer_Major + "." + strFWCoreVer_Minor + "." + strFWCoreVer_Build + "." + strFWCoreVer_Revision;
            // this.strOfficialRelease is updated on every successful read, even when the UI is not
            // updated.
            this.strOfficialRelease = strOfficialRelease;
            if (boUpdateUI)
            {
                this.strFWCoreVersion = strFWVer;
                vfUpdateTextAssign("TDDI:" + strFWCoreVersion, m_lbFWVersion, true);

                // boOfficialFWCode is true only when OFFICIAL_RELEASE reads exactly "ON". The
                // message box is shown only on the init call, so later checks change only the
                // flag.
                if (strOfficialRelease != "ON")
                {
                    boOfficialFWCode = false;
                    if (boInit)
                    {
                        MessageBox.Show("SVN FW Codebase使用错误, 未使用Official_Trunk_Release FW Code!!!!\n" +
                                        "OFFICIAL_RELEASE Define 未设定为ON");
                    }
                }
                else
                {
                    boOfficialFWCode = true;
                }
            }
            return strFWVer;
        }

        /// <summary>
        /// Same parsing as vsGetFWCoreVersion but for the TP_TEST_STUDIO_VER_* defines. It has no
        /// side effects and returns "" when the file is missing.
        /// </summary>
        public string vsGetToolVersion(string strParaFilePath = "")
        {
            string strFWVer = "";

            if (strParaFilePath == "")
            {
                string strFolderPath = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion;
                strParaFilePath = strFolderPath + "\\Trunk_9881H\\TDDI\\FW\\Product\\common\\para_version.h";
            }

            if (!File.Exists(strParaFilePath))
            {
                vfPrintLog("GetToolVersion Fail, Not Exist File : " + strParaFilePath);
                return strFWVer;
            }

            string strReadAll = System.IO.File.ReadAllText(strParaFilePath, encoding);
            strReadAll = strReadAll.Replace("\r", "");
            string strToolVer_Major = "";
            string strToolVer_Minor = "";
            string strToolVer_Build = "";
            string strToolVer_Revision = "";
            if (strReadAll != "")
            {
                string[] strLine = Regex.Split(strReadAll, "\n");
                for (int i = 0; i < strLine.Length; i++)
                {
                    if (strLine[i].Contains("#define TP_TEST_STUDIO_VER_MAJOR"))
                    {
                        strToolVer_Major = vsGetParameter(strLine[i]);
                    }
                    else if (strLine[i].Contains("#define TP_TEST_STUDIO_VER_MINOR"))
                    {
                        strToolVer_Minor = vsGetParameter(strLine[i]);
                    }
                    else if (strLine[i].Contains("#define TP_TEST_STUDIO_VER_BUILD"))
                    {
                        strToolVer_Build = vsGetParameter(strLine[i]);
                    }
                    else if (strLine[i].Contains("#define TP_TEST_STUDIO_VER_REVISION"))
                    {
                        strToolVer_Revision = vsGetParameter(strLine[i]);
                    }
                }
            }

            strFWVer = strToolVer_Major + "." + strToolVer_Minor + "." + strToolVer_Build + "." + strToolVer_Revision;
            return strFWVer;
        }

        /// <summary>
        /// Handles a request to receive hex files by mail. The request's BuildInfo and Mail INI
        /// files are downloaded from its FTP folder, the applicant is read, and that FTP folder's
        /// files are deleted. Then either the listed local files are queued and a success mail is
        /// sent, or a failure mail is sent.
        /// </summary>
        private void vfGetSpecificHexToMail(string strLocalHexPath, string strFTPFolderName)
        {
            string strFolderPath = strFTPQueryFolderPath + "\\" + strFTPFolderName;
            string strInfoFtpPath = strFolderPath + "\\BuildInfo";
            string strMailFtpPath = strFolderPath + "\\Mail";

            try
            {
                // files[0] throws when a folder holds no .ini file; the catch then sends the
                // failure mail.
                string[] files = vsFTPGetFiles(strInfoFtpPath, ".ini");
                vbFDownLoadTPFileCreateDir(strInfoFtpPath + "\\" + Path.GetFileName(files[0]), strFirmwareQueryInfoPath, true);
                files = vsFTPGetFiles(strMailFtpPath, ".ini");
                vbFDownLoadTPFileCreateDir(strMailFtpPath + "\\" + Path.GetFileName(files[0]), strFirmwareQueryMailPath, true);
                // Applicant is the fallback for UserName, and the result is passed through
                // Global.UserName.vsGetUserName before it is used in the mail greeting.
                string strDisplayNameDefault = vsIniReadValue("User Parameter", "Applicant", "", 256, strFirmwareQueryInfoPath);
                strSpecificFileType = vsIniReadValue("FW Parameter", "FileType", "hex", 256, strFirmwareQueryInfoPath);
                strSpecificUserName = vsIniReadValue("User Parameter", "UserName", strDisplayNameDefault, 256, strFirmwareQueryInfoPath);
                strSpecificUserName = Global.UserName.vsGetUserName(strDisplayNameDefault, strSpecificUserName);
                Thread.Sleep(10);
                // The FTP request folder is cleared before the local paths are processed, so this
                // request will not be read again from FTP.
                ftp.vbDeleteDirFiles(strFolderPath + "\\");
                vfPrintLog("-------strLocalHexPath:" + strLocalHexPath);
                string[] sArray = strLocalHexPath.Split(',');
                if (sArray.Length > 2 && sArray[0] == "00")//Manual Path Is "00"
                {
                    lsstrNeedDownLoadFiles.Clear();
                    for (int i = 2; i < sArray.Length; i++)
                    {
                        lsstrNeedDownLoadFiles.Add(sArray[i]);
                    }
                    // The release note and para_version.h are both looked for in the folder of the
                    // first listed file.
                    string strExcelPath = Path.Combine(Path.GetDirectoryName(sArray[2]), "Hex_Release_Note.xlsx");
                    if (File.Exists(strExcelPath))
                    {
                        lsstrNeedDownLoadFiles.Add(strExcelPath);
                    }

                    string strContent = @"<p>Hi " + strSpecificUserName + @"!</p>"
                                      + @"<p>您透過 Cloud Build Server 下載的 Firmware 已經完成 !</p>";
                    string strParaVersionPath = Path.Combine(Path.GetDirectoryName(sArray[2]), "para_version.h");
                    vfPrintLog("GetFWCore/Tool Version For GetHex. para_version.h Path=" + strParaVersionPath);
                    strContent += vsNotice(true, vsGetFWCoreVersion(strParaVersionPath), vsGetToolVersion(strParaVersionPath));
                    vfSendMail(strFirmwareQueryMailPath, "Cloud Get Firmware Complete", strContent, "", "", true, false);
                    // The first file's folder is removed after the mail is sent, which is why the
                    // versions and the release note are read before this call.
                    vbDelDir(Path.GetDirectoryName(sArray[2]), "");
                }
                else
                {
                    string strContent = @"<p>Hi " + strSpecificUserName + @"!</p>"
                                      + @"<p>您透過 Cloud Build Server 下載的 Firmware Fail !</p>"
                                      + @"<p>Not Support</p>";
                    vfSendMail(strFirmwareQueryMailPath, "Cloud Get Firmware Fail", strContent, "", "", false, false);

                }
            }

            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
                vfUpdateTextAppend("Get Hex Fail\n\n", m_rtbLog, true);
                string strContent = @"<p>Hi " + strSpecificUserName + @"!</p>"
                                  + @"<p>您透過 Cloud Build Server 下載的 Firmware Fail !</p>";
                vfSendMail(strFirmwareQueryMailPath, "Cloud Get Firmware Fail", strContent, "", "", false, false);

                // timerQuery is re-enabled only on this exception path.
                timerQuery.Enabled = true;
            }
        }

        /// <summary>
        /// Finds the hex folder under an SVN path, trying "/Info/Hex" first and then "/Hex". For
        /// example, "X" becomes "X/Info/Hex" if that exists. The ref argument is changed only when
        /// true is returned.
        /// </summary>
        private bool vbCheckGetHexFloder(ref string strSVNHexPath)
        {
            if (!vbCheckSvnPathExist(strSVNHexPath + "/Info/Hex"))
            {
                if (!vbCheckSvnPathExist(strSVNHexPath + "/Hex"))
                {
                    return false;
                }
                else
                {
                    strSVNHexPath = strSVNHexPath + "/Hex";
                }

            }
            else
            {
                strSVNHexPath = strSVNHexPath + "/Info/Hex";
            }

            return true;
        }

        /// <summary>
        /// Fills each key's value from lines containing "#define KEY " with a trailing space, so a
        /// define whose name only starts with KEY does not match. Keys that are not found keep
        /// their existing values.
        /// </summary>
        private void vfGetFile_HParameterValue(string strFilePath, ref Dictionary<string, string> dicParaInfo)
        {
            int inDefineCountFound = 0;
            string strReadAll = System.IO.File.ReadAllText(strFilePath, encoding);
            strReadAll = strReadAll.Replace("\r", "");
            if (strReadAll != "")
            {
                string[] strLine = Regex.Split(strReadAll, "\n");
                // The loop goes over a copy of the keys, so it never enumerates the dictionary it
                // is assigning to.
                List<string> keys = new List<string>(dicParaInfo.Keys);
                // Scanning stops once the match count reaches the key count. A key found on
                // several lines adds to the count each time, and its last value read wins.
                for (int i = 0; i < strLine.Length && inDefineCountFound < keys.Count; i++)
                {
                    foreach (string key in keys)
                    {
                        if (strLine[i].Contains("#define " + key + " "))
                        {
                            dicParaInfo[key] = vsGetParameter(strLine[i]);
                            inDefineCountFound++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes dictionary values into the matching "#define KEY " lines through
        /// vsChangeParameter and rewrites the file with the given encoding and platform newlines.
        /// Only the dictionary's values are read, so enumerating its Keys here is fine.
        /// </summary>
        private void vfSetFile_HParameterValue(string strFilePath, ref Dictionary<string, string> dicParaInfo)
        {
            int inDefineCountFound = 0;
            string strReadAll = System.IO.File.ReadAllText(strFilePath, encoding);
            strReadAll = strReadAll.Replace("\r", "");
            if (strReadAll != "")
            {
                string[] strLine = Regex.Split(strReadAll, "\n");
                for (int i = 0; i < strLine.Length && inDefineCountFound < dicParaInfo.Count; i++)
                {
                    foreach (string key in dicParaInfo.Keys)
                    {
                        if (strLine[i].Contains("#define " + key + " "))
                        {
                            strLine[i] = vsChangeParameter(strLine[i], dicParaInfo[key]);
                            inDefineCountFound++;
                        }
                    }
                }
                File.WriteAllLines(strFilePath, strLine, encoding);
            }
        }

        /// <summary>
        /// SetFirmwareVersion
        /// </summary>
        /// <param name="strBaseCodePath"></param>
        /// <param name="strFWVersion"></param>

        public void vfSetCodeFWVersion(string strBaseCodePath, string strFWVersion)
        {
            string strProjectPath = strBaseCodePath;
            string strCodeModuleFilePath = strProjectPath + "\\module_config_common.h";
            Dictionary<string, string> dicCodeInfo = new Dictionary<string, string>();
            // The version string must have at least two dot-separated integers, or nothing is
            // written. For example, "3.12" writes FW_VER_RELEASE as 0x03 and FW_VER_TEST as 0x0C.
            // A non-numeric part throws from int.Parse.
            string[] strFWVer_Array = strFWVersion.Split('.');
            if (strFWVer_Array.Length >= 2)
            {
                dicCodeInfo.Add("FW_VER_TEST", string.Format("0x{0:X2}", int.Parse(strFWVer_Array[1])));
                dicCodeInfo.Add("FW_VER_RELEASE", string.Format("0x{0:X2}", int.Parse(strFWVer_Array[0])));
                vfSetFile_HParameterValue(strCodeModuleFilePath, ref dicCodeInfo);
            }
        }

        /// <summary>
        /// A value containing "0x" in either case is parsed as hex, for example "0x1F" gives 31,
        /// and anything else as decimal. An empty or non-numeric value throws.
        /// </summary>
        private int viGetIntValue(string strData)
        {
            if (strData.ToUpper().Contains("0X"))
            {
                return Convert.ToInt32(strData, 16);
            }

            return int.Parse(strData);
        }

        /// <summary>
        /// GetFirmwareVersion
        /// </summary>
        /// <param name="strBaseCodePath"></param>
        public string vsGetCodeFWVersion(string strBaseCodePath, bool boReturnMPVer = false, string strCommonSysPath = "")
        {
            // Computes the firmware version "major.minor.release.test" from three headers. GLASS
            // and DDI in panel_setting.h name other defines, whose values are then read from
            // common_sys_define.h. The FW_VER_* or MP_VER_* defines come from
            // module_config_common.h.
            string strProjectPath = strBaseCodePath;
            string strCodeModuleInfoFilePath = strProjectPath + "\\module_config_common.h";
            string strComonPanelSetFilePath = strProjectPath + "\\panel_setting.h";
            string strComonSysFilePath = strProjectPath + "\\common_sys_define.h";

            string strDisplayVersion = "";
            string strCustomerVersion = "";
            string strBuildVersion = "";
            string strCoreVersion = "";
            string strDisplayFlowVersion = "";

            if (!strCommonSysPath.Equals(""))
            {
                strComonSysFilePath = strCommonSysPath + "\\common_sys_define.h";
            }

            Dictionary<string, string> dicCodeInfo = new Dictionary<string, string>();
            dicCodeInfo.Add("GLASS", "");
            dicCodeInfo.Add("DDI", "");
            vfGetFile_HParameterValue(strComonPanelSetFilePath, ref dicCodeInfo);

            strCoreVersion = dicCodeInfo["GLASS"];
            strDisplayFlowVersion = dicCodeInfo["DDI"];

            // The values found for GLASS and DDI become the keys of the second lookup. If both
            // names are the same, the second Add throws.
            dicCodeInfo.Clear();
            dicCodeInfo.Add(strCoreVersion, "");
            dicCodeInfo.Add(strDisplayFlowVersion, "");
            vfGetFile_HParameterValue(strComonSysFilePath, ref dicCodeInfo);

            strCoreVersion = dicCodeInfo[strCoreVersion];
            strDisplayFlowVersion = dicCodeInfo[strDisplayFlowVersion];

            dicCodeInfo.Clear();
            dicCodeInfo.Add("FW_VER_RESERVED", "");
            dicCodeInfo.Add("FW_VER_MODULE", "");
            dicCodeInfo.Add("FW_VER_CUSTMOER", "");
            dicCodeInfo.Add("FW_VER_TEST", "");
            dicCodeInfo.Add("FW_VER_RELEASE", "");
            dicCodeInfo.Add("MP_VER_TEST", "");
            dicCodeInfo.Add("MP_VER_RELEASE", "");
            vfGetFile_HParameterValue(strCodeModuleInfoFilePath, ref dicCodeInfo);

            // Major byte: bit 7 is DDI bit 0, bit 6 is FW_VER_RESERVED bit 0, bits 5-2 are the
            // GLASS value's low nibble, and bits 1-0 are FW_VER_MODULE bits 4-3. For example, DDI
            // 1, reserved 0, GLASS 3 and module 0x0A give 128 + 0 + 12 + 1 = 141.
            int inFWVer_Major = ((viGetIntValue(strDisplayFlowVersion) & 0x01) << 7)
                              + ((viGetIntValue(dicCodeInfo["FW_VER_RESERVED"]) & 0x01) << 6)
                              + ((viGetIntValue(strCoreVersion) & 0x0F) << 2)
                              + ((viGetIntValue(dicCodeInfo["FW_VER_MODULE"]) >> (3)) & 0x03);
            strDisplayVersion = inFWVer_Major.ToString();

            // Minor byte: FW_VER_MODULE's low three bits fill bits 7-5 and FW_VER_CUSTMOER's low
            // five bits fill bits 4-0. For example, module 0x0A and customer 5 give 64 + 5 = 69,
            // so the result starts "141.69.".
            int inFWVer_Minor = ((viGetIntValue(dicCodeInfo["FW_VER_MODULE"]) & 0x07) << 5)
                              + (viGetIntValue(dicCodeInfo["FW_VER_CUSTMOER"]) & 0x1F);
            strCustomerVersion = inFWVer_Minor.ToString();

            // Only the last two fields switch between the FW_VER_* and MP_VER_* release and test
            // values.
            if (boReturnMPVer == false)
            {
                strBuildVersion = strDisplayVersion + "." + strCustomerVersion + "." + viGetIntValue(dicCodeInfo["FW_VER_RELEASE"]) + "." + (viGetIntValue(dicCodeInfo["FW_VER_TEST"])).ToString();
            }
            else
            {
                strBuildVersion = strDisplayVersion + "." + strCustomerVersion + "." + viGetIntValue(dicCodeInfo["MP_VER_RELEASE"]) + "." + (viGetIntValue(dicCodeInfo["MP_VER_TEST"])).ToString();
            }
            return strBuildVersion;
        }

        /// <summary>
        /// Reads product_sel.h in strFWPath and returns the folder of the first #include that
        /// follows the active PRODUCT_SEL branch, in the form "/TDDI/FW/Product/&lt;folder&gt;/".
        /// It returns "" when no such include is found.
        /// </summary>
        public string vsGetProductTEMPLATEPath(string strFWPath)
        {
            string strPath;
            string strTemplateFolder = "";
            List<FileSystemInfo> listFileSystemInfo = new List<FileSystemInfo>();
            strPath = strFWPath + "\\product_sel.h";
            // 讀入檔案, 逐行檢查  
            String[] content = File.ReadAllLines(strPath);
            bool beSetTemplate = false;
            String PRODUCT_SEL = "";
            foreach (string c in content)
            {
                // PRODUCT_SEL is the text inside the first parentheses; for example, "#define
                // PRODUCT_SEL (P1)" gives "P1".
                if (c.Trim().StartsWith("#define PRODUCT_SEL"))
                {
                    Regex reg = new Regex(@"\(.*?\)");
                    PRODUCT_SEL = reg.Match(c).Groups[0].ToString();
                    PRODUCT_SEL = PRODUCT_SEL.Substring(1, PRODUCT_SEL.Length - 2);
                }
                else if (PRODUCT_SEL != "")
                {
                    // Because this is an else-if, the defining line itself never starts the
                    // branch; a later line mentioning both PRODUCT_SEL and the value, such as "#if
                    // (PRODUCT_SEL == P1)", does.
                    if (c.Contains("PRODUCT_SEL") && c.Contains(PRODUCT_SEL))
                    {
                        beSetTemplate = true;
                    }
                }

                // The first #include after the branch starts decides the result. Quoted includes
                // are tried before angle-bracket includes.
                if (beSetTemplate && c.Trim().StartsWith("#include"))
                {
                    // 取得本行檔名 <common/fw_flow_config.h>  
                    Regex reg = new Regex(@"\"".*?\""");
                    if (!reg.IsMatch(c))
                    {
                        reg = new Regex(@"\<.*?\>");
                    }

                    string tempString = reg.Match(c).Groups[0].ToString();
                    // The slice keeps everything after the opening quote up to and including the
                    // last '/'. For example, "common/fw_flow_config.h" in quotes gives "common/".
                    tempString = tempString.Substring(1, tempString.LastIndexOf("/"));
                    strTemplateFolder = "/TDDI/FW/Product/" + tempString;
                    break;
                }
            }
            return strTemplateFolder;
        }

        /// <summary>
        /// Exports AutoTuning source and version headers from SVN, uploads them to the FTP folder
        /// "AutoTuning\&lt;name&gt;", and replies to strEndPoint with the FTP path and firmware
        /// version. boTouchProject uses the paths without the trunk folder; boOnlyGetFWVer skips
        /// the source checkout but still reads the version.
        /// </summary>
        private void vfGetAutoTuningSourceCode(string strSVNPath, string strFTPFolderName, string strEndPoint, bool boTouchProject = false, bool boOnlyGetFWVer = false)
        {
            string strGetTrunkPath = strSVNPath + "\\Trunk_9881H\\Cmodel\\Cmodel\\Cmodel\\AutoTuning";
            if (boTouchProject)
            {
                strGetTrunkPath = strSVNPath + "\\Cmodel\\Cmodel\\Cmodel\\AutoTuning";
            }
            string strFTPPath = "AutoTuning\\" + strFTPFolderName;
            string strInfoPath = Application.StartupPath + "\\AutoTuningWork\\" + strFTPFolderName;

            vfUpdateTextAppend((boOnlyGetFWVer ? "For AutoLine " : "") + "Cmodel AutoTuning SVN Path: " + strGetTrunkPath + "\n", m_rtbLog, true);
            vfUpdateTextAppend((boOnlyGetFWVer ? "For AutoLine " : "") + "Download to FTP Path: " + strInfoPath + "\n", m_rtbLog, true);

            string SourceCodePath = strInfoPath + "\\SourceCode\\AutoTuning";
            try
            {
                // The source folder is deleted and recreated so the checkout always starts from an
                // empty folder.
                if (Directory.Exists(SourceCodePath))
                {
                    Directory.Delete(SourceCodePath, true);
                }
                Directory.CreateDirectory(SourceCodePath);

                using (AutoLoginSvnClient client = new AutoLoginSvnClient("", ""))
                {
                    if (!boOnlyGetFWVer)
                    {
                        client.CheckOut(new SharpSvn.SvnUriTarget(new Uri(strGetTrunkPath)), SourceCodePath);
                    }

                    // boDeleteLocalPath records whether this call created the local folder, so
                    // cleanup removes only what this call added.
                    string strLocalPath = strAutoTuningLocalPath + "\\" + strFTPFolderName;
                    bool boDeleteLocalPath = false;
                    string strLocalTempPath = strAutoTuningLocalPath + "\\" + strFTPFolderName + "\\Temp";
                    if (!Directory.Exists(strLocalPath))
                    {
                        boDeleteLocalPath = true;
                    }

                    if (!Directory.Exists(strLocalTempPath))
                    {
                        Directory.CreateDirectory(strLocalTempPath);
                    }

                    string strSvnFilePath = strSVNPath + "/Trunk_9881H/TDDI/FW/Product/common/product_sel.h";
                    string strSvnProductFolderPath = strSVNPath + "/Trunk_9881H";

                    if (boTouchProject)
                    {
                        strSvnFilePath = strSVNPath + "/TDDI/FW/Product/common/product_sel.h";
                        strSvnProductFolderPath = strSVNPath;
                    }

                    // product_sel.h has to be exported before the template lookup below, which
                    // reads it from the Temp folder.
                    client.Export(new Uri(strSvnFilePath), strLocalTempPath + "\\");

                    strSvnFilePath = strSVNPath + "/Trunk_9881H/TDDI/FW/Product/common/common_sys_define.h";
                    if (boTouchProject)
                    {
                        strSvnFilePath = strSVNPath + "/TDDI/FW/Product/common/common_sys_define.h";
                    }
                    client.Export(new Uri(strSvnFilePath), strLocalTempPath + "\\");

                    // The template folder found in product_sel.h selects where
                    // module_config_common.h and panel_setting.h are exported from.
                    strSvnProductFolderPath += vsGetProductTEMPLATEPath(strLocalTempPath);
                    strSvnFilePath = strSvnProductFolderPath + "/module_config_common.h";
                    client.Export(new Uri(strSvnFilePath), strLocalTempPath + "\\");
                    strSvnFilePath = strSvnProductFolderPath + "/panel_setting.h";
                    client.Export(new Uri(strSvnFilePath), strLocalTempPath + "\\");

                    // The whole info folder, including the checked-out source, is uploaded before
                    // the reply is built.
                    vfUploadFolderToFTP(strFTPPath, strInfoPath);
                    // vsGetCodeFWVersion reads the headers in Temp, so it has to run before the
                    // Temp folder is deleted below.
                    string strSend = "IXBENIX,30,02," + strFTPPath + "," + vsGetCodeFWVersion(strLocalTempPath) + ",END";
                    if (boDeleteLocalPath)
                    {
                        Directory.Delete(strLocalPath, true);
                    }
                    else
                    {
                        Directory.Delete(strLocalTempPath, true);
                    }
                    strSend = vsGetTimetick(strSend);
                    vfSendMessage(strEndPoint, strSend);
                }
                Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                vfPrintLog(ex.ToString());
                vfUpdateTextAppend((boOnlyGetFWVer ? "For AutoLine " : "") + "Download Autotuning ftp Fail\n\n", m_rtbLog, true);
                // Any failure in the steps above sends this FAIL reply. It is not passed through
                // vsGetTimetick, unlike the success reply.
                string strSend = "IXBENIX,30,02,FAIL,FAIL,END";
                vfSendMessage(strEndPoint, strSend);
            }
        }
        #endregion Build Work
    }
}
