/*
 * Runs a login dialog in which the user either chooses offline work or enters a server, after
 * which an embedded WebView2 browser runs an OAuth authorization-code flow protected by a random
 * state value and a SHA-256 code challenge. The constructor starts WebView2 setup in the
 * background; BeginLogin awaits it, then builds the server URL, state, verifier and authorize URL,
 * and hooks every request to the server so client headers are added. NavigationStarting sets two
 * flags that NavigationCompleted reads to decide how a failed load is reported. The authorization
 * code comes back through a KeePass IPC event, whose handler checks the state, stores the code and
 * closes the form with OK. Callers then read AuthCode, CodeVerifier, WorkOffline and
 * BrowserCookies from the public properties.
 */
using KeePass.UI;
using KeePass.Util;
using KeePassLib.Cryptography;
using Microsoft.Web.WebView2.Core;
using NLog;
using PassMan.Client;
using PasswordServerPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace PasswordServerPlugin
{
  /// <summary>
  /// Form to get the login URL from the user.
  /// </summary>
  public partial class PasswordServerBrowserLoginForm : Form
  {
    private static Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Key under which the IPC event's Args hold the callback URI that carries the code and state.
    /// </summary>
    private const string IpcEventAuthArg = "kp4pps-auth";

    /// <summary>
    /// Folder-name prefix of the bundled WebView2 runtime; an ".x86" or ".x64" suffix is added for
    /// the process architecture.
    /// </summary>
    private static string WebView2DirectoryBase = "Microsoft.WebView2.FixedVersionRuntime.107.0.1418.52";

    /// <summary>
    /// Built once per BeginLogin call and used as the first page the browser loads.
    /// </summary>
    private string _authorizeUrl;
    /// <summary>
    /// Random value sent with the authorize URL; a callback whose state differs is rejected, and a
    /// null value rejects every callback.
    /// </summary>
    private string _state;

    /// <summary>
    /// Started in the constructor and not awaited there; BeginLogin awaits it before touching
    /// CoreWebView2, so several logins share the single setup.
    /// </summary>
    private Task coreWebView2InitializationTask;
    /// <summary>
    /// Set when a navigation to the kp4pps: scheme starts, so a failed completion is handled as the
    /// expected end of the flow.
    /// </summary>
    private bool callBackToKeePassInProgress = false;
    /// <summary>
    /// Set when the server's authorize URL starts loading, so a failure there is shown only in the
    /// status label.
    /// </summary>
    private bool authFlowBegins = false;

    /// <summary>
    /// Creates the WebView2 environment from the runtime folder under ThirdParty, binds it to the
    /// control and subscribes to request interception. An InvalidCastException is shown to the user
    /// and leaves CoreWebView2 null; an IOException is logged with the paths and rethrown, faulting
    /// the task so BeginLogin's await raises it again.
    /// </summary>
    private async Task InitializeAsync()
    {
      string browserExecutableFolder = "";
      string relativeBrowserPath = "";
      try
      {
        Architecture architecture = RuntimeInformation.ProcessArchitecture;
        browserExecutableFolder = System.IO.Path.Combine(
                                      Environment.CurrentDirectory,
                                      "ThirdParty",
                                      (architecture == Architecture.X86 || architecture == Architecture.Arm
                                          ? WebView2DirectoryBase + ".x86"
                                          : WebView2DirectoryBase + ".x64"));

        // Only X86 selects the 32-bit runtime here; every other architecture selects ".x64".
        var bitness = architecture == Architecture.X86 ? ".x86" : ".x64";
        relativeBrowserPath = "ThirdParty\\" + WebView2DirectoryBase + bitness;

        // If you put the SDK's cache at the Current Directory when WebView2 is deployed with a WebView2 Runtime App, access to this folder may be denied.
        var userDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        
        // The path is relative, so it resolves against the current directory, as the absolute
        // folder above does; single sign-on through the operating system's primary account is
        // turned on.
        var environment = await CoreWebView2Environment.CreateAsync(
            relativeBrowserPath,
            userDataFolder,
            new CoreWebView2EnvironmentOptions(null, null, null, false, null)
            {
              AllowSingleSignOnUsingOSPrimaryAccount = true
            });

        await webView21.EnsureCoreWebView2Async(environment);

        // Added only after EnsureCoreWebView2Async completes, because CoreWebView2 is null before
        // that.
        webView21.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
      }
      catch (InvalidCastException e)
      {
        log.Error(e, "Unable to confirm WebView2 runtime version\n");
        MessageBox.Show(
            "Unable to confirm WebView2 runtime version. The runtime package may need to be repaired, updated, or installed. Contact your system administrator to update the runtime, or go to https://developer.microsoft.com/en-us/microsoft-edge/webview2/ to get an installer for the runtime.");
      }
      catch (System.IO.IOException e)
      {
        log.Error(e);
        log.Info("Browser Executable Folder: " + browserExecutableFolder);
        log.Info("Relative Browser Path: " + relativeBrowserPath);
        throw;
      }
    }

    /// <summary>
    /// Initializes a new instance of the PasswordServerBrowserLoginForm class.
    /// </summary>
    public PasswordServerBrowserLoginForm(PassManClient client)
    {
      // Client must be set before any login starts, because BeginLogin and the request handler
      // read its URL and identifiers.
      Client = client;
      InitializeComponent();
      IsWorkOfflineVisible = false;
      lblStatus.Text = "First let's configure your login method...";

      // Runs while the form shows, so the browser may already be ready by the time the user clicks
      // Continue.
      coreWebView2InitializationTask = InitializeAsync();
    }

    /// <summary>
    /// Gets whether the Server Url is editable.
    /// </summary>
    public bool IsServerEditable
    {
      get
      {
        return txtServer.Enabled;
      }
      set
      {
        // Hiding the label together with disabling the box leaves the server field without its
        // caption when not editable.
        lblServer.Visible = value;
        txtServer.Enabled = value;
      }
    }
    /// <summary>
    /// Gets whether the Advanced Options button is visible.
    /// </summary>
    public bool IsAdvancedOptionsVisible
    {
      get
      {
        return btnAdvOptions.Visible;
      }
      set
      {
        btnAdvOptions.Visible = value;
      }
    }
    /// <summary>
    /// Gets whether the Work Offline button is visible.
    /// </summary>
    public bool IsWorkOfflineVisible
    {
      get
      {
        return btnWorkOffline.Visible;
      }
      set
      {
        // Both offline entry points, the group on the server panel and the button on the bottom
        // bar, follow one flag.
        OfflineGroup.Visible = value;
        btnWorkOffline2.Visible = value;
      }
    }

    /// <summary>
    /// Gets/sets the server URL.
    /// </summary>
    public string Server
    {
      get
      {
        return txtServer.Text;
      }
      set
      {
        txtServer.Text = value;
      }
    }
    /// <summary>
    /// Gets the PassMan client.
    /// </summary>
    PassManClient Client
    {
      get;
      set;
    }
    /// <summary>
    /// Gets/sets the user name.
    /// </summary>
    public string UserName
    {
      get;
      set;
    }
    /// <summary>
    /// Gets the authentication code.
    /// </summary>
    public string AuthCode
    {
      get;
      set;
    }
    /// <summary>
    /// Gets/sets the code verifier.
    /// </summary>
    public string CodeVerifier
    {
      get;
      set;
    }
    /// <summary>
    /// Gets whether to work offline or not.
    /// </summary>
    public bool WorkOffline
    {
      get;
      set;
    }
    /// <summary>
    /// Gets/sets the client certificate thumbprint.
    /// </summary>
    public string ClientCertificateThumbprint
    {
      get;
      set;
    }
    /// <summary>
    /// Gets/sets the help URL.
    /// </summary>
    public string HelpUrl
    {
      get;
      set;
    }

    /// <summary>
    /// Event handler for btnContinue.Click
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btnContinue_Click(object sender, EventArgs e)
    {
      // Clicking Continue, pressing Enter in the server box, clicking Refresh and loading the form
      // with a preset server all go through BeginLogin.
      BeginLogin();
    }

    private void btnChange_Click(object sender, EventArgs e)
    {
      // Returns to server entry without clearing the browser, so a later Continue reuses the same
      // WebView2 instance.
      browserPanel.Visible = false;
      serverPanel.Visible = true;
      btnRefresh.Visible = false;
      bottomPanel.Visible = false;
      lblStatus.Text = "Choose your login method...";
    }
    

    /// <summary>
    /// Called from btnContinue_Click
    /// </summary>
    private async void BeginLogin()
    {
      // async void, so exceptions not caught below reach the UI thread unobserved by callers. The
      // panels switch before any await, so the user sees the browser view at once.
      browserPanel.Visible = true;
      serverPanel.Visible = false;
      btnRefresh.Visible = true;
      bottomPanel.Visible = true;
      lblStatus.ForeColor = SystemColors.GrayText;
      lblStatus.Text = "Connecting to your server: " + Server + "...";
      lblInstructions.Hide();

      // Set server URL
      Client.ServerUrl = ComposeServerUri();

      // Create authorize Url
      _state = Guid.NewGuid().ToString("N");
      // A new verifier and challenge are made on every call, so a refresh invalidates the earlier
      // ones; CodeVerifier always matches the latest authorize URL.
      var codeChallenge = CreateCodeChallenge(out var codeVerifier);
      CodeVerifier = codeVerifier;
      // The state is a GUID in "N" format, 32 hex digits without hyphens, which fits the
      // [0-9a-zA-Z]+ state pattern checked in WebView_Navigating.
      _authorizeUrl = Client.GetAuthorizeUrl(codeChallenge, _state);

      try
      {
        // Docking fills the browser panel; the designer size is a placeholder of 50 by 15 pixels.
        webView21.Dock = DockStyle.Fill;
        webView21.Margin = new Padding(0, 10, 0, 0);
        webView21.Show();
        webView21.Focus();
        // CoreWebView2 is null until this task completes, so nothing below may touch it before the
        // await. It stays null when the runtime version could not be confirmed.
        await coreWebView2InitializationTask;
        if (webView21.CoreWebView2 == null) return;

        //configure webview2 to route all web resource requests through this process
        Uri requestFilterUri = new Uri(Client.ServerUrl);
        string requestFilter = $"{requestFilterUri}*";
        try
        {
            log.Trace($"PasswordServerLoginForm.webView21: removing requested filter for {requestFilterUri}");
            // Removing before adding keeps repeated logins, such as a refresh, from installing the
            // same filter twice.
            webView21.CoreWebView2.RemoveWebResourceRequestedFilter(requestFilter, CoreWebView2WebResourceContext.All);
        }
        catch (ArgumentException)
        {
            log.Trace($"PasswordServerLoginForm.webView21: no existing requested filter for {requestFilterUri}");
            // No existing filter if ArgumentException thrown
        }
        log.Trace($"PasswordServerLoginForm.webView21: adding requested filter for {requestFilterUri}");
        webView21.CoreWebView2.AddWebResourceRequestedFilter(requestFilter, CoreWebView2WebResourceContext.All);

        webView21.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        webView21.CoreWebView2.Settings.AreDevToolsEnabled = true;
        webView21.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;

        // The navigation raises WebView_Navigating, which sets the flags the completion handler
        // relies on.
        webView21.CoreWebView2.Navigate(_authorizeUrl);
      }
      catch (Exception e) when (e is InvalidCastException || e is System.IO.IOException)
      {
        // Also catches the IOException rethrown by InitializeAsync through the awaited task.
        log.Error(e, "Unable to confirm WebView2 runtime version\n");
        MessageBox.Show("Unable to confirm WebView2 runtime version. The runtime package may need to be repaired, updated, or installed. Contact your system administrator to update the runtime, or go to https://developer.microsoft.com/en-us/microsoft-edge/webview2/ to get an installer for the runtime.");
      }
    }

    public string BrowserCookies
    {
      get;
      private set;
    }

    /// <summary>
    /// Adds client headers to each request that passes the filter. For an empty or whitespace
    /// UserName the empty string splits into one part, so the user header is skipped; the other
    /// three headers are always set.
    /// </summary>
    private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            string[] headers = (string.IsNullOrWhiteSpace(UserName) ? "" : "X-Pleasant-Client-User" + ":" + UserName).Split(new[] { ':' });
            if (headers.Length == 2)
                e.Request.Headers.SetHeader(headers[0], headers[1]);

            headers = ("X-Pleasant-Client-Identifier" + ":" + Client.ClientIdentifier).Split(new[] { ':' });
            e.Request.Headers.SetHeader(headers[0], headers[1]);
        
            headers = ("X-Pleasant-Client-Version-Number" + ":" + Client.ClientVersion).Split(new[] { ':' });
            e.Request.Headers.SetHeader(headers[0], headers[1]);
        
            headers = ("X-Pleasant-MAC-Addresses" + ":" + Client.MacAddresses).Split(new[] { ':' });
            e.Request.Headers.SetHeader(headers[0], headers[1]);
        }
        catch (InvalidCastException ex)
        {
            log.Error(ex, "Unable to confirm WebView2 runtime version\n");
            MessageBox.Show(
                "Unable to confirm WebView2 runtime version. The runtime package may need to be repaired, updated, or installed. Contact your system administrator to update the runtime, or go to https://developer.microsoft.com/en-us/microsoft-edge/webview2/ to get an installer for the runtime.");
        }
    }

    /// <summary>
    /// Returns the server URI.
    /// </summary>
    /// <returns>Server URI.</returns>
    string ComposeServerUri()
    {
      UriBuilder u;
      // Three input forms: a full URL is used as is, a demo server name gets a fixed https host
      // suffix, and anything else is parsed by UrlHelper.
      if (UrlHelper.IsWellFormedUrl(Server))
      {
        u = new UriBuilder(Server);
      }
      else if (UrlHelper.IsDemoServerUrl(Server))
      {
        u = new UriBuilder(string.Concat("https://", Server, ".trialhost.example"));
      }
      else
      {
        u = UrlHelper.ParseUrl(Server);
      }
      u.Path = ""; // Normalize by chopping path off.   
      return u.Uri.ToString();
    }

    /// <summary>
    /// Create the Code Challenge based on Challenge Verifier with SHA256 alg
    /// </summary>
    /// <param name="codeVerifier">the code verifier.</param>
    string CreateCodeChallenge(out string codeVerifier)
    {
      // Draws 64 random bytes, turns them into a 128-character uppercase hex verifier, hashes the
      // verifier's UTF-8 bytes with SHA-256 and returns the 32-byte hash as a 44-character
      // standard Base64 string.
      RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
      byte[] verifier = new byte[64];
      rngCsp.GetBytes(verifier);
      codeVerifier = ToRequestString(verifier);
      SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
      byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
      return Convert.ToBase64String(hash);
    }

    public static string ToRequestString(byte[] array)
    {
      // BitConverter gives "0A-1B" for bytes 0x0A and 0x1B; removing the hyphens gives "0A1B", two
      // characters per byte.
      return BitConverter.ToString(array).Replace("-", "");
    }

    /// <summary>
    /// Deals with the event we are getting from IpcUtilEx.IpcEvent
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    void IpcUtilEx_IpcEvent(object sender, IpcEventArgs e)
    {
      // The IPC event is shared, so events under other names are ignored.
      if (!e.Name.Equals(PasswordServerPluginExt.IpcEventName)) return;

      // The callback URI's query holds the state and the authorization code; a missing argument or
      // malformed URI throws here.
      var uri = new Uri(e.Args[IpcEventAuthArg]);
      var queryParameter = HttpUtility.ParseQueryString(uri.Query);

      // The state given when verifying the credentials here should be matching with the one given in the callback (param to deal with the redirect uri of this callback method)
      if (_state == null || !_state.Equals(queryParameter["state"]))
      {
        MessageBox.Show(@"The authorization failed, please try again", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        return;
      }

      // May be null if the callback carries a matching state but no code parameter.
      AuthCode = queryParameter["code"];

      // DialogResult is set before Close so a modal caller receives OK; WorkOffline false marks
      // the online path.
      DialogResult = DialogResult.OK;
      WorkOffline = false;
      // Removes the server's application cookie for this host from the browser profile after a
      // completed login.
      webView21.CoreWebView2.CookieManager.DeleteCookiesWithDomainAndPath(".PleasantIdentity.ApplicationCookie", new Uri(Client.ServerUrl).Host, null);
      Close();
    }

    private void btnWorkOffline_Click(object sender, EventArgs e)
    {
      // Wired to both offline buttons; the form still closes with OK, and WorkOffline tells the
      // caller which path was taken.
      DialogResult = DialogResult.OK;
      WorkOffline = true;
      Close();
    }

    private void btnAdvOptions_Click(object sender, EventArgs e)
    {
      var form = new ClientCertificateOptions(ClientCertificateThumbprint);
      form.StartPosition = FormStartPosition.CenterParent;
      // The thumbprint changes only when the dialog returns OK, so cancelling keeps the earlier
      // value.
      if (form.ShowDialog(this) == DialogResult.OK)
      {
        ClientCertificateThumbprint = form.GetSelectedCertificateThumbprint();
      }
    }

    private void btnHelp_Click(object sender, EventArgs e)
    {
      try
      {
        // Any failure, such as an unset HelpUrl, is shown as a message box instead of propagating.
        Process.Start(HelpUrl);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }
    }

    private void PasswordServerBrowserLoginForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Undoes the Load registration so a closed form no longer receives IPC events.
      GlobalWindowManager.RemoveWindow(this);
      IpcUtilEx.IpcEvent -= IpcUtilEx_IpcEvent;
    }

    private void PasswordServerBrowserLoginForm_Load(object sender, EventArgs e)
    {
      // Subscribed on Load and removed on FormClosed, so the handler is live only while the form
      // is open.
      IpcUtilEx.IpcEvent += IpcUtilEx_IpcEvent;
      GlobalWindowManager.AddWindow(this);

      browserPanel.Visible = false;
      serverPanel.Visible = true;

      // A preset Server skips the server panel and starts login at once; otherwise focus goes to
      // the empty box.
      if (!string.IsNullOrEmpty(Server))
      {
        BeginLogin();
      }
      else
      {
        txtServer.Select();
      }
    }

    private void txtServer_KeyPress(object sender, KeyPressEventArgs e)
    {
      // Setting Handled stops the character from reaching the text box.
      if (e.KeyChar == (char)Keys.Return)
      {
        BeginLogin();
        e.Handled = true;
      }
    }

    private void btnRefresh_Click(object sender, EventArgs e)
    {
      BeginLogin();
    }

    private void WebView_Navigating(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
      log.Debug("WebView_Navigating: navigating to Uri (" + e.Uri + ")");

      // Trailing slashes are trimmed from the server URL so the pattern does not contain a doubled slash.
      // A match marks the start of the authorization flow, which decides how a failed completion
      // is reported.
      if (System.Text.RegularExpressions.Regex.IsMatch(e.Uri,
          System.Text.RegularExpressions.Regex.Escape(Client.ServerUrl.TrimEnd(new char[] { '/' }))+@"\/oauth2\/authorize\?client_id=%7B00000000-0000-0000-0000-000000000000%7D&response_type=code&redirect_uri=kp4pps%3A%2F%2Fcallback&code_challenge=(.*(?=&code_challenge_method))&code_challenge_method=S256&device_id=[0-9a-zA-Z]+&device_name=[0-9a-zA-Z]+&state=[0-9a-zA-Z]+$"))
      {
        // The two flags are kept mutually exclusive; only one path is active when the navigation
        // completes.
        log.Trace($"WebView_Navigating: matched authorization Uri ({e.Uri}). Begining authorization workflow.");
        this.authFlowBegins = true;
        this.callBackToKeePassInProgress = false;
      }
      else if (e.Uri.StartsWith("kp4pps:"))
      {
        // The callback scheme is handed to the operating system, which starts the IPC path to
        // IpcUtilEx_IpcEvent.
        log.Trace("WebView_Navigating: call back to kp4pps protocol with Uri (" + e.Uri + ")");
        this.callBackToKeePassInProgress = true;
        this.authFlowBegins = false;
      }
    }

    private async void WebView_Navigated(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
      // Failure handling depends on which navigation started last: the authorize page, the kp4pps:
      // callback, or anything else.
      if (!e.IsSuccess)
      {
        if (this.authFlowBegins)
        {
          log.Error($"WebView_Navigated: non-success during auth flow. Uri ({webView21.CoreWebView2.Source})"
                  + $" Status ({e.HttpStatusCode}) Error Code ({e.WebErrorStatus}). Sender ({sender})");
          lblStatus.Text = "An error has occured. Please retry...";
          lblStatus.ForeColor = Color.Red;
        }
        else if (this.callBackToKeePassInProgress)
        {
          log.Debug("WebView_Navigated: non-success during callback to kp4pps. Uri (" + webView21.CoreWebView2.Source+ ") Ignoring http status error");
          // A non-success here is treated as expected; the server's cookies are read at this
          // point, while the session still exists.
          List <CoreWebView2Cookie> cookielist = await webView21.CoreWebView2.CookieManager.GetCookiesAsync(Client.ServerUrl);
          // Cookies are joined as name=value pairs separated by ";", for example a=1;b=2, and an
          // empty list gives an empty string.
          BrowserCookies = string.Join(";", cookielist.Select(c => c.Name + '=' + c.Value).ToList());
        }
        else
        {
          log.Error($"WebView_Navigated: non-success navigation. Uri ({webView21.CoreWebView2.Source}) Status {e.HttpStatusCode} Error Code ({e.WebErrorStatus})");
          MessageBox.Show(@"The authorization failed, please try again", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
          lblStatus.Text = "An error has occured. Please retry...";
          lblStatus.ForeColor = Color.Red;
        }
      }
      else
      {
        log.Trace("WebView_Navigated: successfully navigated to Server (" + webView21.CoreWebView2.Source + ")");
        lblStatus.Text = "Connected to: " + Client.ServerUrl + ".";
      }
      // Both flags are cleared after every completion, so each navigation must start again to set
      // them.
      this.callBackToKeePassInProgress = false;
      this.authFlowBegins = false;
    }
  }
}
