/*
 * Starts the password server for one test from a temporary copy of data.json that the test may
 * edit first, and plays the browser's part of sign-in. Code sends the authorize request with Basic
 * credentials and takes the code from the redirect, Pkce makes a verifier and challenge pair, and
 * SignIn chains them into GetAccessToken. Dispose stops the server and deletes the copy, so each
 * StandIn must be disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Client = PassMan.Client.PassManClient;

// PassManClient sets the process-wide certificate check, so the library tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PassManClient.Tests
{
    /// <summary>The password server stand-in, in-process on a free loopback port with its own copy of data.json.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly WebApplication _app;
        private readonly string _data = Path.GetTempFileName();

        public StandIn(Action<JsonNode> edit = null)
        {
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            edit?.Invoke(data);
            File.WriteAllText(_data, data.ToJsonString());
            // Port 0 lets the OS choose a free port; the real address is only known from _app.Urls
            // after StartAsync.
            _app = PasswordServer.Server.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", _data });
            _app.StartAsync().GetAwaiter().GetResult();
            Url = _app.Urls.First() + "/";
        }

        public string Url { get; }

        public Client NewClient() =>
            new Client("{00000000-0000-0000-0000-000000000000}", "D1", "Desk", "kp4pps://callback", () => false) { ServerUrl = Url };

        /// <summary>What the browser does: opens the authorize URL with the user's credentials and reads the code from the redirect.</summary>
        public static string Code(Client client, string user, string password, string challenge)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            // Redirects are not followed, so the Location of the server's answer can be read; a
            // refused sign-in has no Location and gives null.
            var location = http.GetAsync(client.GetAuthorizeUrl(challenge, "s1")).Result.Headers.Location;
            return location == null ? null : HttpUtility.ParseQueryString(location.Query)["code"];
        }

        public static (string Verifier, string Challenge) Pkce()
        {
            // 32 random bytes as hex make a 64-character verifier; the challenge is the standard
            // Base64 of its SHA-256, 44 characters ending in =.
            var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            return (verifier, Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))));
        }

        public Client SignIn(string user, string password = null)
        {
            var client = NewClient();
            var (verifier, challenge) = Pkce();
            // Without a password the user name plus 123 is used, so alice signs in with alice123.
            client.GetAccessToken(Code(client, user, password ?? user + "123", challenge), verifier);
            return client;
        }

        /// <summary>
        /// The client wraps the WebException that holds the HTTP response, so the status is read
        /// from the inner one.
        /// </summary>
        public static int Status(WebException e) => (int)((HttpWebResponse)((WebException)e.InnerException).Response).StatusCode;

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            File.Delete(_data);
        }
    }
}
