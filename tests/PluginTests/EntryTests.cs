/*
 * Drives the KeePass main window through the plug-in to check how entries are read, added, edited
 * and deleted against the PassMan server. Each test starts a session for one user, acts through
 * Main, answers the forms, comment dialogs and message boxes the action raises, then reads the
 * result back from the local database or through an API client for some user. Actions that show a
 * modal form or message box are queued with Post so the test thread stays free to answer them,
 * while Ui is used for calls whose result is read at once. The clipboard is shared state: Start
 * clears it, so a later read shows only what the test's own copy put there.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using KeePass.Forms;
using KeePassLib;
using PassMan.Client;
using PassMan.Client.ServiceModels;
using Xunit;

namespace PluginTests
{
    public class EntryTests : Session
    {
        /// <summary>
        /// Server ids of the db01 and Bank entries; Db01 is read back to see whether notes were
        /// sent, and Bank is forced onto a new entry so the server has to hand out another id.
        /// </summary>
        private static readonly Guid Db01 = new Guid("e0000000-0000-0000-0000-000000000003");
        private static readonly Guid Bank = new Guid("e0000000-0000-0000-0000-000000000004");
        /// <summary>
        /// The second message box after any refused reveal, shown after the one that gives the
        /// reason.
        /// </summary>
        private const string Refused = "Access denied. The password is not revealed.";

        /// <summary>Starts as every test does, with an empty clipboard for the tests to read.</summary>
        private new void Start(string user, Action<System.Text.Json.Nodes.JsonNode> edit = null)
        {
            base.Start(user, edit);
            // Cleared after the base start, so an empty clipboard later proves the refused copy
            // wrote nothing and not that nothing was there before.
            Ui(() => Clipboard.Clear());
        }

        private void Select(string title)
        {
            // The entry is looked up before the UI call; selecting it makes it the target of the
            // following CopyPassword, EditEntry or DeleteEntry.
            var pe = Entry(title);
            Ui(() => Main.SelectEntry(pe));
        }

        /// <summary>
        /// GetEntries(true) includes subgroups, so a count of 1 after a cancelled or refused delete
        /// shows the reloaded tree has the entry back exactly once, not missing or doubled.
        /// </summary>
        private int Count(string title) => Ui(() => Db.RootGroup.GetEntries(true).Count(e => e.Strings.Get(PwDefs.TitleField).ReadString() == title));

        private Form Open(string name, Action action)
        {
            // Posted rather than run with Ui, because the action shows the form modally and would
            // not return until it closed; WaitForm then finds the form by name.
            Post(action);
            return WaitForm(name);
        }

        /// <summary>
        /// The entry added on the server (sent after the form has closed); the UI call after it returns once the
        /// rest of the add (attachments, id) is done, as nothing in between lets the UI thread take other calls.
        /// </summary>
        private SCredential Added(PassManClient client, Guid folder, string name)
        {
            SCredential sc = null;
            // The assignment inside the lambda keeps the match from the poll that succeeded, so sc
            // is set when WaitUntil returns.
            WaitUntil(() => (sc = client.GetCredentialGroup(folder).Credentials.FirstOrDefault(c => c.Name == name)) != null, name + " on the server");
            Ui(() => { });
            return sc;
        }

        private void Attach(Form form, string name, byte[] data)
        {
            // Each file gets its own new directory under the temp path, so the attachment keeps
            // exactly the given name even when tests reuse names.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            // Runs on the UI thread against the open form; the cast requires that the form is a
            // PwEntryForm.
            Ui(() => ((PwEntryForm)form).AttachFile(file));
        }

        /// <summary>
        /// Each attachment becomes name=content with the bytes read as UTF-8, then sorted so the
        /// comparison does not depend on server order; wiki.txt holding "wiki notes" gives
        /// "wiki.txt=wiki notes".
        /// </summary>
        private static string[] Attachments(PassManClient client, Guid id) =>
            client.GetAttachments(id).Select(a => a.FileName + "=" + Encoding.UTF8.GetString(a.FileData)).OrderBy(s => s).ToArray();

        [Test]
        public void P4_CopyPasswordFetchesItFromTheServerOnlyThen()
        {
            Start("alice");
            Select("Mail");
            // The local password field is empty before the copy, so the password was not loaded
            // with the tree.
            Assert.Equal("", Ui(() => Entry("Mail").Strings.Get(PwDefs.PasswordField).ReadString()));
            // Run with Ui, so it returns only after the fetch and the clipboard write, and the
            // next read needs no waiting.
            Ui(() => Main.CopyPassword());
            Assert.Equal("M4il-Secret", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P4_RequiredUsageCommentRevealsOnOkAndNothingOnCancel()
        {
            Start("alice");
            Select("db01");
            // db01 asks for a usage comment, so the copy is posted and the comment dialog is
            // answered from the test thread.
            Post(() => Main.CopyPassword());
            Comment("checking the backup");
            // Polled because the posted copy finishes only after the comment dialog has been
            // answered.
            WaitUntil(() => Ui(() => Clipboard.GetText()) == "Db01-Root!", "the password on the clipboard");

            Ui(() => Clipboard.Clear());
            Post(() => Main.CopyPassword());
            // Cancelling the comment raises two boxes, the reason first and then the refusal text,
            // and both must be answered in that order before the clipboard is read.
            Comment(null);
            Assert.Contains("without submitting a usage comment", AnswerMessageBox());
            Assert.Equal(Refused, AnswerMessageBox());
            Assert.Equal("", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P4_NoPasswordAccessIsRefusedWithAMessage()
        {
            Start("bob");
            Select("Mail");
            Post(() => Main.CopyPassword());
            // Without the ViewPassword right the same two boxes follow, without any comment
            // dialog.
            Assert.Contains("lacks the ViewPassword right", AnswerMessageBox());
            Assert.Equal(Refused, AnswerMessageBox());
            Assert.Equal("", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P5_AddEntryCreatesItWithItsAttachmentOnTheServer()
        {
            Start("alice");
            Ui(() => Main.SelectGroup(Group("Web")));
            // Web is selected first so the new entry lands in that folder, which Added then polls.
            var form = Open("PwEntryForm", () => Main.AddEntry());
            SetText(form, "m_tbTitle", "Wiki");
            SetText(form, "m_tbPassword", "W1ki-Pass");
            Attach(form, "wiki.txt", Encoding.UTF8.GetBytes("wiki notes"));
            Close(form, "m_btnOK");

            var client = Api("alice");
            var added = Added(client, Web, "Wiki");
            // The local entry's Uuid bytes form the same Guid as the server's id, tying the two
            // together.
            Assert.Equal(added.Id, new Guid(Entry("Wiki").Uuid.UuidBytes));
            Assert.Equal("W1ki-Pass", client.GetCredentialPassword(added.Id));
            Assert.Equal(new[] { "wiki.txt=wiki notes" }, Attachments(client, added.Id));
        }

        [Test]
        public void P5_RefusedByCanAddShowsAMessageAndNoForm()
        {
            Start("bob");
            Ui(() => Main.SelectGroup(Group("Web")));
            Post(() => Main.AddEntry());
            Assert.Contains("Access denied. \"bob\" does not currently have the ability to create an entry", AnswerMessageBox());
            Assert.False(IsOpen("PwEntryForm"));
            // Web on the server still holds only Mail, so the refused add sent nothing.
            Assert.Equal(new[] { "Mail" }, Api("bob").GetCredentialGroup(Web).Credentials.Select(c => c.Name));
        }

        [Test]
        public void P5_AnIdTheServerReassignsIsAdopted()
        {
            Start("alice");
            Ui(() => Main.SelectGroup(Group("Web")));
            var form = Open("PwEntryForm", () => Main.AddEntry());
            SetText(form, "m_tbTitle", "Wiki");
            SetText(form, "m_tbPassword", "W1ki-Pass");
            // The new entry carries the id of an entry alice cannot see, so the server gives it another.
            var pe = (PwEntry)typeof(PwEntryForm).GetField("m_pe", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // Set on the UI thread while the form is still open, so OK commits the entry with
            // Bank's id.
            Ui(() => pe.Uuid = new PwUuid(Bank.ToByteArray()));
            Close(form, "m_btnOK");

            var added = Added(Api("alice"), Web, "Wiki");
            // The server gave a new id instead of taking Bank's.
            Assert.NotEqual(Bank, added.Id);
            // The very PwEntry the form edited now carries the server's id, so the local entry was
            // updated in place.
            Assert.Equal(added.Id, new Guid(Ui(() => pe.Uuid.UuidBytes)));
            // Bank itself is unchanged; admin reads it since alice cannot see it.
            Assert.Equal("Bank", Api("admin").GetCredential(Bank).Name);
            // Copying the password fetches it by id, so this succeeds only if the adopted id
            // matches the server's.
            Ui(() => Clipboard.Clear());
            Select("Wiki");
            Ui(() => Main.CopyPassword());
            Assert.Equal("W1ki-Pass", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P6_EditLoadsTheEntryFreshAndSendsTheChange()
        {
            Start("alice");
            var admin = Api("admin");
            // Changed on the server after alice's tree was loaded, so the notes showing in the
            // form prove Edit reloads the entry.
            var changed = admin.GetCredential(Mail);
            changed.Notes = "Changed on the server";
            admin.UpdateCredential(changed);

            Select("Mail");
            var form = Open("PwEntryForm", () => Main.EditEntry());
            Assert.Equal("Changed on the server", Ui(() => Find(form, "m_tbNotes").Text));
            SetText(form, "m_tbUserName", "alice@example.org");
            Attach(form, "imap.txt", Encoding.UTF8.GetBytes("port 993"));
            Close(form, "m_btnOK");

            var sc = admin.GetCredential(Mail);
            Assert.Equal("alice@example.org", sc.Username);
            // The password was not touched in the form and must survive the update.
            Assert.Equal("M4il-Secret", admin.GetCredentialPassword(Mail));
            // The new attachment is added beside the one the entry already had, sorted by name.
            Assert.Equal(new[] { "imap.txt=port 993", "readme.txt=Mail server settings: IMAP port 993, SMTP port 587.\n" }, Attachments(admin, Mail));
        }

        [Test]
        public void P6_NoModifyAccessGivesAReadOnlyForm()
        {
            Start("alice");
            Select("db01");
            Post(() => Main.EditEntry());
            // Even opening db01 to read it asks for a usage comment before the form appears.
            Comment("reading");
            var form = WaitForm("PwEntryForm");
            // Without a modify right the fields are read-only and attaching is disabled, yet the
            // password still shows.
            Assert.True(Ui(() => ((TextBox)Find(form, "m_tbUserName")).ReadOnly));
            Assert.Equal("Db01-Root!", Ui(() => Find(form, "m_tbPassword").Text));
            Assert.False(Ui(() => Find(form, "m_btnAttach").Enabled));
        }

        [Test]
        public void P6_ModifyCommentCancelledIsRefusedThenGivenIsSent()
        {
            Start("admin");
            Select("db01");
            Post(() => Main.EditEntry());
            Comment("reading");
            var form = WaitForm("PwEntryForm");
            SetText(form, "m_tbNotes", "Rebuilt");
            // Click rather than Close, because the form is expected to stay open after the refused
            // save.
            Click(form, "m_btnOK");
            Comment(null);
            Assert.Contains("usage comment is required for ModifyEntries", AnswerMessageBox());
            Assert.True(IsOpen("PwEntryForm"));
            // The server notes are still the original, so nothing was sent.
            Assert.Equal("Production database", Api("admin").GetCredential(Db01).Notes);

            // A second OK on the same open form; the comment now given lets the change through.
            Click(form, "m_btnOK");
            Comment("rebuilt after the outage");
            WaitUntil(() => !IsOpen("PwEntryForm"), "the form to close");
            Assert.Equal("Rebuilt", Api("admin").GetCredential(Db01).Notes);
        }

        private void EditWithRefusedAttachment(bool allowed, int size, string message)
        {
            // The lambda sets AttachmentsAllowed on the JSON node Start passes to it before the
            // session begins.
            Start("alice", d => d["AttachmentsAllowed"] = allowed);
            Select("Book shop");
            var form = Open("PwEntryForm", () => Main.EditEntry());
            // The content is size zero bytes; only its length matters here.
            Attach(form, "scan.bin", new byte[size]);
            Click(form, "m_btnOK");
            Assert.Contains(message, AnswerMessageBox());
            // After the refusal the form still closes; the server then lists no attachment for the
            // checked id.
            WaitUntil(() => !IsOpen("PwEntryForm"), "the form to close");
            Assert.Empty(Api("alice").GetAttachments(new Guid("e0000000-0000-0000-0000-000000000002")));
        }

        [Test]
        public void P6_AttachmentOverTheSizeLimitIsRefused() => EditWithRefusedAttachment(true, 1024 * 1024 + 1, "exceed maximum allowable size of 1MB");

        [Test]
        public void P6_AttachmentsNotAllowedAreRefused() => EditWithRefusedAttachment(false, 10, "Attachments are not permitted");

        [Test]
        public void P7_DeleteOffersWhatTheServerAllowsAndSendsIt()
        {
            Start("alice");
            Select("Mail");
            var form = Open("DeletionForm", () => Main.DeleteEntry());
            // alice may archive but not delete: no choice, no comment.
            Assert.False(Ui(() => Find(form, "RadioButtonFlowPanel").Visible || Find(form, "CommentFlowPanel").Visible));
            // Archive, the only allowed action, is already checked.
            Assert.True(Ui(() => ((RadioButton)Find(form, "ArchiveRadioButton")).Checked));
            Close(form, "OkButton");
            var client = Api("alice");
            // Archiving takes Mail out of Web on the server; polled because the send follows the
            // form's close.
            WaitUntil(() => client.GetCredentialGroup(Web).Credentials.Count == 0, "Mail to leave the server's tree");
        }

        [Test]
        public void P7_BothActionsOfferedAndTheRequiredCommentAsked()
        {
            Start("admin");
            Select("db01");
            var form = Open("DeletionForm", () => Main.DeleteEntry());
            Assert.True(Ui(() => Find(form, "RadioButtonFlowPanel").Visible && Find(form, "CommentFlowPanel").Visible));
            // Permanent delete is chosen so the required comment applies.
            Ui(() => ((RadioButton)Find(form, "PermanentlyDeleteRadioButton")).Checked = true);
            Click(form, "OkButton");
            // An empty comment is refused with this box while the form stays open, so Close can
            // press OK again.
            Assert.Equal("The comment field cannot be empty.", AnswerMessageBox());
            SetText(form, "UsageCommentText", "decommissioned");
            Close(form, "OkButton");
            var admin = Api("admin");
            WaitUntil(() => admin.GetCredentialGroup(Servers).Credentials.Count == 0, "db01 to leave the server's tree");
        }

        [Test]
        public void P7_CancelReloadsTheTree()
        {
            Start("alice");
            Select("Mail");
            // Cancelling leaves Mail on the server and reloads the local tree, where it must
            // reappear exactly once.
            Close(Open("DeletionForm", () => Main.DeleteEntry()), "CancelButton");
            WaitUntil(() => Count("Mail") == 1, "Mail back in the tree");
            Assert.Single(Api("alice").GetCredentialGroup(Web).Credentials);
        }

        [Test]
        public void P7_NoPermissionIsRefusedAndReloadsTheTree()
        {
            Start("bob");
            Select("Mail");
            Post(() => Main.DeleteEntry());
            // Without either right no form opens; the box is shown and the tree is reloaded with
            // Mail in it.
            Assert.Equal("You do not have permissions to archive or delete the entry \"Mail\"", AnswerMessageBox());
            WaitUntil(() => Count("Mail") == 1, "Mail back in the tree");
            Assert.False(IsOpen("DeletionForm"));
        }
    }
}
