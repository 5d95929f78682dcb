/*
 * Holds process-wide settings as public static fields, grouped into static classes: database
 * connection parts, network and password settings, print flags, cash-register parameters and XML
 * parsing state. Apart from reading one environment variable for ZentemexDir, nothing here
 * computes a value. Other code reads and assigns these fields directly, so every value is shared
 * by all callers and threads, and each field keeps the initial value shown here until something
 * assigns it.
 */
namespace TCPServer
{
  public static class DbSettings
  {
    public static int iCommandTimeOut     = 30;
    /// <summary>
    /// This is a fixed path; it does not follow ZentemexDir or the ZENTEMEX_DIR environment
    /// variable.
    /// </summary>
    public static string sDflDir          = "C:\\ZENTEMEX\\SqlErrorLog\\";
    public static string sStartupPath     = "";


    public static string ConnectionString     = "";
    public static string MatConnectionString  = "";
    public static string szHostMat  = "";
    public static string szDatabaseMat = "";
    public static string MatPassword   = "";
    public static string szUidMat   = "";

    public static string BlgConnectionString  = "";
    public static string szHostBlg  = "";
    public static string szDatabaseBlg = "";
    public static string BlgPassword   = "";
    public static string szUidBlg   = "";

  }

  public static class AppSettings
  {
    /// <summary>
    /// Stays null until assigned, so code that reads it before that must handle null.
    /// </summary>
    public static TCPServer.Models.PrinterModel[] Printers = null;
    public static System.Net.IPAddress[] IPs = null;
    public static string PwdDefault         = "";
    public static string EncodedPwdConfig   = "";
    public static string PwdConfig          = "";

    public static string PrivateCertName    = "";

    public static string UriWebIni          = @"http://www.pos-vendor.example/BinLog/";
    public static string AssemblyProduct    = "";
    public static string AssemblyVersion    = "";

    public static bool ManualSettings       = false;

    public static int TcpIpAdressPosition   = 0;
    public static int TcpPort               = 0;
    public static bool bFixIP               = false;
    public static int TcpTimeout            = 1;
    // Data folder (settings.json, logs): C:\ZENTEMEX unless the ZENTEMEX_DIR environment variable names another.
    public static string ZentemexDir        = System.Environment.GetEnvironmentVariable("ZENTEMEX_DIR") ?? "C:\\ZENTEMEX";
  }

  public static class PrintFlags
  {
    public static bool bKuhProred           = false;
    public static bool bDoubleHight         = false;
    public static bool bDrawerPIN2          = false;
    /// <summary>
    /// This is the only flag here that starts as true; the other three start as false.
    /// </summary>
    public static bool bCut                 = true;
  }

  public static class CashRegisterParams
  {
    public static string szBlagajna         = "";
    public static bool bForceOneCopy        = false;
    public static bool bOrdeOnDef           = false;
    public static string szCashReg          = "";
  }

  public static class XmlState
  {
    public static bool bInit                = false;
    public static int BeginIndex            = 0;
    public static int iEnd                  = 0;
    public static int iCursor               = 0;
    public static string sMid               = "";
    public static string sMsg               = "";
  }

}
