/*
 * A stand-in for the WebView2 runtime (the Edge browser engine), which exists only on Windows. It
 * holds the types and members that the program uses, renders no web page and paints the address
 * that it holds. Navigate, GoBack and Reload raise their events as the runtime does; what only web
 * content or the browser process starts, its caller raises through Raise and the public
 * constructors of the event arguments. WEBVIEW2_BROWSER_EXECUTABLE_FOLDER naming a missing folder
 * makes the runtime missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        internal WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString()
        {
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!String.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + folder + ".");
            }
            return typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            GetAvailableBrowserVersionString();
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        /// <summary>
        /// The runtime's default for password autosave is false, so unlike this stub it starts off.
        /// </summary>
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36 Edg/120.0.0.0";
    }

    public class CoreWebView2
    {
        private readonly Control view;
        private readonly Stack<string> history = new Stack<string>();
        private bool containsFullScreenElement;

        internal CoreWebView2(Control view) { this.view = view; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        internal string Page { get; private set; }

        internal bool CanGoBack { get { return history.Count > 0; } }

        /// <summary>
        /// Set by a caller playing a page that enters or leaves full screen.
        /// </summary>
        public bool ContainsFullScreenElement
        {
            get { return containsFullScreenElement; }
            set
            {
                if (value == containsFullScreenElement) { return; }
                containsFullScreenElement = value;
                ContainsFullScreenElementChanged?.Invoke(this, null);
            }
        }

        public void Navigate(string uri) { Go(uri, delegate { if (Page != null) { history.Push(Page); } Page = uri; }); }

        /// <summary>
        /// With an empty history, Peek throws InvalidOperationException here, while the runtime's
        /// GoBack does nothing when it cannot go back.
        /// </summary>
        internal void GoBack() { Go(history.Peek(), delegate { Page = history.Pop(); }); }

        internal void Reload() { Go(Page, delegate { }); }

        /// <summary>
        /// Starts a navigation; a cancelled one ends as OperationCanceled, else the page is held,
        /// then completed, then the history reported.
        /// </summary>
        private void Go(string uri, Action hold)
        {
            // Every event of a navigation fires synchronously inside the Navigate, GoBack or
            // Reload call, whereas the runtime raises them later, after the call returns.
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri, false, false);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            hold();
            view.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
            HistoryChanged?.Invoke(this, null);
        }

        public void Raise(CoreWebView2NavigationStartingEventArgs args) { NavigationStarting?.Invoke(this, args); }
        public void Raise(CoreWebView2NavigationCompletedEventArgs args) { NavigationCompleted?.Invoke(this, args); }
        public void Raise(CoreWebView2NewWindowRequestedEventArgs args) { NewWindowRequested?.Invoke(this, args); }
        public void Raise(CoreWebView2PermissionRequestedEventArgs args) { PermissionRequested?.Invoke(this, args); }
        public void Raise(CoreWebView2DownloadStartingEventArgs args) { DownloadStarting?.Invoke(this, args); }
        public void Raise(CoreWebView2ProcessFailedEventArgs args) { ProcessFailed?.Invoke(this, args); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated, bool isRedirected)
        {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
            IsRedirected = isRedirected;
        }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool IsRedirected { get; }
        public bool Cancel { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, CannotConnect = 12, OperationCanceled = 14 }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated)
        {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
        }

        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public enum CoreWebView2PermissionState { Default, Deny = 2 }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Deferral
    {
        private readonly Action completed;

        internal CoreWebView2Deferral(Action completed) { this.completed = completed; }

        public void Complete() { completed(); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadStartingEventArgs(string resultFilePath) { ResultFilePath = resultFilePath; }

        public bool Cancel { get; set; }
        public string ResultFilePath { get; set; }

        /// <summary>
        /// Holds the download until completed; then, unless cancelled, it lands at ResultFilePath.
        /// </summary>
        public CoreWebView2Deferral GetDeferral()
        {
            // Completing writes an empty file where the runtime would write the downloaded
            // content.
            return new CoreWebView2Deferral(delegate { if (!Cancel) { File.WriteAllBytes(ResultFilePath, new byte[0]); } });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Color defaultBackgroundColor = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return defaultBackgroundColor; }
            set { defaultBackgroundColor = value; Invalidate(); }
        }

        public Uri Source { get { return CoreWebView2 == null || CoreWebView2.Page == null ? null : new Uri(CoreWebView2.Page); } }

        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.CanGoBack; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored and the task is already finished; the runtime
            // creates its browser process from that environment.
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }

        public void GoBack() { CoreWebView2.GoBack(); }

        public void Reload() { CoreWebView2.Reload(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(defaultBackgroundColor);
            Color text = defaultBackgroundColor.GetBrightness() < 0.5 ? Color.White : Color.Black;
            TextRenderer.DrawText(e.Graphics, Source == null ? "" : Source.ToString(), Font, ClientRectangle, text);
        }
    }
}
