using Microsoft.Web.WebView2.WinForms;
using System.ComponentModel;
using System.Windows.Forms;

namespace PasswordServerPlugin
{
  partial class PasswordServerBrowserLoginForm
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private PictureBox pictureBox1;
    private TextBox txtServer;
    private Button btnContinue;
    private Panel serverPanel;
    private Button btnWorkOffline;
    private Panel statusPanel;
    private Button btnAdvOptions;
    private Panel browserPanel;
    private Panel bottomPanel;
    private Button btnChange;
    private Label lblInstructions;
    private Label lblStatus;
    private Button btnWorkOffline2;
    private GroupBox OnlineGroup;
    private GroupBox OfflineGroup;
    private Button btnRefresh;
    private Button btnHelp;
    private WebView2 webView21;
    private Label lblServer;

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

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PasswordServerBrowserLoginForm));
      this.txtServer = new System.Windows.Forms.TextBox();
      this.btnContinue = new System.Windows.Forms.Button();
      this.serverPanel = new System.Windows.Forms.Panel();
      this.OnlineGroup = new System.Windows.Forms.GroupBox();
      this.btnAdvOptions = new System.Windows.Forms.Button();
      this.lblServer = new System.Windows.Forms.Label();
      this.OfflineGroup = new System.Windows.Forms.GroupBox();
      this.btnWorkOffline = new System.Windows.Forms.Button();
      this.btnHelp = new System.Windows.Forms.Button();
      this.statusPanel = new System.Windows.Forms.Panel();
      this.btnRefresh = new System.Windows.Forms.Button();
      this.lblStatus = new System.Windows.Forms.Label();
      this.pictureBox1 = new System.Windows.Forms.PictureBox();
      this.browserPanel = new System.Windows.Forms.Panel();
      this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
      this.lblInstructions = new System.Windows.Forms.Label();
      this.bottomPanel = new System.Windows.Forms.Panel();
      this.btnWorkOffline2 = new System.Windows.Forms.Button();
      this.btnChange = new System.Windows.Forms.Button();
      this.serverPanel.SuspendLayout();
      this.OnlineGroup.SuspendLayout();
      this.OfflineGroup.SuspendLayout();
      this.statusPanel.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
      this.browserPanel.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
      this.bottomPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // txtServer
      // 
      this.txtServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.txtServer.Location = new System.Drawing.Point(32, 39);
      this.txtServer.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
      this.txtServer.Name = "txtServer";
      this.txtServer.Size = new System.Drawing.Size(914, 20);
      this.txtServer.TabIndex = 0;
      this.txtServer.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtServer_KeyPress);
      // 
      // btnContinue
      // 
      this.btnContinue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.btnContinue.Location = new System.Drawing.Point(277, 71);
      this.btnContinue.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
      this.btnContinue.Name = "btnContinue";
      this.btnContinue.Size = new System.Drawing.Size(293, 28);
      this.btnContinue.TabIndex = 1;
      this.btnContinue.Text = "Continue";
      this.btnContinue.UseVisualStyleBackColor = true;
      this.btnContinue.Click += new System.EventHandler(this.btnContinue_Click);
      // 
      // serverPanel
      // 
      this.serverPanel.BackColor = System.Drawing.SystemColors.Control;
      this.serverPanel.Controls.Add(this.OnlineGroup);
      this.serverPanel.Controls.Add(this.OfflineGroup);
      this.serverPanel.Controls.Add(this.btnHelp);
      this.serverPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.serverPanel.Location = new System.Drawing.Point(0, 33);
      this.serverPanel.Name = "serverPanel";
      this.serverPanel.Size = new System.Drawing.Size(1000, 667);
      this.serverPanel.TabIndex = 14;
      // 
      // OnlineGroup
      // 
      this.OnlineGroup.Controls.Add(this.btnAdvOptions);
      this.OnlineGroup.Controls.Add(this.lblServer);
      this.OnlineGroup.Controls.Add(this.txtServer);
      this.OnlineGroup.Controls.Add(this.btnContinue);
      this.OnlineGroup.Location = new System.Drawing.Point(12, 28);
      this.OnlineGroup.Name = "OnlineGroup";
      this.OnlineGroup.Size = new System.Drawing.Size(976, 147);
      this.OnlineGroup.TabIndex = 19;
      this.OnlineGroup.TabStop = false;
      this.OnlineGroup.Text = "Login Online";
      // 
      // btnAdvOptions
      // 
      this.btnAdvOptions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top)));
      this.btnAdvOptions.Location = new System.Drawing.Point(277, 115);
      this.btnAdvOptions.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
      this.btnAdvOptions.Name = "btnAdvOptions";
      this.btnAdvOptions.Size = new System.Drawing.Size(293, 28);
      this.btnAdvOptions.TabIndex = 18;
      this.btnAdvOptions.Text = "Advanced Options";
      this.btnAdvOptions.UseVisualStyleBackColor = true;
      this.btnAdvOptions.Click += new System.EventHandler(this.btnAdvOptions_Click);
      // 
      // lblServer
      // 
      this.lblServer.AutoSize = true;
      this.lblServer.Location = new System.Drawing.Point(29, 25);
      this.lblServer.Name = "lblServer";
      this.lblServer.Size = new System.Drawing.Size(41, 13);
      this.lblServer.TabIndex = 11;
      this.lblServer.Text = "Server:";
      // 
      // OfflineGroup
      // 
      this.OfflineGroup.Controls.Add(this.btnWorkOffline);
      this.OfflineGroup.Location = new System.Drawing.Point(12, 181);
      this.OfflineGroup.Name = "OfflineGroup";
      this.OfflineGroup.Size = new System.Drawing.Size(1238, 69);
      this.OfflineGroup.TabIndex = 19;
      this.OfflineGroup.TabStop = false;
      this.OfflineGroup.Text = "Login Offline";
      // 
      // btnWorkOffline
      // 
      this.btnWorkOffline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top)));
      this.btnWorkOffline.Location = new System.Drawing.Point(277, 17);
      this.btnWorkOffline.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
      this.btnWorkOffline.Name = "btnWorkOffline";
      this.btnWorkOffline.Size = new System.Drawing.Size(293, 28);
      this.btnWorkOffline.TabIndex = 2;
      this.btnWorkOffline.Text = "Work Offline";
      this.btnWorkOffline.UseVisualStyleBackColor = true;
      this.btnWorkOffline.Click += new System.EventHandler(this.btnWorkOffline_Click);
      // 
      // btnHelp
      // 
      this.btnHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnHelp.BackgroundImage = global::PasswordServerPlugin.Properties.Resources.help_32;
      this.btnHelp.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      this.btnHelp.Location = new System.Drawing.Point(967, 637);
      this.btnHelp.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
      this.btnHelp.Name = "btnHelp";
      this.btnHelp.Size = new System.Drawing.Size(25, 25);
      this.btnHelp.TabIndex = 17;
      this.btnHelp.UseVisualStyleBackColor = true;
      this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
      // 
      // statusPanel
      // 
      this.statusPanel.AutoSize = true;
      this.statusPanel.Controls.Add(this.btnRefresh);
      this.statusPanel.Controls.Add(this.lblStatus);
      this.statusPanel.Controls.Add(this.pictureBox1);
      this.statusPanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.statusPanel.Location = new System.Drawing.Point(0, 0);
      this.statusPanel.Name = "statusPanel";
      this.statusPanel.Size = new System.Drawing.Size(1000, 33);
      this.statusPanel.TabIndex = 15;
      // 
      // btnRefresh
      // 
      this.btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.btnRefresh.BackgroundImage = global::PasswordServerPlugin.Properties.Resources.reload_32;
      this.btnRefresh.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      this.btnRefresh.Location = new System.Drawing.Point(967, 3);
      this.btnRefresh.Name = "btnRefresh";
      this.btnRefresh.Size = new System.Drawing.Size(25, 27);
      this.btnRefresh.TabIndex = 11;
      this.btnRefresh.UseVisualStyleBackColor = true;
      this.btnRefresh.Visible = false;
      this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
      // 
      // lblStatus
      // 
      this.lblStatus.AutoSize = true;
      this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.lblStatus.ForeColor = System.Drawing.SystemColors.GrayText;
      this.lblStatus.Location = new System.Drawing.Point(37, 13);
      this.lblStatus.Name = "lblStatus";
      this.lblStatus.Size = new System.Drawing.Size(47, 13);
      this.lblStatus.TabIndex = 10;
      this.lblStatus.Text = "lblStatus";
      // 
      // pictureBox1
      // 
      this.pictureBox1.Image = global::PasswordServerPlugin.Properties.Resources.icon_32x32;
      this.pictureBox1.Location = new System.Drawing.Point(3, 3);
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.Size = new System.Drawing.Size(25, 25);
      this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
      this.pictureBox1.TabIndex = 9;
      this.pictureBox1.TabStop = false;
      // 
      // browserPanel
      // 
      this.browserPanel.BackColor = System.Drawing.SystemColors.Window;
      this.browserPanel.Controls.Add(this.webView21);
      this.browserPanel.Controls.Add(this.lblInstructions);
      this.browserPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.browserPanel.Location = new System.Drawing.Point(0, 0);
      this.browserPanel.Name = "browserPanel";
      this.browserPanel.Size = new System.Drawing.Size(1000, 700);
      this.browserPanel.TabIndex = 17;
      this.browserPanel.Visible = false;
      // 
      // webView21
      // 
      this.webView21.AllowExternalDrop = true;
      this.webView21.CreationProperties = null;
      this.webView21.DefaultBackgroundColor = System.Drawing.Color.White;
      this.webView21.Location = new System.Drawing.Point(3, 25);
      this.webView21.Margin = new System.Windows.Forms.Padding(2);
      this.webView21.Name = "webView21";
      this.webView21.Size = new System.Drawing.Size(50, 15);
      this.webView21.TabIndex = 1;
      this.webView21.Visible = false;
      this.webView21.ZoomFactor = 1D;
      this.webView21.NavigationStarting += WebView_Navigating;
      this.webView21.NavigationCompleted += WebView_Navigated;
      // 
      // lblInstructions
      // 
      this.lblInstructions.AutoSize = true;
      this.lblInstructions.Location = new System.Drawing.Point(3, 3);
      this.lblInstructions.Name = "lblInstructions";
      this.lblInstructions.Size = new System.Drawing.Size(244, 13);
      this.lblInstructions.TabIndex = 0;
      this.lblInstructions.Text = "Enter your server URL and click \'Continue\' to login";
      // 
      // bottomPanel
      // 
      this.bottomPanel.BackColor = System.Drawing.SystemColors.Control;
      this.bottomPanel.Controls.Add(this.btnWorkOffline2);
      this.bottomPanel.Controls.Add(this.btnChange);
      this.bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.bottomPanel.Location = new System.Drawing.Point(0, 667);
      this.bottomPanel.Name = "bottomPanel";
      this.bottomPanel.Size = new System.Drawing.Size(1000, 33);
      this.bottomPanel.TabIndex = 19;
      // 
      // btnWorkOffline2
      // 
      this.btnWorkOffline2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.btnWorkOffline2.Location = new System.Drawing.Point(41, 3);
      this.btnWorkOffline2.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
      this.btnWorkOffline2.Name = "btnWorkOffline2";
      this.btnWorkOffline2.Size = new System.Drawing.Size(99, 28);
      this.btnWorkOffline2.TabIndex = 19;
      this.btnWorkOffline2.Text = "Work Offline";
      this.btnWorkOffline2.UseVisualStyleBackColor = true;
      this.btnWorkOffline2.Click += new System.EventHandler(this.btnWorkOffline_Click);
      // 
      // btnChange
      // 
      this.btnChange.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnChange.Location = new System.Drawing.Point(859, 3);
      this.btnChange.Margin = new System.Windows.Forms.Padding(3, 1, 3, 1);
      this.btnChange.Name = "btnChange";
      this.btnChange.Size = new System.Drawing.Size(99, 28);
      this.btnChange.TabIndex = 18;
      this.btnChange.Text = "Change Server";
      this.btnChange.UseVisualStyleBackColor = true;
      this.btnChange.Click += new System.EventHandler(this.btnChange_Click);
      // 
      // PasswordServerBrowserLoginForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.AutoSize = true;
      this.ClientSize = new System.Drawing.Size(1000, 700);
      this.Controls.Add(this.bottomPanel);
      this.Controls.Add(this.serverPanel);
      this.Controls.Add(this.statusPanel);
      this.Controls.Add(this.browserPanel);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MinimumSize = new System.Drawing.Size(1000, 700);
      this.Name = "PasswordServerBrowserLoginForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Log in to Password Server";
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PasswordServerBrowserLoginForm_FormClosed);
      this.Load += new System.EventHandler(this.PasswordServerBrowserLoginForm_Load);
      this.serverPanel.ResumeLayout(false);
      this.OnlineGroup.ResumeLayout(false);
      this.OnlineGroup.PerformLayout();
      this.OfflineGroup.ResumeLayout(false);
      this.statusPanel.ResumeLayout(false);
      this.statusPanel.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
      this.browserPanel.ResumeLayout(false);
      this.browserPanel.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
      this.bottomPanel.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion
  }
}
