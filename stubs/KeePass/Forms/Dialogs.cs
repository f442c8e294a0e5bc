// Stand-in: host program — the entry, group, icon picker and attachment viewer dialogs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using KeePassLib;
using KeePassLib.Security;

namespace KeePass.Forms
{
    /// <summary>A plain dialog: labelled rows top down, OK and Cancel at the bottom.</summary>
    public class StandInDialog : Form
    {
        private int m_y = 12;

        protected StandInDialog(string strName, string strTitle)
        {
            Name = strName;
            Text = strTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 100);
        }

        protected T Row<T>(string strLabel, string strName, T c, int nHeight = 22) where T : Control
        {
            Controls.Add(new Label { Text = strLabel, Location = new Point(12, m_y + 3), AutoSize = true });
            c.Name = strName;
            c.SetBounds(130, m_y, ClientSize.Width - 142, nHeight);
            Controls.Add(c);
            m_y += nHeight + 8;
            return c;
        }

        protected Button AddButton(string strName, string strText, int x, EventHandler h)
        {
            var btn = new Button { Name = strName, Text = strText, Location = new Point(x, m_y), Width = 96 };
            btn.Click += h;
            Controls.Add(btn);
            return btn;
        }

        /// <summary>Adds m_btnOK (calling onOK) and m_btnCancel below the rows and sizes the dialog.</summary>
        protected void FinishLayout(Action onOK)
        {
            m_y += 8;
            AcceptButton = AddButton("m_btnOK", "OK", ClientSize.Width - 216, (s, e) => onOK());
            CancelButton = AddButton("m_btnCancel", "Cancel", ClientSize.Width - 108, (s, e) => DialogResult = DialogResult.Cancel);
            ClientSize = new Size(ClientSize.Width, m_y + 36);
        }

        protected void NextRow(int nHeight) { m_y += nHeight + 8; }
    }

    /// <summary>
    /// Shows an entry's title, user name, password (read through ReadSafe), URL, notes and
    /// attachments. On OK the changed fields are stored (Set) and the entry is touched before the
    /// dialog closes, so a Closing handler that cancels keeps it open.
    /// </summary>
    public class PwEntryForm : StandInDialog
    {
        public static event EventHandler LoadEvent;

        internal static void ClearEvents()
        {
            LoadEvent = null;
        }

        private static readonly string[] Fields = { PwDefs.TitleField, PwDefs.UserNameField, PwDefs.PasswordField, PwDefs.UrlField, PwDefs.NotesField };

        private readonly PwEntry m_pe;
        private readonly TextBox[] m_vText;
        private readonly ListBox m_lbAttachments;
        private readonly SortedDictionary<string, ProtectedBinary> m_dBinaries = new SortedDictionary<string, ProtectedBinary>();
        private readonly Button m_btnAttach, m_btnRemoveAttachment;
        private string[] m_vOriginal;
        private bool m_bReadOnly;

        public PwEntryForm(PwEntry pe, bool bNewEntry) : base("PwEntryForm", bNewEntry ? "Add Entry" : "Edit Entry")
        {
            m_pe = pe;
            m_vText = new[]
            {
                Row("Title:", "m_tbTitle", new TextBox()),
                Row("User name:", "m_tbUserName", new TextBox()),
                Row("Password:", "m_tbPassword", new TextBox { UseSystemPasswordChar = true }),
                Row("URL:", "m_tbUrl", new TextBox()),
                Row("Notes:", "m_tbNotes", new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical }, 66)
            };
            m_lbAttachments = Row("Attachments:", "m_lbAttachments", new ListBox(), 66);
            m_btnAttach = AddButton("m_btnAttach", "Attach...", 130, (s, e) => AskAttachFile());
            m_btnRemoveAttachment = AddButton("m_btnRemoveAttachment", "Remove", 232, (s, e) => RemoveAttachment());
            NextRow(22);
            FinishLayout(OnOK);
        }

        /// <summary>Set by a handler when saving to the server failed.</summary>
        public bool ServerSaveError { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LoadEvent?.Invoke(this, EventArgs.Empty);
            m_bReadOnly = Program.MainForm != null && Program.MainForm.MakeEntryFormsReadOnly;
            try
            {
                m_vOriginal = Fields.Select(f => m_pe.Strings.ReadSafe(f)).ToArray();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "KeePass", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.Cancel;
                return;
            }
            for (var i = 0; i < Fields.Length; ++i)
            {
                m_vText[i].Text = m_vOriginal[i];
                m_vText[i].ReadOnly = m_bReadOnly;
            }
            foreach (var kvp in m_pe.Binaries) m_dBinaries[kvp.Key] = kvp.Value;
            m_btnAttach.Enabled = m_btnRemoveAttachment.Enabled = !m_bReadOnly;
            ShowAttachments();
        }

        private void ShowAttachments()
        {
            m_lbAttachments.Items.Clear();
            foreach (var kvp in m_dBinaries) m_lbAttachments.Items.Add(kvp.Key);
        }

        private void AskAttachFile()
        {
            using (var dlg = new OpenFileDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) AttachFile(dlg.FileName);
            }
        }

        /// <summary>Adds the file as an attachment (stored on OK), named by its file name.</summary>
        public void AttachFile(string strPath)
        {
            m_dBinaries[Path.GetFileName(strPath)] = new ProtectedBinary(false, File.ReadAllBytes(strPath));
            ShowAttachments();
        }

        private void RemoveAttachment()
        {
            if (m_lbAttachments.SelectedItem != null) m_dBinaries.Remove((string)m_lbAttachments.SelectedItem);
            ShowAttachments();
        }

        private void OnOK()
        {
            if (!m_bReadOnly && m_vOriginal != null)
            {
                var bModified = false;
                for (var i = 0; i < Fields.Length; ++i)
                {
                    if (m_vText[i].Text == m_vOriginal[i]) continue;
                    var psOld = m_pe.Strings.Get(Fields[i]);
                    m_pe.Strings.Set(Fields[i], new ProtectedString(psOld != null ? psOld.IsProtected : Fields[i] == PwDefs.PasswordField, m_vText[i].Text));
                    bModified = true;
                }
                var lOld = m_pe.Binaries.ToList();
                if (lOld.Count != m_dBinaries.Count || lOld.Any(kvp => !m_dBinaries.ContainsKey(kvp.Key) ||
                    !m_dBinaries[kvp.Key].ReadData().SequenceEqual(kvp.Value.ReadData())))
                {
                    m_pe.Binaries.Clear();
                    foreach (var kvp in m_dBinaries) m_pe.Binaries.Set(kvp.Key, kvp.Value);
                    bModified = true;
                }
                // No history copy of the entry's previous state is kept before the changes are
                // stored, unlike KeePass's entry dialog, which backs up an existing entry it
                // edits.
                m_pe.Touch(bModified, false);
            }
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Shows a group's name, notes, icon, custom icon and default auto-type sequence; on OK stores them all,
    /// so each raises GroupChanged, changed or not.
    /// </summary>
    public class GroupForm : StandInDialog
    {
        private readonly PwGroup m_pg;
        private readonly PwDatabase m_pd;
        private readonly TextBox m_tbName, m_tbNotes, m_tbAutoType;
        private readonly NumericUpDown m_numIcon;
        private readonly Button m_btnCustomIcon;
        private PwUuid m_uCustomIcon;
        private bool m_bReadOnly;

        public GroupForm(PwGroup pg, PwDatabase pd) : base("GroupForm", "Group")
        {
            m_pg = pg;
            m_pd = pd;
            m_uCustomIcon = pg.CustomIconUuid;
            m_tbName = Row("Name:", "m_tbName", new TextBox { Text = pg.Name });
            m_tbNotes = Row("Notes:", "m_tbNotes", new TextBox { Text = pg.Notes, Multiline = true }, 66);
            // The standard icon is typed in as a number from 0 to 255, and nothing checks that
            // such an icon exists; in KeePass it is chosen in the icon picker.
            m_numIcon = Row("Icon:", "m_numIcon", new NumericUpDown { Maximum = 255, Value = (int)pg.IconId });
            m_tbAutoType = Row("Auto-Type:", "m_tbAutoType", new TextBox { Text = pg.DefaultAutoTypeSequence });
            m_btnCustomIcon = AddButton("m_btnCustomIcon", "Custom Icon...", 130, (s, e) => PickCustomIcon());
            NextRow(22);
            FinishLayout(OnOK);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            m_bReadOnly = Program.MainForm != null && Program.MainForm.MakeGroupFormsReadOnly;
            m_tbName.ReadOnly = m_tbNotes.ReadOnly = m_tbAutoType.ReadOnly = m_numIcon.ReadOnly = m_bReadOnly;
            m_numIcon.Enabled = m_btnCustomIcon.Enabled = !m_bReadOnly;
        }

        private void PickCustomIcon()
        {
            using (var f = new IconPickerForm(m_pd, m_uCustomIcon))
            {
                if (f.ShowDialog(this) == DialogResult.OK) m_uCustomIcon = f.ChosenCustomIconUuid;
            }
        }

        private void OnOK()
        {
            if (!m_bReadOnly)
            {
                var bModified = m_tbName.Text != m_pg.Name || m_tbNotes.Text != m_pg.Notes || (int)m_numIcon.Value != (int)m_pg.IconId ||
                    m_tbAutoType.Text != m_pg.DefaultAutoTypeSequence || !m_uCustomIcon.Equals(m_pg.CustomIconUuid);
                m_pg.Name = m_tbName.Text;
                m_pg.Notes = m_tbNotes.Text;
                m_pg.IconId = (PwIcon)(int)m_numIcon.Value;
                m_pg.DefaultAutoTypeSequence = m_tbAutoType.Text;
                m_pg.CustomIconUuid = m_uCustomIcon;
                m_pg.Touch(bModified, false);
            }
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>The database's custom icons: add from an image file, remove, choose one. IconPickerFormClose is raised when it closes.</summary>
    public class IconPickerForm : StandInDialog
    {
        public static event EventHandler IconPickerFormClose;

        internal static void ClearEvents()
        {
            IconPickerFormClose = null;
        }

        private readonly PwDatabase m_pd;
        private readonly ListBox m_lbCustomIcons;

        public IconPickerForm(PwDatabase pd, PwUuid uSelected) : base("IconPickerForm", "Icon Picker")
        {
            m_pd = pd;
            m_lbCustomIcons = Row("Custom icons:", "m_lbCustomIcons", new ListBox(), 110);
            AddButton("m_btnAddCustom", "Add...", 130, (s, e) => AskIconFile());
            AddButton("m_btnRemoveCustom", "Remove", 232, (s, e) => RemoveCustomIcon());
            NextRow(22);
            FinishLayout(() => DialogResult = DialogResult.OK);
            ShowIcons(uSelected);
        }

        /// <summary>The selected custom icon, or PwUuid.Zero.</summary>
        public PwUuid ChosenCustomIconUuid
        {
            get { return m_lbCustomIcons.SelectedIndex >= 0 ? m_pd.CustomIcons[m_lbCustomIcons.SelectedIndex].Uuid : PwUuid.Zero; }
        }

        private void ShowIcons(PwUuid uSelect)
        {
            m_lbCustomIcons.Items.Clear();
            // Custom icons are listed as the hex text of their UUIDs, and no standard icons are
            // offered, unlike KeePass's icon picker, which shows the icon images and also lets a
            // standard icon be chosen.
            foreach (var ci in m_pd.CustomIcons) m_lbCustomIcons.Items.Add(ci.Uuid.ToHexString());
            m_lbCustomIcons.SelectedIndex = m_pd.CustomIcons.FindIndex(ci => ci.Uuid.Equals(uSelect));
        }

        private void AskIconFile()
        {
            using (var dlg = new OpenFileDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) AddCustomIcon(dlg.FileName);
            }
        }

        /// <summary>Adds the image file to the database's custom icons (as PNG) and selects it.</summary>
        public void AddCustomIcon(string strPath)
        {
            using (var img = Image.FromFile(strPath))
            using (var ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png);
                var ci = new PwCustomIcon(new PwUuid(true), ms.ToArray());
                m_pd.CustomIcons.Add(ci);
                ShowIcons(ci.Uuid);
            }
        }

        /// <summary>Removes the selected custom icon from the database.</summary>
        public void RemoveCustomIcon()
        {
            if (m_lbCustomIcons.SelectedIndex >= 0) m_pd.CustomIcons.RemoveAt(m_lbCustomIcons.SelectedIndex);
            ShowIcons(PwUuid.Zero);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            IconPickerFormClose?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Shows an attachment's content as text.</summary>
    public class DataViewerForm : StandInDialog
    {
        public DataViewerForm(string strName, byte[] pbData) : base("DataViewerForm", strName)
        {
            // The bytes are always decoded as UTF-8 text here, while KeePass's data viewer also
            // offers other views of the data, such as hex and image.
            Row("Content:", "m_tbData", new TextBox
            {
                Text = Encoding.UTF8.GetString(pbData), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both
            }, 200);
            FinishLayout(() => DialogResult = DialogResult.OK);
        }
    }
}
