/*
 * Prepares and commits auto-tuning firmware output through SVN, checks whether a repository path
 * can be auto-tuned, and builds XML content trees from SVN listings that are saved locally and
 * uploaded by FTP. vbCheckSupportAutoTuning runs vbSVNPathCheck, exports header files through
 * vbGetSVNHFile and vbSVNExport, then tests the core version and the AUTO_TUNNING_MODE define. The
 * content timer calls vfCheckOutCBFiles, which passes each XML name from lsSVNInfo to
 * vfCreateXmlForTreeview. That method lists SVN folders into a TreeView and turns it into XML with
 * SaveToXml, while vfUpdatePartXML rebuilds a single branch of an XML already saved. Both writers
 * share mutexUpdateXML and the boNeedUpdateNewXML flag, which aborts a full rebuild in progress;
 * the package helpers unpack a tuning log archive and copy its CSV files back into the work tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net.Mail;

using Newtonsoft.Json;
using SharpSvn;

using System.Resources;



namespace TCPServer
{
    public partial class m_fmServer : Form
    {
        /// <summary>
        /// Copies the built hex out of the configuration's output folder under a new auto-tuning
        /// name, adds a .bin copy, a converted file, a release note row and the TuningResult files,
        /// then deletes the configuration folders, reverts three source trees and commits the Info
        /// folder. It returns true only when the copy steps and the commit succeed; every false
        /// return first calls vfEndOfTask(false, true). It reads strBuildScepter, strConfigName,
        /// strAutoTuningFinalFWVer, strAutoTuningFinalMPVer and lsstrTuningItem, and sets the
        /// fields strTargetHexFolderPath, strTargetHexFileName, strAutoTuningDataTime and
        /// strCommitPath.
        /// </summary>
        private bool vbSVNCommitFiles_ForAutoTuning()
        {
            // Source folder of the built hex; the file named strDefaultHex must exist here, or the
            // else branch below ends the task as failed.
            string PropertyManagerPath = strBuildScepter + "\\SourceCode\\Trunk_9881H\\TDDI\\" + strConfigName + "\\output";

            string strDefaultHex = "FW_TDDI_TRUNK_FB.hex";
            // The first folder named Hex anywhere below the work folder becomes the target, and
            // its first .hex file supplies the name to rework; with no Hex folder, Info\Hex and
            // the default name are used. When several Hex folders exist, the order GetDirectories
            // returns decides which one wins.
            string[] dirHex = Directory.GetDirectories(strBuildScepter, "Hex", SearchOption.AllDirectories);

            strTargetHexFolderPath = strBuildScepter + "\\SourceCode\\Info\\Hex";
            strTargetHexFileName = strDefaultHex;
            if (dirHex.Length > 0)
            {
                strTargetHexFolderPath = Path.GetFullPath(dirHex[0]);

                string[] sFile = Directory.GetFiles(strTargetHexFolderPath, "*.hex");
                if (sFile.Length > 0)
                {
                    strTargetHexFileName = Path.GetFileName(sFile[0]);
                }
            }
            if (!Directory.Exists(strTargetHexFolderPath))
            {
                Directory.CreateDirectory(strTargetHexFolderPath);
            }

            if (File.Exists(PropertyManagerPath + "\\" + strDefaultHex))
            {
                try
                {
                    // Minute-resolution stamp in yyyyMMddHHmm form, kept in a field and built into
                    // the new hex name.
                    strAutoTuningDataTime = DateTime.Now.ToString("yyyyMMddHHmm");
                    vfPrintLog("strTargetHexFolderPath = " + strTargetHexFolderPath);
                    vfPrintLog("strTargetHexFileName = " + strTargetHexFileName);
                    // The last 12 characters of the found name are replaced by AutoTuning_ plus
                    // the stamp. For the default "FW_TDDI_TRUNK_FB.hex" (20 characters) this keeps
                    // "FW_TDDI_" and gives "FW_TDDI_AutoTuning_<stamp>.hex". A name shorter than
                    // 12 characters cannot be cut that way, so the default name without its ".hex"
                    // is used as the base instead.
                    if (strTargetHexFileName.Length < 12)
                    {
                        strTargetHexFileName = strDefaultHex.Remove(strDefaultHex.Length - 4) + "AutoTuning_" + strAutoTuningDataTime + ".hex";
                    }
                    else
                    {
                        strTargetHexFileName = strTargetHexFileName.Remove(strTargetHexFileName.Length - 12) + "AutoTuning_" + strAutoTuningDataTime + ".hex";
                    }

                    // Matches a version tag such as "_V0x01.0x05.0x03_AP_0x12_MP": three
                    // two-character firmware fields and one AP field, each made of hex digits or
                    // commas. Without a match the name stays as built above.
                    string strPatten = @"(_V0x([0-9a-fA-F,]{2})\.0x([0-9a-fA-F,]{2})\.0x([0-9a-fA-F,]{2})_AP_0x([0-9a-fA-F,]{2})_MP)";
                    Match matchAPFWMP = Regex.Match(strTargetHexFileName, strPatten);

                    vfUpdateTextAppend("Hex : " + strTargetHexFileName + "\n", m_rtbLog);
                    vfUpdateTextAppend("Patten : " + strPatten + "\n", m_rtbLog);
                    vfUpdateTextAppend("Match : " + matchAPFWMP.Success + "\n", m_rtbLog);

                    if (matchAPFWMP.Success)
                    {
                        // Both final versions are split on dots and each part is parsed as
                        // decimal; a part that is not a number, or fewer than three parts, throws
                        // and is handled by the catch below as a copy failure.
                        string[] strArrFinalFW = strAutoTuningFinalFWVer.Split('.');
                        int[] iTempFW = Array.ConvertAll<string, int>(strArrFinalFW, s => Convert.ToInt32(s));

                        string[] strArrFinalMP = strAutoTuningFinalMPVer.Split('.');
                        int[] iTempMP = Array.ConvertAll<string, int>(strArrFinalMP, s => Convert.ToInt32(s));

                        // Each field becomes two uppercase hex digits. With firmware "1.5.3" and
                        // MP "0.0.18" the new tag is "_V0x01.0x05.0x03_AP_0x12_MP"; only the third
                        // MP part is used. Replace swaps every occurrence of the matched text in
                        // the name.
                        string strNew = "_V0x" + iTempFW[0].ToString("X2") + ".0x" + iTempFW[1].ToString("X2") + ".0x" + iTempFW[2].ToString("X2") + "_AP_0x" + iTempMP[2].ToString("X2") + "_MP";
                        vfUpdateTextAppend("Replace : " + matchAPFWMP.Groups[0].ToString() + "\n", m_rtbLog);
                        vfUpdateTextAppend("strNew : " + strNew + "\n", m_rtbLog);

                        strTargetHexFileName = strTargetHexFileName.Replace(matchAPFWMP.Groups[0].ToString(), strNew);
                    }
                    vfUpdateTextAppend("Hex2 : " + strTargetHexFileName + "\n", m_rtbLog);

                    string FilePath = strTargetHexFolderPath + "\\" + strTargetHexFileName;

                    // The copy overwrites a file of the same name, so a second run within the same
                    // minute replaces the earlier output.
                    File.Copy(PropertyManagerPath + "\\" + strDefaultHex, FilePath, true);
                    vfPrintLog("Copy " + PropertyManagerPath + "\\" + strDefaultHex + " to " + FilePath);

                    // The .bin file is a byte-for-byte copy of the renamed hex with only the
                    // extension changed.
                    string strBinPath = strTargetHexFolderPath + "\\" + Path.GetFileNameWithoutExtension(FilePath) + ".bin";

                    File.Copy(FilePath, strBinPath, true);
                    vfPrintLog("Copy " + FilePath + " to " + strBinPath);

                    string sMsg = "";
                    WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX trasform = new WelroVik.WelroVik_HexToIXBENIX.HexToIXBENIX.CHexToIXBENIX();
                    // The converter writes into the hex folder and reports through sMsg, which is
                    // only logged; its outcome does not change the result of this method.
                    trasform.vfTransferFile(FilePath, strTargetHexFolderPath + "\\" , ref sMsg, false);
                    vfPrintLog("hexToIXBENIX. Convert MSG:" + sMsg);

                    string strALLTuningItem = ("Auto Tuning Version,Tuning Pass Item:\n");
                    // Lists the tuning items numbered from 1, each cut at its first '='. For items
                    // "Noise=3" and "Gain=5" the text gets the lines "1: Noise" and "2: Gain".
                    for (int tuningIndex=0; tuningIndex < lsstrTuningItem.Count; tuningIndex++)
                    { 
                        strALLTuningItem += (tuningIndex+1).ToString() + ": " + lsstrTuningItem[tuningIndex].Split('=')[0] + "\n";
                    }

                    // Insert data to row in release note
                    vfWriteHexReleaseNoteExcel(strTargetHexFolderPath, strALLTuningItem, Path.GetFileNameWithoutExtension(FilePath), strUserName,vsGetCommitLog(true));

                    string strIniForDebug = Path.Combine(System.Windows.Forms.Application.StartupPath,"AutoTuningDebug.ini");
                    vfPrintLog("Debug.ini Path: " + strIniForDebug);

                    // 把TuningResult套件的所有檔案複製到hex當中
                    string strTuningResultPath = strBuildScepter + "\\TuningResult";
                    // GetFiles throws when TuningResult is missing, which the catch below turns
                    // into a failed task; subfolders of TuningResult are not copied.
                    string[] files = Directory.GetFiles(strTuningResultPath);
                    vfPrintLog("Tuning Result Files Count: " + files.Length.ToString());
                    if (files.Length > 0)
                    {
                        for (int n = 0; n < files.Length; n++)
                        {
                            File.Copy(files[n], strTargetHexFolderPath + "\\" + Path.GetFileName(files[n]), true);
                            vfPrintLog("Copy File in TuningResult from " + files[n] + " to " + strTargetHexFolderPath + "\\" + Path.GetFileName(files[n]));
                        }
                    }

                    vfPrintLog("Commit Files end");
                }
                catch (Exception ex)
                {
                    // Any exception from the renaming, copying, conversion, release note or
                    // TuningResult copy lands here, and the task is ended as failed.
                    vfPrintTuningLog(ex.ToString());
                    vfUpdateTextAppend("Copy FW File & Rename Fail\n\n", m_rtbLog);
                    vfEndOfTask(false, true);
                    return false;
                }
            }
            else
            {
                vfUpdateTextAppend("Hex Not Exist\n\n", m_rtbLog);
                vfEndOfTask(false, true);
                return false;
            }

            // Forcing a collection and waiting for finalizers, then pausing two seconds, lets
            // finalizable objects from the steps above be cleaned up before their folders are
            // deleted.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            try
            {
                System.Threading.Thread.Sleep(2000);
                // Removes every folder named strConfigName below the work folder, including the
                // output folder the hex was copied from, so this must stay after all copies. Only
                // IOException is caught and logged; any other exception leaves the method.
                foreach (string fd in Directory.GetDirectories(strBuildScepter, strConfigName, SearchOption.AllDirectories))
                {
                    Directory.Delete(fd, true);
                }
                
            }
            catch (IOException ex)
            {
                vfPrintLog("Delete debug folder: " + ex.ToString());
            }

            // Local changes in the MP, Cmodel and Tool trees are reverted before the commit; the
            // results of these calls are not checked.
            vbSVNRevert($@"{strBuildScepter}\SourceCode\Trunk_9881H\TDDI\MP\");
            vbSVNRevert($@"{strBuildScepter}\SourceCode\Trunk_9881H\Cmodel\");
            vbSVNRevert($@"{strBuildScepter}\SourceCode\Trunk_9881H\Tool\");
            vfPrintLog("SVN Commit Function, CommitPath: " + strCommitPath + " , WorkFolder:  " + strBuildScepter);
            // The commit covers the Info folder, which holds the default Info\Hex target, with the
            // log text from vsGetCommitLog(true).
            strCommitPath = strBuildScepter + "\\SourceCode\\Info\\";

            // A failed commit ends the task as failed, as the other false returns do.
            if (!vbSVNCommit(true, vsGetCommitLog(true), strCommitPath))
            {
                vfEndOfTask(false, true);
                return false;
            }

            return true;
        }

        // for pc有複數folder時
        private string vsGetVerFolder(string strVersion, string strVerFolder)
        {
            // Starts from the requested version, so a folder with no subfolders gives it back
            // unchanged.
            string sVersion = strVersion;
            // 20181221,修改找目標FW路徑的函式，以及如果沒有這個大版本的FW，就往上選。
            var directories = Directory.GetDirectories(strVerFolder, "*", SearchOption.TopDirectoryOnly);
            Array.Sort(directories, StringComparer.OrdinalIgnoreCase); // in name order, as Windows lists them
            foreach (string directory in directories)
            {
                DirectoryInfo dinfo = new DirectoryInfo(directory);
                string tmpVersion = dinfo.Name;
                // Version throws on a name that is not two to four numeric parts, so every
                // subfolder name must parse. An exact match wins. Otherwise the last entry below
                // the requested version is kept, and scanning stops at the first higher one. This
                // relies on name order being ascending by version. If no folder is lower, the
                // requested version is returned unchanged.
                Version fwVer = new Version(strVersion);
                Version subVer = new Version(tmpVersion);

                if (fwVer == subVer)
                {
                    sVersion = tmpVersion;
                    break;
                }
                else if (fwVer < subVer)
                {
                    break;
                }
                else if (fwVer > subVer)
                {
                    sVersion = tmpVersion;
                }
            }
            // For subfolders "1.0", "1.2" and "2.0" and a request for "1.5", first 1.0 and then
            // 1.2 are kept, and 2.0 stops the scan, giving "1.2".
            return sVersion;
        }

        /// <summary>
        /// Checks through vbCheckSvnPathExist that the SVN path holds Trunk_9881H and that it in
        /// turn holds Cmodel, TDDI and Tool. It returns true when all exist; otherwise strErrorMsg
        /// gets the requirement text followed by the failed items, with '$' separating the parts.
        /// On success strErrorMsg is left untouched.
        /// </summary>
        public bool vbSVNPathCheck(string strSVNPath, ref string strErrorMsg)
        {
            string requiredType = "Trunk_9881H";
            string[] requiredContains = { "Cmodel", "TDDI", "Tool"};

            string description = string.Format("所选SVN路径需包含{0}$并且{0}需包含Cmodel TDDI Tool这3个资料夹$", requiredType);
            vfPrintLog("SVNPathCheck : SVNPath = " + strSVNPath);
            
            if (vbCheckSvnPathExist(strSVNPath + "/" + requiredType))
            {
                int iNo = 1;
                bool boIsMeetTheRequire = true;
                string strReplyMessage = "你当下不符合的内容有：$";
                // Every required subfolder is checked even after one fails, so the message numbers
                // all missing ones. With only Tool missing the list holds "1.Trunk_9881H不包含Tool$".
                for (int i = 0; i < requiredContains.Length;i++)
                {
                    if (!vbCheckSvnPathExist(strSVNPath + "/" + requiredType + "/" + requiredContains[i]))
                    {
                        boIsMeetTheRequire = false;
                        strReplyMessage += iNo.ToString() + "." + requiredType + "不包含" + requiredContains[i] + "$";
                        iNo++;
                    }
                }       
                if (!boIsMeetTheRequire)
                {
                    strErrorMsg = description + strReplyMessage;
                }
                return boIsMeetTheRequire;
            }
            else
            {
                // A missing Trunk_9881H skips the subfolder checks and reports that one item.
                strErrorMsg = description + "你当下不符合的内容有：$1.SVN路径不包含" + requiredType + "$";
                return false;
            }
        }

        private bool vbCheckSupportAutoTuning(string strSVNPath, string strAccountMy, ref string strCodeVer,ref string strErrorMsg)
        {
            bool boResult = false;

            // Files are exported into a folder per account under the startup path, so checks for
            // different accounts use different folders.
            string strLocalPath = System.Windows.Forms.Application.StartupPath + "\\AutoTuningWork\\SupportAutoTuning\\" + strAccountMy;

            // 找para_version.h
            string strSVNFWFolderPath = strSVNPath + "/Trunk_9881H/TDDI/FW/Product/common/para_version.h";
            // On a failed layout check strErrorMsg is already filled by vbSVNPathCheck and the
            // method returns at once.
            if (!vbSVNPathCheck(strSVNPath, ref strErrorMsg))
            {
                return boSubServer;
            }
            // The true argument empties the account folder first, so the folder holds only what
            // this export writes.
            var blreturn =  vbGetSVNHFile(strSVNFWFolderPath, strLocalPath, true);

            if (blreturn)
            {
                
                strCodeVer = vsGetFWCoreVersion(strLocalPath + "\\para_version.h", false);
                Version v1_5_0_0 = new Version("1.5.0.0");
                // An empty or malformed core version reaches the else branch.
                Version ver;
                if (!strCodeVer.Equals("") && Version.TryParse(strCodeVer, out ver) && ver >= v1_5_0_0)
                {
                    strSVNFWFolderPath = strSVNPath + "/Trunk_9881H/Cmodel/Cmodel/Cmodel/cml_common_config.h";
                    // The second export passes false, so para_version.h stays beside
                    // cml_common_config.h in the account folder.
                    if (vbGetSVNHFile(strSVNFWFolderPath, strLocalPath, false))
                    {
                        boResult = vbGetAutoTuningDefine(strLocalPath);
                    }
                }
                else
                {
                    strErrorMsg = "This FWCoreVersion doesn't support AutoTuning";
                }
            }
            else
            {
                strErrorMsg = "This SVN Path Not Exist Trunk_9881H/TDDI/FW/Product/common/para_version.h";
            }
            return boResult;
        }

        /// <summary>
        /// Reads cml_common_config.h from the given folder and returns true when it contains
        /// "#define", one whitespace character, AUTO_TUNNING_MODE and another whitespace character.
        /// A missing file gives false.
        /// </summary>
        private bool vbGetAutoTuningDefine(string strLocalPath)
        {
            bool boResult = false;
            string filePath = strLocalPath + "\\cml_common_config.h";
            if (File.Exists(filePath))
            {
                string strFile = File.ReadAllText(filePath);
                // The whitespace required after the name keeps longer names such as
                // AUTO_TUNNING_MODE_X from matching; a define at the very end of the text with
                // nothing after it is not matched either.
                Match mcDefine = Regex.Match(strFile, "#define(\\s)AUTO_TUNNING_MODE(\\s)");
                if (mcDefine.Success)
                {
                    boResult = true;
                }
            }
            return boResult;
        }

        /// <summary>
        /// Exports the SVN path into the target folder through a client disposed after the call and
        /// returns the result of Export; exceptions pass to the caller, which here is
        /// vbGetSVNHFile.
        /// </summary>
        private bool vbSVNExport(string strSVNPath, string strTargetPath)
        {
            bool boResult = false;
            using (AutoLoginSvnClient client = new AutoLoginSvnClient("",""))
            { 
                var target = strSVNPath;
                boResult = client.Export(target, strTargetPath);
            }
            return boResult;
        }

        /// <summary>
        /// Prepares the local folder, creating it when absent or recreating it empty when
        /// blDeletePath is set, then exports the SVN URL into it. Any exception, from the folder
        /// work or from the export, is logged and turned into false.
        /// </summary>
        private bool vbGetSVNHFile(string strSVNUrl,string strTargetPath, bool blDeletePath)
        {
            try
            {
                if (!Directory.Exists(strTargetPath))
                {
                    Directory.CreateDirectory(strTargetPath);
                }
                else if (blDeletePath)
                {
                    Directory.Delete(strTargetPath, true);
                    Directory.CreateDirectory(strTargetPath);
                }

                return vbSVNExport(strSVNUrl, strTargetPath + "\\");
            }
            catch (Exception e)
            {
                vfPrintLog("vbGetSVNHFile Exception, " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns true when the SVN folder lists an autotuning.xml entry, or an AutoTuning folder
        /// whose own listing leads to one, with names compared without regard to case. A failed
        /// listing gives false.
        /// </summary>
        private bool vbCheckConsistAutoTuningXml(string strSVNPath)
        {
            bool boIsFolder = false;
            List<String> fileList = new List<string>();
            
            var client = new AutoLoginSvnClient("","");
            Collection<SvnListEventArgs> list;
            var boList = client.GetList(strSVNPath, out list);
            if (boList)
            {                
                foreach (SvnListEventArgs l in list)
                {
                    fileList.Add(l.Path);
                    // An AutoTuning entry recurses with the extended path; when that finds
                    // nothing, the scan goes on with the remaining entries.
                    if (l.Path.ToLower().Equals("autotuning"))
                    {
                        strSVNPath += "/AutoTuning";
                        
                        if (vbCheckConsistAutoTuningXml(strSVNPath))
                        {
                            boIsFolder = true;
                            break;
                        }
                        continue;                        
                        
                    }
                    else if (l.Path.ToLower().Equals("autotuning.xml"))
                    {
                        boIsFolder = true;
                        break;
                    }
                }
            }

            return boIsFolder;
        }

        /// <summary>
        /// Each tick of the content timer rebuilds the content XMLs with no client to answer.
        /// </summary>
        private void vfTimerContentTick(object sender, EventArgs e)
        {
            vfCheckOutCBFiles("");
        }

        /// <summary>
        /// Collapses lsSVNInfo to one SVN path per XML name, then writes each XML. A later entry
        /// replaces the stored path unless its path contains the stored one. With "svn/A" stored,
        /// "svn/A/B" is ignored and "svn/C" replaces it.
        /// </summary>
        private void vfGetContentsFromSVN()
        {
            Dictionary<string, string> dicXmlSVNPath = new Dictionary<string, string>();
            foreach (SVNInfo info in lsSVNInfo)
            {
                if (!dicXmlSVNPath.ContainsKey(info.strXMLName))
                {
                    dicXmlSVNPath.Add(info.strXMLName, info.strXMLSVNPath);
                }
                else if (!info.strXMLSVNPath.Contains(dicXmlSVNPath[info.strXMLName]))
                {
                    dicXmlSVNPath[info.strXMLName] = info.strXMLSVNPath;
                }
            }

            foreach (KeyValuePair<string, string> xmlInfo in dicXmlSVNPath)
            {
                vfCreateXmlForTreeview(xmlInfo.Value, xmlInfo.Key);
            }
        }

        /// <summary>
        /// The timer is stopped for the whole rebuild, so no tick can start another one while the
        /// SVN listing runs, and is started again afterwards because exceptions are caught and
        /// logged. lockForUpdateXml holds off others that take the same lock during the rebuild.
        /// </summary>
        public void vfCheckOutCBFiles(string strMsgToClient = "")
        {
            timer_Content.Enabled = false;
            try
            {
                Global.GBV.lockForUpdateXml.Enter();
                vfGetContentsFromSVN();
            }
            catch (Exception ex)
            {
                vfPrintLog("GetContentsFromSVN Ex:" + ex.ToString());
            }
            finally
            {
                Global.GBV.lockForUpdateXml.Exit();
            }
            timer_Content.Enabled = true;
        }

        /// <summary>
        /// Rebuilds the branch named strPartFolder inside an XML already saved and uploads the
        /// result. The first lsSVNInfo entry whose comma-separated strSVNType list contains the
        /// name gives the SVN folder and XML file; without one the method returns before any reply
        /// to the client.
        /// </summary>
        private void vfUpdatePartXML(string strPartFolder, string strMsgToClient = "")
        {
            vfPrintLog("Update xml strPartFolder=" + strPartFolder);
            TreeView treeViewPart = new TreeView();
            treeViewPart.Nodes.Clear();
            TreeNode rootNode = new TreeNode();
            rootNode.Tag = false;
            rootNode.Text = strPartFolder;

            int iInfoIndex = lsSVNInfo.FindIndex(x => x.strSVNType.Split(',').Contains(strPartFolder));
            if (iInfoIndex < 0)
            {
                vfPrintLog("vfUpdatePartXML lsExcelInfo Not Contains Type: " + strPartFolder);
                return;
            }

            string strSVNFolder = lsSVNInfo[iInfoIndex].strXMLSVNPath + "/" + strPartFolder;
            string strXMLName = "\\" + lsSVNInfo[iInfoIndex].strXMLName;
            vfPrintLog("Update xml strSVNFolder=" + strSVNFolder);
            vfPrintLog("Update xml strXMLName=" + strXMLName);

            bool boUploadResult = false;
            mutexUpdateXML.WaitOne();
            try
            {
                // boBreak is false, so a pending boNeedUpdateNewXML does not cut this listing
                // short. The new root has Tag false and is written with File="false".
                vfCreateContentNodes(strSVNFolder, rootNode, false);
                treeViewPart.Nodes.Add(rootNode);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(strShareBaseLocalPath + strXMLName);
                XmlNode varNode = xmlDoc.SelectSingleNode("TreeContents/Var");
                // Only the first two levels under TreeContents/Var are searched for a Var whose
                // Name equals the folder. A match is removed and the rebuilt branch is appended at
                // the end of the same parent, so its position among siblings changes. If nothing
                // matches, the file is saved and uploaded unchanged.
                foreach (XmlNode childNode in varNode.ChildNodes)
                {
                    XmlElement element = (XmlElement)childNode;
                    if (element.GetAttribute("Name") == strPartFolder)
                    {
                        varNode.RemoveChild(childNode);
                        SaveToXml(varNode, treeViewPart.Nodes, xmlDoc);
                        vfPrintLog("Update xml SaveToXml");
                    }
                    else
                    {
                        foreach (XmlNode subNode in childNode.ChildNodes)
                        {
                            element = (XmlElement)subNode;
                            if (element.GetAttribute("Name") == strPartFolder)
                            {
                                childNode.RemoveChild(subNode);
                                SaveToXml(childNode, treeViewPart.Nodes, xmlDoc);
                                vfPrintLog("Update twoNodes xml SaveToXml");
                            }
                        }
                    }
                }

                // Saving and uploading run while mutexUpdateXML is held, the same mutex
                // vfCreateXmlForTreeview takes for its own save and upload.
                xmlDoc.Save(strShareBaseLocalPath + strXMLName);
                // The folder is made when missing (an existing one answers MKD with an error), as
                // vfCreateXmlForTreeview does; the upload decides the result.
                ftp.vbCreateDirectory(strCloudBuildProjectFTPShareBasePath);
                boUploadResult = ftp.File_UpLoad(strShareBaseLocalPath + strXMLName, strCloudBuildProjectFTPShareBasePath + strXMLName);
            }
            catch (Exception ex)
            {
                vfPrintLog("Update xml fail: " + ex.ToString());
                Console.WriteLine(ex.Message);
            }
            finally
            {
                mutexUpdateXML.ReleaseMutex();
                // Clearing the flag here lets the next full rebuild run to its end instead of
                // stopping early.
                boNeedUpdateNewXML = false;
                if (strMsgToClient != "")
                {
                    // Only the fourth field of the reply changes: "00" when the upload succeeded,
                    // a failure text otherwise. No reply goes out when strMsgToClient is empty.
                    string strReply = "IXBENIX,36,01,00,END";
                    if (!boUploadResult)
                    {
                        strReply = "IXBENIX,36,01,RefreshXML Fail!,END";
                    }
                    vfSendMessage(strMsgToClient, strReply);
                }
            }
        }

        /// <summary>
        /// Lists the SVN folder into m_treeViewContent, converts it to a TreeContents document,
        /// applies the Touch reduction for the two Touch XML names, then saves it under
        /// strShareBaseLocalPath and uploads it. The root node is named after the folder when that
        /// name contains "Project" and is otherwise called "Project"; it has Tag true, so only it
        /// is written with File="true".
        /// </summary>
        private void vfCreateXmlForTreeview(string strSVNPath, string XmlFilename)
        {
            vfPrintLog("vfCreateXmlForTreeview : strSVNPath=" + strSVNPath + "\tXmlFilename=" + XmlFilename);
            m_treeViewContent = new TreeView();
            m_treeViewContent.Nodes.Clear();

            string strFolderName = Path.GetFileName(strSVNPath);
            TreeNode rootNode = new TreeNode();
            rootNode.Tag = true;
            rootNode.Text = strFolderName.Contains("Project") ? strFolderName : "Project";

            // The two Touch names are compared without regard to case and use the Touch builder;
            // every other name uses vfCreateContentNodes, which leaves out source and document
            // folders.
            bool boIsTouchXml = XmlFilename.ToUpper().Equals("CloudBuild_Touch.xml".ToUpper()) || XmlFilename.ToUpper().Equals("CloudBuild_TouchDebug.xml".ToUpper());
            if (boIsTouchXml)
            {
                vfCreateTouchContentNodes(strSVNPath, rootNode);
            }
            else
            {
                vfCreateContentNodes(strSVNPath, rootNode, true);
            }

            // When boNeedUpdateNewXML is set during the listing the builders return early, so the
            // half-built tree is dropped and nothing is saved or uploaded.
            if (boNeedUpdateNewXML)
            {
                return;
            }

            m_treeViewContent.Nodes.Add(rootNode);

            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDeclaration);
            XmlNode contentsNode = xmlDoc.CreateElement("TreeContents");
            SaveToXml(contentsNode, m_treeViewContent.Nodes, xmlDoc);
            xmlDoc.AppendChild(contentsNode);

            if (boIsTouchXml)
            {
                // A removal can leave a parent with no children, which the next pass treats as a
                // leaf, so passes repeat until one makes no change.
                bool blHaveChanged = false;
                do
                {
                    blHaveChanged = false;
                    vfAdjustTouchProjectXML(xmlDoc.DocumentElement, ref blHaveChanged);
                } while (blHaveChanged);
            }

            // Saving the file and uploading it are serialized with the partial updates of the
            // same XML. The mutex is taken before the try and released after the catch, so it is
            // released even when making the folder or saving fails.
            mutexUpdateXML.WaitOne();
            try
            {
                if (!Directory.Exists(strShareBaseLocalPath))
                {
                    Directory.CreateDirectory(strShareBaseLocalPath);
                }
                xmlDoc.Save(strShareBaseLocalPath + "\\" + XmlFilename);
                ftp.vbCreateDirectory(strCloudBuildProjectFTPShareBasePath);
                ftp.File_UpLoad(strShareBaseLocalPath + "\\" + XmlFilename, strCloudBuildProjectFTPShareBasePath + "\\" + XmlFilename);
            }
            catch (Exception ex)
            {
                vfPrintLog("Create xml fail: " + ex.ToString());
                Console.WriteLine(ex.Message);
            }
            mutexUpdateXML.ReleaseMutex();
        }

        /// <summary>
        /// Works bottom-up on one Touch XML node. A leaf child named Cmodel marks this node with
        /// CmodelCounts and LayersNumber both 1; any other leaf child is removed. The CmodelCounts
        /// of the children are then summed onto this node, and when the sum is above 1 every child
        /// with LayersNumber 1 is removed. blHaveChanged is set on every removal so the caller runs
        /// another pass.
        /// </summary>
        private void vfAdjustTouchProjectXML(XmlNode xmlNode, ref bool blHaveChanged)
        {
            int iCmodelCounts = 0;
            // i is stepped back after a removal so the node shifted into slot i is not skipped. A
            // CmodelCounts value that is not an integer makes int.Parse throw.
            for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
            {
                if (xmlNode.ChildNodes[i].ChildNodes.Count > 0)
                {
                    vfAdjustTouchProjectXML(xmlNode.ChildNodes[i], ref blHaveChanged);
                }
                else if (xmlNode.ChildNodes[i].Attributes["Name"].Value.Equals("Cmodel"))
                {
                    if (xmlNode.Attributes["CmodelCounts"] == null)
                    {
                        xmlNode.Attributes.Append(CreateAttribute(xmlNode, "CmodelCounts", "1", ""));
                        xmlNode.Attributes.Append(CreateAttribute(xmlNode, "LayersNumber", "1", ""));
                    }
                }
                else
                {
                    xmlNode.RemoveChild(xmlNode.ChildNodes[i]);
                    i--;
                    blHaveChanged = true;
                    continue;
                }

                // The Cmodel leaf itself carries no CmodelCounts, so only children marked by the
                // recursive call or by earlier passes add to the sum.
                if (xmlNode.ChildNodes[i].Attributes["CmodelCounts"] != null)
                {
                    iCmodelCounts += int.Parse(xmlNode.ChildNodes[i].Attributes["CmodelCounts"].Value);
                }
            }

            // A folder holding two project nodes that each carry CmodelCounts 1 and LayersNumber 1
            // gets CmodelCounts 2, and both project nodes are then removed because their
            // LayersNumber is 1.
            if (iCmodelCounts > 0)
            {
                if (xmlNode.Attributes["CmodelCounts"] == null)
                {
                    xmlNode.Attributes.Append(CreateAttribute(xmlNode, "CmodelCounts", iCmodelCounts.ToString(), ""));
                }
                else
                {
                    xmlNode.Attributes["CmodelCounts"].Value = iCmodelCounts.ToString();
                }

                if (xmlNode.Attributes["Name"] != null && xmlNode.Attributes["Name"].Value == "WELVINO_7807G_6p217")
                {
                    Console.WriteLine(xmlNode.Attributes["CmodelCounts"].Value);
                }

                if (iCmodelCounts > 1)
                {
                    for (int j = 0; j < xmlNode.ChildNodes.Count; j++)
                    {
                        if (xmlNode.ChildNodes[j].Attributes["LayersNumber"] != null && int.Parse(xmlNode.ChildNodes[j].Attributes["LayersNumber"].Value) == 1)
                        {
                            xmlNode.RemoveChild(xmlNode.ChildNodes[j]);
                            blHaveChanged = true;
                            j--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the tree for the Touch XMLs from folders under Touch_Project/HQ or
        /// Touch_Project/SZ_SH, leaving out INFO and entries with an empty Path. A folder whose
        /// listing includes Cmodel, TDDI or Tool is treated as a code folder: it gets at most one
        /// Cmodel child and is not searched deeper. Other folders are added and listed in turn, and
        /// DoEvents keeps the form responsive during the recursive listing.
        /// </summary>
        private void vfCreateTouchContentNodes(string strPath, TreeNode rootNode)
        {
            System.Windows.Forms.Application.DoEvents();
            bool boList = false;
            using (AutoLoginSvnClient client = new AutoLoginSvnClient("", ""))
            {
                Collection<SvnListEventArgs> list;
                boList = client.GetList(strPath, out list);
                if (boList)
                {
                    // Counted before any node is added, because a single code folder anywhere in
                    // the listing changes how every other entry is treated.
                    int iCodeFolderCount = 0;
                    foreach (SvnListEventArgs l in list)
                    {
                        if (boNeedUpdateNewXML)
                        {
                            return;
                        }
                        if (l.Path.ToUpper().Equals("CMODEL") || l.Path.ToUpper().Equals("TDDI") || l.Path.ToUpper().Equals("TOOL"))
                        {
                            iCodeFolderCount++;
                        }
                    }

                    foreach (SvnListEventArgs l in list)
                    {
                        if (boNeedUpdateNewXML)
                        {
                            return;
                        }
                        if (l.Path != "" && l.Entry.NodeKind == SvnNodeKind.Directory)
                        {
                            if (l.Uri.LocalPath.Contains("Touch_Project/HQ") || l.Uri.LocalPath.Contains("Touch_Project/SZ_SH"))
                            {
                                if (!l.Path.ToUpper().Equals("INFO"))
                                {
                                    // Once a code folder is counted, only a CMODEL entry is kept;
                                    // it is added as a leaf and the method returns, so the entries
                                    // after it are never looked at.
                                    if (iCodeFolderCount > 0)
                                    {
                                        if (!l.Path.ToUpper().Equals("CMODEL"))
                                        {
                                            continue;
                                        }
                                        TreeNode cmodelNode = new TreeNode();
                                        cmodelNode.Text = l.Path;
                                        cmodelNode.Tag = false;
                                        rootNode.Nodes.Add(cmodelNode);
                                        return;
                                    }

                                    TreeNode childNode = new TreeNode();
                                    childNode.Text = l.Path;
                                    childNode.Tag = false;
                                    rootNode.Nodes.Add(childNode);
                                    vfCreateTouchContentNodes(l.Uri.OriginalString, childNode);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively mirrors an SVN folder into TreeNodes with Tag false, leaving out the names
        /// in the list below without regard to case and any name the extension pattern matches.
        /// Entries are not checked for being folders, so files that pass the filter become nodes
        /// too. With boBreak true, a set boNeedUpdateNewXML stops the listing at the next entry and
        /// leaves the tree partly built.
        /// </summary>
        private void vfCreateContentNodes(string strPath, TreeNode rootNode, bool boBreak = true)
        {
            bool boList = false;
            using (AutoLoginSvnClient client = new AutoLoginSvnClient("", ""))
            {
                Collection<SvnListEventArgs> list;
                boList = client.GetList(strPath, out list);
                if (boList)
                {
                    foreach (SvnListEventArgs l in list)
                    {
                        if (boNeedUpdateNewXML && boBreak)
                        {
                            return;
                        }

                        string strName = l.Path.ToUpper();
                        // The pattern is case-sensitive and its dot matches any character, so
                        // "Spec.pdf" is left out while "SPEC.PDF" is kept; ".xls" also catches
                        // ".xlsx".
                        if (l.Path != ""
                            && strName != "NG"
                            && strName != "SW"
                            && strName != "HISTORYBUILDINFO"
                            && strName != "DUMP"
                            && strName != "HEX"
                            && strName != "TRUNK_9881H"
                            && strName != "INFO"
                            && strName != "DOCUMENT"
                            && strName != "INITIAL CODE"
                            && strName != "README.TXT"
                            && strName != "GIPTIMING FILE"
                            && strName != "CMODEL"
                            && strName != "TDDI"
                            && strName != "TOOL"
                            && !Regex.Match(l.Path, "(.pdf)|(.xlsx)|(.xls)").Success)
                        {
                            TreeNode childNode = new TreeNode();
                            childNode.Text = l.Path;
                            childNode.Tag = false;
                            rootNode.Nodes.Add(childNode);
                            vfCreateContentNodes(l.Uri.OriginalString, childNode, boBreak);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes each TreeNode as a Var element with its Text in Name and File set to "true" or
        /// "false" from its Tag, then repeats for the child nodes under the new element. Every
        /// node's Tag must hold a bool, or the cast throws.
        /// </summary>
        private void SaveToXml(XmlNode xmlNode, TreeNodeCollection treeNodes, XmlDocument xmlDoc)
        {
            foreach (TreeNode treeNode in treeNodes)
            {
                XmlNode varNode = xmlDoc.CreateElement("Var");
                varNode.Attributes.Append(CreateAttribute(varNode, "Name", treeNode.Text, ""));
                if ((bool)treeNode.Tag)
                {
                    varNode.Attributes.Append(CreateAttribute(varNode, "File", "true", ""));
                }
                else
                {
                    varNode.Attributes.Append(CreateAttribute(varNode, "File", "false", ""));
                }
                xmlNode.AppendChild(varNode);

                if (treeNode.Nodes.Count > 0)
                {
                    SaveToXml(varNode, treeNode.Nodes, xmlDoc);
                }
            }
        }

        /// <summary>
        /// 解壓縮套件檔案
        /// </summary>
        /// <param name="targetFolder">般出去的目錄</param>
        /// <param name="pkgFile">原始檔案</param>
        public void ExtractPackage(string targetFolder, string pkgFile)
        {
            // Writes every part of the package to the path its part URI names below targetFolder,
            // creating folders as needed and overwriting existing files. Part names are unescaped,
            // so "%20" in a URI becomes a space in the file name.
            using (Package package = Package.Open(pkgFile, FileMode.Open))
            {
                foreach (PackagePart part in package.GetParts())
                {
                    string strPartPath = Uri.UnescapeDataString(part.Uri.ToString().TrimStart('/'));
                    string strTargetFile = Path.Combine(targetFolder, strPartPath);
                    // A part whose resolved path leaves targetFolder, for example through "..", is
                    // logged and skipped rather than written.
                    if (!vbIsPathInsideFolder(targetFolder, strTargetFile))
                    {
                        vfPrintLog("ExtractPackage skip part outside target folder: " + strPartPath);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(strTargetFile));
                    using (FileStream fs = new FileStream(strTargetFile, FileMode.Create))
                    {
                        part.GetStream().CopyTo(fs);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves both paths to full form and tests whether the second starts with the first plus
        /// a separator, ignoring case. The added separator keeps "C:\Work2\a.csv" from counting as
        /// inside "C:\Work". An empty base stands for the current directory.
        /// </summary>
        private static bool vbIsPathInsideFolder(string strBaseFolder, string strPath)
        {
            string strFullBase = Path.GetFullPath(string.IsNullOrEmpty(strBaseFolder) ? "." : strBaseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string strFullPath = Path.GetFullPath(strPath);
            return strFullPath.StartsWith(strFullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unpacks SourceCode\AutoTuning\AutoTuningLog.zip in place and, when it carries
        /// AutoTuning\zipInfo.ini, copies each extracted CSV to the folder the ini gives for it
        /// under strLocalAutoTuning. The extracted AutoTuning folder is then deleted, and the zip
        /// too unless boAutoTunigForCustomer is set. A missing zip means nothing to do and gives
        /// true; a destination outside the work folder, a missing destination folder or a failed
        /// zip delete gives false.
        /// </summary>
        private bool vbExtractLogToFTP(string strLocalAutoTuning)
        {
            string strZipPath = strLocalAutoTuning + "\\SourceCode\\AutoTuning\\AutoTuningLog.zip";
            string strExtractPath = strLocalAutoTuning + "\\SourceCode\\AutoTuning";
            string strZipInfoPath = strLocalAutoTuning + "\\SourceCode\\AutoTuning\\AutoTuning\\zipInfo.ini";

            if (File.Exists(strZipPath))
            {
                ExtractPackage(strExtractPath, strZipPath);
                if (File.Exists(strZipInfoPath))
                {
                    string[] csvFiles = Directory.GetFiles(strLocalAutoTuning + "\\SourceCode\\AutoTuning\\AutoTuning", "*.csv");
                    foreach (string csvFile in csvFiles)
                    {
                        // The FileInfo section maps each CSV file name to a destination folder; an
                        // absent key reads as empty.
                        string strDestPath = Global.Tool.IniReadValue("FileInfo", Path.GetFileName(csvFile), "", 255, strZipInfoPath);
                        // Everything before the last "SourceCode" in the ini value is cut off and
                        // the rest is placed under strLocalAutoTuning. For
                        // "D:\Build\SourceCode\TDDI\" and "a.csv" the destination is
                        // strLocalAutoTuning + "\SourceCode\TDDI\a.csv". The value must end with a
                        // separator since the file name is appended directly, and a value without
                        // "SourceCode" makes Substring throw, which this method does not catch.
                        strDestPath = strLocalAutoTuning + "\\" + strDestPath.Replace(strDestPath.Substring(0, strDestPath.LastIndexOf("SourceCode")), "") + Path.GetFileName(csvFile);
                        vfPrintLog(csvFile + "==" + strDestPath + "\n");
                        if (!vbIsPathInsideFolder(strLocalAutoTuning, strDestPath))
                        {
                            return false;
                        }
                        // Destination folders are not created here; a missing one stops the
                        // copying and returns false with the extracted folder left in place.
                        if (!Directory.Exists(Path.GetDirectoryName(strDestPath)))
                        {
                            return false;
                        }
                        File.Copy(csvFile, strDestPath, true);
                    }

                    // A failed delete of the extracted folder is only logged and does not change
                    // the result.
                    try
                    {
                        Directory.Delete(strLocalAutoTuning + "\\SourceCode\\AutoTuning\\AutoTuning", true);
                    }
                    catch (Exception ex)
                    {
                        vfPrintLog("In vbExtractLogToFTP, Delete autotuning folder fail, " + ex.ToString());
                    }
                }

                if (!boAutoTunigForCustomer && !Global.Tool.vbDeleteFiles(strZipPath))
                {
                    vfPrintLog("Delete file fail = " + strZipPath);
                    return false;
                }
            }
            return true;
        }
    }
}
