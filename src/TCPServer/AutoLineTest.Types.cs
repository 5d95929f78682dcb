/*
 * Declares delegate signatures and plain value-type records nested in AutoLineTest: one holding a
 * code fetch's result, one holding a line test's account, endpoint, status and values, and one
 * pairing two SVN paths. Being structs, they are copied on assignment, and a default instance
 * leaves every string null.
 */
using System.Linq.Expressions;
using System.Windows.Forms;

using Ionic.Zip;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http;


namespace TCPServer
{
    partial class AutoLineTest
    {
        private delegate void SetTextCallback(string text);
        private delegate void UpdateUI(string strMessage, Control ctl);

        public struct GetCodeResult
        {
            public string strAccount;
            public string strSVNPath;
            public string strSVNLocalCheckoutPath;
            public string strSVNiniPath;
            public string strTimeTicks;
        }
        public struct LineTestInfo
        {
            public string strAccount;
            public string strEndPoint;
            public string strFTPFolderName;
            public string strStatus;
            public string strDPValue;
            public string strMPValue;
            public string strSVNPath;
            // 紀錄搜到的Fw ver
            public string strFWVer;

            public string strTimeTicks;

            public m_fmServer.BuildType buildType;
        }

        /// <summary>
        /// Private, unlike the other two structs, so it can only be used inside AutoLineTest.
        /// </summary>
        private struct GetFWHexInfo
        {
            public string strAccount;
            public string strEndPoint;
            public string strSVNPath1;
            public string strSVNPath2;
        }
    }
}
