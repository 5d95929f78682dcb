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
		/// Runs one build request end to end: read the request INI, copy the template tree, patch
		/// headers, then hand off to the CI push. Returns false on early failures with
		/// strFailMailBody filled for the caller; once the CI step is reached it returns true, and
		/// success or failure is mailed from vfGitFinish.
		/// </summary>
		private bool vbBuildFW(bool boDownloadFromFTP, ref string strFailMailBody)
		{
			bool result = false;
			// Per-build state lives in fields, so every one is reset here to keep values from the
			// previous request out of this build.
			boExistReadMe = false;
			boFirstFail = true;
			inFWAutoBuildCount = 1;
			vfUpdateTextAssign("", m_rtbCommand, true);
			vfUpdateTextAppend("Build FW Flow Start\n", m_rtbLog, true);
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
			if (!this.vbDownloadFTPData(boDownloadFromFTP, ref strFailMailBody))
			{
				return false;
			}
			vfUpdateTextAppend("Parse Information From Files\n", m_rtbLog, true);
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
			string text = vsIniReadValue("Chip Parameter", "Chip", "", 256, strIniInfoPath);
			// text keeps the chip name as written in the request and strChip holds the mapped
			// type. The 90Hz switch and the ICFWVerTable lookup below key on text, and the folder
			// and header names key on strChip.
			strChip = vsGetNewICType(text);
			vfPrintLog("RealChip=" + text + "ModifyChip=" + strChip);
			// BIST is honoured only for 9881H variants and 7807G. For any other chip the request
			// value is forced to OFF, so the later header edit and the BIST attachment path never
			// fire.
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
			string text2 = vsIniReadValue("SVN Parameter", "ProjectName", "PRODUCT", 256, strIniInfoPath);
			strDesignHouse = vsIniReadValue("SVN Parameter", "DesignHouse", "", 256, strIniInfoPath);
			strDesignHouseASCII = vsIniReadValue("SVN Parameter", "DesignHouseASCII", "", 256, strIniInfoPath);
			strModuleFactory = vsIniReadValue("SVN Parameter", "ModuleFactory", "", 256, strIniInfoPath);
			strModuleFactoryASCII = vsIniReadValue("SVN Parameter", "ModuleFactoryASCII", "", 256, strIniInfoPath);
			strBrandName = vsIniReadValue("SVN Parameter", "BrandName", "", 256, strIniInfoPath);
			strBrandNameASCII = vsIniReadValue("SVN Parameter", "BrandNameASCII", "", 256, strIniInfoPath);
			// BrandNameShow and UserName fall back to the already read BrandName and Applicant, so
			// these reads must stay after the ones they default to.
			strBrandNameShow = vsIniReadValue("SVN Parameter", "BrandNameShow", strBrandName, 200, strIniInfoPath);
			strApplicant = vsIniReadValue("User Parameter", "Applicant", "", 256, strIniInfoPath);
			strUserName = vsIniReadValue("User Parameter", "UserName", strApplicant, 50, strIniInfoPath);
			strAdditionalInfo = vsIniReadValue("User Parameter", "AdditionalInfo", "", 1024, strIniInfoPath);
			strUserName = Global.UserName.vsGetUserName(strApplicant, strUserName);
			strItem = text2.Replace("\"", "");
			// SVNType "Others" replaces whatever ProjectName gave, but only in strItem. The quoted
			// PRODUCT_NAME define further down still uses text2.
			if (strSVNType == "Others")
			{
				strItem = "Built-InTest";
			}
			if (Directory.Exists(strUploadFilesFolderPath))
			{
				lsstrUploadFiles = vlsstrGetINISection("UploadFiles", strUploadFilesFolderPath + "\\UploadFiles.ini");
			}
			vfUpdateTextAppend("Update SVN Revision\n", m_rtbLog, true);
			// The version is read before and after the SVN update because the update may change
			// the table entry. Paths built afterwards must use the second read.
			strFWVersion = Tool.IniReadValue("ICFWVerTable", text, strFWVersion, 1024, strSeverBuildDataINIPath);
			this.vbUpdateSVNFW(true);
			strFWVersion = Tool.IniReadValue("ICFWVerTable", text, strFWVersion, 1024, strSeverBuildDataINIPath);
			string pathSVN = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H";
			strFWCoreVersion = this.vsGetFWCoreVersion("", false, false);
			strFWRevision = this.vsGetPathRevision(pathSVN);
			vfUpdateTextAppend("Copy Template Folder to Work Folder\n", m_rtbLog, true);
			string text3 = strWorkFolderPath + strReleaseCodeStartName + strFWVersion;
			string str = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion;
			try
			{
				// The work folder is wiped and rebuilt from the SVN checkout each run, so earlier
				// edits never carry over. .svn folders are skipped so the copy is not a working
				// copy.
				if (Directory.Exists(text3))
				{
					Tool.DeleteDirectory(text3);
				}
				Directory.CreateDirectory(text3 + "\\Trunk_9881H");
				this.vfCopy(str + "\\Trunk_9881H", text3 + "\\Trunk_9881H", ".svn");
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
			// Example: chip 9881H, DDI "ModeA", glass "ABC", size "6P5", notch "U" gives folder
			// TEMPLATE_9881H_MODEA_ABC_6P5_U and define PRODUCT_TEMPLATE_9881H_MODEA_ABC_6P5_U.
			// The notch is appended after ToUpper in the define, so it keeps its case there; the
			// folder name is upper-cased as a whole.
			strProjectFolderName = "Template_" + strChip + "_" + strDDIMode + "_" + strGlassFactoryASCII + "_" + strGlassSize;
			string text4;
			if (strNotchType != "" && strNotchType != "NONE")
			{
				text4 = "PRODUCT_" + strProjectFolderName.ToUpper() + "_" + strNotchType;
				strProjectFolderName = strProjectFolderName + "_" + strNotchType;
			}
			else
			{
				text4 = "PRODUCT_" + strProjectFolderName.ToUpper();
			}
			strProjectFolderName = strProjectFolderName.ToUpper();
			vfUpdateTextAppend("Set Parse Folder Path\n", m_rtbLog, true);
			strProjectPathSVN = text3 + "\\Trunk_9881H\\TDDI\\FW\\Product\\" + strChip + "\\" + strProjectFolderName;
			strProjectPathConfig = text3 + "\\Trunk_9881H\\TDDI\\FW\\Product\\common";
			vfUpdateTextAppend("Parse common_config.h\n", m_rtbLog, true);
			string text5 = strProjectPathConfig + "\\common_config.h";
			string text6 = File.ReadAllText(text5, encoding);
			text6 = text6.Replace("\r", "");
			if (text6 != "")
			{
				string[] array = Regex.Split(text6, "\n");
				for (int i = 0; i < array.Length; i++)
				{
					// Only the plain "9881H" and "9881H-09-90Hz" requests change the 90Hz switch.
					// Any other chip leaves the template value as it is.
					if (array[i].Contains("#define ENABLE_SUPPORT_90HZ"))
					{
						if (text.Equals("9881H"))
						{
							array[i] = this.vsChangeParameter(array[i], "OFF");
						}
						else if (text.Equals("9881H-09-90Hz"))
						{
							array[i] = this.vsChangeParameter(array[i], "ON");
						}
					}
				}
				File.WriteAllLines(text5, array);
			}
			vfUpdateTextAppend("Parse product_sel.h\n", m_rtbLog, true);
			this.vfSetProduct_selH(text4, strProjectPathConfig + "\\product_sel.h");
			if (File.Exists(strProjectPathConfig + "\\product_sel_agent.h"))
			{
				vfUpdateTextAppend("Parse product_sel_agent.h\n", m_rtbLog, true);
				this.vfSetProduct_selH(text4, strProjectPathConfig + "\\product_sel_agent.h");
			}
			string text7 = "";
			string text8 = strSVNFolderPath + strBaseCodeName + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H\\TDDI\\FW\\Product\\" + strChip;
			bool flag = false;
			// The template is looked up in the SVN checkout and not in the work copy, so a chip
			// folder missing there ends the build without running CI.
			if (!Directory.Exists(text8))
			{
				this.vfUpdateTextAppend(string.Format("FWCode Not Exists ICProduct Folder : {0}\n\n", text8), m_rtbLog, true);
				string[] array2 = new string[5];
				array2[0] = "<p>Hi ";
				array2[1] = strUserName;
				array2[2] = "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：";
				array2[3] = string.Format("FWCode Not Exists ICProduct Folder : {0}\n\n", "\\Trunk_9881H\\TDDI\\FW\\Product\\" + strChip);
				array2[4] = "</p>";
				strFailMailBody = string.Concat(array2);
				result = false;
			}
			else
			{
				// A folder whose name has both the DDI mode and "AGENT" is preferred. Otherwise
				// the first folder matching the DDI mode is taken. Matching is a case-insensitive
				// substring test, so the first partial hit in directory order wins.
				string[] directories = Directory.GetDirectories(text8);
				string[] array3 = directories;
				for (int j = 0; j < array3.Length; j++)
				{
					string text9 = array3[j];
					bool flag2 = text9.ToUpper().Contains(strDDIMode.ToUpper()) && text9.ToUpper().Contains("AGENT");
					if (flag2)
					{
						text7 = text9;
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					array3 = directories;
					for (int j = 0; j < array3.Length; j++)
					{
						string text10 = array3[j];
						bool flag3 = text10.ToUpper().Contains(strDDIMode.ToUpper());
						if (flag3)
						{
							text7 = text10;
							flag = true;
							break;
						}
					}
				}
				if (!flag)
				{
					this.vfUpdateTextAppend(string.Format("FWCode Not Exists ICProduct Folder : {0}\n\n", text8), m_rtbLog, true);
					string[] array = new string[7];
					array[0] = "<p>Hi ";
					array[1] = strUserName;
					array[2] = "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：Server不支援 ";
					array[3] = strChip;
					array[4] = "+";
					array[5] = strDDIMode;
					array[6] = " 的編譯組合 !</p>";
					strFailMailBody = string.Concat(array);
					result = false;
				}
				else
				{
					// flag is true here only when text7 was already set, so this second search
					// never changes the result.
					if (text7 == "")
					{
						array3 = directories;
						for (int j = 0; j < array3.Length; j++)
						{
							string text11 = array3[j];
							bool flag4 = text11.ToUpper().Contains(strDDIMode.ToUpper());
							if (flag4)
							{
								text7 = text11;
								break;
							}
						}
					}
					vfPrintLog("strFinalTemplatePath=" + text7 + "\n strTempFolderPath=" + m_fmServer.strTempFolderPath);
					// The chosen template goes through a temp folder first, because every product
					// folder in the work tree is deleted before the template is copied back under
					// the new project name.
					if (Directory.Exists(m_fmServer.strTempFolderPath))
					{
						Directory.Delete(m_fmServer.strTempFolderPath, true);
					}
					Directory.CreateDirectory(m_fmServer.strTempFolderPath);
					this.vfCopy(text7, m_fmServer.strTempFolderPath, ".svn");
					Thread.Sleep(10);
					string[] directories2 = Directory.GetDirectories(strWorkFolderPath + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H\\TDDI\\FW\\Product", "*", SearchOption.TopDirectoryOnly);
					for (int k = 0; k < directories2.Length; k++)
					{
						string[] array4 = Regex.Split(directories2[k], "[\\\\/]");
						string text12 = array4[array4.Length - 1];
						// common and vender are kept because product_sel.h and common_config.h
						// under common were already edited above. A folder that fails to delete is
						// logged and the build continues.
						bool flag5 = !text12.ToLower().Equals("common") && !text12.ToLower().Equals("vender") && Directory.Exists(directories2[k]);
						if (flag5)
						{
							try
							{
								Directory.Delete(directories2[k], true);
							}
							catch (Exception ex2)
							{
								vfPrintLog(ex2.ToString());
								this.vfUpdateTextAppend("Delete " + directories2[k] + " Fail\n\n", m_rtbLog, true);
							}
						}
					}
					Directory.CreateDirectory(string.Concat(new string[]
					{
						strWorkFolderPath,
						strReleaseCodeStartName,
						strFWVersion,
						"\\Trunk_9881H\\TDDI\\FW\\Product\\",
						strChip
					}));
					vfPrintLog("strTempFolderPath=" + m_fmServer.strTempFolderPath + "\n strProjectPathSVN=" + strProjectPathSVN);
					this.vfCopy(m_fmServer.strTempFolderPath, strProjectPathSVN, ".svn");
					Thread.Sleep(10);
					vfUpdateTextAppend("Parse module_config_common.h\n", m_rtbLog, true);
					string text13 = strProjectPathSVN + "\\module_config_common.h";
					string text14 = File.ReadAllText(text13, encoding);
					text14 = text14.Replace("\r", "");
					if (text14 != "")
					{
						string[] array5 = Regex.Split(text14, "\n");
						for (int num = 0; num < array5.Length; num++)
						{
							if (array5[num].Contains("#define ENABLE_HOST_DOWNLOAD"))
							{
								array5[num] = this.vsChangeParameter(array5[num], EnableHostDownload);
							}
							else if (array5[num].Contains("#define COMMUNICATE_INTERFACE_SEL"))
							{
								// The interface select define is changed only for HidOverI2C
								// requests that supply a value. Otherwise the template default
								// stays.
								if (strInterface == "HidOverI2C" && COMMUNICATE_INTERFACE_SEL != "")
								{
									array5[num] = this.vsChangeParameter(array5[num], COMMUNICATE_INTERFACE_SEL);
								}
							}
							else if (array5[num].Contains("#define FW_VER_CUSTMOER"))
							{
								array5[num] = this.vsChangeParameter(array5[num], FWver_Customer);
							}
							else if (array5[num].Contains("#define FW_VER_MODULE"))
							{
								array5[num] = this.vsChangeParameter(array5[num], FWver_Module);
							}
							else if (array5[num].Contains("#define PRODUCT_NAME"))
							{
								// PRODUCT_NAME takes at most 8 characters of the raw ProjectName,
								// wrapped in quotes. Example: "ABCDEFGHIJ" becomes "\"ABCDEFGH\"".
								// text2 is restored afterwards so a second matching line gets the
								// same value.
								string text15 = text2;
								bool flag6 = text2.Length > 8;
								if (flag6)
								{
									text2 = text2.Substring(0, 8);
								}
								text2 = text2.Insert(0, "\"");
								text2 = text2.Insert(text2.Length, "\"");
								array5[num] = this.vsChangeParameter(array5[num], text2);
								text2 = text15;
							}
							else if (array5[num].Contains("#define GLASS_ASCII"))
							{
								array5[num] = this.vsChangeParameter(array5[num], GlassASCII);
							}
							else if (array5[num].Contains("#define MODULE_ASCII"))
							{
								array5[num] = this.vsChangeParameter(array5[num], ModuleASCII);
							}
							else if (array5[num].Contains("#define TERMINAL_ASCII"))
							{
								array5[num] = this.vsChangeParameter(array5[num], TerminalASCII);
							}
							else if (array5[num].Contains("#define FW_VER_RELEASE"))
							{
								array5[num] = this.vsChangeParameter(array5[num], FWver_Release);
							}
							else if (array5[num].Contains("#define FW_VER_TEST"))
							{
								array5[num] = this.vsChangeParameter(array5[num], FWver_Test);
							}
							else if (array5[num].Contains("#define MP_VER_RELEASE"))
							{
								array5[num] = this.vsChangeParameter(array5[num], MPVer_Release);
							}
							else if (array5[num].Contains("#define MP_VER_TEST"))
							{
								array5[num] = this.vsChangeParameter(array5[num], MPVer_Test);
							}
							else if (array5[num].Contains("#define ENABLE_GIP_SLEEP_MODE_SETTING"))
							{
								array5[num] = this.vsChangeParameter(array5[num], EnableGIPSleepMode);
							}
						}
						File.WriteAllLines(text13, array5);
					}
					string path = strProjectPathSVN + "\\parameter_linearity.h";
					this.ModifyFileByInsert(path, "#define NOTCH_TYPE", "#define NOTCH_TYPE                              ( OTHER )");
					vfUpdateTextAppend("Parse module_config.h\n", m_rtbLog, true);
					string text16 = strProjectPathSVN + "\\module_config.h";
					string text17 = File.ReadAllText(text16, encoding);
					text17 = text17.Replace("\r", "");
					if (text17 != "")
					{
						string[] array6 = Regex.Split(text17, "\n");
						for (int num2 = 0; num2 < array6.Length; num2++)
						{
							// The fake-point dynamic report rate is switched ON for every chip
							// except the five listed, which keep the template value.
							bool flag7 = !strChip.Equals("7807S") && !strChip.Equals("7807V") && !strChip.Equals("7806S") && !strChip.Equals("7807Y") && !strChip.Equals("7807W") && array6[num2].Contains("#define FAKE_POINT_DYNAMIC_REPORT_RATE");
							if (flag7)
							{
								array6[num2] = this.vsChangeParameter(array6[num2], "ON");
							}
							// The same chips as the BIST check at the start and the BIST hex mail.
							bool flag8 = strChip.Contains("9881H") || strChip.Equals("7807G");
							if (flag8)
							{
								bool flag9 = strBISTMode.Equals("ON") && array6[num2].Contains("#define ENABLE_BIST_MODE_COMPATIBLE");
								if (flag9)
								{
									array6[num2] = this.vsChangeParameter(array6[num2], strBISTMode);
									this.vfUpdateTextAppend("ENABLE_BIST_MODE =ON\n", m_rtbLog, true);
								}
							}
						}
						File.WriteAllLines(text16, array6);
					}
					this.vfUpdateTextAppend("Copy MappingGen Files\n", m_rtbLog, true);
					string[] files;
					try
					{
						// MappingGen and GipTiming headers overwrite any template files with the
						// same name. A failure in either stops the build with a mail body.
						files = Directory.GetFiles(strMappingGenFolderPath, "*.h");
						for (int num3 = 0; num3 < files.Length; num3++)
						{
							FileInfo fileInfo = new FileInfo(files[num3]);
							File.Copy(files[num3], strProjectPathSVN + "\\" + fileInfo.Name, true);
						}
					}
					catch (Exception ex3)
					{
						vfPrintLog(ex3.ToString());
						this.vfUpdateTextAppend("Copy MappingGen Files Fail\n\n", m_rtbLog, true);
						strFailMailBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：Copy MappingGen Files Fail</p>";
						result = false;
						return result;
					}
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
							for (int num4 = 0; num4 < files.Length; num4++)
							{
								FileInfo fileInfo2 = new FileInfo(files[num4]);
								File.Copy(files[num4], strProjectPathSVN + "\\" + fileInfo2.Name, true);
							}
						}
						catch (Exception ex4)
						{
							vfPrintLog(ex4.ToString());
							this.vfUpdateTextAppend("Copy GipTiming File Fail\n\n", m_rtbLog, true);
							strFailMailBody = "<p>Hi " + strUserName + "!</p><p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p><p>Error Message：Copy GipTiming File Fail</p>";
							result = false;
							return result;
						}
					}
					// 9882N, 9882Q and 9882K are mapped to 9882H only after all path and header
					// work, so just the later settings, CI and mail steps see 9882H.
					bool flag10 = strChip.Equals("9882N") || strChip.Equals("9882Q") || strChip.Equals("9882K");
					if (flag10)
					{
						strChip = "9882H";
					}
					this.vfSetCodeSettingPara(strProjectPathSVN, strWorkFolderPath + strReleaseCodeStartName + strFWVersion + "\\Trunk_9881H\\TDDI");
					string text18 = "";
					// The error string from vbModifyAutoBuild is passed on into the CI flow, and
					// the CI flow clears it before use.
					this.vbModifyAutoBuild(text5, false, ref text18);
					this.vbGitBuildCodeFlow(text3, text4, true, ref text18);
					result = true;
				}
			}
			return result;
		}
		/// <summary>
		/// Points PRODUCT_SEL at strProjectSel. When that name is not yet defined, it inserts a new
		/// #define after the last define above PRODUCT_SEL, numbered as the count of those defines
		/// plus one. It also adds an #if block ahead of the first conditional, holding the matched
		/// chip+DDI block's #include lines with their folder part swapped for strProjectFolderName.
		/// </summary>
		public void vfSetProduct_selH(string strProjectSel, string strFileNameProductSel)
		{
			bool flag = false;
			List<string> list = new List<string>();
			string text = File.ReadAllText(strFileNameProductSel, encoding);
			text = text.Replace("\r", "");
			bool flag2 = text != "";
			if (flag2)
			{
				bool flag3 = false;
				bool flag4 = false;
				List<string> list2 = new List<string>();
				string[] array = Regex.Split(text, "\n");
				for (int i = 0; i < array.Length; i++)
				{
					bool flag5 = array[i].Contains("#define PRODUCT_SEL");
					if (flag5)
					{
						array[i] = this.vsChangeParameter(array[i], strProjectSel);
						flag3 = true;
					}
					bool flag6 = array[i].Contains("#define") && !flag3;
					if (flag6)
					{
						string[] array2 = Regex.Split(array[i], " ");
						// Assumes a single space after #define. With a tab or two spaces,
						// array2[1] holds the wrong token or is empty.
						list.Add(array2[1]);
					}
					bool flag7 = flag3 && !flag4;
					if (flag7)
					{
						// The include block to copy is the first #if or #elif after PRODUCT_SEL
						// whose line names both the chip and the DDI mode. Collecting stops at the
						// next #if or #elif.
						bool flag8 = (array[i].Contains("#if") || array[i].Contains("#elif")) && (array[i].ToUpper().Contains(strChip.ToUpper()) && array[i].ToUpper().Contains(strDDIMode.ToUpper()));
						if (flag8)
						{
							flag4 = true;
						}
					}
					else
					{
						bool flag9 = flag3;
						if (flag9)
						{
							bool flag10 = flag4;
							if (flag10)
							{
								bool flag11 = array[i].Contains("#if") || array[i].Contains("#elif");
								if (flag11)
								{
									break;
								}
								bool flag12 = array[i].Contains("#include");
								if (flag12)
								{
									string text2 = array[i];
									// Takes the text between the first and last '/' of the
									// include. Example: #include "../OLD_NAME/x.h" has OLD_NAME
									// replaced by the project folder name. An include with fewer
									// than two '/' makes Substring throw.
									string text3 = text2.Substring(text2.IndexOf('/') + 1, text2.LastIndexOf('/') - text2.IndexOf('/') - 1);
									text2 = text2.Replace(text3, strProjectFolderName);
									list2.Add(text2);
								}
							}
						}
					}
				}
				for (int j = 0; j < list.Count; j++)
				{
					bool flag13 = list[j] == strProjectSel;
					if (flag13)
					{
						flag = true;
						break;
					}
				}
				bool flag14 = !flag;
				if (flag14)
				{
					bool flag15 = false;
					bool flag16 = false;
					int num = 0;
					int num2 = 0;
					string text4 = "";
					// Three extra slots hold the blank line and the new define, plus one spare.
					// Unfilled slots stay null and are written as empty lines.
					string[] array3 = new string[array.Length + list2.Count + 3];
					for (int k = 0; k < array.Length; k++)
					{
						text4 = array[k];
						bool flag17 = !flag15;
						if (flag17)
						{
							bool flag18 = text4.Contains("#define");
							if (flag18)
							{
								num2++;
							}
							// The new define goes right after the define whose running count
							// equals list.Count, which is the last define ahead of PRODUCT_SEL.
							// num then shifts later lines by two.
							bool flag19 = num2 == list.Count;
							if (flag19)
							{
								array3[k + num] = text4;
								array3[k + num + 1] = "";
								array3[k + num + 2] = "#define " + strProjectSel + "                  ( " + (list.Count + 1).ToString() + " )";
								num = 2;
								flag15 = true;
								continue;
							}
						}
						bool flag20 = !flag16 && text4.Contains("#if");
						int l;
						if (flag20)
						{
							// The new project gets the first branch, and the old first #if turns
							// into #elif so the existing branches stay reachable.
							array3[k + num] = "#if ( PRODUCT_SEL == " + strProjectSel + " )";
							for (l = 0; l < list2.Count; l++)
							{
								array3[k + num + l + 1] = list2[l];
							}
							array3[k + num + list2.Count + 1] = "";
							array3[k + num + list2.Count + 2] = text4.Replace("#if", "#elif");
							num = num + list2.Count + 2;
							flag16 = true;
						}
						else
						{
							bool flag21 = k + num < array3.Length;
							if (flag21)
							{
								array3[k + num] = text4;
							}
						}
					}
					File.WriteAllLines(strFileNameProductSel, array3);
				}
				else
				{
					File.WriteAllLines(strFileNameProductSel, array);
				}
			}
		}
		/// <summary>
		/// Always returns true. The build result is reported only through the mail in vfGitFinish,
		/// and strErrorMsg is reset at the start.
		/// </summary>
		private bool vbGitBuildCodeFlow(string strPrjLocalPath, string strProductSelDef, bool boBuildShort, ref string strErrorMsg)
		{
			bool flag = false;
			string text = "";
			strErrorMsg = "";
			vfUpdateTextAppend("GitBuildCodeFlow Start\n", m_rtbLog, true);
			bool boShortTestFail = false;
			bool flag2 = boBuildShort;
			if (flag2)
			{
				string text2 = strPrjLocalPath + "\\Trunk_9881H\\TDDI\\support_short_test.h";
				// The short-test header is deleted before the FTP download, so a failed download
				// cannot leave an old file to be built.
				File.Delete(text2);
				bool flag3 = !ftp.File_DownLoad(strFTPShortTestDevInfo, text2);
				if (flag3)
				{
					strErrorMsg = "Git BuildCode Fail : get short test error!";
					boShortTestFail = true;
				}
			}
			if (!boShortTestFail)
			{
				this.automobile.vfCreateScipt(strPrjLocalPath + "\\Trunk_9881H\\Tool\\QTServer\\Script\\ProductBuild\\ProductBuild.scp", strProductSelDef);
				string text3 = strComDataRootPath + "\\.gitlab-ci.yml";
				bool flag4 = !File.Exists(text3);
				if (flag4)
				{
					strErrorMsg = "Git BuildCode Fail : yml not exists!";
				}
				else
				{
					// The CI yml is copied in only for the push. It and .git are removed
					// afterwards on every path, so neither is committed to SVN.
					File.Copy(text3, strPrjLocalPath + "\\.gitlab-ci.yml", true);
					flag = this.automobile.vbPushGitBuildCode(strPrjLocalPath, ref text, ref strErrorMsg);
					bool flag5 = flag;
					if (flag5)
					{
						this.vfUpdateTextAppend("GitBuildCode Pass\n", m_rtbLog, true);
						string pathAF = strPrjLocalPath + "\\Trunk_9881H\\TDDI\\" + strConfigName + "\\output";
						string pathFind = text + "\\Trunk_9881H\\Tool\\QTServer";
						// A build that passed in CI still counts as failed when no hex is found in
						// its output.
						flag &= this.vfCopyAfToProject(pathFind, pathAF);
						bool flag6 = boBuildShort;
						if (flag6)
						{
							string pathAF2 = strPrjLocalPath + "\\Trunk_9881H\\Tool\\ShortTest\\ShortCheckInfo";
							string pathFind2 = text + "\\Trunk_9881H\\Tool\\ShortTest";
							this.vfCopyAfToProject(pathFind2, pathAF2);
						}
						bool flag7 = !flag;
						if (flag7)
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
			Tool.vbDeleteFiles(strPrjLocalPath + "\\.gitlab-ci.yml");
			Tool.DeleteDirectory(strPrjLocalPath + "\\.git");
			// The SVN commit runs even after a failed build, with the result passed along. A
			// commit failure turns a pass into a fail.
			bool flag8 = !this.vfSVNCommitFiles(flag);
			if (flag8)
			{
				flag = false;
				strErrorMsg += "Commit Code To SVN Fail";
			}
			this.vfGitFinish(flag, strErrorMsg, text);
			return true;
		}
		private void vfGitFinish(bool boBuildPass, string strErrorMsg, string strGitFailPath)
		{
			bool flag = boBuildPass;
			if (flag)
			{
				this.vbWriteToExcel();
				this.vfUpdateTextAppend("Send Mail\n", m_rtbLog, true);
				string text = this.vsGetMailBody(strFWCoreVersion);
				text += this.vsNotice(true, this.vsGetFWCoreVersion("", false, false), this.vsGetToolVersion(""));
				string strAttachedPath = strTargetHexFolderPath;
				// This repeats the BIST chip check from vbBuildFW, so the attachment folder swaps
				// only when BIST was really enabled.
				bool flag2 = strBISTMode.Equals("ON");
				if (flag2)
				{
					bool flag3 = strChip.Contains("9881H") || strChip.Equals("7807G");
					if (flag3)
					{
						strAttachedPath = strWorkFolderPath + "\\BISTModeHex";
					}
				}
				this.vfSendMail(m_fmServer.strMailPath, "Cloud Build Firmware Complete", text, strAttachedPath, "", false, false);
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
		private bool vfCopyAfToProject(string strFindPath, string strTargetPath)
		{
			bool result = false;
			bool flag = !Directory.Exists(strFindPath);
			bool result2;
			if (flag)
			{
				result2 = result;
			}
			else
			{
				string text = "";
				// Only the folder of the first .hex found is copied, including all its files.
				// Other folders holding hex files are ignored.
				string[] files = Directory.GetFiles(strFindPath, "*.hex", SearchOption.AllDirectories);
				bool flag2 = files != null && files.Length > 0;
				if (flag2)
				{
					text = Path.GetDirectoryName(files[0]);
				}
				bool flag3 = text != "";
				if (flag3)
				{
					this.vfCopy(text, strTargetPath, ".svn");
					result = true;
				}
				result2 = result;
			}
			return result2;
		}

		/// <summary>
		/// boRebuild skips the toolchain and makefile choice and reuses the strConfigName and tool
		/// paths set by the previous call. The make command is only sent to the process here, so
		/// true means the build started and not that it passed.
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
				bool flag2 = !makeFile.vbAdjustMakeFileInfo(strCodePath, ref strErrorMsg, m_fmServer.strConfigName, strICType);
				if (flag2)
				{
					vfPrintLog(strErrorMsg);
					strErrorMsg = "Create MakeFile Fail!";
					vfUpdateTextAppend("Create MakeFile Fail\n", m_rtbLog, true);
					return result;
				}
			}
			strMakeFileFolderPath = "";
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
