namespace PasswordServerPlugin
{
    partial class DeletionForm
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Bereinigt alle verwendeten Ressourcen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeletionForm));
            this.CommentLabel = new System.Windows.Forms.Label();
            this.UsageCommentText = new System.Windows.Forms.TextBox();
            this.AreYouSureLabel = new System.Windows.Forms.Label();
            this.ArchiveRadioButton = new System.Windows.Forms.RadioButton();
            this.PermanentlyDeleteRadioButton = new System.Windows.Forms.RadioButton();
            this.IconPictureBox = new System.Windows.Forms.PictureBox();
            this.ItemsToDeleteLabel = new System.Windows.Forms.Label();
            this.FormTable = new System.Windows.Forms.TableLayoutPanel();
            this.RadioButtonFlowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.ActionLabel = new System.Windows.Forms.Label();
            this.CommentFlowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.ButtonFlowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.OkButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.IconPictureBox)).BeginInit();
            this.FormTable.SuspendLayout();
            this.RadioButtonFlowPanel.SuspendLayout();
            this.CommentFlowPanel.SuspendLayout();
            this.ButtonFlowPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // CommentLabel
            // 
            this.CommentLabel.AutoSize = true;
            this.CommentLabel.Location = new System.Drawing.Point(0, 5);
            this.CommentLabel.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.CommentLabel.Name = "CommentLabel";
            this.CommentLabel.Size = new System.Drawing.Size(165, 17);
            this.CommentLabel.TabIndex = 9;
            this.CommentLabel.Text = "Please enter a comment:";
            // 
            // UsageCommentText
            // 
            this.UsageCommentText.BackColor = System.Drawing.SystemColors.Window;
            this.UsageCommentText.Location = new System.Drawing.Point(0, 22);
            this.UsageCommentText.Margin = new System.Windows.Forms.Padding(0, 0, 13, 10);
            this.UsageCommentText.Multiline = true;
            this.UsageCommentText.Name = "UsageCommentText";
            this.UsageCommentText.Size = new System.Drawing.Size(352, 105);
            this.UsageCommentText.TabIndex = 17;
            // 
            // AreYouSureLabel
            // 
            this.AreYouSureLabel.AutoSize = true;
            this.AreYouSureLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 16.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AreYouSureLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.AreYouSureLabel.Location = new System.Drawing.Point(76, 20);
            this.AreYouSureLabel.Margin = new System.Windows.Forms.Padding(0, 20, 13, 0);
            this.AreYouSureLabel.MaximumSize = new System.Drawing.Size(370, 0);
            this.AreYouSureLabel.Name = "AreYouSureLabel";
            this.AreYouSureLabel.Size = new System.Drawing.Size(199, 32);
            this.AreYouSureLabel.TabIndex = 13;
            this.AreYouSureLabel.Text = "<Placeholder>";
            // 
            // ArchiveRadioButton
            // 
            this.ArchiveRadioButton.AutoSize = true;
            this.ArchiveRadioButton.Location = new System.Drawing.Point(0, 17);
            this.ArchiveRadioButton.Margin = new System.Windows.Forms.Padding(0);
            this.ArchiveRadioButton.Name = "ArchiveRadioButton";
            this.ArchiveRadioButton.Size = new System.Drawing.Size(76, 21);
            this.ArchiveRadioButton.TabIndex = 14;
            this.ArchiveRadioButton.TabStop = true;
            this.ArchiveRadioButton.Text = "Archive";
            this.ArchiveRadioButton.UseVisualStyleBackColor = true;
            this.ArchiveRadioButton.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // PermanentlyDeleteRadioButton
            // 
            this.PermanentlyDeleteRadioButton.AutoSize = true;
            this.PermanentlyDeleteRadioButton.Location = new System.Drawing.Point(0, 38);
            this.PermanentlyDeleteRadioButton.Margin = new System.Windows.Forms.Padding(0);
            this.PermanentlyDeleteRadioButton.Name = "PermanentlyDeleteRadioButton";
            this.PermanentlyDeleteRadioButton.Size = new System.Drawing.Size(153, 21);
            this.PermanentlyDeleteRadioButton.TabIndex = 15;
            this.PermanentlyDeleteRadioButton.TabStop = true;
            this.PermanentlyDeleteRadioButton.Text = "Permanently Delete";
            this.PermanentlyDeleteRadioButton.UseVisualStyleBackColor = true;
            this.PermanentlyDeleteRadioButton.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
            // 
            // IconPictureBox
            // 
            this.IconPictureBox.Location = new System.Drawing.Point(13, 13);
            this.IconPictureBox.Margin = new System.Windows.Forms.Padding(13);
            this.IconPictureBox.Name = "IconPictureBox";
            this.IconPictureBox.Size = new System.Drawing.Size(50, 50);
            this.IconPictureBox.TabIndex = 21;
            this.IconPictureBox.TabStop = false;
            // 
            // ItemsToDeleteLabel
            // 
            this.ItemsToDeleteLabel.AutoSize = true;
            this.ItemsToDeleteLabel.Location = new System.Drawing.Point(76, 101);
            this.ItemsToDeleteLabel.Margin = new System.Windows.Forms.Padding(0, 25, 13, 15);
            this.ItemsToDeleteLabel.MaximumSize = new System.Drawing.Size(370, 0);
            this.ItemsToDeleteLabel.Name = "ItemsToDeleteLabel";
            this.ItemsToDeleteLabel.Size = new System.Drawing.Size(99, 17);
            this.ItemsToDeleteLabel.TabIndex = 22;
            this.ItemsToDeleteLabel.Text = "<Placeholder>";
            // 
            // FormTable
            // 
            this.FormTable.AutoSize = true;
            this.FormTable.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.FormTable.ColumnCount = 2;
            this.FormTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.FormTable.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.FormTable.Controls.Add(this.IconPictureBox, 0, 0);
            this.FormTable.Controls.Add(this.AreYouSureLabel, 1, 0);
            this.FormTable.Controls.Add(this.ItemsToDeleteLabel, 1, 1);
            this.FormTable.Controls.Add(this.RadioButtonFlowPanel, 1, 2);
            this.FormTable.Controls.Add(this.CommentFlowPanel, 1, 3);
            this.FormTable.Controls.Add(this.ButtonFlowPanel, 1, 4);
            this.FormTable.Location = new System.Drawing.Point(0, 0);
            this.FormTable.Margin = new System.Windows.Forms.Padding(0);
            this.FormTable.Name = "FormTable";
            this.FormTable.RowCount = 5;
            this.FormTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.FormTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.FormTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.FormTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.FormTable.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.FormTable.Size = new System.Drawing.Size(447, 401);
            this.FormTable.TabIndex = 26;
            this.FormTable.CellPaint += new System.Windows.Forms.TableLayoutCellPaintEventHandler(this.FormTable_CellPaint);
            // 
            // RadioButtonFlowPanel
            // 
            this.RadioButtonFlowPanel.AutoSize = true;
            this.RadioButtonFlowPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.RadioButtonFlowPanel.Controls.Add(this.ActionLabel);
            this.RadioButtonFlowPanel.Controls.Add(this.ArchiveRadioButton);
            this.RadioButtonFlowPanel.Controls.Add(this.PermanentlyDeleteRadioButton);
            this.RadioButtonFlowPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.RadioButtonFlowPanel.Location = new System.Drawing.Point(79, 136);
            this.RadioButtonFlowPanel.Name = "RadioButtonFlowPanel";
            this.RadioButtonFlowPanel.Size = new System.Drawing.Size(296, 59);
            this.RadioButtonFlowPanel.TabIndex = 23;
            // 
            // ActionLabel
            // 
            this.ActionLabel.AutoSize = true;
            this.ActionLabel.Location = new System.Drawing.Point(3, 0);
            this.ActionLabel.Name = "ActionLabel";
            this.ActionLabel.Size = new System.Drawing.Size(290, 17);
            this.ActionLabel.TabIndex = 16;
            this.ActionLabel.Text = "Which action should be taken on the server?";
            // 
            // CommentFlowPanel
            // 
            this.CommentFlowPanel.AutoSize = true;
            this.CommentFlowPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CommentFlowPanel.Controls.Add(this.CommentLabel);
            this.CommentFlowPanel.Controls.Add(this.UsageCommentText);
            this.CommentFlowPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.CommentFlowPanel.Location = new System.Drawing.Point(79, 201);
            this.CommentFlowPanel.Name = "CommentFlowPanel";
            this.CommentFlowPanel.Size = new System.Drawing.Size(365, 137);
            this.CommentFlowPanel.TabIndex = 24;
            // 
            // ButtonFlowPanel
            // 
            this.ButtonFlowPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonFlowPanel.AutoSize = true;
            this.ButtonFlowPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ButtonFlowPanel.BackColor = System.Drawing.SystemColors.Control;
            this.ButtonFlowPanel.Controls.Add(this.OkButton);
            this.ButtonFlowPanel.Controls.Add(this.CancelButton);
            this.ButtonFlowPanel.Location = new System.Drawing.Point(222, 354);
            this.ButtonFlowPanel.Margin = new System.Windows.Forms.Padding(13);
            this.ButtonFlowPanel.Name = "ButtonFlowPanel";
            this.ButtonFlowPanel.Size = new System.Drawing.Size(212, 34);
            this.ButtonFlowPanel.TabIndex = 27;
            // 
            // OkButton
            // 
            this.OkButton.Location = new System.Drawing.Point(3, 3);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(100, 28);
            this.OkButton.TabIndex = 18;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Location = new System.Drawing.Point(109, 3);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(100, 28);
            this.CancelButton.TabIndex = 19;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // DeletionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(1011, 1048); 
            this.Controls.Add(this.FormTable);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeletionForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Delete";
            ((System.ComponentModel.ISupportInitialize)(this.IconPictureBox)).EndInit();
            this.FormTable.ResumeLayout(false);
            this.FormTable.PerformLayout();
            this.RadioButtonFlowPanel.ResumeLayout(false);
            this.RadioButtonFlowPanel.PerformLayout();
            this.CommentFlowPanel.ResumeLayout(false);
            this.CommentFlowPanel.PerformLayout();
            this.ButtonFlowPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label CommentLabel;
        private System.Windows.Forms.TextBox UsageCommentText;
        private System.Windows.Forms.Label AreYouSureLabel;
        private System.Windows.Forms.RadioButton ArchiveRadioButton;
        private System.Windows.Forms.RadioButton PermanentlyDeleteRadioButton;
        private System.Windows.Forms.PictureBox IconPictureBox;
        private System.Windows.Forms.Label ItemsToDeleteLabel;
        private System.Windows.Forms.TableLayoutPanel FormTable;
        private System.Windows.Forms.FlowLayoutPanel RadioButtonFlowPanel;
        private System.Windows.Forms.FlowLayoutPanel CommentFlowPanel;
        private System.Windows.Forms.FlowLayoutPanel ButtonFlowPanel;
        private System.Windows.Forms.Button OkButton;
        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Label ActionLabel;
    }
}
