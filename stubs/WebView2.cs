/*
 * Stand-in for the WebView2 renderer (NuGet Microsoft.Web.WebView2), used by the non-Windows build
 * only: under Mono the real control fails on paint and needs Edge's runtime. It holds just the
 * members Program.cs calls. Navigate fetches the address it is given and shows the text that came
 * back inside the control; it runs no script and draws no HTML.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// The control placed on the form, a read-only text box here; its CoreWebView2 exists once
    /// EnsureCoreWebView2Async ran.
    /// </summary>
    public class WebView2 : TextBox
    {
        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Both;
        }

        public Core.CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new Core.CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        readonly TextBox view;

        internal CoreWebView2(TextBox view) { this.view = view; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }

        // The page asks for no permission here, so nothing raises this event.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067

        /// <summary>
        /// Fetches the address on a pool thread; the completion runs on the UI thread, which
        /// shows the text or the error.
        /// </summary>
        public void Navigate(string uri)
        {
            var wc = new WebClient { Encoding = Encoding.UTF8 };
            wc.DownloadStringCompleted += delegate (object s, DownloadStringCompletedEventArgs e)
            {
                view.Text = e.Error != null ? e.Error.Message : e.Result.Replace("\r\n", "\n").Replace("\n", "\r\n");
                wc.Dispose();
            };
            wc.DownloadStringAsync(new Uri(uri));
        }
    }
}
