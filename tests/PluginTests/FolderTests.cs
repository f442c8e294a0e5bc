/*
 * Drives group actions in the KeePass main window through the plug-in and checks the PassMan
 * server's folder tree afterwards. Act selects the group, then posts the action wrapped so it sets
 * the shared _done flag when it returns, leaving the test thread free to fill in the group form,
 * deletion form, comment dialogs and message boxes it opens; Done then waits on that flag. Since
 * there is a single flag that Act resets, each Act must be followed by Done before the next one.
 * Results are read from the server tree as a given user sees it, searched by name, and from the
 * local database by group name.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PassMan.Client.ServiceModels;
using Xunit;

namespace PluginTests
{
    public class FolderTests : Session
    {
        /// <summary>
        /// Volatile because the posted action writes it and the polling in Done reads it from the
        /// test thread.
        /// </summary>
        private volatile bool _done;

        /// <summary>Selects the group (if named), then queues the user action; Done() waits until it has returned.</summary>
        private void Act(Action action, string group = null)
        {
            if (group != null)
            {
                var pg = Group(group);
                // Selection completes before the action is queued, so the action works on this
                // group.
                Ui(() => Main.SelectGroup(pg));
            }
            // Reset before posting so Done cannot pass on the flag left by an earlier action.
            _done = false;
            // If the action throws, the flag is never set and Done does not return early.
            Post(() => { action(); _done = true; });
        }

        private void Done() => WaitUntil(() => _done, "the action to finish");

        private void EditForm(string name)
        {
            var form = WaitForm("GroupForm");
            // Null keeps the name the form loaded, to press OK with no change.
            if (name != null)
                SetText(form, "m_tbName", name);
            Click(form, "m_btnOK");
        }

        /// <summary>The server's tree as the user sees it.</summary>
        private SCredentialGroup ServerTree(string user) => Api(user).GetDatabaseHierarchy();

        /// <summary>
        /// Depth-first search by name in child order, the root included; returns the first match or
        /// null when none is found.
        /// </summary>
        private static SCredentialGroup Find(SCredentialGroup g, string name) =>
            g.Name == name ? g : g.Children.Select(c => Find(c, name)).FirstOrDefault(c => c != null);

        private bool HasGroup(string name) => Ui(() => Db.RootGroup.GetGroups(true).Any(g => g.Name == name));

        [Test]
        public void P8_AddGroupCreatesTheFolderOnTheServer()
        {
            Start("admin");
            Act(Main.AddGroup, "Web");
            EditForm("Mail servers");
            Done();
            // The new folder follows the existing Shops among Web's children.
            Assert.Equal(new[] { "Shops", "Mail servers" }, Find(ServerTree("admin"), "Web").Children.Select(c => c.Name));
        }

        [Test]
        public void P8_PastedFolderHasItsWholeSubtreeCreated()
        {
            Start("admin");
            Act(Main.CopyGroup, "Web");
            // The copy must finish before the paste is queued, hence Done in between.
            Done();
            Act(Main.PasteGroup, "Finance");
            Done();
            var web = Find(Find(ServerTree("admin"), "Finance"), "Web");
            // The whole copied subtree exists on the server: Web's own entry and the entry in its
            // Shops child.
            Assert.Equal(new[] { "Mail" }, web.Credentials.Select(c => c.Name));
            Assert.Equal(new[] { "Book shop" }, web.Children.Single(c => c.Name == "Shops").Credentials.Select(c => c.Name));
        }

        [Test]
        public void P8_CanAddRefusedOpensNoFormAndTheNextAddDoes()
        {
            Start("alice");
            Act(Main.AddGroup, "Servers");
            // Answered before Done, since the action stays blocked until the box is closed.
            var message = AnswerMessageBox();
            Assert.StartsWith("Access denied. \"alice\" does not currently have the ability", message);
            Assert.Contains("parent folder \"Servers\"", message);
            Done();
            // Nothing was created under Servers on the server.
            Assert.Empty(Find(ServerTree("alice"), "Servers").Children);
            // A later add on a permitted folder still opens the form, so the refusal left nothing
            // blocking; cancelling creates nothing.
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
            // The icon number is typed as text and reaches the server as the string "7" in
            // CustomApplicationFields.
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
            // Modified still at its default means the server never wrote to Servers.
            Assert.Equal(default, Find(ServerTree("admin"), "Servers").Modified);
        }

        [Test]
        public void P9_RenameAsksForACommentAndItsCancelIsRefusedAndReloaded()
        {
            Start("admin");
            Act(Main.EditGroup, "Servers");
            EditForm("Hosts");
            // Renaming Servers needs a comment, answered before Done.
            Comment("renamed for the audit");
            Done();
            Assert.NotNull(Find(ServerTree("admin"), "Hosts"));

            Act(Main.EditGroup, "Hosts");
            EditForm("Machines");
            // Cancelling the comment is refused with the box below, then the local tree is
            // reloaded.
            Comment(null);
            Assert.Equal("A usage comment is required for ModifyFolderNames here.", AnswerMessageBox());
            Done();
            // Locally the rename is undone: Hosts is back and Machines is gone.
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
            // Permanent delete is chosen, possible only because the radio buttons are offered.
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
            // Servers asks for a comment on deletion, so the comment panel is shown and filled in.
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
            // Only archive is allowed, so no choice is shown.
            Assert.False(Ui(() => Find(form, "RadioButtonFlowPanel").Visible));
            Click(form, "CancelButton");
            Done();
            // After Cancel the reloaded tree has Shops again.
            Assert.True(HasGroup("Shops"));

            Act(Main.DeleteGroup, "Shops");
            // OK with the one offered action, archive, is accepted and Shops leaves the server
            // tree.
            Click(WaitForm("DeletionForm"), "OkButton");
            Done();
            Assert.Null(Find(ServerTree("alice"), "Shops"));
        }

        [Test]
        public void P10_NoPermissionIsRefusedAndReloaded()
        {
            Start("bob");
            Act(Main.DeleteGroup, "Shops");
            // No form opens; after the box the tree is reloaded and Shops stays both locally and
            // on the server.
            Assert.Equal("You do not have permissions to archive or delete the group \"Shops\"", AnswerMessageBox());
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
            // Finance now lists the ids of known entries and folders, so the moved items kept
            // their ids instead of being re-created with new ones.
            Assert.Equal(new[] { "e0000000-0000-0000-0000-000000000004", "e0000000-0000-0000-0000-000000000001" }, finance.Credentials.Select(c => c.Id.ToString()));
            Assert.Equal(new[] { "f0000000-0000-0000-0000-000000000002" }, finance.Children.Select(c => c.Id.ToString()));
            Assert.Empty(Find(root, "Web").Credentials);
            Assert.Empty(Find(root, "Web").Children);
            // The local Finance group holds the same two entries and one folder.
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
            // Dropping onto the current parent changed nothing on the server, as the default
            // Modified values show.
            Assert.Equal(default, web.Children.Single().Modified);
            Assert.Equal(default, web.Credentials.Single().Modified);
            Assert.True(HasGroup("Shops"));
        }

        [Test]
        public void P11_MoveAsksForACommentAndCancelLeavesItInPlace()
        {
            Start("admin");
            Act(() => Main.MoveEntry(Entry("db01"), Group("Web")));
            // Moving db01 needs a comment, which is given here, so the move reaches the server.
            Comment("moved to the web team");
            Done();
            Assert.Equal("Web", Ui(() => Entry("db01").ParentGroup.Name));
            Assert.Contains("db01", Find(ServerTree("admin"), "Web").Credentials.Select(c => c.Name));

            Act(() => Main.MoveGroup(Group("Servers"), Group("Web")));
            // Cancelling the comment refuses the folder move with the box below.
            Comment(null);
            Assert.Equal("User cannot move folders without submitting a usage comment", AnswerMessageBox());
            AnswerMessageBox(); // the host's own report of the refused drop
            Done();
            // Servers stays a child of the local root, and the server has no Servers under Web.
            Assert.Same(Db.RootGroup, Group("Servers").ParentGroup);
            Assert.Null(Find(Find(ServerTree("admin"), "Web"), "Servers"));
        }

        [Test]
        public void P12_DuplicateGroupCreatesTheCopyOnTheServer()
        {
            Start("admin");
            Act(Main.DuplicateGroup, "Web");
            Done();
            // Two Web folders now sit at the root, each with the full copied content.
            var webs = ServerTree("admin").Children.Where(c => c.Name == "Web").ToList();
            Assert.Equal(2, webs.Count);
            Assert.All(webs, w => Assert.Equal(new[] { "Mail" }, w.Credentials.Select(c => c.Name)));
            Assert.All(webs, w => Assert.Equal(new[] { "Book shop" }, w.Children.Single().Credentials.Select(c => c.Name)));
        }
    }
}
