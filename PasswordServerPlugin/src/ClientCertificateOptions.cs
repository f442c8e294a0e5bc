/*
 * Shows a form where the user types a certificate thumbprint or picks one from the local machine's
 * personal certificate store. The caller pre-fills the box through the constructor. After the form
 * closes with DialogResult.OK, the caller reads the box back through
 * GetSelectedCertificateThumbprint. Only OK validates, and it closes the form only when the
 * trimmed text is all hexadecimal.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PasswordServerPlugin
{
    public class ClientCertificateOptions : Form
    {
        private System.ComponentModel.IContainer components = null;
        private PictureBox pictureBox1;
        private Label certificateThumprintLabel;
        private TextBox certificateThumbprint;
        private Button CancelButton;
        private Label label1;
        protected Button OkayButton;
        private Button BrowseButton;

        public ClientCertificateOptions(string currentCertificate)
        {
            InitializeComponent();
            certificateThumbprint.Text = currentCertificate;
        }

        /// <summary>
        /// Returns the box text exactly as typed, including any surrounding spaces; it is
        /// meaningful once the form has closed with DialogResult.OK.
        /// </summary>
        public string GetSelectedCertificateThumbprint()
        {
            return certificateThumbprint.Text;
        }

        private void OkayButton_Click(object sender, EventArgs e)
        {
            // The quantifier is the trimmed length itself, so every character must be hex for a
            // match: "AB12" gives [0-9A-Fa-f]{4} and passes, while "AB1Z" fails. An empty or
            // all-blank box gives {0}, which matches, so it is accepted.
            Regex thumbprintPattern = new Regex(string.Format("[0-9A-Fa-f]{{{0}}}", certificateThumbprint.Text.Trim().Length));
            if (!thumbprintPattern.Match(certificateThumbprint.Text.Trim()).Success)
            {
                MessageBox.Show(certificateThumbprint.Text + " is not a valid thumbprint", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            // Lists certificates from the LocalMachine personal (My) store, opened read-only; the
            // picker allows one choice.
            X509Store certificateStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            certificateStore.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection certificates =
                    X509Certificate2UI.SelectFromCollection(certificateStore.Certificates,
                                                            "Local Machine Certificates",
                                                            "Select a certificate installed in your local machine store",
                                                            X509SelectionFlag.SingleSelection);

            // The count is zero when the user dismisses the picker, which leaves the current text
            // unchanged.
            if (certificates.Count > 0)
            {
                certificateThumbprint.Text = certificates[0].Thumbprint;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ClientCertificateOptions));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.certificateThumprintLabel = new System.Windows.Forms.Label();
            this.certificateThumbprint = new System.Windows.Forms.TextBox();
            this.OkayButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.BrowseButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::PasswordServerPlugin.Properties.Resources.icon_32x32;
            this.pictureBox1.Location = new System.Drawing.Point(12, 11);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(51, 43);
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // 
            // certificateThumprintLabel
            // 
            this.certificateThumprintLabel.AutoSize = true;
            this.certificateThumprintLabel.Location = new System.Drawing.Point(9, 70);
            this.certificateThumprintLabel.Name = "certificateThumprintLabel";
            this.certificateThumprintLabel.Size = new System.Drawing.Size(143, 17);
            this.certificateThumprintLabel.TabIndex = 10;
            this.certificateThumprintLabel.Text = "Certificate Thumprint:";
            // 
            // certificateThumbprint
            // 
            this.certificateThumbprint.Location = new System.Drawing.Point(158, 67);
            this.certificateThumbprint.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.certificateThumbprint.Name = "certificateThumbprint";
            this.certificateThumbprint.Size = new System.Drawing.Size(385, 22);
            this.certificateThumbprint.TabIndex = 0;
            // 
            // OkayButton
            // 
            this.OkayButton.Location = new System.Drawing.Point(456, 117);
            this.OkayButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.OkayButton.Name = "OkayButton";
            this.OkayButton.Size = new System.Drawing.Size(87, 34);
            this.OkayButton.TabIndex = 2;
            this.OkayButton.Text = "OK";
            this.OkayButton.UseVisualStyleBackColor = true;
            this.OkayButton.Click += new System.EventHandler(this.OkayButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Location = new System.Drawing.Point(549, 117);
            this.CancelButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(87, 34);
            this.CancelButton.TabIndex = 4;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(70, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(438, 34);
            this.label1.TabIndex = 15;
            this.label1.Text = "Choose a certificate that will be used to authenticate with the Server.\r\nYour ad" +
    "ministrator will inform you if this step is necessary.";
            // 
            // BrowseButton
            // 
            this.BrowseButton.Location = new System.Drawing.Point(549, 61);
            this.BrowseButton.Name = "BrowseButton";
            this.BrowseButton.Size = new System.Drawing.Size(87, 34);
            this.BrowseButton.TabIndex = 1;
            this.BrowseButton.Text = "Browse";
            this.BrowseButton.UseVisualStyleBackColor = true;
            this.BrowseButton.Click += new System.EventHandler(this.BrowseButton_Click);
            // 
            // ClientCertificateOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(647, 163);
            this.Controls.Add(this.BrowseButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.OkayButton);
            this.Controls.Add(this.certificateThumbprint);
            this.Controls.Add(this.certificateThumprintLabel);
            this.Controls.Add(this.pictureBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "ClientCertificateOptions";
            this.Text = "Client Certificate Options";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
