// Plain stand-in for the Microsoft.Web.WebView2 package (Edge WebView2), built in where the program is not
// built on Windows: the real control needs Windows and the Edge WebView2 runtime. It holds only what
// DalberiaWindow calls, with the package's signatures, and shows the address it was sent to.
using System;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; private set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private readonly Label address = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        private Uri source;

        public WebView2()
        {
            Controls.Add(address);
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Uri Source
        {
            get { return source; }
            set
            {
                // Only shows the address in this stub; the package's setter also navigates the
                // embedded browser to it.
                source = value;
                address.Text = value.AbsoluteUri;
            }
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Not in the package: lets a test post a web message as the app's page would.
        public void PostWebMessageFromPage(string webMessageAsJson)
        {
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
            if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));
        }
    }
}
