// Stand-in for LineTuning.dll (TPTestStudio\LineTest), the line-tuning tool that AutoLineTest loads
// by reflection (type LineTuning.LineTuning) and drives through its vb*/vf*/vs* members. It reads
// the line drawings the client uploaded (CSV rows "target,measured" per point: horizontal,
// vertical and cross lines, or the star-sign set), takes each set's mean error (target - measured,
// rounded) and writes it as LINE_TUNING_<SET>_OFFSET, with the radius of phi, into the template's
// parameter_tuning.h. Built by stubs/cloudbuild/up with mcs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyFileVersion("1.2.0.0")]

namespace LineTuning
{
    public class LineTuning
    {
        string strError = "";
        string strTemplateFolder = "";
        bool boStar;
        int inRadiusOfPhi;
        readonly Dictionary<string, string> dicModel = new Dictionary<string, string>();

        bool vbFail(string strMessage) { strError = strMessage; return false; }

        public bool vbInit() { strError = ""; dicModel.Clear(); return true; }
        public void vfDoNotPopUpMessage() { }
        public string vsGetErrorMessage() { return strError; }
        public void vfCloseLineTuningTool() { }

        public bool vbSetTemplateFolder(string strPath)
        {
            strTemplateFolder = strPath.Replace('\\', '/');
            return File.Exists(Path.Combine(strTemplateFolder, "parameter_tuning.h")) || vbFail("parameter_tuning.h not found in " + strPath);
        }

        public bool vbSetStarCondition(bool boStarSign) { boStar = boStarSign; return true; }
        public bool vbSetStarCModelPath(string strPath) { return vbModel("STAR", strPath); }
        public bool vbSetHorizontalCModelPath(string strPath) { return vbModel("HORIZONTAL", strPath); }
        public bool vbSetVerticalCModelPath(string strPath) { return vbModel("VERTICAL", strPath); }
        public bool vbSetCrossCModelPath(string strPath) { return vbModel("CROSS", strPath); }

        bool vbModel(string strName, string strPath)
        {
            strPath = strPath.Replace('\\', '/');
            if (!File.Exists(strPath))
                return vbFail("CModel file not found: " + Path.GetFileName(strPath));
            dicModel[strName] = strPath;
            return true;
        }

        public bool vbSetRadiusOfPhi(int inRadius) { inRadiusOfPhi = inRadius; return inRadius > 0 || vbFail("Radius of phi must be positive"); }
        public bool vbSetNotchCapsumCompensation(int inWidth, int inHeight) { return inWidth > 0 && inHeight > 0 || vbFail("Bad notch size"); }
        public bool vbSetTouchEdgeValue(double dbValue) { return dbValue >= 0 && dbValue < 1 || vbFail("Bad touch edge value"); }
        public bool vbSetCircleCenterInVA(bool boInVa) { return true; }

        public bool vbRun()
        {
            string[] astrNeeded = boStar ? new[] { "STAR" } : new[] { "HORIZONTAL", "VERTICAL", "CROSS" };
            string strFile = Path.Combine(strTemplateFolder, "parameter_tuning.h");
            string strText = File.ReadAllText(strFile);
            foreach (string strName in astrNeeded)
            {
                if (!dicModel.ContainsKey(strName))
                    return vbFail(strName + " CModel path not set");
                List<double> lsError = new List<double>();
                foreach (string strLine in File.ReadAllLines(dicModel[strName]))
                {
                    string[] astrCell = strLine.Split(',');
                    double dbTarget, dbMeasured;
                    if (astrCell.Length >= 2 && double.TryParse(astrCell[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dbTarget)
                        && double.TryParse(astrCell[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dbMeasured))
                        lsError.Add(dbTarget - dbMeasured);
                }
                if (lsError.Count == 0)
                    return vbFail("No line points in " + Path.GetFileName(dicModel[strName]));
                strText = vsSetDefine(strText, "LINE_TUNING_" + strName + "_OFFSET", ((int)Math.Round(lsError.Average())).ToString());
            }
            strText = vsSetDefine(strText, "LINE_TUNING_RADIUS_OF_PHI", inRadiusOfPhi.ToString());
            File.WriteAllText(strFile, strText);
            return true;
        }

        static string vsSetDefine(string strText, string strName, string strValue)
        {
            string strLine = "#define " + strName.PadRight(32) + "( " + strValue + " )";
            Regex regex = new Regex("#define\\s+" + strName + "\\s.*");
            return regex.IsMatch(strText) ? regex.Replace(strText, strLine) : strText.TrimEnd('\r', '\n') + "\r\n" + strLine + "\r\n";
        }
    }
}
