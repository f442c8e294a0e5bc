// Stand-in: host program — documents, list and text box controls, window list, clipboard, summaries, IPC events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using KeePass.App;
using KeePassLib;
using KeePassLib.Security;

namespace KeePass.UI
{
    public sealed class PwDocument
    {
        public PwDocument() { Database = new PwDatabase(); }

        public PwDatabase Database { get; private set; }

        /// <summary>A locked document hides its database until it is unlocked.</summary>
        public bool IsLocked { get; set; }
    }

    public sealed class DocumentManagerEx
    {
        private readonly List<PwDocument> m_l = new List<PwDocument>();

        public DocumentManagerEx() { CreateNewDocument(true); }

        public PwDocument ActiveDocument { get; set; }
        internal IEnumerable<PwDocument> Documents { get { return m_l.ToArray(); } }

        public PwDocument CreateNewDocument(bool bMakeActive)
        {
            var doc = new PwDocument();
            // An unused empty document is replaced rather than kept beside the new one.
            m_l.RemoveAll(d => !d.Database.IsOpen && !d.IsLocked);
            m_l.Add(doc);
            if (bMakeActive || ActiveDocument == null || !m_l.Contains(ActiveDocument)) ActiveDocument = doc;
            return doc;
        }

        /// <summary>The databases that are open and not locked.</summary>
        public List<PwDatabase> GetOpenDatabases()
        {
            return m_l.Where(d => d.Database.IsOpen && !d.IsLocked).Select(d => d.Database).ToList();
        }

        public void CloseDatabase(PwDatabase pd)
        {
            pd.Close();
            m_l.RemoveAll(d => d.Database == pd);
            if (m_l.Count == 0) CreateNewDocument(true);
            else if (!m_l.Contains(ActiveDocument)) ActiveDocument = m_l[m_l.Count - 1];
        }

        internal void Remove(PwDocument doc)
        {
            m_l.Remove(doc);
        }
    }

    /// <summary>The tag of each item in the entry list.</summary>
    public sealed class PwListItem
    {
        public PwListItem(PwEntry pe) { Entry = pe; }

        public PwEntry Entry { get; private set; }
    }

    public class CustomListViewEx : ListView
    {
    }

    public class SecureTextBoxEx : TextBox
    {
        public ProtectedString TextEx
        {
            get { return new ProtectedString(true, Text); }
            set { Text = (value ?? ProtectedString.Empty).ReadString(); }
        }

        public static void InitEx(ref SecureTextBoxEx s)
        {
            if (s == null) s = new SecureTextBoxEx();
        }
    }

    public static class GlobalWindowManager
    {
        private static readonly List<Form> s_l = new List<Form>();

        public static void AddWindow(Form f) { lock (s_l) s_l.Add(f); }

        public static void RemoveWindow(Form f) { lock (s_l) s_l.Remove(f); }
    }
}

namespace KeePass.Util
{
    public static class ClipboardUtil
    {
        public static bool Copy(string strToCopy, bool bSprCompile, bool bIsEntryInfo, PwEntry peEntryInfo, PwDatabase pwReferenceSource, IntPtr hOwner)
        {
            // bSprCompile, the entry, the database and the owner handle are ignored and the result
            // is always true; KeePass compiles placeholders in the text first when bSprCompile is
            // set.
            if (string.IsNullOrEmpty(strToCopy)) Clipboard.Clear();
            else Clipboard.SetText(strToCopy);
            return true;
        }
    }

    public static class EntryUtil
    {
        /// <summary>The entries of the group and its subgroups, one line each ("" when there are none).</summary>
        public static string CreateSummaryList(PwGroup pgItems, bool bStartWithNewPar)
        {
            var str = CreateSummaryList(null, pgItems.GetEntries(true).ToArray());
            return (bStartWithNewPar && str.Length > 0) ? KeePassLib.Utility.MessageService.NewParagraph + str : str;
        }

        /// <summary>The given subgroups' names, then the entries' titles, one line each.</summary>
        public static string CreateSummaryList(PwGroup pgSubGroups, PwEntry[] vEntries)
        {
            var sb = new StringBuilder();
            if (pgSubGroups != null) foreach (var pg in pgSubGroups.Groups) sb.AppendLine("- " + pg.Name);
            foreach (var pe in vEntries) sb.AppendLine("- " + pe.Strings.ReadSafe(PwDefs.TitleField));
            return sb.ToString().TrimEnd();
        }
    }

    public sealed class IpcEventArgs : EventArgs
    {
        public IpcEventArgs(string strName, CommandLineArgs args)
        {
            Name = strName;
            Args = args;
        }

        public string Name { get; private set; }
        public CommandLineArgs Args { get; private set; }
    }

    public static class IpcUtilEx
    {
        public static event EventHandler<IpcEventArgs> IpcEvent;

        internal static void ClearEvents()
        {
            IpcEvent = null;
        }

        internal static void RaiseIpcEvent(IpcEventArgs e)
        {
            IpcEvent?.Invoke(null, e);
        }
    }
}
