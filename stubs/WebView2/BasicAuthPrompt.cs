// Stand-in for the WebView2 browser control: the prompt it shows for an HTTP Basic challenge.
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Asks for user name and password; controls txtUserName, txtPassword, btnOK, btnCancel.</summary>
    internal class BasicAuthPrompt : Form
    {
        private readonly TextBox txtUserName = new TextBox { Name = "txtUserName", Location = new Point(100, 40), Width = 220 };
        private readonly TextBox txtPassword = new TextBox { Name = "txtPassword", Location = new Point(100, 70), Width = 220, UseSystemPasswordChar = true };

        private BasicAuthPrompt(string site, string realm)
        {
            Name = "BasicAuthPrompt";
            Text = "Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 140);
            var btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(164, 104) };
            var btnCancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(245, 104) };
            Controls.AddRange(new Control[]
            {
                new Label { Text = site + " asks for a sign-in" + (realm == "" ? "" : " (" + realm + ")"), Location = new Point(12, 12), AutoSize = true },
                new Label { Text = "User name:", Location = new Point(12, 43), AutoSize = true },
                new Label { Text = "Password:", Location = new Point(12, 73), AutoSize = true },
                txtUserName, txtPassword, btnOK, btnCancel
            });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>Returns the Authorization header value, or null when the user cancels.</summary>
        internal static string Ask(IWin32Window owner, string site, string realm)
        {
            using (var prompt = new BasicAuthPrompt(site, realm))
            {
                if (prompt.ShowDialog(owner) != DialogResult.OK)
                    return null;
                var pair = prompt.txtUserName.Text + ":" + prompt.txtPassword.Text;
                return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair));
            }
        }
    }
}
