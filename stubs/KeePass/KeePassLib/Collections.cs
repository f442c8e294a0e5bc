// Stand-in: host program — the collections of the database model; a group's lists raise its list-changed events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using KeePassLib.Security;

namespace KeePassLib.Collections
{
    /// <summary>
    /// Sorted dictionaries and lists hold a group's children and an entry's fields; owner-bound
    /// lists and string dictionaries report changes through static PwGroup and PwEntry raisers.
    /// </summary>
    public sealed class PwObjectList<T> : IEnumerable<T> where T : class
    {
        private readonly List<T> m_l = new List<T>();
        private readonly PwGroup m_pgOwner;

        /// <summary>A plain list; it raises no events.</summary>
        public PwObjectList() { }

        internal PwObjectList(PwGroup pgOwner) { m_pgOwner = pgOwner; }

        public uint UCount { get { return (uint)m_l.Count; } }

        public void Add(T t)
        {
            // Null is stored here without a check, whereas KeePassLib's PwObjectList.Add throws
            // ArgumentNullException.
            m_l.Add(t);
            Raise(PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectAdded, t);
        }

        // Adds without an event: for trees built apart from any database (copies, loaded files).
        internal void AddSilently(T t) { m_l.Add(t); }

        /// <summary>Removes the item; an entry or group keeps its parent reference.</summary>
        public bool Remove(T t)
        {
            if (!m_l.Remove(t)) return false;
            Raise(PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectRemoved, t);
            return true;
        }

        /// <summary>Empties the list without raising events.</summary>
        public void Clear() { m_l.Clear(); }

        public bool Contains(T t) { return m_l.Contains(t); }

        public void Sort(Comparison<T> fnCompare) { m_l.Sort(fnCompare); }

        private void Raise(PwObjectListChangedEventArgs.PwObjectListChangeType t, T o)
        {
            if (m_pgOwner != null)
            {
                PwGroup.RaiseListChanged(m_pgOwner, new PwObjectListChangedEventArgs(t, o) { Parent = m_pgOwner });
            }
        }

        /// <summary>
        /// This stub enumerates a copy, so the list may change during a loop; KeePassLib's list
        /// enumerates its items directly.
        /// </summary>
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)m_l.ToArray()).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class ProtectedStringDictionary : IEnumerable<KeyValuePair<string, ProtectedString>>
    {
        private readonly SortedDictionary<string, ProtectedString> m_d = new SortedDictionary<string, ProtectedString>();
        private readonly PwEntry m_peOwner;

        internal ProtectedStringDictionary(PwEntry peOwner) { m_peOwner = peOwner; }

        public bool Exists(string strName) { return m_d.ContainsKey(strName); }

        public ProtectedString Get(string strName)
        {
            ProtectedString ps;
            return m_d.TryGetValue(strName, out ps) ? ps : null;
        }

        /// <summary>The stored string, or a new empty one (not stored) when there is none.</summary>
        public ProtectedString GetSafe(string strName) { return Get(strName) ?? new ProtectedString(); }

        /// <summary>Raises PwEntry.StringRead first, so a handler may change the value that is returned.</summary>
        public string ReadSafe(string strName)
        {
            if (m_peOwner != null) PwEntry.RaiseStringRead(new StringReadEventArgs(m_peOwner, strName));
            var ps = Get(strName);
            return ps != null ? ps.ReadString() : "";
        }

        public void Set(string strName, ProtectedString psNewValue)
        {
            if (psNewValue == null) throw new ArgumentNullException("psNewValue");
            Detach(Get(strName));
            psNewValue.Owner = m_peOwner;
            psNewValue.FieldName = strName;
            m_d[strName] = psNewValue;
            Raise(strName, StringChangedEventArgs.ProtectedStringChangeType.SetProtectedString, psNewValue);
        }

        public bool Remove(string strName)
        {
            var ps = Get(strName);
            if (ps == null) return false;
            Detach(ps);
            m_d.Remove(strName);
            Raise(strName, StringChangedEventArgs.ProtectedStringChangeType.DeleteString, ps);
            return true;
        }

        private static void Detach(ProtectedString ps)
        {
            if (ps != null) ps.Owner = null;
        }

        private void Raise(string strName, StringChangedEventArgs.ProtectedStringChangeType t, ProtectedString ps)
        {
            if (m_peOwner != null) PwEntry.RaiseStringChanged(new StringChangedEventArgs(m_peOwner, strName, t, ps));
        }

        public IEnumerator<KeyValuePair<string, ProtectedString>> GetEnumerator() { return m_d.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class ProtectedBinaryDictionary : IEnumerable<KeyValuePair<string, ProtectedBinary>>
    {
        private readonly SortedDictionary<string, ProtectedBinary> m_d = new SortedDictionary<string, ProtectedBinary>();

        public ProtectedBinary Get(string strName)
        {
            ProtectedBinary pb;
            return m_d.TryGetValue(strName, out pb) ? pb : null;
        }

        /// <summary>
        /// A null value is stored in this stub, whereas KeePassLib's ProtectedBinaryDictionary.Set
        /// throws ArgumentNullException.
        /// </summary>
        public void Set(string strName, ProtectedBinary pbNewValue) { m_d[strName] = pbNewValue; }

        public bool Remove(string strName) { return m_d.Remove(strName); }

        public void Clear() { m_d.Clear(); }

        public IEnumerator<KeyValuePair<string, ProtectedBinary>> GetEnumerator() { return m_d.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class StringDictionaryEx : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly SortedDictionary<string, string> m_d = new SortedDictionary<string, string>();

        /// <summary>
        /// A null value is stored in this stub, whereas KeePassLib's StringDictionaryEx.Set throws
        /// ArgumentNullException.
        /// </summary>
        public void Set(string strKey, string strValue) { m_d[strKey] = strValue; }

        public string Get(string strKey)
        {
            string str;
            return m_d.TryGetValue(strKey, out str) ? str : null;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return m_d.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class AutoTypeAssociation
    {
        public AutoTypeAssociation(string strWindow, string strSeq)
        {
            // Null arguments become empty strings in this stub, whereas KeePassLib's constructor
            // throws ArgumentNullException.
            WindowName = strWindow ?? "";
            Sequence = strSeq ?? "";
        }

        public string WindowName { get; private set; }
        public string Sequence { get; private set; }
    }

    public sealed class AutoTypeConfig
    {
        private readonly List<AutoTypeAssociation> m_l = new List<AutoTypeAssociation>();

        public AutoTypeConfig()
        {
            Enabled = true;
            DefaultSequence = "";
        }

        public bool Enabled { get; set; }
        public string DefaultSequence { get; set; }
        public IEnumerable<AutoTypeAssociation> Associations { get { return m_l.ToArray(); } }

        public void Add(AutoTypeAssociation a) { m_l.Add(a); }

        /// <summary>Back to the defaults: enabled, no default sequence, no associations.</summary>
        public void Clear()
        {
            Enabled = true;
            DefaultSequence = "";
            m_l.Clear();
        }
    }
}
