/*
 * Runs one cloud firmware build request. vbBuildFW fetches the request data, reads the request INI
 * and updates the SVN source, then copies the code base into a work folder, rewrites its config
 * headers and hands the tree to vbGitBuildCodeFlow. That flow pushes the tree for a CI build,
 * copies the resulting hex folder back and commits to SVN; vfGitFinish then mails the outcome and
 * ends the task. The methods share request state through form fields such as strChip, strDDIMode,
 * strProjectFolderName, strBISTMode and strFWVersion, so vbBuildFW must set them before
 * vfSetProduct_selH and vfGitFinish read them. vbSetAndesBuild is a separate path that picks a
 * toolchain by IC type, adjusts a makefile and starts make in a monitored process.
 */
using CenterControlDll;
using Global;
using Microsoft.Win32;
using Newtonsoft.Json;
using SharpSvn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TCPServer
{
	public partial class m_fmServer : Form
	{
		/// <summary>
		/// Returns false when the FTP step, a template copy, the IC product folder lookup, the
		/// template match or a header copy fails. On each failure except the FTP step it fills
		/// strFailMailBody with an HTML body; vbDownloadFTPData fills it itself through the same
		/// ref. Once the headers are prepared and vbGitBuildCodeFlow has run it returns true, and
		/// the build's pass or fail is reported by vfGitFinish rather than through this return
		/// value.
		/// </summary>
		private bool vbBuildFW(bool boDownloadFromFTP, ref string strFailMailBody)
		{
			bool result = false;
			// Per-request flags are reset here because the form instance handles one request after
			// another.
			boExistReadMe = false;
			boFirstFail = true;
			inFWAutoBuildCount = 1;
			vfUpdateTextAssign("", m_rtbCommand, true);
			vfUpdateTextAppend("Build FW Flow Start\n", m_rtbLog, true);
			// The shared request fields are cleared before the FTP step, so an early return leaves
			// no values from a previous request in them.
			strProjectFolderName = "";
			strFileType = "";
			strChip = "";
			strInterface = "";
			strDDIMode = "";
			strGlassFactory = "";
			strGlassFactoryASCII = "";
			strGlassSize = "";
			strNotchType = "";
			strSVNType = "";
			strGlassModel = "";
			strDesignHouse = "";
			strDesignHouseASCII = "";
			strModuleFactory = "";
			strModuleFactoryASCII = "";
			strBrandName = "";
			strBrandNameASCII = "";
			strBrandNameShow = "";
			strItem = "";
			strBISTMode = "";
			boBISTModeON = false;
			strApplicant = "";
			strUserName = "";
			string EnableHostDownload = "";
			string COMMUNICATE_INTERFACE_SEL = "";
			string FWver_Customer = "";
			string FWver_Module = "";
			string GlassASCII = "";
			string ModuleASCII = "";
			string TerminalASCII = "";
			string EnableGIPSleepMode = "";
			string FWver_Release = "";
			string FWver_Test = "";
			string MPVer_Release = "";
			string MPVer_Test = "";
			strProjectPathSVN = "";
			strProjectPathConfig = "";
			// Nothing below runs when the download fails, so strIniInfoPath and the upload folder
			// are only read after a successful fetch.
			if (!this.vbDownloadFTPData(boDownloadFromFTP, ref strFailMailBody))
			{
				return false;
			}
			vfUpdateTextAppend("Parse Information From Files\n", m_rtbLog, true);
			// The third argument acts as the fallback for a missing key: FileType falls back to
			// "hex", and further down BrandNameShow falls back to strBrandName and UserName to
			// strApplicant.
			strFileType = vsIniReadValue("FW Parameter", "FileType", "hex", 256, strIniInfoPath);
			EnableHostDownload = vsIniReadValue("FW Parameter", "EnableHostDownload", "OFF", 256, strIniInfoPath);
			COMMUNICATE_INTERFACE_SEL = vsIniReadValue("FW Parameter", "COMMUNICATE_INTERFACE_SEL", "", 256, strIniInfoPath);
			FWver_Customer = vsIniReadValue("FW Parameter", "FWVerCustomer", "0", 256, strIniInfoPath);
			FWver_Module = vsIniReadValue("FW Parameter", "FWVerModule", "0", 256, strIniInfoPath);
			GlassASCII = vsIniReadValue("FW Parameter", "GlassASCII", "GLASS_NONE_ASCII", 30, strIniInfoPath);
			ModuleASCII = vsIniReadValue("FW Parameter", "ModuleASCII", "MDL_NONE_ASCII", 30, strIniInfoPath);
			TerminalASCII = vsIniReadValue("FW Parameter", "TerminalASCII", "TERMINAL_OTHER_ASCII", 30, strIniInfoPath);
			EnableGIPSleepMode = vsIniReadValue("FW Parameter", "EnableGIPSleepModeSetting", "OFF", 256, strIniInfoPath);
			strBISTMode = vsIniReadValue("FW Parameter", "BISTMode", "OFF", 256, strIniInfoPath);
			vsIniReadValue("FW Parameter", "AutoBuild", "ON", 256, strIniInfoPath);
			FWver_Release = vsIniReadValue("FW Parameter", "FWVerRelease", "1", 256, strIniInfoPath);
			FWver_Test = vsIniReadValue("FW Parameter", "FWVerTest", "0", 256, strIniInfoPath);
			MPVer_Release = vsIniReadValue("FW Parameter", "MPVerRelease", "1", 256, strIniInfoPath);
			MPVer_Test = vsIniReadValue("FW Parameter", "MPVerTest", "0", 256, strIniInfoPath);
			string strRealChip = vsIniReadValue("Chip Parameter", "Chip", "", 256, strIniInfoPath);
			// strRealChip keeps the chip name as written in the request and strChip holds the
			// mapped type. The 90Hz switch and the ICFWVerTable lookup below key on strRealChip,
			// and the folder and header names key on strChip.
			strChip = vsGetNewICType(strRealChip);
			vfPrintLog("RealChip=" + strRealChip + "ModifyChip=" + strChip);
			// BIST stays ON only for a mapped chip containing "9881H" or equal to "7807G". Any
			// other chip has strBISTMode forced to "OFF", so the module_config.h edit and the mail
			// attachment choice in vfGitFinish both see OFF for it.
			if (strBISTMode.Equals("ON"))
			{
				if (strChip.Contains("9881H") || strChip.Equals("7807G"))
				{
					boBISTModeON = true;
				}
				else
				{
					strBISTMode = "OFF";
				}
			}
			vfPrintLog("strBISTMode=" + strBISTMode);
			vfPrintLog("boBISTModeON=" + boBISTModeON.ToString());
			strInterface = vsIniReadValue("Chip Parameter", "Interface", "", 256, strIniInfoPath);
			strDDIMode = vsIniReadValue("Chip Parameter", "DDIMode", "", 256, strIniInfoPath);
			strGlassFactory = vsIniReadValue("Chip Parameter", "GlassFactory", "", 256, strIniInfoPath);
			strGlassFactoryASCII = vsIniReadValue("Chip Parameter", "GlassFactoryASCII", "", 256, strIniInfoPath);
			strGlassSize = vsIniReadValue("Chip Parameter", "GlassSize", "", 256, strIniInfoPath);
			strNotchType = vsIniReadValue("Chip Parameter", "NotchType", "", 256, strIniInfoPath);
			strSVNType = vsIniReadValue("SVN Parameter", "SVNType", "", 256, strIniInfoPath);
			strGlassModel = vsIniReadValue("SVN Parameter", "GlassModel", "", 256, strIniInfoPath);
			string strProjectName = vsIniReadValue("SVN Parameter", "ProjectName", "PRODUCT", 256, strIniInfoPath);
			strDesignHouse = vsIniReadValue("SVN Parameter", "DesignHouse", "", 256, strIniInfoPath);
			strDesignHouseASCII = vsIniReadValue("SVN Parameter", "DesignHouseASCII", "", 256, strIniInfoPath);
			strModuleFactory = vsIniReadValue("SVN Parameter", "ModuleFactory", "", 256, strIniInfoPath);
			strModuleFactoryASCII = vsIniReadValue("SVN Parameter", "ModuleFactoryASCII", "", 256, strIniInfoPath);
			strBrandName = vsIniReadValue("SVN Parameter", "BrandName", "", 256, strIniInfoPath);
			strBrandNameASCII = vsIniReadValue("SVN Parameter", "BrandNameASCII", "", 256, strIniInfoPath);
			strBrandNameShow = vsIniReadValue("SVN Parameter", "BrandNameShow", strBrandName, 200, strIniInfoPath);
			strApplicant = vsIniReadValue("User Parameter", "Applicant", "", 256, strIniInfoPath);
			// UserName is read with Applicant as its fallback, and the result is then resolved
			// once more by Global.UserName.vsGetUserName from both values.
			strUserName = vsIniReadValue("User Parameter", "UserName", strApplicant, 50, strIniInfoPath);
			strAdditionalInfo = vsIniReadValue("User Parameter", "AdditionalInfo", "", 1024, strIniInfoPath);
			strUserName = Global.UserName.vsGetUserName(strApplicant, strUserName);
			// strItem is ProjectName with every double quote removed, for example "\"ABC\""
			// becomes "ABC".
			strItem = strProjectName.Replace("\"", "");
			// SVNType "Others" replaces whatever ProjectName gave, but only in strItem. The quoted
			// PRODUCT_NAME define further down still uses strProjectName.
			if (strSVNType == "Others")
			{
				strItem = "Built-InTest";
			}
			// When the upload folder is absent, lsstrUploadFiles is not assigned here and keeps
			// whatever value it already held.
			if (Directory.Exists(strUploadFilesFolderPath))
			{
				lsstrUploadFiles = vlsstrGetINISection("UploadFiles", strUploadFilesFolderPath + "\\UploadFiles.ini");
			}
			vfUpdateTextAppend("Update SVN Revision\n", m_rtbLog, true);
			// The version is looked up by the raw chip name, with the current strFWVersion as the
			// fallback when the chip has no entry. The lookup repeats after vbUpdateSVNFW, so
			// pathSVN and the work paths use the table value as it stands after that update.
			strFWVersion = Tool.IniReadValue("ICFWVerTable", strRealChip, strFWVersion, 1024, strSeverBuildDataINIPath);
			this.vbUpdateSVNFW(true);
			strFWVersion = Tool.IniReadValue("ICFWVerTable", strRealChip, strFWVersion, 1024, strSeverBuildDataINIPath);
			string pathSVN = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H";
			strFWCoreVersion = this.vsGetFWCoreVersion("", false, false);
			strFWRevision = this.vsGetPathRevision(pathSVN);
			vfUpdateTextAppend("Copy Template Folder to Work Folder\n", m_rtbLog, true);
			string strWorkCodePath = strWorkFolderPath + strReleaseCodeStartName + strFWVersion;
			string strSVNCodePath = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion;
			try
			{
				// Any earlier work copy is deleted before the copy, so files from a previous
				// request cannot remain in the tree that gets built.
				if (Directory.Exists(strWorkCodePath))
				{
					Tool.DeleteDirectory(strWorkCodePath);
				}
				Directory.CreateDirectory(strWorkCodePath + "\\Trunk_9881H");
				this.vfCopy(strSVNCodePath + "\\Trunk_9881H", strWorkCodePath + "\\Trunk_9881H", ".svn");
			}
			catch (Exception ex)
			{
				vfPrintLog(ex.ToString());
				this.vfUpdateTextAppend("Copy Template SVN to Work Folder Fail\n\n", m_rtbLog, true);
				strFailMailBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：Copy Template SVN to Work Folder Fail</p>";
				result = false;
				return result;
			}
			vfUpdateTextAppend("Set Project Name\n", m_rtbLog, true);
			// Example: chip "C1", DDIMode "D1", glass ASCII "G1", size "S1" and notch "N1" give
			// the define "PRODUCT_TEMPLATE_C1_D1_G1_S1_N1" and the folder
			// "TEMPLATE_C1_D1_G1_S1_N1". The notch is appended after the upper-casing, so it keeps
			// its own case in the define, while the folder name is upper-cased as a whole.
			strProjectFolderName = "Template_" + strChip + "_" + strDDIMode + "_" + strGlassFactoryASCII + "_" + strGlassSize;
			string strProductSelDef;
			// An empty notch type or "NONE" adds no suffix to either name.
			if (strNotchType != "" && strNotchType != "NONE")
			{
				strProductSelDef = "PRODUCT_" + strProjectFolderName.ToUpper() + "_" + strNotchType;
				strProjectFolderName = strProjectFolderName + "_" + strNotchType;
			}
			else
			{
				strProductSelDef = "PRODUCT_" + strProjectFolderName.ToUpper();
			}
			strProjectFolderName = strProjectFolderName.ToUpper();
			vfUpdateTextAppend("Set Parse Folder Path\n", m_rtbLog, true);
			// strProjectPathSVN points into the work copy, not the SVN checkout; the chosen
			// template is copied there further down, and the header edits below apply to it.
			strProjectPathSVN = strWorkCodePath + "\\Trunk_9881H\\TDDI\\FW\\Product\\" + strChip + "\\" + strProjectFolderName;
			strProjectPathConfig = strWorkCodePath + "\\Trunk_9881H\\TDDI\\FW\\Product\\common";
			vfUpdateTextAppend("Parse common_config.h\n", m_rtbLog, true);
			string strCommonConfigPath = strProjectPathConfig + "\\common_config.h";
			// Carriage returns are stripped so the split on "\n" yields clean lines;
			// File.WriteAllLines then writes them back with the platform line ending. An empty
			// file is left untouched.
			string strCommonConfig = File.ReadAllText(strCommonConfigPath, encoding);
			strCommonConfig = strCommonConfig.Replace("\r", "");
			if (strCommonConfig != "")
			{
				string[] strLines = Regex.Split(strCommonConfig, "\n");
				for (int i = 0; i < strLines.Length; i++)
				{
					// Only the two exact chip names change the 90Hz switch; for any other chip the
					// line stays as it is in the template.
					if (strLines[i].Contains("#define ENABLE_SUPPORT_90HZ"))
					{
						if (strRealChip.Equals("9881H"))
						{
							strLines[i] = this.vsChangeParameter(strLines[i], "OFF");
						}
						else if (strRealChip.Equals("9881H-09-90Hz"))
						{
							strLines[i] = this.vsChangeParameter(strLines[i], "ON");
						}
					}
				}
				File.WriteAllLines(strCommonConfigPath, strLines);
			}
			vfUpdateTextAppend("Parse product_sel.h\n", m_rtbLog, true);
			// product_sel.h is always rewritten, and the agent variant only when that file exists
			// in the common folder.
			this.vfSetProduct_selH(strProductSelDef, strProjectPathConfig + "\\product_sel.h");
			if (File.Exists(strProjectPathConfig + "\\product_sel_agent.h"))
			{
				vfUpdateTextAppend("Parse product_sel_agent.h\n", m_rtbLog, true);
				this.vfSetProduct_selH(strProductSelDef, strProjectPathConfig + "\\product_sel_agent.h");
			}
			string strFinalTemplatePath = "";
			// The template is searched in the SVN checkout rather than the work copy, because the
			// work copy's Product folders are deleted further down before the template is copied
			// in.
			string strICProductFolderPath = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H\\TDDI\\FW\\Product\\" + strChip;
			bool boTemplateFound = false;
			if (!Directory.Exists(strICProductFolderPath))
			{
				this.vfUpdateTextAppend(string.Format("FWCode Not Exists ICProduct Folder : {0}\n\n", strICProductFolderPath), m_rtbLog, true);
				strFailMailBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message："
					+ string.Format("FWCode Not Exists ICProduct Folder : {0}\n\n", "\\Trunk_9881H\\TDDI\\FW\\Product\\" + strChip) + "</p>";
				result = false;
			}
			else
			{
				// The search matches against the full path, ignoring case. The first pass prefers
				// a folder containing both DDIMode and "AGENT"; the second takes the first folder
				// containing DDIMode. An empty DDIMode matches the first folder listed, and which
				// folder comes first depends on the order Directory.GetDirectories returns.
				string[] directories = Directory.GetDirectories(strICProductFolderPath);
				for (int j = 0; j < directories.Length; j++)
				{
					string strFolder = directories[j];
					if (strFolder.ToUpper().Contains(strDDIMode.ToUpper()) && strFolder.ToUpper().Contains("AGENT"))
					{
						strFinalTemplatePath = strFolder;
						boTemplateFound = true;
						break;
					}
				}
				if (!boTemplateFound)
				{
					for (int j = 0; j < directories.Length; j++)
					{
						string strFolder = directories[j];
						if (strFolder.ToUpper().Contains(strDDIMode.ToUpper()))
						{
							strFinalTemplatePath = strFolder;
							boTemplateFound = true;
							break;
						}
					}
				}
				if (!boTemplateFound)
				{
					this.vfUpdateTextAppend(string.Format("FWCode Not Exists ICProduct Folder : {0}\n\n", strICProductFolderPath), m_rtbLog, true);
					strFailMailBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：Server不支援 "
						+ strChip + "+" + strDDIMode + " 的編譯組合 !</p>";
					result = false;
				}
				else
				{
					// boTemplateFound is true here only when strFinalTemplatePath was already set, so
					// this second search never changes the result.
					if (strFinalTemplatePath == "")
					{
						for (int j = 0; j < directories.Length; j++)
						{
							string strFolder = directories[j];
							if (strFolder.ToUpper().Contains(strDDIMode.ToUpper()))
							{
								strFinalTemplatePath = strFolder;
								break;
							}
						}
					}
					vfPrintLog("strFinalTemplatePath=" + strFinalTemplatePath + "\n strTempFolderPath=" + m_fmServer.strTempFolderPath);
					// The template is staged in strTempFolderPath so it is held outside the work
					// Product tree while that tree is cleared below.
					if (Directory.Exists(m_fmServer.strTempFolderPath))
					{
						Directory.Delete(m_fmServer.strTempFolderPath, true);
					}
					Directory.CreateDirectory(m_fmServer.strTempFolderPath);
					this.vfCopy(strFinalTemplatePath, m_fmServer.strTempFolderPath, ".svn");
					Thread.Sleep(10);
					// Every Product subfolder except "common" and "vender" (compared ignoring
					// case) is removed, so only the project folder copied in next remains. The
					// last path segment is taken by splitting on both slash kinds. A failed delete
					// is logged and the loop goes on.
					string[] strWorkProductFolders = Directory.GetDirectories(strWorkFolderPath + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H\\TDDI\\FW\\Product", "*", SearchOption.TopDirectoryOnly);
					for (int k = 0; k < strWorkProductFolders.Length; k++)
					{
						string[] strNameParts = Regex.Split(strWorkProductFolders[k], "[\\\\/]");
						string strFolderName = strNameParts[strNameParts.Length - 1];
						if (!strFolderName.ToLower().Equals("common") && !strFolderName.ToLower().Equals("vender") && Directory.Exists(strWorkProductFolders[k]))
						{
							try
							{
								Directory.Delete(strWorkProductFolders[k], true);
							}
							catch (Exception ex)
							{
								vfPrintLog(ex.ToString());
								this.vfUpdateTextAppend("Delete " + strWorkProductFolders[k] + " Fail\n\n", m_rtbLog, true);
							}
						}
					}
					// The chip folder is recreated because the loop above removed it along with
					// the other product folders.
					Directory.CreateDirectory(strWorkFolderPath + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H\\TDDI\\FW\\Product\\" + strChip);
					vfPrintLog("strTempFolderPath=" + m_fmServer.strTempFolderPath + "\n strProjectPathSVN=" + strProjectPathSVN);
					this.vfCopy(m_fmServer.strTempFolderPath, strProjectPathSVN, ".svn");
					Thread.Sleep(10);
					vfUpdateTextAppend("Parse module_config_common.h\n", m_rtbLog, true);
					string strModuleConfigCommonPath = strProjectPathSVN + "\\module_config_common.h";
					// Each line gets at most one change, chosen by the first key in this else-if
					// chain that the line contains. Contains also matches longer names that begin
					// with a key. Lines that match no key stay as in the template.
					string strModuleConfigCommon = File.ReadAllText(strModuleConfigCommonPath, encoding);
					strModuleConfigCommon = strModuleConfigCommon.Replace("\r", "");
					if (strModuleConfigCommon != "")
					{
						string[] strLines = Regex.Split(strModuleConfigCommon, "\n");
						for (int i = 0; i < strLines.Length; i++)
						{
							if (strLines[i].Contains("#define ENABLE_HOST_DOWNLOAD"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], EnableHostDownload);
							}
							else if (strLines[i].Contains("#define COMMUNICATE_INTERFACE_SEL"))
							{
								// The interface selector changes only for HidOverI2C requests with
								// a non-empty value; otherwise the template's value stays.
								if (strInterface == "HidOverI2C" && COMMUNICATE_INTERFACE_SEL != "")
								{
									strLines[i] = this.vsChangeParameter(strLines[i], COMMUNICATE_INTERFACE_SEL);
								}
							}
							else if (strLines[i].Contains("#define FW_VER_CUSTMOER"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], FWver_Customer);
							}
							else if (strLines[i].Contains("#define FW_VER_MODULE"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], FWver_Module);
							}
							else if (strLines[i].Contains("#define PRODUCT_NAME"))
							{
								// PRODUCT_NAME takes at most 8 characters of the raw ProjectName,
								// wrapped in quotes. Example: "ABCDEFGHIJ" becomes "\"ABCDEFGH\"".
								// strProjectName is restored afterwards so a second matching line gets
								// the same value.
								string strProjectNameKept = strProjectName;
								if (strProjectName.Length > 8)
								{
									strProjectName = strProjectName.Substring(0, 8);
								}
								strProjectName = strProjectName.Insert(0, "\"");
								strProjectName = strProjectName.Insert(strProjectName.Length, "\"");
								strLines[i] = this.vsChangeParameter(strLines[i], strProjectName);
								strProjectName = strProjectNameKept;
							}
							else if (strLines[i].Contains("#define GLASS_ASCII"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], GlassASCII);
							}
							else if (strLines[i].Contains("#define MODULE_ASCII"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], ModuleASCII);
							}
							else if (strLines[i].Contains("#define TERMINAL_ASCII"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], TerminalASCII);
							}
							else if (strLines[i].Contains("#define FW_VER_RELEASE"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], FWver_Release);
							}
							else if (strLines[i].Contains("#define FW_VER_TEST"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], FWver_Test);
							}
							else if (strLines[i].Contains("#define MP_VER_RELEASE"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], MPVer_Release);
							}
							else if (strLines[i].Contains("#define MP_VER_TEST"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], MPVer_Test);
							}
							else if (strLines[i].Contains("#define ENABLE_GIP_SLEEP_MODE_SETTING"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], EnableGIPSleepMode);
							}
						}
						File.WriteAllLines(strModuleConfigCommonPath, strLines);
					}
					string path = strProjectPathSVN + "\\parameter_linearity.h";
					// NOTCH_TYPE in parameter_linearity.h gets the fixed value OTHER whatever
					// strNotchType holds; the notch type only shapes the folder and define names.
					this.ModifyFileByInsert(path, "#define NOTCH_TYPE", "#define NOTCH_TYPE                              ( OTHER )");
					vfUpdateTextAppend("Parse module_config.h\n", m_rtbLog, true);
					string strModuleConfigPath = strProjectPathSVN + "\\module_config.h";
					string strModuleConfig = File.ReadAllText(strModuleConfigPath, encoding);
					strModuleConfig = strModuleConfig.Replace("\r", "");
					if (strModuleConfig != "")
					{
						string[] strLines = Regex.Split(strModuleConfig, "\n");
						for (int i = 0; i < strLines.Length; i++)
						{
							// FAKE_POINT_DYNAMIC_REPORT_RATE is set ON for every chip except the
							// five listed, which keep the template's value.
							if (!strChip.Equals("7807S") && !strChip.Equals("7807V") && !strChip.Equals("7806S") && !strChip.Equals("7807Y") && !strChip.Equals("7807W") && strLines[i].Contains("#define FAKE_POINT_DYNAMIC_REPORT_RATE"))
							{
								strLines[i] = this.vsChangeParameter(strLines[i], "ON");
							}
							// The same chips as the BIST check at the start and the BIST hex mail.
							if (strChip.Contains("9881H") || strChip.Equals("7807G"))
							{
								if (strBISTMode.Equals("ON") && strLines[i].Contains("#define ENABLE_BIST_MODE_COMPATIBLE"))
								{
									strLines[i] = this.vsChangeParameter(strLines[i], strBISTMode);
									this.vfUpdateTextAppend("ENABLE_BIST_MODE =ON\n", m_rtbLog, true);
								}
							}
						}
						File.WriteAllLines(strModuleConfigPath, strLines);
					}
					this.vfUpdateTextAppend("Copy MappingGen Files\n", m_rtbLog, true);
					string[] files;
					try
					{
						// Every .h file in the MappingGen folder is copied over the template file
						// of the same name. A missing folder makes Directory.GetFiles throw, which
						// the catch turns into a failure mail body.
						files = Directory.GetFiles(strMappingGenFolderPath, "*.h");
						for (int i = 0; i < files.Length; i++)
						{
							FileInfo fileInfo = new FileInfo(files[i]);
							File.Copy(files[i], strProjectPathSVN + "\\" + fileInfo.Name, true);
						}
					}
					catch (Exception ex)
					{
						vfPrintLog(ex.ToString());
						this.vfUpdateTextAppend("Copy MappingGen Files Fail\n\n", m_rtbLog, true);
						strFailMailBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：Copy MappingGen Files Fail</p>";
						result = false;
						return result;
					}
					// With boSkipGIP set, the template's own GipTiming headers are kept unchanged.
					if (boSkipGIP)
					{
						vfUpdateTextAppend("Skip GipTiming File\n", m_rtbLog, true);
					}
					else
					{
						vfUpdateTextAppend("Copy GipTiming File\n", m_rtbLog, true);
						try
						{
							files = Directory.GetFiles(strGipTimingFolderPath, "*.h");
							for (int i = 0; i < files.Length; i++)
							{
								FileInfo fileInfo = new FileInfo(files[i]);
								File.Copy(files[i], strProjectPathSVN + "\\" + fileInfo.Name, true);
							}
						}
						catch (Exception ex)
						{
							vfPrintLog(ex.ToString());
							this.vfUpdateTextAppend("Copy GipTiming File Fail\n\n", m_rtbLog, true);
							strFailMailBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：Copy GipTiming File Fail</p>";
							result = false;
							return result;
						}
					}
					// The 9882N, 9882Q and 9882K mapping to 9882H comes after every folder path
					// above is built. So only vfSetCodeSettingPara, the build flow and vfGitFinish
					// see 9882H, while the project folder keeps the original chip name.
					if (strChip.Equals("9882N") || strChip.Equals("9882Q") || strChip.Equals("9882K"))
					{
						strChip = "9882H";
					}
					this.vfSetCodeSettingPara(strProjectPathSVN, strWorkFolderPath + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H\\TDDI");
					string strErrorMsg = "";
					// vbGitBuildCodeFlow clears strErrorMsg on entry, so a message left here by
					// vbModifyAutoBuild does not reach the result mail.
					this.vbModifyAutoBuild(strCommonConfigPath, false, ref strErrorMsg);
					this.vbGitBuildCodeFlow(strWorkCodePath, strProductSelDef, true, ref strErrorMsg);
					result = true;
				}
			}
			return result;
		}
		/// <summary>
		/// Points the PRODUCT_SEL define at strProjectSel. When that name is not among the defines
		/// ahead of PRODUCT_SEL, it also adds it as a numbered define after the last of them. It
		/// then adds a new #if block that reuses the include lines of the block matching strChip
		/// and strDDIMode, with their folder swapped to strProjectFolderName. It reads those three
		/// fields, so vbBuildFW must set them before calling it.
		/// </summary>
		public void vfSetProduct_selH(string strProjectSel, string strFileNameProductSel)
		{
			bool boDefined = false;
			List<string> lsDefines = new List<string>();
			string strText = File.ReadAllText(strFileNameProductSel, encoding);
			strText = strText.Replace("\r", "");
			if (strText != "")
			{
				bool boProductSelFound = false;
				bool boBlockFound = false;
				List<string> lsIncludes = new List<string>();
				string[] strLines = Regex.Split(strText, "\n");
				for (int i = 0; i < strLines.Length; i++)
				{
					// Once the PRODUCT_SEL line is found, no later define is collected. The
					// PRODUCT_SEL line itself is skipped too, because the flag is set before the
					// next check.
					if (strLines[i].Contains("#define PRODUCT_SEL"))
					{
						strLines[i] = this.vsChangeParameter(strLines[i], strProjectSel);
						boProductSelFound = true;
					}
					if (strLines[i].Contains("#define") && !boProductSelFound)
					{
						string[] strTokens = Regex.Split(strLines[i], " ");
						// Assumes a single space after #define. With a tab or two spaces,
						// strTokens[1] holds the wrong token or is empty.
						lsDefines.Add(strTokens[1]);
					}
					// The source block is the first #if or #elif after PRODUCT_SEL whose text
					// contains both the chip and the DDI mode, ignoring case.
					if (boProductSelFound && !boBlockFound)
					{
						if ((strLines[i].Contains("#if") || strLines[i].Contains("#elif")) && (strLines[i].ToUpper().Contains(strChip.ToUpper()) && strLines[i].ToUpper().Contains(strDDIMode.ToUpper())))
						{
							boBlockFound = true;
						}
					}
					else
					{
						if (boProductSelFound)
						{
							if (boBlockFound)
							{
								// Include collection ends at the next #if or #elif line after the
								// matched block.
								if (strLines[i].Contains("#if") || strLines[i].Contains("#elif"))
								{
									break;
								}
								if (strLines[i].Contains("#include"))
								{
									string strInclude = strLines[i];
									// The text between the first and last '/' is replaced by the
									// project folder, for example "#include
									// \"Product/OLD/panel.h\"" becomes "#include
									// \"Product/NEW/panel.h\"" when the folder is NEW. A line with
									// fewer than two slashes gives a negative length, and
									// Substring throws.
									string strOldFolder = strInclude.Substring(strInclude.IndexOf('/') + 1, strInclude.LastIndexOf('/') - strInclude.IndexOf('/') - 1);
									strInclude = strInclude.Replace(strOldFolder, strProjectFolderName);
									lsIncludes.Add(strInclude);
								}
							}
						}
					}
				}
				// The match is exact and case-sensitive, so the new define is added only when no
				// define ahead of PRODUCT_SEL has exactly this name.
				for (int j = 0; j < lsDefines.Count; j++)
				{
					if (lsDefines[j] == strProjectSel)
					{
						boDefined = true;
						break;
					}
				}
				if (!boDefined)
				{
					bool boDefineAdded = false;
					bool boIfAdded = false;
					int inShift = 0;
					int inDefineCount = 0;
					string strLine = "";
					string[] strNewLines = new string[strLines.Length + lsIncludes.Count + 3];
					for (int k = 0; k < strLines.Length; k++)
					{
						strLine = strLines[k];
						if (!boDefineAdded)
						{
							if (strLine.Contains("#define"))
							{
								inDefineCount++;
							}
							// The new define goes right after the define whose running count
							// equals lsDefines.Count, which is the last define ahead of PRODUCT_SEL.
							// inShift then shifts later lines by two.
							if (inDefineCount == lsDefines.Count)
							{
								strNewLines[k + inShift] = strLine;
								strNewLines[k + inShift + 1] = "";
								// The new define is numbered one past the count of defines ahead
								// of PRODUCT_SEL, for example three defines give "( 4 )". With no
								// defines there, the count is zero from the start, so the define
								// goes after the first line.
								strNewLines[k + inShift + 2] = "#define " + strProjectSel + "                  ( " + (lsDefines.Count + 1).ToString() + " )";
								inShift = 2;
								boDefineAdded = true;
								continue;
							}
						}
						int l;
						// The new block goes in front of the first line containing "#if", which is
						// rewritten as "#elif". Example: with two includes, the output is the new
						// #if, the two includes, a blank line and then the old line as #elif, and
						// inShift grows by four.
						if (!boIfAdded && strLine.Contains("#if"))
						{
							strNewLines[k + inShift] = "#if ( PRODUCT_SEL == " + strProjectSel + " )";
							for (l = 0; l < lsIncludes.Count; l++)
							{
								strNewLines[k + inShift + l + 1] = lsIncludes[l];
							}
							strNewLines[k + inShift + lsIncludes.Count + 1] = "";
							strNewLines[k + inShift + lsIncludes.Count + 2] = strLine.Replace("#if", "#elif");
							inShift = inShift + lsIncludes.Count + 2;
							boIfAdded = true;
						}
						else
						{
							if (k + inShift < strNewLines.Length)
							{
								strNewLines[k + inShift] = strLine;
							}
						}
					}
					File.WriteAllLines(strFileNameProductSel, strNewLines);
				}
				else
				{
					File.WriteAllLines(strFileNameProductSel, strLines);
				}
			}
		}
		/// <summary>
		/// If short test info is requested, the old support_short_test.h is deleted and downloaded
		/// again; a failed download skips the CI build. Cleanup, the SVN commit and vfGitFinish run
		/// in every case, so each request ends with a mail and vfEndOfTask.
		/// </summary>
		private bool vbGitBuildCodeFlow(string strPrjLocalPath, string strProductSelDef, bool boBuildShort, ref string strErrorMsg)
		{
			bool boBuildPass = false;
			string strPBArtifactsPath = "";
			strErrorMsg = "";
			vfUpdateTextAppend("GitBuildCodeFlow Start\n", m_rtbLog, true);
			bool boShortTestFail = false;
			if (boBuildShort)
			{
				string strShortTestPath = strPrjLocalPath + "\\Trunk_9881H\\TDDI\\support_short_test.h";
				File.Delete(strShortTestPath);
				if (!ftp.File_DownLoad(strFTPShortTestDevInfo, strShortTestPath))
				{
					strErrorMsg = "Git BuildCode Fail : get short test error!";
					boShortTestFail = true;
				}
			}
			if (!boShortTestFail)
			{
				// The build script gets strProductSelDef, the same name that vfSetProduct_selH
				// wrote into PRODUCT_SEL.
				this.automobile.vfCreateScipt(strPrjLocalPath + "\\Trunk_9881H\\Tool\\QTServer\\Script\\ProductBuild\\ProductBuild.scp", strProductSelDef);
				// The CI definition comes from the shared data root; without it the push is
				// skipped and the error text says so.
				string strYmlPath = strComDataRootPath + "\\.gitlab-ci.yml";
				if (!File.Exists(strYmlPath))
				{
					strErrorMsg = "Git BuildCode Fail : yml not exists!";
				}
				else
				{
					File.Copy(strYmlPath, strPrjLocalPath + "\\.gitlab-ci.yml", true);
					// vbPushGitBuildCode fills strPBArtifactsPath with the artifact location used
					// below and passed to vfGitFinish.
					boBuildPass = this.automobile.vbPushGitBuildCode(strPrjLocalPath, ref strPBArtifactsPath, ref strErrorMsg);
					if (boBuildPass)
					{
						this.vfUpdateTextAppend("GitBuildCode Pass\n", m_rtbLog, true);
						string pathAF = strPrjLocalPath + "\\Trunk_9881H\\TDDI\\" + strConfigName + "\\output";
						string pathFind = strPBArtifactsPath + "\\Trunk_9881H\\Tool\\QTServer";
						// A pass also needs a hex file in the artifacts, copied into the config
						// output folder. The short test copy below does not affect boBuildPass.
						boBuildPass &= this.vbCopyAfToProject(pathFind, pathAF);
						if (boBuildShort)
						{
							string pathAF2 = strPrjLocalPath + "\\Trunk_9881H\\Tool\\ShortTest\\ShortCheckInfo";
							string pathFind2 = strPBArtifactsPath + "\\Trunk_9881H\\Tool\\ShortTest";
							this.vbCopyAfToProject(pathFind2, pathAF2);
						}
						if (!boBuildPass)
						{
							strErrorMsg = "Get Hex Fail;";
						}
					}
					else
					{
						this.vfUpdateTextAppend("GitBuildCode Fail\n", m_rtbLog, true);
					}
				}
			}
			// The CI file and the .git folder are removed from the work copy before
			// vbSVNCommitFiles runs.
			Tool.vbDeleteFiles(strPrjLocalPath + "\\.gitlab-ci.yml");
			Tool.DeleteDirectory(strPrjLocalPath + "\\.git");
			// The commit is attempted for passes and failures alike; a failed commit turns a pass
			// into a fail, and its text is appended directly to any earlier message.
			if (!this.vbSVNCommitFiles(boBuildPass))
			{
				boBuildPass = false;
				strErrorMsg += "Commit Code To SVN Fail";
			}
			this.vfGitFinish(boBuildPass, strErrorMsg, strPBArtifactsPath);
			// The return value is true on every path; the real outcome goes to vfGitFinish.
			return true;
		}
		/// <summary>
		/// On a pass it calls vbWriteToExcel and mails the hex folder with version notices. On a
		/// fail it mails the error text with strGitFailPath as a separate argument and sends a
		/// backup mail. Both paths log the outcome and call vfEndOfTask.
		/// </summary>
		private void vfGitFinish(bool boBuildPass, string strErrorMsg, string strGitFailPath)
		{
			if (boBuildPass)
			{
				this.vbWriteToExcel();
				this.vfUpdateTextAppend("Send Mail\n", m_rtbLog, true);
				string strMailBody = this.vsGetMailBody(strFWCoreVersion);
				strMailBody += this.vsNotice(true, this.vsGetFWCoreVersion("", false, false), this.vsGetToolVersion(""));
				string strAttachedPath = strTargetHexFolderPath;
				// The BIST hex folder replaces the normal attachment only under the same chip rule
				// that kept BIST ON in vbBuildFW.
				if (strBISTMode.Equals("ON"))
				{
					if (strChip.Contains("9881H") || strChip.Equals("7807G"))
					{
						strAttachedPath = strWorkFolderPath + "\\BISTModeHex";
					}
				}
				this.vfSendMail(m_fmServer.strMailPath, "Cloud Build Firmware Complete", strMailBody, strAttachedPath, "", false, false);
			}
			else
			{
				string strSubject = "Cloud Build Firmware Fail";
				string strBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Firmware 相關資訊如下：</p><p>Error Message：" + strErrorMsg + "</p>";
				this.vfSendMail(m_fmServer.strMailPath, strSubject, strBody, "", strGitFailPath, false, false);
				this.vfSendBackUpMail(strSubject, strBody, "", m_fmServer.BuildType.CloudBuild, null);
			}
			this.vfUpdateTextAppend("Build FW Flow Finish : " + (boBuildPass ? "Success\n\n" : "Fail\n\n"), m_rtbLog, true);
			this.vfEndOfTask(boBuildPass, true);
		}
		/// <summary>
		/// Searches all subfolders for .hex files and copies the whole folder of the first one
		/// found to strTargetPath. It returns false when strFindPath is missing or holds no hex
		/// file. Which folder counts as first depends on the enumeration order.
		/// </summary>
		private bool vbCopyAfToProject(string strFindPath, string strTargetPath)
		{
			bool result = false;
			bool result2;
			if (!Directory.Exists(strFindPath))
			{
				result2 = result;
			}
			else
			{
				string strHexFolder = "";
				string[] files = Directory.GetFiles(strFindPath, "*.hex", SearchOption.AllDirectories);
				if (files != null && files.Length > 0)
				{
					strHexFolder = Path.GetDirectoryName(files[0]);
				}
				if (strHexFolder != "")
				{
					this.vfCopy(strHexFolder, strTargetPath, ".svn");
					result = true;
				}
				result2 = result;
			}
			return result2;
		}

		/// <summary>
		/// A rebuild skips the toolchain choice and the makefile step, so it reuses the static
		/// strConfigName, toolchain path and name from an earlier non-rebuild call. The method
		/// returns true once "make -j all" is handed to vfProcessSend, and build output arrives
		/// through the two monitor handlers rather than through the result.
		/// </summary>
		public bool vbSetAndesBuild(string strICType, string strCodePath, string strMakeFileBaseFolder, bool boRebuild, ref string strErrorMsg)
		{
			boFirstRun = false;
			bool result = false;
			strErrorMsg = "";
			if (!boRebuild)
			{
				vfUpdateTextAppend("Creat MakeFile\n", m_rtbLog, true);
				m_fmServer.strAndeSightToolChainsPath = "D:\\Andestech\\AndeSight_STD_v324\\toolchains\\";
				m_fmServer.boAndesV5 = false;
				// The chip name is upper-cased before the table lookups. The N9 table wins over
				// the v5 table, and any chip in neither gets the Debug config with the v3m
				// toolchain.
				if (GBV.strN9ICTable.Contains(strICType.ToUpper()))
				{
					m_fmServer.strConfigName = "N9";
					m_fmServer.strToolChainName = "nds32le-elf-mculib-v3";
				}
				else if (GBV.strAds511ICTable.Contains(strICType.ToUpper()))
				{
					m_fmServer.strConfigName = "Debug";
					m_fmServer.strAndeSightToolChainsPath = "D:\\Andestech\\AndeSight_STD_v511\\toolchains\\";
					m_fmServer.strToolChainName = "nds32le-elf-mculib-v5";
					m_fmServer.boAndesV5 = true;
				}
				else
				{
					m_fmServer.strConfigName = "Debug";
					m_fmServer.strToolChainName = "nds32le-elf-mculib-v3m";
				}
				MakeFile makeFile = new MakeFile();
				strErrorMsg = "";
				// On failure the detailed message from the makefile step goes to the log, and the
				// caller gets only the short text.
				if (!makeFile.vbAdjustMakeFileInfo(strCodePath, ref strErrorMsg, m_fmServer.strConfigName, strICType))
				{
					vfPrintLog(strErrorMsg);
					strErrorMsg = "Create MakeFile Fail!";
					vfUpdateTextAppend("Create MakeFile Fail\n", m_rtbLog, true);
					return result;
				}
			}
			strMakeFileFolderPath = "";
			// The base folder is joined by plain concatenation, so it must end with a separator;
			// for example a base ending in "\\" plus "N9" gives a folder named N9 under it.
			strMakeFileFolderPath = strMakeFileBaseFolder + m_fmServer.strConfigName;
			vfUpdateTextAppend("AndeSight Build FW Start\n", m_rtbLog, true);
			vfProcessInit(new DataReceivedEventHandler(vfProcessReadMonitor), new DataReceivedEventHandler(vfProcessErrorMonitor));
			vfRunAndesToolchain(strMakeFileFolderPath, m_fmServer.strAndeSightToolChainsPath + m_fmServer.strToolChainName, !boRebuild);
			vfProcessSend("make -j all");
			result = true;
			return result;
		}
	}
}
