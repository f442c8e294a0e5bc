/*
 * Fills a modal list with the import items that failed the caller's checks, one row per item with
 * its message, and returns the user's choice. Each button carries its own DialogResult, so either
 * button closes the dialog without a click handler. OK tells the caller to fix the items and go
 * on.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using KeePassLib;
using KeePassLib.Interfaces;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Lists the imported items the server cannot take as they are. OK lets the caller fix them,
    /// Cancel drops the import.
    /// </summary>
    public class ImportValidationErrorForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label InfoLabel;
        private ListView ErrorsListView;
        private ColumnHeader ItemColumn;
        private ColumnHeader ProblemColumn;
        private Button OkButton;
        private Button CancelButton;

        public ImportValidationErrorForm()
        {
            this.InitializeComponent();

            this.AcceptButton = this.OkButton;
            // base. is needed because the CancelButton field hides Form.CancelButton.
            base.CancelButton = this.CancelButton;
        }

        /// <summary>
        /// Shows each folder or entry with its problem.
        /// </summary>
        public DialogResult ShowDialog(Dictionary<IStructureItem, string> validationErrors)
        {
            // Keys must be a PwGroup or a PwEntry. For any other type both casts give null, and
            // reading entry.ParentGroup throws.
            foreach (KeyValuePair<IStructureItem, string> pair in validationErrors)
            {
                PwGroup group = pair.Key as PwGroup;
                PwEntry entry = pair.Key as PwEntry;
                // The true flag keeps the topmost group in the path. For example, group Work under
                // root Database shows as Database/Work, and an entry titled Mail inside it shows
                // as Database/Work/Mail.
                string path = group != null
                    ? group.GetFullPath("/", true)
                    : entry.ParentGroup.GetFullPath("/", true) + "/" + entry.Strings.ReadSafe(PwDefs.TitleField);
                // Rows are never cleared, so calling this twice on one instance lists the errors
                // twice.
                this.ErrorsListView.Items.Add(new ListViewItem(new[] { path, pair.Value }));
            }

            return this.ShowDialog();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.InfoLabel = new System.Windows.Forms.Label();
            this.ErrorsListView = new System.Windows.Forms.ListView();
            this.ItemColumn = new System.Windows.Forms.ColumnHeader();
            this.ProblemColumn = new System.Windows.Forms.ColumnHeader();
            this.OkButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // InfoLabel
            // 
            this.InfoLabel.Location = new System.Drawing.Point(12, 9);
            this.InfoLabel.Name = "InfoLabel";
            this.InfoLabel.Size = new System.Drawing.Size(676, 40);
            this.InfoLabel.TabIndex = 0;
            this.InfoLabel.Text = "The following imported items cannot be stored on the server as they are.\r\nClick OK" +
    " to fix them and continue the import, or Cancel to drop the import.";
            // 
            // ErrorsListView
            // 
            this.ErrorsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ItemColumn,
            this.ProblemColumn});
            this.ErrorsListView.FullRowSelect = true;
            this.ErrorsListView.Location = new System.Drawing.Point(12, 52);
            this.ErrorsListView.Name = "ErrorsListView";
            this.ErrorsListView.Size = new System.Drawing.Size(676, 250);
            this.ErrorsListView.TabIndex = 1;
            this.ErrorsListView.UseCompatibleStateImageBehavior = false;
            this.ErrorsListView.View = System.Windows.Forms.View.Details;
            // 
            // ItemColumn
            // 
            this.ItemColumn.Text = "Item";
            this.ItemColumn.Width = 250;
            // 
            // ProblemColumn
            // 
            this.ProblemColumn.Text = "Problem";
            this.ProblemColumn.Width = 420;
            // 
            // OkButton
            // 
            this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkButton.Location = new System.Drawing.Point(482, 314);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(100, 28);
            this.OkButton.TabIndex = 2;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            // 
            // CancelButton
            // 
            this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton.Location = new System.Drawing.Point(588, 314);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(100, 28);
            this.CancelButton.TabIndex = 3;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            // 
            // ImportValidationErrorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(700, 354);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.ErrorsListView);
            this.Controls.Add(this.InfoLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ImportValidationErrorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Import Problems";
            this.ResumeLayout(false);

        }
    }
}
