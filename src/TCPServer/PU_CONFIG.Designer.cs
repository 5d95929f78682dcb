namespace TCPServer
{
    partial class PU_CONFIG
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.cb_ips = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tb_port = new System.Windows.Forms.TextBox();
            this.btn_spremi = new System.Windows.Forms.Button();
            this.btn_odustani = new System.Windows.Forms.Button();
            this.cb_manual_settings = new System.Windows.Forms.CheckBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.chkDisableCut2 = new System.Windows.Forms.CheckBox();
            this.chkDisableCut1 = new System.Windows.Forms.CheckBox();
            this.label15 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.numCopy2 = new System.Windows.Forms.NumericUpDown();
            this.numCopy1 = new System.Windows.Forms.NumericUpDown();
            this.btn_test = new System.Windows.Forms.Button();
            this.chkAktivan = new System.Windows.Forms.CheckBox();
            this.btnPrnInfo = new System.Windows.Forms.Button();
            this.lblPrinter = new System.Windows.Forms.Label();
            this.cb_raw = new System.Windows.Forms.CheckBox();
            this.cb_upper = new System.Windows.Forms.CheckBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.num_skip = new System.Windows.Forms.NumericUpDown();
            this.num_wait = new System.Windows.Forms.NumericUpDown();
            this.num_cut = new System.Windows.Forms.NumericUpDown();
            this.num_left = new System.Windows.Forms.NumericUpDown();
            this.label7 = new System.Windows.Forms.Label();
            this.tb_printer_port = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.cb_driver = new System.Windows.Forms.ComboBox();
            this.cb_code = new System.Windows.Forms.ComboBox();
            this.tb_naziv = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.cb_printer = new System.Windows.Forms.ComboBox();
            this.btnGlobalParams = new System.Windows.Forms.Button();
            this.chkFix = new System.Windows.Forms.CheckBox();
            this.panel1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCopy2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCopy1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_skip)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_wait)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_cut)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_left)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(69, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(23, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "IP: ";
            // 
            // cb_ips
            // 
            this.cb_ips.FormattingEnabled = true;
            this.cb_ips.Location = new System.Drawing.Point(98, 10);
            this.cb_ips.Name = "cb_ips";
            this.cb_ips.Size = new System.Drawing.Size(181, 21);
            this.cb_ips.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(305, 13);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(32, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Port: ";
            // 
            // tb_port
            // 
            this.tb_port.Location = new System.Drawing.Point(343, 11);
            this.tb_port.Name = "tb_port";
            this.tb_port.Size = new System.Drawing.Size(100, 20);
            this.tb_port.TabIndex = 3;
            // 
            // btn_spremi
            // 
            this.btn_spremi.Location = new System.Drawing.Point(385, 253);
            this.btn_spremi.Name = "btn_spremi";
            this.btn_spremi.Size = new System.Drawing.Size(110, 23);
            this.btn_spremi.TabIndex = 83;
            this.btn_spremi.Text = "Spremi";
            this.btn_spremi.UseVisualStyleBackColor = true;
            this.btn_spremi.Click += new System.EventHandler(this.btn_spremi_Click);
            // 
            // btn_odustani
            // 
            this.btn_odustani.Location = new System.Drawing.Point(530, 253);
            this.btn_odustani.Name = "btn_odustani";
            this.btn_odustani.Size = new System.Drawing.Size(110, 23);
            this.btn_odustani.TabIndex = 84;
            this.btn_odustani.Text = "Odustani";
            this.btn_odustani.UseVisualStyleBackColor = true;
            this.btn_odustani.Click += new System.EventHandler(this.btn_odustani_Click);
            // 
            // cb_manual_settings
            // 
            this.cb_manual_settings.AutoSize = true;
            this.cb_manual_settings.Checked = true;
            this.cb_manual_settings.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_manual_settings.Enabled = false;
            this.cb_manual_settings.Location = new System.Drawing.Point(485, 13);
            this.cb_manual_settings.Name = "cb_manual_settings";
            this.cb_manual_settings.Size = new System.Drawing.Size(143, 17);
            this.cb_manual_settings.TabIndex = 99;
            this.cb_manual_settings.TabStop = false;
            this.cb_manual_settings.Text = "Ručne postavke printera";
            this.cb_manual_settings.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.groupBox1);
            this.panel1.Controls.Add(this.btn_test);
            this.panel1.Controls.Add(this.chkAktivan);
            this.panel1.Controls.Add(this.btnPrnInfo);
            this.panel1.Controls.Add(this.lblPrinter);
            this.panel1.Controls.Add(this.cb_raw);
            this.panel1.Controls.Add(this.cb_upper);
            this.panel1.Controls.Add(this.label11);
            this.panel1.Controls.Add(this.label10);
            this.panel1.Controls.Add(this.label9);
            this.panel1.Controls.Add(this.label8);
            this.panel1.Controls.Add(this.num_skip);
            this.panel1.Controls.Add(this.num_wait);
            this.panel1.Controls.Add(this.num_cut);
            this.panel1.Controls.Add(this.num_left);
            this.panel1.Controls.Add(this.label7);
            this.panel1.Controls.Add(this.tb_printer_port);
            this.panel1.Controls.Add(this.label6);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.cb_driver);
            this.panel1.Controls.Add(this.cb_code);
            this.panel1.Controls.Add(this.tb_naziv);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.cb_printer);
            this.panel1.Location = new System.Drawing.Point(14, 49);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(626, 199);
            this.panel1.TabIndex = 100;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.chkDisableCut2);
            this.groupBox1.Controls.Add(this.chkDisableCut1);
            this.groupBox1.Controls.Add(this.label15);
            this.groupBox1.Controls.Add(this.label14);
            this.groupBox1.Controls.Add(this.label13);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.numCopy2);
            this.groupBox1.Controls.Add(this.numCopy1);
            this.groupBox1.Location = new System.Drawing.Point(318, 115);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(304, 84);
            this.groupBox1.TabIndex = 23;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Double Ticket";
            // 
            // chkDisableCut2
            // 
            this.chkDisableCut2.AutoSize = true;
            this.chkDisableCut2.Location = new System.Drawing.Point(205, 58);
            this.chkDisableCut2.Name = "chkDisableCut2";
            this.chkDisableCut2.Size = new System.Drawing.Size(98, 17);
            this.chkDisableCut2.TabIndex = 31;
            this.chkDisableCut2.Text = "Disable Cut (2.)";
            this.chkDisableCut2.UseVisualStyleBackColor = true;
            // 
            // chkDisableCut1
            // 
            this.chkDisableCut1.AutoSize = true;
            this.chkDisableCut1.Location = new System.Drawing.Point(205, 21);
            this.chkDisableCut1.Name = "chkDisableCut1";
            this.chkDisableCut1.Size = new System.Drawing.Size(98, 17);
            this.chkDisableCut1.TabIndex = 30;
            this.chkDisableCut1.Text = "Disable Cut (1.)";
            this.chkDisableCut1.UseVisualStyleBackColor = true;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(163, 63);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(28, 13);
            this.label15.TabIndex = 29;
            this.label15.Text = "(1-7)";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(163, 22);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(28, 13);
            this.label14.TabIndex = 28;
            this.label14.Text = "(1-7)";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(5, 62);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(96, 13);
            this.label13.TabIndex = 27;
            this.label13.Text = "Copy to printer (2.):";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(5, 22);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(96, 13);
            this.label12.TabIndex = 26;
            this.label12.Text = "Copy to printer (1.):";
            // 
            // numCopy2
            // 
            this.numCopy2.Location = new System.Drawing.Point(106, 60);
            this.numCopy2.Maximum = new decimal(new int[] {
            7,
            0,
            0,
            0});
            this.numCopy2.Name = "numCopy2";
            this.numCopy2.Size = new System.Drawing.Size(51, 20);
            this.numCopy2.TabIndex = 25;
            // 
            // numCopy1
            // 
            this.numCopy1.Location = new System.Drawing.Point(106, 20);
            this.numCopy1.Maximum = new decimal(new int[] {
            7,
            0,
            0,
            0});
            this.numCopy1.Name = "numCopy1";
            this.numCopy1.Size = new System.Drawing.Size(51, 20);
            this.numCopy1.TabIndex = 24;
            // 
            // btn_test
            // 
            this.btn_test.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btn_test.ForeColor = System.Drawing.Color.Blue;
            this.btn_test.Location = new System.Drawing.Point(430, 48);
            this.btn_test.Name = "btn_test";
            this.btn_test.Size = new System.Drawing.Size(83, 23);
            this.btn_test.TabIndex = 20;
            this.btn_test.Text = "Test";
            this.btn_test.UseVisualStyleBackColor = true;
            this.btn_test.Click += new System.EventHandler(this.btn_test_Click);
            // 
            // chkAktivan
            // 
            this.chkAktivan.AutoSize = true;
            this.chkAktivan.Location = new System.Drawing.Point(298, 53);
            this.chkAktivan.Name = "chkAktivan";
            this.chkAktivan.Size = new System.Drawing.Size(62, 17);
            this.chkAktivan.TabIndex = 22;
            this.chkAktivan.Text = "Aktivan";
            this.chkAktivan.UseVisualStyleBackColor = true;
            // 
            // btnPrnInfo
            // 
            this.btnPrnInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnPrnInfo.Location = new System.Drawing.Point(5, 13);
            this.btnPrnInfo.Name = "btnPrnInfo";
            this.btnPrnInfo.Size = new System.Drawing.Size(33, 26);
            this.btnPrnInfo.TabIndex = 21;
            this.btnPrnInfo.Text = "?";
            this.btnPrnInfo.UseVisualStyleBackColor = true;
            this.btnPrnInfo.Click += new System.EventHandler(this.btnPrnInfo_Click);
            // 
            // lblPrinter
            // 
            this.lblPrinter.AutoSize = true;
            this.lblPrinter.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblPrinter.Location = new System.Drawing.Point(298, 18);
            this.lblPrinter.Name = "lblPrinter";
            this.lblPrinter.Size = new System.Drawing.Size(20, 16);
            this.lblPrinter.TabIndex = 20;
            this.lblPrinter.Text = "...";
            // 
            // cb_raw
            // 
            this.cb_raw.AutoSize = true;
            this.cb_raw.Checked = true;
            this.cb_raw.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_raw.Enabled = false;
            this.cb_raw.Location = new System.Drawing.Point(237, 168);
            this.cb_raw.Name = "cb_raw";
            this.cb_raw.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.cb_raw.Size = new System.Drawing.Size(48, 17);
            this.cb_raw.TabIndex = 19;
            this.cb_raw.Text = "Raw";
            this.cb_raw.UseVisualStyleBackColor = true;
            // 
            // cb_upper
            // 
            this.cb_upper.AutoSize = true;
            this.cb_upper.Location = new System.Drawing.Point(430, 90);
            this.cb_upper.Name = "cb_upper";
            this.cb_upper.Size = new System.Drawing.Size(90, 17);
            this.cb_upper.TabIndex = 18;
            this.cb_upper.Text = "UpperHeader";
            this.cb_upper.UseVisualStyleBackColor = true;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(530, 56);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(31, 13);
            this.label11.TabIndex = 17;
            this.label11.Text = "Skip:";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(545, 18);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(32, 13);
            this.label10.TabIndex = 16;
            this.label10.Text = "Wait:";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(535, 91);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(26, 13);
            this.label9.TabIndex = 15;
            this.label9.Text = "Cut:";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(315, 93);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(28, 13);
            this.label8.TabIndex = 14;
            this.label8.Text = "Left:";
            // 
            // num_skip
            // 
            this.num_skip.Location = new System.Drawing.Point(562, 53);
            this.num_skip.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.num_skip.Name = "num_skip";
            this.num_skip.Size = new System.Drawing.Size(51, 20);
            this.num_skip.TabIndex = 13;
            // 
            // num_wait
            // 
            this.num_wait.Enabled = false;
            this.num_wait.Location = new System.Drawing.Point(578, 15);
            this.num_wait.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.num_wait.Name = "num_wait";
            this.num_wait.ReadOnly = true;
            this.num_wait.Size = new System.Drawing.Size(35, 20);
            this.num_wait.TabIndex = 12;
            this.num_wait.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            // 
            // num_cut
            // 
            this.num_cut.Location = new System.Drawing.Point(562, 89);
            this.num_cut.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.num_cut.Name = "num_cut";
            this.num_cut.Size = new System.Drawing.Size(51, 20);
            this.num_cut.TabIndex = 11;
            // 
            // num_left
            // 
            this.num_left.Location = new System.Drawing.Point(344, 90);
            this.num_left.Name = "num_left";
            this.num_left.Size = new System.Drawing.Size(51, 20);
            this.num_left.TabIndex = 10;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(69, 170);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(29, 13);
            this.label7.TabIndex = 9;
            this.label7.Text = "Port:";
            // 
            // tb_printer_port
            // 
            this.tb_printer_port.Location = new System.Drawing.Point(110, 167);
            this.tb_printer_port.Name = "tb_printer_port";
            this.tb_printer_port.ReadOnly = true;
            this.tb_printer_port.Size = new System.Drawing.Size(121, 20);
            this.tb_printer_port.TabIndex = 8;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(38, 92);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(71, 13);
            this.label6.TabIndex = 7;
            this.label6.Text = "Printer model:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(42, 131);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(62, 13);
            this.label5.TabIndex = 6;
            this.label5.Text = "Code page:";
            // 
            // cb_driver
            // 
            this.cb_driver.FormattingEnabled = true;
            this.cb_driver.Items.AddRange(new object[] {
            "Epson TM-T88",
            "STAR KITCHEN"});
            this.cb_driver.Location = new System.Drawing.Point(110, 89);
            this.cb_driver.Name = "cb_driver";
            this.cb_driver.Size = new System.Drawing.Size(181, 21);
            this.cb_driver.TabIndex = 5;
            // 
            // cb_code
            // 
            this.cb_code.FormattingEnabled = true;
            this.cb_code.Items.AddRange(new object[] {
            "1250->852",
            "1250->437",
            "1250->csdz",
            "1250->1250"});
            this.cb_code.Location = new System.Drawing.Point(110, 128);
            this.cb_code.Name = "cb_code";
            this.cb_code.Size = new System.Drawing.Size(121, 21);
            this.cb_code.TabIndex = 4;
            // 
            // tb_naziv
            // 
            this.tb_naziv.ForeColor = System.Drawing.SystemColors.WindowText;
            this.tb_naziv.Location = new System.Drawing.Point(110, 52);
            this.tb_naziv.Name = "tb_naziv";
            this.tb_naziv.Size = new System.Drawing.Size(181, 20);
            this.tb_naziv.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(67, 55);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(43, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "Print to:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label3.Location = new System.Drawing.Point(43, 18);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(66, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Printer nb:";
            // 
            // cb_printer
            // 
            this.cb_printer.FormattingEnabled = true;
            this.cb_printer.Items.AddRange(new object[] {
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7"});
            this.cb_printer.Location = new System.Drawing.Point(110, 15);
            this.cb_printer.Name = "cb_printer";
            this.cb_printer.Size = new System.Drawing.Size(181, 21);
            this.cb_printer.TabIndex = 0;
            this.cb_printer.SelectedIndexChanged += new System.EventHandler(this.cb_printer_SelectedIndexChanged);
            // 
            // btnGlobalParams
            // 
            this.btnGlobalParams.Location = new System.Drawing.Point(14, 253);
            this.btnGlobalParams.Name = "btnGlobalParams";
            this.btnGlobalParams.Size = new System.Drawing.Size(154, 23);
            this.btnGlobalParams.TabIndex = 101;
            this.btnGlobalParams.Text = "Global Params";
            this.btnGlobalParams.UseVisualStyleBackColor = true;
            this.btnGlobalParams.Click += new System.EventHandler(this.btnGlobalParams_Click);
            // 
            // chkFix
            // 
            this.chkFix.AutoSize = true;
            this.chkFix.Location = new System.Drawing.Point(98, 32);
            this.chkFix.Name = "chkFix";
            this.chkFix.Size = new System.Drawing.Size(52, 17);
            this.chkFix.TabIndex = 102;
            this.chkFix.Text = "Fix IP";
            this.chkFix.UseVisualStyleBackColor = true;
            this.chkFix.CheckedChanged += new System.EventHandler(this.chkFix_CheckedChanged);
            // 
            // PU_CONFIG
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(652, 284);
            this.Controls.Add(this.chkFix);
            this.Controls.Add(this.btnGlobalParams);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.cb_manual_settings);
            this.Controls.Add(this.btn_odustani);
            this.Controls.Add(this.btn_spremi);
            this.Controls.Add(this.tb_port);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cb_ips);
            this.Controls.Add(this.label1);
            this.Name = "PU_CONFIG";
            this.Text = "Android TCP Server configuration";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numCopy2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numCopy1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_skip)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_wait)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_cut)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.num_left)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cb_ips;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tb_port;
        private System.Windows.Forms.Button btn_spremi;
        private System.Windows.Forms.Button btn_odustani;
        private System.Windows.Forms.CheckBox cb_manual_settings;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox cb_driver;
        private System.Windows.Forms.ComboBox cb_code;
        private System.Windows.Forms.TextBox tb_naziv;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cb_printer;
        private System.Windows.Forms.NumericUpDown num_wait;
        private System.Windows.Forms.NumericUpDown num_cut;
        private System.Windows.Forms.NumericUpDown num_left;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox tb_printer_port;
        private System.Windows.Forms.Button btn_test;
        private System.Windows.Forms.CheckBox cb_raw;
        private System.Windows.Forms.CheckBox cb_upper;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.NumericUpDown num_skip;
        private System.Windows.Forms.Label lblPrinter;
        private System.Windows.Forms.Button btnPrnInfo;
        private System.Windows.Forms.CheckBox chkAktivan;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.NumericUpDown numCopy2;
        private System.Windows.Forms.NumericUpDown numCopy1;
        private System.Windows.Forms.Button btnGlobalParams;
        private System.Windows.Forms.CheckBox chkDisableCut2;
        private System.Windows.Forms.CheckBox chkDisableCut1;
        private System.Windows.Forms.CheckBox chkFix;
    }
}
