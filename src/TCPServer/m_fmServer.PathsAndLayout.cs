/*
 * Holds the server form's shared static settings and builds its window. The settings are folder
 * and file paths rooted at the executable's folder, a shared network folder or fixed drives,
 * server values read from the shared Default.ini, and process-wide mutexes and a reader-writer
 * lock for coordinating threads. Static initializers run in declaration order, so each derived
 * path is built from fields declared above it. InitializeComponent creates the controls, nests
 * them in group boxes and a panel, and wires their events to handler methods of the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace TCPServer
{
    public partial class m_fmServer : Form
    {
		/// <summary>
		/// These locks are static, so every thread and form instance shares one object each. A
		/// Mutex is reentrant for its owning thread and must be released by the thread that
		/// acquired it.
		/// </summary>
		public static Mutex mutex = new Mutex();
		private static Mutex mutexSocket = new Mutex();
		private static Mutex mutexQuery = new Mutex();
		private static Mutex mutexUpdateXML = new Mutex();
		private static ReaderWriterLock readerWriterLock = new ReaderWriterLock();
		public static readonly string strFTPUseID = "<FTP_USER>";
		public static readonly string strFTPPassWord = "<FTP_PASSWORD>";
		public static readonly bool boEnableExcel = true;
		public static readonly bool boEnableMail = true;
		public static readonly bool boEnableSVN = true;
		public static readonly string strCommonFolder = "\\\\fileserver.example\\data\\TPData\\Server\\CloudBuild\\ServerCommon\\Debug225";
		public static IPAddress ipAddress = IPAddress.Parse("192.168.7.225");
		/// <summary>
		/// Application.StartupPath is the running executable's folder, so these paths move with the
		/// install location.
		/// </summary>
		public static string strSVNFolderPath = Application.StartupPath + "\\CloudBuildSVNDebug";
		public static string strCheckoutFolderPathV2 = Application.StartupPath + "\\FW";
		/// <summary>
		/// Relies on strCheckoutFolderPathV2 being initialized first. If this line moved above it,
		/// the null would concatenate as empty and the result would be just "\NG".
		/// </summary>
		public static string strCheckoutNGFolderPathV2 = strCheckoutFolderPathV2 + "\\NG";
		public static string strFTPHistoryBuildInfoFolderPath = "HistoryBuildInfoDebug_225";
		public static string strAndeSightToolChainsPath = "D:\\Andestech\\AndeSight_STD_v324\\toolchains\\";
		public static bool boAndesV5 = false;
		public static string strToolChainName = "";
		public static string strDataRootPath = Application.StartupPath + "\\CloudBuildData";
		public static string strFirmwareQueryMailPath = strDataRootPath + "\\FirmwareQuery\\Mail.ini";
		public static string strFirmwareQueryInfoPath = strDataRootPath + "\\FirmwareQuery\\BuildInfo.ini";
		public static string strUserUploadPath = Application.StartupPath + "\\CloudBuildData\\UserUploadData";
		/// <summary>
		/// With a startup folder of C:\App, this gives
		/// C:\App\CloudBuildData\UserUploadData\BuildInfo\BuildInfo.ini.
		/// </summary>
		public static string strIniInfoPath = strUserUploadPath + "\\BuildInfo\\BuildInfo.ini";
		public static string strMailPath = strUserUploadPath + "\\Mail\\Mail.ini";
		public static string strReadMePath = strUserUploadPath + "\\ReadMe\\ReadMe.txt";
		public static string strUploadFilesFolderPath = strUserUploadPath + "\\UploadFiles";
		public static string strMappingGenFolderPath = strUserUploadPath + "\\MappingGen";
		public static string strGipTimingFolderPath = strUserUploadPath + "\\GipTiming";
		public static string strErrorMessagePath = strDataRootPath + "\\Debug";
		public static string strDataTemp = strDataRootPath + "\\CloudBuildData\\Temp";
		public static string strComDataRootPath = strCommonFolder + "\\CloudBuildData";
		/// <summary>
		/// The Default.ini reads below pass this path during type initialization, so they must stay
		/// declared after it.
		/// </summary>
		public static string strIniDefaultPath = strComDataRootPath + "\\Default\\Default.ini";
		// Server addresses: Default.ini may point them elsewhere; these defaults are the company's own.
		public static readonly string strFTPConstr = Global.Tool.IniReadValue("FTP", "Address", "ftp://203.0.113.10/CloudBuild/", 256, strIniDefaultPath);
		/// <summary>
		/// Each read names a section and key of Default.ini, passes the literal as its fallback,
		/// and passes 256.
		/// </summary>
		private static readonly string strOfficialFWCodePath = Global.Tool.IniReadValue("SVN Path", "OfficialFWCodePath", "https://svn.example/svn/SA-S/trunk/FW_series/Official_Trunk_Release", 256, strIniDefaultPath);
		public static readonly string strSMTPHost = Global.Tool.IniReadValue("Mail", "SMTPHost", "192.168.1.133", 256, strIniDefaultPath);
		public static readonly int inSMTPPort = Global.Tool.IniReadValue("Mail", "SMTPPort", 25, 256, strIniDefaultPath);
		public static readonly string strGitLabHost = Global.Tool.IniReadValue("GitLab", "Host", "192.168.7.2", 256, strIniDefaultPath);
		public static string strMailCCPath = strComDataRootPath + "\\Mail\\MailCC.ini";
		public static string strMailBackUpPath = strComDataRootPath + "\\Mail\\MailBackUp.ini";
		public static string strFrameRateSettingExcelPath = "";
		public static string strGipTimingExcelPath = "";
		/// <summary>
		/// This is a fixed drive path rather than one relative to the startup folder, so it stays
		/// the same wherever the executable is installed.
		/// </summary>
		public static readonly string strCheckoutFolderPath = "D:\\CloudBuildCommit";
		public static readonly string strWorkFolderPath = Application.StartupPath + "\\CloudBuildWork";
		public static readonly string strLogFolderPath = Application.StartupPath + "\\CloudBuildLog";
		public static readonly string strTempFolderPath = Application.StartupPath + "\\CloudBuildTemp";
		public static readonly string strTaskBackupIniPath = Application.StartupPath + "\\TaskBackup.ini";
		public static readonly string strSameDicBackupIniPath = Application.StartupPath + "\\SameDicBackup.ini";
		/// <summary>
		/// These FTP names carry no root or host, so callers must join them to a base.
		/// </summary>
		public static readonly string strFTPQueryFolderPath = "Query";
		public static readonly string strFTPQueueFolderPath = "Queue";
		public static readonly string strFTPShortTestDevInfo = "ShortCheck\\support_short_test.h";
		public static readonly string strSeverBuildDataINIPath = strDataRootPath + "\\ServerBuildData.ini";
		public static readonly string strSVNVersionNIPath = strSVNFolderPath + "\\SVNVersion.ini";
		private static string strBuildScepter = "";
		/// <summary>
		/// Dictionary does no locking of its own, so threads that share this static instance must
		/// coordinate access themselves.
		/// </summary>
		public static Dictionary<string, string> dicRuningSVNPath = new Dictionary<string, string>();
		/// <summary>
		/// These thread handles stay null until a thread is assigned.
		/// </summary>
		public static Thread ThreadFun = null;
		public static string strConfigName = "";
		public static Thread ThreadTask = null;
		public static int inFWAutoBuildCount = 1;
		public static string strSVNUsername = "";
		public static string strSVNPassword = "";
		private static Mutex mutexCmodel = new Mutex();
		/// <summary>
		/// Path.Combine adds the separator itself, unlike the string concatenations above.
		/// </summary>
		private static readonly string strShareBaseLocalPath = Path.Combine(Application.StartupPath, "AutoTuningXml");
		private static readonly string strTuningLogFolderPath = Path.Combine(Application.StartupPath, "AutoTuningLog");
		private static readonly string strAutoTuningLocalPath = Path.Combine(Application.StartupPath, "AutoTuningWork");
		private static readonly string strAutoTuningFailBackup = Path.Combine(Application.StartupPath, "AutoTuningFailBackup");
		private static readonly string strAutoTuningWorkBackup = Path.Combine(Application.StartupPath, "AutoTuningWorkBackup");
		public static string strMainServerFWCodeURL = "";
		public static string strSubGitBuildCodeProjectName = "";
		public static Mutex mutexSubSeverConnect = new Mutex();
		public static Mutex mutexServerCommit = new Mutex();
		public static Mutex mutexFolderCommit = new Mutex();
		public static Mutex mutexUpdateStatus = new Mutex();
		public static Mutex mutexUpdateGitMainProject = new Mutex();

		/// <summary>
		/// Layout is suspended on every container first and resumed at the end, so it runs once
		/// rather than after each property change. The grid's BeginInit and EndInit bracket its
		/// setup the same way. The four read-only grid columns use fill weights of 13, 45, 8 and
		/// 34, which sum to 100, so a 979-pixel grid gives the path column about 440 pixels. The
		/// Reciver and Message boxes and the sub-server panel start hidden. Every handler wired
		/// here must exist on the form.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(m_fmServer));
			this.m_lbConnectCount = new Label();
			this.m_btSetting = new Button();
			this.m_txbConnectCount = new TextBox();
			this.m_rtbLog = new RichTextBox();
			this.m_btSend = new Button();
			this.m_txbMessage = new TextBox();
			this.m_lbMessage = new Label();
			this.m_txbEndPoint = new TextBox();
			this.m_lbEndPoint = new Label();
			this.m_rtbCommand = new RichTextBox();
			this.m_lbUserCount = new Label();
			this.m_gbxStatus = new GroupBox();
			this.m_lbFWVersion_AM = new Label();
			this.m_btnClearSameDic = new Button();
			this.m_lbFWVersion = new Label();
			this.m_lbScepter = new Label();
			this.m_gbxLog = new GroupBox();
			this.m_gbxCommand = new GroupBox();
			this.m_dgvSubServerStatus = new DataGridView();
			this.ip = new DataGridViewTextBoxColumn();
			this.path = new DataGridViewTextBoxColumn();
			this.status = new DataGridViewTextBoxColumn();
			this.task = new DataGridViewTextBoxColumn();
			this.m_gbxControl = new GroupBox();
			this.m_btnSetWork = new Button();
			this.m_txbPoint = new TextBox();
			this.label2 = new Label();
			this.m_txbIP = new TextBox();
			this.label1 = new Label();
			this.m_rtbReciver = new RichTextBox();
			this.m_gbxReciver = new GroupBox();
			this.m_gbxMessage = new GroupBox();
			this.m_gbxInfo = new GroupBox();
			this.m_panelSubServer = new Panel();
			this.m_ckbShowCommand = new CheckBox();
			this.m_lbNotice = new Label();
			this.m_lbQuery = new Label();
			this.m_rtbQuery = new RichTextBox();
			this.m_lbQueue = new Label();
			this.m_rtbQueue = new RichTextBox();
			this.m_lbOnlineUser = new Label();
			this.m_rtbUser = new RichTextBox();
			this.m_gbxStatus.SuspendLayout();
			this.m_gbxLog.SuspendLayout();
			this.m_gbxCommand.SuspendLayout();
			((ISupportInitialize)this.m_dgvSubServerStatus).BeginInit();
			this.m_gbxControl.SuspendLayout();
			this.m_gbxReciver.SuspendLayout();
			this.m_gbxMessage.SuspendLayout();
			this.m_gbxInfo.SuspendLayout();
			this.m_panelSubServer.SuspendLayout();
			base.SuspendLayout();
			this.m_lbConnectCount.AutoSize = true;
			this.m_lbConnectCount.Location = new Point(32, 56);
			this.m_lbConnectCount.Name = "m_lbConnectCount";
			this.m_lbConnectCount.Size = new Size(83, 12);
			this.m_lbConnectCount.TabIndex = 1;
			this.m_lbConnectCount.Text = "Connect Count";
			this.m_btSetting.Location = new Point(206, 45);
			this.m_btSetting.Name = "m_btSetting";
			this.m_btSetting.Size = new Size(75, 23);
			this.m_btSetting.TabIndex = 2;
			this.m_btSetting.Text = "Setting";
			this.m_btSetting.UseVisualStyleBackColor = true;
			this.m_btSetting.Click += new EventHandler(this.m_btSetting_Click);
			this.m_txbConnectCount.Location = new Point(112, 51);
			this.m_txbConnectCount.Name = "m_txbConnectCount";
			this.m_txbConnectCount.Size = new Size(100, 21);
			this.m_txbConnectCount.TabIndex = 3;
			this.m_txbConnectCount.Text = "50";
			this.m_rtbLog.Dock = DockStyle.Fill;
			this.m_rtbLog.Location = new Point(3, 17);
			this.m_rtbLog.Name = "m_rtbLog";
			this.m_rtbLog.Size = new Size(979, 198);
			this.m_rtbLog.TabIndex = 4;
			this.m_rtbLog.Text = "";
			this.m_rtbLog.TextChanged += new EventHandler(this.m_rtb_Log_TextChanged);
			this.m_btSend.Location = new Point(211, 43);
			this.m_btSend.Name = "m_btSend";
			this.m_btSend.Size = new Size(75, 23);
			this.m_btSend.TabIndex = 9;
			this.m_btSend.Text = "Send";
			this.m_btSend.UseVisualStyleBackColor = true;
			this.m_btSend.Click += new EventHandler(this.m_btSend_Click);
			this.m_txbMessage.Location = new Point(100, 19);
			this.m_txbMessage.Name = "m_txbMessage";
			this.m_txbMessage.Size = new Size(100, 21);
			this.m_txbMessage.TabIndex = 8;
			this.m_lbMessage.AutoSize = true;
			this.m_lbMessage.Location = new Point(20, 22);
			this.m_lbMessage.Name = "m_lbMessage";
			this.m_lbMessage.Size = new Size(47, 12);
			this.m_lbMessage.TabIndex = 7;
			this.m_lbMessage.Text = "Message";
			this.m_txbEndPoint.Location = new Point(100, 44);
			this.m_txbEndPoint.Name = "m_txbEndPoint";
			this.m_txbEndPoint.Size = new Size(100, 21);
			this.m_txbEndPoint.TabIndex = 10;
			this.m_lbEndPoint.AutoSize = true;
			this.m_lbEndPoint.Location = new Point(20, 47);
			this.m_lbEndPoint.Name = "m_lbEndPoint";
			this.m_lbEndPoint.Size = new Size(53, 12);
			this.m_lbEndPoint.TabIndex = 11;
			this.m_lbEndPoint.Text = "EndPoint";
			this.m_rtbCommand.Dock = DockStyle.Fill;
			this.m_rtbCommand.Location = new Point(3, 17);
			this.m_rtbCommand.Name = "m_rtbCommand";
			this.m_rtbCommand.Size = new Size(979, 213);
			this.m_rtbCommand.TabIndex = 12;
			this.m_rtbCommand.Text = "";
			this.m_lbUserCount.AutoSize = true;
			this.m_lbUserCount.Location = new Point(191, 24);
			this.m_lbUserCount.Name = "m_lbUserCount";
			this.m_lbUserCount.Size = new Size(125, 12);
			this.m_lbUserCount.TabIndex = 13;
			this.m_lbUserCount.Text = "User Online Count: 0";
			this.m_gbxStatus.Controls.Add(this.m_lbFWVersion_AM);
			this.m_gbxStatus.Controls.Add(this.m_btnClearSameDic);
			this.m_gbxStatus.Controls.Add(this.m_lbFWVersion);
			this.m_gbxStatus.Controls.Add(this.m_lbScepter);
			this.m_gbxStatus.Controls.Add(this.m_lbUserCount);
			this.m_gbxStatus.Location = new Point(12, 84);
			this.m_gbxStatus.Name = "m_gbxStatus";
			this.m_gbxStatus.Size = new Size(370, 78);
			this.m_gbxStatus.TabIndex = 14;
			this.m_gbxStatus.TabStop = false;
			this.m_gbxStatus.Text = "Status";
			this.m_lbFWVersion_AM.AutoSize = true;
			this.m_lbFWVersion_AM.Location = new Point(95, 24);
			this.m_lbFWVersion_AM.Name = "m_lbFWVersion_AM";
			this.m_lbFWVersion_AM.Size = new Size(35, 12);
			this.m_lbFWVersion_AM.TabIndex = 22;
			this.m_lbFWVersion_AM.Text = "汽车:";
			this.m_btnClearSameDic.Location = new Point(324, 11);
			this.m_btnClearSameDic.Name = "m_btnClearSameDic";
			this.m_btnClearSameDic.Size = new Size(43, 62);
			this.m_btnClearSameDic.TabIndex = 21;
			this.m_btnClearSameDic.Text = "清除重复检查";
			this.m_btnClearSameDic.UseVisualStyleBackColor = true;
			this.m_btnClearSameDic.Click += new EventHandler(this.m_btnClearSameDic_Click);
			this.m_lbFWVersion.AutoSize = true;
			this.m_lbFWVersion.Location = new Point(6, 24);
			this.m_lbFWVersion.Name = "m_lbFWVersion";
			this.m_lbFWVersion.Size = new Size(35, 12);
			this.m_lbFWVersion.TabIndex = 15;
			this.m_lbFWVersion.Text = "TDDI:";
			this.m_lbScepter.AutoSize = true;
			this.m_lbScepter.Location = new Point(6, 51);
			this.m_lbScepter.Name = "m_lbScepter";
			this.m_lbScepter.Size = new Size(59, 12);
			this.m_lbScepter.TabIndex = 14;
			this.m_lbScepter.Text = "Scepter: ";
			this.m_gbxLog.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
			this.m_gbxLog.Controls.Add(this.m_rtbLog);
			this.m_gbxLog.Location = new Point(12, 165);
			this.m_gbxLog.Name = "m_gbxLog";
			this.m_gbxLog.Size = new Size(985, 218);
			this.m_gbxLog.TabIndex = 15;
			this.m_gbxLog.TabStop = false;
			this.m_gbxLog.Text = "Log";
			this.m_gbxCommand.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.m_gbxCommand.Controls.Add(this.m_dgvSubServerStatus);
			this.m_gbxCommand.Controls.Add(this.m_rtbCommand);
			this.m_gbxCommand.Location = new Point(12, 389);
			this.m_gbxCommand.Name = "m_gbxCommand";
			this.m_gbxCommand.Size = new Size(985, 233);
			this.m_gbxCommand.TabIndex = 16;
			this.m_gbxCommand.TabStop = false;
			this.m_gbxCommand.Text = "SubServer Status";
			this.m_dgvSubServerStatus.AllowUserToAddRows = false;
			this.m_dgvSubServerStatus.AllowUserToDeleteRows = false;
			this.m_dgvSubServerStatus.AllowUserToResizeColumns = false;
			this.m_dgvSubServerStatus.AllowUserToResizeRows = false;
			this.m_dgvSubServerStatus.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			this.m_dgvSubServerStatus.BackgroundColor = Color.White;
			this.m_dgvSubServerStatus.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.m_dgvSubServerStatus.Columns.AddRange(new DataGridViewColumn[]
			{
			this.ip,
			this.path,
			this.status,
			this.task
			});
			this.m_dgvSubServerStatus.Dock = DockStyle.Fill;
			this.m_dgvSubServerStatus.Location = new Point(3, 17);
			this.m_dgvSubServerStatus.Name = "m_dgvSubServerStatus";
			this.m_dgvSubServerStatus.ReadOnly = true;
			this.m_dgvSubServerStatus.RowHeadersVisible = false;
			this.m_dgvSubServerStatus.RowTemplate.Height = 23;
			this.m_dgvSubServerStatus.Size = new Size(979, 213);
			this.m_dgvSubServerStatus.TabIndex = 26;
			this.ip.FillWeight = 13f;
			this.ip.HeaderText = "SubServer IP";
			this.ip.Name = "ip";
			this.ip.ReadOnly = true;
			this.path.FillWeight = 45f;
			this.path.HeaderText = "Work Path";
			this.path.Name = "path";
			this.path.ReadOnly = true;
			this.status.FillWeight = 8f;
			this.status.HeaderText = "Run Status";
			this.status.Name = "status";
			this.status.ReadOnly = true;
			this.task.FillWeight = 34f;
			this.task.HeaderText = "Current Task";
			this.task.Name = "task";
			this.task.ReadOnly = true;
			this.m_gbxControl.Controls.Add(this.m_btnSetWork);
			this.m_gbxControl.Controls.Add(this.m_txbPoint);
			this.m_gbxControl.Controls.Add(this.label2);
			this.m_gbxControl.Controls.Add(this.m_txbIP);
			this.m_gbxControl.Controls.Add(this.m_btSetting);
			this.m_gbxControl.Controls.Add(this.label1);
			this.m_gbxControl.Location = new Point(12, 4);
			this.m_gbxControl.Name = "m_gbxControl";
			this.m_gbxControl.Size = new Size(370, 74);
			this.m_gbxControl.TabIndex = 17;
			this.m_gbxControl.TabStop = false;
			this.m_gbxControl.Text = "Control";
			this.m_btnSetWork.Location = new Point(299, 15);
			this.m_btnSetWork.Name = "m_btnSetWork";
			this.m_btnSetWork.Size = new Size(63, 53);
			this.m_btnSetWork.TabIndex = 20;
			this.m_btnSetWork.Text = "恢复中控连接";
			this.m_btnSetWork.UseVisualStyleBackColor = true;
			this.m_btnSetWork.Click += new EventHandler(this.m_btnSetWork_Click);
			this.m_txbPoint.Location = new Point(195, 15);
			this.m_txbPoint.Name = "m_txbPoint";
			this.m_txbPoint.Size = new Size(100, 21);
			this.m_txbPoint.TabIndex = 26;
			this.m_txbPoint.Text = "9987";
			this.label2.AutoSize = true;
			this.label2.Location = new Point(157, 18);
			this.label2.Name = "label2";
			this.label2.Size = new Size(35, 12);
			this.label2.TabIndex = 27;
			this.label2.Text = "Point";
			this.m_txbIP.Location = new Point(44, 15);
			this.m_txbIP.Name = "m_txbIP";
			this.m_txbIP.Size = new Size(100, 21);
			this.m_txbIP.TabIndex = 24;
			this.label1.AutoSize = true;
			this.label1.Location = new Point(23, 18);
			this.label1.Name = "label1";
			this.label1.Size = new Size(17, 12);
			this.label1.TabIndex = 25;
			this.label1.Text = "IP";
			this.m_rtbReciver.Location = new Point(6, 17);
			this.m_rtbReciver.Name = "m_rtbReciver";
			this.m_rtbReciver.Size = new Size(468, 200);
			this.m_rtbReciver.TabIndex = 18;
			this.m_rtbReciver.Text = "";
			this.m_rtbReciver.TextChanged += new EventHandler(this.m_rtb_Reciver_TextChanged);
			this.m_gbxReciver.Controls.Add(this.m_gbxMessage);
			this.m_gbxReciver.Controls.Add(this.m_rtbReciver);
			this.m_gbxReciver.Location = new Point(498, 160);
			this.m_gbxReciver.Name = "m_gbxReciver";
			this.m_gbxReciver.Size = new Size(480, 223);
			this.m_gbxReciver.TabIndex = 19;
			this.m_gbxReciver.TabStop = false;
			this.m_gbxReciver.Text = "Reciver";
			this.m_gbxReciver.Visible = false;
			this.m_gbxMessage.Controls.Add(this.m_btSend);
			this.m_gbxMessage.Controls.Add(this.m_lbMessage);
			this.m_gbxMessage.Controls.Add(this.m_txbMessage);
			this.m_gbxMessage.Controls.Add(this.m_lbEndPoint);
			this.m_gbxMessage.Controls.Add(this.m_txbEndPoint);
			this.m_gbxMessage.Location = new Point(64, 53);
			this.m_gbxMessage.Name = "m_gbxMessage";
			this.m_gbxMessage.Size = new Size(306, 70);
			this.m_gbxMessage.TabIndex = 20;
			this.m_gbxMessage.TabStop = false;
			this.m_gbxMessage.Text = "Message";
			this.m_gbxMessage.Visible = false;
			this.m_gbxInfo.Controls.Add(this.m_panelSubServer);
			this.m_gbxInfo.Controls.Add(this.m_lbQuery);
			this.m_gbxInfo.Controls.Add(this.m_rtbQuery);
			this.m_gbxInfo.Controls.Add(this.m_lbQueue);
			this.m_gbxInfo.Controls.Add(this.m_rtbQueue);
			this.m_gbxInfo.Controls.Add(this.m_lbOnlineUser);
			this.m_gbxInfo.Controls.Add(this.m_rtbUser);
			this.m_gbxInfo.Location = new Point(388, 4);
			this.m_gbxInfo.Name = "m_gbxInfo";
			this.m_gbxInfo.Size = new Size(609, 158);
			this.m_gbxInfo.TabIndex = 15;
			this.m_gbxInfo.TabStop = false;
			this.m_gbxInfo.Text = "Info";
			this.m_panelSubServer.Controls.Add(this.m_ckbShowCommand);
			this.m_panelSubServer.Controls.Add(this.m_lbNotice);
			this.m_panelSubServer.Font = new Font("Calibri", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.m_panelSubServer.Location = new Point(228, 30);
			this.m_panelSubServer.Name = "m_panelSubServer";
			this.m_panelSubServer.Size = new Size(374, 120);
			this.m_panelSubServer.TabIndex = 26;
			this.m_panelSubServer.Visible = false;
			this.m_ckbShowCommand.AutoSize = true;
			this.m_ckbShowCommand.Checked = true;
			this.m_ckbShowCommand.CheckState = CheckState.Checked;
			this.m_ckbShowCommand.Enabled = false;
			this.m_ckbShowCommand.Location = new Point(3, 74);
			this.m_ckbShowCommand.Name = "m_ckbShowCommand";
			this.m_ckbShowCommand.Size = new Size(137, 18);
			this.m_ckbShowCommand.TabIndex = 21;
			this.m_ckbShowCommand.Text = "Show Command Msg";
			this.m_ckbShowCommand.UseVisualStyleBackColor = true;
			this.m_ckbShowCommand.CheckedChanged += new EventHandler(this.m_ckbShowCommand_CheckedChanged);
			this.m_lbNotice.AutoSize = true;
			this.m_lbNotice.BackColor = SystemColors.Info;
			this.m_lbNotice.Font = new Font("Calibri", 36f, FontStyle.Bold, GraphicsUnit.Point, 0);
			this.m_lbNotice.Location = new Point(78, 3);
			this.m_lbNotice.Name = "m_lbNotice";
			this.m_lbNotice.Size = new Size(239, 59);
			this.m_lbNotice.TabIndex = 20;
			this.m_lbNotice.Text = "Sub Server";
			this.m_lbQuery.AutoSize = true;
			this.m_lbQuery.Location = new Point(481, 15);
			this.m_lbQuery.Name = "m_lbQuery";
			this.m_lbQuery.Size = new Size(47, 12);
			this.m_lbQuery.TabIndex = 25;
			this.m_lbQuery.Text = "Query: ";
			this.m_rtbQuery.Location = new Point(483, 31);
			this.m_rtbQuery.Name = "m_rtbQuery";
			this.m_rtbQuery.Size = new Size(119, 119);
			this.m_rtbQuery.TabIndex = 24;
			this.m_rtbQuery.Text = "";
			this.m_lbQueue.AutoSize = true;
			this.m_lbQueue.Location = new Point(226, 18);
			this.m_lbQueue.Name = "m_lbQueue";
			this.m_lbQueue.Size = new Size(47, 12);
			this.m_lbQueue.TabIndex = 23;
			this.m_lbQueue.Text = "Queue: ";
			this.m_rtbQueue.Location = new Point(226, 32);
			this.m_rtbQueue.Name = "m_rtbQueue";
			this.m_rtbQueue.Size = new Size(252, 119);
			this.m_rtbQueue.TabIndex = 22;
			this.m_rtbQueue.Text = "";
			this.m_rtbQueue.TextChanged += new EventHandler(this.m_rtb_Queue_TextChanged);
			this.m_lbOnlineUser.AutoSize = true;
			this.m_lbOnlineUser.Location = new Point(5, 17);
			this.m_lbOnlineUser.Name = "m_lbOnlineUser";
			this.m_lbOnlineUser.Size = new Size(83, 12);
			this.m_lbOnlineUser.TabIndex = 21;
			this.m_lbOnlineUser.Text = "Online User: ";
			this.m_rtbUser.Location = new Point(7, 33);
			this.m_rtbUser.Name = "m_rtbUser";
			this.m_rtbUser.Size = new Size(215, 119);
			this.m_rtbUser.TabIndex = 0;
			this.m_rtbUser.Text = "";
			this.m_rtbUser.TextChanged += new EventHandler(this.m_rtb_User_TextChanged);
			base.AutoScaleDimensions = new SizeF(6f, 12f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(1008, 632);
			base.Controls.Add(this.m_gbxLog);
			base.Controls.Add(this.m_gbxStatus);
			base.Controls.Add(this.m_gbxInfo);
			base.Controls.Add(this.m_gbxReciver);
			base.Controls.Add(this.m_txbConnectCount);
			base.Controls.Add(this.m_lbConnectCount);
			base.Controls.Add(this.m_gbxControl);
			base.Controls.Add(this.m_gbxCommand);
			base.Icon = ((Icon)resources.GetObject("$this.Icon"));
			base.Name = "m_fmServer";
			this.Text = "Cloud Build Server";
			base.FormClosing += new FormClosingEventHandler(this.m_fmServer_FormClosing);
			base.Shown += new EventHandler(this.m_fmServer_Shown);
			this.m_gbxStatus.ResumeLayout(false);
			this.m_gbxStatus.PerformLayout();
			this.m_gbxLog.ResumeLayout(false);
			this.m_gbxCommand.ResumeLayout(false);
			((ISupportInitialize)this.m_dgvSubServerStatus).EndInit();
			this.m_gbxControl.ResumeLayout(false);
			this.m_gbxControl.PerformLayout();
			this.m_gbxReciver.ResumeLayout(false);
			this.m_gbxMessage.ResumeLayout(false);
			this.m_gbxMessage.PerformLayout();
			this.m_gbxInfo.ResumeLayout(false);
			this.m_gbxInfo.PerformLayout();
			this.m_panelSubServer.ResumeLayout(false);
			this.m_panelSubServer.PerformLayout();
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
