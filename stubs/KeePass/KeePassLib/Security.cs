// Stand-in: host program — protected values, master keys, hashing and small library helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using KeePassLib.Cryptography;
using KeePassLib.Security;

namespace KeePassLib.Security
{
    public sealed class ProtectedString
    {
        public static readonly ProtectedString Empty = new ProtectedString();

        /// <summary>
        /// Holds the plain text even when IsProtected is true, unlike KeePass, which keeps
        /// protected values encrypted in memory.
        /// </summary>
        private string m_str;

        public ProtectedString() : this(false, "") { }

        public ProtectedString(bool bEnableProtection, string strValue)
        {
            IsProtected = bEnableProtection;
            m_str = strValue ?? "";
        }

        public ProtectedString(bool bEnableProtection, byte[] pbUtf8) : this(bEnableProtection, Encoding.UTF8.GetString(pbUtf8)) { }

        // The entry and field this string is stored under; SetString reports its change there.
        internal PwEntry Owner { get; set; }
        internal string FieldName { get; set; }

        public bool IsProtected { get; private set; }

        public string ReadString() { return m_str; }

        public byte[] ReadUtf8() { return Encoding.UTF8.GetBytes(m_str); }

        /// <summary>Changes the stored value and raises PwEntry.StringChanged (SetString) for its entry.</summary>
        public void SetString(string strNewValue)
        {
            m_str = strNewValue ?? "";
            if (Owner != null)
            {
                PwEntry.RaiseStringChanged(new StringChangedEventArgs(Owner, FieldName,
                    StringChangedEventArgs.ProtectedStringChangeType.SetString, this) { NewValue = m_str });
            }
        }
    }

    public sealed class ProtectedBinary
    {
        private readonly byte[] m_pbData;

        public ProtectedBinary(bool bEnableProtection, byte[] pbData)
        {
            IsProtected = bEnableProtection;
            m_pbData = (byte[])(pbData ?? new byte[0]).Clone();
        }

        public bool IsProtected { get; private set; }

        public byte[] ReadData() { return (byte[])m_pbData.Clone(); }
    }
}

namespace KeePassLib.Keys
{
    public interface IUserKey
    {
        ProtectedBinary KeyData { get; }
    }

    public sealed class KcpPassword : IUserKey
    {
        public KcpPassword(byte[] pbPasswordUtf8)
        {
            KeyData = new ProtectedBinary(true, CryptoUtil.HashSha256(pbPasswordUtf8));
        }

        public KcpPassword(string strPassword) : this(Encoding.UTF8.GetBytes(strPassword ?? "")) { }

        public ProtectedBinary KeyData { get; private set; }
    }

    public sealed class CompositeKey
    {
        private readonly List<IUserKey> m_l = new List<IUserKey>();

        public IEnumerable<IUserKey> UserKeys { get { return m_l.ToArray(); } }

        public void AddUserKey(IUserKey k) { m_l.Add(k); }

        public bool RemoveUserKey(IUserKey k) { return m_l.Remove(k); }

        /// <summary>SHA-256 of the user keys' data, in order.</summary>
        public byte[] GenerateKey32()
        {
            // Only hashes the concatenated key data; KeePass's GenerateKey32 takes KDF parameters
            // and also runs the key derivation.
            return CryptoUtil.HashSha256(m_l.SelectMany(k => k.KeyData.ReadData()).ToArray());
        }
    }
}

namespace KeePassLib.Cryptography
{
    public static class CryptoUtil
    {
        public static byte[] HashSha256(byte[] pbData)
        {
            using (var h = SHA256.Create()) return h.ComputeHash(pbData);
        }

        public static byte[] GetRandomBytes(int cb)
        {
            var pb = new byte[cb];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(pb);
            return pb;
        }
    }
}

namespace KeePassLib.Interfaces
{
    public interface IStructureItem
    {
        PwUuid Uuid { get; set; }
        PwGroup ParentGroup { get; }
    }

    public interface IStatusLogger
    {
    }
}

namespace KeePassLib.Utility
{
    public static class MessageService
    {
        public static readonly string NewParagraph = Environment.NewLine + Environment.NewLine;
    }
}
