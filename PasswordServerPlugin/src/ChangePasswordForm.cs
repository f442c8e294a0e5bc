/*
 * Collects an old password and a new one typed twice, and refuses to go on until the two new
 * entries match. It then passes both passwords to PasswordChanged subscribers, which run before
 * the form decides whether to close. A subscriber can keep the dialog open for another try.
 * Otherwise OK closes it with DialogResult.OK, and Cancel or Esc closes it with
 * DialogResult.Cancel.
 */
using System;
using System.Windows.Forms;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Takes the old password and a confirmed new one, and hands them on through PasswordChanged.
    /// </summary>
    public class ChangePasswordForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label OldPasswordLabel;
        private TextBox OldPasswordText;
        private Label NewPasswordLabel;
        private TextBox NewPasswordText;
        private Label ConfirmPasswordLabel;
        private TextBox ConfirmPasswordText;
        private Button OkButton;
        private Button CancelButton;

        public ChangePasswordForm()
        {
            this.InitializeComponent();

            // Enter also runs OkButton_Click, so it goes through the same match check.
            this.AcceptButton = this.OkButton;
            // base. is needed because the CancelButton field hides Form.CancelButton.
            base.CancelButton = this.CancelButton;
        }

        /// <summary>
        /// Raised by OK. A handler sets DoNotClose to keep the form open.
        /// </summary>
        public event EventHandler<PasswordChangedEventArgs> PasswordChanged;

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Only the two new entries are compared. The old password and empty input are not
            // checked, so two empty new boxes pass.
            if (this.NewPasswordText.Text != this.ConfirmPasswordText.Text)
            {
                MessageBox.Show("The new password and its confirmation do not match.");
                return;
            }

            PasswordChangedEventArgs args = new PasswordChangedEventArgs
            {
                OldPassword = this.OldPasswordText.Text,
                NewPassword = this.NewPasswordText.Text
            };
            // Handlers run synchronously before DoNotClose is read, so any check they make must
            // finish inside the handler.
            this.PasswordChanged?.Invoke(this, args);
            if (args.DoNotClose)
            {
                return;
            }

            // Setting DialogResult on a modal form already ends ShowDialog. Close also ends the
            // form when it is shown modelessly.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.OldPasswordLabel = new System.Windows.Forms.Label();
            this.OldPasswordText = new System.Windows.Forms.TextBox();
            this.NewPasswordLabel = new System.Windows.Forms.Label();
            this.NewPasswordText = new System.Windows.Forms.TextBox();
            this.ConfirmPasswordLabel = new System.Windows.Forms.Label();
            this.ConfirmPasswordText = new System.Windows.Forms.TextBox();
            this.OkButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // OldPasswordLabel
            // 
            this.OldPasswordLabel.AutoSize = true;
            this.OldPasswordLabel.Location = new System.Drawing.Point(12, 15);
            this.OldPasswordLabel.Name = "OldPasswordLabel";
            this.OldPasswordLabel.Size = new System.Drawing.Size(98, 17);
            this.OldPasswordLabel.TabIndex = 0;
            this.OldPasswordLabel.Text = "Old Password:";
            // 
            // OldPasswordText
            // 
            this.OldPasswordText.Location = new System.Drawing.Point(150, 12);
            this.OldPasswordText.Name = "OldPasswordText";
            this.OldPasswordText.Size = new System.Drawing.Size(250, 22);
            this.OldPasswordText.TabIndex = 1;
            this.OldPasswordText.UseSystemPasswordChar = true;
            // 
            // NewPasswordLabel
            // 
            this.NewPasswordLabel.AutoSize = true;
            this.NewPasswordLabel.Location = new System.Drawing.Point(12, 45);
            this.NewPasswordLabel.Name = "NewPasswordLabel";
            this.NewPasswordLabel.Size = new System.Drawing.Size(104, 17);
            this.NewPasswordLabel.TabIndex = 2;
            this.NewPasswordLabel.Text = "New Password:";
            // 
            // NewPasswordText
            // 
            this.NewPasswordText.Location = new System.Drawing.Point(150, 42);
            this.NewPasswordText.Name = "NewPasswordText";
            this.NewPasswordText.Size = new System.Drawing.Size(250, 22);
            this.NewPasswordText.TabIndex = 3;
            this.NewPasswordText.UseSystemPasswordChar = true;
            // 
            // ConfirmPasswordLabel
            // 
            this.ConfirmPasswordLabel.AutoSize = true;
            this.ConfirmPasswordLabel.Location = new System.Drawing.Point(12, 75);
            this.ConfirmPasswordLabel.Name = "ConfirmPasswordLabel";
            this.ConfirmPasswordLabel.Size = new System.Drawing.Size(125, 17);
            this.ConfirmPasswordLabel.TabIndex = 4;
            this.ConfirmPasswordLabel.Text = "Confirm Password:";
            // 
            // ConfirmPasswordText
            // 
            this.ConfirmPasswordText.Location = new System.Drawing.Point(150, 72);
            this.ConfirmPasswordText.Name = "ConfirmPasswordText";
            this.ConfirmPasswordText.Size = new System.Drawing.Size(250, 22);
            this.ConfirmPasswordText.TabIndex = 5;
            this.ConfirmPasswordText.UseSystemPasswordChar = true;
            // 
            // OkButton
            // 
            this.OkButton.Location = new System.Drawing.Point(194, 110);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(100, 28);
            this.OkButton.TabIndex = 6;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Location = new System.Drawing.Point(300, 110);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(100, 28);
            this.CancelButton.TabIndex = 7;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ChangePasswordForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(412, 150);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.ConfirmPasswordText);
            this.Controls.Add(this.ConfirmPasswordLabel);
            this.Controls.Add(this.NewPasswordText);
            this.Controls.Add(this.NewPasswordLabel);
            this.Controls.Add(this.OldPasswordText);
            this.Controls.Add(this.OldPasswordLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePasswordForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Change Password";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
