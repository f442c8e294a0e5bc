/*
 * Wraps WebClient so each HTTP request can carry a client certificate found by thumbprint in the
 * current user's store, a fixed Cookie header and a 15-minute timeout. The three hiding download
 * and upload methods set the cookie and call the base method. On a WebException they throw
 * UnableToConnectException when the connection itself failed. Otherwise they throw a new
 * WebException whose message prefers the server's error_description JSON field. GetWebRequest runs
 * for every request, so the certificate and timeout always apply, while the cookie applies only
 * through the hiding methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PassMan.Client {
  public class PassManTwoFactorException : Exception {
    public PassManTwoFactorException(string message)
      : base(message) { }
  }

  public class UnableToConnectException : Exception {
    public UnableToConnectException() { }

    public UnableToConnectException(string message)
      : base(message) { }

    public UnableToConnectException(string message, Exception inner)
      : base(message, inner) { }
  }

  public class PassManWebClient : WebClient {
    /// <summary>
    /// Null or whitespace means no client certificate is attached.
    /// </summary>
    private readonly string _clientCertThumbprint;
    /// <summary>
    /// Sent as the raw Cookie header value; null or empty means no Cookie header is set.
    /// </summary>
    private readonly string _cookies;

    public PassManWebClient(string clientCertThumbprint = null, string cookies = null) {
      _clientCertThumbprint = clientCertThumbprint;
      _cookies = cookies;
      // WebClient uses this encoding to turn UploadString data into bytes and response bytes into
      // the DownloadString result.
      this.Encoding = Encoding.UTF8;
    }

    protected override WebRequest GetWebRequest(Uri address) {
      var request = base.GetWebRequest(address) as HttpWebRequest;

      // The base request is not an HttpWebRequest for non-HTTP schemes such as a file URI.
      if (request == null) {
        return null;
      }

      if (!String.IsNullOrWhiteSpace(this._clientCertThumbprint)) {
        var userStore = new X509Store(StoreLocation.CurrentUser);
        userStore.Open(OpenFlags.ReadOnly);

        // validOnly is true, so only certificates that pass validation are returned; if none
        // match, the request goes out without a certificate.
        var certList = userStore.Certificates.Find(X509FindType.FindByThumbprint, this._clientCertThumbprint, true);

        foreach (var cert in certList) {
          request.ClientCertificates.Add(cert);
        }

        userStore.Close();
      }

      // Timeout is in milliseconds: 900000 / 1000 / 60 = 15 minutes.
      request.Timeout = 900000;

      return request;
    }

    /// <summary>
    /// Declared with new, so it hides rather than overrides: a call through a WebClient-typed
    /// reference skips the cookie and error handling here.
    /// </summary>
    public new byte[] DownloadData(string url) {
      try {
        if (!String.IsNullOrEmpty(this._cookies)) {
          this.Headers[HttpRequestHeader.Cookie] = _cookies;
        }

        return base.DownloadData(url);
      }
      catch (WebException wex) {
        // Response is null when no reply arrived, for example when the connection failed.
        HttpWebResponse res = (HttpWebResponse)wex.Response;

        string errorDescription = null;
 
        // Everything here may fail: a null response, a body that is not JSON, or no
        // error_description key. Any failure leaves errorDescription null, and the message falls back
        // below.
        try {
          using (var s = res.GetResponseStream()) {
            using (var sr = new StreamReader(s)) {
              var json = sr.ReadToEnd();
              var options = new JsonSerializerOptions();
              options.Converters.Add(new LongToStringJsonConverter());
              errorDescription = JsonSerializer.Deserialize<Dictionary<string, string>>(json, options)["error_description"];
            }
          }
        }
        catch (Exception) { }

        // Runs before the throw below, so connection failures surface as UnableToConnectException
        // instead of the generic WebException.
        this.CheckConnectionRefused(wex);
        // For example, a 400 reply whose body is {"error_description":"Invalid code"} gives the
        // message "Invalid code", and a non-JSON reply gives its status description. No reply at
        // all keeps the original message, which stays as the inner exception.
        throw new WebException(res != null ? (errorDescription ?? res.StatusDescription) : wex.Message, wex);
      }
    }

    /// <summary>
    /// Same cookie handling and error translation as DownloadData, but the body comes back decoded
    /// with Encoding.
    /// </summary>
    public new string DownloadString(string address) {
      try {
        if (!String.IsNullOrEmpty(this._cookies)) {
          this.Headers[HttpRequestHeader.Cookie] = _cookies;
        }

        return base.DownloadString(address);
      }
      catch (WebException wex) {
        HttpWebResponse res = (HttpWebResponse)wex.Response;

        string errorDescription = null;

        try {
          using (var s = res.GetResponseStream()) {
            using (var sr = new StreamReader(s)) {
              var json = sr.ReadToEnd();
              var options = new JsonSerializerOptions();
              options.Converters.Add(new LongToStringJsonConverter());
              errorDescription = JsonSerializer.Deserialize<Dictionary<string, string>>(json, options)["error_description"];
            }
          }
        }
        catch (Exception) { }

        this.CheckConnectionRefused(wex);
        throw new WebException(res != null ? (errorDescription ?? res.StatusDescription) : wex.Message, wex);
      }
    }

    /// <summary>
    /// method is the HTTP verb handed to the base UploadString; errors are translated as in
    /// DownloadData.
    /// </summary>
    public new string UploadString(string address, string method, string data) {
      try {
        if (!String.IsNullOrEmpty(this._cookies)) {
          this.Headers[HttpRequestHeader.Cookie] = _cookies;
        }

        return base.UploadString(address, method, data);
      }
      catch (WebException wex) {
        HttpWebResponse res = (HttpWebResponse)wex.Response;

        string errorDescription = null;

        try {
          using (var s = res.GetResponseStream()) {
            using (var sr = new StreamReader(s)) {
              var json = sr.ReadToEnd();
              var options = new JsonSerializerOptions();
              options.Converters.Add(new LongToStringJsonConverter());
              errorDescription = JsonSerializer.Deserialize<Dictionary<string, string>>(json, options)["error_description"];
            }
          }
        }
        catch (Exception) { }

        this.CheckConnectionRefused(wex);
        throw new WebException(res != null ? (errorDescription ?? res.StatusDescription) : wex.Message, wex);
      }
    }


    /// <summary>
    /// Returns normally when the failure is not a connection problem. The refused-connection
    /// SocketException is sought one or two levels down the inner-exception chain.
    /// </summary>
    private void CheckConnectionRefused(WebException ex) {
      if (ex.InnerException != null) {
        if ((ex.InnerException as SocketException ?? ex.InnerException.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionRefused) {
          throw new UnableToConnectException(ex.Message, ex);
        }
      }

      // Covers failures without a socket exception, such as a host name that cannot be resolved.
      if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.NameResolutionFailure) {
        throw new UnableToConnectException(ex.Message, ex);
      }
    }
  }
}
