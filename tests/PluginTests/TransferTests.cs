/*
 * Tests moving data between the host and the server: imports built as plain XML files, export,
 * attachment viewing, lock and unlock, and custom icons. Imported names with slashes or empty
 * names are listed in a validation form; with OK they are rewritten and created on the server,
 * while a cancel, a refusal or an oversized attachment leaves the server unchanged. Results are
 * checked through an admin API client, and Names flattens a server folder into one comparable
 * string. Lock and unlock are judged by the Password Server items shown and by the length of the
 * client's private tokens.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using KeePassLib;
using PassMan.Client.ServiceModels;
using PassMan.Client;
using Xunit;

namespace PluginTests
{
    /// <summary>P23-P27: import, export, attachments, lock and unlock, custom icons.</summary>
    public class TransferTests : Session
    {
        /// <summary>
        /// Attributes every group and entry element shares, with zero values, so G and E differ
        /// only in their own fields.
        /// </summary>
        private const string Common = " Icon='0' CustomIcon='00000000000000000000000000000000' Created='0' Modified='0' Expires='false' ExpiryTime='0'";

        /// <summary>
        /// Each call draws a new Guid, so two groups with the same name still get distinct Uuids.
        /// </summary>
        private static string G(string name, params string[] items) =>
            "<Group Uuid='" + Guid.NewGuid().ToString("N") + "' Name='" + name + "' Notes='' AutoType='' Expanded='false'" + Common + ">" + string.Concat(items) + "</Group>";

        /// <summary>
        /// The attachment is stored as the base64 of its UTF-8 bytes under the fixed key a.txt.
        /// </summary>
        private static string E(string title, string attachment = null) =>
            "<Entry Uuid='" + Guid.NewGuid().ToString("N") + "' Foreground='0' Background='0' OverrideUrl='' Tags=''" + Common + "><String Key='Title' Protected='false'>" + title +
            "</String>" + (attachment == null ? "" : "<Binary Key='a.txt' Protected='false'>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(attachment)) + "</Binary>") +
            "<AutoType Enabled='true' Sequence=''/></Entry>";

        /// <summary>Writes a plain XML database file (the host's import and export format) holding the root's items.</summary>
        private static string ImportFile(params string[] items)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            // Items passed in end up inside a group named Root, so the import lists paths such as
            // Root/Web/x/y once it is placed under Web.
            File.WriteAllText(path, "<Database><CustomIcons/>" + G("Root", items) + "</Database>");
            return path;
        }

        /// <summary>The folder's entries, then its subfolders with their entries, as the server holds them.</summary>
        private string Names(PassManClient server, Guid folder)
        {
            var g = server.GetCredentialGroup(folder);
            // Format: direct credentials, then each child as Name(its credentials), all
            // comma-joined, for example "Mail,Shops(Book shop)". Deeper levels are left out.
            return string.Join(",", g.Credentials.Select(e => e.Name).Concat(g.Children.Select(c => c.Name + "(" + string.Join(",", c.Credentials.Select(e => e.Name)) + ")")));
        }

        /// <summary>The items of the Password Server menu that are shown.</summary>
        private string[] ShownItems => Ui(() => ServerMenu.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text).ToArray());

        [Test]
        public void P23_ImportListsBadNamesFixesThemOnOkAndCreatesEverythingOnTheServer()
        {
            Start();
            Ui(() => Main.SelectGroup(Group("Web")));
            // Three bad names: an entry with a slash, a group with a slash, and an unnamed group
            // that holds a named one.
            var file = ImportFile(E("x/y", "note"), G("A/B", E("In A")), G("", G("Sub", E("Deep"))));
            Post(() => Main.ImportFile(file));
            var form = WaitForm("ImportValidationErrorForm");
            Assert.Equal(new[] { "Root/Web/x/y", "Root/Web/A/B", "Root/Web/" },
                Ui(() => ((ListView)Find(form, "ErrorsListView")).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray()));
            Close(form, "OkButton");

            var server = Api("admin");
            // After OK, slashes become backslashes, the empty name becomes <Unnamed>, and the
            // unnamed group's own child stays out of this flat string and is checked below.
            Assert.Equal("Mail,x\\y,Shops(Book shop),A\\B(In A),<Unnamed>()", Names(server, Web));
            var unnamed = server.GetCredentialGroup(Web).Children.Single(c => c.Name == "<Unnamed>");
            Assert.Equal("Deep", unnamed.Children.Single(c => c.Name == "Sub").Credentials.Single().Name);
            var xy = server.GetCredentialGroup(Web).Credentials.Single(e => e.Name == "x\\y");
            Assert.Equal("note", Encoding.UTF8.GetString(server.GetAttachments(xy.Id).Single().FileData));
        }

        [Test]
        public void P23_AnImportThatIsCancelledRefusedOrTooLargeLeavesTheServerAsItWas()
        {
            Start("alice");
            var server = Api("admin");
            Ui(() => Main.SelectGroup(Group("Web")));
            var file = ImportFile(E("ok"), G("A/B", E("In A")));
            Post(() => Main.ImportFile(file));
            Close(WaitForm("ImportValidationErrorForm"), "CancelButton");
            // Cancelling reloads the tree as it was, one subgroup and one entry under Web.
            WaitUntil(() => Ui(() => Group("Web").Groups.UCount == 1 && Group("Web").Entries.UCount == 1), "the tree to be reloaded without the import");

            // An attachment over the server's limit anywhere stops the whole import before anything is sent.
            file = ImportFile(E("small"), G("F", E("big", new string('x', 1024 * 1024 + 1))));
            Post(() => Main.ImportFile(file));
            Assert.Contains("maximum allowable size of 1MB", AnswerMessageBox());

            // A refused item stops the rest of the import.
            Ui(() => Main.SelectGroup(Group("Servers")));
            file = ImportFile(E("first"), E("second"));
            Post(() => Main.ImportFile(file));
            Assert.Contains("lacks the Add right", AnswerMessageBox());
            WaitUntil(() => Ui(() => Group("Servers").Entries.UCount == 1), "the tree to be reloaded without the import");

            // Both server folders still hold exactly their seed items after all three attempts.
            Assert.Equal("Mail,Shops(Book shop)", Names(server, Web));
            Assert.Equal("db01", Names(server, Servers));
        }

        [Test]
        public void P24_ExportWritesTheAttachmentContentsFromTheServer()
        {
            Start();
            Ui(() => Main.SelectGroup(Group("Web")));
            // The local copy of the attachment holds only zero bytes, so matching the server's
            // bytes in the export proves they were fetched.
            Assert.All(Ui(() => Entry("Mail").Binaries.Get("readme.txt").ReadData()), b => Assert.Equal(0, b));
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            Ui(() => Main.ExportGroup(file));

            var content = Api("admin").GetAttachments(Mail).Single().FileData;
            // The expected bytes are taken from the server, so the test does not depend on the
            // seed content.
            Assert.Contains("<Binary Key=\"readme.txt\" Protected=\"false\">" + Convert.ToBase64String(content) + "</Binary>", File.ReadAllText(file));
        }

        [Test]
        public void P25_OpeningAnAttachmentShowsItsContentFromTheServer()
        {
            Start();
            Ui(() => Main.SelectEntry(Entry("Mail")));
            Post(() => Main.OpenAttachment("readme.txt"));
            var viewer = WaitForm("DataViewerForm");
            Assert.StartsWith("Mail server settings:", Ui(() => Find(viewer, "m_tbData").Text));
        }

        [Test]
        public void P26_LockDropsTheTokenAndHidesTheItemsUnlockSignsInAgainAndReloads()
        {
            Start();
            var all = ShownItems;
            Ui(() => Main.LockWorkspace());
            // While locked, only the admin website item stays available, and both tokens are
            // emptied.
            Assert.Equal(new[] { "Go To Admin Website..." }, ShownItems);
            Assert.Equal(0, TokenLength());
            // The group is added straight through the API, so only a reload after unlock can show
            // it.
            Api("admin").AddCredentialGroup(new SCredentialGroup { Name = "Added while locked", ParentId = new Guid("f0000000-0000-0000-0000-000000000000") });

            Post(() => Main.UnlockWorkspace());
            SignIn("admin", "admin123", false);
            WaitUntil(() => Ui(() => !Main.IsFileLocked(null)), "the workspace to unlock");
            // The unlock needs a fresh sign-in, and the reloaded tree must include the server-side
            // change.
            Assert.Contains("Added while locked", Ui(() => WaitForTree().GetGroups(true).Select(g => g.Name).ToList()));
            Assert.Equal(all, ShownItems);
            Assert.NotEqual(0, TokenLength());
        }

        [Test]
        public void P26_CancellingTheSignInAtUnlockKeepsTheWorkspaceLocked()
        {
            Start();
            Ui(() => Main.LockWorkspace());
            Post(() => Main.UnlockWorkspace());
            var login = WaitForm("PasswordServerBrowserLoginForm");
            Close(WaitForm("BasicAuthPrompt"), "btnCancel");
            Ui(() => login.Close());
            WaitUntil(() => !IsOpen("PasswordServerBrowserLoginForm"), "the login form to close");
            // Cancelling leaves the workspace locked with the reduced menu, the same state as
            // before the unlock.
            Assert.True(Ui(() => Main.IsFileLocked(null)));
            Assert.Equal(new[] { "Go To Admin Website..." }, ShownItems);
        }

        /// <summary>The length of the plug-in client's access and refresh tokens together (0 when dropped).</summary>
        private int TokenLength()
        {
            // Reads the plug-in's private client, then its two private SecureString tokens, and
            // adds their lengths.
            var client = Plugin.GetType().GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);
            return Ui(() => new[] { "_accessToken", "_refreshToken" }.Sum(f => ((SecureString)typeof(PassManClient).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client)).Length));
        }

        private static string Png()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // A minimal 4x4 PNG is enough for the host to accept it as a custom icon.
            using (var bmp = new System.Drawing.Bitmap(4, 4)) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }

        /// <summary>Opens Edit Group on the root and its icon picker, lets <paramref name="pick"/> work in it, closes it with OK and the group form with Cancel.</summary>
        private void InIconPicker(Action<KeePass.Forms.IconPickerForm> pick)
        {
            Ui(() => Main.SelectGroup(Db.RootGroup));
            Post(() => Main.EditGroup());
            var group = WaitForm("GroupForm");
            Click(group, "m_btnCustomIcon");
            var picker = (KeePass.Forms.IconPickerForm)WaitForm("IconPickerForm");
            // The picker's work runs through Ui, and OK then stores the change; the group edit
            // itself is cancelled.
            Ui(() => pick(picker));
            Close(picker, "m_btnOK");
            Close(group, "m_btnCancel");
        }

        [Test]
        public void P27_AddingACustomIconSendsTheLibraryWithTheRootFolder()
        {
            Start();
            var png = Png();
            InIconPicker(p => p.AddCustomIcon(png));
            var icon = Ui(() => Db.CustomIcons.Single());
            var fields = Api("admin").GetDatabaseHierarchy().CustomApplicationFields;
            // The server keeps each icon in the root's custom fields under "CustomIcon:" plus the
            // icon's Guid, with the PNG bytes in base64.
            Assert.Equal(Convert.ToBase64String(icon.ImageDataPng), fields["CustomIcon:" + new Guid(icon.Uuid.UuidBytes)]);
        }

        [Test]
        public void P27_TheServersIconsAreAppliedOnLoadAndARemovedOneLeavesTheServer()
        {
            var id = Guid.NewGuid();
            var data = File.ReadAllBytes(Png());
            Start("admin", d =>
            {
                d["Root"]["CustomApplicationFields"] = new JsonObject { ["CustomIcon:" + id] = Convert.ToBase64String(data) };
                // The Web assertion below relies on Children[0] being the Web folder; its
                // CustomIconId refers to the icon defined on the root.
                d["Root"]["Children"][0]["CustomApplicationFields"] = new JsonObject { ["CustomIconId"] = id.ToString() };
            });
            Assert.Equal(data, Ui(() => Db.CustomIcons.Single(c => new Guid(c.Uuid.UuidBytes) == id).ImageDataPng));
            Assert.Equal(id, Ui(() => new Guid(Group("Web").CustomIconUuid.UuidBytes)));

            InIconPicker(p =>
            {
                ((ListBox)Find(p, "m_lbCustomIcons")).SelectedIndex = 0;
                p.RemoveCustomIcon();
            });
            // Once the icon is removed in the picker, no CustomIcon: key is left on the server.
            Assert.DoesNotContain(Api("admin").GetDatabaseHierarchy().CustomApplicationFields.Keys, k => k.StartsWith("CustomIcon:"));
        }
    }
}
