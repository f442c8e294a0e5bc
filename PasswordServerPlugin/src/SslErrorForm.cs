/*
 * Shows a warning icon and the given message above a "Do not show again" box and Yes and No
 * buttons. Both buttons carry a DialogResult, so either one closes the dialog, and the caller then
 * reads DoNotShowAgain. Enter means Yes and Esc means No.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Asks whether to go on with a server whose certificate has problems. Yes or No closes it.
    /// </summary>
    public class SslErrorForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private PictureBox IconPictureBox;
        private FlowLayoutPanel ContentFlowPanel;
        private Label MessageLabel;
        private CheckBox DoNotShowAgainCheckBox;
        private FlowLayoutPanel ButtonFlowPanel;
        private Button YesButton;
        private Button NoButton;

        public SslErrorForm(string message)
        {
            this.InitializeComponent();
            this.IconPictureBox.Image = SystemIcons.Warning.ToBitmap();
            // The label wraps at 450 pixels and the form auto-sizes, so a long message makes the
            // dialog taller.
            this.MessageLabel.Text = message;
        }

        /// <summary>
        /// Whether "Do not show again" was ticked when the dialog closed.
        /// </summary>
        public bool DoNotShowAgain
        {
            get
            {
                // A form shown with ShowDialog is not disposed when it closes, so the box can
                // still be read after the dialog returns.
                return this.DoNotShowAgainCheckBox.Checked;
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
            this.IconPictureBox = new System.Windows.Forms.PictureBox();
            this.ContentFlowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.MessageLabel = new System.Windows.Forms.Label();
            this.DoNotShowAgainCheckBox = new System.Windows.Forms.CheckBox();
            this.ButtonFlowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.YesButton = new System.Windows.Forms.Button();
            this.NoButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.IconPictureBox)).BeginInit();
            this.ContentFlowPanel.SuspendLayout();
            this.ButtonFlowPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // IconPictureBox
            // 
            this.IconPictureBox.Location = new System.Drawing.Point(12, 12);
            this.IconPictureBox.Name = "IconPictureBox";
            this.IconPictureBox.Size = new System.Drawing.Size(32, 32);
            this.IconPictureBox.TabIndex = 0;
            this.IconPictureBox.TabStop = false;
            // 
            // ContentFlowPanel
            // 
            this.ContentFlowPanel.AutoSize = true;
            this.ContentFlowPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ContentFlowPanel.Controls.Add(this.MessageLabel);
            this.ContentFlowPanel.Controls.Add(this.DoNotShowAgainCheckBox);
            this.ContentFlowPanel.Controls.Add(this.ButtonFlowPanel);
            this.ContentFlowPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.ContentFlowPanel.Location = new System.Drawing.Point(56, 12);
            this.ContentFlowPanel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 12);
            this.ContentFlowPanel.Name = "ContentFlowPanel";
            this.ContentFlowPanel.Size = new System.Drawing.Size(450, 120);
            this.ContentFlowPanel.TabIndex = 1;
            // 
            // MessageLabel
            // 
            this.MessageLabel.AutoSize = true;
            this.MessageLabel.Margin = new System.Windows.Forms.Padding(3, 0, 3, 12);
            this.MessageLabel.MaximumSize = new System.Drawing.Size(450, 0);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new System.Drawing.Size(99, 17);
            this.MessageLabel.TabIndex = 0;
            this.MessageLabel.Text = "<Placeholder>";
            // 
            // DoNotShowAgainCheckBox
            // 
            this.DoNotShowAgainCheckBox.AutoSize = true;
            this.DoNotShowAgainCheckBox.Name = "DoNotShowAgainCheckBox";
            this.DoNotShowAgainCheckBox.Size = new System.Drawing.Size(140, 21);
            this.DoNotShowAgainCheckBox.TabIndex = 1;
            this.DoNotShowAgainCheckBox.Text = "Do not show again";
            this.DoNotShowAgainCheckBox.UseVisualStyleBackColor = true;
            // 
            // ButtonFlowPanel
            // 
            this.ButtonFlowPanel.AutoSize = true;
            this.ButtonFlowPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ButtonFlowPanel.Controls.Add(this.YesButton);
            this.ButtonFlowPanel.Controls.Add(this.NoButton);
            this.ButtonFlowPanel.Name = "ButtonFlowPanel";
            this.ButtonFlowPanel.Size = new System.Drawing.Size(212, 34);
            this.ButtonFlowPanel.TabIndex = 2;
            // 
            // YesButton
            // 
            this.YesButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.YesButton.Name = "YesButton";
            this.YesButton.Size = new System.Drawing.Size(100, 28);
            this.YesButton.TabIndex = 0;
            this.YesButton.Text = "Yes";
            this.YesButton.UseVisualStyleBackColor = true;
            // 
            // NoButton
            // 
            this.NoButton.DialogResult = System.Windows.Forms.DialogResult.No;
            this.NoButton.Name = "NoButton";
            this.NoButton.Size = new System.Drawing.Size(100, 28);
            this.NoButton.TabIndex = 1;
            this.NoButton.Text = "No";
            this.NoButton.UseVisualStyleBackColor = true;
            // 
            // SslErrorForm
            // 
            this.AcceptButton = this.YesButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.NoButton;
            this.ClientSize = new System.Drawing.Size(518, 144);
            this.Controls.Add(this.ContentFlowPanel);
            this.Controls.Add(this.IconPictureBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SslErrorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Certificate Problem";
            ((System.ComponentModel.ISupportInitialize)(this.IconPictureBox)).EndInit();
            this.ContentFlowPanel.ResumeLayout(false);
            this.ContentFlowPanel.PerformLayout();
            this.ButtonFlowPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
