/*
 * Builds a plain window-coloured panel at a given place, filled by one centred grey label that
 * shows the message.
 */
using System.Windows.Forms;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Covers the given area of the main window with a message while work runs. The caller adds it
    /// to the window, brings it to the front and removes it when done.
    /// </summary>
    public class LoadingUserControl : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private Label MessageLabel;

        public LoadingUserControl(int top, int left, int height, int width, string message = "Loading...")
        {
            this.InitializeComponent();
            // SetBounds takes x, y, width, height, so the constructor's top, left, height, width
            // are reordered here. For example, (10, 20, 300, 400) places the control at x 20, y
            // 10, 400 wide and 300 tall.
            this.SetBounds(left, top, width, height);
            this.MessageLabel.Text = message;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.MessageLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MessageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MessageLabel.ForeColor = System.Drawing.SystemColors.GrayText;
            this.MessageLabel.Location = new System.Drawing.Point(0, 0);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new System.Drawing.Size(300, 200);
            this.MessageLabel.TabIndex = 0;
            this.MessageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // LoadingUserControl
            // 
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.MessageLabel);
            this.Name = "LoadingUserControl";
            this.Size = new System.Drawing.Size(300, 200);
            this.ResumeLayout(false);

        }
    }
}
