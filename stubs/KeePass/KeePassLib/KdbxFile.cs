// Stand-in: host program — database files: the group tree as XML, encrypted with AES under the master key.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

using KeePassLib.Collections;
using KeePassLib.Cryptography;
using KeePassLib.Interfaces;
using KeePassLib.Security;

namespace KeePassLib.Serialization
{
    /// <summary>
    /// Saves and loads a group tree as XML in a layout of this stub's own, not KDBX. Only the
    /// custom icons and the tree are kept. The encrypted form is a signature, a salt, an IV and the
    /// AES ciphertext of the XML's SHA-256 hash followed by the XML. So this stub cannot read
    /// KeePass files, and KeePass cannot read the files it writes.
    /// </summary>
    public enum KdbxFormat
    {
        Default,
        PlainXml
    }

    public sealed class IOConnectionInfo
    {
        public string Path { get; set; }

        public static IOConnectionInfo FromPath(string strPath)
        {
            return new IOConnectionInfo { Path = strPath };
        }
    }

    public sealed class KdbxFile
    {
        private static readonly byte[] Signature = Encoding.ASCII.GetBytes("KPSTUB01");
        private readonly PwDatabase m_pwDatabase;

        public KdbxFile(PwDatabase pwDataStore)
        {
            m_pwDatabase = pwDataStore;
        }

        /// <summary>
        /// Writes pgDataSource and its subtree, with the database's custom icons. Default encrypts
        /// with the database's master key; PlainXml writes the XML as it is (exports).
        /// </summary>
        public void Save(Stream sSaveTo, PwGroup pgDataSource, KdbxFormat fmt, IStatusLogger slLogger, bool bCloseStream)
        {
            var xml = new XElement("Database",
                new XElement("CustomIcons", m_pwDatabase.CustomIcons.Select(ci => new XElement("Icon",
                    new XAttribute("Uuid", ci.Uuid.ToHexString()), Convert.ToBase64String(ci.ImageDataPng)))),
                WriteGroup(pgDataSource));
            var pbXml = Encoding.UTF8.GetBytes(xml.ToString());
            if (fmt == KdbxFormat.PlainXml)
            {
                sSaveTo.Write(pbXml, 0, pbXml.Length);
            }
            else
            {
                var pbSalt = CryptoUtil.GetRandomBytes(32);
                var pbIV = CryptoUtil.GetRandomBytes(16);
                // The hash ahead of the XML is the only integrity check, whereas KDBX
                // authenticates its data in HMAC-checked blocks.
                var pbPlain = CryptoUtil.HashSha256(pbXml).Concat(pbXml).ToArray();
                byte[] pbCipher;
                using (var aes = CreateAes(pbSalt, pbIV))
                using (var t = aes.CreateEncryptor())
                {
                    pbCipher = t.TransformFinalBlock(pbPlain, 0, pbPlain.Length);
                }
                foreach (var pb in new[] { Signature, pbSalt, pbIV, pbCipher }) sSaveTo.Write(pb, 0, pb.Length);
            }
            sSaveTo.Flush();
            if (bCloseStream) sSaveTo.Close();
        }

        /// <summary>
        /// Reads a file written by Save from the stream's current position to its end. The database
        /// gets a new root group object (its tree built without list events). A wrong master key
        /// throws a CryptographicException.
        /// </summary>
        public void Load(Stream sSource, KdbxFormat fmt, IStatusLogger slLogger)
        {
            var ms = new MemoryStream();
            sSource.CopyTo(ms);
            var pbFile = ms.ToArray();
            byte[] pbXml = pbFile;
            if (fmt != KdbxFormat.PlainXml)
            {
                if (pbFile.Length < 72 || !pbFile.Take(8).SequenceEqual(Signature))
                {
                    throw new FormatException("The file is not a database file.");
                }
                byte[] pbPlain;
                try
                {
                    using (var aes = CreateAes(pbFile.Skip(8).Take(32).ToArray(), pbFile.Skip(40).Take(16).ToArray()))
                    using (var t = aes.CreateDecryptor())
                    {
                        pbPlain = t.TransformFinalBlock(pbFile, 56, pbFile.Length - 56);
                    }
                }
                catch (CryptographicException)
                {
                    pbPlain = new byte[0];
                }
                pbXml = pbPlain.Skip(32).ToArray();
                if (pbPlain.Length < 32 || !CryptoUtil.HashSha256(pbXml).SequenceEqual(pbPlain.Take(32)))
                {
                    throw new CryptographicException("The master key is invalid.");
                }
            }
            var xml = XElement.Parse(Encoding.UTF8.GetString(pbXml));
            m_pwDatabase.CustomIcons.Clear();
            foreach (var x in xml.Element("CustomIcons").Elements())
            {
                m_pwDatabase.CustomIcons.Add(new PwCustomIcon(Uuid((string)x.Attribute("Uuid")), Convert.FromBase64String(x.Value)));
            }
            // Database settings other than custom icons, such as the name or the recycle bin, are
            // neither written nor read here, whereas KDBX keeps them in its Meta element.
            m_pwDatabase.RootGroup = ReadGroup(xml.Element("Group"));
        }

        private Aes CreateAes(byte[] pbSalt, byte[] pbIV)
        {
            var aes = Aes.Create();
            // The key is one SHA-256 of the salt and the master key's 32 bytes, with no
            // key-derivation rounds, whereas KDBX runs a configurable KDF such as AES-KDF or
            // Argon2.
            aes.Key = CryptoUtil.HashSha256(pbSalt.Concat(m_pwDatabase.MasterKey.GenerateKey32()).ToArray());
            aes.IV = pbIV;
            return aes;
        }

        private static XElement WriteGroup(PwGroup pg)
        {
            return new XElement("Group", Uuid(pg.Uuid), new XAttribute("Name", pg.Name), new XAttribute("Notes", pg.Notes),
                new XAttribute("Icon", (int)pg.IconId), new XAttribute("CustomIcon", pg.CustomIconUuid.ToHexString()),
                new XAttribute("AutoType", pg.DefaultAutoTypeSequence), new XAttribute("Expanded", pg.IsExpanded),
                Times(pg.CreationTime, pg.LastModificationTime, pg.Expires, pg.ExpiryTime),
                pg.Entries.Select(WriteEntry), pg.Groups.Select(WriteGroup));
        }

        private static XElement WriteEntry(PwEntry pe)
        {
            return new XElement("Entry", Uuid(pe.Uuid), new XAttribute("Icon", (int)pe.IconId),
                new XAttribute("CustomIcon", pe.CustomIconUuid.ToHexString()),
                new XAttribute("Foreground", pe.ForegroundColor.ToArgb()), new XAttribute("Background", pe.BackgroundColor.ToArgb()),
                new XAttribute("OverrideUrl", pe.OverrideUrl), new XAttribute("Tags", string.Join("\n", pe.Tags)),
                Times(pe.CreationTime, pe.LastModificationTime, pe.Expires, pe.ExpiryTime),
                pe.Strings.Select(kvp => new XElement("String", new XAttribute("Key", kvp.Key),
                    new XAttribute("Protected", kvp.Value.IsProtected), kvp.Value.ReadString())),
                pe.Binaries.Select(kvp => new XElement("Binary", new XAttribute("Key", kvp.Key),
                    new XAttribute("Protected", kvp.Value.IsProtected), Convert.ToBase64String(kvp.Value.ReadData()))),
                pe.CustomData.Select(kvp => new XElement("Data", new XAttribute("Key", kvp.Key), kvp.Value)),
                new XElement("AutoType", new XAttribute("Enabled", pe.AutoType.Enabled), new XAttribute("Sequence", pe.AutoType.DefaultSequence),
                    pe.AutoType.Associations.Select(a => new XElement("Association", new XAttribute("Window", a.WindowName), a.Sequence))));
        }

        private static object[] Times(DateTime dtCreated, DateTime dtModified, bool bExpires, DateTime dtExpiry)
        {
            return new object[] { new XAttribute("Created", dtCreated.ToBinary()), new XAttribute("Modified", dtModified.ToBinary()),
                new XAttribute("Expires", bExpires), new XAttribute("ExpiryTime", dtExpiry.ToBinary()) };
        }

        private static XAttribute Uuid(PwUuid u) { return new XAttribute("Uuid", u.ToHexString()); }

        private static PwUuid Uuid(string strHex)
        {
            return new PwUuid(Enumerable.Range(0, 16).Select(i => byte.Parse(strHex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray());
        }

        private static DateTime Time(XElement x, string strName) { return DateTime.FromBinary((long)x.Attribute(strName)); }

        private static PwGroup ReadGroup(XElement x)
        {
            var pg = new PwGroup(false, false, (string)x.Attribute("Name"), (PwIcon)(int)x.Attribute("Icon"))
            {
                Uuid = Uuid((string)x.Attribute("Uuid")), Notes = (string)x.Attribute("Notes"),
                CustomIconUuid = Uuid((string)x.Attribute("CustomIcon")), DefaultAutoTypeSequence = (string)x.Attribute("AutoType"),
                IsExpanded = (bool)x.Attribute("Expanded"), CreationTime = Time(x, "Created"), LastModificationTime = Time(x, "Modified"),
                Expires = (bool)x.Attribute("Expires"), ExpiryTime = Time(x, "ExpiryTime")
            };
            foreach (var xe in x.Elements("Entry")) pg.AddSilently(ReadEntry(xe));
            foreach (var xg in x.Elements("Group")) pg.AddSilently(ReadGroup(xg));
            return pg;
        }

        private static PwEntry ReadEntry(XElement x)
        {
            var pe = new PwEntry(false, false)
            {
                Uuid = Uuid((string)x.Attribute("Uuid")), IconId = (PwIcon)(int)x.Attribute("Icon"),
                CustomIconUuid = Uuid((string)x.Attribute("CustomIcon")),
                ForegroundColor = ReadColor((int)x.Attribute("Foreground")), BackgroundColor = ReadColor((int)x.Attribute("Background")),
                OverrideUrl = (string)x.Attribute("OverrideUrl"), CreationTime = Time(x, "Created"),
                LastModificationTime = Time(x, "Modified"), Expires = (bool)x.Attribute("Expires"), ExpiryTime = Time(x, "ExpiryTime")
            };
            var strTags = (string)x.Attribute("Tags");
            if (strTags.Length > 0) pe.Tags.AddRange(strTags.Split('\n'));
            foreach (var xs in x.Elements("String")) pe.Strings.Set((string)xs.Attribute("Key"), new ProtectedString((bool)xs.Attribute("Protected"), xs.Value));
            foreach (var xb in x.Elements("Binary"))
            {
                pe.Binaries.Set((string)xb.Attribute("Key"), new ProtectedBinary((bool)xb.Attribute("Protected"), Convert.FromBase64String(xb.Value)));
            }
            foreach (var xd in x.Elements("Data")) pe.CustomData.Set((string)xd.Attribute("Key"), xd.Value);
            var xa = x.Element("AutoType");
            pe.AutoType.Enabled = (bool)xa.Attribute("Enabled");
            pe.AutoType.DefaultSequence = (string)xa.Attribute("Sequence");
            foreach (var xas in xa.Elements()) pe.AutoType.Add(new AutoTypeAssociation((string)xas.Attribute("Window"), xas.Value));
            return pe;
        }

        private static System.Drawing.Color ReadColor(int iArgb)
        {
            return iArgb == 0 ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb(iArgb);
        }
    }
}
