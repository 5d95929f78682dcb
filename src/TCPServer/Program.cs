/*
 * Starts the tray-resident TCP server in a fixed order. It refuses to run a second instance and
 * requires a network. It then initialises services and reads the fiscal link and fixed-IP settings
 * from the registry. Next it makes sure the matching certificate file exists, starts the server on
 * a background task, and runs a window-less message loop under the tray icon. The link read here
 * decides both the certificate file and the mode the About box shows, and the server address
 * depends on the adapter list fetched just before the server starts.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using TCPServer.Server;
using System.Net;
using TCPServer.Services;

using System.Threading.Tasks;
using TCPServer;
using System.Net.Sockets;
using System.Linq;
namespace TCPServer
{
    static class Program
    {
        /// <summary>
        /// Die Hauptanwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string strExepath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AppSettings.AssemblyProduct = AppUtilities.GetAssembProduct();
            AppSettings.AssemblyVersion = AppUtilities.GetAssembVer();
            DbSettings.sStartupPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";

            // test duplicate version
            Process currentProcess = Process.GetCurrentProcess();
            // Any other process with the same name blocks this start, including one from a
            // different folder. Under Mono another instance is named after the runtime, so its
            // command line is read for the exe's name.
            string sExe = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            if (Process.GetProcessesByName(currentProcess.ProcessName, currentProcess.MachineName).Length > 1
                || Process.GetProcesses().Any(p => p.Id != currentProcess.Id && File.Exists("/proc/" + p.Id + "/cmdline")
                    && File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0').Any(a => Path.GetFileName(a) == sExe)))
            {
                MessageBox.Show("Can't duplicate run this program..");
                System.Environment.Exit(0);
            }
            Thread.Sleep(2000);

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                MessageBox.Show("Error network not aviable??");
                System.Environment.Exit(0);
            }

            InitServices init = new InitServices();
            init.InitAll();

            string sFixIPAddress = string.Empty;
            RegistryKey regFormInfo = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\RI.POS_MAT\xprog\Form");
            if (regFormInfo != null)
            {
                FiscalSettings.Targetlink = (string)regFormInfo.GetValue("Targetlink", "");
                // An empty or missing value defaults to the production link and writes it back,
                // along with a list of both the production and test links, so later starts find it
                // set.
                if (FiscalSettings.Targetlink == "")
                {
                    FiscalSettings.Targetlink = "https://cis.porezna-uprava.hr:8449/FiskalizacijaService";
                    regFormInfo.SetValue("Targetlink", FiscalSettings.Targetlink);
                    regFormInfo.SetValue("TargetLinkArh", "https://cis.porezna-uprava.hr:8449/FiskalizacijaService; " +
                                                          "https://cistest.apis-it.hr:8449/FiskalizacijaServiceTest");
                }
                sFixIPAddress = (string)regFormInfo.GetValue("FixIPAdrress", "");
                string fixIP = (string)regFormInfo.GetValue("sbFixIP", "");
                // Only the string "1" turns on the fixed address; a missing or other value leaves
                // it off.
                if (fixIP == "1")
                {
                    AppSettings.bFixIP = true;
                }
                else
                {
                    AppSettings.bFixIP = false;
                }
                regFormInfo.Close();
            }
            else
            {
                MessageBox.Show("Error open RegistryKey MAT-a: LinkReg");
                System.Environment.Exit(0);
            }

            // IndexOf greater than zero means "Test" occurs past the first character. Such a link
            // selects the test certificate file, and any other link selects the production one.
            if (FiscalSettings.Targetlink.IndexOf("Test") > 0)
                FiscalSettings.sAplCerPath = strExepath + @"\fiskalcistest.cer";
            else
                FiscalSettings.sAplCerPath = strExepath + @"\fiskalcis.cer";

            if (!File.Exists(FiscalSettings.sAplCerPath))
            {
               // A missing certificate file is fetched through AppUtilities before the server
               // starts.
               AppUtilities.DohvatiCertZipFile(strExepath, FiscalSettings.sAplCerPath);
            }

            AppSettings.IPs = TCPSrv.getAvailableNetworkAdapters();

            // The fixed address is used only when the flag is set and the stored text is
            // non-empty. Otherwise the server binds to the adapter chosen by TcpIpAdressPosition
            // from the list fetched above.
            if (AppSettings.bFixIP && sFixIPAddress.Length > 0)
            {
                IPAddress fixT = IPAddress.Parse(sFixIPAddress);
                Task.Factory.StartNew(() => AppUtilities.TcpServer(fixT, AppSettings.TcpPort));
            }
            else
            {
                // A negative position is treated as the first adapter.
                if (AppSettings.TcpIpAdressPosition < 0) AppSettings.TcpIpAdressPosition = 0;
                IPAddress selectedIP = AppSettings.IPs[AppSettings.TcpIpAdressPosition];
                Task.Factory.StartNew(() => AppUtilities.TcpServer(selectedIP, AppSettings.TcpPort));
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();
                // Application.Run with no form keeps the message loop alive until Exit is called
                // from the tray menu, after which the icon is disposed.
                Application.Run();
            }
        }

    }
}
