// Stand-in: the password server's REST API, a small in-memory server loaded from data.json; not part of the product.
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using PassMan.Client;
using PassMan.Client.ServiceModels;

// Builds and runs an HTTPS web app that serves a tree of folders and entries from a JSON file,
// holding every change only in memory and never writing it back. A single middleware runs one
// request at a time. Before the routes, it refuses old client versions, missing client
// certificates, and unknown or expired bearer tokens, and it stores the token's user for the
// handlers. Sign-in trades Basic credentials for a five-minute code, then trades that code or a
// refresh token for new tokens. API routes check the user's row on the nearest folder up the path
// and return copies trimmed to those rights.
PasswordServer.Server.Build(args).Run();

namespace PasswordServer
{
    /// <summary>The data file: settings, users with their rights per folder, the folder tree and the attachments.</summary>
    public class Data
    {
        public string ServerVersion { get; set; }
        public string MinClientVersion { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public int TokenLifetimeSeconds { get; set; } = 3600;
        public bool RequireClientCertificate { get; set; }
        public bool AttachmentsAllowed { get; set; }
        public long AttachmentSizeMB { get; set; }
        public int OfflineExpiryDays { get; set; }
        public SOfflinePasswordPolicy OfflinePasswordPolicy { get; set; } = new();
        public Dictionary<string, SClientConfig> ClientConfigs { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public SCredentialGroup Root { get; set; }
        public List<SAttachment> Attachments { get; set; } = new();
    }

    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool OfflinePermitted { get; set; }
        public List<Guid> Favourites { get; set; } = new();
        public List<Right> Rights { get; set; } = new();
    }

    /// <summary>A user's rights on a folder and its subfolders (until a subfolder has a row of its own).</summary>
    public class Right
    {
        public Guid Folder { get; set; }
        /// <summary>View, ViewPassword, Modify, Add, Archive, Delete.</summary>
        public List<string> Allow { get; set; } = new();
        /// <summary>The action names (as the clients ask for them) that need a usage comment.</summary>
        public List<string> CommentActions { get; set; } = new();
    }

    /// <summary>A refused request: answered with its status and an OAuth-style error body.</summary>
    public class Refused(int status, string error, string description) : Exception(description)
    {
        public int Status { get; } = status;
        public string Error { get; } = error;
    }

    public static class Server
    {
        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = null, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, WriteIndented = true
        };

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var s = new Store(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
            {
                h.ServerCertificate = SelfSignedCertificate();
                // The browser holds the handshake open while the user answers the certificate questions.
                h.HandshakeTimeout = TimeSpan.FromMinutes(10);
                if (s.D.RequireClientCertificate)
                {
                    h.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                    h.AllowAnyClientCertificate();
                }
            }));
            var app = builder.Build();
            var gate = new SemaphoreSlim(1);
            var conflictHeader = PassManClient.ClientIdentifierHeader.Replace("Identifier", "Conflict");

            // One request at a time; checks the client version, the client certificate and the access token; turns refusals into error bodies.
            app.Use(async (c, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    var path = c.Request.Path;
                    if (path.StartsWithSegments("/api") || path.StartsWithSegments("/oauth2/token"))
                    {
                        if (s.D.MinClientVersion != null && Version.TryParse(c.Request.Headers[PassManClient.ClientVersionHeader], out var v)
                            && v < Version.Parse(s.D.MinClientVersion))
                        {
                            c.Response.Headers[conflictHeader] = "incompatible_version";
                            throw new Refused(409, "incompatible_version", "Client version " + v + " is older than the oldest this server accepts (" + s.D.MinClientVersion + ").");
                        }
                        if (s.D.RequireClientCertificate && c.Connection.ClientCertificate == null)
                            throw new Refused(403, "client_certificate_required", "This server requires a client certificate.");
                    }
                    if (path.StartsWithSegments("/api"))
                    {
                        var token = c.Request.Headers.Authorization.ToString();
                        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                            token = token.Substring(7);
                        if (!s.Access.TryGetValue(token, out var t) || t.Expires < DateTimeOffset.Now)
                        {
                            c.Response.Headers.WWWAuthenticate = "Bearer";
                            throw new Refused(401, "invalid_token", "The access token is missing, expired or unknown.");
                        }
                        c.Items["user"] = t.User;
                    }
                    await next(c);
                }
                catch (Refused r)
                {
                    await WriteError(c, r.Status, r.Error, r.Message);
                }
                catch (JsonException)
                {
                    await WriteError(c, 400, "invalid_request", "The request body is not valid JSON for this call.");
                }
                finally
                {
                    gate.Release();
                }
            });

            MapSignIn(app, s);
            MapApi(app.MapGroup("/api/v5/rest"), s);
            return app;
        }

        static Task WriteError(HttpContext c, int status, string error, string description)
        {
            c.Response.StatusCode = status;
            return c.Response.WriteAsJsonAsync(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description });
        }

        static void MapSignIn(WebApplication app, Store s)
        {
            app.MapGet("/oauth2/authorize", (HttpContext c) =>
            {
                var q = c.Request.Query;
                if (q["client_id"] != s.D.ClientId || q["redirect_uri"] != s.D.RedirectUri)
                    throw new Refused(400, "invalid_client", "Unknown client or redirect URI.");
                if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                    throw new Refused(400, "invalid_request", "Only the code flow with an S256 code challenge is supported.");
                var user = BasicUser(c, s);
                if (user == null)
                {
                    c.Response.Headers.WWWAuthenticate = "Basic realm=\"Password Server\"";
                    throw new Refused(401, "access_denied", "Invalid Username or Password");
                }
                var code = NewSecret();
                s.Codes[code] = (user, q["code_challenge"].ToString(), DateTimeOffset.Now.AddMinutes(5));
                return Results.Redirect(s.D.RedirectUri + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"].ToString()));
            });

            app.MapPost("/oauth2/token", async (HttpContext c) =>
            {
                var f = await c.Request.ReadFormAsync();
                if (f["client_id"] != s.D.ClientId)
                    throw new Refused(400, "invalid_client", "Unknown client.");
                User user;
                switch (f["grant_type"].ToString())
                {
                    case "authorization_code":
                        var verifier = f["code_verifier"].ToString();
                        if (!s.Codes.Remove(f["code"].ToString(), out var g) || g.Expires < DateTimeOffset.Now || f["redirect_uri"] != s.D.RedirectUri
                            || Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))) != g.Challenge)
                            throw new Refused(400, "invalid_grant", "The authorization code is invalid or expired.");
                        user = g.User;
                        break;
                    case "refresh_token":
                        if (!s.Refresh.Remove(f["refresh_token"].ToString(), out user))
                            throw new Refused(400, "invalid_grant", "The refresh token is invalid.");
                        break;
                    default:
                        throw new Refused(400, "unsupported_grant_type", "Only authorization_code and refresh_token are supported.");
                }
                string access = NewSecret(), refresh = NewSecret();
                s.Access[access] = (user, DateTimeOffset.Now.AddSeconds(s.D.TokenLifetimeSeconds));
                s.Refresh[refresh] = user;
                return Results.Json(new Dictionary<string, object>
                {
                    ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = s.D.TokenLifetimeSeconds, ["refresh_token"] = refresh
                });
            });
        }

        static void MapApi(RouteGroupBuilder api, Store s)
        {
            static User U(HttpContext c) => (User)c.Items["user"];
            static IResult J(object value) => Results.Json(value, Json);
            static async Task<T> Body<T>(HttpContext c) => await JsonSerializer.DeserializeAsync<T>(c.Request.Body, Json) ?? throw new JsonException();

            // Entries
            api.MapGet("/credential/{id:guid}", (HttpContext c, Guid id) =>
            {
                var (e, f) = s.Entry(id);
                s.Need(U(c), f.Id, "View");
                return J(s.EntryView(U(c), e, f.Id, false));
            });
            api.MapPost("/credential/{id:guid}/password", async (HttpContext c, Guid id) =>
            {
                var comment = (await Body<SUsageComment>(c)).Comment;
                var (e, f) = s.Entry(id);
                s.Need(U(c), f.Id, "ViewPassword");
                s.NeedComment(U(c), f.Id, "ViewEntryPassword", comment);
                return J(e.Password);
            });
            api.MapPost("/credential/sync", async (HttpContext c) =>
            {
                var package = s.OfflineTree(U(c), (await Body<SUsageComment>(c)).Comment);
                return J(Store.Entries(package).Where(e => e.Password != null).ToDictionary(e => e.Id, e => e.Password));
            });
            api.MapPost("/credential", async (HttpContext c) =>
            {
                // AddCredential sends a bare entry, AddSerializedCredential the {Item, Comment} wrapper.
                var doc = await Body<JsonElement>(c);
                var item = (doc.TryGetProperty("Item", out var wrapped) ? wrapped : doc).Deserialize<SCredential>(Json);
                var folder = s.Folder(item.GroupId);
                s.Need(U(c), folder.Id, "Add");
                item.Id = s.NewId(item.Id);
                item.Created = item.Modified = DateTimeOffset.Now;
                item.Attachments = new();
                folder.Credentials.Add(item);
                return J(item.Id);
            });
            api.MapPatch("/credential/{id:guid}", async (HttpContext c, Guid id) =>
            {
                var w = await Body<SActionCommentRequiredWrapper<SCredential>>(c);
                var (e, f) = s.Entry(id);
                s.Need(U(c), f.Id, "Modify");
                var item = w.Item;
                if (item.GroupId != Guid.Empty && item.GroupId != f.Id)
                {
                    var target = s.Folder(item.GroupId);
                    s.Need(U(c), target.Id, "Add");
                    s.NeedComment(U(c), f.Id, "MoveEntries", w.Comment);
                    f.Credentials.Remove(e);
                    target.Credentials.Add(e);
                    e.GroupId = target.Id;
                }
                else
                    s.NeedComment(U(c), f.Id, "ModifyEntries", w.Comment);
                (e.Name, e.Username, e.Url, e.Notes, e.Expires) = (item.Name, item.Username, item.Url, item.Notes, item.Expires);
                (e.TOTPIssuer, e.TOTPSecret, e.TOTPDigits, e.TOTPPeriod) = (item.TOTPIssuer, item.TOTPSecret, item.TOTPDigits, item.TOTPPeriod);
                e.CustomUserFields = item.CustomUserFields ?? e.CustomUserFields;
                e.CustomApplicationFields = item.CustomApplicationFields ?? e.CustomApplicationFields;
                e.Tags = item.Tags ?? e.Tags;
                e.Password = item.Password ?? e.Password;  // a client that has not read the password leaves it out
                e.Modified = DateTimeOffset.Now;
                return Results.Ok();
            });
            api.MapDelete("/credential/{id:guid}", async (HttpContext c, Guid id) =>
            {
                var args = await Body<RemoveOpArguments>(c);
                var (e, f) = s.Entry(id);
                s.Remove(U(c), f.Id, args, "DeleteEntries");
                f.Credentials.Remove(e);
                s.Removed(e.Id, args);
                return Results.Ok();
            });

            // Folders
            api.MapGet("/credentialgroup", (HttpContext c) => J(s.View(U(c), s.D.Root, false)));
            api.MapGet("/credentialgroupzipped", (HttpContext c) =>
            {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry("testzip").Open())
                    JsonSerializer.Serialize(entry, s.View(U(c), s.D.Root, false), Json);
                return Results.Bytes(zip.ToArray(), "application/zip");
            });
            api.MapGet("/credentialgroupoffline", () =>
            {
                throw new Refused(404, "not_supported", "This call is not supported by the v5 API; use offlinepackage.");
            });
            api.MapGet("/credentialgroup/root", () => J(s.D.Root.Id));
            api.MapGet("/credentialgroup/{id:guid}", (HttpContext c, Guid id) =>
            {
                var g = s.Folder(id);
                s.Need(U(c), id, "View");
                return J(s.View(U(c), g, false));
            });
            api.MapPost("/credentialgroup", async (HttpContext c) =>
            {
                var item = await Body<SCredentialGroup>(c);
                var parent = s.Folder(item.ParentId);
                s.Need(U(c), parent.Id, "Add");
                item.Id = s.NewId(item.Id);
                item.Created = item.Modified = DateTimeOffset.Now;
                (item.Children, item.Credentials) = (new(), new());
                parent.Children.Add(item);
                return J(item.Id);
            });
            api.MapPatch("/credentialgroup/{id:guid}", async (HttpContext c, Guid id) =>
            {
                var w = await Body<SActionCommentRequiredWrapper<SCredentialGroup>>(c);
                var g = s.Folder(id);
                s.Need(U(c), id, "Modify");
                var item = w.Item;
                if (g != s.D.Root && item.ParentId != Guid.Empty && item.ParentId != g.ParentId)
                {
                    var target = s.Folder(item.ParentId);
                    if (s.Path(target.Id).Contains(g))
                        throw new Refused(400, "invalid_request", "A folder cannot be moved into itself.");
                    s.Need(U(c), target.Id, "Add");
                    s.NeedComment(U(c), id, "MoveFolders", w.Comment);
                    s.Folder(g.ParentId).Children.Remove(g);
                    target.Children.Add(g);
                    g.ParentId = target.Id;
                }
                else
                    s.NeedComment(U(c), id, "ModifyFolderNames", w.Comment);
                (g.Name, g.Notes, g.Expires) = (item.Name, item.Notes, item.Expires);
                g.CustomUserFields = item.CustomUserFields ?? g.CustomUserFields;
                g.CustomApplicationFields = item.CustomApplicationFields ?? g.CustomApplicationFields;
                g.Tags = item.Tags ?? g.Tags;
                g.Modified = DateTimeOffset.Now;
                return Results.Ok();
            });
            api.MapPatch("/credentialgroup/{id:guid}/icons", async (HttpContext c, Guid id) =>
            {
                // The icon library travels as "CustomIcon:<guid>" fields of the root folder.
                var item = await Body<SCredentialGroup>(c);
                var g = s.Folder(id);
                s.Need(U(c), id, "Modify");
                foreach (var key in g.CustomApplicationFields.Keys.Where(k => k.StartsWith("CustomIcon:")).ToList())
                    g.CustomApplicationFields.Remove(key);
                foreach (var icon in (item.CustomApplicationFields ?? new()).Where(f => f.Key.StartsWith("CustomIcon:")))
                    g.CustomApplicationFields[icon.Key] = icon.Value;
                return Results.Ok();
            });
            api.MapDelete("/credentialgroup/{id:guid}", async (HttpContext c, Guid id) =>
            {
                var args = await Body<RemoveOpArguments>(c);
                var g = s.Folder(id);
                if (g == s.D.Root)
                    throw new Refused(400, "invalid_request", "The root folder cannot be removed.");
                s.Remove(U(c), id, args, "DeleteFolders");
                s.Folder(g.ParentId).Children.Remove(g);
                foreach (var e in Store.Entries(g).ToList())
                    s.Removed(e.Id, args);
                return Results.Ok();
            });

            // Offline
            api.MapPost("/offlinepackage", async (HttpContext c) =>
            {
                var root = s.OfflineTree(U(c), (await Body<SUsageComment>(c)).Comment);
                var ids = Store.Entries(root).Select(e => e.Id).ToHashSet();
                var expiry = s.OfflineExpiry[U(c).Username] = DateTimeOffset.Now.AddDays(s.D.OfflineExpiryDays);
                return J(new SOfflinePackage { Root = root, Attachments = s.D.Attachments.Where(a => ids.Contains(a.CredentialObjectId)).ToList(), Expiry = expiry });
            });
            api.MapGet("/getofflinepasswordpolicy", () => J(s.D.OfflinePasswordPolicy));
            api.MapGet("/isofflineavailable", (HttpContext c) => J(U(c).OfflinePermitted));
            api.MapGet("/GetDaysTillOfflineExpiry", (HttpContext c) =>
            {
                // Days left on the last package this user took, or a new package's lifetime.
                if (!U(c).OfflinePermitted)
                    return J(0);
                return J(s.OfflineExpiry.TryGetValue(U(c).Username, out var expiry)
                    ? Math.Max(0, (int)Math.Ceiling((expiry - DateTimeOffset.Now).TotalDays)) : s.D.OfflineExpiryDays);
            });

            // Attachments
            api.MapGet("/credentials/{id:guid}/attachments", (HttpContext c, Guid id) =>
            {
                s.Need(U(c), s.Entry(id).Folder.Id, "View");
                return J(s.D.Attachments.Where(a => a.CredentialObjectId == id).ToList());
            });
            api.MapPut("/credentials/{id:guid}/attachments", async (HttpContext c, Guid id) =>
            {
                var list = await Body<List<SAttachment>>(c);
                s.Need(U(c), s.Entry(id).Folder.Id, "Modify");
                if (list.Count > 0 && !s.D.AttachmentsAllowed)
                    throw new Refused(403, "attachments_not_allowed", "Attachments are not permitted on this server.");
                var tooBig = list.FirstOrDefault(a => (a.FileData?.Length ?? 0) > s.D.AttachmentSizeMB * 1024 * 1024);
                if (tooBig != null)
                    throw new Refused(400, "attachment_too_large", "The attachment " + tooBig.FileName + " is larger than " + s.D.AttachmentSizeMB + " MB.");
                s.D.Attachments.RemoveAll(a => a.CredentialObjectId == id);
                foreach (var a in list)
                {
                    a.CredentialObjectId = id;
                    a.AttachmentId = a.AttachmentId == Guid.Empty ? Guid.NewGuid() : a.AttachmentId;
                    a.FileData ??= Array.Empty<byte>();
                    s.D.Attachments.Add(a);
                }
                return Results.Ok();
            });
            api.MapGet("/CheckAttachment", () => J(new { s.D.AttachmentsAllowed, s.D.AttachmentSizeMB }));

            // Favourites
            api.MapGet("/UserFavourites", (HttpContext c) =>
                J(Store.Entries(s.View(U(c), s.D.Root, false)).Where(e => U(c).Favourites.Contains(e.Id)).ToList()));
            api.MapPost("/UserFavourites/{id:guid}", (HttpContext c, Guid id) =>
            {
                s.Need(U(c), s.Entry(id).Folder.Id, "View");
                if (!U(c).Favourites.Contains(id))
                    U(c).Favourites.Add(id);
                return Results.Ok();
            });
            api.MapDelete("/UserFavourites/{id:guid}", (HttpContext c, Guid id) =>
            {
                U(c).Favourites.Remove(id);
                return Results.Ok();
            });

            // Account, rights and info
            api.MapGet("/about", (HttpContext c) => J(new SAboutServer
            {
                ServerVersion = s.D.ServerVersion,
                NetVersion = RuntimeInformation.FrameworkDescription,
                OsVersion = RuntimeInformation.OSDescription,
                PortSettings = c.Request.Scheme + " on port " + c.Connection.LocalPort,
                DnsInformation = Dns.GetHostName()
            }));
            api.MapGet("/account", (HttpContext c) => J(new SAccountInfo { Username = U(c).Username }));
            api.MapGet("/configuration/{client}", (string client) =>
            {
                s.D.ClientConfigs.TryGetValue(client, out var config);
                return J(new SClientConfig
                {
                    Name = client, HasConfig = !string.IsNullOrEmpty(config?.ConfigXml), ConfigXml = config?.ConfigXml, EnableTriggers = config?.EnableTriggers ?? false
                });
            });
            api.MapGet("/canuseraddentry/{id:guid}", (HttpContext c, Guid id) => J(s.Can(U(c), s.Folder(id).Id, "Add")));
            api.MapGet("/canuseraddgroup/{id:guid}", (HttpContext c, Guid id) => J(s.Can(U(c), s.Folder(id).Id, "Add")));
            api.MapGet("/permissions/{id:guid}", (HttpContext c, Guid id) =>
            {
                var folder = s.FolderOf(id);
                return J(new SCredentialObjectPermissions { Archive = s.Can(U(c), folder, "Archive"), Delete = s.Can(U(c), folder, "Delete") });
            });
            api.MapPost("/iscommentrequired/{id:guid}", async (HttpContext c, Guid id) =>
            {
                var action = (await Body<SCommentAction>(c)).ActionName;
                return J(s.RightAt(U(c), s.FolderOf(id)).CommentActions.Contains(action));
            });
            api.MapPost("/search", async (HttpContext c) =>
            {
                var text = (await Body<SearchArguments>(c)).Search ?? "";
                bool Match(string value) => value != null && value.Contains(text, StringComparison.OrdinalIgnoreCase);
                var root = s.View(U(c), s.D.Root, false);
                var folders = Store.Folders(root).Where(f => f.HasViewEntryContentsAccess).ToList();
                return J(new SSearchResults
                {
                    Credentials = folders.SelectMany(f => f.Credentials)
                        .Where(e => Match(e.Name) || Match(e.Username) || Match(e.Url) || Match(e.Notes) || e.Tags.Any(t => Match(t.Name)) || e.CustomUserFields.Values.Any(Match))
                        .Select(e => new SCredentialSearchResult { Id = e.Id }).ToList(),
                    Groups = folders.Where(f => Match(f.Name))
                        .Select(f => new SCredentialGroupSearchResult { Id = f.Id, Name = f.Name, FullPath = string.Join("/", s.Path(f.Id).Select(p => p.Name)) }).ToList()
                });
            });
            api.MapPut("/currentuser/password", async (HttpContext c) =>
            {
                var args = await Body<ChangePasswordArguments>(c);
                if (args.OldPassword != U(c).Password)
                    throw new Refused(400, "invalid_grant", "The old password is incorrect.");
                if (string.IsNullOrEmpty(args.NewPassword))
                    throw new Refused(400, "invalid_request", "The new password must not be empty.");
                U(c).Password = args.NewPassword;
                return Results.Ok();
            });
        }

        static User BasicUser(HttpContext c, Store s)
        {
            var header = c.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
                return s.D.Users.FirstOrDefault(u => string.Equals(u.Username, pair[0], StringComparison.OrdinalIgnoreCase) && pair.Length == 2 && u.Password == pair[1]);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        /// <summary>Made at each start, for --urls https://...; clients see an untrusted issuer.</summary>
        static X509Certificate2 SelfSignedCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }
    }

    /// <summary>The server's state: the data file's content, plus codes, tokens and offline packages handed out.</summary>
    public class Store
    {
        public readonly Data D;
        public readonly Dictionary<string, (User User, string Challenge, DateTimeOffset Expires)> Codes = new();
        public readonly Dictionary<string, (User User, DateTimeOffset Expires)> Access = new();
        public readonly Dictionary<string, User> Refresh = new();
        public readonly Dictionary<string, DateTimeOffset> OfflineExpiry = new();

        public Store(string path)
        {
            D = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Server.Json);
            Link(D.Root, Guid.Empty);
        }

        /// <summary>Sets each folder's ParentId and each entry's GroupId from the tree, so the data file need not.</summary>
        static void Link(SCredentialGroup g, Guid parent)
        {
            g.ParentId = parent;
            g.Children ??= new();
            g.Credentials ??= new();
            g.Credentials.ForEach(e => e.GroupId = g.Id);
            g.Children.ForEach(c => Link(c, g.Id));
        }

        public static IEnumerable<SCredentialGroup> Folders(SCredentialGroup g) => g.Children.SelectMany(Folders).Prepend(g);

        public static IEnumerable<SCredential> Entries(SCredentialGroup g) => Folders(g).SelectMany(f => f.Credentials);

        public SCredentialGroup Folder(Guid id) =>
            Folders(D.Root).FirstOrDefault(f => f.Id == id) ?? throw new Refused(404, "not_found", "There is no folder with the id " + id + ".");

        public (SCredential Entry, SCredentialGroup Folder) Entry(Guid id)
        {
            var folder = Folders(D.Root).FirstOrDefault(f => f.Credentials.Any(e => e.Id == id))
                ?? throw new Refused(404, "not_found", "There is no entry with the id " + id + ".");
            return (folder.Credentials.First(e => e.Id == id), folder);
        }

        /// <summary>The folder itself, or the folder an entry is in.</summary>
        public Guid FolderOf(Guid id) => Folders(D.Root).Any(f => f.Id == id) ? id : Entry(id).Folder.Id;

        /// <summary>The folders from the root down to the given one.</summary>
        public List<SCredentialGroup> Path(Guid id)
        {
            var path = new List<SCredentialGroup>();
            for (var g = Folder(id); ; g = Folder(g.ParentId))
            {
                path.Insert(0, g);
                if (g == D.Root)
                    return path;
            }
        }

        /// <summary>The user's row on the nearest folder, from this one up, that has one.</summary>
        public Right RightAt(User u, Guid folder) =>
            Path(folder).Select(f => u.Rights.FirstOrDefault(r => r.Folder == f.Id)).LastOrDefault(r => r != null) ?? new Right();

        public bool Can(User u, Guid folder, string right) => RightAt(u, folder).Allow.Contains(right);

        public void Need(User u, Guid folder, string right)
        {
            if (!Can(u, folder, right))
                throw new Refused(403, "access_denied", "Access denied: " + u.Username + " lacks the " + right + " right here.");
        }

        public void NeedComment(User u, Guid folder, string action, string comment)
        {
            if (string.IsNullOrWhiteSpace(comment) && RightAt(u, folder).CommentActions.Contains(action))
                throw new Refused(403, "comment_required", "A usage comment is required for " + action + " here.");
        }

        /// <summary>Checks the right for an archive (the default) or a delete, and the usage comment.</summary>
        public void Remove(User u, Guid folder, RemoveOpArguments args, string commentAction)
        {
            Need(u, folder, args.Action == DeletionType.Delete ? "Delete" : "Archive");
            NeedComment(u, folder, commentAction, args.Comment);
        }

        /// <summary>An archived entry only leaves the tree; a deleted one also loses its attachments and favourite marks.</summary>
        public void Removed(Guid id, RemoveOpArguments args)
        {
            if (args.Action == DeletionType.Delete)
            {
                D.Attachments.RemoveAll(a => a.CredentialObjectId == id);
                D.Users.ForEach(u => u.Favourites.Remove(id));
            }
        }

        /// <summary>A new item keeps the id its client gave it (so a subtree can be sent parent first), unless it is empty or taken.</summary>
        public Guid NewId(Guid wanted) =>
            wanted != Guid.Empty && !Folders(D.Root).Any(f => f.Id == wanted || f.Credentials.Any(e => e.Id == wanted)) ? wanted : Guid.NewGuid();

        /// <summary>
        /// The folder as the user sees it: folders the user may view, with their entries and the user's rights on them, and the folders
        /// above those; passwords only where asked for and allowed.
        /// </summary>
        public SCredentialGroup View(User u, SCredentialGroup g, bool passwords)
        {
            var right = RightAt(u, g.Id);
            var view = right.Allow.Contains("View");
            var children = g.Children.Select(c => View(u, c, passwords)).Where(c => c != null).ToList();
            if (!view && children.Count == 0 && g != D.Root)
                return null;
            var copy = Clone(g);
            copy.Children = children;
            copy.Credentials = view ? g.Credentials.Select(e => EntryView(u, e, g.Id, passwords)).ToList() : new();
            copy.HasViewEntryContentsAccess = view;
            copy.HasModifyEntriesAccess = right.Allow.Contains("Modify");
            return copy;
        }

        public SCredential EntryView(User u, SCredential e, Guid folder, bool password)
        {
            var right = RightAt(u, folder).Allow;
            var copy = Clone(e);
            copy.HasViewEntryContentsAccess = copy.HasViewTOTPAccess = right.Contains("View");
            copy.HasViewEntryPasswordAccess = right.Contains("ViewPassword");
            copy.HasModifyEntriesAccess = copy.HasModifyTOTPAccess = right.Contains("Modify");
            copy.Password = password && copy.HasViewEntryPasswordAccess ? e.Password : null;
            copy.Attachments = D.Attachments.Where(a => a.CredentialObjectId == e.Id)
                .Select(a => new SAttachmentInfo { CredentialObjectId = e.Id, AttachmentId = a.AttachmentId, FileName = a.FileName, FileSize = a.FileData.Length }).ToList();
            return copy;
        }

        /// <summary>The tree with passwords for a user allowed to work offline (with a usage comment where the root asks for one).</summary>
        public SCredentialGroup OfflineTree(User u, string comment)
        {
            if (!u.OfflinePermitted)
                throw new Refused(403, "access_denied", "Offline access is not permitted for " + u.Username + ".");
            NeedComment(u, D.Root.Id, "ViewOffline", comment);
            return View(u, D.Root, true);
        }

        static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Server.Json), Server.Json);
    }
}
