using System;
using System.Text.RegularExpressions;

namespace PasswordServerPlugin
{
    /// <summary>
    /// Reads the server text typed on the login form.
    /// </summary>
    internal static class UrlHelper
    {
        /// <summary>
        /// A full http or https URL, which is taken as it is.
        /// </summary>
        public static bool IsWellFormedUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// A bare name such as "mycompany", which names a server on the demo host.
        /// </summary>
        public static bool IsDemoServerUrl(string url)
        {
            return Regex.IsMatch(url, "^[A-Za-z0-9-]+$");
        }

        /// <summary>
        /// Reads host[:port] as an https address. Without a port the plug-in's service port is used.
        /// </summary>
        public static UriBuilder ParseUrl(string url)
        {
            Match match = Regex.Match(url.Trim(), @"^(?<host>[^:/]*)(:(?<port>\d+))?");
            int port = match.Groups["port"].Success ? int.Parse(match.Groups["port"].Value) : PasswordServerPluginExt.ServiceDefaultPort;
            return new UriBuilder(Uri.UriSchemeHttps, match.Groups["host"].Value, port);
        }
    }
}
