/*
 * Drives the plug-in's offline cache through the host's own menus and forms: going offline writes
 * a cache file, an offline config and a policy file, and later sign-ins, reconnects or lost
 * connections either open that cache read-only or refuse it. Each test starts a server and host
 * with Start or SignInAndGoOffline, then clicks, types and answers message boxes in the order the
 * plug-in raises them. Every AnswerMessageBox call consumes the next box, so the sequence of steps
 * is part of what each test checks. Some tests read private plug-in members by reflection, and one
 * decodes the cache file's layout by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Serialization;
using PasswordServerPlugin;
using Xunit;

namespace PluginTests
{
    public class OfflineTests : Session
    {

        /// <summary>
        /// Looks the text up among the top-level main-menu items only, so items under the Password
        /// Server menu go through Item(ServerMenu, ...) instead.
        /// </summary>
        private void ClickItem(string text) => Post(() => Item(Main.MainMenu.Items, text).PerformClick());

        /// <summary>Disconnect/Cache..., Yes, then the offline password and its confirmation.</summary>
        private Form GoOffline(string password, string confirm = null)
        {
            ClickItem("Disconnect/Cache...");
            AnswerMessageBox(DialogResult.Yes);
            var form = WaitForm("PasswordServerWorkOfflineForm");
            SetText(form, "txtPassword", password);
            SetText(form, "txtConfirmPassword", confirm ?? password);
            Click(form, "btnWorkOffline");
            return form;
        }

        /// <summary>Types the cache password into the open-cache form and submits it.</summary>
        private void OpenCache(string password)
        {
            var form = WaitForm("PasswordServerWorkOfflineForm");
            SetText(form, "txtPassword", password);
            Click(form, "btnWorkOffline");
        }

        /// <summary>
        /// The edit callback changes the server's seed data before the host starts, which lets a
        /// test change rights or policy and still reach offline mode in one call.
        /// </summary>
        private void SignInAndGoOffline(Action<JsonNode> edit = null)
        {
            Start("alice", edit);
            GoOffline("Offline1pw");
            WaitUntil(() => ItemShown("Working Offline"), "offline mode");
        }

        /// <summary>
        /// Reaching online mode is judged only by the Working Offline item going away.
        /// </summary>
        private void Reconnect()
        {
            ClickItem("Connect...");
            SignIn("alice", "alice123", false);
            WaitUntil(() => !ItemShown("Working Offline"), "online mode");
        }

        /// <summary>
        /// Reads through Ui so the entry is fetched together with the tree it belongs to.
        /// </summary>
        private string Password(string title) => Ui(() => Entry(title).Strings.ReadSafe(PwDefs.PasswordField));

        [Test]
        public void P16_GoOfflineCachesAndShowsTheCachedTree()
        {
            // Afterwards the menu items swap, the title changes and the cached tree stays
            // readable, including attachment bytes.
            SignInAndGoOffline();

            Assert.True(ItemShown("Connect..."));
            Assert.False(ItemShown("Disconnect/Cache..."));
            Assert.Equal("Offline Mode", Ui(() => Main.Text));
            Assert.Equal("M4il-Secret", Password("Mail"));
            Assert.Equal("Mail server settings: IMAP port 993, SMTP port 587.\n", Ui(() => System.Text.Encoding.UTF8.GetString(Entry("Mail").Binaries.Get("readme.txt").ReadData())));
            Ui(() => Main.SelectGroup(Group("Web")));
            Post(() => Main.EditGroup());
            var form = WaitForm("GroupForm");
            // A read-only name box shows that groups cannot be edited while offline.
            Assert.True(Ui(() => ((TextBox)Find(form, "m_tbName")).ReadOnly));
            Click(form, "m_btnCancel");

            // The cache: expiry, config, then the database keyed by the password plus the device id.
            var deviceId = (string)typeof(PasswordServerPluginExt).GetMethod("GetUniqueDeviceId", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // Layout traced here: bytes 0 to 7 hold the expiry as a Windows file time, bytes 8 to
            // 11 hold the length n of the config block, and seeking n forward from offset 12 lands
            // on the start of the KDBX data.
            using (var fs = File.OpenRead(Path.Combine(CacheDir, "CacheFile.kdbx")))
            {
                var head = new byte[12];
                fs.Read(head, 0, 12);
                var expiry = DateTimeOffset.FromFileTime(BitConverter.ToInt64(head, 0));
                // The expiry is written seven days ahead; the 6.9-day lower bound leaves about 2.4
                // hours of slack for the time the test takes.
                Assert.InRange(expiry, DateTimeOffset.Now.AddDays(6.9), DateTimeOffset.Now.AddDays(7));
                fs.Seek(BitConverter.ToInt32(head, 8), SeekOrigin.Current);
                var db = new PwDatabase();
                db.MasterKey = new CompositeKey();
                // The master key is the offline password with the device id appended, for example
                // "Offline1pw" followed by the id string, so the password alone does not open the
                // file.
                db.MasterKey.AddUserKey(new KcpPassword("Offline1pw" + deviceId));
                new KdbxFile(db).Load(fs, KdbxFormat.Default, null);
                Assert.Equal("Db01-Root!", db.RootGroup.GetEntries(true).First(e => e.Strings.ReadSafe(PwDefs.TitleField) == "db01").Strings.ReadSafe(PwDefs.PasswordField));
            }
            Assert.True(File.Exists(Path.Combine(CacheDir, "OfflineConfig.bin")));
            // Checks that the policy is stored as JSON with the minimum length of 8, the same
            // minimum the policy test below relies on.
            Assert.Contains("\"PasswordMinLength\":8", File.ReadAllText(Path.Combine(CacheDir, "CachePolicy.txt")));
        }

        [Test]
        public void P16_CancelledViewOfflineCommentStaysOnline()
        {
            // Makes ViewOffline one of the actions that needs a usage comment, so going offline
            // stops at the comment prompt.
            Start("alice", d => d["Users"][1]["Rights"][0]["CommentActions"] = new JsonArray("ViewOffline"));
            GoOffline("Offline1pw");
            // Declining the comment must cancel the whole step: no offline mode and no cache file.
            Comment(null);
            Assert.Equal("User cannot sync passwords offline without submitting a usage comment.  Operation cancelled.", AnswerMessageBox());

            Assert.False(ItemShown("Working Offline"));
            Assert.True(ItemShown("Disconnect/Cache..."));
            Assert.False(File.Exists(Path.Combine(CacheDir, "CacheFile.kdbx")));
        }

        /// <summary>Quits and starts the host again (in this process), as the user does.</summary>
        private void Restart()
        {
            var old = Main;
            Ui(() => old.RestartApplication());
            WaitUntil(() => Main != null && Main != old, "the host to start again");
        }

        [Test]
        public void P17_WorkOfflineAtSignInOpensTheCacheReadOnly()
        {
            // Narrows one right to View only; that is why db01's password is refused later while
            // Mail's password is still served.
            SignInAndGoOffline(d => d["Users"][1]["Rights"][1]["Allow"] = new JsonArray("View"));
            StopServer();
            // The server is down, so after the restart the only way in is the login form's
            // work-offline button followed by the cache password.
            Restart();
            Click(WaitForm("PasswordServerBrowserLoginForm"), "btnWorkOffline2");
            OpenCache("Offline1pw");
            WaitForTree();

            Assert.True(ItemShown("Working Offline"));
            Assert.Equal("M4il-Secret", Password("Mail"));
            // Posted rather than run through Ui, because reading this password raises a box that
            // has to be answered at the next step.
            Post(() => Password("db01"));
            Assert.Equal("User does not have access to view or copy password, data will be invalid", AnswerMessageBox());
            Ui(() => Main.SelectEntry(Entry("Mail")));
            Post(() => Main.EditEntry());
            var form = WaitForm("PwEntryForm");
            // The entry form opens read-only, which confirms that offline data cannot be changed.
            Assert.True(Ui(() => ((TextBox)Find(form, "m_tbTitle")).ReadOnly));
            Click(form, "m_btnCancel");
        }

        [Test]
        public void P18_ConnectSignsInAgainAndReloadsTheServerTree()
        {
            SignInAndGoOffline();
            // Closing the sign-in stays offline.
            ClickItem("Connect...");
            var login = WaitForm("PasswordServerBrowserLoginForm");
            Close(WaitForm("BasicAuthPrompt"), "btnCancel");
            Ui(() => login.Close());
            WaitUntil(() => !IsOpen("PasswordServerBrowserLoginForm"), "the login form to close");
            // The form hides before its dialog returns, so wait until Connect... has put the plug-in back offline.
            WaitUntil(() => Ui(() => (bool)typeof(PasswordServerPluginExt).GetField("_offlineMode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin)), "offline mode again");
            // The admin website item is the one Password Server item still offered, and while
            // offline it answers with a refusal box.
            Post(() => Item(ServerMenu, "Go To Admin Website...").PerformClick());
            Assert.Equal("The administration website cannot be accessed while in offline mode.", AnswerMessageBox());
            Reconnect();

            Assert.True(ItemShown("Disconnect/Cache..."));
            // Back online the tree comes from the server again, so passwords are blank until
            // fetched, as at the first sign-in.
            Assert.Equal("", Ui(() => Entry("Mail").Strings.Get(PwDefs.PasswordField).ReadString()));
            Assert.NotEqual("Offline Mode", Ui(() => Main.Text));
        }

        [Test]
        public void P28_ConnectionLostOffersTheCache()
        {
            SignInAndGoOffline();
            Reconnect();
            StopServer();
            Post(() => Main.RefreshDatabase());
            // First box: the connection loss. Second box: the offer to use the cache, answered
            // Yes, which leads to the open-cache form.
            Assert.Matches("^Connection to .+ was lost\\.", AnswerMessageBox());
            Assert.StartsWith("KeePass was unable to connect to Password Server.", AnswerMessageBox(DialogResult.Yes));
            OpenCache("Offline1pw");
            WaitUntil(() => ItemShown("Working Offline"), "offline mode");
            Assert.Equal("M4il-Secret", Password("Mail"));
        }

        [Test]
        public void P28_ConnectionLostWithoutCacheQuits()
        {
            // No offline step is taken here, so no cache exists and the loss box must end the
            // host.
            Start("alice");
            StopServer();
            var main = Main;
            Post(() => Main.RefreshDatabase());
            Assert.Matches("^Connection to .+ was lost\\.", AnswerMessageBox());
            WaitUntil(() => main.IsDisposed && Main == null, "the host to quit");
        }

        [Test]
        public void P28_ConnectionLostDuringCopyPasswordWithoutCacheQuitsAfterTheErrorBox()
        {
            Start("alice");
            var pe = Entry("Mail");
            Ui(() => Main.SelectEntry(pe));
            StopServer();
            var main = Main;
            Post(() => Main.CopyPassword());
            // During a copy a second box follows the loss box, and the host only quits after both
            // are answered.
            Assert.Matches("^Connection to .+ was lost\\.", AnswerMessageBox());
            AnswerMessageBox();
            WaitUntil(() => main.IsDisposed && Main == null, "the host to quit");
        }

        [Test]
        public void OfflinePasswordPolicyCountsUtf8BytesPerClass()
        {
            // Maximum 12 bytes and variety 4 apply on top of the minimum of 8, so all of these
            // limits are checked at once.
            Start("alice", d =>
            {
                d["OfflinePasswordPolicy"]["PasswordMaxLength"] = 12;
                d["OfflinePasswordPolicy"]["PasswordMinVariety"] = 4;
            });
            // The 7-byte "Ab1!xyz" is refused for being too short, and that box is answered on the
            // first pass of the loop below.
            var form = GoOffline("Ab1!xyz");
            // Too short, too long in bytes (11 characters, 13 bytes), then lower, upper ("Ä" is none) and digit missing, and no special for the variety of four.
            foreach (var weak in new[] { "Ab1!vwxyzéé", "AB1!WXYZ", "Äb1!wxyz", "Abc!wxyz", "Ab12wxyz" })
            {
                // Each pass answers the box raised by the previous submit; the box for the last
                // weak password is answered after the loop.
                Assert.Equal("Please ensure that the password satisfies the user's password policy.", AnswerMessageBox());
                SetText(form, "txtPassword", weak);
                SetText(form, "txtConfirmPassword", weak);
                Click(form, "btnWorkOffline");
            }
            Assert.Equal("Please ensure that the password satisfies the user's password policy.", AnswerMessageBox());
            // 7 characters are 8 bytes: long enough, but the confirmation differs.
            SetText(form, "txtPassword", "Ab1!xyé");
            Click(form, "btnWorkOffline");
            Assert.Equal("Please ensure that the password and confirmation fields match.", AnswerMessageBox());
            SetText(form, "txtConfirmPassword", "Ab1!xyé");
            Click(form, "btnWorkOffline");
            WaitUntil(() => ItemShown("Working Offline"), "offline mode");
        }

        [Test]
        public void CachedUserDataMustMatchPasswordAndServer()
        {
            SignInAndGoOffline();
            Reconnect();
            StopServer();
            // Two ways to miss: a wrong password on the right server, and the right password with
            // the same server written under another host name; the cache is tied to both values
            // exactly.
            foreach (var (password, server) in new[] { ("Offline1px", ServerUrl), ("Offline1pw", ServerUrl.Replace("127.0.0.1", "localhost")) })
            {
                // Each pass raises the connection-loss box, then the cache offer, answered Yes,
                // then the open-cache form with its server field.
                Post(() => Main.RefreshDatabase());
                AnswerMessageBox();
                AnswerMessageBox(DialogResult.Yes);
                var form = WaitForm("PasswordServerWorkOfflineForm");
                SetText(form, "txtServer", server);
                OpenCache(password);
                Assert.Equal("User alice cannot login offline:\nCould not open cache.  Please make sure your username and password are correct.", AnswerMessageBox());
            }
            Assert.False(ItemShown("Working Offline"));
        }

        [Test]
        public void ExpiredCacheIsRefusedAndCleared()
        {
            // A negative expiry makes the cache already expired when it is written, so the first
            // open refuses it and deletes both files.
            Start("alice", d => d["OfflineExpiryDays"] = -1);
            GoOffline("Offline1pw");
            Assert.Equal("User alice cannot login offline:\nThe offline backup is expired and cannot be opened\nOffline data will be removed", AnswerMessageBox());
            Assert.False(File.Exists(Path.Combine(CacheDir, "CacheFile.kdbx")) || File.Exists(Path.Combine(CacheDir, "OfflineConfig.bin")));
        }

        [Test]
        public void P17_MissingCacheAtSignInIsRefused()
        {
            SignInAndGoOffline();
            StopServer();
            Restart();
            var login = WaitForm("PasswordServerBrowserLoginForm");
            // The cache is deleted after the login form is up, so the check happens when the
            // button is clicked and not at startup.
            File.Delete(Path.Combine(CacheDir, "CacheFile.kdbx"));
            Click(login, "btnWorkOffline2");
            Assert.Equal("Could not find cache. Please connect to the server and cache your data.", AnswerMessageBox());
            // The refusal brings up a new login form instance, so the test waits for one that is
            // not the old reference.
            WaitUntil(() => WaitForm("PasswordServerBrowserLoginForm") != login, "the login form again");
        }

        [Test]
        public void P17_CacheWithAnotherEnforcedConfigurationRestartsTheHost()
        {
            const string enforced = "<Configuration><Policy><Export>false</Export></Policy></Configuration>";
            // The server hands out an enforced client configuration that the cache stores
            // alongside the user's data.
            StartServer(d => d["ClientConfigs"]["KeePass"]["ConfigXml"] = enforced);
            StartHost();
            SignIn("alice", "alice123");
            AnswerMessageBox();
            SignIn("alice", "alice123", false);
            WaitForTree();
            GoOffline("Offline1pw");
            WaitUntil(() => ItemShown("Working Offline"), "offline mode");
            // The host's enforced config file is overwritten with an empty configuration before
            // restarting, so it no longer matches the cached one.
            var config = KeePass.App.Configuration.AppConfigSerializer.EnforcedConfigFile;
            File.WriteAllText(config, "<Configuration />");
            StopServer();
            Restart();
            Click(WaitForm("PasswordServerBrowserLoginForm"), "btnWorkOffline2");
            OpenCache("Offline1pw");
            var main = Main;
            Assert.Equal("Config file is invalid, keepass will restart with a valid config file", AnswerMessageBox());
            WaitUntil(() => Main != null && Main != main, "the host to restart");
            // After the host restarts, the enforced file holds the cached XML again, written back
            // verbatim.
            Assert.Equal(enforced, File.ReadAllText(config));
        }
    }
}
