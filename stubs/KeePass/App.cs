// Stand-in: host program — configuration (with the enforced configuration file), policy, command line, texts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;

using KeePass.App.Configuration;

namespace KeePass.App.Configuration
{
    public sealed class AppConfigEx
    {
        public AceMeta Meta { get; } = new AceMeta();
        public AceApplication Application { get; } = new AceApplication();
        public AcePolicy Policy { get; } = new AcePolicy();
    }

    public sealed class AceMeta
    {
        public bool IsEnforcedConfiguration { get; set; }
    }

    public sealed class AceApplication
    {
        public AceFileOpening FileOpening { get; } = new AceFileOpening();
        public int ExpirySoonDays { get; set; } = 7;
        public string TemplateGroupId { get; set; } = "";
    }

    public sealed class AceFileOpening
    {
        public bool ShowExpiredEntries { get; set; }
        public bool ShowSoonToExpireEntries { get; set; }
    }

    public sealed class AcePolicy
    {
        public bool Export { get; set; } = true;
    }

    public static class AppConfigSerializer
    {
        /// <summary>The enforced configuration: an XML file beside the program, root element Configuration.</summary>
        public static string EnforcedConfigFile
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "KeePass.config.enforced.xml"); }
        }

        /// <summary>Reads the configuration again (defaults, then the enforced file's values) and makes it current.</summary>
        public static AppConfigEx Load()
        {
            var cfg = new AppConfigEx();
            // This stub reads only the enforced file, and only these five settings. KeePass itself
            // also merges the global and user configuration files.
            if (File.Exists(EnforcedConfigFile))
            {
                var doc = new XmlDocument();
                doc.Load(EnforcedConfigFile);
                Func<string, string> get = p => doc.SelectSingleNode("/Configuration/" + p)?.InnerText;
                cfg.Meta.IsEnforcedConfiguration = true;
                cfg.Application.TemplateGroupId = get("Application/TemplateGroupId") ?? "";
                cfg.Application.ExpirySoonDays = int.Parse(get("Application/ExpirySoonDays") ?? "7");
                cfg.Application.FileOpening.ShowExpiredEntries = bool.Parse(get("Application/FileOpening/ShowExpiredEntries") ?? "false");
                cfg.Application.FileOpening.ShowSoonToExpireEntries = bool.Parse(get("Application/FileOpening/ShowSoonToExpireEntries") ?? "false");
                cfg.Policy.Export = bool.Parse(get("Policy/Export") ?? "true");
            }
            Program.Config = cfg;
            return cfg;
        }
    }
}

namespace KeePass.App
{
    public enum AppPolicyId
    {
        Export
    }

    public static class AppPolicy
    {
        /// <summary>True when the policy allows the operation; otherwise tells the user and returns false.</summary>
        public static bool Try(AppPolicyId p)
        {
            if (p != AppPolicyId.Export || Program.Config.Policy.Export) return true;
            MessageBox.Show("This operation is disallowed by the policy (" + p + ").", "KeePass");
            return false;
        }
    }

    /// <summary>Arguments of the form -KEY:VALUE (or -KEY=VALUE); keys are not case-sensitive.</summary>
    public sealed class CommandLineArgs
    {
        private readonly Dictionary<string, string> m_d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommandLineArgs(string[] args)
        {
            foreach (var str in args ?? new string[0])
            {
                // In this stub, arguments without a leading dash are dropped. KeePass keeps a
                // plain argument as the path of the database file to open.
                if (!str.StartsWith("-")) continue;
                var strArg = str.TrimStart('-');
                var i = strArg.IndexOfAny(new[] { ':', '=' });
                m_d[i < 0 ? strArg : strArg.Substring(0, i)] = i < 0 ? "" : strArg.Substring(i + 1);
            }
        }

        public string this[string strKey]
        {
            get
            {
                string str;
                return m_d.TryGetValue(strKey, out str) ? str : null;
            }
        }
    }
}

namespace KeePass.Resources
{
    public static class KPRes
    {
        public const string NewGroup = "New Group";
        public const string DeleteGroupInfo = "Deleting a group also deletes all entries and groups in it.";
    }
}

namespace KeePass.Ecas
{
    public sealed class EcasTriggerSystem
    {
        /// <summary>Whether triggers given by the server may run.</summary>
        public bool ServerEnabled { get; set; }
    }
}
