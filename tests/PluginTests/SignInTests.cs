/*
 * Checks the first sign-in: a signed-in user gets only the folders they may see, every password
 * left blank, the plug-in's title bar and a client config naming the user and server. Closing the
 * login form at first start must quit the host, and cancelling the browser prompt must leave the
 * login form open with an error.
 */
using System.Linq;
using System.Reflection;
using KeePassLib;
using PasswordServerPlugin;
using Xunit;

namespace PluginTests
{
    public class SignInTests : Session
    {
        [Test]
        public void P1_SignInLoadsTheUsersTreeWithBlankPasswords()
        {
            // Start signs alice in and returns the root group of the loaded tree.
            var root = Start("alice");

            var names = Ui(() => root.GetGroups(true).Select(g => g.Name).ToList());
            Assert.Contains("Web", names);
            Assert.Contains("Servers", names);
            // Finance exists on the server but is outside alice's rights, so it must not appear at
            // all.
            Assert.DoesNotContain("Finance", names);
            // Passwords are not loaded with the tree; an entry with no password string counts as
            // blank too.
            Assert.All(Ui(() => root.GetEntries(true).ToList()), e => Assert.Equal("", Ui(() => e.Strings.Get(PwDefs.PasswordField)?.ReadString() ?? "")));
            // The expected title is read from the plug-in's private static TitleBar field rather
            // than copied into the test.
            var title = (string)typeof(PasswordServerPluginExt).GetField("TitleBar", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(title, Ui(() => Main.Text));
            var config = ClientConfig();
            Assert.Contains("<UserName>alice</UserName>", config);
            // The URL is compared without its trailing slash, matching how it is stored in the
            // config.
            Assert.Contains(ServerUrl.TrimEnd('/'), config);
        }
    
        [Test]
        public void P1_CancelAtFirstStartQuits()
        {
            StartServer();
            StartHost();
            var login = WaitForm("PasswordServerBrowserLoginForm");
            Post(() => login.Close());
            // With no user signed in yet, closing the login form leaves the host with no main
            // form.
            WaitUntil(() => KeePass.Program.MainForm == null, "the host to quit");
        }

        [Test]
        public void P1_CancelledBrowserPromptLeavesTheLoginFormOpenWithItsError()
        {
            StartServer();
            StartHost();
            var login = ContinueToServer();
            Click(WaitForm("BasicAuthPrompt"), "btnCancel");
            // The status label's exact error text is what shows the prompt was cancelled rather
            // than the form just waiting.
            WaitUntil(() => Ui(() => Find(login, "lblStatus").Text) == "An error has occured. Please retry...", "the login form's error");
            Assert.True(IsOpen("PasswordServerBrowserLoginForm"));
        }
    }
}
