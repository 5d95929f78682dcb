namespace TCPServer
{
    partial class GLOBAL_PARAMS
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
            this.panel1 = new System.Windows.Forms.Panel();
            this.chkDoubleHight = new System.Windows.Forms.CheckBox();
            this.chkProred = new System.Windows.Forms.CheckBox();
            this.btn_odustani = new System.Windows.Forms.Button();
            this.btn_spremi = new System.Windows.Forms.Button();
            this.chkDrawerPin2 = new System.Windows.Forms.CheckBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.chkDrawerPin2);
            this.panel1.Controls.Add(this.chkDoubleHight);
            this.panel1.Controls.Add(this.chkProred);
            this.panel1.Location = new System.Drawing.Point(5, 6);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(642, 324);
            this.panel1.TabIndex = 101;
            // 
            // chkDoubleHight
            // 
            this.chkDoubleHight.AutoSize = true;
            this.chkDoubleHight.Enabled = false;
            this.chkDoubleHight.Location = new System.Drawing.Point(7, 36);
            this.chkDoubleHight.Name = "chkDoubleHight";
            this.chkDoubleHight.Size = new System.Drawing.Size(152, 17);
            this.chkDoubleHight.TabIndex = 19;
            this.chkDoubleHight.Text = "Order line double hight text";
            this.chkDoubleHight.UseVisualStyleBackColor = true;
            // 
            // chkProred
            // 
            this.chkProred.AutoSize = true;
            this.chkProred.Location = new System.Drawing.Point(7, 13);
            this.chkProred.Name = "chkProred";
            this.chkProred.Size = new System.Drawing.Size(102, 17);
            this.chkProred.TabIndex = 18;
            this.chkProred.Text = "Order empty line";
            this.chkProred.UseVisualStyleBackColor = true;
            // 
            // btn_odustani
            // 
            this.btn_odustani.Location = new System.Drawing.Point(539, 336);
            this.btn_odustani.Name = "btn_odustani";
            this.btn_odustani.Size = new System.Drawing.Size(110, 23);
            this.btn_odustani.TabIndex = 103;
            this.btn_odustani.Text = "CANCEL";
            this.btn_odustani.UseVisualStyleBackColor = true;
            this.btn_odustani.Click += new System.EventHandler(this.btn_odustani_Click);
            // 
            // btn_spremi
            // 
            this.btn_spremi.Location = new System.Drawing.Point(390, 336);
            this.btn_spremi.Name = "btn_spremi";
            this.btn_spremi.Size = new System.Drawing.Size(110, 23);
            this.btn_spremi.TabIndex = 102;
            this.btn_spremi.Text = "SAVE";
            this.btn_spremi.UseVisualStyleBackColor = true;
            this.btn_spremi.Click += new System.EventHandler(this.btn_spremi_Click);
            // 
            // chkDrawerPin2
            // 
            this.chkDrawerPin2.AutoSize = true;
            this.chkDrawerPin2.Location = new System.Drawing.Point(7, 60);
            this.chkDrawerPin2.Name = "chkDrawerPin2";
            this.chkDrawerPin2.Size = new System.Drawing.Size(233, 17);
            this.chkDrawerPin2.TabIndex = 20;
            this.chkDrawerPin2.Text = "Drawer PIN-2 / PIN-5 (Unchecked is PIN-5)";
            this.chkDrawerPin2.UseVisualStyleBackColor = true;
            // 
            // GLOBAL_PARAMS
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(655, 366);
            this.Controls.Add(this.btn_odustani);
            this.Controls.Add(this.btn_spremi);
            this.Controls.Add(this.panel1);
            this.Name = "GLOBAL_PARAMS";
            this.Text = "Order global params";
            this.Load += new System.EventHandler(this.GLOBAL_PARAMS_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox chkDoubleHight;
        private System.Windows.Forms.CheckBox chkProred;
        private System.Windows.Forms.Button btn_odustani;
        private System.Windows.Forms.Button btn_spremi;
        private System.Windows.Forms.CheckBox chkDrawerPin2;
    }
}
