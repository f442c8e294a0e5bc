/*
 * Checks the plug-in's server menu, toolbar buttons, context menus and quick search against the
 * PassMan server through the KeePass main window. Items are found by their displayed text, so a
 * changed label breaks the lookup; context menus are opened on the UI thread as a right click
 * would, and clicks that show dialogs are posted so the test can answer them. Each test reads the
 * effect back from the server through an API client, from the clipboard, from the entry list or
 * from files in the cache folders.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PassMan.Client.ServiceModels;
using Xunit;

namespace PluginTests
{
    /// <summary>P13-P15, P19-P22: the plug-in's menus, toolbar buttons and search.</summary>
    public class MenuTests : Session
    {
        private ToolStripItem ServerItem(string text) => Ui(() => Item(ServerMenu, text));

        /// <summary>
        /// The toolbar is found by its control name m_toolMain.
        /// </summary>
        private ToolStripItem Tool(string text) => Ui(() => Item(((ToolStrip)Find(Main, "m_toolMain")).Items, text));

        /// <summary>Opens the entry (or group) context menu as a right click does and returns its items.</summary>
        private ToolStripItemCollection OpenMenu(bool entry)
        {
            return Ui(() =>
            {
                var menu = entry ? Main.EntryContextMenu : Main.GroupContextMenu;
                // Shown at point (5, 5) on the list or tree, so whatever the menu does on opening
                // runs before its items are read.
                menu.Show(Find(Main, entry ? "m_lvEntries" : "m_tvGroups"), new Point(5, 5));
                return menu.Items;
            });
        }

        /// <summary>Right-clicks the entry (or, for null, the selected group) and clicks the item.</summary>
        private void ContextClick(string title, string text)
        {
            if (title != null)
                Ui(() => Main.SelectEntry(Entry(title)));
            var items = OpenMenu(title != null);
            // Posted because the click may show dialogs; the item is taken from the collection
            // captured when the menu opened.
            Post(() => Item(items, text).PerformClick());
        }

        /// <summary>
        /// The texts of the rows shown in the entry list, in list order.
        /// </summary>
        private string[] Listed() => Ui(() => ((ListView)Find(Main, "m_lvEntries")).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());

        [Test]
        public void P13_FavouritesToggleOnTheServerAndTheToolbarListsThem()
        {
            Start("alice");
            Assert.True(Ui(() => Tool("Favourites").Visible));
            Post(() => Tool("Favourites").PerformClick());
            // Polled because the toolbar click was posted.
            WaitUntil(() => Listed().SequenceEqual(new[] { "Mail" }), "the favourites list");

            var api = Api("alice");
            ContextClick("Book shop", "Add To Favourites");
            // Two favourites means Mail plus Book shop.
            WaitUntil(() => api.GetUserFavourites().Count == 2, "Book shop among the server's favourites");
            // The item is found by its text, so the text has followed.
            ContextClick("Book shop", "Remove From Favourites");
            WaitUntil(() => api.GetUserFavourites().Select(c => c.Name).SequenceEqual(new[] { "Mail" }), "Book shop to leave the favourites");
        }

        [Test]
        public void P14_SearchAddsEntriesTheServerFindsToTheirFolders()
        {
            Start("alice");
            var api = Api("admin");
            api.AddCredential(new SCredential { Name = "Router", Username = "netadmin", Password = "R0uter-Pw", GroupId = Web });
            Ui(() => Main.QuickSearch("netadmin"));
            Assert.Equal("Web", Ui(() => Entry("Router").ParentGroup.Name));
            // The list shows only the search hit.
            Assert.Equal(new[] { "Router" }, Listed());
            // The fetched entry is not sent back to the server as a new one.
            Assert.Single(api.Search(new SearchArguments { Search = "netadmin" }).Credentials);
        }

        [Test]
        public void P15_RefreshReloadsTheTreeAndOffersTheCache()
        {
            Start("alice");
            Api("admin").AddCredential(new SCredential { Name = "Router", Password = "R0uter-Pw", GroupId = Web });
            Ui(() => Main.RefreshDatabase());
            Assert.Equal("Web", Ui(() => Entry("Router").ParentGroup.Name));
            // The cache item is shown once the tree has loaded for a user with the offline right.
            Assert.True(ItemShown("Disconnect/Cache..."));

            // A server that no longer knows the token is told, not taken as an empty answer.
            StopServer();
            // A new server on the same port knows nothing of the session's token, so the refresh
            // is refused.
            StartServer(port: new System.Uri(ServerUrl).Port);
            Post(() => Main.RefreshDatabase());
            Assert.Equal("The access token is missing, expired or unknown.", AnswerMessageBox());
        }

        [Test]
        public void P19_ClearOfflineCacheDeletesTheFilesAndHidesTheItem()
        {
            // Cache files in both folders are written before Start, so the item is available once
            // the session starts.
            var files = new[] { Path.Combine(CacheDir, "CacheFile.kdbx"), Path.Combine(CacheDir, "OfflineConfig.bin"),
                Path.Combine(AppData, "keepass/CacheFile.kdbx"), Path.Combine(AppData, "keepass/OfflineConfig.bin") }.ToList();
            foreach (var f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, "cache");
            }
            Start("alice");
            var item = ServerItem("Clear Offline Cache");
            Assert.True(Ui(() => item.Available));
            Ui(() => item.PerformClick());
            // None of the four files is left.
            Assert.DoesNotContain(files, File.Exists);
            Assert.False(Ui(() => item.Available));
        }

        [Test]
        public void P20_AboutServerShowsTheVersionsAndPingAndWritesServerInfo()
        {
            Start("alice");
            Post(() => ServerItem("About Server").PerformClick());
            var text = AnswerMessageBox();
            // Four lines: runtime version, server version 7.11.0, OS version and a ping in digits,
            // with nothing after the ping.
            Assert.Matches(@"^Net Version: \S.*\nServer Version: 7\.11\.0\nOS Version: \S.*\nPing: \d+$", text);
            var saved = File.ReadAllText(Path.Combine(CacheDir, "ServerInfo.txt"));
            // ServerInfo.txt holds the server version and further lines, with DNS information and
            // the ping at the end.
            Assert.Matches(@"Server Version: 7\.11\.0\n(.|\n)*DNS Information: \S+\nPing: \d+$", saved);
        }

        [Test]
        public void P21_ChangePasswordReachesTheServer()
        {
            Start("alice");
            Post(() => ServerItem("Change Password...").PerformClick());
            var form = WaitForm("ChangePasswordForm");
            SetText(form, "OldPasswordText", "alice123");
            SetText(form, "NewPasswordText", "N3w-Secret");
            SetText(form, "ConfirmPasswordText", "N3w-Secret");
            Click(form, "OkButton");
            Assert.Equal("Password changed successfully.", AnswerMessageBox());
            // Logging in with the new password works.
            Assert.NotNull(Api("alice", "N3w-Secret").GetAccountInfo());
        }

        [Test]
        public void P22_CopyLinkPutsTheWebClientAddressOnTheClipboard()
        {
            Start("alice");
            ContextClick("Mail", "Copy Link to Entry");
            // The link is the server URL plus WebClient/Main?itemId= and the entry's id.
            WaitUntil(() => Ui(() => Clipboard.GetText()) == ServerUrl + "WebClient/Main?itemId=" + Mail, "the entry link on the clipboard");
            Ui(() => Main.SelectGroup(Group("Web")));
            ContextClick(null, "Copy Link to Group");
            WaitUntil(() => Ui(() => Clipboard.GetText()) == ServerUrl + "WebClient/Main?itemId=" + Web, "the group link on the clipboard");
        }

        [Test]
        public void WithoutOfflineRightOrFavouritesTheirButtonsStayHidden()
        {
            Start("bob");
            Assert.False(ItemShown("Disconnect/Cache..."));
            Assert.False(Ui(() => Tool("Favourites").Available));
            var config = ClientConfig();
            // The client config records that offline use is not permitted, matching the hidden
            // cache item.
            Assert.Contains("<IsOfflinePermitted>false</IsOfflinePermitted>", config);
        }

        [Test]
        public void ChangePasswordRefusesAMismatchAndAWrongOldPassword()
        {
            Start("alice");
            Post(() => ServerItem("Change Password...").PerformClick());
            var form = WaitForm("ChangePasswordForm");
            SetText(form, "OldPasswordText", "wrong");
            SetText(form, "NewPasswordText", "N3w-Secret");
            SetText(form, "ConfirmPasswordText", "N3w-Other");
            Click(form, "OkButton");
            // A mismatch is caught first and the form stays open for a retry.
            Assert.Equal("The new password and its confirmation do not match.", AnswerMessageBox());
            Assert.True(IsOpen("ChangePasswordForm"));
            SetText(form, "ConfirmPasswordText", "N3w-Secret");
            Click(form, "OkButton");
            Assert.Equal("The old password is incorrect.", AnswerMessageBox());
            // The old password still works, so nothing was changed.
            Assert.NotNull(Api("alice", "alice123").GetAccountInfo());
        }
    }
}
