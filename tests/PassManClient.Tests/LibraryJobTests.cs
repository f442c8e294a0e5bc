/*
 * Each test starts a fresh in-process password server, signs a PassManClient in through the
 * authorize-code flow and checks one area of the client: tokens, entries, folders, offline
 * packages, attachments, favourites, rights and account calls, then error reporting. Server
 * failures reach the tests as WebException, whose Message carries the server's description and
 * whose inner WebException holds the HTTP response, which Status reads. Refused sign-ins come as
 * PassManAuthException and an unreachable server as UnableToConnectException. A few tests change
 * the server's data through the StandIn edit hook before it starts, to force token expiry or a
 * version conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using PassMan.Client;
using PassMan.Client.ServiceModels;
using Xunit;
using static PassManClient.Tests.StandIn;

namespace PassManClient.Tests
{
    /// <summary>The library's jobs L1–L8, each through PassManClient against the server stand-in, then the rules they rest on.</summary>
    public class LibraryJobTests
    {
        static readonly Guid Root = new("f0000000-0000-0000-0000-000000000000"), Web = new("f0000000-0000-0000-0000-000000000001"),
            Shops = new("f0000000-0000-0000-0000-000000000002"), Mail = new("e0000000-0000-0000-0000-000000000001"),
            BookShop = new("e0000000-0000-0000-0000-000000000002"), Db01 = new("e0000000-0000-0000-0000-000000000003");

        [Fact]
        public void L1_SignInRefreshesAndClearTokenSignsOut()
        {
            using var server = new StandIn();
            var client = server.SignIn("alice");
            Assert.Equal("alice", client.GetAccountInfo().Username);

            // ClearToken() with no argument still lets the next call succeed as alice, so the
            // client can authenticate again without a new authorization code.
            client.ClearToken();
            Assert.Equal("alice", client.GetAccountInfo().Username);

            // ClearToken(true) leaves the client with nothing to authenticate with, and the
            // server's 401 comes back with its description as the exception message.
            client.ClearToken(true);
            var e = Assert.Throws<WebException>(() => client.GetAccountInfo());
            Assert.Equal(401, Status(e));
            Assert.Equal("The access token is missing, expired or unknown.", e.Message);

            // Another client's token is not this one's; a verifier in Base64 reaches the server intact.
            var other = server.SignIn("bob");
            // A client that never signed in has no token, so the server answers 401.
            Assert.Equal(401, Status(Assert.Throws<WebException>(() => server.NewClient().GetAccountInfo())));
            const string verifier = "a+b/c=";
            // The challenge is the Base64 SHA-256 of the verifier's UTF-8 bytes, as Pkce builds
            // it; afterwards bob's client acts as alice, so the new token replaced the old one.
            other.GetAccessToken(Code(other, "alice", "alice123", Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(verifier)))), verifier);
            Assert.Equal("alice", other.GetAccountInfo().Username);
        }

        [Fact]
        public void L2_Credentials()
        {
            using var server = new StandIn();
            var client = server.SignIn("alice");
            var mail = client.GetCredential(Mail);
            // GetCredential leaves Password null while custom fields and attachment names come
            // with the entry; the password comes only from GetCredentialPassword.
            Assert.Equal(("Mail", "alice@example.com", null, "2468"), (mail.Name, mail.Username, mail.Password, mail.CustomUserFields["PIN"]));
            Assert.Equal("readme.txt", mail.Attachments.Single().FileName);
            Assert.Equal("M4il-Secret", client.GetCredentialPassword(Mail));
            // Db01 needs a usage comment before its password is shown: without one the call fails
            // with the server's message, with one it succeeds.
            Assert.Equal("A usage comment is required for ViewEntryPassword here.", Assert.Throws<WebException>(() => client.GetCredentialPassword(Db01)).Message);
            Assert.Equal("Db01-Root!", client.GetCredentialPassword(Db01, "restoring a backup"));

            var id = client.AddCredential(new SCredential { GroupId = Web, Name = "Wiki", Password = "w1" });
            var id2 = client.AddSerializedCredential(client.SerializeCredential(new SCredential { GroupId = Web, Name = "Chat", Password = "c1" }));
            // This update sends no Password, yet the stored w1 is kept, as the assertion below
            // checks.
            client.UpdateCredential(new SCredential { Id = id, GroupId = Web, Name = "Wiki 2" });
            // The serialized update moves the entry from Web to Shops and changes its password to
            // c2.
            client.UpdateSerializedCredential(id2, client.SerializeCredential(new SCredential { Id = id2, GroupId = Shops, Name = "Chat", Password = "c2" }));
            Assert.Equal(("Wiki 2", "w1"), (client.GetCredential(id).Name, client.GetCredentialPassword(id)));
            Assert.Equal((Shops, "c2"), (client.GetCredential(id2).GroupId, client.GetCredentialPassword(id2)));

            // After archiving, a read of the entry gives 404, while alice is refused the Delete
            // action on the other entry with 403.
            client.DeleteCredential(id, new RemoveOpArguments { Action = DeletionType.Archive });
            Assert.Equal(404, Status(Assert.Throws<WebException>(() => client.GetCredential(id))));
            Assert.Equal(403, Status(Assert.Throws<WebException>(() => client.DeleteCredential(id2, new RemoveOpArguments { Action = DeletionType.Delete }))));
        }

        [Fact]
        public void L3_Folders()
        {
            using var server = new StandIn();
            var client = server.SignIn("admin");
            var tree = client.GetDatabaseHierarchy();
            // The root's children must come back in exactly this order; the sequence comparison
            // fails on any reordering.
            Assert.Equal(new[] { "Web", "Servers", "Finance" }, tree.Children.Select(c => c.Name));
            // The zipped hierarchy must decode to the same tree, compared through the JSON text of
            // both so every field counts.
            Assert.Equal(JsonSerializer.Serialize(tree), JsonSerializer.Serialize(client.GetDatabaseHierarchyZipped()));
            Assert.Equal(Root, client.GetRootCredentialGroupId());
            // For admin the offline hierarchy is not available and the server answers 404.
            Assert.Equal(404, Status(Assert.Throws<WebException>(() => client.GetDatabaseHierarchyOffline())));

            var id = client.AddCredentialGroup(new SCredentialGroup { ParentId = Root, Name = "Team" });
            // One update both renames the folder and moves it from the root to Web.
            client.UpdateCredentialGroup(new SCredentialGroup { Id = id, ParentId = Web, Name = "Team 2" });
            var team = client.GetCredentialGroup(id);
            Assert.Equal(("Team 2", Web), (team.Name, team.ParentId));

            // Custom icons are stored as application fields keyed "CustomIcon:" plus an icon id,
            // here the empty Guid.
            client.UpdateCustomIcons(new SCredentialGroup { Id = Root, CustomApplicationFields = { ["CustomIcon:" + Guid.Empty] = "AQID" } });
            Assert.Equal("AQID", client.GetCredentialGroup(Root).CustomApplicationFields["CustomIcon:" + Guid.Empty]);

            client.DeleteCredentialGroup(id, new RemoveOpArguments { Action = DeletionType.Delete });
            // The folder was moved under Web above, so its removal is checked among Web's
            // children.
            Assert.DoesNotContain(client.GetCredentialGroup(Web).Children, c => c.Id == id);
        }

        [Fact]
        public void L4_Offline()
        {
            using var server = new StandIn();
            var client = server.SignIn("alice");
            Assert.True(client.IsOfflineAvailable());
            Assert.Equal(8, client.GetOfflinePasswordPolicy().PasswordMinLength);
            Assert.Equal(7, client.GetDaysTillOfflineExpiry());

            // Unlike GetCredential, the offline package carries passwords and attachments; alice's
            // tree shows only Web and Servers of the three top folders admin sees in L3.
            var package = client.GetOfflinePackage(null);
            Assert.Equal(new[] { "Web", "Servers" }, package.Root.Children.Select(c => c.Name));
            Assert.Equal("M4il-Secret", package.Root.Children[0].Credentials.Single().Password);
            Assert.Equal("readme.txt", package.Attachments.Single().FileName);
            // The server sets Expiry before this line runs, so it lies just under 7 days ahead;
            // the lower bound allows 0.1 day, about 2.4 hours, of slack.
            Assert.InRange(package.Expiry, DateTimeOffset.Now.AddDays(6.9), DateTimeOffset.Now.AddDays(7));
            // OfflineSync maps entry ids to their passwords.
            Assert.Equal("B00ks-Shop", client.OfflineSync()[BookShop]);

            var bob = server.SignIn("bob");
            // bob may not work offline: the check gives false and the package request gets 403.
            Assert.False(bob.IsOfflineAvailable());
            Assert.Equal(403, Status(Assert.Throws<WebException>(() => bob.GetOfflinePackage(null))));
        }

        [Fact]
        public void L5_Attachments()
        {
            using var server = new StandIn();
            var client = server.SignIn("alice");
            // ValidateAttachments returns the attachment settings as JSON text, read here as a
            // name-to-value map.
            var settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(client.ValidateAttachments());
            Assert.Equal((true, 1), (settings["AttachmentsAllowed"].GetBoolean(), settings["AttachmentSizeMB"].GetInt32()));

            var attachments = client.GetAttachments(Mail);
            Assert.StartsWith("Mail server settings", Encoding.UTF8.GetString(attachments.Single().FileData));
            // The whole list, the fetched attachment plus the new one, is sent back, and the
            // server keeps both in that order.
            attachments.Add(new SAttachment { CredentialObjectId = Mail, FileName = "b.bin", FileData = new byte[] { 1, 2, 3 } });
            client.UpdateAttachments(Mail, attachments);
            Assert.Equal(new[] { "readme.txt", "b.bin" }, client.GetAttachments(Mail).Select(a => a.FileName));

            // 1024 * 1024 + 1 = 1048577 bytes, one byte over the 1 MB from AttachmentSizeMB, so
            // the server refuses the update with this message.
            var big = new SAttachment { FileName = "big.bin", FileData = new byte[1024 * 1024 + 1] };
            Assert.Equal("The attachment big.bin is larger than 1 MB.",
                Assert.Throws<WebException>(() => client.UpdateAttachments(Mail, new List<SAttachment> { big })).Message);
        }

        [Fact]
        public void L6_Favourites()
        {
            using var server = new StandIn();
            var client = server.SignIn("alice");
            // Adding and removing favourites take entry ids as strings, while the list returns
            // entries whose Id is a Guid.
            Assert.Equal(new[] { Mail }, client.GetUserFavourites().Select(c => c.Id));
            client.AddEntryToFavourites(BookShop.ToString());
            client.RemoveEntryFromFavourites(Mail.ToString());
            Assert.Equal(new[] { BookShop }, client.GetUserFavourites().Select(c => c.Id));
        }

        [Fact]
        public void L7_AccountRightsAndInfo()
        {
            using var server = new StandIn();
            var alice = server.SignIn("alice");
            var bob = server.SignIn("bob");
            Assert.Equal("7.11.0", alice.GetServerInfo().ServerVersion);
            Assert.Equal("bob", bob.GetAccountInfo().Username);
            var config = alice.GetClientConfiguration("KeePass");
            // No client configuration exists for this application name, so every field holds its
            // empty value.
            Assert.Equal((false, null, false), (config.HasConfig, config.ConfigXml, config.EnableTriggers));

            // alice may add entries and folders in Web; bob may add neither.
            Assert.Equal((true, true, false, false), (alice.GetCanUserAddEntry(Web), alice.GetCanUserAddGroup(Web), bob.GetCanUserAddEntry(Web), bob.GetCanUserAddGroup(Web)));
            var permissions = alice.GetPermissions(Mail);
            Assert.Equal((true, false), (permissions.Archive, permissions.Delete));
            // Comments are required per entry and per action: of these three, only viewing Db01's
            // password needs one.
            Assert.Equal((true, false, false), (alice.IsCommentRequired(Db01, "ViewEntryPassword"), alice.IsCommentRequired(Db01, "ModifyEntries"),
                alice.IsCommentRequired(Mail, "ViewEntryPassword")));
            // Search ignores case, so MAIL finds the entry named Mail; bob's search for db01 comes
            // back empty.
            Assert.Equal(new[] { Mail }, alice.Search(new SearchArguments { Search = "MAIL" }).Credentials.Select(c => c.Id));
            Assert.Empty(bob.Search(new SearchArguments { Search = "db01" }).Credentials);

            // A wrong old password gives PassManAuthException rather than WebException.
            var wrong = Assert.Throws<PassManAuthException>(() => alice.ChangeUserPassword(new ChangePasswordArguments { OldPassword = "x", NewPassword = "n" }));
            Assert.Equal("The old password is incorrect.", wrong.Message);
            alice.ChangeUserPassword(new ChangePasswordArguments { OldPassword = "alice123", NewPassword = "n3w" });
            // After the change the old password gets no redirect, so Code returns null, while the
            // new one signs in.
            Assert.Null(Code(server.NewClient(), "alice", "alice123", Pkce().Challenge));
            Assert.Equal("alice", server.SignIn("alice", "n3w").GetAccountInfo().Username);
        }

        [Fact]
        public void L8_ErrorsCarryTheServersDescriptionAndUnreachableIsTold()
        {
            using var server = new StandIn();
            var bob = server.SignIn("bob");
            var denied = Assert.Throws<WebException>(() => bob.GetCredentialPassword(Mail));
            Assert.Equal((403, "Access denied: bob lacks the ViewPassword right here."), (Status(denied), denied.Message));

            // Without an error body the status description is the message.
            using (var web = new PassManWebClient())
                Assert.Equal("Not Found", Assert.Throws<WebException>(() => web.DownloadString(server.Url + "nowhere")).Message);

            // Port 1 on loopback is expected to refuse the connection, which the client reports as
            // UnableToConnectException instead of WebException.
            bob.ServerUrl = "http://127.0.0.1:1/";
            Assert.Throws<UnableToConnectException>(() => bob.GetServerInfo());
        }

        [Fact]
        public void ExpiredAccessTokenIsRefreshed()
        {
            // With a 1-second token lifetime, sleeping 1.5 seconds lets the access token expire
            // before the call, which must still succeed as alice.
            using var server = new StandIn(d => d["TokenLifetimeSeconds"] = 1);
            var client = server.SignIn("alice");
            Thread.Sleep(1500);
            Assert.Equal("alice", client.GetAccountInfo().Username);
        }

        [Fact]
        public void RefusedCodeGivesAuthException()
        {
            using var server = new StandIn();
            var client = server.NewClient();
            // The code is tied to this challenge but is redeemed with the verifier of a second
            // random pair from Pkce(), so the server rejects it.
            var code = Code(client, "alice", "alice123", Pkce().Challenge);
            var e = Assert.Throws<PassManAuthException>(() => client.GetAccessToken(code, Pkce().Verifier));
            Assert.Equal("The authorization code is invalid or expired.", e.Message);
        }

        [Fact]
        public void OldClientIsRefusedWithVersionConflict()
        {
            using var server = new StandIn(d => d["MinClientVersion"] = "2.0");
            var client = server.SignIn("alice");
            client.ClientVersion = "1.5.0.0";
            var e = Assert.Throws<WebException>(() => client.GetAccountInfo());
            // The response sits on the inner WebException, as in Status; its 409 carries
            // incompatible_version in a header named like the client identifier header with
            // Identifier replaced by Conflict.
            var response = (HttpWebResponse)((WebException)e.InnerException).Response;
            Assert.Equal((HttpStatusCode.Conflict, "incompatible_version"), (response.StatusCode, response.Headers.Get(PassMan.Client.PassManClient.ClientIdentifierHeader.Replace("Identifier", "Conflict"))));
        }
    }
}
