/*
 * Starts a single per-session instance of a window that hosts the service in WebView2, or, with
 * the self-test argument, checks the URL rules and the runtime and exits with a code. The browser
 * is created only after the window is shown. StartBrowser sets up the environment, locks down
 * settings and attaches handlers that route every navigation, popup, permission and download
 * through fixed rules. Shared flags (initialized, starting, runtimeMissing, processFailed) decide
 * what the toolbar, the keys and the retry button do. Any failure goes through ShowError, which
 * exits full screen and raises the recovery panel over the browser.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SpotyclipDesktop
{
    internal static class Program
    {
        /// <summary>
        /// Returns the process exit code, which is 0 both after a normal run and when another
        /// instance already holds the mutex.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--self-test")
            {
                return SelfTest();
            }

            bool created;
            // The mutex is requested with initial ownership, and created is false when another
            // process in the same session already holds the name. The using block spans the whole
            // message loop, so the name stays held until the window closes.
            using (Mutex singleInstance = new Mutex(true, "Local\\SpotyclipDesktop", out created))
            {
                if (!created)
                {
                    MessageBox.Show("O Spotyclip já está aberto. Procura a janela na barra de tarefas.", "Spotyclip");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainWindow());
            }
            return 0;
        }

        private static int SelfTest()
        {
            string[] allowed = new string[] { NavigationPolicy.Home, NavigationPolicy.Home + "admin/", NavigationPolicy.Home + "?q=musica" };
            string[] blocked = new string[] { "http://app.example/", "https://app.example.evil.test/", "https://app.example:444/", "https://user@app.example/", "file:///C:/Windows/", "javascript:alert(1)", "https://evil.test/" };
            foreach (string value in allowed) { if (!NavigationPolicy.IsInternal(value)) { return 1; } }
            foreach (string value in blocked) { if (NavigationPolicy.IsInternal(value)) { return 2; } }
            if (NavigationPolicy.IsExternal("file:///C:/Windows/") || NavigationPolicy.IsExternal("http://example.test/")) { return 3; }
            try { if (String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString())) { return 4; } }
            catch { return 5; }
            return 0;
        }
    }

    /// <summary>
    /// The toolbar, the recovery panel and the browser share one client area, and the flags below
    /// keep their behaviour in step.
    /// </summary>
    public sealed class MainWindow : Form
    {
        private readonly WebView2 view;
        private readonly ToolStrip tools;
        private readonly ToolStripButton back;
        private readonly ToolStripButton reload;
        private readonly ToolStripButton home;
        private readonly ToolStripLabel status;
        private readonly Panel recovery;
        private readonly Label message;
        private readonly Button retry;
        /// <summary>
        /// Set only once setup has fully succeeded, so that reload, F5 and NavigateHome act on the
        /// browser instead of restarting startup.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Guards StartBrowser against a second call while the first is paused at an await.
        /// </summary>
        private bool starting;
        private bool fullScreen;
        /// <summary>
        /// These two flags choose what the retry button does: open the runtime download page, or
        /// close the application.
        /// </summary>
        private bool runtimeMissing;
        private bool processFailed;
        /// <summary>
        /// Captured when entering full screen and written back when leaving it.
        /// </summary>
        private System.Drawing.Rectangle savedBounds;
        private FormWindowState savedState;

        public MainWindow()
        {
            Text = "Spotyclip";
            Width = 1280;
            Height = 860;
            MinimumSize = new System.Drawing.Size(720, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(16, 18, 22);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Lets the form see F11, Escape and F5 before child controls handle them.
            KeyPreview = true;

            string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spotyclip.ico");
            if (File.Exists(icon)) { Icon = new System.Drawing.Icon(icon); }

            view = new WebView2();
            tools = new ToolStrip();
            back = new ToolStripButton("← Voltar");
            reload = new ToolStripButton("Recarregar");
            home = new ToolStripButton("Início");
            status = new ToolStripLabel("A ligar ao Spotyclip…");
            recovery = new Panel();
            message = new Label();
            retry = new Button();

            tools.GripStyle = ToolStripGripStyle.Hidden;
            tools.BackColor = System.Drawing.Color.FromArgb(25, 27, 43);
            tools.ForeColor = System.Drawing.Color.White;
            tools.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            tools.Font = new System.Drawing.Font("Segoe UI", 10F);
            // Stays disabled until the first HistoryChanged event reports back history.
            back.Enabled = false;
            back.Click += delegate { if (view.CanGoBack) { view.GoBack(); } };
            home.Click += delegate { NavigateHome(); };
            // Before setup succeeds, the button retries startup instead of reloading.
            reload.Click += delegate { if (initialized) { view.Reload(); } else { StartBrowser(); } };
            ToolStripButton openInBrowser = new ToolStripButton("Abrir no navegador");
            // Hands the current page to the system browser only when it is internal, and falls
            // back to home otherwise.
            openInBrowser.Click += delegate { OpenExternal(view.Source != null && NavigationPolicy.IsInternal(view.Source.ToString()) ? view.Source.ToString() : NavigationPolicy.Home); };
            tools.Items.AddRange(new ToolStripItem[] { back, home, reload, new ToolStripSeparator(), openInBrowser, status });

            view.Dock = DockStyle.Fill;
            view.DefaultBackgroundColor = BackColor;
            recovery.Dock = DockStyle.Fill;
            recovery.BackColor = BackColor;
            message.Text = "A preparar a tua música…";
            message.ForeColor = System.Drawing.Color.White;
            message.Font = new System.Drawing.Font("Segoe UI", 14F);
            message.Dock = DockStyle.Fill;
            message.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            message.Padding = new System.Windows.Forms.Padding(36);
            retry.Text = "Tentar novamente";
            retry.Dock = DockStyle.Bottom;
            retry.Height = 52;
            retry.BackColor = System.Drawing.Color.FromArgb(200, 206, 255);
            retry.FlatStyle = FlatStyle.Flat;
            retry.Click += delegate
            {
                if (runtimeMissing) { OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/"); }
                else if (processFailed) { Close(); }
                else if (initialized) { NavigateHome(); } else { StartBrowser(); }
            };
            recovery.Controls.Add(message);
            recovery.Controls.Add(retry);

            // The BringToFront calls below keep the recovery panel above the browser and the
            // toolbar above both, so the toolbar stays reachable while an error shows.
            Controls.Add(view);
            Controls.Add(recovery);
            Controls.Add(tools);
            recovery.BringToFront();
            tools.BringToFront();
            // Startup waits until the window is visible, so the startup message appears first.
            Shown += delegate { StartBrowser(); };
            KeyDown += delegate(object sender, System.Windows.Forms.KeyEventArgs event_args)
            {
                if (event_args.KeyCode == Keys.F11) { ToggleFullScreen(!fullScreen); event_args.Handled = true; }
                if (event_args.KeyCode == Keys.Escape && fullScreen) { ToggleFullScreen(false); event_args.Handled = true; }
                // F5 reloads only when the browser is ready and its process has not failed.
                if (event_args.KeyCode == Keys.F5 && initialized && !processFailed) { view.Reload(); event_args.Handled = true; }
            };
        }

        /// <summary>
        /// async void, so every failure has to be caught here and shown through ShowError. On
        /// success it sets initialized and goes home, and either way the finally block re-enables
        /// retry.
        /// </summary>
        private async void StartBrowser()
        {
            if (starting || initialized) { return; }
            starting = true;
            retry.Enabled = false;
            try
            {
                // Used as a probe: when the runtime is missing this throws
                // WebView2RuntimeNotFoundException, which lands in the first catch before any
                // environment is created.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                // Keeps a per-user profile, such as %LOCALAPPDATA%\Spotyclip\WebView2, so sessions
                // persist between runs.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spotyclip", "WebView2");
                // A null browser folder makes WebView2 use the installed runtime.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await view.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = view.CoreWebView2;
                // Turns off host objects, web messaging, developer tools, browser accelerator keys
                // and autofill, so pages get no bridge to the app and no browser shortcuts.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.UserAgent += " SpotyclipWindows/1.0.0";
                // Every permission a page asks for, such as camera or location, is denied.
                core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs event_args) { event_args.State = CoreWebView2PermissionState.Deny; };
                core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs event_args)
                {
                    // A non-internal target is always cancelled. It goes to the system browser
                    // only when the user started it and it is not a redirect, and OpenExternal
                    // still demands https.
                    if (!NavigationPolicy.IsInternal(event_args.Uri))
                    {
                        event_args.Cancel = true;
                        if (event_args.IsUserInitiated && !event_args.IsRedirected) { OpenExternal(event_args.Uri); }
                        return;
                    }
                    // Once an internal navigation starts, the recovery panel gets out of the way.
                    recovery.Visible = false;
                    status.Text = "A carregar…";
                };
                // Popups never open inside the app; user-initiated ones go to the system browser
                // and the rest are dropped.
                core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs event_args) { event_args.Handled = true; if (event_args.IsUserInitiated) { OpenExternal(event_args.Uri); } };
                core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs event_args)
                {
                    // Cancelled navigations, including ones blocked in NavigationStarting, end
                    // with OperationCanceled and so never show the offline screen.
                    if (event_args.IsSuccess) { recovery.Visible = false; status.Text = ""; }
                    else if (event_args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) { ShowError("Não foi possível ligar ao Spotyclip.\nVerifica a ligação à Internet e tenta novamente."); }
                };
                core.HistoryChanged += delegate { back.Enabled = view.CanGoBack; };
                // A page entering or leaving full screen, such as a video player, drives the
                // window's full-screen state.
                core.ContainsFullScreenElementChanged += delegate { ToggleFullScreen(core.ContainsFullScreenElement); };
                core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs event_args)
                {
                    // After a crash, processFailed turns NavigateHome into a no-op, makes retry
                    // close the app and stops F5.
                    processFailed = true;
                    ShowError("O leitor foi interrompido.\nFecha e volta a abrir o Spotyclip.");
                    retry.Text = "Fechar aplicação";
                    reload.Enabled = false;
                    back.Enabled = false;
                    home.Enabled = false;
                };
                core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs event_args)
                {
                    // The deferral holds the download until the user answers. BeginInvoke shows
                    // the dialog after this handler returns, and the finally block always
                    // completes the deferral, even if the dialog throws.
                    CoreWebView2Deferral deferral = event_args.GetDeferral();
                    BeginInvoke((Action)delegate
                    {
                        try
                        {
                            using (SaveFileDialog dialog = new SaveFileDialog())
                            {
                                // Offers the runtime's proposed file name; cancelling the dialog
                                // cancels the download.
                                dialog.FileName = Path.GetFileName(event_args.ResultFilePath);
                                dialog.OverwritePrompt = true;
                                if (dialog.ShowDialog(this) != DialogResult.OK) { event_args.Cancel = true; }
                                else { event_args.ResultFilePath = dialog.FileName; }
                            }
                        }
                        finally { deferral.Complete(); }
                    });
                };
                // Set only after all handlers are attached, so NavigateHome goes straight to
                // Navigate.
                initialized = true;
                NavigateHome();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Retry then opens the runtime download page instead of trying again.
                runtimeMissing = true;
                ShowError("É necessário o Microsoft Edge WebView2 Runtime.\nInstala-o a partir do site oficial da Microsoft e volta a abrir o Spotyclip.");
                retry.Text = "Obter WebView2 da Microsoft";
            }
            catch
            {
                // Any other setup failure leaves initialized false, so retry and reload attempt a
                // full startup again.
                ShowError("Não foi possível iniciar o leitor.\nFecha a aplicação e tenta novamente. Verifica se o WebView2 está atualizado.");
            }
            finally { starting = false; retry.Enabled = true; }
        }

        /// <summary>
        /// After a crash this does nothing. Before setup it runs startup instead, which itself ends
        /// by navigating home.
        /// </summary>
        private void NavigateHome()
        {
            if (processFailed) { return; }
            if (initialized)
            {
                recovery.Visible = false;
                view.CoreWebView2.Navigate(NavigationPolicy.Home);
            }
            else { StartBrowser(); }
        }

        /// <summary>
        /// Leaves full screen first, because the toolbar is hidden there and the panel must show
        /// with it.
        /// </summary>
        private void ShowError(string text)
        {
            ToggleFullScreen(false);
            message.Text = text;
            status.Text = "Sem ligação";
            recovery.Visible = true;
            recovery.BringToFront();
            tools.BringToFront();
        }

        /// <summary>
        /// Opens only https URLs without credentials, using the shell so the user's default browser
        /// handles them. A launch failure shows a message instead of throwing.
        /// </summary>
        private void OpenExternal(string value)
        {
            if (!NavigationPolicy.IsExternal(value)) { return; }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(value) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "Não foi possível abrir o navegador.", "Spotyclip"); }
        }

        /// <summary>
        /// Returns early when nothing changes, so repeated calls cannot overwrite the saved bounds
        /// with screen-sized ones.
        /// </summary>
        private void ToggleFullScreen(bool enabled)
        {
            if (enabled == fullScreen) { return; }
            fullScreen = enabled;
            if (enabled)
            {
                savedBounds = Bounds;
                savedState = WindowState;
                // Switches to the Normal state so that the screen-sized Bounds below take effect.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
                tools.Visible = false;
            }
            else
            {
                // The border comes back before the bounds and the state are restored, so the
                // window regains its old size and then, if it was maximized before, maximizes
                // again.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = savedBounds;
                WindowState = savedState;
                tools.Visible = true;
            }
        }
    }
}
