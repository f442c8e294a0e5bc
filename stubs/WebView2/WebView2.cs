// Stand-in for the WebView2 browser control: the WinForms control, showing each page's body as plain text.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Settings for creating the browser; nothing reads them here.</summary>
    public class CoreWebView2CreationProperties
    {
    }

    /// <summary>The browser control: a read-only text box holding the last page loaded.</summary>
    public class WebView2 : Control, ISupportInitialize
    {
        private readonly TextBox page = new TextBox
        {
            Name = "PageText",
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill
        };

        public WebView2()
        {
            Controls.Add(page);
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public double ZoomFactor { get; set; } = 1;

        public Color DefaultBackgroundColor
        {
            get { return page.BackColor; }
            set { page.BackColor = value; }
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Completes at once: there is no runtime to start.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.FromResult(0);
        }

        internal void ShowPage(string text)
        {
            page.Text = text;
        }

        internal void OnNavigationStarting(CoreWebView2NavigationStartingEventArgs e)
        {
            NavigationStarting?.Invoke(this, e);
        }

        internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
            NavigationCompleted?.Invoke(this, e);
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }
}
