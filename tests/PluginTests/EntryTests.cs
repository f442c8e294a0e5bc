using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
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
        private static readonly Guid Web = new Guid("f0000000-0000-0000-0000-000000000001");
        private static readonly Guid Servers = new Guid("f0000000-0000-0000-0000-000000000003");
        private static readonly Guid Mail = new Guid("e0000000-0000-0000-0000-000000000001");
        private static readonly Guid Db01 = new Guid("e0000000-0000-0000-0000-000000000003");
        private static readonly Guid Bank = new Guid("e0000000-0000-0000-0000-000000000004");
        private const string Refused = "Access denied. The password is not revealed.";

        private void Start(string user, Action<System.Text.Json.Nodes.JsonNode> edit = null)
        {
            StartServer(edit);
            StartHost();
            SignIn(user, user + "123");
            WaitForTree();
            Ui(() => Clipboard.Clear());
        }

        private void Select(string title)
        {
            var pe = Entry(title);
            Ui(() => Main.SelectEntry(pe));
        }

        private int Count(string title) => Ui(() => Db.RootGroup.GetEntries(true).Count(e => e.Strings.Get(PwDefs.TitleField).ReadString() == title));

        /// <summary>A client of the test's own, signed in to the server as the user.</summary>
        private PassManClient Server(string user)
        {
            var client = new PassManClient("{00000000-0000-0000-0000-000000000000}", "T", "Test", "kp4pps://callback", () => false) { ServerUrl = ServerUrl };
            var verifier = Guid.NewGuid().ToString("N");
            var request = (HttpWebRequest)WebRequest.Create(client.GetAuthorizeUrl(Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(verifier))), "s"));
            request.AllowAutoRedirect = false;
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + user + "123"));
            using (var response = request.GetResponse())
                client.GetAccessToken(Regex.Match(response.Headers["Location"], "code=(\\w+)").Groups[1].Value, verifier);
            return client;
        }

        /// <summary>Closes the open message box and returns its text (Mono's message box buttons carry no DialogResult to click by).</summary>
        private string Answer()
        {
            var text = WaitMessageBox();
            var box = WaitForm("MessageBoxForm");
            Ui(() => box.DialogResult = DialogResult.OK);
            WaitUntil(() => Ui(() => box.IsDisposed || !box.Visible), "the message box to close");
            return text;
        }

        /// <summary>Answers the usage comment prompt: OK with the text, or Cancel when it is null.</summary>
        private void Comment(string text)
        {
            var form = WaitForm("UsageCommentForm");
            if (text != null) SetText(form, "UsageCommentText", text);
            Click(form, text != null ? "OkButton" : "CancelButton");
            WaitUntil(() => Ui(() => form.IsDisposed || !form.Visible), "the comment form to close");
        }

        private Form Open(string name, Action action)
        {
            Post(action);
            return WaitForm(name);
        }

        private void Close(Form form, string button)
        {
            Click(form, button);
            WaitUntil(() => Ui(() => form.IsDisposed || !form.Visible), form.Name + " to close");
        }

        /// <summary>
        /// The entry added on the server (sent after the form has closed); the UI call after it returns once the
        /// rest of the add (attachments, id) is done, as nothing in between lets the UI thread take other calls.
        /// </summary>
        private SCredential Added(PassManClient client, Guid folder, string name)
        {
            SCredential sc = null;
            WaitUntil(() => (sc = client.GetCredentialGroup(folder).Credentials.FirstOrDefault(c => c.Name == name)) != null, name + " on the server");
            Ui(() => { });
            return sc;
        }

        private void Attach(Form form, string name, byte[] data)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            Ui(() => ((PwEntryForm)form).AttachFile(file));
        }

        private static string[] Attachments(PassManClient client, Guid id) =>
            client.GetAttachments(id).Select(a => a.FileName + "=" + Encoding.UTF8.GetString(a.FileData)).OrderBy(s => s).ToArray();

        [Test]
        public void P4_CopyPasswordFetchesItFromTheServerOnlyThen()
        {
            Start("alice");
            Select("Mail");
            Assert.Equal("", Ui(() => Entry("Mail").Strings.Get(PwDefs.PasswordField).ReadString()));
            Ui(() => Main.CopyPassword());
            Assert.Equal("M4il-Secret", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P4_RequiredUsageCommentRevealsOnOkAndNothingOnCancel()
        {
            Start("alice");
            Select("db01");
            Post(() => Main.CopyPassword());
            Comment("checking the backup");
            WaitUntil(() => Ui(() => Clipboard.GetText()) == "Db01-Root!", "the password on the clipboard");

            Ui(() => Clipboard.Clear());
            Post(() => Main.CopyPassword());
            Comment(null);
            Assert.Contains("without submitting a usage comment", Answer());
            Assert.Equal(Refused, Answer());
            Assert.Equal("", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P4_NoPasswordAccessIsRefusedWithAMessage()
        {
            Start("bob");
            Select("Mail");
            Post(() => Main.CopyPassword());
            Assert.Contains("lacks the ViewPassword right", Answer());
            Assert.Equal(Refused, Answer());
            Assert.Equal("", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P5_AddEntryCreatesItWithItsAttachmentOnTheServer()
        {
            Start("alice");
            Ui(() => Main.SelectGroup(Group("Web")));
            var form = Open("PwEntryForm", () => Main.AddEntry());
            SetText(form, "m_tbTitle", "Wiki");
            SetText(form, "m_tbPassword", "W1ki-Pass");
            Attach(form, "wiki.txt", Encoding.UTF8.GetBytes("wiki notes"));
            Close(form, "m_btnOK");

            var client = Server("alice");
            var added = Added(client, Web, "Wiki");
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
            Assert.Contains("Access denied. \"bob\" does not currently have the ability to create an entry", Answer());
            Assert.False(IsOpen("PwEntryForm"));
            Assert.Equal(new[] { "Mail" }, Server("bob").GetCredentialGroup(Web).Credentials.Select(c => c.Name));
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
            Ui(() => pe.Uuid = new PwUuid(Bank.ToByteArray()));
            Close(form, "m_btnOK");

            var added = Added(Server("alice"), Web, "Wiki");
            Assert.NotEqual(Bank, added.Id);
            Assert.Equal(added.Id, new Guid(Ui(() => pe.Uuid.UuidBytes)));
            Assert.Equal("Bank", Server("admin").GetCredential(Bank).Name);
            Ui(() => Clipboard.Clear());
            Select("Wiki");
            Ui(() => Main.CopyPassword());
            Assert.Equal("W1ki-Pass", Ui(() => Clipboard.GetText()));
        }

        [Test]
        public void P6_EditLoadsTheEntryFreshAndSendsTheChange()
        {
            Start("alice");
            var admin = Server("admin");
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
            Assert.Equal("M4il-Secret", admin.GetCredentialPassword(Mail));
            Assert.Equal(new[] { "imap.txt=port 993", "readme.txt=Mail server settings: IMAP port 993, SMTP port 587.\n" }, Attachments(admin, Mail));
        }

        [Test]
        public void P6_NoModifyAccessGivesAReadOnlyForm()
        {
            Start("alice");
            Select("db01");
            Post(() => Main.EditEntry());
            Comment("reading");
            var form = WaitForm("PwEntryForm");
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
            Click(form, "m_btnOK");
            Comment(null);
            Assert.Contains("usage comment is required for ModifyEntries", Answer());
            Assert.True(IsOpen("PwEntryForm"));
            Assert.Equal("Production database", Server("admin").GetCredential(Db01).Notes);

            Click(form, "m_btnOK");
            Comment("rebuilt after the outage");
            WaitUntil(() => !IsOpen("PwEntryForm"), "the form to close");
            Assert.Equal("Rebuilt", Server("admin").GetCredential(Db01).Notes);
        }

        private void EditWithRefusedAttachment(bool allowed, int size, string message)
        {
            Start("alice", d => d["AttachmentsAllowed"] = allowed);
            Select("Book shop");
            var form = Open("PwEntryForm", () => Main.EditEntry());
            Attach(form, "scan.bin", new byte[size]);
            Click(form, "m_btnOK");
            Assert.Contains(message, Answer());
            WaitUntil(() => !IsOpen("PwEntryForm"), "the form to close");
            Assert.Empty(Server("alice").GetAttachments(new Guid("e0000000-0000-0000-0000-000000000002")));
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
            Assert.True(Ui(() => ((RadioButton)Find(form, "ArchiveRadioButton")).Checked));
            Close(form, "OkButton");
            var client = Server("alice");
            WaitUntil(() => client.GetCredentialGroup(Web).Credentials.Count == 0, "Mail to leave the server's tree");
        }

        [Test]
        public void P7_BothActionsOfferedAndTheRequiredCommentAsked()
        {
            Start("admin");
            Select("db01");
            var form = Open("DeletionForm", () => Main.DeleteEntry());
            Assert.True(Ui(() => Find(form, "RadioButtonFlowPanel").Visible && Find(form, "CommentFlowPanel").Visible));
            Ui(() => ((RadioButton)Find(form, "PermanentlyDeleteRadioButton")).Checked = true);
            Click(form, "OkButton");
            Assert.Equal("The comment field cannot be empty.", Answer());
            SetText(form, "UsageCommentText", "decommissioned");
            Close(form, "OkButton");
            var admin = Server("admin");
            WaitUntil(() => admin.GetCredentialGroup(Servers).Credentials.Count == 0, "db01 to leave the server's tree");
        }

        [Test]
        public void P7_CancelReloadsTheTree()
        {
            Start("alice");
            Select("Mail");
            Close(Open("DeletionForm", () => Main.DeleteEntry()), "CancelButton");
            WaitUntil(() => Count("Mail") == 1, "Mail back in the tree");
            Assert.Single(Server("alice").GetCredentialGroup(Web).Credentials);
        }

        [Test]
        public void P7_NoPermissionIsRefusedAndReloadsTheTree()
        {
            Start("bob");
            Select("Mail");
            Post(() => Main.DeleteEntry());
            Assert.Equal("You do not have permissions to archive or delete the entry \"Mail\"", Answer());
            WaitUntil(() => Count("Mail") == 1, "Mail back in the tree");
            Assert.False(IsOpen("DeletionForm"));
        }
    }
}
