/*
 * Wraps a password manager's REST API for a desktop client, covering credentials, credential
 * groups, offline packages, attachments, favourites and permissions, and signs the user in through
 * an OAuth2 authorization-code flow with a PKCE challenge. GetAuthorizeUrl builds the page the
 * user visits, and the public GetAccessToken exchanges the returned code. StoreToken then keeps
 * the access and refresh tokens in SecureStrings together with an expiry time. Every API method
 * builds a fresh PassManWebClient through GetPassManWebClient, which adds the identity headers and
 * an Authorization value from the private GetAccessToken; that method reuses the cached token or
 * silently redeems the refresh token. The constructor installs a process-wide TLS certificate
 * callback and protocol set, so these settings are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using PassMan.Client.ServiceModels;
using System.IO.Compression;
using System.IO;
using System.Net.Http;

namespace PassMan.Client
{
	public class PassManClient
	{
        /// <summary>
        /// Stays null until the AccessToken setter first runs, but the getter never decodes it
        /// while null: TokenExpiry starts at DateTimeOffset.MinValue, so the first read fails the
        /// expiry test and goes through ClearToken, which assigns a fresh SecureString.
        /// </summary>
        private SecureString _accessToken;
        private string _clientCertThumbprint;

        /// <summary>
        /// Thumbprint of the client certificate sent with every request. A sign-in may choose
        /// another one than the client was built with.
        /// </summary>
        public string ClientCertThumbprint
        {
            get { return _clientCertThumbprint; }
            set { _clientCertThumbprint = value; }
        }
 
        private const string AuthorizePath               = "oauth2/authorize";
        private const string TokenPath                   = "oauth2/token";
        private const string ApiBasePath                 = "api/v5/rest";

        public string ServerUrl { get; set; }

        private string ServiceEndpoint
        {
            get
            {
                return ServerUrl + ApiBasePath;
            }
        }

        private string TokenEndpoint
        {
	        get
	        {
                return ServerUrl + TokenPath;
	        }
        }

        #region Client Identity

        public string ClientIdentifier { get; set; }

        public string ClientVersion { get; set; }

        public string MacAddresses { get; set; }

        public string RedirectUrl { get; set; }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string Cookies { get; set; }

        #endregion

        /* The access token is kept in a SecureString and only decoded into a managed string when necessary. */
        private string AccessToken
        {
            get
            {
                // A token past its expiry is wiped and null is returned, which sends the private
                // GetAccessToken on to the refresh-token grant.
                if(DateTimeOffset.Now < TokenExpiry)
                    return DecodeSecureString(_accessToken);

                ClearToken();
                return null;
            }
            set
            {
                // Every assignment replaces the whole SecureString, null included, so after the
                // first set the field always holds an instance, which is empty for null.
                _accessToken = new SecureString();

                if (value == null)
                    return;

                foreach (char c in value)
                    _accessToken.AppendChar(c);
            }
        }

        private SecureString _refreshToken = new SecureString();

        /* The refresh token is kept in a SecureString and lives in unmanaged memory.
         * A copy is left on the heap as a managed string when it is decoded, however.
         */
        private string RefreshToken
        {
            // _refreshToken is initialised above and the setter never leaves it null, so this
            // yields an empty string rather than throwing when no refresh token is held.
            get { return DecodeSecureString(_refreshToken); }
            set
            {
                _refreshToken = new SecureString();
                if (value == null) { return; }
                foreach (char c in value) { _refreshToken.AppendChar(c); }
            }
        }

        private DateTimeOffset TokenExpiry { get; set; }

        public void ClearToken(bool clearRefreshToken = false)
        {
            AccessToken = null;
            // Setting the expiry to now makes the AccessToken getter's strict comparison fail from
            // here on, even if a token were assigned again without a new expiry.
            TokenExpiry = DateTimeOffset.Now;
            // By default the refresh token survives, so the next request can still obtain a new
            // access token without asking the user to sign in again.
            if(clearRefreshToken) { RefreshToken = null; }
        }

        public delegate bool UntrustedCertificateQuery();

        public delegate bool SslPolicyErrorsQuery(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors errors);

        public PassManClient(
            string clientId, string deviceId, string deviceName, string redirectUrl,
            UntrustedCertificateQuery validator,
            SslPolicyErrorsQuery sslValidator = null,
            string clientCertThumbprint = null)
        {
            // A caller that passes no SSL check gets DefaultSslValidator, which tolerates only
            // chain errors.
            sslValidator = sslValidator ?? DefaultSslValidator;
            // The validator state is static and global, so the delegates of the most recently
            // constructed client apply to every instance in the process.
            PassManClientTransportCertificateValidator.EnableValidator(validator, sslValidator);
            _clientCertThumbprint = clientCertThumbprint;
            ClientIdentifier = clientId;
            DeviceId = deviceId;
            DeviceName = deviceName;
            RedirectUrl = redirectUrl;

            /* force supported server protocols */
            try
            {
                // ServicePointManager settings are process-wide, so this also changes the
                // protocols used by any other HTTP code in the same process.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                /*
                 * Older runtimes may not support these protocols;
                 * keep the default protocols in that case.
                 */
            }
        }

        /// <summary>
        /// Masks out the chain-error flag before testing. For example, RemoteCertificateChainErrors
        /// alone gives None and returns true, while RemoteCertificateChainErrors plus
        /// RemoteCertificateNameMismatch leaves the mismatch flag set and returns false.
        /// </summary>
        static bool DefaultSslValidator(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // Chain errors are left to the chain check and the user's approval of untrusted certificates.
            return (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
        }

        public static string DecodeSecureString(SecureString s)
        {
            if (s == null)
                throw new ArgumentNullException("s");
            // The handle starts at zero so the finally block has a defined value even if the
            // conversion throws before assigning it.
            IntPtr unmanagedHandle = IntPtr.Zero;
            try
            {
                unmanagedHandle = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(s);
                return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(unmanagedHandle);
            }
            finally
            {
                // Zeroes the unmanaged BSTR copy before freeing it. The managed string already
                // returned is not affected and stays on the heap.
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(unmanagedHandle);
            }
        }

        private PassManWebClient GetPassManWebClient()
        {
            // A new client is built for each call, so the headers and token reflect the properties
            // as they stand at call time.
            var pmwc = new PassManWebClient(_clientCertThumbprint, Cookies);
            pmwc.Headers[ClientIdentifierHeader] = ClientIdentifier;
            pmwc.Headers[ClientVersionHeader]    = ClientVersion;
            pmwc.Headers[MacAddressesHeader]     = MacAddresses;

            pmwc.Headers[HttpRequestHeader.Accept]        = "application/json; charset=utf-8";
            pmwc.Headers[HttpRequestHeader.ContentType]   = "application/json; charset=utf-8";
            // The raw token is sent with no scheme prefix. This is null when no token is cached
            // and no refresh token is held, and it can throw an authentication exception if the
            // refresh request fails.
            pmwc.Headers[HttpRequestHeader.Authorization] = GetAccessToken();
            return pmwc;
        }

        public string GetAuthorizeUrl(string codeChallenge, string state)
        {
            // An empty ServerUrl is rejected as well as a null one, since neither can form an
            // absolute URL.
            if (string.IsNullOrEmpty(ServerUrl))
                throw new ArgumentNullException("ServerUrl");

            // S256 tells the server that codeChallenge is the base64url SHA-256 of the verifier,
            // which the caller later passes to GetAccessToken(authCode, codeVerifier); state is
            // echoed back to the redirect URL.
            var queryItems = new Dictionary<string, string> {
                { "client_id", ClientIdentifier },
                { "response_type", "code"},
                { "redirect_uri", RedirectUrl },
                { "code_challenge", codeChallenge },
                { "code_challenge_method", "S256" },
                { "device_id", DeviceId},
                { "device_name", DeviceName},
                { "state", state}
            };
            // Each value is URL-encoded here. A null value encodes to null and produces an empty
            // parameter such as "state=".
            var queryString = string.Join("&", queryItems
                .Select(kvp => kvp.Key + "=" + WebUtility.UrlEncode(kvp.Value)));
            return ServerUrl + AuthorizePath + "?" + queryString;
        }

        //user visits AuthorizeUrl

        private string GetAccessToken()
        {
            // This method gets an access token, one way or another
            // It will prefer a cached value if available
            if(AccessToken != null) { return AccessToken; }

            // if a cached value is not available, we need to request one, or refresh based on the refresh token
            // if we don't have a refresh token either, we can flat out fail now
            if(string.IsNullOrEmpty(RefreshToken)) { return null; }

            // This is the refresh-token grant, posted as a form rather than JSON, so it uses its
            // own web client instead of GetPassManWebClient; that would recurse into this method
            // for the Authorization header.
            using(var webClient = new PassManWebClient(_clientCertThumbprint, Cookies))
            {
                webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                webClient.Headers[ClientIdentifierHeader] = ClientIdentifier;
                webClient.Headers[ClientVersionHeader]    = ClientVersion;
                webClient.Headers[MacAddressesHeader]     = MacAddresses;

                // Values that can contain reserved characters are encoded while building the
                // dictionary, because the join below adds them without encoding.
                var queryItems = new Dictionary<string, string> {
                    { "client_id", ClientIdentifier },
                    { "grant_type", "refresh_token"},
                    { "refresh_token", WebUtility.UrlEncode(RefreshToken)},
                    { "redirect_uri", WebUtility.UrlEncode(RedirectUrl) },
                };
                var formData = string.Join("&", queryItems
                                               .Select(kvp => kvp.Key + "=" + kvp.Value));
                string response;
                // Transport and HTTP errors from the token endpoint surface as
                // PassManAuthException, with the original exception kept as the inner one.
                try { response = webClient.UploadString(TokenEndpoint, "POST", formData); }
                catch(WebException e) { throw new PassManAuthException(e.Message, e); }
                // StoreToken replaces the refresh token with the one in this response as well, so
                // a rotated refresh token is kept for the next renewal.
                StoreToken(response);
                return AccessToken;
            }
        }

        /// <summary>
        /// Second half of the sign-in flow: exchanges the code the redirect delivered, plus the
        /// PKCE verifier whose hash went into GetAuthorizeUrl, for tokens.
        /// </summary>
        public string GetAccessToken(string authCode, string codeVerifier)
        {
            using(var webClient = new PassManWebClient(_clientCertThumbprint, Cookies))
            {
                webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                webClient.Headers[ClientIdentifierHeader] = ClientIdentifier;
                webClient.Headers[ClientVersionHeader]    = ClientVersion;
                webClient.Headers[MacAddressesHeader]     = MacAddresses;

                var queryItems = new Dictionary<string, string> {
                    { "client_id", ClientIdentifier },
                    { "grant_type", "authorization_code"},
                    { "code", WebUtility.UrlEncode(authCode)},
                    { "redirect_uri", WebUtility.UrlEncode(RedirectUrl) },
                    { "code_verifier", WebUtility.UrlEncode(codeVerifier) }
                };
                var formData = string.Join("&", queryItems
                                               .Select(kvp => kvp.Key + "=" + kvp.Value));
                string response;
                try { 	response = webClient.UploadString(TokenEndpoint, "POST", formData); }
                catch(WebException e) { throw new PassManAuthException(e.Message, e); }
                StoreToken(response);
                // The result is read back through the expiry check, so an expires_in of "0" stores
                // a token but returns null, because now is not earlier than now plus zero seconds.
                return AccessToken;
            }
        }
        private void StoreToken(string response)
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new LongToStringJsonConverter());
            // The whole token response is read as a string-to-string map, with the converter
            // registered above in the options, and the numeric fields are parsed out of strings
            // below.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(response, options);

            // A missing or empty access_token is treated as a failed sign-in and leaves any
            // existing tokens untouched.
            if (values.ContainsKey("access_token") && !String.IsNullOrEmpty(values["access_token"]))
            {
                AccessToken  = values["access_token"];
                // The indexer requires refresh_token and expires_in to be present once an access
                // token is; a response without them throws KeyNotFoundException after AccessToken
                // has already been replaced.
                RefreshToken = values["refresh_token"];
                // expires_in is in seconds: "3600" puts the expiry one hour after the response is
                // handled.
                TokenExpiry  = DateTimeOffset.Now.AddSeconds(Double.Parse(values["expires_in"]));
            }
            else { throw new PassManAuthException("Failed to receive access token from authorization server."); }
        }

        public Dictionary<Guid, string> OfflineSync(string usageComment = null)
        {
            using (var webClient = GetPassManWebClient())
            {
                // The optional usage comment travels as the JSON body of the POST; a null comment
                // is still serialised as an object.
                var postJson = JsonSerializer.Serialize(new SUsageComment() { Comment = usageComment });
                postJson = webClient.UploadString(ServiceEndpoint + "/credential/sync", "POST", postJson);
                return JsonSerializer.Deserialize<Dictionary<Guid, string>>(postJson);
            }
        }
        public string GetCredentialPassword(Guid id, string usageComment = null)
        {
            using(var webClient = GetPassManWebClient())
            {
                var postJson = JsonSerializer.Serialize(new SUsageComment() { Comment = usageComment });
                postJson = webClient.UploadString(ServiceEndpoint + "/credential/" + id + "/password", "POST", postJson);
                // The server returns the password as a JSON string literal, so it is deserialised
                // to strip the quotes and escapes.
                return JsonSerializer.Deserialize<string>(postJson);
            }
        }
        public SCredential GetCredential(Guid id)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                string downloadString = webClient.DownloadString(ServiceEndpoint + "/credential/" + id);
                return JsonSerializer.Deserialize<SCredential>(downloadString);
            }
        }
        public string SerializeCredential(SCredential credential, string usageComment = null)
        {
            // Produces the commented wrapper body; the result is meant for AddSerializedCredential
            // or UpdateSerializedCredential, which send it unchanged.
            return JsonSerializer.Serialize(new SActionCommentRequiredWrapper<SCredential>() { Item = credential, Comment = usageComment });
        }

        public Guid AddSerializedCredential(string serializedCredential)
        {
            using (var webClient = GetPassManWebClient())
            {
                // The body is posted exactly as given, and the response is the new credential's
                // Guid as JSON.
                var result = webClient.UploadString(ServiceEndpoint + "/credential/", "POST", serializedCredential);
                return JsonSerializer.Deserialize<Guid>(result);
            }
        }
        public void UpdateSerializedCredential(Guid id, string serializedCredential)
        {
            using (var webClient = GetPassManWebClient())
            {
                webClient.UploadString(ServiceEndpoint + "/credential/" + id, "PATCH", serializedCredential);
            }
        }

        public Guid AddCredential(SCredential credential)
        {
            // Sends the bare credential without the comment wrapper, unlike UpdateCredential,
            // which always wraps it.
            return AddSerializedCredential(JsonSerializer.Serialize(credential));
        }

        public void UpdateCredential(SCredential credential, string usageComment = null)
        {
            var wrapperCredentialItem = new SActionCommentRequiredWrapper<SCredential>()
            {
                Item    = credential,
                Comment = usageComment
            };
            // The target URL comes from credential.Id, so the credential must already carry its
            // server id.
            UpdateSerializedCredential(credential.Id, JsonSerializer.Serialize(wrapperCredentialItem));
        }

        public void DeleteCredential(Guid id, string comment = null)
        {
            // Wraps a plain comment in RemoveOpArguments so both overloads send the same DELETE
            // body.
            DeleteCredential(id, new RemoveOpArguments()
            {
                Comment = comment
            });
        }

        public void DeleteCredential(Guid id, RemoveOpArguments args)
        {
            using (var webClient = GetPassManWebClient())
            {
                string json = JsonSerializer.Serialize(args);
                // The delete options go in the body of a DELETE request rather than in the query
                // string.
                webClient.UploadString(ServiceEndpoint + "/credential/" + id, "DELETE", json);
            }
        }

        /// <summary>
        /// Copies one named entry out of an in-memory archive and parses it as UTF-8 JSON. If no
        /// entry has that name, GetEntry returns null and the Open call throws.
        /// </summary>
        private SCredentialGroup GetCredentialGroupFromZip(string entryName, byte[] zipStreamBytes)
        {
            var entryContents = new MemoryStream();
            using (var zipToOpen = new MemoryStream(zipStreamBytes))
            {
                using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                {
                    using (Stream entryStream = archive.GetEntry(entryName).Open())
                    {
                        entryStream.CopyTo(entryContents);
                    }
                }
            }

            return JsonSerializer.Deserialize<SCredentialGroup>(Encoding.UTF8.GetString(entryContents.ToArray()));
        }

        public SCredentialGroup GetDatabaseHierarchyZipped()
        {
            using (var webClient = GetPassManWebClient())
            {
                //http://stackoverflow.com/questions/1578119/downloadstring-and-downloaddata-encoding-issues
                //http://stackoverflow.com/questions/14864541/how-to-correctly-uploaddata-download-data-and-deal-with-encoding
                var result = webClient.DownloadData(ServiceEndpoint + "/credentialgroupzipped");
                // The archive is expected to hold the hierarchy in an entry named exactly
                // "testzip".
                return GetCredentialGroupFromZip("testzip", result);
            }
        }

        public SCredentialGroup GetDatabaseHierarchy()
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                string downloadString = webClient.DownloadString(ServiceEndpoint + "/credentialgroup");
                return JsonSerializer.Deserialize<SCredentialGroup>(downloadString);
            }
        }

        [Obsolete("2018-05-17: This is not supported by the v5 api. Please use GetOfflinePackage method.")]
        public SCredentialGroup GetDatabaseHierarchyOffline()
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                string downloadString = webClient.DownloadString(ServiceEndpoint + "/credentialgroupoffline");
                return JsonSerializer.Deserialize<SCredentialGroup>(downloadString);
            }
        }

        public SOfflinePackage GetOfflinePackage(string usageComment)
        {
            using (var webClient = GetPassManWebClient())
            {
                var postJson = JsonSerializer.Serialize(new SUsageComment() { Comment = usageComment });
                // The usage comment is posted, and the response is read as the offline package.
                postJson = webClient.UploadString(ServiceEndpoint + "/offlinepackage", "POST", postJson);
                return JsonSerializer.Deserialize<SOfflinePackage>(postJson);
            }
        }

        public SOfflinePasswordPolicy GetOfflinePasswordPolicy()
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                string downloadString = webClient.DownloadString(ServiceEndpoint + "/getofflinepasswordpolicy");
                return JsonSerializer.Deserialize<SOfflinePasswordPolicy>(downloadString);
            }
        }

        public Guid GetRootCredentialGroupId()
        {
            using (var webClient = GetPassManWebClient())
            {
                return JsonSerializer.Deserialize<Guid>(webClient.DownloadString(ServiceEndpoint + "/credentialgroup/root"));
            }
        }

        public SCredentialGroup GetCredentialGroup(Guid id)
        {
            using (var webClient = GetPassManWebClient())
            {
                return JsonSerializer.Deserialize<SCredentialGroup>(webClient.DownloadString(ServiceEndpoint + "/credentialgroup/" + id));
            }
        }

        public Guid AddCredentialGroup(SCredentialGroup credentialGroup)
        {
            using (var webClient = GetPassManWebClient())
            {
                var postJson = JsonSerializer.Serialize(credentialGroup);
                postJson = webClient.UploadString(ServiceEndpoint + "/credentialgroup/", "POST", postJson);
                return JsonSerializer.Deserialize<Guid>(postJson);
            }
        }

        public void UpdateCredentialGroup(SCredentialGroup credentialGroup, string usageComment = null)
        {
            using (var webClient = GetPassManWebClient())
            {
                // Group updates carry the usage comment wrapper, whereas UpdateCustomIcons sends
                // the bare group to its own icons path.
                var postJson = JsonSerializer.Serialize(new SActionCommentRequiredWrapper<SCredentialGroup>() { Item = credentialGroup, Comment = usageComment });
                webClient.UploadString(ServiceEndpoint + "/credentialgroup/" + credentialGroup.Id, "PATCH", postJson);
            }
        }

        public void UpdateCustomIcons(SCredentialGroup credentialGroup)
        {
            using (var webClient = GetPassManWebClient())
            {
                var postJson = JsonSerializer.Serialize(credentialGroup);
                webClient.UploadString(ServiceEndpoint + "/credentialgroup/" + credentialGroup.Id + "/icons", "PATCH", postJson);
            }
        }

        public void DeleteCredentialGroup(Guid id, string comment = null)
        {
            DeleteCredentialGroup(id, new RemoveOpArguments()
            {
                Comment = comment
            });
        }

        public void DeleteCredentialGroup(Guid id, RemoveOpArguments args)
        {
            using (var webClient = GetPassManWebClient())
            {
                string json = JsonSerializer.Serialize(args);
                // The delete options go in the body of a DELETE request, as in DeleteCredential.
                webClient.UploadString(ServiceEndpoint + "/credentialgroup/" + id, "DELETE", json);
            }
        }

        public void ChangeUserPassword(ChangePasswordArguments args)
        {
            using (var webClient = GetPassManWebClient())
            {
                var postJson = JsonSerializer.Serialize(args);
                try { webClient.UploadString(ServiceEndpoint + "/currentuser/password", "PUT", postJson); }
                catch(WebException e)
                {
                    // Only a failure whose inner WebException carries a server response is
                    // reported as an authentication error. Anything else is rethrown unchanged
                    // with its stack trace kept.
                    if(e.InnerException is WebException we && we.Response != null)
                        throw new PassManAuthException(e.Message, e);
                    // else
                    throw;
                }
            }
        }

        public SClientConfig GetClientConfiguration(string client)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                // The client name is appended without URL encoding, so it must already be a valid
                // path segment.
                string downloadString = webClient.DownloadString(ServiceEndpoint + "/configuration/" + client);
                return JsonSerializer.Deserialize<SClientConfig>(downloadString);
            }
        }

        /** Checks if user can add a credential entry in the group with the passed id */
        public bool GetCanUserAddEntry(Guid id)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                var downloadString = webClient.DownloadString(ServiceEndpoint + "/canuseraddentry/" + id);
                return JsonSerializer.Deserialize<bool>(downloadString);
            }
        }

        /** Checks if user can add a credential group with the passed id as its parent */
        public bool GetCanUserAddGroup(Guid id)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                var downloadString = webClient.DownloadString(ServiceEndpoint + "/canuseraddgroup/" + id);
                return JsonSerializer.Deserialize<bool>(downloadString);
            }
        }

        /** Gets permissions for the logged in user on a credential entry or credential group. */
        public SCredentialObjectPermissions GetPermissions(Guid id)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                var downloadString = webClient.DownloadString(ServiceEndpoint + "/permissions/" + id);
                return JsonSerializer.Deserialize<SCredentialObjectPermissions>(downloadString);
            }
        }

        public SAboutServer GetServerInfo()
        {
            using(var webClient = GetPassManWebClient())
            {
                return JsonSerializer.Deserialize<SAboutServer>(webClient.DownloadString(ServiceEndpoint + "/about"));
            }
        }

        public SAccountInfo GetAccountInfo()
        {
            using(var webClient = GetPassManWebClient())
            {
                return JsonSerializer.Deserialize<SAccountInfo>(webClient.DownloadString(ServiceEndpoint + "/account"));
            }
        }

        public SSearchResults Search(SearchArguments args)
        {
            using(var webClient = GetPassManWebClient())
            {
                var postJson = JsonSerializer.Serialize(args);
                postJson = webClient.UploadString(ServiceEndpoint + "/search", "POST", postJson);
                return JsonSerializer.Deserialize<SSearchResults>(postJson);
            }
        }

        public bool IsCommentRequired(Guid id, string actionName)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                // Asks whether the named action on this object needs a usage comment; callers can
                // use the answer to decide whether to gather one before calling the commented
                // methods.
                var postJson = JsonSerializer.Serialize(new SCommentAction { ActionName = actionName });
                postJson = webClient.UploadString(ServiceEndpoint + "/iscommentrequired/" + id, "POST", postJson);
                return JsonSerializer.Deserialize<bool>(postJson);
            }
        }

        public bool IsOfflineAvailable()
        {
            using (PassManWebClient webClient = GetPassManWebClient())
                return JsonSerializer.Deserialize<bool>(webClient.DownloadString(ServiceEndpoint + "/isofflineavailable"));
        }

        public List<SAttachment> GetAttachments(Guid credentialId)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                // This path uses "credentials" in the plural and a trailing slash, unlike the
                // other credential routes.
                return JsonSerializer.Deserialize<List<SAttachment>>(webClient.DownloadString(ServiceEndpoint + "/credentials/" + credentialId + "/attachments/"));
            }
        }

        public string ValidateAttachments()
        {
            using (PassManWebClient webClient = GetPassManWebClient())
                return webClient.DownloadString(ServiceEndpoint + "/CheckAttachment");
        }

        public void UpdateAttachments(Guid credentialId, List<SAttachment> attachment)
        {
            using (PassManWebClient webClient = GetPassManWebClient())
            {
                var uploadJson = JsonSerializer.Serialize(attachment);
                // PUT replaces the credential's attachment list with the one given.
                webClient.UploadString(ServiceEndpoint + "/credentials/" + credentialId + "/attachments/", "PUT", uploadJson);
            }
        }

        public int GetDaysTillOfflineExpiry()
        {
            using(PassManWebClient webClient = GetPassManWebClient())
                return JsonSerializer.Deserialize<int>(webClient.DownloadString(ServiceEndpoint + "/GetDaysTillOfflineExpiry"));
        }

        public IList<SCredential> GetUserFavourites()
        {
            using(PassManWebClient webClient = GetPassManWebClient())
            {
                try
                {
                    var downloadString = webClient.DownloadString(ServiceEndpoint + "/UserFavourites");
                    // A WebException from this request yields null, so callers see failures as
                    // null rather than as an exception; an empty list means the user has no
                    // favourites.
                    return JsonSerializer.Deserialize<IList<SCredential>>(downloadString);
                }
                catch(WebException)
                {
                    return null;
                }
            }
        }

        public void AddEntryToFavourites(string id)
        {
            using(PassManWebClient webClient = GetPassManWebClient())
            {
                // Posts an empty body to the entry's path. Request errors end the call quietly, so
                // the caller gets no sign whether it succeeded.
                try { webClient.UploadString(ServiceEndpoint + "/UserFavourites/" + id, HttpMethod.Post.Method, ""); }
                catch(WebException) { return; }
            }
        }

        public void RemoveEntryFromFavourites(string id)
        {
            using(PassManWebClient webClient = GetPassManWebClient())
            {
                // Same as adding, but with the DELETE verb; failures are likewise dropped.
                try { webClient.UploadString(ServiceEndpoint + "/UserFavourites/" + id, HttpMethod.Delete.Method, ""); }
                catch(WebException) { return; }
            }
        }

        #region ProtocolConstants

        /// <summary>
        /// Custom headers sent with every API and token request so the server can identify the
        /// calling client, its version and the machine's MAC addresses.
        /// </summary>
        public const string ClientIdentifierHeader = "X-Pleasant-Client-Identifier";
        public const string ClientVersionHeader = "X-Pleasant-Client-Version-Number";
        public const string MacAddressesHeader = "X-Pleasant-MAC-Addresses";
        public const string UserNameHeader = "X-Pleasant-Client-User";

        #endregion

        /// <summary>
        /// Holds the delegates as static fields because the ServicePointManager callback is global;
        /// EnableValidator must run before the first request for this checking to apply.
        /// </summary>
        public class PassManClientTransportCertificateValidator
        {
            private static UntrustedCertificateQuery _validator;
            private static SslPolicyErrorsQuery _sslValidator;

            public static void EnableValidator(UntrustedCertificateQuery validator, SslPolicyErrorsQuery sslValidator)
            {
                _validator    = validator;
                _sslValidator = sslValidator;
                // The callback runs in order: the SSL policy check first, then a chain build,
                // then, only if the chain fails, the user's approval and storage of the
                // certificate.
                ServicePointManager.ServerCertificateValidationCallback =
                    delegate(object sender, X509Certificate certificate, X509Chain chain,
                        SslPolicyErrors sslPolicyErrors)
                    {
                        // A rejected policy check throws instead of returning false, so the
                        // request fails with a message listing the flags involved.
                        if(!_sslValidator(sender, certificate, chain, sslPolicyErrors))
                            throw new Exception("Unaccepted SSL policy errors: " + SslPolicyErrorString(sslPolicyErrors));

                        X509Certificate2 cert = new X509Certificate2(certificate);

                        // Validate certification chain
                        if(!(new X509Chain(true).Build(cert) || new X509Chain(false).Build(cert)))
                        {
                            // Don't accept invalid certificates unless the user approves them
                            if(!_validator()) { throw new SecurityException("Certificate was not issued by a trusted issuer."); }

                            // Store approved certificate in Windows system store
                            X509Store store;
                            // On Windows XP the approved certificate goes to the current user's
                            // Root store, and elsewhere to TrustedPeople; either way later
                            // connections to the same server can pass the chain check without
                            // asking again.
                            if(IsWinXp())
                                store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                            else
                                store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);

                            store.Open(OpenFlags.ReadWrite);
                            store.Add(cert);
                            store.Close();
                        }

                        // Every path that has not thrown accepts the certificate.
                        return true;
                    };
            }

            /// <summary>
            /// Lists the flags set in a readable form. For example, RemoteCertificateChainErrors
            /// with RemoteCertificateNameMismatch gives "remote certificate chain errors, remote
            /// certificate name mismatch", and None gives an empty string.
            /// </summary>
            private static string SslPolicyErrorString(SslPolicyErrors errors)
            {
                var errorStrings = new List<string>();
                if(errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
                    errorStrings.Add("remote certificate chain errors");
                if(errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                    errorStrings.Add("remote certificate name mismatch");
                if(errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
                    errorStrings.Add("remote certificate not available");

                return string.Join(", ", errorStrings);
            }

            private static bool IsWinXp()
            {
                OperatingSystem os = Environment.OSVersion;
                // Windows XP reports itself as an NT platform with version 5.1, which is exactly
                // what this compares.
                return os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor == 1;
            }
        }
	}
}
