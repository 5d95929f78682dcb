/*
 * Shows three print flags from PrintFlags as check boxes and lets the user store them. Loading
 * copies each flag into its box. Saving copies the boxes back into PrintFlags, writes each as a
 * "1" or "0" string under a current-user registry subkey, and closes. Cancelling closes without
 * touching either.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;


namespace TCPServer
{
    public partial class GLOBAL_PARAMS : Form
    {
        public GLOBAL_PARAMS()
        {
            InitializeComponent();
        }

        private void GLOBAL_PARAMS_Load(object sender, EventArgs e)
        {
            if (PrintFlags.bKuhProred)
            {
                chkProred.Checked = true;
            }
            else
            {
                chkProred.Checked = false;
            }

            if (PrintFlags.bDoubleHight)
            {
                chkDoubleHight.Checked = true;
            }
            else
            {
                chkDoubleHight.Checked = false;
            }
            if (PrintFlags.bDrawerPIN2)
            {
                chkDrawerPin2.Checked = true;
            }
            else
            {
                chkDrawerPin2.Checked = false;
            }
        }

        private void btn_odustani_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btn_spremi_Click(object sender, EventArgs e)
        {
            PrintFlags.bKuhProred = chkProred.Checked;
            // The double-height box is disabled in the designer, so this stores back whatever
            // value it showed on load.
            PrintFlags.bDoubleHight = chkDoubleHight.Checked;
            PrintFlags.bDrawerPIN2 = chkDrawerPin2.Checked;

            // CreateSubKey opens the subkey or creates it if absent. On null the in-memory flags
            // are already updated but nothing is persisted.
            RegistryKey bBoolPar = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\BRALERIA\xprog\BoolAndroid");
            if (bBoolPar != null)
            {
                bBoolPar.SetValue("bProred", PrintFlags.bKuhProred ? "1" : "0");
                bBoolPar.SetValue("bDoubleHight", PrintFlags.bDoubleHight ? "1" : "0");
                bBoolPar.SetValue("bDrawerPIN2", PrintFlags.bDrawerPIN2 ? "1" : "0");
                bBoolPar.Close();
            }
            Close();
        }
    }
}
