namespace OutlookAddIn2010
{
    partial class OptionPropertyPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.GBLogs = new System.Windows.Forms.GroupBox();
            this.CBActivateLogs = new System.Windows.Forms.CheckBox();
            this.LblOptionsTitle = new System.Windows.Forms.Label();
            this.LblVersion = new System.Windows.Forms.Label();
            this.LblVersionNumber = new System.Windows.Forms.Label();
            this.PbLogoRainbow = new System.Windows.Forms.PictureBox();
            this.LBL_AssemblyConfiguration = new System.Windows.Forms.Label();
            this.GBLogs.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PbLogoRainbow)).BeginInit();
            this.SuspendLayout();
            // 
            // GBLogs
            // 
            this.GBLogs.AutoSize = true;
            this.GBLogs.Controls.Add(this.CBActivateLogs);
            this.GBLogs.Location = new System.Drawing.Point(9, 75);
            this.GBLogs.Name = "GBLogs";
            this.GBLogs.Size = new System.Drawing.Size(263, 55);
            this.GBLogs.TabIndex = 10;
            this.GBLogs.TabStop = false;
            this.GBLogs.Text = "Log level";
            // 
            // CBActivateLogs
            // 
            this.CBActivateLogs.AutoSize = true;
            this.CBActivateLogs.Location = new System.Drawing.Point(6, 19);
            this.CBActivateLogs.Name = "CBActivateLogs";
            this.CBActivateLogs.Size = new System.Drawing.Size(103, 17);
            this.CBActivateLogs.TabIndex = 0;
            this.CBActivateLogs.Text = "Activate full logs";
            this.CBActivateLogs.UseVisualStyleBackColor = true;
            this.CBActivateLogs.CheckStateChanged += new System.EventHandler(this.CBActivateLogs_CheckStateChanged);
            // 
            // LblOptionsTitle
            // 
            this.LblOptionsTitle.AutoSize = true;
            this.LblOptionsTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblOptionsTitle.Location = new System.Drawing.Point(73, 12);
            this.LblOptionsTitle.Name = "LblOptionsTitle";
            this.LblOptionsTitle.Size = new System.Drawing.Size(189, 18);
            this.LblOptionsTitle.TabIndex = 11;
            this.LblOptionsTitle.Text = "Rainbow Outlook add-in";
            // 
            // LblVersion
            // 
            this.LblVersion.AutoSize = true;
            this.LblVersion.Location = new System.Drawing.Point(73, 30);
            this.LblVersion.Name = "LblVersion";
            this.LblVersion.Size = new System.Drawing.Size(45, 13);
            this.LblVersion.TabIndex = 12;
            this.LblVersion.Text = "Version:";
            // 
            // LblVersionNumber
            // 
            this.LblVersionNumber.AutoSize = true;
            this.LblVersionNumber.Location = new System.Drawing.Point(124, 30);
            this.LblVersionNumber.Name = "LblVersionNumber";
            this.LblVersionNumber.Size = new System.Drawing.Size(31, 13);
            this.LblVersionNumber.TabIndex = 13;
            this.LblVersionNumber.Text = "0.0.0";
            // 
            // PbLogoRainbow
            // 
            this.PbLogoRainbow.Image = global::OutlookExtensions.Properties.Resources.logoRainbow57;
            this.PbLogoRainbow.Location = new System.Drawing.Point(9, 12);
            this.PbLogoRainbow.Name = "PbLogoRainbow";
            this.PbLogoRainbow.Size = new System.Drawing.Size(57, 57);
            this.PbLogoRainbow.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.PbLogoRainbow.TabIndex = 14;
            this.PbLogoRainbow.TabStop = false;
            // 
            // LBL_AssemblyConfiguration
            // 
            this.LBL_AssemblyConfiguration.AutoSize = true;
            this.LBL_AssemblyConfiguration.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LBL_AssemblyConfiguration.ForeColor = System.Drawing.Color.Red;
            this.LBL_AssemblyConfiguration.Location = new System.Drawing.Point(73, 56);
            this.LBL_AssemblyConfiguration.Name = "LBL_AssemblyConfiguration";
            this.LBL_AssemblyConfiguration.Size = new System.Drawing.Size(74, 13);
            this.LBL_AssemblyConfiguration.TabIndex = 15;
            this.LBL_AssemblyConfiguration.Text = "Placeholder";
            // 
            // OptionPropertyPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.Controls.Add(this.LBL_AssemblyConfiguration);
            this.Controls.Add(this.PbLogoRainbow);
            this.Controls.Add(this.LblVersionNumber);
            this.Controls.Add(this.LblVersion);
            this.Controls.Add(this.LblOptionsTitle);
            this.Controls.Add(this.GBLogs);
            this.Name = "OptionPropertyPage";
            this.Size = new System.Drawing.Size(282, 140);
            this.GBLogs.ResumeLayout(false);
            this.GBLogs.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PbLogoRainbow)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.GroupBox GBLogs;
        private System.Windows.Forms.CheckBox CBActivateLogs;
        private System.Windows.Forms.Label LblOptionsTitle;
        private System.Windows.Forms.Label LblVersion;
        private System.Windows.Forms.Label LblVersionNumber;
        private System.Windows.Forms.PictureBox PbLogoRainbow;
        private System.Windows.Forms.Label LBL_AssemblyConfiguration;
    }
}
