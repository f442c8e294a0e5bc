using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PassMan.Client;
using PassMan.Client.ServiceModels;
using Xunit;

namespace PluginTests
{
    public class FolderTests : Session
    {
        private volatile bool _done;

        private void Start(string user)
        {
            StartServer();
            StartHost();
            SignIn(user, user + "123");
            WaitForTree();
        }

        /// <summary>Selects the group (if named), then queues the user action; Done() waits until it has returned.</summary>
        private void Act(Action action, string group = null)
        {
            if (group != null)
            {
                var pg = Group(group);
                Ui(() => Main.SelectGroup(pg));
            }
            _done = false;
            Post(() => { action(); _done = true; });
        }

        private void Done() => WaitUntil(() => _done, "the action to finish");

        /// <summary>Closes the open message box (Mono's message box buttons carry no DialogResult).</summary>
        private string Answer()
        {
            var text = WaitMessageBox();
            var box = WaitForm("MessageBoxForm");
            Ui(() => box.DialogResult = DialogResult.OK);
            WaitUntil(() => Ui(() => box.IsDisposed || !box.Visible), "the message box to close");
            return text;
        }

        private void Comment(string text)
        {
            var form = WaitForm("UsageCommentForm");
            SetText(form, "UsageCommentText", text);
            Click(form, text == null ? "CancelButton" : "OkButton");
        }

        private void EditForm(string name)
        {
            var form = WaitForm("GroupForm");
            if (name != null)
                SetText(form, "m_tbName", name);
            Click(form, "m_btnOK");
        }

        /// <summary>The server's tree as the user sees it, read through a client of its own.</summary>
        private SCredentialGroup ServerTree(string user)
        {
            var client = new PassManClient("{00000000-0000-0000-0000-000000000000}", "T", "Test", "kp4pps://callback", () => false) { ServerUrl = ServerUrl };
            var verifier = Guid.NewGuid().ToString("N");
            var request = (HttpWebRequest)WebRequest.Create(client.GetAuthorizeUrl(Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(verifier))), "s"));
            request.AllowAutoRedirect = false;
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + user + "123"));
            using (var response = request.GetResponse())
                client.GetAccessToken(Regex.Match(response.Headers["Location"], "code=(\\w+)").Groups[1].Value, verifier);
            return client.GetDatabaseHierarchy();
        }

        private static SCredentialGroup Find(SCredentialGroup g, string name) =>
            g.Name == name ? g : g.Children.Select(c => Find(c, name)).FirstOrDefault(c => c != null);

        /// <summary>Disposes the open windows first: Mono finalizing them at exit can crash in GDI+.</summary>
        public override void Dispose()
        {
            Ui(() => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Dispose()));
            base.Dispose();
        }

        private bool HasGroup(string name) => Ui(() => Db.RootGroup.GetGroups(true).Any(g => g.Name == name));

        [Test]
        public void P8_AddGroupCreatesTheFolderOnTheServer()
        {
            Start("admin");
            Act(Main.AddGroup, "Web");
            EditForm("Mail servers");
            Done();
            Assert.Equal(new[] { "Shops", "Mail servers" }, Find(ServerTree("admin"), "Web").Children.Select(c => c.Name));
        }

        [Test]
        public void P8_PastedFolderHasItsWholeSubtreeCreated()
        {
            Start("admin");
            Act(Main.CopyGroup, "Web");
            Done();
            Act(Main.PasteGroup, "Finance");
            Done();
            var web = Find(Find(ServerTree("admin"), "Finance"), "Web");
            Assert.Equal(new[] { "Mail" }, web.Credentials.Select(c => c.Name));
            Assert.Equal(new[] { "Book shop" }, web.Children.Single(c => c.Name == "Shops").Credentials.Select(c => c.Name));
        }

        [Test]
        public void P8_CanAddRefusedOpensNoFormAndTheNextAddDoes()
        {
            Start("alice");
            Act(Main.AddGroup, "Servers");
            var message = Answer();
            Assert.StartsWith("Access denied. \"alice\" does not currently have the ability", message);
            Assert.Contains("parent folder \"Servers\"", message);
            Done();
            Assert.Empty(Find(ServerTree("alice"), "Servers").Children);
            Act(Main.AddGroup, "Web");
            Click(WaitForm("GroupForm"), "m_btnCancel");
            Done();
        }

        [Test]
        public void P9_EditGroupSendsTheChange()
        {
            Start("admin");
            Act(Main.EditGroup, "Web");
            var form = WaitForm("GroupForm");
            SetText(form, "m_tbNotes", "Public sites");
            SetText(form, "m_numIcon", "7");
            SetText(form, "m_tbAutoType", "{USERNAME}{ENTER}");
            EditForm("Websites");
            Done();
            var web = Find(ServerTree("admin"), "Websites");
            Assert.Equal("Public sites", web.Notes);
            Assert.Equal("7", web.CustomApplicationFields["IconId"]);
            Assert.Equal("{USERNAME}{ENTER}", web.CustomApplicationFields["AutoTypeDefaultSequence"]);
        }

        [Test]
        public void P9_NoRealChangeSendsNothing()
        {
            // Servers asks admin for a comment on a change: none is asked and nothing reaches the server.
            Start("admin");
            Act(Main.EditGroup, "Servers");
            EditForm(null);
            Done();
            Assert.Equal(default, Find(ServerTree("admin"), "Servers").Modified);
        }

        [Test]
        public void P9_RenameAsksForACommentAndItsCancelIsRefusedAndReloaded()
        {
            Start("admin");
            Act(Main.EditGroup, "Servers");
            EditForm("Hosts");
            Comment("renamed for the audit");
            Done();
            Assert.NotNull(Find(ServerTree("admin"), "Hosts"));

            Act(Main.EditGroup, "Hosts");
            EditForm("Machines");
            Comment(null);
            Assert.Equal("A usage comment is required for ModifyFolderNames here.", Answer());
            Done();
            Assert.True(HasGroup("Hosts") && !HasGroup("Machines"));
            Assert.NotNull(Find(ServerTree("admin"), "Hosts"));
        }

        [Test]
        public void P10_DeleteGroupSendsTheChosenAction()
        {
            Start("admin");
            Act(Main.DeleteGroup, "Shops");
            var form = WaitForm("DeletionForm");
            Assert.True(Ui(() => Find(form, "RadioButtonFlowPanel").Visible));
            Ui(() => ((RadioButton)Find(form, "PermanentlyDeleteRadioButton")).Checked = true);
            Click(form, "OkButton");
            Done();
            Assert.Null(Find(ServerTree("admin"), "Shops"));
        }

        [Test]
        public void P10_CommentWhereRequired()
        {
            Start("admin");
            Act(Main.DeleteGroup, "Servers");
            var form = WaitForm("DeletionForm");
            Assert.True(Ui(() => Find(form, "CommentFlowPanel").Visible));
            SetText(form, "UsageCommentText", "decommissioned");
            Click(form, "OkButton");
            Done();
            Assert.Null(Find(ServerTree("admin"), "Servers"));
        }

        [Test]
        public void P10_ArchiveOnlyIsOfferedAndCancelReloads()
        {
            // alice may archive but not delete: a Delete sent would be refused by the server.
            Start("alice");
            Act(Main.DeleteGroup, "Shops");
            var form = WaitForm("DeletionForm");
            Assert.False(Ui(() => Find(form, "RadioButtonFlowPanel").Visible));
            Click(form, "CancelButton");
            Done();
            Assert.True(HasGroup("Shops"));

            Act(Main.DeleteGroup, "Shops");
            Click(WaitForm("DeletionForm"), "OkButton");
            Done();
            Assert.Null(Find(ServerTree("alice"), "Shops"));
        }

        [Test]
        public void P10_NoPermissionIsRefusedAndReloaded()
        {
            Start("bob");
            Act(Main.DeleteGroup, "Shops");
            Assert.Equal("You do not have permissions to archive or delete the group \"Shops\"", Answer());
            Done();
            Assert.True(HasGroup("Shops"));
            Assert.NotNull(Find(ServerTree("bob"), "Shops"));
        }

        [Test]
        public void P11_DragAndDropMovesAnEntryAndAFolderWithoutDeleteAndCreate()
        {
            Start("admin");
            // A remove sent as such would open the deletion form and the drop would not finish.
            Act(() => Main.MoveEntry(Entry("Mail"), Group("Finance")));
            Done();
            Act(() => Main.MoveGroup(Group("Shops"), Group("Finance")));
            Done();
            var root = ServerTree("admin");
            var finance = Find(root, "Finance");
            Assert.Equal(new[] { "e0000000-0000-0000-0000-000000000004", "e0000000-0000-0000-0000-000000000001" }, finance.Credentials.Select(c => c.Id.ToString()));
            Assert.Equal(new[] { "f0000000-0000-0000-0000-000000000002" }, finance.Children.Select(c => c.Id.ToString()));
            Assert.Empty(Find(root, "Web").Credentials);
            Assert.Empty(Find(root, "Web").Children);
            Assert.True(Ui(() => Group("Finance").Entries.UCount == 2 && Group("Finance").Groups.UCount == 1));
        }

        [Test]
        public void P11_SameParentDropSendsNothing()
        {
            Start("admin");
            Act(() => Main.MoveGroup(Group("Shops"), Group("Web")));
            Done();
            Act(() => Main.MoveEntry(Entry("Mail"), Group("Web")));
            Done();
            var web = Find(ServerTree("admin"), "Web");
            Assert.Equal(default, web.Children.Single().Modified);
            Assert.Equal(default, web.Credentials.Single().Modified);
            Assert.True(HasGroup("Shops"));
        }

        [Test]
        public void P11_MoveAsksForACommentAndCancelLeavesItInPlace()
        {
            Start("admin");
            Act(() => Main.MoveEntry(Entry("db01"), Group("Web")));
            Comment("moved to the web team");
            Done();
            Assert.Equal("Web", Ui(() => Entry("db01").ParentGroup.Name));
            Assert.Contains("db01", Find(ServerTree("admin"), "Web").Credentials.Select(c => c.Name));

            Act(() => Main.MoveGroup(Group("Servers"), Group("Web")));
            Comment(null);
            Assert.Equal("User cannot move folders without submitting a usage comment", Answer());
            Answer(); // the host's own report of the refused drop
            Done();
            Assert.Same(Db.RootGroup, Group("Servers").ParentGroup);
            Assert.Null(Find(Find(ServerTree("admin"), "Web"), "Servers"));
        }

        [Test]
        public void P12_DuplicateGroupCreatesTheCopyOnTheServer()
        {
            Start("admin");
            Act(Main.DuplicateGroup, "Web");
            Done();
            var webs = ServerTree("admin").Children.Where(c => c.Name == "Web").ToList();
            Assert.Equal(2, webs.Count);
            Assert.All(webs, w => Assert.Equal(new[] { "Mail" }, w.Credentials.Select(c => c.Name)));
            Assert.All(webs, w => Assert.Equal(new[] { "Book shop" }, w.Children.Single().Credentials.Select(c => c.Name)));
        }
    }
}
