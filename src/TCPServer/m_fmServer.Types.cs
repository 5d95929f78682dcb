/*
 * Declares the server form's nested enums, data structs and private delegate types. It also
 * defines an SVN client that signs in with the form's static SVN username and password, and an
 * extension method that switches double buffering on or off for a DataGridView through reflection.
 * The structs only hold fields, so every rule about their contents lies with the code that fills
 * them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.IO.Ports;
using SharpSvn;
using Newtonsoft.Json;
using System.Net.Http;
using Microsoft.Office.Interop.Excel;
using System.Security.Cryptography;
using System.Reflection;
using System.Web;
using TCPServer;
using Ionic.Zip;




namespace TCPServer
{
    public partial class m_fmServer : System.Windows.Forms.Form
    {
        /// <summary>
        /// NONE is the first member, so a default or unassigned ProjSetMode reads as NONE.
        /// </summary>
        public enum ProjSetMode
        {
            NONE,
            DELETE,
            RENAME,
            ADD
        }
        /// <summary>
        /// Running is the zero value, so default(Status) is Running rather than Done.
        /// </summary>
        public enum Status
        {
            Running,
            Done,
            Crash,
        }
        public enum BuildType
        {
            CloudBuild,
            CloudBuild_Automobile,
            AutoTuning,
            AutoTuning_OneDragon,
            AutoLineTest,
            AutoLineTest_OnlyBuildCode
        }
        private struct SVNInfo
        {
            public int inID;
            public string IDIniKeyName;
            public string strExcelPath;
            public string strSVNType;
            public string strXMLName;
            public string strXMLSVNPath;
            public string strName;
        }
        struct SVNCheckOutInfo
        {
            public string strSVNUrl;
            public string strCheckOutPath;
        }
        private struct QueryInfo
        {
            public string strAccount;
            public string strPath;
            public string strEndPoint;
            public bool boTouchProject;
            public bool boOnlyGetFWVer;
        }
        public struct ICFWTable
        {
            public List<string> lsSupIC;
            public Version FWVer;
            public string strProductPath;
        }
        public struct BuildItemInfo
        {
            public string strPath;
            public string strUserFolder;
            public string strAutoTuningFTP;
            public BuildType stuBuildType;
            public string strFWVersion;
            public bool boAutoTunigForCustomer;
        }
        public struct BuildInfo
        {
            public string strAccount;
            public string strEndPoint;
            public string strFileName;
            public string strStatus;
        }

        /// <summary>
        /// As a struct this is copied on assignment, so changing inNotAckCount on a copy taken from
        /// a collection leaves the stored element unchanged until the copy is written back.
        /// </summary>
        public struct SocketInfo
        {
            public string strAccount;
            public string strEndPoint;
            public NetworkStream netStr;
            public StreamWriter sw;
            public int inNotAckCount;
        }
        private delegate void DownloadUI(Control ctl);
        private delegate void SetTextCallback(string text);
        private delegate void delConnectCentercontrol();
        /// <summary>
        /// Callers that leave out boSaveLog get true.
        /// </summary>
        private delegate void UpdateUI(string strMessage, Control ctl, bool boSaveLog = true);
    }

    public class AutoLoginSvnClient : SvnClient
    {
        /// <summary>
        /// The username and password arguments are not read here; the credentials always come from
        /// the form's static fields.
        /// </summary>
        public AutoLoginSvnClient(string username = "", string password = "")
        {
            // Clearing first removes the previously registered authentication handlers before the
            // default credentials are set.
            Authentication.Clear();

            Authentication.DefaultCredentials = new NetworkCredential(m_fmServer.strSVNUsername, m_fmServer.strSVNPassword);



        }
    }

    public static class DoubleBufferDataGridView
    {
        public static void DoubleBufferedDataGirdView(this DataGridView dgv, bool flag)
        {
            Type dgvType = dgv.GetType();
            // DoubleBuffered is a protected member of Control, so it is reached by reflection with
            // NonPublic and Instance flags; GetType gives the runtime type, so derived grids work
            // too.
            PropertyInfo pi = dgvType.GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);

            pi.SetValue(dgv, flag, null);
        }
    }
}
