/*
 * Puts the application's icon in the notification area with a context menu, the program's only
 * user interface since no main window is shown. Display sets the icon, tooltip and the menu built
 * by the nested ContextMenus class. The menu items open the settings dialog, show the mode and
 * version, restart the application, or end the message loop. Dispose releases the icon.
 */
using TCPServer.Properties;
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

namespace TCPServer
{
	class ProcessIcon : IDisposable
	{
		/// <summary>
		/// The NotifyIcon object.
		/// </summary>
		NotifyIcon ni;


		/// <summary>
		/// The UI for the process icon.
		/// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
		public ProcessIcon()
		{
			// Instantiate the NotifyIcon object.
			ni = new NotifyIcon();
		}

		/// <summary>
		/// Shows the icon in the notification area.
		/// </summary>
		public void Display()
		{
			ni.MouseClick += new MouseEventHandler(ni_MouseClick);
			ni.Icon = Resources.PRNAndroid;
			ni.Text = "TCPServer za android";
			ni.Visible = true;
			// Each call builds a fresh menu, and the handlers live on that ContextMenus instance,
			// so its settings flag belongs to that menu.
			ni.ContextMenuStrip = new ContextMenus().Create();
		}

		void ni_MouseClick(object sender, MouseEventArgs e)
		{
		}

		private class ContextMenus
		{
			public ContextMenus()
			{
			}

			public ContextMenuStrip Create()
			{
				ContextMenuStrip menu = new ContextMenuStrip();
				ToolStripMenuItem item;
				ToolStripSeparator sep = new ToolStripSeparator();

                item = new ToolStripMenuItem("Postavke", Resources.pwd_key);
                item.Click += new EventHandler(Settings_Click);
				menu.Items.Add(item);
				menu.Items.Add(sep);
                menu.Items.Add(new ToolStripSeparator());

                item = new ToolStripMenuItem("O programu", Resources.About);
				item.Click += new EventHandler(About_Click);
				menu.Items.Add(item);
				menu.Items.Add(new ToolStripSeparator());

                item = new ToolStripMenuItem("Ponovno pokretanje", Resources.Http64);
                item.Click += new EventHandler(Restart_Click);
                menu.Items.Add(item);

                menu.Items.Add(new ToolStripSeparator());
                item = new ToolStripMenuItem("Zatvori", Resources.Exit);
                item.Click += new EventHandler(Exit_Click);
                menu.Items.Add(item);

				return menu;
			}

            bool isSettingsLoaded;

			void Exit_Click(object sender, EventArgs e)
			{
				// Ends Application.Run in Main, after which the using block there disposes this
				// icon.
				Application.Exit();
			}

            void Restart_Click(object sender, EventArgs e)
            {
                AppUtilities.RestartAppItself("Restarted by operater");
            }

            /// <summary>
            /// The flag only blocks a second opening while the modal dialog is still shown. It is
            /// cleared once ShowDialog returns, so the settings can be opened again later.
            /// </summary>
            void Settings_Click(object sender, EventArgs e)
            {
                // User can access the options entry only once. 
                if (!isSettingsLoaded)
                {
                    isSettingsLoaded = true;
                    using (PU_PWD frmSettings = new PU_PWD(1))
                        frmSettings.ShowDialog();
                    isSettingsLoaded = false;
                }
            }

			void About_Click(object sender, EventArgs e)
			{
                string sMode;
                // The version text is cut to its first ten characters before display.
                string Ver = Assembly.GetExecutingAssembly().GetName().Version.ToString().Substring(0, 10);
                // The mode label depends only on whether the link read in Main contains "porezna";
                // any other link is reported as demo.
                if (FiscalSettings.Targetlink.Contains("porezna"))
                {
                    sMode = "PRODUKCIJA Version = ";
                }
                else
                { 
                   sMode = "D E M O Version = ";
                }
				MessageBox.Show(sMode + Ver);
			}
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		public void Dispose()
		{
			ni.Dispose();
		}
	}
}
