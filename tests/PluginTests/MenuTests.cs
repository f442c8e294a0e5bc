using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PassMan.Client;
using PassMan.Client.ServiceModels;
using Xunit;

namespace PluginTests
{
    /// <summary>P13-P15, P19-P22: the plug-in's menus, toolbar buttons and search.</summary>
    public class MenuTests : Session
    {
        private static readonly Guid Web = new Guid("f0000000-0000-0000-0000-000000000001");
        private static readonly Guid Mail = new Guid("e0000000-0000-0000-0000-000000000001");
        private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Starts the server and the host and signs the user in.</summary>
        private void Start(string user)
        {
            StartServer();
            StartHost();
            SignIn(user, user + "123");
            WaitForTree();
        }

        /// <summary>A client of the server's API of its own, signed in as the browser would.</summary>
        private PassManClient Api(string user, string password)
        {
            var client = new PassManClient("{00000000-0000-0000-0000-000000000000}", "T1", "Test", "kp4pps://callback", () => false) { ServerUrl = ServerUrl };
            var verifier = Guid.NewGuid().ToString("N");
            var challenge = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(verifier)));
            var request = (HttpWebRequest)WebRequest.Create(client.GetAuthorizeUrl(challenge, "s"));
            request.AllowAutoRedirect = false;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            using (var response = (HttpWebResponse)request.GetResponse())
                client.GetAccessToken(Uri.UnescapeDataString(Regex.Match(response.Headers["Location"], "code=([^&]*)").Groups[1].Value), verifier);
            return client;
        }

        private ToolStripItem Item(ToolStripItemCollection items, string text) => items.Cast<ToolStripItem>().First(i => i.Text == text);

        private ToolStripItem ServerItem(string text) => Ui(() => Item(((ToolStripMenuItem)Item(Main.MainMenu.Items, "Password Server")).DropDownItems, text));

        private ToolStripItem Tool(string text) => Ui(() => Item(((ToolStrip)Find(Main, "m_toolMain")).Items, text));

        /// <summary>Opens the entry (or group) context menu as a right click does and returns its items.</summary>
        private ToolStripItemCollection OpenMenu(bool entry)
        {
            return Ui(() =>
            {
                var menu = entry ? Main.EntryContextMenu : Main.GroupContextMenu;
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
            Post(() => Item(items, text).PerformClick());
        }

        /// <summary>Clicks OK on the open message box (Mono's OK button carries no DialogResult) and returns its text.</summary>
        private string Ok()
        {
            var text = WaitMessageBox();
            var box = WaitForm("MessageBoxForm");
            Post(() => ((Button[])box.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box)).First(b => b?.Text == "OK").PerformClick());
            WaitUntil(() => Ui(() => box.IsDisposed || !box.Visible), "the message box to close");
            return text;
        }

        private string[] Listed() => Ui(() => ((ListView)Find(Main, "m_lvEntries")).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());

        [Test]
        public void P13_FavouritesToggleOnTheServerAndTheToolbarListsThem()
        {
            Start("alice");
            Assert.True(Ui(() => Tool("Favourites").Visible));
            Post(() => Tool("Favourites").PerformClick());
            WaitUntil(() => Listed().SequenceEqual(new[] { "Mail" }), "the favourites list");

            var api = Api("alice", "alice123");
            ContextClick("Book shop", "Add To Favourites");
            WaitUntil(() => api.GetUserFavourites().Count == 2, "Book shop among the server's favourites");
            // The item is found by its text, so the text has followed.
            ContextClick("Book shop", "Remove From Favourites");
            WaitUntil(() => api.GetUserFavourites().Select(c => c.Name).SequenceEqual(new[] { "Mail" }), "Book shop to leave the favourites");
        }

        [Test]
        public void P14_SearchAddsEntriesTheServerFindsToTheirFolders()
        {
            Start("alice");
            var api = Api("admin", "admin123");
            api.AddCredential(new SCredential { Name = "Router", Username = "netadmin", Password = "R0uter-Pw", GroupId = Web });
            Ui(() => Main.QuickSearch("netadmin"));
            Assert.Equal("Web", Ui(() => Entry("Router").ParentGroup.Name));
            Assert.Equal(new[] { "Router" }, Listed());
            // The fetched entry is not sent back to the server as a new one.
            Assert.Single(api.Search(new SearchArguments { Search = "netadmin" }).Credentials);
        }

        [Test]
        public void P15_RefreshReloadsTheTreeAndOffersTheCache()
        {
            Start("alice");
            Api("admin", "admin123").AddCredential(new SCredential { Name = "Router", Password = "R0uter-Pw", GroupId = Web });
            Ui(() => Main.RefreshDatabase());
            Assert.Equal("Web", Ui(() => Entry("Router").ParentGroup.Name));
            Assert.True(Ui(() => Item(Main.MainMenu.Items, "Disconnect/Cache...").Available));
        }

        [Test]
        public void P19_ClearOfflineCacheDeletesTheFilesAndHidesTheItem()
        {
            var files = new[] { "PleasantKeePass/CacheFile.kdbx", "PleasantKeePass/OfflineConfig.bin", "keepass/CacheFile.kdbx", "keepass/OfflineConfig.bin" }
                .Select(f => Path.Combine(AppData, f)).ToList();
            foreach (var f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, "cache");
            }
            Start("alice");
            var item = ServerItem("Clear Offline Cache");
            Assert.True(Ui(() => item.Available));
            Ui(() => item.PerformClick());
            Assert.DoesNotContain(files, File.Exists);
            Assert.False(Ui(() => item.Available));
        }

        [Test]
        public void P20_AboutServerShowsTheVersionsAndPingAndWritesServerInfo()
        {
            Start("alice");
            Post(() => ServerItem("About Server").PerformClick());
            var text = Ok();
            Assert.Matches(@"^Net Version: \S.*\nServer Version: 7\.11\.0\nOS Version: \S.*\nPing: \d+$", text);
            var saved = File.ReadAllText(Path.Combine(AppData, "PleasantKeePass", "ServerInfo.txt"));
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
            Assert.Equal("Password changed successfully.", Ok());
            Assert.NotNull(Api("alice", "N3w-Secret").GetAccountInfo());
        }

        [Test]
        public void P22_CopyLinkPutsTheWebClientAddressOnTheClipboard()
        {
            Start("alice");
            ContextClick("Mail", "Copy Link to Entry");
            WaitUntil(() => Ui(() => Clipboard.GetText()) == ServerUrl + "WebClient/Main?itemId=" + Mail, "the entry link on the clipboard");
            Ui(() => Main.SelectGroup(Group("Web")));
            ContextClick(null, "Copy Link to Group");
            WaitUntil(() => Ui(() => Clipboard.GetText()) == ServerUrl + "WebClient/Main?itemId=" + Web, "the group link on the clipboard");
        }

        [Test]
        public void WithoutOfflineRightOrFavouritesTheirButtonsStayHidden()
        {
            Start("bob");
            Assert.False(Ui(() => Item(Main.MainMenu.Items, "Disconnect/Cache...").Available));
            Assert.False(Ui(() => Tool("Favourites").Available));
            var config = File.ReadAllText(Directory.GetFiles(AppData, "PasswordServerClientConfiguration.xml", SearchOption.AllDirectories).Single());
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
            Assert.Equal("The new password and its confirmation do not match.", Ok());
            Assert.True(IsOpen("ChangePasswordForm"));
            SetText(form, "ConfirmPasswordText", "N3w-Secret");
            Click(form, "OkButton");
            Assert.Equal("The old password is incorrect.", Ok());
            Assert.NotNull(Api("alice", "alice123").GetAccountInfo());
        }
    }
}
