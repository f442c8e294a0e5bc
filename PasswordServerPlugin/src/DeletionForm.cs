/*
 * Shows a dialog confirming deletion of an entry or group, where the user picks archiving or
 * permanent deletion and, if the chosen action needs it, writes a comment. The public constructor
 * fills the labels, stores which actions need a comment, then checks a radio button. That check
 * raises RadioButton_CheckedChanged, which sets CommentRequired and shows or hides the comment
 * panel. OK will not close while a required comment is blank; callers then read
 * SelectedDeletionType and Comment.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PassMan.Client;

namespace PasswordServerPlugin
{
    public partial class DeletionForm : Form
    {
        private DeletionForm()
        {
            this.InitializeComponent();

            // Enter triggers OK and Esc triggers Cancel; base. is needed because the CancelButton
            // field hides the inherited Form.CancelButton property.
            this.AcceptButton = this.OkButton;
            base.CancelButton = this.CancelButton;
        }

        public DeletionForm(ItemType itemType, string summary, bool archiveCommentRequired, bool deleteCommentRequired, bool allowedToArchive, bool allowedToPermanentlyDelete)
            : this()
        {
            if (!allowedToArchive && !allowedToPermanentlyDelete)
            {
                throw new Exception(string.Format("Unable to modify {0}. No permissions to archive or delete.", itemType));
            }

            this.IconPictureBox.Image = SystemIcons.Question.ToBitmap();
            this.AreYouSureLabel.Text = "Are you sure you want to delete the selected " + itemType.ToString().ToLower() + "?";
            this.ItemsToDeleteLabel.Text = summary;
            // These must be set before any radio button is checked, because checking raises
            // RadioButton_CheckedChanged, which reads them.
            this.ArchiveCommentRequired = archiveCommentRequired;
            this.DeleteCommentRequired = deleteCommentRequired;
            this.UsageCommentText.Text = string.Empty;

            if (allowedToPermanentlyDelete && allowedToArchive)
            {
                this.ArchiveRadioButton.Checked = true;
            }
            else
            {
                // With only one action allowed, exactly that button is checked and the choice is
                // hidden, so a delete-only caller gets Delete.
                this.PermanentlyDeleteRadioButton.Checked = allowedToPermanentlyDelete;
                this.ArchiveRadioButton.Checked = allowedToArchive;
                this.RadioButtonFlowPanel.Visible = false;
            }
        }

        public DeletionType SelectedDeletionType
        {
            get
            {
                return this.PermanentlyDeleteRadioButton.Checked ? DeletionType.Delete : DeletionType.Archive;
            }
        }

        public string Comment
        {
            get
            {
                return this.CommentRequired
                    ? this.UsageCommentText.Text
                    : null;
            }
        }

        public enum ItemType
        {
            Entry,
            Group
        }

        private bool CommentRequired { get; set; }
        private bool ArchiveCommentRequired { get; }
        private bool DeleteCommentRequired { get; }

        private void OkButton_Click(object sender, EventArgs e)
        {
            if (this.CommentRequired && string.IsNullOrWhiteSpace(this.UsageCommentText.Text))
            {
                MessageBox.Show("The comment field cannot be empty.");
                return;
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void FormTable_CellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            // Row 4 holds ButtonFlowPanel; filling the whole cell with its color stretches the
            // button strip across the row against the form's Window background.
            if (e.Row == 4)
            {
                using (var brush = new SolidBrush(this.ButtonFlowPanel.BackColor))
                {
                    e.Graphics.FillRectangle(brush, e.CellBounds);
                }
            }
        }

        private void RadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Fires for both the unchecked and the newly checked button, so it recomputes from
            // current state; Archive checked with ArchiveCommentRequired false hides the panel.
            this.CommentRequired = (this.ArchiveRadioButton.Checked && this.ArchiveCommentRequired) || (this.PermanentlyDeleteRadioButton.Checked && this.DeleteCommentRequired);
            this.CommentFlowPanel.Visible = this.CommentRequired;
        }
    }
}
