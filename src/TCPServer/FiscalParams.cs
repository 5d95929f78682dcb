namespace TCPServer
{
  /// <summary>
  /// Fiscal service link, the service certificate file and whether its answers are checked
  /// (registry CisVerifyResp, "1" = check the answer's signature).
  /// </summary>
  public static class FiscalSettings
  {
    public static string Targetlink         = "";
    public static string sAplCerPath        = "";
    public static string sCisRespon         = "1";
  }

  /// <summary>
  /// Results of the last fiscalization: message, ZKI, message UUID, JIR and the unsigned receipt
  /// XML kept for the tip message. URLTxt is where fiskalcis.zip is downloaded from.
  /// </summary>
  public static class AppParams
  {
    public static string sRetMsg            = "";
    public static string sZki               = "";
    public static string sUsd               = "";
    public static string sJir               = "";
    public static string URLTxt             = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\RI.POS_MAT\xprog\Form", "URLTxt", null) ?? AppSettings.UriWebIni;
    public static string sLastUnsignedRacunXml = "";
  }

  // Counts of the tax groups of the receipt (Pdv, Pnp, OstaliPor, Naknade) and description flags.
  public static class ReceiptParams
  {
    public static int iPDV                  = 0;
    public static int iPP                   = 0;
    public static int iOP                   = 0;
    public static int iNAK                  = 0;
    public static bool bDescRacun           = false;
    public static bool bDescEcho            = false;
  }

  // Receipt number parts (BrRac) and the receipt file names.
  public static class ReceiptFiles
  {
    public static string sFilePath          = "";
    public static string sFileBody          = "";
    public static string sFileExt           = "";
    public static string sFileOut           = "";
    public static string sFileNameErr       = "";
    public static string sFileWait          = "";
    public static string BrOznRac           = "0";
    public static string OznPosPr           = "";
    public static string OznNapUr           = "";
    public static string ProknjBrojRac      = "0";
  }

  public static class ReceiptHeaderData
  {
    public static string Oib                = "";
    public static bool USustPdv             = false;
    public static string DatVrijeme         = "";
    public static string OznSlijed          = "";
  }

  // Optional amounts of the receipt; each is sent only when its Specified flag is set.
  public static class ReceiptOptionalAmounts
  {
    public static bool IznosOslobPdvSpecified   = false;
    public static string IznosOslobPdv          = "";
    public static bool IznosMarzaSpecified      = false;
    public static string IznosMarza             = "";
    public static bool IznosNePodlOporSpecified = false;
    public static string IznosNePodlOpor        = "";
  }

  public static class ReceiptDetails
  {
    public static string IznosUkupno        = "";
    public static string NacinPlac          = "";
    public static string OibOper            = "";
    public static string ZastKod            = "";
    public static bool NakDost              = false;
    public static string ParagonBrRac       = "";
    public static string SpecNamj           = "";
  }
}
