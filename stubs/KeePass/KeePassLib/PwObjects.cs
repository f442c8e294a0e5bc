// Stand-in: host program — the password database model (entries, groups, database) and its change events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using KeePassLib.Collections;
using KeePassLib.Interfaces;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;

namespace KeePassLib
{
    public sealed class PwUuid : IEquatable<PwUuid>
    {
        public static readonly PwUuid Zero = new PwUuid(false);

        private readonly byte[] m_pbUuid;

        public PwUuid(bool bCreateNew)
        {
            m_pbUuid = bCreateNew ? Guid.NewGuid().ToByteArray() : new byte[16];
        }

        public PwUuid(byte[] pbUuid)
        {
            if (pbUuid == null || pbUuid.Length != 16) throw new ArgumentException("A UUID has 16 bytes.");
            m_pbUuid = (byte[])pbUuid.Clone();
        }

        public byte[] UuidBytes { get { return m_pbUuid; } }

        public bool Equals(PwUuid other)
        {
            return !ReferenceEquals(other, null) && m_pbUuid.SequenceEqual(other.m_pbUuid);
        }

        public bool EqualsValue(PwUuid other) { return Equals(other); }

        public override bool Equals(object obj) { return Equals(obj as PwUuid); }

        public override int GetHashCode() { return BitConverter.ToInt32(m_pbUuid, 0); }

        public static bool operator ==(PwUuid a, PwUuid b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(PwUuid a, PwUuid b) { return !(a == b); }

        public string ToHexString() { return BitConverter.ToString(m_pbUuid).Replace("-", ""); }
    }

    public enum PwIcon { Key = 0, Folder = 1, Star = 2 }

    public static class PwDefs
    {
        public const string TitleField = "Title";
        public const string UserNameField = "UserName";
        public const string PasswordField = "Password";
        public const string UrlField = "URL";
        public const string NotesField = "Notes";
    }

    [Flags]
    public enum PwCompareOptions { None = 0, PropertiesOnly = 1 }

    public enum MemProtCmpMode { None, CustomOnly, Full }

    public sealed class MemoryProtectionConfig
    {
        public bool ProtectTitle = false;
        public bool ProtectUserName = false;
        public bool ProtectPassword = true;
        public bool ProtectUrl = false;
        public bool ProtectNotes = false;
        public bool ProtectTOTPIssuer = false;
        public bool ProtectTOTPSecret = true;
        public bool ProtectTOTPDigits = false;
        public bool ProtectTOTPPeriod = false;
        public bool ProtectViewTOTPAccess = false;
        public bool ProtectModifyTOTPAccess = false;
    }

    public sealed class PwCustomIcon
    {
        public PwCustomIcon(PwUuid uuid, byte[] pbImageDataPng)
        {
            Uuid = uuid;
            ImageDataPng = pbImageDataPng;
        }

        public PwUuid Uuid { get; private set; }
        public byte[] ImageDataPng { get; private set; }
    }

    public sealed class PwDatabase
    {
        public PwDatabase()
        {
            MemoryProtection = new MemoryProtectionConfig();
            CustomIcons = new List<PwCustomIcon>();
            RecycleBinEnabled = true;
            EntryTemplatesGroup = PwUuid.Zero;
            MasterKey = new CompositeKey();
        }

        public bool IsOpen { get; private set; }
        public PwGroup RootGroup { get; set; }
        public CompositeKey MasterKey { get; set; }
        public MemoryProtectionConfig MemoryProtection { get; private set; }
        public bool RecycleBinEnabled { get; set; }
        public PwUuid EntryTemplatesGroup { get; set; }
        public List<PwCustomIcon> CustomIcons { get; private set; }

        /// <summary>
        /// Ignores ioConnection and always names the root group "Database", whereas KeePass keeps
        /// the connection as the database's source and names the root group after the file.
        /// </summary>
        public void New(IOConnectionInfo ioConnection, CompositeKey pwKey)
        {
            MasterKey = pwKey;
            RootGroup = new PwGroup(true, true, "Database", PwIcon.Folder) { IsExpanded = true };
            IsOpen = true;
        }

        /// <summary>
        /// Only clears IsOpen, so the root group and master key stay reachable; KeePass's Close
        /// clears the whole database state.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
        }
    }

    public sealed class PwEntry : IStructureItem
    {
        public static event EventHandler<StringReadEventArgs> StringRead;
        public static event EventHandler<StringChangedEventArgs> StringChanged;
        public static event EventHandler<ObjectTouchedEventArgs> EntryTouched;

        internal static void ClearEvents()
        {
            StringRead = null;
            StringChanged = null;
            EntryTouched = null;
        }

        public PwEntry(bool bCreateNewUuid, bool bSetTimes)
        {
            Uuid = bCreateNewUuid ? new PwUuid(true) : PwUuid.Zero;
            Strings = new ProtectedStringDictionary(this);
            Binaries = new ProtectedBinaryDictionary();
            CustomData = new StringDictionaryEx();
            AutoType = new AutoTypeConfig();
            Tags = new List<string>();
            CustomIconUuid = PwUuid.Zero;
            ForegroundColor = Color.Empty;
            BackgroundColor = Color.Empty;
            OverrideUrl = "";
            if (bSetTimes)
            {
                CreationTime = LastModificationTime = DateTime.UtcNow;
            }
        }

        public PwUuid Uuid { get; set; }
        public PwGroup ParentGroup { get; internal set; }
        public ProtectedStringDictionary Strings { get; private set; }
        public ProtectedBinaryDictionary Binaries { get; private set; }
        public StringDictionaryEx CustomData { get; private set; }
        public AutoTypeConfig AutoType { get; private set; }
        public List<string> Tags { get; private set; }
        public PwIcon IconId { get; set; }
        public PwUuid CustomIconUuid { get; set; }
        public Color ForegroundColor { get; set; }
        public Color BackgroundColor { get; set; }
        public string OverrideUrl { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastModificationTime { get; set; }
        public bool Expires { get; set; }
        public DateTime ExpiryTime { get; set; }

        internal static void RaiseStringRead(StringReadEventArgs e)
        {
            StringRead?.Invoke(e.Entry, e);
        }

        internal static void RaiseStringChanged(StringChangedEventArgs e)
        {
            StringChanged?.Invoke(e.Entry, e);
        }

        /// <summary>
        /// Keeps no last-access time or usage count; KeePass's Touch updates both on every call and
        /// also raises the entry's own Touched event.
        /// </summary>
        public void Touch(bool bModified, bool bTouchParents = false)
        {
            if (bModified) LastModificationTime = DateTime.UtcNow;
            EntryTouched?.Invoke(this, new ObjectTouchedEventArgs(this, bModified));
            if (bTouchParents && ParentGroup != null) ParentGroup.Touch(bModified, true);
        }

        /// <summary>A copy with the same UUID and no parent; its strings are new objects.</summary>
        public PwEntry CloneDeep()
        {
            // KeePass's CloneDeep also carries over the parent group reference and the entry
            // history, access time and usage count; this copy has none of them.
            var pe = new PwEntry(false, false)
            {
                Uuid = Uuid, IconId = IconId, CustomIconUuid = CustomIconUuid, ForegroundColor = ForegroundColor,
                BackgroundColor = BackgroundColor, OverrideUrl = OverrideUrl, CreationTime = CreationTime,
                LastModificationTime = LastModificationTime, Expires = Expires,
                ExpiryTime = ExpiryTime
            };
            foreach (var kvp in Strings) pe.Strings.Set(kvp.Key, new ProtectedString(kvp.Value.IsProtected, kvp.Value.ReadString()));
            foreach (var kvp in Binaries) pe.Binaries.Set(kvp.Key, kvp.Value);
            foreach (var kvp in CustomData) pe.CustomData.Set(kvp.Key, kvp.Value);
            pe.Tags.AddRange(Tags);
            pe.AutoType.Enabled = AutoType.Enabled;
            pe.AutoType.DefaultSequence = AutoType.DefaultSequence;
            foreach (var a in AutoType.Associations) pe.AutoType.Add(new AutoTypeAssociation(a.WindowName, a.Sequence));
            return pe;
        }
    }

    public sealed class PwGroup : IStructureItem
    {
        public static event EventHandler<PwObjectListChangedEventArgs> EntryListChanged;
        public static event EventHandler<PwObjectListChangedEventArgs> GroupListChanged;
        public static event EventHandler<PwGroupChangedEventArgs> GroupChanged;
        public static event EventHandler<ObjectTouchedEventArgs> GroupTouched;

        internal static void ClearEvents()
        {
            EntryListChanged = null;
            GroupListChanged = null;
            GroupChanged = null;
            GroupTouched = null;
        }

        private string m_strName = "";
        private string m_strNotes = "";
        private PwIcon m_pwIcon = PwIcon.Folder;
        private PwUuid m_pwCustomIconID = PwUuid.Zero;
        private string m_strDefaultAutoTypeSequence = "";

        public PwGroup()
        {
            Uuid = PwUuid.Zero;
            Entries = new PwObjectList<PwEntry>(this);
            Groups = new PwObjectList<PwGroup>(this);
        }

        public PwGroup(bool bCreateNewUuid, bool bSetTimes, string strName, PwIcon pwIcon) : this()
        {
            if (bCreateNewUuid) Uuid = new PwUuid(true);
            if (bSetTimes) CreationTime = LastModificationTime = DateTime.UtcNow;
            m_strName = strName ?? "";
            m_pwIcon = pwIcon;
        }

        public PwUuid Uuid { get; set; }
        public PwGroup ParentGroup { get; internal set; }
        public PwObjectList<PwEntry> Entries { get; private set; }
        public PwObjectList<PwGroup> Groups { get; private set; }
        public bool IsExpanded { get; set; }
        public bool IsVirtual { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastModificationTime { get; set; }
        public bool Expires { get; set; }
        public DateTime ExpiryTime { get; set; }

        public string Name
        {
            get { return m_strName; }
            set { var e = Change(PwGroupChangedEventArgs.PwGroupChangeType.Name); m_strName = value ?? ""; Raise(e); }
        }

        public string Notes
        {
            get { return m_strNotes; }
            set { var e = Change(PwGroupChangedEventArgs.PwGroupChangeType.Notes); m_strNotes = value ?? ""; Raise(e); }
        }

        public PwIcon IconId
        {
            get { return m_pwIcon; }
            set { var e = Change(PwGroupChangedEventArgs.PwGroupChangeType.Icon); m_pwIcon = value; Raise(e); }
        }

        public PwUuid CustomIconUuid
        {
            get { return m_pwCustomIconID; }
            set { var e = Change(PwGroupChangedEventArgs.PwGroupChangeType.CustomIcon); m_pwCustomIconID = value ?? PwUuid.Zero; Raise(e); }
        }

        public string DefaultAutoTypeSequence
        {
            get { return m_strDefaultAutoTypeSequence; }
            set { var e = Change(PwGroupChangedEventArgs.PwGroupChangeType.AutoType); m_strDefaultAutoTypeSequence = value ?? ""; Raise(e); }
        }

        private PwGroupChangedEventArgs Change(PwGroupChangedEventArgs.PwGroupChangeType t)
        {
            return new PwGroupChangedEventArgs(this, t)
            {
                OldName = m_strName, OldNotes = m_strNotes, OldIcon = m_pwIcon,
                OldCustomIcon = m_pwCustomIconID, OldAutoType = m_strDefaultAutoTypeSequence
            };
        }

        private void Raise(PwGroupChangedEventArgs e)
        {
            GroupChanged?.Invoke(this, e);
        }

        internal static void RaiseListChanged(PwGroup pgOwner, PwObjectListChangedEventArgs e)
        {
            var h = (e.ObjectChanged is PwEntry) ? EntryListChanged : GroupListChanged;
            h?.Invoke(pgOwner, e);
        }

        /// <summary>
        /// As with entries, no last-access time or usage count is updated here, unlike KeePass,
        /// where Touch sets both.
        /// </summary>
        public void Touch(bool bModified, bool bTouchParents = false)
        {
            if (bModified) LastModificationTime = DateTime.UtcNow;
            GroupTouched?.Invoke(this, new ObjectTouchedEventArgs(this, bModified));
            if (bTouchParents && ParentGroup != null) ParentGroup.Touch(bModified, true);
        }

        public void AddEntry(PwEntry pe, bool bTakeOwnership)
        {
            if (bTakeOwnership) pe.ParentGroup = this;
            Entries.Add(pe);
        }

        public void AddGroup(PwGroup pg, bool bTakeOwnership)
        {
            if (bTakeOwnership) pg.ParentGroup = this;
            Groups.Add(pg);
        }

        // Builds a tree apart from any database: no list-changed events.
        internal void AddSilently(PwEntry pe)
        {
            pe.ParentGroup = this;
            Entries.AddSilently(pe);
        }

        internal void AddSilently(PwGroup pg)
        {
            pg.ParentGroup = this;
            Groups.AddSilently(pg);
        }

        /// <summary>The subgroups (all levels when bRecursive), in a list that raises no events.</summary>
        public PwObjectList<PwGroup> GetGroups(bool bRecursive)
        {
            var l = new PwObjectList<PwGroup>();
            foreach (var pg in Groups)
            {
                l.Add(pg);
                if (bRecursive) foreach (var pgSub in pg.GetGroups(true)) l.Add(pgSub);
            }
            return l;
        }

        /// <summary>The entries of this group (and of all subgroups when bIncludeSubGroups).</summary>
        public PwObjectList<PwEntry> GetEntries(bool bIncludeSubGroups)
        {
            var l = new PwObjectList<PwEntry>();
            foreach (var pe in Entries) l.Add(pe);
            if (bIncludeSubGroups) foreach (var pg in GetGroups(true)) foreach (var pe in pg.Entries) l.Add(pe);
            return l;
        }

        public void SortSubGroups(bool bRecursive)
        {
            Groups.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            if (bRecursive) foreach (var pg in Groups) pg.SortSubGroups(true);
        }

        /// <summary>
        /// mpCmpStr is ignored, and without PropertiesOnly only the numbers of child entries and
        /// groups are compared; KeePass compares each child entry and subgroup themselves.
        /// </summary>
        public bool EqualsGroup(PwGroup pg, PwCompareOptions pwOpt, MemProtCmpMode mpCmpStr)
        {
            if (pg == null) return false;
            if (!Uuid.Equals(pg.Uuid) || Name != pg.Name || Notes != pg.Notes || IconId != pg.IconId ||
                !CustomIconUuid.Equals(pg.CustomIconUuid) || DefaultAutoTypeSequence != pg.DefaultAutoTypeSequence ||
                Expires != pg.Expires || IsVirtual != pg.IsVirtual)
            {
                return false;
            }
            if ((pwOpt & PwCompareOptions.PropertiesOnly) != PwCompareOptions.None) return true;
            return Entries.UCount == pg.Entries.UCount && Groups.UCount == pg.Groups.UCount;
        }

        public string GetFullPath(string strSeparator, bool bIncludeTopMostGroup)
        {
            var l = new List<string>();
            for (var pg = this; pg != null; pg = pg.ParentGroup)
            {
                if (pg.ParentGroup == null && !bIncludeTopMostGroup) break;
                l.Insert(0, pg.Name);
            }
            return string.Join(strSeparator, l);
        }

        /// <summary>A copy of the whole subtree with new UUIDs, not yet in any group (built without list events).</summary>
        public PwGroup Duplicate()
        {
            var pg = new PwGroup(true, true, m_strName, m_pwIcon)
            {
                m_strNotes = m_strNotes, m_pwCustomIconID = m_pwCustomIconID,
                m_strDefaultAutoTypeSequence = m_strDefaultAutoTypeSequence, Expires = Expires, ExpiryTime = ExpiryTime
            };
            foreach (var pe in Entries)
            {
                var peNew = pe.CloneDeep();
                peNew.Uuid = new PwUuid(true);
                pg.AddSilently(peNew);
            }
            foreach (var pgSub in Groups) pg.AddSilently(pgSub.Duplicate());
            return pg;
        }
    }

    public sealed class ObjectTouchedEventArgs : EventArgs
    {
        public ObjectTouchedEventArgs(object o, bool bModified) { Object = o; Modified = bModified; }

        public object Object { get; private set; }
        public bool Modified { get; private set; }
    }

    public sealed class StringReadEventArgs : EventArgs
    {
        public StringReadEventArgs(PwEntry pe, string strFieldName) { Entry = pe; FieldName = strFieldName; }

        public PwEntry Entry { get; private set; }
        public string FieldName { get; private set; }
    }

    public sealed class StringChangedEventArgs : EventArgs
    {
        public enum ProtectedStringChangeType { SetString, SetProtectedString, DeleteString, ReplaceAllStrings }

        public StringChangedEventArgs(PwEntry pe, string strFieldName, ProtectedStringChangeType t, ProtectedString ps)
        {
            Entry = pe;
            FieldName = strFieldName;
            ChangeType = t;
            String = ps;
        }

        public PwEntry Entry { get; private set; }
        public string FieldName { get; private set; }
        public ProtectedStringChangeType ChangeType { get; private set; }
        public ProtectedString String { get; private set; }
        public string NewValue { get; set; }
    }

    public sealed class PwObjectListChangedEventArgs : EventArgs
    {
        public enum PwObjectListChangeType { ObjectAdded, ObjectRemoved }

        public PwObjectListChangedEventArgs(PwObjectListChangeType t, object oChanged) { ChangeType = t; ObjectChanged = oChanged; }

        public PwObjectListChangeType ChangeType { get; private set; }
        public object ObjectChanged { get; private set; }
        public PwGroup Parent { get; set; }
    }

    public sealed class PwGroupChangedEventArgs : EventArgs
    {
        public enum PwGroupChangeType { Name, Icon, CustomIcon, Notes, AutoType }

        public PwGroupChangedEventArgs(PwGroup pg, PwGroupChangeType t) { Group = pg; ChangeType = t; }

        public PwGroup Group { get; private set; }
        public PwGroupChangeType ChangeType { get; private set; }
        public string OldName { get; set; }
        public string OldNotes { get; set; }
        public PwIcon OldIcon { get; set; }
        public PwUuid OldCustomIcon { get; set; }
        public string OldAutoType { get; set; }
    }
}
