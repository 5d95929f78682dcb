using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using TCPServer.Models;
using System.Web.Script.Serialization;


namespace TCPServer.Services
{
    /// <summary>
    /// Loads startup configuration into the static holders AppSettings, PrintFlags,
    /// CashRegisterParams, DbSettings and FiscalSettings from the registry and from
    /// C:\ZENTEMEX\TCP\settings.json. One RegistryKey field is reused, so only one key is open at a
    /// time.
    /// </summary>
    class InitServices
    {

        private RegistryKey registry;
        private string AndrRegBoolPath = @"SOFTWARE\BRALERIA\xprog\BoolAndroid";
        private string matRegParamsPath = @"SOFTWARE\BRALERIA\xprog\Params";
        private string soapRegParamsPath = @"SOFTWARE\MIVAREL\PUSOAP\VER.01";

        public InitServices()
        {
            registry = null;
        }

        public void InitAll()
        {
            // Order matters: registry values load first, and LoadManualParams may then overwrite
            // the AppSettings TCP fields from the JSON file.
            LoadAndrRegBool();
            // Registry params neovisno da li je manualna konfiguracija printera ixbenix ne
            LoadSoapRegParams();
            // A false result covers two cases: the file was just created with defaults, or the
            // file has ManualSettings false. The message box shows in both cases.
            if (!LoadManualParams())
            {
                MessageBox.Show("Error LoadManualParams C:\\ZENTEMEX\\TCP\\settings.json");
            }
            // This is set after loading, so ManualSettings ends up true whatever the file or the
            // defaults said.
            AppSettings.ManualSettings = true;
        }


        /// <summary>
        /// Ensures C:\ZENTEMEX\TCP and its log folder exist and makes that folder the process
        /// working directory. It writes default settings only when the file is missing. Returns
        /// true only when it created the file, and an existing file is never overwritten.
        /// </summary>
        private bool CreateManualParams()
        {
            // Postoji li mapa u koju se kreira setttings.json, ako ne - stvori ju //////////////////////////////////////////////////////
            if (!Directory.Exists(AppSettings.ZentemexDir))
            {
                // Ako folder nema foldera stvori mapu zenteMex
                Directory.CreateDirectory(AppSettings.ZentemexDir);
                // i za sigurnost stvori i folder TCP
                Directory.CreateDirectory(AppSettings.ZentemexDir + "\\TCP");
            }
            else
            {
                // ixbenix ako ima folder ZENTEMEX ali nema folder TCP za stanicu, dodaj ga.
                if (!Directory.Exists(AppSettings.ZentemexDir + "\\TCP")) Directory.CreateDirectory(AppSettings.ZentemexDir + "\\TCP");
            }

            // Postoji li mapa za log datoteke, ako ne postoji - dodaj ju ////////////////////////////////////////////////////////
            if (!Directory.Exists(AppSettings.ZentemexDir + "\\TCP\\log")) Directory.CreateDirectory(AppSettings.ZentemexDir + "\\TCP\\log");

            // Set Working path to TCP_Server_config dir
            Directory.SetCurrentDirectory(AppSettings.ZentemexDir + "\\TCP\\");

            // The path depends on the SetCurrentDirectory call above, so the two calls must stay
            // in this order.
            string szPath = Directory.GetCurrentDirectory() + "\\settings.json";
            if (!File.Exists(szPath))
            {

                // Doesnt exist: Create default settings.json
                PrinterModel[] pr = new PrinterModel[7];

                // Positions run from 1 to 7 while the array index runs from 0 to 6. Copy targets
                // (iCopy1, iCopy2) use the same 1-based numbering, and 0 means no copy.
                for (int i = 1; i <= 7; ++i)
                {
                    pr[i - 1] = new PrinterModel(
                                // Position
                                i,
                                // szNaziv
                                "",
                                // szDriver
                                "EPSON TM-88",
                                // szKodnaStrana
                                "852",
                                // szPort
                                "FILE",
                                // bUpperHeader
                                true,
                                // bRaw
                                true,
                                // iLeftMargin
                                1,
                                // iSjek
                                4,
                                // iWait,
                                0,
                                // iSkip,
                                1,
                                // iCopy1
                                0,
                                // iCopy2
                                0,
                                // disable "cut" on copies
                                false,
                                false
                                );
                }

                // Defaults write ManualSettings false, so a freshly created file never enables
                // manual printers until it is edited.
                BaseSettingsModel sModel = new BaseSettingsModel
                {
                    Ip = 0,
                    Port = 7026,
                    Timeout = 1,
                    ManualSettings = false,
                    Printers = pr
                };

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string jsonResult = serializer.Serialize(sModel);

                File.WriteAllText(szPath, jsonResult);
                return true;
            }
            return false;
        }

        //Load Manual params /////////////////////////////////////////////////////////////////////// 
        public bool LoadManualParams()
        {
            // On first run the defaults are set in code and not read back from the file just
            // written. TcpTimeout is left unchanged here.
            if (CreateManualParams())
            {
                AppSettings.ManualSettings = false;
                AppSettings.TcpIpAdressPosition = 0;
                AppSettings.TcpPort = 7026;
                return false;
            }

            // The absolute path does not depend on the working directory, although
            // CreateManualParams has already set it.
            StreamReader reader = new StreamReader(AppSettings.ZentemexDir + "\\TCP\\settings.json");
            string output = reader.ReadToEnd();
            reader.Close();

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            BaseSettingsModel settings = serializer.Deserialize<BaseSettingsModel>(output);

            AppSettings.ManualSettings = settings.ManualSettings;
            AppSettings.TcpIpAdressPosition = settings.Ip;
            AppSettings.TcpPort = settings.Port;
            AppSettings.TcpTimeout = settings.Timeout;
            
            // Printers are copied only in manual mode. Otherwise AppSettings.Printers keeps whatever
            // value it had before.
            if (AppSettings.ManualSettings)
            {
                AppSettings.Printers = new PrinterModel[7];
                // The loop assumes the file holds at least 7 printer entries. A shorter array
                // throws IndexOutOfRangeException, and a missing Printers value throws
                // NullReferenceException.
                for (int i = 0; i <= 6; ++i)
                {
                    // A null entry stays null, and every print path skips a null slot.
                    if (settings.Printers[i] == null)
                    {
                        AppSettings.Printers[i] = null;
                    }
                    else
                    {
                        AppSettings.Printers[i] = new PrinterModel(
                            settings.Printers[i].iPosition,
                            settings.Printers[i].szNaziv,
                            settings.Printers[i].szDriver,
                            settings.Printers[i].szKodnaStrana,
                            settings.Printers[i].szPort,
                            settings.Printers[i].bUpperHeader,
                            settings.Printers[i].bRaw,
                            settings.Printers[i].iLeftMargin,
                            settings.Printers[i].iSjekac,
                            settings.Printers[i].iWait,
                            settings.Printers[i].iSkip,
                            settings.Printers[i].iCopy1,
                            settings.Printers[i].iCopy2,
                            settings.Printers[i].bDisableCut1,
                            settings.Printers[i].bDisableCut2,
                            false
                        );
                    }
                }

                return true;
            }

            return false;
        }

        //Load Manual params ///////////////////////////////////////////////////////////////////////
        public bool LoadManualPrinterParams()
        {
            // Provjeri da li je settings.json probni i default slucaj ucitat
            if (!File.Exists(AppSettings.ZentemexDir + "\\TCP\\settings.json"))
            {
                CreateManualParams();
            }

            AppSettings.ManualSettings = true;

            StreamReader reader = new StreamReader(AppSettings.ZentemexDir + "\\TCP\\settings.json");
            string output = reader.ReadToEnd();
            reader.Close();

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            BaseSettingsModel settings = serializer.Deserialize<BaseSettingsModel>(output);

            // This check always passes because ManualSettings was set to true just above.
            if (AppSettings.ManualSettings)
            {
                AppSettings.Printers = new PrinterModel[7];
                for (int i = 0; i <= 6; ++i)
                {
                    if (settings.Printers[i] == null)
                    {
                        AppSettings.Printers[i] = null;
                    }
                    else
                    {
                        AppSettings.Printers[i] = new PrinterModel(
                            settings.Printers[i].iPosition,
                            settings.Printers[i].szNaziv,
                            settings.Printers[i].szDriver,
                            settings.Printers[i].szKodnaStrana,
                            settings.Printers[i].szPort,
                            settings.Printers[i].bUpperHeader,
                            settings.Printers[i].bRaw,
                            settings.Printers[i].iLeftMargin,
                            settings.Printers[i].iSjekac,
                            settings.Printers[i].iWait,
                            settings.Printers[i].iSkip,
                            settings.Printers[i].iCopy1,
                            settings.Printers[i].iCopy2,
                            settings.Printers[i].bDisableCut1,
                            settings.Printers[i].bDisableCut2,
                            false
                        );
                    }
                }

                return true;
            }

            return false;
        }

        private void LoadAndrRegBool()
        {
            // Load Android sss
            OpenRegistry(AndrRegBoolPath);
            // The registry value is cast to string, so a value stored as a DWORD would throw
            // InvalidCastException. Any string other than "0" counts as true.
            PrintFlags.bKuhProred = ((string)registry.GetValue("bProred", "0") == "0" ? false : true);
            // Defaults to "1", so double height is on when the value is absent.
            PrintFlags.bDoubleHight = ((string)registry.GetValue("bDoubleHight", "1") == "0" ? false : true);
            PrintFlags.bDrawerPIN2 = ((string)registry.GetValue("bDrawerPIN2", "0") == "0" ? false : true);
            CloseRegistry();
        }

        /// <summary>
        /// The registry values here are cast to int, unlike the string casts in LoadAndrRegBool. If
        /// the database check fails, the process exits after showing the error.
        /// </summary>
        private void LoadMatRegParams()
        {
            // Load Android sss
            OpenRegistry(matRegParamsPath);
            CashRegisterParams.szBlagajna = (string)registry.GetValue("Blagajna", "999");
            CashRegisterParams.bForceOneCopy = ((int)registry.GetValue("bOneCopy", 0) > 0 ? true : false);
            CashRegisterParams.bOrdeOnDef = ((int)registry.GetValue("bDefOrder", 0) > 0 ? true : false);
            CashRegisterParams.szCashReg = (string)registry.GetValue("WorkBlag", "999");
            // Envelopment connection variables for DB-1 ver 2.3 Blagajna
            DbSettings.BlgPassword = (string)registry.GetValue("password", "");
            DbSettings.szUidBlg = (string)registry.GetValue("user", "");
            DbSettings.szDatabaseBlg = (string)registry.GetValue("databEur", "");
            DbSettings.szHostBlg = (string)registry.GetValue("host", "");
            CloseRegistry();
            // Setup & check connection to DB-1 BLagajna Function (it sets DbSettings.BlgConnectionString)
            AppUtilities.GetConStringBlg();
            string szErr = "";
            // A negative result is treated as fatal.
            if (AppUtilities.DbCheckOpenBlg(out szErr) < 0)
            {
                MessageBox.Show(szErr);
                Environment.Exit(0);
            }
        }

        private void LoadSoapRegParams()
        {
            // Load sss
            OpenRegistry(soapRegParamsPath);
            // Each value is read while the key is open. Decoding of the stored values happens only
            // after the key is closed.
            AppSettings.EncodedPwdConfig = (string)registry.GetValue("PwdConfig", "");
            var szTmp = (string)registry.GetValue("PrivateCerName", "");
            if (szTmp.Length > 0)
                AppSettings.PrivateCertName = AppUtilities.HexToStr(AppUtilities.DecodeFom(szTmp));
            FiscalSettings.sCisRespon = (string)registry.GetValue("CisVerifyResp", "1");
            CloseRegistry();
            if (AppSettings.EncodedPwdConfig.Length > 0)
                AppSettings.PwdConfig = AppUtilities.HexToStr(AppUtilities.DecodeFom(AppSettings.EncodedPwdConfig));
            // If there is no stored config password, or it decodes to empty, PwdDefault is used
            // instead.
            if (AppSettings.PwdConfig.Length == 0) AppSettings.PwdConfig = AppSettings.PwdDefault;
        }

        /// <summary>
        /// CreateSubKey creates the key under HKCU if it is missing, so GetValue always has a key
        /// to read and returns the given default.
        /// </summary>
        private void OpenRegistry(string regPath)
        {
            if (registry != null)
                registry.Close();
            registry = Registry.CurrentUser.CreateSubKey(regPath);
        }

        private void CloseRegistry()
        {
            if (registry != null) registry.Close();
        }

        /// <summary>
        /// Writes the current AppSettings state back to settings.json. It changes the process working
        /// directory as a side effect.
        /// </summary>
        public static void SaveSettings()
        {
            // Save manual Printer Settings 
            BaseSettingsModel optionsModel = new BaseSettingsModel();
            optionsModel.Ip = AppSettings.TcpIpAdressPosition;
            optionsModel.Port = AppSettings.TcpPort;
            optionsModel.Timeout = AppSettings.TcpTimeout;
            optionsModel.ManualSettings = AppSettings.ManualSettings;
            optionsModel.Printers = AppSettings.Printers;

            Directory.SetCurrentDirectory(AppSettings.ZentemexDir + "\\TCP\\");
            string szPath = Directory.GetCurrentDirectory() + "\\settings.json";
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string jsonResult = serializer.Serialize(optionsModel);
            File.WriteAllText(szPath, jsonResult);
        }
    }

}
