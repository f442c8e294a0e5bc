/*
 * Asks for a free multi-line comment and closes with OK or Cancel. Both results are set on the
 * buttons, so the form has no click handlers.
 */
using System.Windows.Forms;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Asks for the usage comment that the server requires before an action. The caller reads
    /// UsageCommentText after OK.
    /// </summary>
    public class UsageCommentForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label CommentLabel;
        /// <summary>
        /// Public so the caller can read the text. Nothing checks it, so OK can return an empty
        /// comment.
        /// </summary>
        public TextBox UsageCommentText;
        private Button OkButton;
        private Button CancelButton;

        public UsageCommentForm()
        {
            this.InitializeComponent();

            // The multiline box leaves AcceptsReturn off, so Enter presses OK instead of starting
            // a new line.
            this.AcceptButton = this.OkButton;
            // base. is needed because the CancelButton field hides Form.CancelButton.
            base.CancelButton = this.CancelButton;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CommentLabel = new System.Windows.Forms.Label();
            this.UsageCommentText = new System.Windows.Forms.TextBox();
            this.OkButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // CommentLabel
            // 
            this.CommentLabel.AutoSize = true;
            this.CommentLabel.Location = new System.Drawing.Point(12, 12);
            this.CommentLabel.Name = "CommentLabel";
            this.CommentLabel.Size = new System.Drawing.Size(165, 17);
            this.CommentLabel.TabIndex = 0;
            this.CommentLabel.Text = "Please enter a comment:";
            // 
            // UsageCommentText
            // 
            this.UsageCommentText.Location = new System.Drawing.Point(12, 35);
            this.UsageCommentText.Multiline = true;
            this.UsageCommentText.Name = "UsageCommentText";
            this.UsageCommentText.Size = new System.Drawing.Size(376, 105);
            this.UsageCommentText.TabIndex = 1;
            // 
            // OkButton
            // 
            this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkButton.Location = new System.Drawing.Point(182, 152);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(100, 28);
            this.OkButton.TabIndex = 2;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            // 
            // CancelButton
            // 
            this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton.Location = new System.Drawing.Point(288, 152);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(100, 28);
            this.CancelButton.TabIndex = 3;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            // 
            // UsageCommentForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 192);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.UsageCommentText);
            this.Controls.Add(this.CommentLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UsageCommentForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Usage Comment";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
