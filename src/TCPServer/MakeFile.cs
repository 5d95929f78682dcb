using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace TCPServer
{
    class MakeFile
    {
        private readonly string readReturnLine = "\n";
        private readonly string strICSettingSection = "ICList";
        private string strConfigName = "Debug";
        private string strCompleInfo = "";
        private string strICSettingINIPath = System.Environment.CurrentDirectory + "\\ICSetting.ini";
        private string strCodeLocalPath = "";
        private string strSourceCodeICFolder = "";
        private string strCFileBasePath = "";
        private string strSourceCodeBasePath = "";
        private string strMakeFileBasePath = "";
        private string strDebugPath = "";
        private string strPreBuildFilePath = "";
        private string[] strMakeFileFolderType = { "Sys", "Drv"};
        private string[] strComplePath = { "/TDDI/FW/Product", "/TDDI/FW", "/TDDI/FW/Test", "/TDDI/FW/Chip",
                                           "/TDDI/FW/Sys", "/TDDI/FW/Lib", "/TDDI/FW/Drv", "/TDDI/FW/Hal", "/TDDI/FW/Product/common", "/TDDI/FW/Algo", "/TDDI/FW/App" };

        private StringBuilder strMakeFileInfo = new StringBuilder(1000);
        private List<string> lsSpecialFolderName = new List<string>();
        private List<string> lsSpecialMakeFileFolderName = new List<string>();
        private List<string> lsSourceCodeICName = new List<string>();
        private List<string> lsINIFileICName = new List<string>();
        private List<string> lsCFileKeyInfo = new List<string>();

        public MakeFile()
        {
            vfAddSpecialFolderName();
        }

        #region tool
        public void vfSetSysEnvironmentPath(string strCodeLocalPath)   //設置makefile 用到的路徑
        {
            vfPrintLog("Set sys Enviromnemt, strCodeLocalPath:" + strCodeLocalPath);
            this.strCodeLocalPath = strCodeLocalPath;
            strSourceCodeICFolder = strCodeLocalPath + "\\TDDI\\FW\\Product";
            strCFileBasePath = strCodeLocalPath + "\\TDDI\\FW\\Drv";
            strSourceCodeBasePath = strCodeLocalPath + "\\TDDI\\FW";
            strMakeFileBasePath = strCodeLocalPath + "\\TDDI\\" + strConfigName + "\\FW";
            strDebugPath = strCodeLocalPath + "\\TDDI\\" + strConfigName;
            strPreBuildFilePath = strCodeLocalPath + "\\TDDI\\prebuild.sh";
        }

        private void vfAddSpecialFolderName() //添加common 和 vender 進特殊資料夾
        {
            this.lsSpecialFolderName.Add("common");
            this.lsSpecialFolderName.Add("vender");

            this.lsSpecialMakeFileFolderName.Add("\\FPGA");
        }

        private void vfGetSourceCodeICNames(ref List<string> lsICName)  //獲取 IC 對應的資料夾以及 common 和 vender 資料夾
        {
            lsICName.Clear();

            string[] FolderInfo = Directory.GetDirectories(strSourceCodeICFolder);
            string strTemp = "";
            foreach (string strInfo in FolderInfo)
            {
                strTemp = Path.GetFileName(strInfo);
                if (lsSpecialFolderName.FindIndex(x => (x.Equals(strTemp, StringComparison.OrdinalIgnoreCase))) < 0)
                {
                    lsICName.Add(strTemp);
                }
            }
        }

        public void vfInitICSettingINIFile()        //初始化ICSetting，沒有則初始化 ini
        {
            vfGetSourceCodeICNames(ref lsSourceCodeICName);
            if (!File.Exists(strICSettingINIPath))
            {
                foreach (string strTemp in lsSourceCodeICName)
                {
                    Global.Tool.IniWriteValue(strICSettingSection, strTemp, "true", strICSettingINIPath);
                }
            }
        }

        private void vfDeleteMakeFileInfo(string strICName) //刪除對應的IC 底下kernal的資料夾
        {
            string strTarget = "";
            foreach (string strFolder in strMakeFileFolderType)
            {
                strTarget = strMakeFileBasePath + "\\" + strFolder + "\\" + strICName;
                if (Directory.Exists(strTarget))
                {
                    try
                    {
                        Directory.Delete(strTarget, true);
                    }
                    catch (Exception ex)
                    {
                        vfPrintLog("vfDeleteMakeFileInfo, Delete Folder Fail =  " + strTarget + ", " + ex.ToString());
                        continue;
                    }
                }
            }
        }

        private void vfAddMakeFileInfo(string strICName, string strType)    //在 drv/sys下加入對應的資料夾已經subdir.mk
        {
            string strTargetPath = strMakeFileBasePath + "\\" + strType + "\\" + strICName;
            string strSourceMKFile = strMakeFileBasePath + "\\" + strType + "\\9881H\\subdir.mk";
            string strTargetMKFile = strTargetPath + "\\subdir.mk";

            if (File.Exists(strSourceMKFile))
            {
                if (!Directory.Exists(strTargetPath))
                {
                    Directory.CreateDirectory(strTargetPath);
                }

                File.Copy(strSourceMKFile, strTargetMKFile, true);

                string strTemp = string.Empty;
                using (FileStream fs = new FileStream(strTargetMKFile, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        strTemp = sr.ReadToEnd();
                        strTemp = strTemp.Replace("/9881H/", "/" + strICName + "/");
                        strTemp = strTemp.Replace("_9881H_", "_" + strICName + "_");

                        sr.Close();
                    }

                    fs.Close();
                }

                using (FileStream fs = new FileStream(strTargetMKFile, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.Write(strTemp);
                        sw.Close();
                    }

                    fs.Close();
                }
            }
        }

        public void vfSyncMakeFileInfo(string strICName)        //補上缺少的 subdir.mk
        {
            string strTargetPath = "";
            foreach (string strFolder in strMakeFileFolderType)
            {
                strTargetPath = strMakeFileBasePath + "\\" + strFolder + "\\" + strICName + "\\subdir.mk";
                if (!File.Exists(strTargetPath))
                {
                    vfAddMakeFileInfo(strICName, strFolder);
                }
            }
        }

        private void vfSetCompleInfo(string strCodeBasePath, string strICType)   //设置编译器
        {
            string strCommon_Config_hPath = strSourceCodeICFolder + "\\common\\common_config.h";
            string strLTEControl = "#define ANDESIGHT_LTO_CONTROL";
             
            string strOPT = "-Os -mcmodel=medium -Wundef -fstrict-volatile-bitfields -fshort-enums -march=v3m+ -mno-ifc -finline-limit=9 -fno-inline-small-functions -mno-fp-as-gp -fno-jump-tables";
            string strOStandTasks = "-g3 -Wall -Werror -ffunction-sections -fdata-sections -c -fmessage-length=0 -MMD -MP -MF\"$(@:%.o=%.d)\" -MT\"$(@:%.o=%.d) $(@:%.o=%.o)\" -o \"$@\" \"$<\"";
            strCompleInfo = "$(CROSS_COMPILE)gcc";

            string strPath = strCodeBasePath.Replace('\\', '/').Replace(":", "");
            foreach (string strInfo in strComplePath)
            {
                strCompleInfo += " -I\"/cygdrive/" + strPath + strInfo + "\"";
            }

            bool blSetFlag = false;
            if (Global.GBV.strN9ICTable.Contains(strICType.ToUpper()))
            {
                strOPT = "-Os -mcmodel=medium -Wundef -fstrict-volatile-bitfields -fshort-enums -mno-ifc -finline-limit=9 -fno-inline-small-functions -mno-fp-as-gp -fno-jump-tables";
                if (strICType.ToUpper().Contains("79900A"))
                {
                    strOPT = "-Os -mcmodel=large -Wundef -fstrict-volatile-bitfields -fshort-enums -mno-ifc -finline-limit=9 -fno-inline-small-functions -mno-fp-as-gp -fno-jump-tables";
                }
            }
            else if (Global.GBV.strAds511ICTable.Contains(strICType.ToUpper()))
            {
                strOPT = "-Os -mcmodel=medium -g3 -Wall -mcpu=n25f -ffunction-sections -fdata-sections -c -fmessage-length=0 " +
                         "-fno-builtin -fomit-frame-pointer";
                strOStandTasks = "-fno-strict-aliasing -MMD -MP -MF\"$(@:%.o=%.d)\" -MT\"$(@:%.o=%.d) $(@:%.o=%.o)\" -o \"$@\" \"$<\"";
                strCompleInfo = strCompleInfo + " " + strOPT + " " + strOStandTasks;
                return;
            }

            if (File.Exists(strCommon_Config_hPath))
            {
                string[] strCommon = File.ReadAllLines(strCommon_Config_hPath);
                foreach (string strConfig in strCommon)
                {
                    if (strConfig.Trim().StartsWith(strLTEControl))
                    {
                        Regex r = new Regex(@"\(.*?\)");
                        if (r.Match(strConfig).Groups[0].ToString().Contains("ON"))
                        {
                            strCompleInfo += " " + strOPT + " -flto " + strOStandTasks;
                        }
                        else
                        {
                            strCompleInfo += " " + strOPT + " " + strOStandTasks;
                        }
                        blSetFlag = true;
                        break;
                    }
                }
            }

            if (!blSetFlag)
            {
                strCompleInfo += " " + strOPT + " " + strOStandTasks;
            }
        }

        private void vfCreatemkFile(string strCodePath, FileInfo[] Cfiles, FileInfo[] Sfiles)     //要有.c檔要在資料夾創建subdir.mk檔
        {
            vfPrintLog("In makefile: " + strCodePath);

            string strKey = "";
            string strOffsetPath = strCodePath.Remove(0, strSourceCodeBasePath.Length).Replace('\\', '/');
            StringBuilder strMakeFileCode = new StringBuilder(10000);
            StringBuilder strSRCS = new StringBuilder(300);
            StringBuilder strOBJS = new StringBuilder(300);
            StringBuilder strCDEPS = new StringBuilder(300);
            StringBuilder strSRCS2 = new StringBuilder(300);
            StringBuilder strSDEPS = new StringBuilder(300);

            strMakeFileCode.Append("################################################################################" + readReturnLine);
            strMakeFileCode.Append("# Automatically-generated file. Do not edit!" + readReturnLine);
            strMakeFileCode.Append("################################################################################" + readReturnLine);
            strMakeFileCode.Append("\n");
            strMakeFileCode.Append("# Add inputs and outputs from these tool invocations to the build variables " + readReturnLine);

            strSRCS.Append("C_SRCS += ");
            strOBJS.Append("OBJS += ");
            strCDEPS.Append("C_DEPS += ");
            strSRCS2.Append("S_UPPER_SRCS += ");
            strSDEPS.Append("S_UPPER_DEPS += ");
            strMakeFileInfo.Append("-include FW" + strOffsetPath + "/subdir.mk" + readReturnLine);

            foreach (FileInfo files in Sfiles)
            {
                vfPrintLog("Create makefile: " + files.ToString());

                strOBJS.Append(@"\" + readReturnLine);
                strSRCS2.Append(@"\" + readReturnLine);
                strSDEPS.Append(@"\" + readReturnLine);

                strKey = Path.GetFileNameWithoutExtension(files.FullName);

                strOBJS.Append("./FW" + strOffsetPath + "/" + strKey + ".o ");
                strSRCS2.Append("../FW" + strOffsetPath + "/" + strKey + ".S ");
                strSDEPS.Append("./FW" + strOffsetPath + "/" + strKey + ".d ");

                vfPrintLog("Create makefile strKey: " + strKey);
                vfPrintLog("Create makefile strOffsetPath: " + strOffsetPath);
            }

            foreach (FileInfo files in Cfiles)
            {
                strSRCS.Append(@"\" + readReturnLine);
                strOBJS.Append(@"\" + readReturnLine);
                strCDEPS.Append(@"\" + readReturnLine);

                strKey = Path.GetFileNameWithoutExtension(files.FullName);

                strSRCS.Append("../FW" + strOffsetPath + "/" + strKey + ".c ");
                strOBJS.Append("./FW" + strOffsetPath + "/" + strKey + ".o ");
                strCDEPS.Append("./FW" + strOffsetPath + "/" + strKey + ".d ");
            }

            if (Cfiles.Length > 0)
            {
                strMakeFileCode.Append(strSRCS.ToString());
                strMakeFileCode.Append("\n\n");
            }

            if (Sfiles.Length > 0)
            {
                strMakeFileCode.Append(strSRCS2.ToString());
                strMakeFileCode.Append("\n\n");
            }

            if (Cfiles.Length > 0 || Sfiles.Length > 0)
            {
                strMakeFileCode.Append(strOBJS.ToString());
                strMakeFileCode.Append("\n\n");
            }

            if (Sfiles.Length > 0)
            {
                strMakeFileCode.Append(strSDEPS.ToString());
                strMakeFileCode.Append("\n\n");
            }

            if (Cfiles.Length > 0)
            {
                strMakeFileCode.Append(strCDEPS.ToString());
                strMakeFileCode.Append("\n\n");
            }

            strMakeFileCode.Append("\n");
            strMakeFileCode.Append("# Each subdirectory must supply rules for building sources it contributes" + readReturnLine);

            if (Sfiles.Length > 0)
            {
                strMakeFileCode.Append(@"FW" + strOffsetPath + "/%.o" +": ../FW" + strOffsetPath + "/%.S");
                strMakeFileCode.Append(readReturnLine);
                strMakeFileCode.Append(@"	@echo 'Building file: $<'" + readReturnLine);
                strMakeFileCode.Append(@"	@echo 'Invoking: Andes C Compiler'" + readReturnLine);
                strMakeFileCode.Append(@"	" + strCompleInfo + readReturnLine);
                strMakeFileCode.Append(@"	@echo 'Finished building: $<'" + readReturnLine);
                strMakeFileCode.Append(@"	@echo ' '" + readReturnLine);
                strMakeFileCode.Append("\n");
            }
            if (Cfiles.Length > 0)
            {
                strMakeFileCode.Append(@"FW" + strOffsetPath + "/%.o" + ": ../FW" + strOffsetPath + "/%.c");
                strMakeFileCode.Append(readReturnLine);
                strMakeFileCode.Append(@"	@echo 'Building file: $<'" + readReturnLine);
                strMakeFileCode.Append(@"	@echo 'Invoking: Andes C Compiler'" + readReturnLine);
                strMakeFileCode.Append(@"	" + strCompleInfo + readReturnLine);
                strMakeFileCode.Append(@"	@echo 'Finished building: $<'" + readReturnLine);
                strMakeFileCode.Append(@"	@echo ' '");
                strMakeFileCode.Append(readReturnLine);
            }

            strMakeFileCode.Append("\n\n");
            string strMakeFilePath = strMakeFileBasePath + strCodePath.Remove(0, strSourceCodeBasePath.Length);
            if (!Directory.Exists(strMakeFilePath))
            {
                int iTryCount = 10;
                do
                {
                    try
                    {
                        Directory.CreateDirectory(strMakeFilePath);
                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                } while (iTryCount-- > 0);
            }
            string strTargetPath = strMakeFileBasePath + strCodePath.Remove(0, strSourceCodeBasePath.Length) + "\\subdir.mk";

            using (FileStream fs = new FileStream(strTargetPath, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(strMakeFileCode.ToString());
                    sw.Close();
                }

                fs.Close();
            }
        }

        private void vfCreateMakeFileInfo(string strPath, string strICType)        //遍歷資料夾，照自定義規則只要有 .c 程式就會呼叫 vfCreatemkFile函數進行創建 subdir.mk檔
        {
            DirectoryInfo DIR = new DirectoryInfo(strPath);
            DirectoryInfo[] directoryInfo = DIR.GetDirectories();

            foreach (DirectoryInfo dirinf in directoryInfo)
            {
                if (lsSpecialMakeFileFolderName.FindIndex(x => dirinf.FullName.Remove(0, strSourceCodeBasePath.Length).StartsWith(x)) < 0)
                {
                    vfCreateMakeFileInfo(dirinf.FullName, strICType);
                }
            }

            FileInfo[] Cfiles = DIR.GetFiles("*.c");
            FileInfo[] Sfiles = DIR.GetFiles("*.s");

            vfPrintLog("S files: " + Sfiles.Length);

            string strMakePath = Path.GetFullPath(DIR.FullName).Remove(0, strSourceCodeBasePath.Length);
            if (strMakePath.ToUpper().Contains("\\Sys".ToUpper()))
            {
                string[] strBuff = strMakePath.Split('\\');
                if (strICType.Equals("6600A"))
                {
                    if (strBuff.Length == 2)
                    {
                        FileInfo file = new FileInfo(Path.GetFullPath(DIR.FullName) + "\\" + "cstartup.s");
                        var list = Sfiles.ToList();
                        int index = list.FindIndex(x => x.FullName.ToLower().Equals(file.FullName.ToLower()));
                        if (index >= 0)         //Check if there is the same file
                        {
                            list.RemoveAt(index);
                            Sfiles = list.ToArray();
                        }
                    }
                }
                else if (strBuff.Length == 3)
                {
                    FileInfo file = new FileInfo(Path.GetFullPath(DIR.FullName) + "\\" + "crt0.S");
                    var list = Sfiles.ToList();
                    if (list.FindIndex(x => x.FullName.Equals(file.FullName, StringComparison.OrdinalIgnoreCase)) < 0)
                    {
                        list.Add(file);
                        Sfiles = list.ToArray();
                    }
                }
            }
            
            if (Cfiles.Length > 0 || Sfiles.Length > 0)
            {
                vfCreatemkFile(Path.GetFullPath(DIR.FullName), Cfiles, Sfiles);        //要有.c檔要在資料夾創建subdir.mk檔
            }
        }

        public bool vbAdjustMakeFileInfo(string strSourCodeLocalPath, ref string strErrorMsg, string strConfigName, string strICType = "")
        {
            bool bResult = false;
            try
            {
                strICType = strICType.ToUpper();
                Console.WriteLine("strSourCodeLocalPath: " + strSourCodeLocalPath);
                this.strConfigName = strConfigName;
                strMakeFileInfo.Clear();
                vfSetSysEnvironmentPath(strSourCodeLocalPath);
                vfSetCompleInfo(strSourCodeLocalPath, strICType);

                vfPrintLog("strSourceCodeBasePath: " + strSourceCodeBasePath);
                vfCreateMakeFileInfo(strSourceCodeBasePath, strICType);      //要遍歷kernal資料夾創建subdir.mk檔

                vfPrintLog("strDebugPath: " + strDebugPath);
                vfPrintLog("strICType: " + strICType);
                bResult = vbCreatBaseMakeFile(strDebugPath, ref strErrorMsg, ref strICType);
                bResult &= vbCreateobjects_mkFile(strDebugPath, ref strErrorMsg);
                bResult &= vbCreatSources_mkFile(strDebugPath, strICType, ref strErrorMsg);

                Console.WriteLine(strMakeFileInfo.ToString());

                return bResult;
            }
            catch (Exception ex)
            {
                strErrorMsg = ex.ToString();

                return bResult;
            }
        }

        public void vfGetICReUseInfor(ref Dictionary<string, string> dicReuserInfo)
        {
            if (File.Exists(strPreBuildFilePath))
            {
                string[] strContent = File.ReadAllLines(strPreBuildFilePath);

                bool blCatch = false;

                Regex objRegExp = new Regex("==.*?\\]");
                for (int row = 0; row < strContent.Length; ++row)
                {
                    if(strContent[row].Contains("IC_CTRL=$(echo ${PRODUCT_SEL}"))
                    {
                        blCatch = true;
                    }

                    if(blCatch)
                    {
                        MatchCollection objMatch = objRegExp.Matches(strContent[row]);

                        if(objMatch.Count > 0)
                        {
                            for (int offset = 0; offset <= 5; ++offset)
                            {
                                ++row;
                                Match objGetIC = Regex.Match(strContent[row], "IC_CTRL.*?=");
                                if(objGetIC.Success)
                                {
                                    string strKey = strContent[row].Split('=')[1].Replace("\"", "").Trim();
                                    for(int count=0; count<objMatch.Count; ++count)
                                    {
                                        if(dicReuserInfo.Keys.Contains(strKey))
                                        {                                            
                                            dicReuserInfo[strKey] = dicReuserInfo[strKey] + "," + objMatch[count].ToString().Substring(2, objMatch[count].ToString().Length - 3).Trim();
                                        }
                                        else
                                        {
                                            dicReuserInfo.Add(strKey, objMatch[count].ToString().Substring(2, objMatch[count].ToString().Length - 3).Trim());
                                        }
                                    }
                                    break;
                                }
                            }
                        }

                        if(strContent[row].Trim().ToLower().Equals("fi"))
                        {
                            return;
                        }
                    }
                }
            }
        }

        public bool vbCreatBaseMakeFile(string strDebugPath, ref string strErrorMsg, ref string strICType)    //產生BaseMakeFile
        {
            if(strICType != "")
            {
                strICType = strICType.Trim();
                Dictionary<string, string> dicReuserInfo = new Dictionary<string, string>();
                vfGetICReUseInfor(ref dicReuserInfo);
                foreach(KeyValuePair<string, string> pair in dicReuserInfo)
                {
                    if(pair.Value.Contains(strICType))
                    {
                        strICType = pair.Key;
                        break;
                    }
                }

                vfPrintLog("MakeFile Log-----ICType:" + strICType);
            }

            if(!Directory.Exists(strDebugPath + "\\output"))
            {
                Directory.CreateDirectory(strDebugPath + "\\output");
            }

            string strSTDMakeFilePath = "";
            if (Global.GBV.strN9ICTable.Contains(strICType.ToUpper()))
            {
                strSTDMakeFilePath = m_fmServer.strCommonFolder + "\\STDFile\\makefile_9882T";
            }
            else if (Global.GBV.strAds511ICTable.Contains(strICType.ToUpper()))
            {
                strSTDMakeFilePath = m_fmServer.strCommonFolder + "\\STDFile\\makefile_6600A";
            }
            else
            {
                strSTDMakeFilePath = m_fmServer.strCommonFolder + "\\STDFile\\makefile";
            }
            
            vfPrintLog("MakeFile Log-----STDMakeFilePath:" + strSTDMakeFilePath);
           
            if (!File.Exists(strSTDMakeFilePath))
            {
                vfPrintLog("Can't find STDFile\\makefile");
                strErrorMsg = "Can't find STDFile\\makefile";
                return false;
            }

            string[] strMakeFileContent = File.ReadAllLines(strSTDMakeFilePath);
            StringBuilder strMakeFilerRecord = new StringBuilder(10240);
            bool blFlag = false;
            bool blFlag1 = false;
            foreach (string SingleWord in strMakeFileContent)
            {
                if (blFlag)
                {
                    if (!blFlag1)
                    {
                        blFlag1 = true;
                        strMakeFilerRecord.Append("-include sources.mk"+readReturnLine);
                        strMakeFilerRecord.Append("-include subdir.mk"+readReturnLine);
                        string[] strInfo = strMakeFileInfo.ToString().Split('\n');
                        foreach (string strSingleInfo in strInfo)
                        {
                            if (strSingleInfo != "")
                            {
                                if (strICType != "")
                                {
                                    if (strSingleInfo.Contains("FW/Chip/") || strSingleInfo.Contains("FW/Drv/") || strSingleInfo.Contains("FW/Sys/"))
                                    {
                                        string[] strFolderInfo = strSingleInfo.Split('/');
                                        if (strFolderInfo.Length >= 4)
                                        {
                                            if (!strFolderInfo[2].Trim().Equals(strICType.Trim()))
                                            {
                                                continue;
                                            }
                                        }
                                        strMakeFilerRecord.Append(strSingleInfo + readReturnLine);
                                        continue;
                                    }
                                }

                                strMakeFilerRecord.Append(strSingleInfo + readReturnLine);
                            }
                        }
                        strMakeFilerRecord.Append("-include objects.mk" + readReturnLine);
                    }
                    else
                    {
                        if (SingleWord != "")
                        {
                            if (!SingleWord.Trim().StartsWith("-include"))
                            {
                                blFlag = false;
                                strMakeFilerRecord.Append(SingleWord + readReturnLine);
                            }
                        }
                        else
                        {
                            strMakeFilerRecord.Append(SingleWord + readReturnLine);
                        }
                    }
                }
                else
                {
                    string temp = SingleWord;
                    if (SingleWord.StartsWith("# All of the sources participating"))//讀取到想要的所在地方後寫入
                    {
                        blFlag = true;
                    }

                    if(SingleWord.Trim().StartsWith("$(CROSS_COMPILE)gcc"))
                    {
                        string strSourceFilePath = strCodeLocalPath + "\\TDDI";          //linker路徑
                        strSourceFilePath = strSourceFilePath.Replace(":", "");
                        strSourceFilePath = "/cygdrive/" + strSourceFilePath.Replace('\\', '/') + "/Lds/linker_script.ld";
                        string strPattern = "/cygdrive/.*/Lds/linker_script.ld";
                        temp = Regex.Replace(SingleWord, strPattern, strSourceFilePath);

                        if (strICType.ToUpper().Contains("79900A"))
                        {
                            temp = temp.Replace("-mcmodel=medium", "-mcmodel=large");
                        }
                    }
                    strMakeFilerRecord.Append(temp + readReturnLine);
                }
            }

            string strTargetPath = strDebugPath + "\\makefile";
            using (FileStream fs = new FileStream(strTargetPath, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(strMakeFilerRecord.ToString());
                    sw.Close();
                }

                fs.Close();
            }

            return true;
        }

        public void vfBackofMakeFile(bool blSuccess)
        {
            string strOriMakePath = strDebugPath + "\\makefile";
            string strTempSavePath = System.Environment.CurrentDirectory + "\\BackMakeFile";
            if (!Directory.Exists(strTempSavePath))                             //创建备份文件夹
            {
                Directory.CreateDirectory(strTempSavePath);
            }

            DateTime nowTime = DateTime.Now;
            if (blSuccess)
            {
                strTempSavePath = strTempSavePath + "\\" + "makefile_" + nowTime.ToString("yyyyMMdd_HHmmss") + "_OK";
            }
            else
            {
                strTempSavePath = strTempSavePath + "\\" + "makefile_" + nowTime.ToString("yyyyMMdd_HHmmss") + "_NG";
            }


            if (!File.Exists(strOriMakePath))       //没有源文件需要备份
            {
                vfPrintLog("File NG");
                return;
            }

            File.Copy(strOriMakePath, strTempSavePath, true);
        }

        public bool vbCreateobjects_mkFile(string strDebugPath, ref string strErrorMsg)      //創建objects.mk
        {
            string cmyPath = m_fmServer.strCommonFolder + "\\STDFile\\objects.mk";
            if (!File.Exists(cmyPath))
            {
                vfPrintLog("Can't find STDFile\\objects.mk");
                strErrorMsg = "Can't find STDFile\\objects.mk";
                return false;
            }

            string StrTempPath = strDebugPath + "\\objects.mk";
            File.Copy(cmyPath, StrTempPath, true);
            return true;
        }

        public bool vbCreatSources_mkFile(string strDebugPath, string strICType, ref string strErrorMsg)     //創建sources.mk
        {
            string strCommonMakePath = m_fmServer.strCommonFolder + "\\STDFile\\sources.mk";

            if (!File.Exists(strCommonMakePath))
            {
                vfPrintLog("Can't find STDFile\\sources.mk");
                strErrorMsg = "Can't find STDFile\\sources.mk";
                return false;
            }
            string[] strMakeFileContent = File.ReadAllLines(strCommonMakePath);
            StringBuilder strMakeFilerRecord = new StringBuilder(10240);

            bool blFlag = false;
            bool blFlag1 = false;
            foreach (string SingleWord in strMakeFileContent)
            {
                if (blFlag)
                {
                    if (!blFlag1)
                    {
                        blFlag1 = true;
                        string[] strInfo = strMakeFileInfo.ToString().Split('\n');
                        foreach (string strSingleInfo in strInfo)
                        {
                            if (strSingleInfo != "")
                            {
                                strMakeFilerRecord.Append(Path.GetDirectoryName(strSingleInfo.Remove(0, 8).Trim()).Replace('\\', '/') + @" \" + readReturnLine);
                            }
                        }
                    }
                    else
                    {
                        if (SingleWord != "")
                        {
                            if (!SingleWord.Trim().StartsWith("FW"))
                            {
                                blFlag = false;
                                strMakeFilerRecord.Append(SingleWord + readReturnLine);
                            }
                        }
                        else
                        {
                            strMakeFilerRecord.Append(SingleWord + readReturnLine);
                        }

                    }
                }
                else
                {
                    if (SingleWord.StartsWith("SUBDIRS :="))//讀取到想要的所在地方後寫入
                    {
                        blFlag = true;
                    }
                    strMakeFilerRecord.Append(SingleWord + readReturnLine);
                }

            }

            string strTargetPath = strDebugPath + "\\sources.mk";
            using (FileStream fs = new FileStream(strTargetPath, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(strMakeFilerRecord.ToString());
                    sw.Close();
                }

                fs.Close();
            }

            return true;
        }

        public void vfAdjustMakeFileInfo()
        {
            string strFWCFilePath = "";
            string strDrvMakeFilePath = "";

            Match objMatch;
            List<string> lsCFileName = new List<string>();

            vfGetSourceCodeICNames(ref lsSourceCodeICName);
            foreach (string ICName in lsSourceCodeICName)
            {
                strFWCFilePath = strCFileBasePath + "\\" + ICName;
                strDrvMakeFilePath = strMakeFileBasePath + "\\Drv\\" + ICName + "\\subdir.mk";

                if (Directory.Exists(strFWCFilePath) && File.Exists(strDrvMakeFilePath))
                {
                    string[] files = Directory.GetFiles(strFWCFilePath, "*.c");
                    foreach (string fileName in files)
                    {
                        lsCFileName.Add(Path.GetFileName(fileName));
                    }
                    string strDrvMakeFileContent = File.ReadAllText(strDrvMakeFilePath);
                    objMatch = Regex.Match(strDrvMakeFileContent, ".*/FW/Drv/" + ICName + "/.*.c");
                    for (int row = 0; row < objMatch.Groups.Count; ++row)
                    {
                        Console.WriteLine(objMatch.Groups[row].ToString());
                    }
                }
            }
        }

        #endregion
        private void vfPrintLog(string strMessage)
        {
            m_fmServer.vfPrintLog("MakeFile Log : " + strMessage);
        }
    }
}
