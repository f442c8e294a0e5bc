/*
 * Reads and writes the plugin's client settings as an XML file under the user's application-data
 * folder, using XmlSerializer over the public fields. Load prefers the file at the new location,
 * falls back to the legacy location, and otherwise builds defaults; it also creates the new
 * directory, which Save relies on. Save always writes to the new location, so settings read from
 * the legacy file move there on the next Save.
 */
using System.IO;
using System.Xml.Serialization;
using System;
using System.Security.Cryptography;
using NLog;

namespace PasswordServerPlugin
{
    [Serializable]
    public class PasswordServerClientConfiguration
    {
        [NonSerialized]private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Legacy location, read by Load only when no file exists at the new location; nothing here
        /// ever writes to it.
        /// </summary>
        [NonSerialized, Obsolete("Use NewConfigDir instead")] private static readonly string ConfigDir = 
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\KeePass";
        [NonSerialized, Obsolete("Use NewConfigFileName instead")] private static readonly string ConfigFileName =
            ConfigDir + @"\PasswordServerClientConfiguration.xml";
        /// <summary>
        /// Directory is created by Load if missing; Save does not create it, so Load must run first
        /// on a fresh profile.
        /// </summary>
        [NonSerialized] private static readonly string NewConfigDir =
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ContosoKeePass";
        [NonSerialized] private static readonly string NewConfigFileName =
            NewConfigDir + @"\PasswordServerClientConfiguration.xml";

        /// <summary>
        /// These public fields are what XmlSerializer writes and reads as XML elements.
        /// </summary>
        public string PasswordServer;
        public string UserName;
        public bool IsOfflinePermitted;
        public string CertThumbprint;
        public string ClientCertThumbprint;
        public string TwoFactorProvider;

        private static void Serialize(string file, PasswordServerClientConfiguration c)
        {

            XmlSerializer xs = new XmlSerializer(c.GetType());
            // File.CreateText overwrites any existing file, so each Save replaces the whole
            // configuration.
            using (StreamWriter x = File.CreateText(file))
            {
                xs.Serialize(x, c);
                x.Flush();
                x.Close();
            }
        }

        private static PasswordServerClientConfiguration Deserialize(string file)
        {
            XmlSerializer x = new XmlSerializer(typeof(PasswordServerClientConfiguration));
            using (StreamReader r = File.OpenText(file))
            {
                PasswordServerClientConfiguration c = (PasswordServerClientConfiguration)x.Deserialize(r);
                r.Close();
                return c;
            }
        }

        /// <summary>
        /// Never throws for read or parse errors: any exception while reading is logged and a blank
        /// configuration is returned instead.
        /// </summary>
        public static PasswordServerClientConfiguration Load()
        {
            if (!Directory.Exists(NewConfigDir))
                Directory.CreateDirectory(NewConfigDir);
            try
            {
                PasswordServerClientConfiguration c;
                if (!File.Exists(NewConfigFileName))
                {
                    if (!File.Exists(ConfigFileName))
                    {
                        // The no-file default sets UserName and PasswordServer to empty strings,
                        // while the error path below leaves them null.
                        c = new PasswordServerClientConfiguration
                        {
                            UserName = "",
                            PasswordServer = ""
                        };
                    }
                    else
                        c = Deserialize(ConfigFileName);
                }
                else
                {
                    c = Deserialize(NewConfigFileName);
                }
                return c;
            }
            catch (Exception ex)
            {
                log.WarnException("Error loading " + NewConfigFileName, ex);
                return new PasswordServerClientConfiguration();
            }
        }

        public void Save()
        {
            // Writes only to the new path, which also migrates settings that Load read from the
            // legacy file.
            Serialize(NewConfigFileName, this);
        }
    }
}
