/*
 * Lets the user edit the TCP listen address and port and the settings of each printer slot,
 * loading them from AppSettings and writing them back on save. The constructor fills the network
 * fields, loads slot 0 into the printer panel, and then forces the wait, upper-header, raw and
 * manual-settings controls to fixed values. Picking another slot in cb_printer reloads the panel
 * from AppSettings.Printers. Saving and the print test both first fill empty fields through
 * SetDfltParams and then build a PrinterModel from the controls. The fixed-IP flag and the fixed
 * address sit under one HKEY_CURRENT_USER key: the flag is written as soon as the box is toggled,
 * the address only on save.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Net;
using TCPServer.Services;
using TCPServer.Models;

namespace TCPServer
{
    public partial class PU_CONFIG : Form
    {
        /// <summary>
        /// Copied from AppSettings.ManualSettings in InitializeEssential, which the constructor runs
        /// before InitializePrinter so the enable/disable branch there sees the stored value.
        /// </summary>
        private bool manual_settings;
        private PrinterModel pr;
        /// <summary>
        /// Same order as the cb_driver items set in the designer, so a match at index i selects
        /// item i; the two lists have to stay in step.
        /// </summary>
        private string[] aDriver = { "Epson TM-T88", "STAR KITCHEN"};
        /// <summary>
        /// Same order as the cb_code items set in the designer, so a match at index i selects item
        /// i.
        /// </summary>
        private string[] aCode = { "1250->852", "1250->437", "1250->csdz","1250->1250" };

        public PU_CONFIG()
        {
            this.InitializeComponent();
            InitializeEssential();
            InitializePrinter();
            // Runs after InitializePrinter, so these values override what was loaded for slot 0:
            // wait becomes 4, and upper header, raw and manual settings end up checked and locked
            // whatever the stored printer holds.
            num_wait.Value = 4;
            cb_upper.Checked = true;
            cb_upper.Enabled = false;

            cb_raw.Checked = true;
            cb_raw.Enabled = false;

            cb_manual_settings.Checked = true;
            cb_manual_settings.Enabled = false;

            // Setting Checked to true here raises chkFix_CheckedChanged, which writes "1" back to
            // the registry and sets AppSettings.bFixIP again. Leaving it false raises nothing.
            chkFix.Checked = AppSettings.bFixIP;
            if (AppSettings.bFixIP)
            {
                // With a fixed IP, InitializeEssential added no items to cb_ips, so the stored
                // address appears as the box's text rather than as a selected entry.
                GetFixIP();
            }


        }

        /// <summary>
        /// CreateSubKey opens the key and creates it when absent. A missing FixIPAdrress value
        /// reads as an empty string, which then clears cb_ips.Text.
        /// </summary>
        private void GetFixIP()
        {
            // =========================================
            // RegistryKey Read
            // =========================================

            RegistryKey rkFixIpAdr = Registry.CurrentUser.CreateSubKey("SOFTWARE\\RI.POS_MAT\\xprog\\Form");
            if (rkFixIpAdr != null)
            {
                string sbFixIP = "";
                sbFixIP = (string)rkFixIpAdr.GetValue("FixIPAdrress", "");

                cb_ips.Text = sbFixIP;
                rkFixIpAdr.Close();
            }
            else 
            { MessageBox.Show("Error open RegistryKey MAT-a: GetReg"); }
        }

        /// <summary>
        /// Runs on every toggle, including the one the constructor causes, and writes the flag at
        /// once, so closing with Odustani does not undo it. The flag is stored as the string "1" or
        /// "0" under the value name sbFixIP, apart from the FixIPAdrress value that holds the
        /// address.
        /// </summary>
        private void chkFix_CheckedChanged(object sender, EventArgs e)
        {
            // =========================================
            // RegistryKey Save
            // =========================================
            string sbw = string.Empty;
            if (chkFix.Checked)
            {
                sbw = "1";
                AppSettings.bFixIP = true;

            }
            else
            {
                sbw = "0";
                AppSettings.bFixIP = false;
            }

            RegistryKey rkFixIpAdr = Registry.CurrentUser.CreateSubKey("SOFTWARE\\RI.POS_MAT\\xprog\\Form");
            if (rkFixIpAdr != null)
            {
                rkFixIpAdr.SetValue("sbFixIP", sbw);
                rkFixIpAdr.Close();
            }
            else
            {
                MessageBox.Show("Error save RegistryKey MAT-a: SetReg");
            }


        }

        private void btn_odustani_Click(object sender, EventArgs e)
        {
            // Closes without touching AppSettings; only the fixed-IP flag may already have been
            // written by chkFix_CheckedChanged.
            this.Close();
        }

        private void InitializePrinter()
        {
            InitServices init = new InitServices();
            // Reloads the manual printer parameters on each call, so switching slots shows stored
            // values, not unsaved edits made to the previous slot.
            init.LoadManualPrinterParams();
            int br = 0;
            // On the first call the combo has no selection. Setting index 0 raises
            // cb_printer_SelectedIndexChanged, which re-enters this method with index 0 and sets
            // the slot label; this call then finishes by loading slot 0 again.
            if (cb_printer.SelectedIndex < 0)
            {
                cb_printer.SelectedIndex = 0;
                br = 0;
            }
            else
            {
                br = cb_printer.SelectedIndex;
            }

            // The combo holds seven entries, so br runs from 0 to 6 and AppSettings.Printers needs
            // that many slots; an empty slot is null and takes the else branch.
            pr = AppSettings.Printers[br];

            if(pr != null) {
                tb_naziv.Text = pr.GetNaziv();
                // When the stored driver or code page matches no list entry, the combo keeps its
                // previous selection, which on the first load is none.
                for (int i = 0; i < aDriver.Length; i++)
                {
                    if (aDriver[i] == pr.szDriver)
                    {
                        cb_driver.SelectedIndex = i;
                        break;
                    }
                }

                for (int i = 0; i < aCode.Length; i++)
                {

                    if (aCode[i] == pr.szKodnaStrana)
                    {
                        cb_code.SelectedIndex = i;
                        break;
                    }
                }

                tb_printer_port.Text = pr.szPort;


                // NumericUpDown throws ArgumentOutOfRangeException for values outside its range: 0
                // to 100 for num_left, 0 to 10 for num_cut and num_skip, and 0 to 7 for the copy
                // counts. Stored values must stay inside these limits.
                num_left.Value = pr.iLeftMargin;
                num_cut.Value = pr.iSjekac;

                num_skip.Value = pr.iSkip;
                numCopy1.Value = pr.iCopy1;
                numCopy2.Value = pr.iCopy2;
                cb_raw.Checked = pr.bRaw;
                chkDisableCut1.Checked = pr.bDisableCut1;
                chkDisableCut2.Checked = pr.bDisableCut2;
            }
            else
            {
                tb_naziv.Text = "";
                cb_driver.SelectedIndex = 0;
                cb_code.SelectedIndex = 0;
                tb_printer_port.Text = "";


                cb_upper.Checked = true;
                cb_raw.Checked = true;
                num_left.Value = 0;
                num_cut.Value = 0;

                num_wait.Value = 4;
                num_skip.Value = 0;
                numCopy1.Value = 0;
                numCopy2.Value = 0;

                chkDisableCut1.Checked = false;
                chkDisableCut2.Checked = false;
            }

            // Upper header, raw and wait stay disabled in both branches; manual mode unlocks only
            // name, driver, code page, port, left margin, cut and skip.
            if (manual_settings)
            {
                tb_naziv.Enabled = true;
                cb_driver.Enabled = true;
                cb_code.Enabled = true;
                tb_printer_port.Enabled = true;
                cb_upper.Enabled = false;
                cb_raw.Enabled = false;
                num_left.Enabled = true;
                num_cut.Enabled = true;
                num_wait.Enabled = false;
                num_skip.Enabled = true;

            }
            else
            {
                tb_naziv.Enabled = false;
                cb_driver.Enabled = false;
                cb_code.Enabled = false;
                tb_printer_port.Enabled = false;
                cb_upper.Enabled = false;
                cb_raw.Enabled = false;
                num_left.Enabled = false;
                num_cut.Enabled = false;
                num_wait.Enabled = false;
                num_skip.Enabled = false;
            }
        }

        void InitializeEssential()
        {
            // With a fixed IP the list stays empty and SelectedIndex remains -1; GetFixIP later
            // supplies the text.
            if (!AppSettings.bFixIP)
            {
                foreach (IPAddress ip in AppSettings.IPs)
                {
                    cb_ips.Items.Add(ip.ToString());
                }
                // The saved position indexes AppSettings.IPs, so it has to fall within the list built
                // just above.
                cb_ips.SelectedIndex = AppSettings.TcpIpAdressPosition;
            }

            tb_port.Text = AppSettings.TcpPort.ToString();

            manual_settings = AppSettings.ManualSettings;
            cb_manual_settings.Checked = manual_settings;
        }

        private void btn_spremi_Click(object sender, EventArgs e)
        {
            // Fills empty fields first, so driver and code page fall back to their defaults before
            // the model is built from them.
            SetDfltParams();
            // With a fixed IP cb_ips holds no items, so the stored position becomes -1 and the
            // address itself goes to the registry below.
            AppSettings.TcpIpAdressPosition = cb_ips.SelectedIndex;

            int port;
            // A port that does not parse as a number is ignored, and the previous AppSettings.TcpPort
            // stays.
            if (int.TryParse(tb_port.Text, out port))
            {
                AppSettings.TcpPort = port;
            }

            if (AppSettings.bFixIP)
            {
                // =========================================
                // RegistryKey Save
                // =========================================

                RegistryKey rkFixIpAdr = Registry.CurrentUser.CreateSubKey("SOFTWARE\\RI.POS_MAT\\xprog\\Form");
                if (rkFixIpAdr != null)
                {
                    // Saves whatever text is in the box, typed or selected, without checking that
                    // it parses as an address.
                    string sbFixIP = cb_ips.Text;

                    rkFixIpAdr.SetValue("FixIPAdrress", sbFixIP);
                    rkFixIpAdr.Close();
                }
                else
                { MessageBox.Show("Error save RegistryKey MAT-a: SetReg"); }
            }
            AppSettings.ManualSettings = cb_manual_settings.Checked;
            if (AppSettings.ManualSettings)
            {
                // The edited slot replaces the entry in AppSettings.Printers at the position the
                // new model reports. With manual settings off, the printer list is saved
                // unchanged.
                PrinterModel prn = new PrinterModel(
                cb_printer.SelectedIndex,
                tb_naziv.Text,
                cb_driver.SelectedItem.ToString(),
                cb_code.SelectedItem.ToString(),
                tb_printer_port.Text,
                cb_upper.Checked,
                cb_raw.Checked,
                Decimal.ToInt32(num_left.Value),
                Decimal.ToInt32(num_cut.Value),
                Decimal.ToInt32(num_wait.Value),
                Decimal.ToInt32(num_skip.Value),
                Decimal.ToInt32(numCopy1.Value),
                Decimal.ToInt32(numCopy2.Value),
                chkDisableCut1.Checked,
                chkDisableCut2.Checked,
                false
                );

                AppSettings.Printers[prn.iPosition] = prn;
            }

            // Hands the updated AppSettings to InitServices for storage; the form stays open after
            // saving.
            InitServices.SaveSettings();
        }

        private void cb_printer_SelectedIndexChanged(object sender, EventArgs e)
        {
            InitializePrinter();
            int p = cb_printer.SelectedIndex;
            // p is zero-based, so the label for p matches entry p+1 in the btnPrnInfo list; any
            // other value, such as -1, shows the error text.
            if (p == 0)
                lblPrinter.Text = "RAČUN";
            else if (p == 1)
                lblPrinter.Text = "2-KUHINJA 1";
            else if (p == 2)
                lblPrinter.Text = " -ŠANK";
            else if (p == 3)
                lblPrinter.Text = "27-KUHINJA 2";
            else if (p == 4)
                lblPrinter.Text = "RESERVE SLIP OR A4";
            else if (p == 5)
                lblPrinter.Text = "28-KUHINJA 3";
            else if (p == 6)
                lblPrinter.Text = "29-KUHINJA 4";
            else
                lblPrinter.Text = "ERROR NIJE ODREĐEN";

            // The active box is derived here from whether the loaded slot has a name: an empty
            // name means inactive.
            if (string.IsNullOrEmpty(tb_naziv.Text))
            {
                chkAktivan.Checked = false;
            }
            else
            {
                chkAktivan.Checked = true;
            }
        }

        private void btn_test_Click(object sender, EventArgs e)
        {
            // The test printer is built from the current controls and is not stored in
            // AppSettings, so testing does not save any edits.
            SetDfltParams();
            PrinterModel printer = new PrinterModel(
                cb_printer.SelectedIndex,
                tb_naziv.Text,
                cb_driver.SelectedItem.ToString(),
                cb_code.SelectedItem.ToString(),
                tb_printer_port.Text,
                cb_upper.Checked,
                cb_raw.Checked,
                Decimal.ToInt32(num_left.Value),
                Decimal.ToInt32(num_cut.Value),
                Decimal.ToInt32(num_wait.Value),
                Decimal.ToInt32(num_skip.Value),
                Decimal.ToInt32(numCopy1.Value),
                Decimal.ToInt32(numCopy2.Value),
                chkDisableCut1.Checked,
                chkDisableCut2.Checked, 
                false
                );

            // A false result from PrintTest is reported as the printer not being found.
            if (!PrintServices.PrintTest(printer))
            {
                MessageBox.Show("Ne mogu pronaći printer??");
            }

        }

        /// <summary>
        /// Only empty fields get defaults. The RACUN name is applied to slot 0 alone, so other
        /// slots can still go out with an empty name. Raw and upper header are forced on in every
        /// case.
        /// </summary>
        void SetDfltParams()
        {

            if (string.IsNullOrEmpty(cb_driver.Text))
                cb_driver.Text = "Epson TM-T88";

            if (string.IsNullOrEmpty(cb_code.Text))
                cb_code.Text = "1250->852";

            if (string.IsNullOrEmpty(tb_printer_port.Text))
                tb_printer_port.Text = @"FILE";

            if (string.IsNullOrEmpty(tb_naziv.Text) && (cb_printer.SelectedIndex == 0))
                tb_naziv.Text = @"RACUN";

            if (!cb_raw.Checked)
                cb_raw.Checked = true;

            if (!cb_upper.Checked)
                cb_upper.Checked = true;

        }

        private void btnPrnInfo_Click(object sender, EventArgs e)
        {
            MessageBox.Show(@"1 => RAČUN (Dflt printer)" + "\n"
                          + @"2 => 2-KUHINJA 1" + "\n"
                          + @"3 => "" ""-ŠANK" + "\n"
                          + @"4 => 27-KUHINJA 2" + "\n"
                          + @"5 => RESERVE SLIP/A4" + "\n"
                          + @"6 => 28-KUHINJA 3" + "\n"
                          + @"7 => 29-KUHINJA 4" + "\n"
                          );
        }

        private void btnGlobalParams_Click(object sender, EventArgs e)
        {
            // Shown modally; the using block disposes the dialog once it closes.
            using (GLOBAL_PARAMS objGlbPrm = new GLOBAL_PARAMS())
                objGlbPrm.ShowDialog();
        }
    }
}
