using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using PasswordServerPlugin;
using Xunit;

namespace PluginTests
{
    public class SignInOptionsTests : Session
    {
        private static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        private int _sslAsked;

        /// <summary>The visible forms, read without the UI thread: under Mono the plug-in's own calls run their TLS handshake,
        /// and so its certificate dialogs, on a pool thread while the UI thread waits.</summary>
        private static Form Shown(string name)
        {
            try
            {
                return Application.OpenForms.Cast<Form>().ToArray().LastOrDefault(f => f.Visible && (f.GetType().Name == name || f.Name == name));
            }
            catch (InvalidOperationException)
            {
                return null; // the list changed while it was read
            }
        }

        /// <summary>Clicks a button on the form's own thread; a message box's button is found by its text.</summary>
        private static void Press(Form form, string button, bool doNotShowAgain = false) => form.BeginInvoke(new Action(() =>
        {
            if (doNotShowAgain)
                ((CheckBox)Find(form, "DoNotShowAgainCheckBox")).Checked = true;
            var buttons = (Button[])form.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
            (buttons?.First(b => b != null && b.Text == button) ?? (Button)Find(form, button)).PerformClick();
        }));

        /// <summary>Answers the certificate questions (SslErrorForm: Yes, do not show again; the trust question: Yes) until <paramref name="form"/> shows.</summary>
        private void AnswerCertificateQuestionsUntil(string form)
        {
            WaitUntil(() =>
            {
                var dialog = Shown("SslErrorForm") ?? Shown("MessageBoxForm");
                if (dialog != null && !dialog.IsDisposed && dialog.Tag == null)
                {
                    dialog.Tag = "answered";
                    if (dialog is SslErrorForm)
                        _sslAsked++;
                    else if (dialog.Text != "Trust Warning")
                        throw new Exception("Unexpected message: " + dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                    Press(dialog, dialog is SslErrorForm ? "YesButton" : "Yes", dialog is SslErrorForm);
                }
                return Shown(form) != null;
            }, form);
        }

        private X509Certificate2 ServerCertificate()
        {
            var uri = new Uri(ServerUrl);
            using (var tcp = new TcpClient(uri.Host, uri.Port))
            using (var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true))
            {
                ssl.AuthenticateAsClient(uri.Host);
                return new X509Certificate2(ssl.RemoteCertificate);
            }
        }

        /// <summary>Has the user trust the server's certificate (and the client's), so that no certificate question is asked.
        /// cert-sync keeps one certificate per subject: the last server's is dropped before the new one is added.</summary>
        private void TrustServerCertificate()
        {
            File.WriteAllText(Path.Combine(Home, "server.pem"), "-----BEGIN CERTIFICATE-----\n"
                + Convert.ToBase64String(ServerCertificate().RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            Sh("cert-sync --user c.pem >/dev/null && cat c.pem server.pem > trust.pem && cert-sync --user trust.pem >/dev/null");
        }

        private static void Sh(string command)
        {
            using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { WorkingDirectory = Home, UseShellExecute = false }))
                p.WaitForExit();
        }

        [Test]
        public void P2_ClientCertificateThumbprintIsCheckedSavedAndSentFromTheFirstSignIn()
        {
            // A client certificate with its key in the user's store, valid (its own issuer trusted, below): Mono keeps
            // the key and the trusted roots apart from the store, hence certmgr and cert-sync.
            Sh("openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=client -days 1 2>/dev/null"
               + " && openssl pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1"
               + " && certmgr -importKey -c -p '' My c.pfx >/dev/null");
            var cert = new X509Certificate2(Path.Combine(Home, "c.pem"));
            var store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
            // The server's certificate is trusted here (Mono still finds its name wrong for 127.0.0.1, asked once and pinned),
            // so the client certificate's handshakes ask nothing: a question there lets Mono's TLS lose the client key to the GC.
            StartServer(d => d["RequireClientCertificate"] = true, "https");
            TrustServerCertificate();
            StartHost();

            var login = WaitForm("PasswordServerBrowserLoginForm");
            Click(login, "btnAdvOptions");
            var options = WaitForm("ClientCertificateOptions");
            SetText(options, "certificateThumbprint", "12AB-not-hex");
            Click(options, "OkayButton");
            Assert.Equal("12AB-not-hex is not a valid thumbprint", WaitMessageBox());
            Press(WaitForm("MessageBoxForm"), "OK");
            SetText(options, "certificateThumbprint", cert.Thumbprint);
            Click(options, "OkayButton");
            WaitUntil(() => !IsOpen("ClientCertificateOptions"), "the options to close");
            SetText(login, "txtServer", ServerUrl);
            Click(login, "btnContinue");
            AnswerCertificateQuestionsUntil("BasicAuthPrompt");
            SignIn("alice", "alice123", false);
            AnswerCertificateQuestionsUntil("MainForm");
            WaitForTree();
            Assert.Equal(cert.Thumbprint, PasswordServerClientConfiguration.Load().ClientCertThumbprint);

            // The next start signs in with the saved one.
            Ui(() => Main.RestartApplication());
            AnswerCertificateQuestionsUntil("BasicAuthPrompt");
            SignIn("alice", "alice123", false);
            AnswerCertificateQuestionsUntil("MainForm");
            var root = WaitForTree();
            Assert.Contains("Web", Ui(() => root.Groups.Select(g => g.Name).ToList()));
        }

        [Test]
        public void P2_ChangeServerSignsInToTheNewServer()
        {
            StartServer();
            StartHost();
            var login = WaitForm("PasswordServerBrowserLoginForm");
            SetText(login, "txtServer", "http://127.0.0.1:" + FreePort() + "/");
            Click(login, "btnContinue");
            WaitUntil(() => Ui(() => Find(login, "lblStatus").Text) == "An error has occured. Please retry...", "the failed connection");
            Click(login, "btnChange");
            WaitUntil(() => Ui(() => Find(login, "txtServer").Visible), "the server field");
            SignIn("alice", "alice123");
            WaitForTree();
            Assert.Equal(ServerUrl, PasswordServerClientConfiguration.Load().PasswordServer);
        }

        [Test]
        public void P3_UntrustedCertificateAcceptedWithDoNotShowAgainIsPinnedAndStoredAsTrusted()
        {
            StartServer(scheme: "https");
            StartHost();
            var login = ContinueToServer();
            AnswerCertificateQuestionsUntil("BasicAuthPrompt");
            SignIn("alice", "alice123", false);
            AnswerCertificateQuestionsUntil("MainForm");
            WaitForTree();

            // The browser's connection asked; the plug-in's own connection found the pin and did not ask again.
            Assert.Equal(1, _sslAsked);
            var thumbprint = ServerCertificate().Thumbprint;
            Assert.Equal(thumbprint, PasswordServerClientConfiguration.Load().CertThumbprint);
            var trusted = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            trusted.Open(OpenFlags.ReadOnly);
            Assert.Single(trusted.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
        }

        [Test]
        public void P3_NoToEitherQuestionRefusesTheServer()
        {
            StartServer(scheme: "https");
            StartHost();
            var login = ContinueToServer();
            Press(WaitForm("SslErrorForm"), "NoButton");
            WaitUntil(() => Ui(() => Find(login, "lblStatus").Text) == "An error has occured. Please retry...", "the refused connection");

            // Yes without "do not show again", then No to the untrusted issuer: refused too, nothing pinned or stored.
            Click(login, "btnRefresh");
            Press(WaitForm("SslErrorForm"), "YesButton");
            Press(WaitForm("MessageBoxForm"), "No");
            WaitUntil(() => Ui(() => Find(login, "lblStatus").Text) == "An error has occured. Please retry...", "the refused connection");
            Assert.False(IsOpen("BasicAuthPrompt") || IsOpen("MessageBoxForm"));
            Assert.Null(PasswordServerClientConfiguration.Load().CertThumbprint);
            var trusted = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            trusted.Open(OpenFlags.ReadOnly);
            Assert.Empty(trusted.Certificates);
        }
    }
}
