// Stand-in: host program — the main window (group tree, entry list, menus, toolbar) and its user actions with their events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using KeePass.App;
using KeePass.Resources;
using KeePass.UI;
using KeePass.Util;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Serialization;

namespace KeePass.Forms
{
    public sealed class ApplicationStartedEventArgs : EventArgs
    {
        /// <summary>Set by a handler that opened a database itself; otherwise the host opens an empty one.</summary>
        public bool Handled { get; set; }
    }

    public sealed class ApplicationShownEventArgs : EventArgs
    {
    }

    public sealed class CheckUsernamePasswordEventArgs : EventArgs
    {
        public bool Success { get; set; }
    }

    public sealed class RefreshClickedEventArgs : EventArgs
    {
        public bool reopenDatabase { get; set; }
    }

    public sealed class GroupExportArgs : EventArgs
    {
        public GroupExportArgs(PwGroup pg) { Group = pg; }

        public PwGroup Group { get; private set; }
    }

    public sealed class ShowEntryAttachmentArgs : EventArgs
    {
        public ShowEntryAttachmentArgs(PwEntry pe, string strFileName) { Entry = pe; FileName = strFileName; }

        public PwEntry Entry { get; private set; }
        public string FileName { get; private set; }
    }

    public sealed class DragAndDropEventArgs : EventArgs
    {
        public enum DragAndDropChangeType { MoveEntry, MoveGroup, CopyEntry, CopyGroup }

        public DragAndDropEventArgs(DragAndDropChangeType t, object oSource, PwGroup pgDestination)
        {
            ChangeType = t;
            SourceObject = oSource;
            DestinationGroup = pgDestination;
        }

        public DragAndDropChangeType ChangeType { get; private set; }
        public object SourceObject { get; private set; }
        public PwGroup DestinationGroup { get; private set; }

        /// <summary>Set by a handler to stop the host from carrying out the drop.</summary>
        public bool Suppress { get; set; }
    }

    public class MainForm : Form
    {
        public sealed class ImportCompletedEventArgs : EventArgs
        {
            public ImportCompletedEventArgs(PwGroup pg) { TargetGroup = pg; }

            public PwGroup TargetGroup { get; private set; }
        }

        public event EventHandler<ApplicationStartedEventArgs> ApplicationStarted;
        public event EventHandler<ApplicationShownEventArgs> ApplicationShown;
        public event EventHandler<GroupExportArgs> BeforeExport;
        public event EventHandler<ShowEntryAttachmentArgs> BeforeAttachmentShown;
        public event EventHandler<DragAndDropEventArgs> DragAndDrop;
        public event EventHandler<RefreshClickedEventArgs> RefreshClicked;
        public event EventHandler<CheckUsernamePasswordEventArgs> CheckUsernamePassword;
        public event EventHandler<ImportCompletedEventArgs> ImportCompleted;
        public event EventHandler EditPermissionsClicked;
        public event EventHandler FileLocking;
        public event EventHandler ImportInitiated;
        public event EventHandler QuickSearchInitiated;
        public event EventHandler EntryAddDialogLoad;
        public event EventHandler EntryAddDialogPostLoad;
        public event EventHandler EntryEditDialogLoad;
        public event EventHandler EntryEditDialogPostLoad;
        public event EventHandler EntryDuplicateDialogPostLoad;
        public event EventHandler GroupAddDialogLoad;
        public event EventHandler GroupAddDialogPostLoad;
        public event EventHandler GroupEditDialogLoad;
        public event EventHandler GroupEditDialogPostLoad;
        public event EventHandler GroupDuplicateDialogPostLoad;

        private readonly MenuStrip m_menuMain = new MenuStrip { Name = "m_menuMain" };
        private readonly ToolStrip m_toolMain = new ToolStrip { Name = "m_toolMain" };
        // A combo box: Mono lays out a tool strip text box with no width.
        private readonly ToolStripComboBox m_tbQuickFind = new ToolStripComboBox { Name = "m_tbQuickFind", ToolTipText = "Search" };
        private readonly TreeView m_tvGroups = new TreeView { Name = "m_tvGroups", Dock = DockStyle.Fill, HideSelection = false, AllowDrop = true };
        private readonly CustomListViewEx m_lvEntries = new CustomListViewEx
        {
            Name = "m_lvEntries", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false
        };
        private readonly ContextMenuStrip m_ctxEntry = new ContextMenuStrip { Name = "m_ctxPwList" };
        private readonly ContextMenuStrip m_ctxGroup = new ContextMenuStrip { Name = "m_ctxGroupList" };
        private readonly ToolStripMenuItem m_menuFileLock;
        private readonly ToolStripMenuItem m_ctxAttachments;
        private readonly List<ToolStripItem> m_lEditing = new List<ToolStripItem>();
        private readonly List<ToolStripItem> m_lEditEntry = new List<ToolStripItem>();
        private readonly List<ToolStripItem> m_lEditGroup = new List<ToolStripItem>();
        private PwGroup m_pgEntrySource;
        private bool m_bUpdating;

        public MainForm()
        {
            Name = "MainForm";
            Text = "KeePass";
            ClientSize = new Size(900, 560);
            DocumentManager = new DocumentManagerEx();
            DisplayAddEntryForm = true;
            DisplayAddGroupForm = true;

            var mFile = new ToolStripMenuItem("&File");
            var mEdit = new ToolStripMenuItem("&Edit");
            var mView = new ToolStripMenuItem("&View");
            var mHelp = new ToolStripMenuItem("&Help");
            m_menuMain.Items.AddRange(new ToolStripItem[] { mFile, mEdit, mView, mHelp });
            m_menuFileLock = Item(mFile.DropDownItems, "&Lock Workspace", ToggleLock);
            mFile.DropDownItems.Add(new ToolStripSeparator());
            m_lEditing.Add(Item(mFile.DropDownItems, "&Import...", () => AskFile(new OpenFileDialog(), ImportFile)));
            Item(mFile.DropDownItems, "&Export...", () => AskFile(new SaveFileDialog { DefaultExt = "xml" }, ExportGroup));
            mFile.DropDownItems.Add(new ToolStripSeparator());
            Item(mFile.DropDownItems, "E&xit", ExitApplication);

            foreach (var c in new[] { mEdit.DropDownItems, m_ctxGroup.Items })
            {
                m_lEditing.Add(Item(c, "Add &Group", AddGroup));
                m_lEditGroup.Add(Item(c, "Ed&it Group", EditGroup));
                m_lEditing.Add(Item(c, "D&uplicate Group", DuplicateGroup));
                m_lEditing.Add(Item(c, "Delete G&roup", DeleteGroup));
                Item(c, "&Copy Group", CopyGroup);
                m_lEditing.Add(Item(c, "&Paste Group", PasteGroup));
            }
            Item(m_ctxGroup.Items, "Edit &Permissions...", () => EditPermissionsClicked?.Invoke(this, EventArgs.Empty));
            mEdit.DropDownItems.Add(new ToolStripSeparator());
            foreach (var c in new[] { mEdit.DropDownItems, m_ctxEntry.Items })
            {
                Item(c, "Copy &Password", CopyPassword);
                m_lEditing.Add(Item(c, "&Add Entry...", AddEntry));
                m_lEditEntry.Add(Item(c, "&Edit Entry...", EditEntry));
                m_lEditing.Add(Item(c, "Duplicate E&ntry", DuplicateEntry));
                m_lEditing.Add(Item(c, "&Delete Entry", DeleteEntry));
            }
            m_ctxAttachments = Item(m_ctxEntry.Items, "Attac&hments", () => { });
            m_ctxEntry.Opening += (s, e) => { SetSourceControl(m_ctxEntry, m_lvEntries); FillAttachmentsMenu(); };
            m_ctxGroup.Opening += (s, e) => SetSourceControl(m_ctxGroup, m_tvGroups);
            Item(mView.DropDownItems, "&Refresh", RefreshDatabase).ShortcutKeys = Keys.F5;
            Item(mHelp.DropDownItems, "&About", () => MessageBox.Show("Stand-in host program.", "About"));

            var vButtons = new[] { "Add Entry", "Copy Password", "Refresh", "Lock" }.Zip(new Action[] { AddEntry, CopyPassword, RefreshDatabase, ToggleLock },
                (str, a) => new ToolStripButton(str, null, (s, e) => a())).ToArray();
            m_toolMain.Items.AddRange(vButtons);
            m_lEditing.Add(vButtons[0]);
            m_toolMain.Items.Add(new ToolStripSeparator());
            m_toolMain.Items.Add(m_tbQuickFind);
            m_tbQuickFind.Size = new Size(180, 25);
            // Mono's finalizer of the combo box (and its host) disposes it off the UI thread, failing at process exit.
            GC.SuppressFinalize(m_tbQuickFind);
            GC.SuppressFinalize(m_tbQuickFind.ComboBox);
            m_tbQuickFind.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) QuickSearch(m_tbQuickFind.Text);
            };

            foreach (var str in new[] { "Title", "User Name", "Password", "URL" }) m_lvEntries.Columns.Add(str, 160);
            m_lvEntries.ContextMenuStrip = m_ctxEntry;
            m_lvEntries.DoubleClick += (s, e) => EditEntry();
            m_lvEntries.ItemDrag += (s, e) =>
            {
                var pe = GetSelectedEntry(true);
                if (pe != null) m_lvEntries.DoDragDrop(pe, DragDropEffects.Move);
            };
            m_tvGroups.ContextMenuStrip = m_ctxGroup;
            m_tvGroups.AfterSelect += (s, e) =>
            {
                if (!m_bUpdating) UpdateUI(false, null, false, null, true, null, false);
            };
            m_tvGroups.NodeMouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Right) m_tvGroups.SelectedNode = e.Node;
            };
            m_tvGroups.AfterExpand += (s, e) => SetExpanded(e.Node, true);
            m_tvGroups.AfterCollapse += (s, e) => SetExpanded(e.Node, false);
            m_tvGroups.ItemDrag += (s, e) =>
            {
                var pg = ((TreeNode)e.Item).Tag as PwGroup;
                if (pg != null && pg.ParentGroup != null) m_tvGroups.DoDragDrop(pg, DragDropEffects.Move);
            };
            m_tvGroups.DragOver += (s, e) => e.Effect = DragDropEffects.Move;
            m_tvGroups.DragDrop += (s, e) =>
            {
                var pgTo = m_tvGroups.GetNodeAt(m_tvGroups.PointToClient(new Point(e.X, e.Y)))?.Tag as PwGroup;
                var pe = e.Data.GetData(typeof(PwEntry)) as PwEntry;
                var pg = e.Data.GetData(typeof(PwGroup)) as PwGroup;
                if (pgTo != null && pe != null) MoveEntry(pe, pgTo);
                else if (pgTo != null && pg != null) MoveGroup(pg, pgTo);
            };

            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            split.Panel1.Controls.Add(m_tvGroups);
            split.Panel2.Controls.Add(m_lvEntries);
            Controls.Add(split);
            Controls.Add(m_toolMain);
            Controls.Add(m_menuMain);
            MainMenuStrip = m_menuMain;
            split.SplitterDistance = 260;
        }

        public MenuStrip MainMenu { get { return m_menuMain; } }
        public ContextMenuStrip EntryContextMenu { get { return m_ctxEntry; } }
        public ContextMenuStrip GroupContextMenu { get { return m_ctxGroup; } }
        public ToolStripMenuItem MenuFileLock { get { return m_menuFileLock; } }
        public DocumentManagerEx DocumentManager { get; private set; }

        /// <summary>While false, Add Entry raises its events but opens no form.</summary>
        public bool DisplayAddEntryForm { get; set; }
        public bool DisplayAddGroupForm { get; set; }
        public bool MakeEntryFormsReadOnly { get; set; }
        public bool MakeGroupFormsReadOnly { get; set; }

        internal bool IsExiting { get; private set; }

        private PwDatabase ActiveDatabase
        {
            get
            {
                var doc = DocumentManager.ActiveDocument;
                return (doc != null && !doc.IsLocked && doc.Database.IsOpen) ? doc.Database : null;
            }
        }

        private ToolStripMenuItem Item(ToolStripItemCollection c, string strText, Action a)
        {
            var tsi = new ToolStripMenuItem(strText, null, (s, e) => a());
            c.Add(tsi);
            return tsi;
        }

        // Mono sets SourceControl for a right click only, not when a menu is shown with Show(control, point).
        private static void SetSourceControl(ContextMenuStrip ctx, Control c)
        {
            if (ctx.SourceControl != null) return;
            var mi = typeof(ContextMenuStrip).GetMethod("SetSourceControl", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mi != null) mi.Invoke(ctx, new object[] { c });
        }

        private void Run(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "KeePass", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Under Mono the Close that ExitApplication posted has no effect while the box is shown.
                if (IsExiting && !IsDisposed) Close();
            }
        }

        private void AskFile(FileDialog dlg, Action<string> a)
        {
            using (dlg)
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) a(dlg.FileName);
            }
        }

        internal void RaiseApplicationStarted(ApplicationStartedEventArgs e)
        {
            ApplicationStarted?.Invoke(this, e);
        }

        internal void RaiseApplicationShown()
        {
            ApplicationShown?.Invoke(this, new ApplicationShownEventArgs());
        }

        internal void OpenEmptyDatabase()
        {
            // The new database gets a fixed file name and an empty composite key without asking
            // the user, unlike KeePass, which asks for a location and a master key when it creates
            // a database.
            DocumentManager.CreateNewDocument(true).Database.New(IOConnectionInfo.FromPath("Database.kdbx"), new CompositeKey());
            UpdateUI(true, null, true, null, true, null, false);
        }

        // Mono does not run the Refresh menu item's shortcut: F5 is handled here.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData != Keys.F5) return base.ProcessCmdKey(ref msg, keyData);
            RefreshDatabase();
            return true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Program.TerminatePlugins();
            base.OnFormClosed(e);
        }

        public void ExitApplication()
        {
            IsExiting = true;
            // Before the window is shown the start program sees IsExiting and does not show it.
            if (Visible) BeginInvoke(new Action(() => { if (!IsDisposed) Close(); }));
        }

        public void RestartApplication()
        {
            Program.RequestRestart();
            ExitApplication();
        }

        public ToolStripItem[] GetEditingItems() { return m_lEditing.ToArray(); }

        public ToolStripItem[] GetEditEntryItems() { return m_lEditEntry.ToArray(); }

        public ToolStripItem[] GetEditGroupItems() { return m_lEditGroup.ToArray(); }

        public string GetSearchText() { return m_tbQuickFind.Text; }

        public bool IsFileLocked(PwDocument ds)
        {
            var doc = ds ?? DocumentManager.ActiveDocument;
            return doc != null && doc.IsLocked;
        }

        public PwGroup GetSelectedGroup()
        {
            return m_tvGroups.SelectedNode != null ? m_tvGroups.SelectedNode.Tag as PwGroup : null;
        }

        /// <summary>The first selected entry; unless bRequireSelected, the focused one when none is selected.</summary>
        public PwEntry GetSelectedEntry(bool bRequireSelected)
        {
            var lvi = m_lvEntries.SelectedItems.Count > 0 ? m_lvEntries.SelectedItems[0] : (bRequireSelected ? null : m_lvEntries.FocusedItem);
            return (lvi != null && lvi.ListView == m_lvEntries) ? ((PwListItem)lvi.Tag).Entry : null;
        }

        private PwEntry[] GetSelectedEntries()
        {
            return m_lvEntries.SelectedItems.Cast<ListViewItem>().Select(lvi => ((PwListItem)lvi.Tag).Entry).ToArray();
        }

        /// <summary>Selects the group in the tree and lists its entries.</summary>
        public void SelectGroup(PwGroup pg)
        {
            UpdateUI(false, null, false, pg, true, null, false);
        }

        /// <summary>Selects the entry in the list (selecting its group first when it is not listed).</summary>
        public void SelectEntry(PwEntry pe)
        {
            var l = m_lvEntries.Items.Cast<ListViewItem>();
            if (!l.Any(lvi => ((PwListItem)lvi.Tag).Entry == pe)) SelectGroup(pe.ParentGroup);
            foreach (ListViewItem lvi in m_lvEntries.Items) lvi.Selected = ((PwListItem)lvi.Tag).Entry == pe;
            m_lvEntries.FocusedItem = m_lvEntries.SelectedItems.Count > 0 ? m_lvEntries.SelectedItems[0] : null;
        }

        /// <summary>
        /// Rebuilds the tree (bUpdateGroupList) and the list (bUpdateEntryList) from the active
        /// database. pgSelect is the group to select (else the selected one is kept, by UUID);
        /// pgEntrySource is a group to list instead of the selected one (search results, favourites).
        /// </summary>
        public void UpdateUI(bool bRecreateTabBar, PwDocument dsSelect, bool bUpdateGroupList, PwGroup pgSelect,
            bool bUpdateEntryList, PwGroup pgEntrySource, bool bSetModified)
        {
            // bRecreateTabBar and bSetModified are ignored here; in KeePass the first rebuilds the
            // document tab bar and the second marks the database as modified.
            if (dsSelect != null) DocumentManager.ActiveDocument = dsSelect;
            var pd = ActiveDatabase;
            var pgSel = pgSelect ?? GetSelectedGroup();
            m_bUpdating = true;
            try
            {
                if (bUpdateGroupList || pd == null)
                {
                    m_tvGroups.BeginUpdate();
                    m_tvGroups.Nodes.Clear();
                    if (pd != null) AddGroupNode(m_tvGroups.Nodes, pd.RootGroup);
                    m_tvGroups.EndUpdate();
                }
                if (pd != null)
                {
                    m_tvGroups.SelectedNode = (pgSel != null ? FindNode(m_tvGroups.Nodes, pgSel) : null) ?? m_tvGroups.Nodes[0];
                }
            }
            finally
            {
                m_bUpdating = false;
            }

            if (!bUpdateEntryList && pd != null) return;
            m_pgEntrySource = pgEntrySource;
            var pgList = pd == null ? null : (m_pgEntrySource ?? GetSelectedGroup());
            var lSelected = GetSelectedEntries().Select(pe => pe.Uuid).ToList();
            m_lvEntries.BeginUpdate();
            m_lvEntries.Items.Clear();
            foreach (var pe in pgList != null ? pgList.Entries : Enumerable.Empty<PwEntry>())
            {
                Func<string, string> f = k => pe.Strings.Get(k) != null ? pe.Strings.Get(k).ReadString() : "";
                var lvi = new ListViewItem(new[] { f(PwDefs.TitleField), f(PwDefs.UserNameField), "********", f(PwDefs.UrlField) })
                {
                    Tag = new PwListItem(pe)
                };
                m_lvEntries.Items.Add(lvi).Selected = lSelected.Contains(pe.Uuid);
            }
            m_lvEntries.EndUpdate();
        }

        private static TreeNode AddGroupNode(TreeNodeCollection c, PwGroup pg)
        {
            var tn = c.Add(pg.Name);
            tn.Tag = pg;
            foreach (var pgSub in pg.Groups) AddGroupNode(tn.Nodes, pgSub);
            if (pg.IsExpanded || pg.ParentGroup == null) tn.Expand();
            return tn;
        }

        private static TreeNode FindNode(TreeNodeCollection c, PwGroup pg)
        {
            foreach (TreeNode tn in c)
            {
                if (((PwGroup)tn.Tag).Uuid.Equals(pg.Uuid)) return tn;
                var tnSub = FindNode(tn.Nodes, pg);
                if (tnSub != null) return tnSub;
            }
            return null;
        }

        private void SetExpanded(TreeNode tn, bool bExpanded)
        {
            if (!m_bUpdating && tn.Tag is PwGroup) ((PwGroup)tn.Tag).IsExpanded = bExpanded;
        }

        private void UpdateLists(PwGroup pgSelect = null)
        {
            UpdateUI(false, null, true, pgSelect, true, m_pgEntrySource, false);
        }

        /// <summary>
        /// Raises EntryAddDialogLoad; while DisplayAddEntryForm, opens PwEntryForm for a new entry and
        /// on OK adds it to the selected group (EntryListChanged); then EntryAddDialogPostLoad.
        /// </summary>
        public void AddEntry()
        {
            Run(() =>
            {
                var pg = GetSelectedGroup();
                if (pg == null) return;
                EntryAddDialogLoad?.Invoke(this, EventArgs.Empty);
                PwEntry pe = null;
                try
                {
                    if (DisplayAddEntryForm)
                    {
                        pe = new PwEntry(true, true);
                        using (var f = new PwEntryForm(pe, true))
                        {
                            if (f.ShowDialog(this) == DialogResult.OK) pg.AddEntry(pe, true);
                            else pe = null;
                        }
                    }
                }
                finally
                {
                    EntryAddDialogPostLoad?.Invoke(this, EventArgs.Empty);
                }
                UpdateLists(pg);
                if (pe != null && pe.ParentGroup == pg) SelectEntry(pe);
            });
        }

        /// <summary>Raises EntryEditDialogLoad, opens PwEntryForm for the selected entry, raises EntryEditDialogPostLoad.</summary>
        public void EditEntry()
        {
            Run(() =>
            {
                var pe = GetSelectedEntry(false);
                if (pe == null) return;
                EntryEditDialogLoad?.Invoke(this, EventArgs.Empty);
                try
                {
                    using (var f = new PwEntryForm(pe, false)) f.ShowDialog(this);
                }
                finally
                {
                    EntryEditDialogPostLoad?.Invoke(this, EventArgs.Empty);
                }
                UpdateLists();
            });
        }

        /// <summary>Removes the selected entries from their groups (EntryListChanged, ObjectRemoved).</summary>
        public void DeleteEntry()
        {
            Run(() =>
            {
                // Entries are removed outright, with no confirmation, no recycle bin and no
                // deleted-object record, all of which KeePass applies when it deletes.
                foreach (var pe in GetSelectedEntries())
                {
                    if (pe.ParentGroup != null) pe.ParentGroup.Entries.Remove(pe);
                    if (m_pgEntrySource != null && m_pgEntrySource != pe.ParentGroup) m_pgEntrySource.Entries.Remove(pe);
                }
                UpdateLists();
            });
        }

        /// <summary>Adds a copy (new UUID) of the selected entry to its group, then raises EntryDuplicateDialogPostLoad.</summary>
        public void DuplicateEntry()
        {
            Run(() =>
            {
                var pe = GetSelectedEntry(false);
                if (pe == null || pe.ParentGroup == null) return;
                var peNew = pe.CloneDeep();
                peNew.Uuid = new PwUuid(true);
                pe.ParentGroup.AddEntry(peNew, true);
                EntryDuplicateDialogPostLoad?.Invoke(this, EventArgs.Empty);
                UpdateLists();
            });
        }

        /// <summary>Reads the selected entry's password (ReadSafe, so StringRead first) onto the clipboard.</summary>
        public void CopyPassword()
        {
            Run(() =>
            {
                var pe = GetSelectedEntry(false);
                if (pe != null) ClipboardUtil.Copy(pe.Strings.ReadSafe(PwDefs.PasswordField), true, true, pe, ActiveDatabase, Handle);
            });
        }

        /// <summary>Raises BeforeAttachmentShown, then shows the selected entry's attachment in a DataViewerForm.</summary>
        public void OpenAttachment(string strFileName)
        {
            Run(() =>
            {
                var pe = GetSelectedEntry(false);
                if (pe == null || pe.Binaries.Get(strFileName) == null) return;
                BeforeAttachmentShown?.Invoke(this, new ShowEntryAttachmentArgs(pe, strFileName));
                var pb = pe.Binaries.Get(strFileName);
                if (pb == null) return;
                using (var f = new DataViewerForm(strFileName, pb.ReadData())) f.ShowDialog(this);
            });
        }

        private void FillAttachmentsMenu()
        {
            m_ctxAttachments.DropDownItems.Clear();
            var pe = GetSelectedEntry(false);
            if (pe == null) return;
            foreach (var kvp in pe.Binaries)
            {
                var strName = kvp.Key;
                Item(m_ctxAttachments.DropDownItems, strName, () => OpenAttachment(strName));
            }
        }

        /// <summary>
        /// Raises GroupAddDialogLoad; while DisplayAddGroupForm, opens GroupForm for a new group and on
        /// OK adds it to the selected group (GroupListChanged); then GroupAddDialogPostLoad.
        /// </summary>
        public void AddGroup()
        {
            Run(() =>
            {
                var pgParent = GetSelectedGroup();
                if (pgParent == null) return;
                GroupAddDialogLoad?.Invoke(this, EventArgs.Empty);
                PwGroup pg = null;
                try
                {
                    if (DisplayAddGroupForm)
                    {
                        pg = new PwGroup(true, true, KPRes.NewGroup, PwIcon.Folder);
                        using (var f = new GroupForm(pg, ActiveDatabase))
                        {
                            if (f.ShowDialog(this) == DialogResult.OK)
                            {
                                pgParent.IsExpanded = true;
                                pgParent.AddGroup(pg, true);
                            }
                            else pg = null;
                        }
                    }
                }
                finally
                {
                    GroupAddDialogPostLoad?.Invoke(this, EventArgs.Empty);
                }
                UpdateUI(false, null, true, pg != null && pg.ParentGroup == pgParent ? pg : pgParent, true, null, false);
            });
        }

        /// <summary>Raises GroupEditDialogLoad, opens GroupForm for the selected group, raises GroupEditDialogPostLoad.</summary>
        public void EditGroup()
        {
            Run(() =>
            {
                var pg = GetSelectedGroup();
                if (pg == null) return;
                GroupEditDialogLoad?.Invoke(this, EventArgs.Empty);
                try
                {
                    using (var f = new GroupForm(pg, ActiveDatabase)) f.ShowDialog(this);
                }
                finally
                {
                    GroupEditDialogPostLoad?.Invoke(this, EventArgs.Empty);
                }
                UpdateLists();
            });
        }

        /// <summary>Removes the selected group (not the root) from its parent (GroupListChanged, ObjectRemoved).</summary>
        public void DeleteGroup()
        {
            Run(() =>
            {
                var pg = GetSelectedGroup();
                if (pg == null || pg.ParentGroup == null) return;
                // The group and its subtree are removed outright, with no confirmation and no
                // recycle bin, unlike KeePass.
                pg.ParentGroup.Groups.Remove(pg);
                UpdateUI(false, null, true, pg.ParentGroup, true, null, false);
            });
        }

        /// <summary>Adds a copy of the selected group's subtree (new UUIDs) to its parent, then raises GroupDuplicateDialogPostLoad.</summary>
        public void DuplicateGroup()
        {
            Run(() =>
            {
                var pg = GetSelectedGroup();
                if (pg == null || pg.ParentGroup == null) return;
                pg.ParentGroup.AddGroup(pg.Duplicate(), true);
                GroupDuplicateDialogPostLoad?.Invoke(this, EventArgs.Empty);
                UpdateLists();
            });
        }

        /// <summary>Puts the selected group's subtree on the clipboard, as a PlainXml database file.</summary>
        public void CopyGroup()
        {
            Run(() =>
            {
                var pg = GetSelectedGroup();
                if (pg == null) return;
                var ms = new MemoryStream();
                new KdbxFile(ActiveDatabase).Save(ms, pg, KdbxFormat.PlainXml, null, false);
                ClipboardUtil.Copy(Encoding.UTF8.GetString(ms.ToArray()), false, false, null, ActiveDatabase, Handle);
            });
        }

        /// <summary>Adds the clipboard's group (new UUIDs, with its subtree) to the selected group (GroupListChanged).</summary>
        public void PasteGroup()
        {
            Run(() =>
            {
                var pgParent = GetSelectedGroup();
                if (pgParent == null || !Clipboard.ContainsText()) return;
                var pd = new PwDatabase();
                new KdbxFile(pd).Load(new MemoryStream(Encoding.UTF8.GetBytes(Clipboard.GetText())), KdbxFormat.PlainXml, null);
                pgParent.AddGroup(pd.RootGroup.Duplicate(), true);
                UpdateLists();
            });
        }

        /// <summary>
        /// Drag and drop of an entry onto a group: DragAndDrop (MoveEntry) first; unless a handler sets
        /// Suppress or the group is the entry's own, the entry is removed from its group and added to pgTo.
        /// </summary>
        public void MoveEntry(PwEntry pe, PwGroup pgTo)
        {
            Run(() =>
            {
                var e = new DragAndDropEventArgs(DragAndDropEventArgs.DragAndDropChangeType.MoveEntry, pe, pgTo);
                DragAndDrop?.Invoke(this, e);
                if (e.Suppress || pe.ParentGroup == pgTo) return;
                if (pe.ParentGroup != null) pe.ParentGroup.Entries.Remove(pe);
                pgTo.AddEntry(pe, true);
                UpdateLists();
            });
        }

        /// <summary>
        /// Drag and drop of a group onto a group (not into itself): DragAndDrop (MoveGroup) first;
        /// unless a handler sets Suppress, the group is removed from its parent and added to pgTo.
        /// </summary>
        public void MoveGroup(PwGroup pg, PwGroup pgTo)
        {
            Run(() =>
            {
                for (var p = pgTo; p != null; p = p.ParentGroup) if (p == pg) return;
                if (pg.ParentGroup == null) return;
                var e = new DragAndDropEventArgs(DragAndDropEventArgs.DragAndDropChangeType.MoveGroup, pg, pgTo);
                DragAndDrop?.Invoke(this, e);
                if (e.Suppress) return;
                pg.ParentGroup.Groups.Remove(pg);
                pgTo.AddGroup(pg, true);
                UpdateLists();
            });
        }

        /// <summary>
        /// Raises QuickSearchInitiated, then lists the entries whose title, user name, URL or notes
        /// hold the text, in a virtual "Search Results" group.
        /// </summary>
        public void QuickSearch(string strText)
        {
            Run(() =>
            {
                m_tbQuickFind.Text = strText ?? "";
                QuickSearchInitiated?.Invoke(this, EventArgs.Empty);
                var pd = ActiveDatabase;
                if (pd == null) return;
                var pgResults = new PwGroup(true, true, "Search Results", PwIcon.Folder) { IsVirtual = true };
                var strFind = m_tbQuickFind.Text;
                foreach (var pe in pd.RootGroup.GetEntries(true))
                {
                    if (new[] { PwDefs.TitleField, PwDefs.UserNameField, PwDefs.UrlField, PwDefs.NotesField }.Any(k =>
                        pe.Strings.Get(k) != null && pe.Strings.Get(k).ReadString().IndexOf(strFind, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        pgResults.Entries.Add(pe);
                    }
                }
                UpdateUI(false, null, true, null, true, pgResults, false);
            });
        }

        /// <summary>Lists expired entries (and those expiring within iSoonDays) in a virtual group.</summary>
        public void ShowExpiredEntries(bool bOnlyIfExists, bool bShowExpired, int iSoonDays, bool bSelectFirst, bool bFocusList)
        {
            var pd = ActiveDatabase;
            if (pd == null) return;
            var pgResults = new PwGroup(true, true, "Expired Entries", PwIcon.Folder) { IsVirtual = true };
            foreach (var pe in pd.RootGroup.GetEntries(true))
            {
                if (pe.Expires && ((bShowExpired && pe.ExpiryTime <= DateTime.Now) ||
                    (pe.ExpiryTime > DateTime.Now && pe.ExpiryTime <= DateTime.Now.AddDays(iSoonDays))))
                {
                    pgResults.Entries.Add(pe);
                }
            }
            if (bOnlyIfExists && pgResults.Entries.UCount == 0) return;
            UpdateUI(false, null, false, null, true, pgResults, false);
            if (bSelectFirst && m_lvEntries.Items.Count > 0) m_lvEntries.Items[0].Selected = true;
            if (bFocusList) m_lvEntries.Focus();
        }

        /// <summary>Raises RefreshClicked, then rebuilds tree and list.</summary>
        public void RefreshDatabase()
        {
            Run(() =>
            {
                RefreshClicked?.Invoke(this, new RefreshClickedEventArgs());
                UpdateUI(false, null, true, null, true, null, false);
            });
        }

        private void ToggleLock()
        {
            if (IsFileLocked(null)) UnlockWorkspace();
            else LockWorkspace();
        }

        /// <summary>Raises FileLocking, then locks every open document and empties the window.</summary>
        public void LockWorkspace()
        {
            Run(() =>
            {
                if (IsFileLocked(null)) return;
                FileLocking?.Invoke(this, EventArgs.Empty);
                // Locking only sets the documents' IsLocked flag, and the databases stay open in
                // memory; KeePass closes them and needs the master key to reopen them.
                foreach (var doc in DocumentManager.Documents.Where(d => d.Database.IsOpen)) doc.IsLocked = true;
                m_menuFileLock.Text = "&Unlock Workspace";
                UpdateUI(false, null, true, null, true, null, false);
            });
        }

        /// <summary>
        /// Raises CheckUsernamePassword (Success starts true only when nobody handles it); on Success
        /// the active document is unlocked and locked documents that a handler replaced are dropped.
        /// </summary>
        public void UnlockWorkspace()
        {
            Run(() =>
            {
                if (!DocumentManager.Documents.Any(d => d.IsLocked)) return;
                // No master key is asked for; if no handler is attached, the unlock succeeds,
                // while KeePass prompts for the key to reopen the database.
                var e = new CheckUsernamePasswordEventArgs { Success = CheckUsernamePassword == null };
                CheckUsernamePassword?.Invoke(this, e);
                if (!e.Success) return;
                foreach (var doc in DocumentManager.Documents.Where(d => d.IsLocked))
                {
                    if (doc == DocumentManager.ActiveDocument) doc.IsLocked = false;
                    else DocumentManager.Remove(doc);
                }
                m_menuFileLock.Text = "&Lock Workspace";
                UpdateUI(false, null, true, null, true, null, false);
            });
        }

        /// <summary>
        /// Raises ImportInitiated, adds the file's groups and entries (a PlainXml database file) with
        /// new UUIDs to the selected group, then raises ImportCompleted for that group.
        /// </summary>
        public void ImportFile(string strPath)
        {
            Run(() =>
            {
                var pg = GetSelectedGroup();
                if (pg == null) return;
                ImportInitiated?.Invoke(this, EventArgs.Empty);
                try
                {
                    var pd = new PwDatabase();
                    // The file is always read as a PlainXml database, with no choice of format as
                    // KeePass's import dialog offers.
                    using (var fs = File.OpenRead(strPath)) new KdbxFile(pd).Load(fs, KdbxFormat.PlainXml, null);
                    foreach (var pe in pd.RootGroup.Entries)
                    {
                        var peNew = pe.CloneDeep();
                        peNew.Uuid = new PwUuid(true);
                        pg.AddEntry(peNew, true);
                    }
                    foreach (var pgSub in pd.RootGroup.Groups) pg.AddGroup(pgSub.Duplicate(), true);
                }
                finally
                {
                    ImportCompleted?.Invoke(this, new ImportCompletedEventArgs(pg));
                }
                UpdateLists();
            });
        }

        /// <summary>
        /// Checks the Export policy, raises BeforeExport, then writes the selected group's subtree
        /// (attachments included) as a PlainXml database file.
        /// </summary>
        public void ExportGroup(string strPath)
        {
            Run(() =>
            {
                var pg = GetSelectedGroup();
                if (pg == null || !AppPolicy.Try(AppPolicyId.Export)) return;
                BeforeExport?.Invoke(this, new GroupExportArgs(pg));
                // The subtree is always written as a PlainXml database, with no choice of format
                // as KeePass's export dialog offers.
                using (var fs = File.Create(strPath)) new KdbxFile(ActiveDatabase).Save(fs, pg, KdbxFormat.PlainXml, null, false);
            });
        }
    }
}
