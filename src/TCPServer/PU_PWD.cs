/*
 * Small password dialog: when opened with call code 1, pressing the button or Enter compares the
 * typed text with AppSettings.PwdConfig and opens PU_CONFIG modally on a match, or shows an error
 * message otherwise; with any other code it only closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TCPServer
{
  public class PU_PWD : Form
  {
    private int iPwdCall=0;
    private IContainer components = null;
    private PictureBox pictureBox1;
    private Button buttonPwd;
    private TextBox textPwd;

    public PU_PWD(int iPwdCall)
    {
      this.iPwdCall = iPwdCall;
      this.InitializeComponent();
    }

    private void PU_PWD_Load(object sender, EventArgs e)
    {
    }

    private void buttonPwd_Click(object sender, EventArgs e)
    {
      if (this.iPwdCall == 1)
      {
        if (this.textPwd.Text == AppSettings.PwdConfig)
          using (PU_CONFIG frmConfig = new PU_CONFIG())
            frmConfig.ShowDialog();
        else
          MessageBox.Show("Error password ??");
      }
      // The call code is cleared and the dialog closes on every path, whether the password matched
      // or not.
      this.iPwdCall = 0;
      this.Close();
    }

    private void textPwd_KeyPress(object sender, KeyPressEventArgs e)
    {
      if (e.KeyChar != '\r')
        return;
      // Marking the Enter key as handled keeps the text box from processing the character itself
      // before the click handler runs.
      e.Handled = true;
      this.buttonPwd_Click(sender, e);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.pictureBox1 = new PictureBox();
      this.buttonPwd = new Button();
      this.textPwd = new TextBox();
      ((ISupportInitialize) this.pictureBox1).BeginInit();
      this.SuspendLayout();
      this.pictureBox1.Image = Properties.Resources.pwd_key;
      this.pictureBox1.Location = new Point(-7, 2);
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.Size = new Size(100, 50);
      this.pictureBox1.TabIndex = 0;
      this.pictureBox1.TabStop = false;
      this.buttonPwd.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte) 238);
      this.buttonPwd.Location = new Point(248, 21);
      this.buttonPwd.Name = "buttonPwd";
      this.buttonPwd.Size = new Size(75, 23);
      this.buttonPwd.TabIndex = 2;
      this.buttonPwd.Text = "Potvrdi ";
      this.buttonPwd.UseVisualStyleBackColor = true;
      this.buttonPwd.Click += new EventHandler(this.buttonPwd_Click);
      this.textPwd.BackColor = SystemColors.ControlLightLight;
      this.textPwd.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold, GraphicsUnit.Point, (byte) 238);
      this.textPwd.Location = new Point(95, 19);
      this.textPwd.MaxLength = 32;
      this.textPwd.Name = "textPwd";
      this.textPwd.PasswordChar = '*';
      this.textPwd.Size = new Size(147, 26);
      this.textPwd.TabIndex = 1;
      this.textPwd.Text = "demo-pwd";
      this.textPwd.TextAlign = HorizontalAlignment.Center;
      this.textPwd.KeyPress += new KeyPressEventHandler(this.textPwd_KeyPress);
      this.AutoScaleDimensions = new SizeF(6f, 13f);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.BackColor = SystemColors.GradientInactiveCaption;
      this.ClientSize = new Size(337, 63);
      this.Controls.Add(this.textPwd);
      this.Controls.Add(this.buttonPwd);
      this.Controls.Add(this.pictureBox1);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = nameof (PU_PWD);
      this.Text = "Prijavi se";
      this.Load += new EventHandler(this.PU_PWD_Load);
      ((ISupportInitialize) this.pictureBox1).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
