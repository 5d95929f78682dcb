using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using TCPServer.Models;
using TCPServer.Server;
using TCPServer.Services;
using Xunit;

namespace TCPServer.Tests
{
    /// <summary>
    /// The tray menu's jobs, driven through the real menu entries and dialogs: each new window
    /// that opens (modally, as for a user) is handed to the next step; message boxes are recorded
    /// by their text and closed.
    /// </summary>
    [Collection("TCPServer")]
    public class TrayMenuTests
    {
        /// <summary>
        /// Registry keys under HKEY_CURRENT_USER. Each test saves the old values and restores them
        /// in finally.
        /// </summary>
        const string PwdKey = @"SOFTWARE\MIVAREL\PUSOAP\VER.01";
        const string BoolKey = @"SOFTWARE\BRALERIA\xprog\BoolAndroid";
        readonly TcpServerFixture srv;

        public TrayMenuTests(TcpServerFixture srv)
        {
            this.srv = srv;
            // The adapter list, as Program.Main fills it when no fixed IP is set (PU_CONFIG lists it).
            AppSettings.bFixIP = false;
            AppSettings.IPs = TCPSrv.getAvailableNetworkAdapters();
            AppSettings.TcpIpAdressPosition = 0;
        }

        /// <summary>Runs start; while it runs, each new window goes to the next step (a window
        /// with no step left is closed). Returns the windows seen: form name or message text.</summary>
        static List<string> Drive(Action start, params Action<Form>[] steps)
        {
            var seen = new List<string>();
            var handled = new HashSet<Form>();
            int next = 0;
            // After 30 s every open form is closed, so a dialog that no step handles cannot hang
            // the test.
            DateTime end = DateTime.Now.AddSeconds(30);
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The last visible form in OpenForms is taken as the newest window.
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
                if (DateTime.Now > end)
                {
                    foreach (Form o in Application.OpenForms.Cast<Form>().ToList()) o.Close();
                    return;
                }
                // Each form is handled once, even though it stays open across many ticks.
                if (f == null || handled.Contains(f)) return;
                handled.Add(f);
                // Message boxes are recognised by the private msgbox_text field. They are recorded
                // by their text and closed, and they never use up a step.
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                seen.Add(text != null ? (string)text.GetValue(f) : f.Name);
                Action<Form> step = text == null && next < steps.Length ? steps[next++] : (x => x.Close());
                // The step is posted with BeginInvoke so the tick handler returns first. A step
                // that opens another modal window nests a message loop, and later ticks still run
                // inside it.
                f.BeginInvoke((Action)(() => step(f)));
            };
            timer.Start();
            try { start(); }
            finally { timer.Stop(); timer.Dispose(); }
            return seen;
        }

        static Action TrayClick(string entry)
        {
            return () =>
            {
                using (var pi = new ProcessIcon())
                {
                    pi.Display();
                    // The tray icon is private and reached by reflection. Single throws unless
                    // exactly one entry has the given text.
                    var ni = (NotifyIcon)typeof(ProcessIcon).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pi);
                    ni.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == entry).PerformClick();
                }
            };
        }

        const string Hkcu = @"HKEY_CURRENT_USER\";

        static void SetOrDelete(string key, string name, object value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
            {
                // A null value deletes the registry value, so finally can restore the "never set"
                // state. DeleteValue with false does not throw when the value is absent.
                if (value != null) k.SetValue(name, value); else k.DeleteValue(name, false);
            }
        }

        static T C<T>(Form f, string name) where T : Control
        {
            // Searches nested controls too. Exactly one control with that name must exist.
            return (T)f.Controls.Find(name, true).Single();
        }

        static Action<Form> Login(string pwd)
        {
            return f =>
            {
                C<TextBox>(f, "textPwd").Text = pwd;
                C<Button>(f, "buttonPwd").PerformClick();
            };
        }

        [Fact]
        public void Postavke_opens_the_configuration_only_with_the_configured_password()
        {
            object old = Registry.GetValue(Hkcu + PwdKey, "PwdConfig", null);
            try
            {
                // A stored password (kept encoded as the program stores it) is the one asked for.
                Registry.SetValue(Hkcu + PwdKey, "PwdConfig", AppUtilities.EncodeTo(AppUtilities.StrToHex("4711")));
                // Cleared first, so the value checked afterwards is the one InitAll sets.
                AppSettings.PwdConfig = "";
                new InitServices().InitAll();
                // Wrong, then right; each modal form is disposed once closed (Mono's finalizer
                // otherwise reaches its owner and ends the program).
                var forms = new List<Form>();
                // A wrong password gives the PU_PWD form, then the message box. Each form is kept
                // so its disposal can be checked.
                Assert.Equal(new[] { "PU_PWD", "Error password ??" }, Drive(TrayClick("Postavke"), f => { forms.Add(f); Login("demo-pwd")(f); }));
                Assert.Equal(new[] { "PU_PWD", "PU_CONFIG" }, Drive(TrayClick("Postavke"), f => { forms.Add(f); Login("4711")(f); }, f => { forms.Add(f); f.Close(); }));
                Assert.All(forms, f => Assert.True(f.IsDisposed, f.Name));

                // None stored: the default password.
                SetOrDelete(PwdKey, "PwdConfig", null);
                AppSettings.PwdConfig = "";
                new InitServices().InitAll();
                Assert.Equal(AppSettings.PwdDefault, AppSettings.PwdConfig);
                // Once the stored value is removed, 4711 is rejected and only the default password
                // opens PU_CONFIG.
                Assert.Equal(new[] { "PU_PWD", "Error password ??" }, Drive(TrayClick("Postavke"), Login("4711")));
                Assert.Equal(new[] { "PU_PWD", "PU_CONFIG" }, Drive(TrayClick("Postavke"), Login(AppSettings.PwdDefault)));
            }
            finally
            {
                SetOrDelete(PwdKey, "PwdConfig", old);
                AppSettings.PwdConfig = "";
                new InitServices().InitAll();
            }
        }

        [Fact]
        public void Spremi_writes_the_slot_to_settings_json_and_the_dialog_loads_it_back()
        {
            string json = Path.Combine(srv.DataDir, "TCP", "settings.json");
            string before = File.ReadAllText(json);
            try
            {
                // Timeout goes from 1 to 7 to show that saving keeps values the dialog does not
                // edit. If the file lacks exactly "\"Timeout\":1,", Replace changes nothing and
                // the Timeout assertion fails.
                File.WriteAllText(json, before.Replace("\"Timeout\":1,", "\"Timeout\":7,"));
                new InitServices().InitAll();
                Drive(() => new PU_CONFIG().ShowDialog(), f =>
                {
                    // Only slot 3 is edited. Slot 4 is left alone and must stay null in the saved
                    // file.
                    C<ComboBox>(f, "cb_printer").SelectedIndex = 3;
                    C<TextBox>(f, "tb_naziv").Text = "KUH2";
                    C<ComboBox>(f, "cb_driver").SelectedIndex = 1;
                    C<ComboBox>(f, "cb_code").SelectedIndex = 2;
                    C<NumericUpDown>(f, "num_left").Value = 2;
                    C<NumericUpDown>(f, "numCopy1").Value = 5;
                    C<CheckBox>(f, "chkDisableCut1").Checked = true;
                    C<Button>(f, "btn_spremi").PerformClick();
                    f.Close();
                });

                var saved = new JavaScriptSerializer().Deserialize<BaseSettingsModel>(File.ReadAllText(json));
                Assert.Equal(srv.Port, saved.Port);
                Assert.Equal(7, saved.Timeout);
                Assert.True(saved.ManualSettings);
                PrinterModel p = saved.Printers[3];
                Assert.Equal(new object[] { 3, "KUH2", "STAR KITCHEN", "1250->csdz", "FILE", 2, 5, true },
                             new object[] { p.iPosition, p.szNaziv, p.szDriver, p.szKodnaStrana, p.szPort, p.iLeftMargin, p.iCopy1, p.bDisableCut1 });
                Assert.Null(saved.Printers[4]);

                var shown = new List<object>();
                Drive(() => new PU_CONFIG().ShowDialog(), f =>
                {
                    foreach (int slot in new[] { 3, 4 })
                    {
                        C<ComboBox>(f, "cb_printer").SelectedIndex = slot;
                        shown.AddRange(new object[] { C<Label>(f, "lblPrinter").Text, C<TextBox>(f, "tb_naziv").Text,
                            C<ComboBox>(f, "cb_driver").SelectedIndex, C<NumericUpDown>(f, "numCopy1").Value,
                            C<CheckBox>(f, "chkDisableCut1").Checked, C<CheckBox>(f, "chkAktivan").Checked });
                    }
                    f.Close();
                });
                // Reloading shows slot 3 as saved. Slot 4 shows its label with an empty name, zero
                // copies and inactive.
                Assert.Equal(new object[] { "27-KUHINJA 2", "KUH2", 1, 5m, true, true, "RESERVE SLIP OR A4", "", 0, 0m, false, false }, shown);
            }
            finally
            {
                // The original file is written back and reloaded, so later tests see the fixture's
                // settings.
                File.WriteAllText(json, before);
                new InitServices().InitAll();
            }
        }

        [Fact]
        public void Fix_IP_checked_and_saved_goes_to_the_registry_values_the_start_reads()
        {
            const string FormKey = @"SOFTWARE\RI.POS_MAT\xprog\Form";
            string[] names = { "FixIPAdrress", "sbFixIP" };
            object[] old = names.Select(n => Registry.GetValue(Hkcu + FormKey, n, null)).ToArray();
            string json = Path.Combine(srv.DataDir, "TCP", "settings.json");
            string before = File.ReadAllText(json);
            try
            {
                // Starting from "0" proves that the save writes "1".
                SetOrDelete(FormKey, "sbFixIP", "0");
                Drive(() => new PU_CONFIG().ShowDialog(), f =>
                {
                    C<CheckBox>(f, "chkFix").Checked = true;
                    C<ComboBox>(f, "cb_ips").Text = "127.0.0.9";
                    C<Button>(f, "btn_spremi").PerformClick();
                    f.Close();
                });
                // Both values are stored as strings.
                Assert.Equal(new object[] { "127.0.0.9", "1" }, names.Select(n => Registry.GetValue(Hkcu + FormKey, n, null)));
            }
            finally
            {
                for (int i = 0; i < names.Length; i++)
                    SetOrDelete(FormKey, names[i], old[i]);
                File.WriteAllText(json, before);
                new InitServices().InitAll();
            }
        }

        [Fact]
        public void Global_params_saved_in_the_dialog_are_read_at_the_next_start()
        {
            string[] names = { "bProred", "bDoubleHight", "bDrawerPIN2" };
            object[] old = names.Select(n => Registry.GetValue(Hkcu + BoolKey, n, null)).ToArray();
            // Each flag is set to the opposite of its current value, so a successful save is
            // visible.
            bool prored = !PrintFlags.bKuhProred, dh = !PrintFlags.bDoubleHight, pin2 = !PrintFlags.bDrawerPIN2;
            Form globalParams = null;
            try
            {
                // The PU_CONFIG step returns only after the modal GLOBAL_PARAMS closes. Saving
                // there must close and dispose that form.
                List<string> seen = Drive(() => new PU_CONFIG().ShowDialog(),
                    f => { C<Button>(f, "btnGlobalParams").PerformClick(); f.Close(); },
                    g =>
                    {
                        globalParams = g;
                        C<CheckBox>(g, "chkProred").Checked = prored;
                        C<CheckBox>(g, "chkDoubleHight").Checked = dh;
                        C<CheckBox>(g, "chkDrawerPin2").Checked = pin2;
                        C<Button>(g, "btn_spremi").PerformClick();
                    });
                Assert.Equal(new[] { "PU_CONFIG", "GLOBAL_PARAMS" }, seen);
                Assert.True(globalParams.IsDisposed);

                // The in-memory flags are reset to the old values first, so the asserted values
                // can only come from the registry through InitAll.
                PrintFlags.bKuhProred = !prored; PrintFlags.bDoubleHight = !dh; PrintFlags.bDrawerPIN2 = !pin2;
                new InitServices().InitAll();
                Assert.Equal(new[] { prored, dh, pin2 }, new[] { PrintFlags.bKuhProred, PrintFlags.bDoubleHight, PrintFlags.bDrawerPIN2 });
            }
            finally
            {
                for (int i = 0; i < names.Length; i++)
                    SetOrDelete(BoolKey, names[i], old[i]);
                new InitServices().InitAll();
            }
        }

        [Fact]
        public void O_programu_shows_production_only_for_the_tax_office_link_and_the_version()
        {
            string link = FiscalSettings.Targetlink;
            // Substring needs a version string of at least 10 characters.
            string ver = typeof(AppUtilities).Assembly.GetName().Version.ToString().Substring(0, 10);
            try
            {
                // The production text appears for the tax office link. A local test link gives the
                // D E M O text.
                FiscalSettings.Targetlink = "https://cis.porezna-uprava.hr:8449/FiskalizacijaService";
                Assert.Equal(new[] { "PRODUKCIJA Version = " + ver }, Drive(TrayClick("O programu")));
                FiscalSettings.Targetlink = "http://127.0.0.1:8449/FiskalizacijaServiceTest";
                Assert.Equal(new[] { "D E M O Version = " + ver }, Drive(TrayClick("O programu")));
            }
            finally
            {
                FiscalSettings.Targetlink = link;
            }
        }
    }
}
