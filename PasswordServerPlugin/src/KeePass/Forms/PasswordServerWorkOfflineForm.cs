/*
 * Collects a user name, an optional server and a local password for working offline. Work Offline
 * checks the password against PasswordPolicy and, when the confirm row is shown, against the
 * confirmation. It then stores the password as a ProtectedString and closes with OK. Callers set
 * PasswordPolicy, the visibility flags and the text properties before showing the dialog, and read
 * Password afterwards. Enter in any text box takes the same submit path, and the window is
 * registered with GlobalWindowManager from Load until FormClosed.
 */
using PassMan.Client.ServiceModels;
using System;
using System.Linq;
using System.Windows.Forms;
using KeePass.UI;
using KeePassLib.Security;
using PasswordServerPlugin.Properties;

namespace KeePass.Forms
{
  /// <summary>
  /// Dialog for working offline with a local password. It is accepted only if it meets
  /// PasswordPolicy and, when the confirm box is shown, matches the confirmation.
  /// </summary>
  public class PasswordServerWorkOfflineForm : Form
  {
    private System.ComponentModel.IContainer components = null;
    private TextBox txtUserName;
    private Label label1;
    private Label lblServer;
    private TextBox txtServer;
    private Label label3;
    private SecureTextBoxEx txtPassword;
    private Button btnWorkOffline;
    private Button btnCancel;
    private Label lblInstructions;
    private PictureBox pictureBox1;
    private Label lblConfirm;
    private SecureTextBoxEx txtConfirmPassword;

    public PasswordServerWorkOfflineForm()
    {
      // Starts empty, so Password returns an empty string if the dialog is cancelled.
      m_psPassword = ProtectedString.Empty;
      InitializeComponent();
      SecureTextBoxEx.InitEx(ref txtPassword);
      Shown += new EventHandler(PostLoadHandler);
    }

    /// <summary>
    /// Holds the accepted password in protected form and is replaced only when a submit passes
    /// every check.
    /// </summary>
    private ProtectedString m_psPassword;

    /// <summary>
    /// Runs on Shown, after Load has selected the user name, so a prefilled user name moves focus
    /// on to the password.
    /// </summary>
    private void PostLoadHandler(object sender, EventArgs e)
    {
      if (txtUserName.Text.Length > 0)
        txtPassword.Focus();
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
      // Cancel leaves m_psPassword unchanged, so Password keeps whatever value it had before.
      DialogResult = DialogResult.Cancel;
      Close();
    }

    private void btnWorkOffline_Click(object sender, EventArgs e)
    {
      // PasswordPolicy must be set before the user can submit. The check reads it without a null
      // test.
      if (!ValidatePasswordPolicy())
      {
        MessageBox.Show("Please ensure that the password satisfies the user's password policy.", "Password Policy", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }

      // The confirmation is only compared when its box is visible.
      if (IsConfirmVisible && !(txtPassword.TextEx.ReadUtf8().SequenceEqual(txtConfirmPassword.TextEx.ReadUtf8()))) {
        MessageBox.Show("Please ensure that the password and confirmation fields match.", "Confirm Password", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }

      // Reads the bytes again for storage after both checks have passed. The true argument asks
      // ProtectedString to keep the value protected in memory.
      byte[] password = txtPassword.TextEx.ReadUtf8();
      m_psPassword = new ProtectedString(true, password);
      // Zeroes the plaintext buffer so the bytes do not linger in this array.
      Array.Clear(password, 0, password.Length);
      // OK tells the caller that Password now holds the value just entered.
      DialogResult = DialogResult.OK;
      Close();
    }

    /// <summary>
    /// Counts UTF-8 bytes, not characters. "pässword" has 8 characters but 9 bytes, and each byte
    /// of "ä" falls outside every class range below. Special characters are printable ASCII
    /// punctuation, 0x21 to 0x7E, minus letters and digits.
    /// </summary>
    private bool ValidatePasswordPolicy()
    {
      var pwBytes = txtPassword.TextEx.ReadUtf8();
      var classesMatched = 0;

      if (pwBytes.Length < PasswordPolicy.PasswordMinLength)
        return false;
      // PasswordMaxLength is nullable. Null means there is no upper bound, and the && skips the
      // comparison in that case.
      if (PasswordPolicy.PasswordMaxLength != null && pwBytes.Length > PasswordPolicy.PasswordMaxLength)
        return false;
      // Counts bytes from 'a' to 'z'. Each minimum is checked before its class adds to
      // classesMatched, so the first shortfall returns false at once.
      var lower = pwBytes.Count(x => x >= 0x61 && x <= 0x7a);
      if (lower < PasswordPolicy.PasswordMinLower)
        return false;
      // classesMatched counts the classes that have at least one byte, up to 4. For "abc123!!"
      // that is lower 3, upper 0, digits 2 and special 2, giving 3 classes, so it fails when
      // PasswordMinVariety is 4 even if PasswordMinUpper is 0.
      if (lower > 0) classesMatched++;
      var upper = pwBytes.Count(x => x >= 0x41 && x <= 0x5a);
      if (upper < PasswordPolicy.PasswordMinUpper)
        return false;
      if (upper > 0) classesMatched++;
      var digits = pwBytes.Count(x => x >= 0x30 && x <= 0x39);
      if (digits < PasswordPolicy.PasswordMinDigits)
        return false;
      if (digits > 0) classesMatched++;
      // The four ranges are the gaps around digits and letters within 0x21 to 0x7E. A space (0x20)
      // still counts toward the length but joins no class.
      var special =
        pwBytes.Count(x => x >= 0x21 && x <= 0x2f) +
        pwBytes.Count(x => x >= 0x3a && x <= 0x40) +
        pwBytes.Count(x => x >= 0x5b && x <= 0x60) +
        pwBytes.Count(x => x >= 0x7b && x <= 0x7e);
      if (special < PasswordPolicy.PasswordMinSpecial)
        return false;
      if (special > 0) classesMatched++;
      // Variety is checked last, after every per-class minimum has passed.
      if (classesMatched < PasswordPolicy.PasswordMinVariety)
        return false;
      return true;
    }

    public string UserName
    {
      get { return txtUserName.Text; }
      set { txtUserName.Text = value; }
    }

    /// <summary>
    /// Converts the protected value back to a plain string on each read. It returns an empty string
    /// if no submit was accepted.
    /// </summary>
    public string Password => m_psPassword.ReadString();

    public string Server
    {
        get { return txtServer.Text; }
        set { txtServer.Text = value; }
    }

    public string Instructions
    {
        get { return lblInstructions.Text; }
        set { lblInstructions.Text = value; }
    }

    /// <summary>
    /// Required before Work Offline is clicked.
    /// </summary>
    public SOfflinePasswordPolicy PasswordPolicy { get; set; }

    /// <summary>
    /// The server and confirm rows sit at the same position, so only one of IsServerVisible and
    /// IsConfirmVisible should be true.
    /// </summary>
    public bool IsServerVisible
    {
        get { return txtServer.Visible; }
        set {
            txtServer.Visible = value;
            lblServer.Visible = value;
        }
    }

    public bool IsConfirmVisible
    {
        // Control.Visible reports false while the form itself is not shown, so this getter
        // reflects the setting only once the dialog is on screen.
        get { return txtConfirmPassword.Visible; }
        set {
            txtConfirmPassword.Visible = value;
            lblConfirm.Visible = value;
        }
    }

    private void PasswordServerWorkOfflineForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Pairs with AddWindow in Load. Both must stay so the registration is released on close.
      GlobalWindowManager.RemoveWindow(this);
    }

    private void PasswordServerWorkOfflineForm_Load(object sender, EventArgs e)
    {
      // Registers the window at Load so that the FormClosed handler has a matching entry to
      // remove.
      GlobalWindowManager.AddWindow(this);
      txtUserName.Select();
    }

    /// <summary>
    /// Enter (carriage return) in any field submits as Work Offline does. Null event args are
    /// passed because the click handler ignores them.
    /// </summary>
    private void txtUserName_KeyPress(object sender, KeyPressEventArgs e)
    {
      if (e.KeyChar == (char)Keys.Return)
      {
        btnWorkOffline_Click(this, null);
        // Marks the carriage return as handled, so the text box does not process it further after
        // the submit attempt.
        e.Handled = true;
      }
    }

    private void txtPassword_KeyPress(object sender, KeyPressEventArgs e)
    {
      if (e.KeyChar == (char)Keys.Return)
      {
        btnWorkOffline_Click(this, null);
        e.Handled = true;
      }
    }

    private void txtServer_KeyPress(object sender, KeyPressEventArgs e)
    {
      if (e.KeyChar == (char)Keys.Return)
      {
        btnWorkOffline_Click(this, null);
        e.Handled = true;
      }
    }

    /// <summary>
    /// Works the same way as the other KeyPress handlers, so Enter in the confirmation box also
    /// submits.
    /// </summary>
    private void txtConfirmPassword_KeyPress(object sender, KeyPressEventArgs e)
    {
      if (e.KeyChar == (char)Keys.Return)
      {
        btnWorkOffline_Click(this, null);
        e.Handled = true;
      }
    }

    protected override void Dispose(bool disposing)
    {
      // Releases designer-tracked components only when disposing is true and the container exists.
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout. The server and confirm rows occupy the same spot and both use TabIndex 2.
    /// The tab order runs user name 0, password 1, then that shared row, Work Offline 4 and Cancel
    /// 5. The dialog opens centred on the screen and stays on top.
    /// </summary>
    private void InitializeComponent()
    {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PasswordServerWorkOfflineForm));
            txtUserName = new TextBox();
            label1 = new Label();
            lblServer = new Label();
            txtServer = new TextBox();
            label3 = new Label();
            btnWorkOffline = new Button();
            btnCancel = new Button();
            lblInstructions = new Label();
            pictureBox1 = new PictureBox();
            lblConfirm = new Label();
            txtConfirmPassword = new SecureTextBoxEx();
            txtPassword = new SecureTextBoxEx();
            ((System.ComponentModel.ISupportInitialize)pictureBox1)
                .BeginInit();
            this.SuspendLayout();
            txtUserName.Location = new System.Drawing.Point(110, 66);
            txtUserName.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtUserName.Name = "txtUserName";
            txtUserName.Size = new System.Drawing.Size(501, 22);
            txtUserName.TabIndex = 0;
            txtUserName.KeyPress +=
                new KeyPressEventHandler(this.txtUserName_KeyPress);
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(21, 70);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(83, 17);
            label1.TabIndex = 1;
            label1.Text = "User Name:";
            lblServer.AutoSize = true;
            lblServer.Location = new System.Drawing.Point(21, 126);
            lblServer.Name = "lblServer";
            lblServer.Size = new System.Drawing.Size(54, 17);
            lblServer.TabIndex = 3;
            lblServer.Text = "Server:";
            txtServer.Location = new System.Drawing.Point(110, 123);
            txtServer.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtServer.Name = "txtServer";
            txtServer.Size = new System.Drawing.Size(501, 22);
            txtServer.TabIndex = 2;
            txtServer.KeyPress +=
                new KeyPressEventHandler(this.txtServer_KeyPress);
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(21, 98);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(73, 17);
            label3.TabIndex = 5;
            label3.Text = "Password:";
            btnWorkOffline.Location = new System.Drawing.Point(392, 150);
            btnWorkOffline.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            btnWorkOffline.Name = "btnWorkOffline";
            btnWorkOffline.Size = new System.Drawing.Size(126, 34);
            btnWorkOffline.TabIndex = 4;
            btnWorkOffline.Text = "Work Offline";
            btnWorkOffline.UseVisualStyleBackColor = true;
            btnWorkOffline.Click +=
                new EventHandler(this.btnWorkOffline_Click);
            btnCancel.Location = new System.Drawing.Point(524, 150);
            btnCancel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(87, 34);
            btnCancel.TabIndex = 5;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(this.btnCancel_Click);
            lblInstructions.Location = new System.Drawing.Point(83, 9);
            lblInstructions.Name = "lblInstructions";
            lblInstructions.Size = new System.Drawing.Size(432, 50);
            lblInstructions.TabIndex = 7;
            pictureBox1.Image = global::PasswordServerPlugin.Properties.Resources.icon_32x32;
            pictureBox1.Location = new System.Drawing.Point(25, 14);
            pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(51, 43);
            pictureBox1.TabIndex = 8;
            pictureBox1.TabStop = false;
            lblConfirm.AutoSize = true;
            lblConfirm.Location = new System.Drawing.Point(21, 126);
            lblConfirm.Name = "lblConfirm";
            lblConfirm.Size = new System.Drawing.Size(60, 17);
            lblConfirm.TabIndex = 9;
            lblConfirm.Text = "Confirm:";
            txtConfirmPassword.Location = new System.Drawing.Point(110, 124);
            txtConfirmPassword.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtConfirmPassword.Name = "txtConfirmPassword";
            txtConfirmPassword.Size = new System.Drawing.Size(501, 22);
            txtConfirmPassword.TabIndex = 2;
            txtConfirmPassword.UseSystemPasswordChar = true;
            txtConfirmPassword.KeyPress +=
                new KeyPressEventHandler(this.txtConfirmPassword_KeyPress);
            txtPassword.Location = new System.Drawing.Point(110, 94);
            txtPassword.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new System.Drawing.Size(501, 22);
            txtPassword.TabIndex = 1;
            txtPassword.UseSystemPasswordChar = true;
            txtPassword.KeyPress +=
                new KeyPressEventHandler(this.txtPassword_KeyPress);
            AutoScaleDimensions = new System.Drawing.SizeF(8f, 16f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(621, 192);
            Controls.Add(this.txtConfirmPassword);
            Controls.Add(this.lblConfirm);
            Controls.Add(this.pictureBox1);
            Controls.Add(this.lblInstructions);
            Controls.Add(this.btnCancel);
            Controls.Add(this.btnWorkOffline);
            Controls.Add(this.label3);
            Controls.Add(this.txtPassword);
            Controls.Add(this.lblServer);
            Controls.Add(this.txtServer);
            Controls.Add(this.label1);
            Controls.Add(this.txtUserName);
            DoubleBuffered = true;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PasswordServerWorkOfflineForm";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Work Offline";
            TopMost = true;
            FormClosed +=
                new FormClosedEventHandler(this.PasswordServerWorkOfflineForm_FormClosed);
            Load += new EventHandler(this.PasswordServerWorkOfflineForm_Load);
            ((System.ComponentModel.ISupportInitialize)pictureBox1)
                .EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
