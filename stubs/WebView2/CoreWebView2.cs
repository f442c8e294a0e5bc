// Stand-in for the WebView2 browser control: the browser core, loading pages with HttpWebRequest and its own cookie jar.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CannotConnect,
        CertificateIsInvalid
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only allowSingleSignOnUsingOSPrimaryAccount is kept here; WebView2 also keeps the other
        /// arguments, as properties such as AdditionalBrowserArguments and Language.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language,
            string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations)
        {
            AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        /// <summary>Kept only; there is no OS account to sign in with.</summary>
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    /// <summary>A browser profile: the cookie jar is shared by every browser using the same user data folder in this process.</summary>
    public class CoreWebView2Environment
    {
        private static readonly Dictionary<string, CoreWebView2Environment> Profiles = new Dictionary<string, CoreWebView2Environment>();

        internal readonly CookieContainer Cookies = new CookieContainer();
        internal readonly HashSet<Uri> Visited = new HashSet<Uri>();

        internal CoreWebView2Environment()
        {
        }

        /// <summary>Completes at once; the browser folder is not needed.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The browser folder and the options are ignored here, while WebView2 uses them to
            // find the runtime and start the browser; a null folder here shares the cookie jar of
            // an empty one.
            lock (Profiles)
            {
                var key = userDataFolder ?? "";
                if (!Profiles.TryGetValue(key, out var environment))
                    Profiles[key] = environment = new CoreWebView2Environment();
                return Task.FromResult(environment);
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2Cookie
    {
        /// <summary>
        /// Only Name and Value are copied; the WebView2 cookie also carries Domain, Path, Expires
        /// and flags such as IsHttpOnly and IsSecure.
        /// </summary>
        internal CoreWebView2Cookie(Cookie cookie)
        {
            Name = cookie.Name;
            Value = cookie.Value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CoreWebView2Environment environment;

        internal CoreWebView2CookieManager(CoreWebView2Environment environment)
        {
            this.environment = environment;
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            // A null or empty uri throws here from the Uri constructor, whereas WebView2 returns
            // every cookie of the profile for it.
            return Task.FromResult(environment.Cookies.GetCookies(new Uri(uri)).Cast<Cookie>().Select(c => new CoreWebView2Cookie(c)).ToList());
        }

        /// <summary>Expires the cookies of that name set for the domain (and the path, unless it is null).</summary>
        public void DeleteCookiesWithDomainAndPath(string name, string domain, string path)
        {
            foreach (var uri in environment.Visited)
                foreach (Cookie cookie in environment.Cookies.GetCookies(uri))
                    if (cookie.Name == name && string.Equals(cookie.Domain.TrimStart('.'), domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)
                        && (path == null || cookie.Path == path))
                        cookie.Expired = true;
        }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetHeader(string name, string value)
        {
            Values[name] = value;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new CoreWebView2WebResourceRequest();
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;
        private readonly CoreWebView2Environment environment;
        private readonly List<KeyValuePair<string, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<string, CoreWebView2WebResourceContext>>();
        private readonly Dictionary<string, string> credentials = new Dictionary<string, string>();
        private int navigation;

        internal CoreWebView2(WinForms.WebView2 control, CoreWebView2Environment environment)
        {
            this.control = control;
            this.environment = environment;
            CookieManager = new CoreWebView2CookieManager(environment);
        }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; }
        public string Source { get; private set; } = "about:blank";

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            filters.Add(new KeyValuePair<string, CoreWebView2WebResourceContext>(uri, resourceContext));
        }

        public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            if (!filters.Remove(new KeyValuePair<string, CoreWebView2WebResourceContext>(uri, resourceContext)))
                throw new ArgumentException("No such filter: " + uri, nameof(uri));
        }

        /// <summary>Starts loading; the events come later, on the thread that called this (the UI thread).</summary>
        public void Navigate(string uri)
        {
            NavigateAsync(uri, ++navigation);
        }

        /// <summary>Follows redirects and Basic challenges until a page or a hand-over ends the navigation.
        /// A newer Navigate drops this one silently.</summary>
        private async void NavigateAsync(string address, int id)
        {
            await Task.Yield();
            var status = 0;
            while (true)
            {
                control.OnNavigationStarting(new CoreWebView2NavigationStartingEventArgs(address));
                var uri = new Uri(address);
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    // As the OS does, the program registered for the scheme gets the address and runs on its own.
                    SynchronizationContext.Current.Post(_ => Launch(address), null);
                    Completed(false, status, CoreWebView2WebErrorStatus.Unknown);
                    return;
                }
                Source = address;
                environment.Visited.Add(new Uri(uri.GetLeftPart(UriPartial.Path)));
                Response response;
                while (true)
                {
                    credentials.TryGetValue(uri.Authority, out var authorization);
                    var e = new CoreWebView2WebResourceRequestedEventArgs();
                    // Only * works as a wildcard here and ? is matched literally, where WebView2
                    // lets ? stand for one character; the resource context is not checked.
                    if (filters.Any(f => Regex.IsMatch(uri.AbsoluteUri, "^" + Regex.Escape(f.Key).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase)))
                        WebResourceRequested?.Invoke(this, e);
                    var ui = SynchronizationContext.Current;
                    response = await Task.Run(() => Send(uri, e.Request.Headers.Values, authorization, ui));
                    if (id != navigation)
                        return;
                    if (response.Status != 401 || !Regex.IsMatch(response.Challenge ?? "", @"\bBasic\b", RegexOptions.IgnoreCase))
                        break;
                    credentials.Remove(uri.Authority);
                    var realm = Regex.Match(response.Challenge, "realm=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                    authorization = BasicAuthPrompt.Ask(control.FindForm(), uri.Authority, realm);
                    if (authorization == null || id != navigation)
                        break;
                    credentials[uri.Authority] = authorization;
                }
                if (id != navigation)
                    return;
                status = response.Status;
                if (status >= 300 && status < 400 && response.Location != null)
                {
                    address = new Uri(uri, response.Location).OriginalString;
                    continue;
                }
                control.ShowPage(response.Body);
                Completed(response.Error == CoreWebView2WebErrorStatus.Unknown && status < 400, status, response.Error);
                return;
            }
        }

        private void Completed(bool isSuccess, int status, CoreWebView2WebErrorStatus error)
        {
            control.OnNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs { IsSuccess = isSuccess, HttpStatusCode = status, WebErrorStatus = error });
        }

        /// <summary>Only kp4pps is registered, to the host, started as "KeePass -e:kp4pps -kp4pps-auth:URI".
        /// Its Main hands the arguments to the host already running in this process.</summary>
        private static void Launch(string address)
        {
            var program = address.StartsWith("kp4pps:", StringComparison.OrdinalIgnoreCase) ? Type.GetType("KeePass.Program, KeePass") : null;
            program?.GetMethod("Main").Invoke(null, new object[] { new[] { "-e:kp4pps", "-kp4pps-auth:" + address } });
        }

        private class Response
        {
            public int Status;
            public string Location;
            public string Challenge;
            public string Body;
            public CoreWebView2WebErrorStatus Error;
        }

        /// <summary>Runs on a worker thread.</summary>
        private Response Send(Uri uri, Dictionary<string, string> headers, string authorization, SynchronizationContext ui)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // As a real browser raises its certificate events on the UI thread, the process's certificate
            // check (with any dialog it shows) runs there rather than on this worker thread.
            var check = ServicePointManager.ServerCertificateValidationCallback;
            if (check != null)
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    var accepted = false;
                    ui.Send(_ => accepted = check(sender, certificate, chain, errors), null);
                    return accepted;
                };
            request.AllowAutoRedirect = false;
            // A real browser has its own connections; the program's own requests must not reuse them.
            request.ConnectionGroupName = "WebView2";
            request.CookieContainer = environment.Cookies;
            foreach (var header in headers)
                request.Headers[header.Key] = header.Value;
            if (authorization != null)
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            catch (WebException e)
            {
                var error = e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure
                    ? CoreWebView2WebErrorStatus.CertificateIsInvalid : CoreWebView2WebErrorStatus.CannotConnect;
                return new Response { Body = e.Message, Error = error };
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new Response
                {
                    Status = (int)response.StatusCode,
                    Location = response.Headers[HttpResponseHeader.Location],
                    Challenge = response.Headers[HttpResponseHeader.WwwAuthenticate],
                    Body = reader.ReadToEnd()
                };
            }
        }
    }
}
