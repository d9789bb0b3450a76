// Stand-in for the Edge WebView2 control (package Microsoft.Web.WebView2), which has no runtime on Linux and Mono.
// Only what SyvebexWindow uses: a page is fetched by HTTP GET and shown as its links; no scripts, no browser process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Settings flags are stored but change nothing here, unlike the real control.
    /// </summary>
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public class WebView2RuntimeNotFoundException : Exception { }
    public class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } public bool IsStatusBarEnabled { get; set; } public bool IsPasswordAutosaveEnabled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub returns a fixed string and ignores the folder, whereas the real method reports
        /// the installed runtime's version.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "0.0.0-stand-in"; }
        /// <summary>
        /// A null userDataFolder makes Directory.CreateDirectory throw here, whereas the real
        /// CreateAsync uses a default folder; the browser folder is ignored.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) { Directory.CreateDirectory(userDataFolder); return Task.FromResult(new CoreWebView2Environment()); }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Control view;
        internal readonly List<Uri> Pages = new List<Uri>();
        internal int At = -1;
        internal CoreWebView2(Control view) { this.view = view; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>
        /// Always false here, and PermissionRequested, ContainsFullScreenElementChanged and
        /// ProcessFailed are never raised, unlike the real control.
        /// </summary>
        public bool ContainsFullScreenElement => false;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        // Opens a page as history entry 'index': At + 1 is a new page, others walk the history.
        internal async void Go(Uri page, int index)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = page.AbsoluteUri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            if (index > At) { Pages.RemoveRange(index, Pages.Count - index); Pages.Add(page); }
            At = index;
            view.Controls.Clear();
            bool ok = false;
            try { using (var response = await Http.GetAsync(page)) if (ok = response.IsSuccessStatusCode) ShowLinks(page, await response.Content.ReadAsStringAsync()); }
            catch (Exception) { ok = false; }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
        }

        private void ShowLinks(Uri page, string html)
        {
            foreach (Match a in Regex.Matches(html, "<a\\s[^>]*href=\"([^\"]*)\"[^>]*>", RegexOptions.IgnoreCase))
            {
                var link = new Uri(page, a.Groups[1].Value);
                bool blank = a.Value.Contains("target=\"_blank\"");
                var label = new LinkLabel { Text = link.AbsoluteUri, Dock = DockStyle.Top };
                label.LinkClicked += (_, __) =>
                {
                    var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = link.AbsoluteUri };
                    if (blank) NewWindowRequested?.Invoke(this, request);
                    if (!request.Handled) Go(link, At + 1);
                };
                view.Controls.Add(label); label.BringToFront();
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) { CoreWebView2 = CoreWebView2 ?? new CoreWebView2(this); return Task.CompletedTask; }
        public Uri Source { get => CoreWebView2?.At >= 0 ? CoreWebView2.Pages[CoreWebView2.At] : null; set => CoreWebView2.Go(value, CoreWebView2.At + 1); }
        public bool CanGoBack => CoreWebView2.At > 0;
        public void GoBack() { CoreWebView2.Go(CoreWebView2.Pages[CoreWebView2.At - 1], CoreWebView2.At - 1); }
        public void Reload() { CoreWebView2.Go(Source, CoreWebView2.At); }
    }
}
