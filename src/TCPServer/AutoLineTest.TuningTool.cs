/*
 * Configures and runs an externally loaded line-tuning tool for one account. It loads the tool's
 * assembly from disk and creates an instance via reflection. It calls the tool's setters in a
 * fixed order (template folder, pattern type, model CSVs, phi radius, compensation values, circle
 * option) and then runs it. Settings come from the account's AutoLineTestSetting.ini. The first
 * failing step appends the tool's error text to strErrorMessage and returns false.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Global;

namespace TCPServer
{
    partial class AutoLineTest
    {
        private bool vbRunLineTuningTool(string strAccount, string strTemplateFolderPath, ref string strErrorMessage)
        {
            string strHostPath;
            Type comType;
            dynamic comObj;
            bool bStarSignPattern;
            int iRadiusOfPhi;
            bool bCircleInVa;

            // The trailing backslash lets the CSV and INI file names be appended directly.
            strHostPath = Application.StartupPath + "\\Data\\FTPData\\" + strAccount + "\\";

            //實體化 DLL內的Class(Com)
            byte[] assemblyBytes = System.IO.File.ReadAllBytes(
                System.Windows.Forms.Application.StartupPath + @"\TPTestStudio\LineTest\LineTuning.dll");
            // Every call reads the DLL bytes and loads a new copy of the assembly.
            Assembly dynamicLoadDll = Assembly.Load(assemblyBytes);
            comType = dynamicLoadDll.GetType("LineTuning.LineTuning");
            // The object is dynamic, so member names are bound at run time; a member the tool
            // lacks throws rather than returning false.
            comObj = Activator.CreateInstance(comType);
            vfPrintLog("Load LineTuning.dll Success");

            //Check(Com)
            if (!comObj.vbInit())
            {
                // Each failing step appends its message plus a newline, so the caller's existing
                // text is kept.
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }
            else
                comObj.vfDoNotPopUpMessage();

            if (!comObj.vbSetTemplateFolder(strTemplateFolderPath))
            {
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }

            // Only the value 1 selects star mode; a missing key defaults to 0, giving false.
            bStarSignPattern = Global.Tool.IniReadValue("LineTuning", "IsStarSignPattern", 0, 256, strHostPath + "AutoLineTestSetting.ini") == 1;

            if (!comObj.vbSetStarCondition(bStarSignPattern))
            {
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }

            // Star mode needs a single model CSV. Otherwise the horizontal, vertical and cross
            // CSVs are all set.
            if (bStarSignPattern)
            {
                if (!comObj.vbSetStarCModelPath(strHostPath + @"StarSignFile_LineTuning.csv"))
                {
                    strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                    return false;
                }
            }
            else
            {
                if (!comObj.vbSetHorizontalCModelPath(strHostPath + @"Horizontal_LineTuning.csv"))
                {
                    strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                    return false;
                }

                if (!comObj.vbSetVerticalCModelPath(strHostPath + @"Vertical_LineTuning.csv"))
                {
                    strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                    return false;
                }

                if (!comObj.vbSetCrossCModelPath(strHostPath + @"Cross_LineTuning.csv"))
                {
                    strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                    return false;
                }
            }


            // The INI text is parsed as a double, doubled and truncated. The default "5" gives 10
            // and "2.7" gives 5. Non-numeric text throws instead of returning false.
            iRadiusOfPhi = (int)(double.Parse(
                Global.Tool.IniReadValue("LineTuning", "RadiusOfPhi", "5", 256, strHostPath + "AutoLineTestSetting.ini")) * 2);
                vfPrintLog("LineTuning Phi = " + iRadiusOfPhi);

            if (!comObj.vbSetRadiusOfPhi(iRadiusOfPhi))
            {
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }

            // These values are fixed here rather than read from the INI file.
            if (!comObj.vbSetNotchCapsumCompensation(70, 150))
            {
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }

            if (!comObj.vbSetTouchEdgeValue(0.2))
            {
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }

            // The default is 1, so a missing key gives true.
            bCircleInVa = (Global.Tool.IniReadValue("LineTuning", "CircleInVa", 1, 256, strHostPath + "AutoLineTestSetting.ini") == 1 ? true : false);
                vfPrintLog("LineTuning CircleInVa = " + bCircleInVa);

            if (!comObj.vbSetCircleCenterInVA(bCircleInVa))
            {
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }


            if (!comObj.vbRun())
            {
                strErrorMessage += comObj.vsGetErrorMessage() + "\n";
                return false;
            }

            // The tool is closed only after vbRun succeeds; the early returns skip this call.
            comObj.vfCloseLineTuningTool();
            return true;
        }
    }
}
