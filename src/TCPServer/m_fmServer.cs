/*
 * Holds the state of a Windows Forms build server and the helpers it uses to prepare a queued
 * firmware build. The constructor sets up a group of disabled System.Timers timers and creates the
 * log and temp folders. It then loads SVN paths and credentials from the default INI file and
 * builds the SVNInfo table, whose XML paths copy those freshly read values, so the INI reads must
 * come first. Recursive file and directory searches and an FTP download routine pull a task's
 * build inputs from the FTP queue folder into local paths. All FTP access goes through the static
 * ftp runner that the constructor creates, and the Automobile and AutoLineTest helpers receive
 * this form instance when they are built.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Timers;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Ionic.Zip;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TCPServer {
	public partial class m_fmServer : Form {
		private Encoding encoding = Encoding.GetEncoding("big5");
		public List<SocketInfo> lsSocketInfo = new List<SocketInfo>();
		public List<BuildInfo> lsBuildInfo = new List<BuildInfo>();
		/// <summary>
		/// These are System.Timers timers, so their Elapsed handlers run on thread-pool threads
		/// rather than the UI thread. The constructor wires each handler and interval but leaves
		/// every timer disabled.
		/// </summary>
		private System.Timers.Timer timerQuery = new System.Timers.Timer();
		private System.Timers.Timer timerTimeOut = new System.Timers.Timer();
		private System.Timers.Timer timerUpdate = new System.Timers.Timer();
		private System.Timers.Timer timerUpdateXml = new System.Timers.Timer();
		private System.Timers.Timer timerSetProject = new System.Timers.Timer();
		private System.Timers.Timer timerMainServer = new System.Timers.Timer();
		private DataReceivedEventHandler OutDataReceivedEventHandlerbuf;
		private DataReceivedEventHandler ErrDataReceivedEventHandlerbuf;
		private List<string> lsstrUploadFiles;
		private int inGlassID, inModuleID, inTerminalID;
		public int inPocessID = -1;
		/// <summary>
		/// Non-generic queues hold plain objects, so every dequeued item has to be cast back to its
		/// type.
		/// </summary>
		public System.Collections.Queue queue = new System.Collections.Queue();
		private System.Collections.Queue queueQuery = new System.Collections.Queue();
		private System.Collections.Queue queueSetProject = new System.Collections.Queue();
		public bool boFirstFail = true;
		private bool boShowCommand = true;
		public int inTimeOutCount = 0;
		private int inCheckOTATimeCount = 0;
		/// <summary>
		/// This runner is static, so the one created by the constructor is shared by every instance
		/// of the form and by the FTP helpers below. It stays null until the first form is
		/// constructed.
		/// </summary>
		public static FTPTest.FTP_Runner ftp;
		private OTAUpgrade.OTA otaCheckVer = new OTAUpgrade.OTA();
		private bool boBISTModeON = false;
		public bool boTaskRuning = false;
		//______filepath______

		public string strSVNSourcePath = "";
		public string strSVNTargerPath = "";
		public string strSVNNGTargerPath = "";
		public string strSVNClientSetting = "";

		public string strAutomobileSVNSourcePath = "";
		public string strAutomobileSVNTargerPath = "";

		public readonly string strBaseCodeName = @"\TDDI";
		/// <summary>
		/// The constructor replaces this release prefix with the debug prefix, so this initial
		/// value is overwritten before the constructor returns.
		/// </summary>
		private string strReleaseCodeStartName = @"\Official_Trunk_Release_v";
		private string strTargetHexFolderPath = "";
		private string strFileType = "";
		private string strSpecificFileType = "";

		public bool boExistReadMe = false;
		public bool boExistGIPExcelFile = false;
		public bool boFirstRun;
		private bool boRecAA = false;
		public bool boOfficialFWCode = false;
		public bool boSkipGIP = false;

		private string strFWVersion = "", strFWCoreVersion = "", strFWRevision = "", strFWRevisionCheck = "", strCurrGipIniVer = "0";

		private string strProjectFolderName = "";
		private string strSVNFolderName = "";

		public string strAdditionalInfo = "";
		//input
		private string strChip = "", strInterface = "", strDDIMode = "", strGlassFactory = "", strGlassFactoryASCII = "", strGlassSize = "", strNotchType = "";
		private string strSVNType = "", strGlassModel = "", strDesignHouse = "", strDesignHouseASCII = "", strModuleFactory = "", strModuleFactoryASCII = "";
		private string strModuleFactoryShow = "", strBrandName = "", strBrandNameASCII = "", strBrandNameShow = "", strItem = "", strBISTMode = "";
		public string strApplicant = "", strUserName = "", strSpecificUserName = "";
		public string strCommitPath = "", strCommitRevision = "";


		public string strMakeFileFolderPath = "";
		public string strProjectPathConfig = "";
		public string strProjectPathSVN = "";
		public string strErrorMessage = "";

		public bool boTaskNeedFTPData = true;

		public string strOfficialRelease = "", strTargetHexFileName = "";
		public string strProjectID = "";

		private string strAckCMD = "IXBENIX,AA,00,END";
		private string strCurrentFWCodeSVNPath = "";

		public string strTaskBackupSection = "";

		private int inRunTaskSubServer = -1;

		private Dictionary<string, string> dicCheckSame = new Dictionary<string, string>();

		#region CloudBuild/AutoTuning
		/// <summary>
		/// Resolved against the executable's startup folder when the form is created.
		/// </summary>
		private string strBuildCodePathIni = System.IO.Path.Combine(Application.StartupPath, "AutoTuningWork\\BuildCodePath.ini");

		private bool boAutoTunigForCustomer = false;
		private Queue queueCmodel = new Queue();
		private Queue queueAutoTuning = new System.Collections.Queue();
		private System.Timers.Timer timerAutoTuning = new System.Timers.Timer();
		private System.Timers.Timer timer_Content = new System.Timers.Timer();
		/// <summary>
		/// Initialised from strCommonFolder, which must therefore be static or const, because field
		/// initialisers cannot read instance members.
		/// </summary>
		private string strAutoTuningXMLPath = strCommonFolder + "\\ClientSetting\\SVNClientSettingDebug\\AutoTuningXML";
		private string strCloudBuildProjectFTPShareBasePath = "AutoTuningXml";
		private List<string> lsstrNeedDownLoadFiles = new List<string>();
		private TreeView m_treeViewContent;
		private List<string> lsstrTuningItem;
		private string strAutoTuningDataTime = "";
		private string strAutoTuningFinalFWVer = "";
		private string strAutoTuningFinalMPVer = "";
		private string strDownloadAutoTuningPath = "";

		private BuildType stuCurrentBuildType;
		#endregion
		#region Cloud Build V2

		public string strMainServerIP = "192.168.7.225";

		public bool boSubServer = false, boHaveNewVer = false, boUpdateSubReady = false;
		public string strCurrentStatus = LogStatus.NONE.ToString();

		private int inMainDisconnetCount = 0;
		public string strBuildResult = LogStatus.NN.ToString();
		public string strFinalRunner = "", strFinalType = "";
		private bool boRunBackupTask = false, boHaveBuildResult = false;
		public int inMultiBuildNumber = 8;
		public List<MultiBuildTCP> lsMultiBuildTCP = new List<MultiBuildTCP>();
		private TcpListener tcpListener;
		public TcpListener tcpMultiBuild;
		private Thread thread;
		private Task tasWaitCheckOutSVNInfo;
		public Process process;

		private List<SVNInfo> lsSVNInfo = new List<SVNInfo>();
		private Dictionary<string, string> dicCurrentSubBuild = new Dictionary<string, string>();

		public bool boNeedUpdateNewXML = false, boGetExcelID_Flag = false, boCommitFolder_Flag = false, boWriteExcel_Flag = false;
		/// <summary>
		/// A System.Threading Mutex has thread affinity: the thread that waits on it must be the
		/// one that releases it.
		/// </summary>
		private System.Threading.Mutex mutex_ParsingData = new Mutex();
		public bool boWaitResponse = false, boMainResult = false;
		private object oBackupTaskInfo;
		public object queueFailItem;
		#endregion
		private Automobile automobile;
		private AutoLineTest autoLineTest;
		#region InitializeComponent
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label m_lbConnectCount;
		private System.Windows.Forms.Button m_btSetting;
		private System.Windows.Forms.TextBox m_txbConnectCount;
		public RichTextBox m_rtbLog;
		private System.Windows.Forms.Button m_btSend;
		private System.Windows.Forms.TextBox m_txbMessage;
		private System.Windows.Forms.Label m_lbMessage;
		private System.Windows.Forms.TextBox m_txbEndPoint;
		private System.Windows.Forms.Label m_lbEndPoint;
		public RichTextBox m_rtbCommand;
		private System.Windows.Forms.Label m_lbUserCount;
		private GroupBox m_gbxStatus;
		private GroupBox m_gbxLog;
		private GroupBox m_gbxCommand;
		private GroupBox m_gbxControl;
		private RichTextBox m_rtbReciver;
		private GroupBox m_gbxReciver;
		private GroupBox m_gbxMessage;
		private GroupBox m_gbxInfo;
		private Label m_lbOnlineUser;
		private RichTextBox m_rtbUser;
		public Label m_lbScepter;
		private Label m_lbQueue;
		public RichTextBox m_rtbQueue;
		private Label m_lbQuery;
		public RichTextBox m_rtbQuery;
		private TextBox m_txbPoint;
		private Label label2;
		private TextBox m_txbIP;
		private Label label1;
		private Button m_btnSetWork;
		private DataGridView m_dgvSubServerStatus;
		private DataGridViewTextBoxColumn ip;
		private DataGridViewTextBoxColumn path;
		private DataGridViewTextBoxColumn status;
		private DataGridViewTextBoxColumn task;
		private Button m_btnClearSameDic;
		private Label m_lbNotice;
		private Panel m_panelSubServer;
		private CheckBox m_ckbShowCommand;
        public Label m_lbFWVersion_AM;
        public Label m_lbFWVersion;
		#endregion
		#region Initial Function

		/// <summary>
		/// InitializeComponent must run first, because m_dgvSubServerStatus is passed to the
		/// double-buffer helper below and is created there.
		/// </summary>
		public m_fmServer() {
			InitializeComponent();
			// Each timer starts disabled with AutoReset true, so once some routine enables it, it
			// keeps firing at its interval until it is disabled again. The intervals are 1 s for
			// the query, timeout, auto-tuning, set-project and main-server timers, 60 s for
			// update, 120 s for XML update and 10 min for content.
			this.timerQuery.Enabled = false;
			this.timerQuery.Interval = 1000; //1 sec
			this.timerQuery.Elapsed += new System.Timers.ElapsedEventHandler(this.timerQuery_Tick);
			this.timerQuery.AutoReset = true;

			this.timerTimeOut.Enabled = false;
			this.timerTimeOut.Interval = 1000; //1000msec = 1sec
			this.timerTimeOut.Elapsed += new System.Timers.ElapsedEventHandler(this.timerTimeOut_Tick);
			this.timerTimeOut.AutoReset = true;

			this.timerUpdate.Enabled = false;
			this.timerUpdate.Interval = 60000;//ms
			this.timerUpdate.Elapsed += new System.Timers.ElapsedEventHandler(this.timerUpdate_Tick);
			this.timerUpdate.AutoReset = true;

			this.timerAutoTuning.Enabled = false;
			this.timerAutoTuning.Interval = 1000;
			this.timerAutoTuning.Elapsed += new System.Timers.ElapsedEventHandler(this.timerAutoTuning_Tick);
			this.timerAutoTuning.AutoReset = true;

			this.timer_Content.Enabled = false;
			this.timer_Content.Interval = 600000; //10 mins
			this.timer_Content.Elapsed += new System.Timers.ElapsedEventHandler(this.vfTimerContentTick);
			this.timer_Content.AutoReset = true;

			this.timerUpdateXml.Enabled = false;
			this.timerUpdateXml.Interval = 120000;//ms
			this.timerUpdateXml.Elapsed += new System.Timers.ElapsedEventHandler(this.timerUpdateXml_Tick);
			this.timerUpdateXml.AutoReset = true;

			this.timerSetProject.Enabled = false;
			this.timerSetProject.Interval = 1000; //1 sec
			this.timerSetProject.Elapsed += new System.Timers.ElapsedEventHandler(this.timerSetProject_Tick);
			this.timerSetProject.AutoReset = true;

			this.timerMainServer.Enabled = false;
			this.timerMainServer.Interval = 1000; //1 sec
			this.timerMainServer.Elapsed += new System.Timers.ElapsedEventHandler(this.timerMainServer_Tick);
			this.timerMainServer.AutoReset = true;

			DoubleBufferDataGridView.DoubleBufferedDataGirdView(m_dgvSubServerStatus, true);

			// Each folder is created only if it is missing, and CreateDirectory also creates any
			// missing parent folders.
			if (!Directory.Exists(strLogFolderPath))
				Directory.CreateDirectory(strLogFolderPath);
			if (!Directory.Exists(strDataTemp))
				Directory.CreateDirectory(strDataTemp);

			//////////

			strFWVersion = vsIniReadValue("Server Parameter", "FWVersion", "", System.Convert.ToInt32(256), strIniDefaultPath);
			// Each INI read passes an empty string as the default and 256 as the size argument,
			// and reads from strIniDefaultPath.
			strSVNUsername = vsIniReadValue("SVN Login", "UserName", "", System.Convert.ToInt32(256), strIniDefaultPath);
			strSVNPassword = vsIniReadValue("SVN Login", "Password", "", System.Convert.ToInt32(256), strIniDefaultPath);

			// Overrides the field's release prefix with the debug one. The SVN keys read next are
			// likewise the Debug225 variants.
			strReleaseCodeStartName = "\\Trunk_Debug_v";
			strSVNSourcePath = vsIniReadValue("SVN Path", "SVNSourcePathDebug225", "", System.Convert.ToInt32(256), strIniDefaultPath);
			strSVNTargerPath = vsIniReadValue("SVN Path", "SVNTargerPathDebug225", "", System.Convert.ToInt32(256), strIniDefaultPath);
			strSVNNGTargerPath = vsIniReadValue("SVN Path", "SVNNGTargerPathDebug225", "", System.Convert.ToInt32(256), strIniDefaultPath);
			strSVNClientSetting = vsIniReadValue("SVN Path", "SVNClientSettingDebug", "", System.Convert.ToInt32(256), strIniDefaultPath);
			strAutomobileSVNSourcePath = vsIniReadValue("SVN Path", "AutomobileSVNSourcePathDebug225", "", System.Convert.ToInt32(256), strIniDefaultPath);
			strAutomobileSVNTargerPath = vsIniReadValue("SVN Path", "AutomobileSVNTargerPathDebug225", "", System.Convert.ToInt32(256), strIniDefaultPath);
			// This call must follow the reads above. vfIniSVNInfo copies strSVNTargerPath and
			// strAutomobileSVNTargerPath into its entries at this moment, so later reassignments
			// of those fields do not reach lsSVNInfo.
			vfIniSVNInfo();

			//////////
			ftp = new FTPTest.FTP_Runner(strFTPConstr, strFTPUseID, strFTPPassWord, "");
			// Writes the string "True" through the shared registry helper, using the ShortCheck
			// and ServerStyle names.
			Global.Tool.vfRegWriteValue("ShortCheck", "ServerStyle", true.ToString(), @"Software\WELROVIK\TestStudio");
			// If either helper's constructor throws, the error is only shown in a message box and
			// the form still finishes constructing. A failure in Automobile leaves both fields
			// null, and a failure in AutoLineTest leaves only autoLineTest null.
			try {
				automobile = new Automobile(this);
                autoLineTest = new AutoLineTest(this);
            } catch (Exception ex) {
				MessageBox.Show("Get SVN Error!\n" + ex.ToString());
			}
		}

		/// <summary>
		/// Replaces lsSVNInfo with six fixed entries. Agent, Internal and Others use
		/// CloudBuildDebug225.xml, while GlassVerify, Product and Test use Automobile_Debug.xml.
		/// Every entry starts with inID 0 and names its INI key in IDIniKeyName.
		/// </summary>
		private void vfIniSVNInfo() {
			string strAutomobileXmlName = "Automobile_Debug.xml";
			string[] arrsXmlName = { "CloudBuildDebug225.xml", strAutomobileXmlName };

			lsSVNInfo = new List<SVNInfo>();
			SVNInfo infoTemp;
			//Agent Task
			infoTemp = new SVNInfo();
			// strSVNType holds a comma-separated list in the Internal and Others entries, and a
			// single type in the rest.
			infoTemp.strSVNType = "Agent";
			infoTemp.strName = "Agent";
			infoTemp.strExcelPath = strCheckoutFolderPathV2 + @"\Agent\HistoryBuildInfo\GlassBuildInfo.xlsx";
			infoTemp.inID = 0;
			infoTemp.IDIniKeyName = "TDDIAgentID";
			infoTemp.strXMLName = arrsXmlName[0];
			infoTemp.strXMLSVNPath = strSVNTargerPath;
			lsSVNInfo.Add(infoTemp);
			//Internal Task
			infoTemp = new SVNInfo();
			infoTemp.strSVNType = "GeneralCustomer,ImportantCustomer";
			infoTemp.strName = "Internal";
			infoTemp.strExcelPath = strCheckoutFolderPathV2 + @"\Internal\HistoryBuildInfo\InternalBuildInfo.xlsx";
			infoTemp.inID = 0;
			infoTemp.IDIniKeyName = "TDDIInternalID";
			infoTemp.strXMLName = arrsXmlName[0];
			// Only the Internal entry appends a subfolder to the target path; Agent and Others use
			// strSVNTargerPath itself.
			infoTemp.strXMLSVNPath = strSVNTargerPath + @"\Internal";
			lsSVNInfo.Add(infoTemp);
			//Others Task
			infoTemp = new SVNInfo();
			infoTemp.strSVNType = "Others,Test";
			infoTemp.strName = "Others";
			infoTemp.strExcelPath = strCheckoutFolderPathV2 + @"\Others\OthersBuildInfo.xlsx";
			infoTemp.inID = 0;
			infoTemp.IDIniKeyName = "TDDIOthersID";
			infoTemp.strXMLName = arrsXmlName[0];
			infoTemp.strXMLSVNPath = strSVNTargerPath;
			lsSVNInfo.Add(infoTemp);

			//Automobile.GlassVerify Task
			infoTemp = new SVNInfo();
			infoTemp.strSVNType = "GlassVerify";
			infoTemp.strName = "GlassVerify";
			infoTemp.strExcelPath = strCheckoutFolderPathV2 + @"\Automobile\GlassVerify\0_HistoryBuildInfo\GlassVerifyBuildInfo.xlsx";
			infoTemp.inID = 0;
			infoTemp.IDIniKeyName = "AutomobileGlassVerifyID";
			// Index 1 of arrsXmlName is the automobile XML. All three automobile entries share
			// strAutomobileSVNTargerPath and differ only in type, name, Excel path and ID key.
			infoTemp.strXMLName = arrsXmlName[1];
			infoTemp.strXMLSVNPath = strAutomobileSVNTargerPath;
			lsSVNInfo.Add(infoTemp);
			//Product Task
			infoTemp = new SVNInfo();
			infoTemp.strSVNType = "Product";
			infoTemp.strName = "Product";
			infoTemp.strExcelPath = strCheckoutFolderPathV2 + @"\Automobile\Product\0_HistoryBuildInfo\ProductBuildInfo.xlsx";
			infoTemp.inID = 0;
			infoTemp.IDIniKeyName = "AutomobileProductID";
			infoTemp.strXMLName = arrsXmlName[1];
			infoTemp.strXMLSVNPath = strAutomobileSVNTargerPath;
			lsSVNInfo.Add(infoTemp);
			//Test Task
			infoTemp = new SVNInfo();
			infoTemp.strSVNType = "AMTest";
			infoTemp.strName = "Test";
			infoTemp.strExcelPath = strCheckoutFolderPathV2 + @"\Automobile\Test\0_HistoryBuildInfo\TestBuildInfo.xlsx";
			infoTemp.inID = 0;
			infoTemp.IDIniKeyName = "AutomobileTestID";
			infoTemp.strXMLName = arrsXmlName[1];
			infoTemp.strXMLSVNPath = strAutomobileSVNTargerPath;
			lsSVNInfo.Add(infoTemp);
		}
		#endregion
		#region Function Tools
		//search FW Version file
		public List<string> FileSearch(string sDir, string sMatch) {
			// Collects the files matching sMatch in sDir, then walks every subdirectory
			// depth-first. Any exception, such as a denied or missing folder, is swallowed at that
			// level. The result then silently omits that folder's remaining content, and a
			// nonexistent sDir returns an empty list.
			List<string> arrFiles = new List<string>();
			try {
				foreach (string f in Directory.GetFiles(sDir, sMatch)) {
					arrFiles.Add(f);
				}
				foreach (string d in Directory.GetDirectories(sDir)) {
					arrFiles.AddRange(FileSearch(d, sMatch));
				}
			} catch (System.Exception) {
			}
			return arrFiles;
		}

		/// <summary>
		/// Does the same depth-first walk but also appends to the caller's lists. lsDirInfo gains
		/// each level's immediate subdirectories, so it ends up holding every directory under sDir,
		/// and lsFileInfo gains every file regardless of sMatch. The lists are never cleared, so
		/// pass empty ones to get only this walk's entries.
		/// </summary>
		private List<string> FileSearch(string sDir, string sMatch, ref List<string> lsDirInfo, ref List<string> lsFileInfo) {
			List<string> arrFiles = new List<string>();
			try {
				// Directories are recorded before the files are listed. If GetFiles then throws,
				// lsDirInfo already holds this level's subfolders even though their contents are
				// never walked.
				lsDirInfo.AddRange(Directory.GetDirectories(sDir));
				foreach (string f in Directory.GetFiles(sDir, sMatch)) {
					arrFiles.Add(f);
				}
				// This second listing uses no pattern, so lsFileInfo gets files that the return
				// value leaves out.
				foreach (string d in Directory.GetFiles(sDir)) {
					lsFileInfo.Add(d);
				}
				foreach (string d in Directory.GetDirectories(sDir)) {
					arrFiles.AddRange(FileSearch(d, sMatch, ref lsDirInfo, ref lsFileInfo));
				}
			} catch (System.Exception) {
			}
			return arrFiles;
		}

		//search User Build Info file
		public List<string> DirSearch(string sDir, string sMatch) {
			// Returns the directories at any depth under sDir, excluding sDir itself, whose names
			// match sMatch. Errors are swallowed per level, as in FileSearch.
			List<string> lstDirs = new List<string>();
			try {
				foreach (string d in Directory.GetDirectories(sDir, sMatch)) {
					lstDirs.Add(d);
				}
				foreach (string d in Directory.GetDirectories(sDir)) {
					lstDirs.AddRange(DirSearch(d, sMatch));
				}
			} catch (System.Exception) {
			}
			return lstDirs;
		}

		/// <summary>
		/// Reports whether product_sel.h in the TDDI product tree defines an agent template for
		/// this chip and DDI mode. The chip name is first mapped through vsGetNewICType. A missing
		/// header is logged and gives false.
		/// </summary>
		public bool CheckDDIMode(string strFWPath, string strChip, string strDDIMode) {
			strChip = vsGetNewICType(strChip);
			string strTargetFileUrl = strFWPath + "\\TDDI\\FW\\Product\\common\\product_sel.h";
			// Group 1 is the whitespace after #define, so Groups[2] is the text between
			// PRODUCT_TEMPLATE_ and the last _AGENT that is followed by whitespace.
			string PatternDefine = @"^#define(\s)PRODUCT_TEMPLATE_(.*)_AGENT(\s)";

			if (File.Exists(strTargetFileUrl)) {
				List<string> lines = File.ReadLines(strTargetFileUrl).ToList();
				foreach (var text in lines) {
					var patternMatch = Regex.Match(text, PatternDefine);
					// For example, chip "7807Y" maps to "7807S"; with mode "XYZ", the line
					// "#define PRODUCT_TEMPLATE_7807S_XYZ_AGENT 1" gives group 2 "7807S_XYZ",
					// which contains "7807S_XYZ", so the method returns true. The test is a
					// substring check, and a line that ends right at _AGENT with no whitespace
					// after it does not match.
					if ((patternMatch.Success) && (patternMatch.Groups[2].ToString().Contains(strChip + "_" + strDDIMode)))
						return true;
				}
			} else
				vfUpdateTextAppend(strTargetFileUrl + " not found!!" + "\n", m_rtbLog, true);

			return false;
		}

		/// <summary>
		/// Maps chip names with substring tests, checked in order. Anything containing
		/// "9881H-09-90Hz" becomes "9881H", and anything containing "7806S", "7807Y" or "7807W"
		/// becomes "7807S". Anything containing "9882Q_KA" becomes "9882K", and all other names
		/// pass through unchanged. A null argument throws from Contains.
		/// </summary>
		private string vsGetNewICType(string strRealChip) {
			string strNewChipName = strRealChip;
			if (strRealChip.Contains("9881H-09-90Hz")) {
				strNewChipName = "9881H";
			} else if (strRealChip.Contains("7806S") || strRealChip.Contains("7807Y") || strRealChip.Contains("7807W")) {
				strNewChipName = "7807S";
			} else if (strRealChip.Contains("9882Q_KA")) {
				strNewChipName = "9882K";
			}

			return strNewChipName;
		}

		/// <summary>
		/// Deletes every file under strFolder through the shared helper, then each subdirectory,
		/// then the folder itself. It returns false only when the helper reports a failed file
		/// deletion, and then stops before removing any directory. A missing folder counts as
		/// success, and errors from the directory deletes propagate as exceptions.
		/// </summary>
		private bool vbClearFolder(string strFolder) {
			if (Directory.Exists(strFolder)) {
				string[] lsstrFiles = Directory.GetFiles(strFolder, "*.*", SearchOption.AllDirectories);

				if (!Global.Tool.vbDeleteFiles(lsstrFiles))
					return false;

				DirectoryInfo dir = new DirectoryInfo(strFolder);
				foreach (DirectoryInfo d in dir.GetDirectories())
					d.Delete(true);
				Directory.Delete(strFolder, true);
			}

			return true;
		}

		/// <summary>
		/// Lists only the top level of an FTP folder and keeps the names whose extension equals the
		/// argument, ignoring case. The argument must include the dot: ".ini" keeps "a.INI", but
		/// "ini" keeps nothing.
		/// </summary>
		private string[] vsFTPGetFiles(string path, string extension) {
			return ftp.Directory_GetFiles(path, FTPTest.FTP_Runner.FolerDeep.ThisFolder)
				.FindAll(x => System.IO.Path.GetExtension(x).ToLower().Equals(extension.ToLower()))
				.ToArray();
		}

		/// <summary>
		/// Downloads one FTP file to a local path, creating the destination folder first. With
		/// boOverWriter true, an existing local file is deleted before the download. The result is
		/// whatever the runner's File_DownLoad returns.
		/// </summary>
		private bool vbFDownLoadTPFileCreateDir(string strSourceFile, string strDestFile, bool boOverWriter = true) {
			string strDirPath = Path.GetDirectoryName(strDestFile);
			if (!Directory.Exists(strDirPath))
				Directory.CreateDirectory(strDirPath);

			if ((boOverWriter) && (File.Exists(strDestFile)))
				File.Delete(strDestFile);

			return ftp.File_DownLoad(strSourceFile, strDestFile);
		}

		/// <summary>
		/// When boDownloadFromFTP is true, fetches this task's inputs from the queue folder named
		/// by strBuildScepter into the local working paths. It then deletes the remote folder and
		/// writes HaveFTPData=0 to the task backup INI. On failure it puts an HTML message in
		/// strFailMailBody and returns false. When boDownloadFromFTP is false, it only checks the
		/// local GIP timing folder and returns true.
		/// </summary>
		public bool vbDownloadFTPData(bool boDownloadFromFTP,ref string strFailMailBody) {
			bool boRun = false;

			if (boDownloadFromFTP) {
				vfUpdateTextAppend("Download Files From FTP" + "\n", m_rtbLog, true);

				string[] lsstrFileInfo;
				// Remote layout: one folder per task under the queue path, with fixed BuildInfo,
				// Mail, MappingGen, GipTiming, ReadMe and UploadFiles subfolders.
				string strTaskFolderFTPPath = strFTPQueueFolderPath + @"\" + strBuildScepter;
				string strFolderFTPBuildInfoPath = strTaskFolderFTPPath + @"\BuildInfo";
				string strFolderFTPMailPath = strTaskFolderFTPPath + @"\Mail";
				string strFolderFTPMappingGenPath = strTaskFolderFTPPath + @"\MappingGen";
				string strFolderFTPERSHSetPath = strTaskFolderFTPPath + @"\GipTiming";
				string strFolderFTPReadMePath = strTaskFolderFTPPath + @"\ReadMe";
				string strFolderFTPUploadFilesPath = strTaskFolderFTPPath + @"\UploadFiles";

				// The loop condition pre-decrements, so repeated failures take inTry through 2, 1,
				// 0 and then -1, which allows up to four attempts. A fully successful attempt ends
				// the loop at once.
				int inTry = 3;
				bool boResult;

				do {

					try {
						boResult = true;
						// The local upload folder is emptied at the start of every attempt,
						// including retries, and the result of the clear is ignored.
						vbClearFolder(strUserUploadPath);

						lsstrFileInfo = vsFTPGetFiles(strFolderFTPBuildInfoPath, ".ini");
						// Only the first .ini listed is used. If the folder has none, indexing the
						// empty array throws and the catch marks the attempt as failed. The &=
						// keeps any earlier failure while still running the remaining downloads.
						boResult &= vbFDownLoadTPFileCreateDir(strFolderFTPBuildInfoPath + "\\" + Path.GetFileName(lsstrFileInfo[0]), strIniInfoPath);

						lsstrFileInfo = vsFTPGetFiles(strFolderFTPMailPath, ".ini");
						boResult &= vbFDownLoadTPFileCreateDir(strFolderFTPMailPath + "\\" + Path.GetFileName(lsstrFileInfo[0]), strMailPath);


						lsstrFileInfo = vsFTPGetFiles(strFolderFTPMappingGenPath, ".h");
						for (int k = 0; k < lsstrFileInfo.Length; k++) {
							boResult &= vbFDownLoadTPFileCreateDir(strFolderFTPMappingGenPath + "\\" + Path.GetFileName(lsstrFileInfo[k]), strMappingGenFolderPath + "\\" + Path.GetFileName(lsstrFileInfo[k]));
						}

						// boSkipGIP starts true and is cleared by the first .h file fetched from
						// GipTiming, so it stays true only when that folder lists no headers.
						boSkipGIP = true;

						List<string> lsstrFolderFiles = ftp.Directory_GetFiles(strFolderFTPERSHSetPath, FTPTest.FTP_Runner.FolerDeep.ThisFolder);
						// The full GipTiming listing is kept because it is searched again below
						// for the settings workbook, which the .h filter would drop.
						lsstrFileInfo = lsstrFolderFiles.FindAll(x => System.IO.Path.GetExtension(x).ToLower().Equals(".h")).ToArray();
						for (int k = 0; k < lsstrFileInfo.Length; k++) {
							boResult &= vbFDownLoadTPFileCreateDir(strFolderFTPERSHSetPath + "\\" + Path.GetFileName(lsstrFileInfo[k]), strGipTimingFolderPath + "\\" + Path.GetFileName(lsstrFileInfo[k]));
							boSkipGIP = false;
                        }

						boExistGIPExcelFile = false;
						// The name comparison ignores case. boExistGIPExcelFile is reset first, so
						// the value from a previous task or attempt does not carry over.
						int inIndex = lsstrFolderFiles.FindIndex(x => Path.GetFileName(x).ToLower().Equals("GipTiming_Setting.xlsx".ToLower()));
						if (inIndex >= 0) {
							boResult &= vbFDownLoadTPFileCreateDir(strFolderFTPERSHSetPath + "\\" + Path.GetFileName(lsstrFolderFiles[inIndex]), strGipTimingFolderPath + "\\" + Path.GetFileName(lsstrFolderFiles[inIndex]));
							boExistGIPExcelFile = true;
						}

						// The ReadMe is optional: an empty listing leaves boExistReadMe false, and
						// otherwise only the first .txt file is fetched.
						boExistReadMe = false;
						lsstrFileInfo = vsFTPGetFiles(strFolderFTPReadMePath, ".txt");
						if (lsstrFileInfo.Length != 0) {
							boResult &= vbFDownLoadTPFileCreateDir(strFolderFTPReadMePath + "\\" + Path.GetFileName(lsstrFileInfo[0]), strReadMePath);
							boExistReadMe = true;
						}

						// Upload files are copied with no extension filter and keep their original
						// file names.
						lsstrFileInfo = ftp.Directory_GetFiles(strFolderFTPUploadFilesPath, FTPTest.FTP_Runner.FolerDeep.ThisFolder).ToArray();
						for (int k = 0; k < lsstrFileInfo.Length; k++) {
							boResult &= vbFDownLoadTPFileCreateDir(strFolderFTPUploadFilesPath + "\\" + Path.GetFileName(lsstrFileInfo[k]), strUploadFilesFolderPath + "\\" + Path.GetFileName(lsstrFileInfo[k]));
						}
					} catch (System.Exception excpt) {
						// Any exception during an attempt is logged and counts as a failed
						// attempt, so it is retried while tries remain.
						vfPrintLog(excpt.ToString());
						boResult = false;
					}
				} while ((--inTry >= 0) && (boResult == false));

				// Once every attempt has failed, the method returns false without deleting the
				// remote folder, so the FTP data stays on the server.
				if (boResult == false) {
					vfUpdateTextAppend("Download Files From FTP Fail" + "\n\n", m_rtbLog, true);
					strFailMailBody = "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" + @"<p>Error Message：Download Files From FTP Fail</p>";
					return boRun;
				}

				Thread.Sleep(10);
				vfUpdateTextAppend("Delete FTP Folder" + "\n", m_rtbLog, true);
				try {
					// The remote task folder is removed only after every download has succeeded,
					// and HaveFTPData is then set to 0 in this task's section of the backup INI. A
					// failure here still returns false even though the local files are already in
					// place.
					ftp.vbDeleteDirFiles(strTaskFolderFTPPath + "\\");
					Global.Tool.IniWriteValue(strTaskBackupSection, "HaveFTPData", "0", strTaskBackupIniPath);
				} catch (System.Exception excpt) {
					vfPrintLog(excpt.ToString());
					vfUpdateTextAppend("Delete FTP Scepter Folder Fail" + "\n\n", m_rtbLog, true);
					strFailMailBody = "<p>您透過 Cloud Build Server 建置的 Firmware 失敗 !</p>" + @"<p>Error Message：Delete FTP Scepter Folder Fail</p>";
					return boRun;
				}

				boRun = true;
			} else {
				// Without an FTP download the existing local inputs are reused. boSkipGIP is set
				// only when the GIP timing folder is missing; otherwise it keeps whatever value it
				// already had.
				if (!Directory.Exists(strGipTimingFolderPath))
					boSkipGIP = true;

				boRun = true;
			}

			return boRun;
		}
		#endregion
	}
}
