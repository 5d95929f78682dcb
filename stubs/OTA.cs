// Stand-in for the OTAUpgrade library, which asks an update server whether a newer build of the
// program exists (no such server is available). vsStartCheckNewVersion answers as that check does,
// through <startup folder>\OTAUpgradeInfo.ini: [OTAUpgrade] HaveNewVer = 1 when the version
// published in [OTAUpgrade] NewVersion of that file is newer than the running one, else 0.
using System;

namespace OTAUpgrade
{
    public class OTA
    {
        public string vsStartCheckNewVersion(string strProgramName, string strVersion, string strStartupPath, bool boCheckOnly)
        {
            string strIniPath = strStartupPath + "\\OTAUpgradeInfo.ini";
            string strNewVersion = Global.Tool.IniReadValue("OTAUpgrade", "NewVersion", strVersion, 256, strIniPath);
            Version verNew, verNow;
            bool boHaveNew = Version.TryParse(strNewVersion, out verNew) && Version.TryParse(strVersion, out verNow) && verNew > verNow;
            Global.Tool.IniWriteValue("OTAUpgrade", "HaveNewVer", boHaveNew ? "1" : "0", strIniPath);
            return boHaveNew ? strNewVersion : strVersion;
        }
    }
}
