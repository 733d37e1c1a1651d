/*
 * Drives MainWindow through the Harness and the WebView2 stub. Each test builds a Harness, raises
 * stub events, presses keys or clicks toolbar items, then checks window state, the status label,
 * the recovery panel and the message boxes that Answering captured. Tests run one at a time
 * because they share process-wide state: an environment variable, a named mutex,
 * Application.OpenForms and fixed temp and app-data paths. Two tests instead start the built
 * executable under mono and check only its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpotyclipDesktop.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Message box text that the tests treat as the sign that the window tried to hand an
        /// address to the system browser. They expect it each time a link should leave, so in the
        /// environment they run in, opening the browser always fails and shows this text.
        /// </summary>
        private const string NoBrowser = "Não foi possível abrir o navegador.";

        /// <summary>
        /// Runs the built executable with --self-test and returns its exit code. The runtime folder
        /// variable is set only in the child's environment, which needs UseShellExecute false, so
        /// this test process keeps its own value.
        /// </summary>
        private static int SelfTest(string browserFolder)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpotyclipDesktop.exe") + "\" --self-test") { UseShellExecute = false };
            start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = browserFolder;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void SelfTestPassesWithTheRuntimeAndExitsFiveWithoutIt()
        {
            // An empty value counts as unset in the stub's check, so the version lookup succeeds
            // and 0 is expected. A folder that does not exist makes the stub throw
            // WebView2RuntimeNotFoundException, which the self-test is expected to turn into exit
            // code 5.
            Assert.Equal(0, SelfTest(""));
            Assert.Equal(5, SelfTest(Path.Combine(Path.GetTempPath(), "no-webview2-runtime")));
        }

        [Fact]
        public void SecondStartOnlySaysTheWindowIsOpen()
        {
            bool created;
            // Holding this named mutex in the test process makes the entry point, called in the
            // same process, find an instance already running. The test expects exactly one message
            // box and a return code of 0, with no window shown.
            using (new Mutex(true, "Local\\SpotyclipDesktop", out created))
            {
                object code = null;
                List<string> shown = Harness.Answering(delegate { code = typeof(MainWindow).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }); });
                Assert.Equal(new[] { "O Spotyclip já está aberto. Procura a janela na barra de tarefas." }, shown);
                Assert.Equal(0, code);
            }
        }

        [Fact]
        public void StartupLocksDownTheBrowserAndLoadsHome()
        {
            using (Harness app = new Harness())
            {
                CoreWebView2Settings settings = app.Core.Settings;
                // The stub starts every one of these settings as true, so a false here proves the
                // window turned each one off itself.
                Assert.False(settings.AreHostObjectsAllowed || settings.IsWebMessageEnabled || settings.AreDevToolsEnabled || settings.AreBrowserAcceleratorKeysEnabled
                    || settings.IsStatusBarEnabled || settings.IsPasswordAutosaveEnabled || settings.IsGeneralAutofillEnabled);
                Assert.EndsWith(" SpotyclipWindows/1.0.0", settings.UserAgent);
                Assert.Equal(Harness.Home, app.View.Source.ToString());
                Assert.False(app.Recovery.Visible);
                // The status is empty once the home page has loaded, and Back stays disabled
                // because the stub history is still empty.
                Assert.Equal("", app.Status);
                Assert.False(app.Item("← Voltar").Enabled);
            }
        }

        [Fact]
        public void OnlyInternalNavigationGoesAheadAndOnlyUserHttpsLinksLeave()
        {
            using (Harness app = new Harness())
            {
                // The page is on the home host, so it goes ahead even though it is flagged as a
                // redirect, and starting it shows the loading status.
                CoreWebView2NavigationStartingEventArgs inside = new CoreWebView2NavigationStartingEventArgs(Harness.Page, false, true);
                app.Core.Raise(inside);
                Assert.False(inside.Cancel);
                Assert.Equal("A carregar…", app.Status);
                // Each tuple is (address, user-initiated, redirected, expected browser hand-off).
                // Every outside navigation is cancelled, but only a user-initiated, non-redirected
                // https link is handed on. The three false cases cover a redirect, a
                // script-started load and plain http.
                foreach (var link in new[] { ("https://other.test/", true, false, true), ("https://other.test/", true, true, false), ("https://other.test/", false, false, false), ("http://other.test/", true, false, false) })
                {
                    CoreWebView2NavigationStartingEventArgs outside = new CoreWebView2NavigationStartingEventArgs(link.Item1, link.Item2, link.Item3);
                    List<string> shown = Harness.Answering(delegate { app.Core.Raise(outside); });
                    Assert.True(outside.Cancel);
                    Assert.Equal(link.Item4, shown.Contains(NoBrowser));
                }
            }
        }

        [Fact]
        public void PopupsNeverOpenInTheAppAndOnlyUserOnesLeave()
        {
            using (Harness app = new Harness())
            {
                // A popup is marked handled whether or not the user started it, so no new window
                // ever opens inside the app; only a user-started popup reaches the browser.
                foreach (bool user in new[] { true, false })
                {
                    CoreWebView2NewWindowRequestedEventArgs popup = new CoreWebView2NewWindowRequestedEventArgs("https://other.test/", user);
                    List<string> shown = Harness.Answering(delegate { app.Core.Raise(popup); });
                    Assert.True(popup.Handled);
                    Assert.Equal(user, shown.Contains(NoBrowser));
                }
            }
        }

        [Fact]
        public void PermissionsAreDenied()
        {
            using (Harness app = new Harness())
            {
                // The request starts in the Default state, so Deny can only come from the window's
                // handler.
                CoreWebView2PermissionRequestedEventArgs request = new CoreWebView2PermissionRequestedEventArgs();
                app.Core.Raise(request);
                Assert.Equal(CoreWebView2PermissionState.Deny, request.State);
            }
        }

        [Fact]
        public void DownloadsAskWhereToSave()
        {
            string folder = Path.Combine(Path.GetTempPath(), "spotyclip-downloads");
            string proposed = Path.Combine(folder, "song.mp3");
            string chosen = Path.Combine(folder, "chosen.mp3");
            Directory.CreateDirectory(folder);
            // Leftover files are removed first so that the existence checks reflect only this run.
            File.Delete(proposed);
            File.Delete(chosen);
            using (Harness app = new Harness())
            {
                CoreWebView2DownloadStartingEventArgs cancelled = new CoreWebView2DownloadStartingEventArgs(proposed);
                // The default answer closes the save dialog, and Single checks that it was the
                // only form opened. Closing it cancels the download, so the deferral writes
                // nothing at the proposed path.
                Assert.Single(Harness.Answering(delegate { app.Core.Raise(cancelled); Application.DoEvents(); }));
                Assert.True(cancelled.Cancel);
                Assert.False(File.Exists(proposed));
                CoreWebView2DownloadStartingEventArgs saved = new CoreWebView2DownloadStartingEventArgs(proposed);
                // Choose types the chosen path and presses Save. The handler must copy that path
                // into ResultFilePath before completing the deferral; the stub then writes its
                // empty file there, which is what File.Exists detects.
                Harness.Answering(delegate { app.Core.Raise(saved); Application.DoEvents(); }, Harness.Choose(chosen));
                Assert.False(saved.Cancel);
                Assert.Equal(chosen, saved.ResultFilePath);
                Assert.True(File.Exists(chosen));
            }
        }

        [Fact]
        public void BackReturnsToThePreviousPage()
        {
            using (Harness app = new Harness())
            {
                // The stub pushes the home address onto its history, which enables Back; clicking
                // Back pops it again.
                app.Core.Navigate(Harness.Page);
                Assert.True(app.Item("← Voltar").Enabled);
                app.Item("← Voltar").PerformClick();
                Assert.Equal(Harness.Home, app.View.Source.ToString());
            }
        }

        [Fact]
        public void HomeReturnsToTheHomePage()
        {
            using (Harness app = new Harness())
            {
                app.Core.Navigate(Harness.Page);
                app.Item("Início").PerformClick();
                Assert.Equal(Harness.Home, app.View.Source.ToString());
            }
        }

        [Fact]
        public void ReloadButtonAndF5ReloadThePage()
        {
            using (Harness app = new Harness())
            {
                // Subscribing after startup leaves the home load out. The three entries come from
                // the navigation itself, the Recarregar click and F5, each of which restarts the
                // same page.
                List<string> loads = app.Loads();
                app.Core.Navigate(Harness.Page);
                app.Item("Recarregar").PerformClick();
                app.Press(Keys.F5);
                Assert.Equal(new[] { Harness.Page, Harness.Page, Harness.Page }, loads);
            }
        }

        [Fact]
        public void OpenInBrowserHandsThePageOn()
        {
            using (Harness app = new Harness())
            {
                Assert.Equal(new[] { NoBrowser }, Harness.Answering(delegate { app.Item("Abrir no navegador").PerformClick(); }));
            }
        }

        [Fact]
        public void F11AndEscapeToggleFullScreen()
        {
            using (Harness app = new Harness())
            {
                // Each pass enters full screen with F11, leaving first with F11 as a toggle and
                // then with Escape. Each time the bounds must return exactly to those held before
                // entering.
                foreach (Keys leave in new[] { Keys.F11, Keys.Escape })
                {
                    Rectangle bounds = app.Window.Bounds;
                    app.Press(Keys.F11);
                    Assert.Equal(FormBorderStyle.None, app.Window.FormBorderStyle);
                    Assert.Equal(Screen.FromControl(app.Window).Bounds, app.Window.Bounds);
                    Assert.False(app.Tools.Visible);
                    app.Press(leave);
                    Assert.Equal(FormBorderStyle.Sizable, app.Window.FormBorderStyle);
                    Assert.Equal(bounds, app.Window.Bounds);
                    Assert.True(app.Tools.Visible);
                }
            }
        }

        [Fact]
        public void PageFullScreenDrivesTheWindow()
        {
            using (Harness app = new Harness())
            {
                // The stub raises its change event only when the value actually changes, so each
                // assignment here triggers exactly one event.
                app.Core.ContainsFullScreenElement = true;
                Assert.Equal(FormBorderStyle.None, app.Window.FormBorderStyle);
                app.Core.ContainsFullScreenElement = false;
                Assert.Equal(FormBorderStyle.Sizable, app.Window.FormBorderStyle);
            }
        }

        [Fact]
        public void FailedLoadShowsTheOfflineScreenUntilRetry()
        {
            using (Harness app = new Harness())
            {
                app.Core.Navigate(Harness.Page);
                // A cancelled navigation is not treated as a failed connection, so the offline
                // screen stays hidden.
                app.Core.Raise(new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                Assert.False(app.Recovery.Visible);
                // Entering full screen first shows that the offline screen brings the toolbar
                // back.
                app.Press(Keys.F11);
                app.Core.Raise(new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.CannotConnect));
                Assert.True(app.Recovery.Visible);
                Assert.StartsWith("Não foi possível ligar ao Spotyclip.", app.Message);
                Assert.Equal("Sem ligação", app.Status);
                Assert.True(app.Tools.Visible);
                // Retry loads the home page, not the page that failed.
                app.Retry.PerformClick();
                Assert.False(app.Recovery.Visible);
                Assert.Equal(Harness.Home, app.View.Source.ToString());
            }
        }

        [Fact]
        public void MissingRuntimeOffersItsDownloadPage()
        {
            // Set in this process, the variable makes the stub's runtime check throw during window
            // setup. The finally block clears it so that later tests find a runtime again.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), "no-webview2-runtime"));
            try
            {
                using (Harness app = new Harness())
                {
                    Assert.StartsWith("É necessário o Microsoft Edge WebView2 Runtime.", app.Message);
                    Assert.Equal("Obter WebView2 da Microsoft", app.Retry.Text);
                    // The retry button now opens the runtime's download page, which is handed to
                    // the system browser.
                    Assert.Equal(new[] { NoBrowser }, Harness.Answering(delegate { app.Retry.PerformClick(); }));
                }
            }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
        }

        [Fact]
        public void FailedSetupStartsAgainOnRetryOrReload()
        {
            string blocker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spotyclip");
            foreach (string button in new[] { "retry", "Recarregar" })
            {
                // Creating the folder first lets the recursive delete remove any leftover folder,
                // because Delete throws on a path that does not exist. A plain file at this path
                // is then expected to make window setup fail.
                Directory.CreateDirectory(blocker);
                Directory.Delete(blocker, true);
                File.WriteAllText(blocker, "");
                using (Harness app = new Harness())
                {
                    Assert.StartsWith("Não foi possível iniciar o leitor.", app.Message);
                    // With the blocking file removed, setup started again by either button can
                    // succeed and load the home page.
                    File.Delete(blocker);
                    if (button == "retry") { app.Retry.PerformClick(); } else { app.Item(button).PerformClick(); }
                    Assert.False(app.Recovery.Visible);
                    Assert.Equal(Harness.Home, app.View.Source.ToString());
                }
            }
        }

        [Fact]
        public void CrashLeavesOnlyClosing()
        {
            using (Harness app = new Harness())
            {
                // After a crash, F5 and Início must start no navigation and the navigation items
                // are disabled. The recovery button's only remaining action is to close and
                // dispose the window.
                List<string> loads = app.Loads();
                app.Core.Raise(new CoreWebView2ProcessFailedEventArgs());
                Assert.StartsWith("O leitor foi interrompido.", app.Message);
                Assert.Equal("Fechar aplicação", app.Retry.Text);
                Assert.False(app.Item("Recarregar").Enabled || app.Item("← Voltar").Enabled || app.Item("Início").Enabled);
                app.Press(Keys.F5);
                app.Item("Início").PerformClick();
                Assert.Empty(loads);
                app.Retry.PerformClick();
                Assert.True(app.Window.IsDisposed);
            }
        }
    }
}
