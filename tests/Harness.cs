/*
 * Shows a MainWindow as Program does and reaches its controls, the stand-in under it, and the
 * message boxes and save dialogs that it opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SpotyclipDesktop.Tests
{
    internal sealed class Harness : IDisposable
    {
        public const string Home = "https://app.example/";
        public const string Page = "https://app.example/admin/";
        public readonly MainWindow Window = new MainWindow();

        static Harness() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "spotyclip-tests")); }

        public Harness()
        {
            Window.Show();
            Application.DoEvents();
        }

        public WebView2 View { get { return Window.Controls.OfType<WebView2>().Single(); } }
        public CoreWebView2 Core { get { return View.CoreWebView2; } }
        public ToolStrip Tools { get { return Window.Controls.OfType<ToolStrip>().Single(); } }
        public string Status { get { return Tools.Items.OfType<ToolStripLabel>().Single().Text; } }
        public Panel Recovery { get { return Window.Controls.OfType<Panel>().Single(); } }
        public string Message { get { return Recovery.Controls.OfType<Label>().Single().Text; } }
        public Button Retry { get { return Recovery.Controls.OfType<Button>().Single(); } }

        public ToolStripItem Item(string text) { return Tools.Items.Cast<ToolStripItem>().Single(item => item.Text == text); }

        /// <summary>
        /// Collects the address of every navigation that starts from now on.
        /// </summary>
        public List<string> Loads()
        {
            List<string> loads = new List<string>();
            Core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args) { loads.Add(args.Uri); };
            return loads;
        }

        public void Press(Keys key)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Window, new object[] { new KeyEventArgs(key) });
        }

        /// <summary>
        /// Runs the action while a timer answers each form that it opens (by default closing it),
        /// and returns their texts: a message box's message, else the form's caption.
        /// </summary>
        public static List<string> Answering(Action action, Action<Form> answer = null)
        {
            List<string> shown = new List<string>();
            List<Form> before = Application.OpenForms.Cast<Form>().ToList();
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Except(before).ToList())
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        shown.Add(text == null ? form.Text : (string)text.GetValue(form));
                        (answer ?? (open => open.Close()))(form);
                    }
                };
                timer.Start();
                action();
                Application.DoEvents();
            }
            return shown;
        }

        /// <summary>
        /// Answers a save dialog with the given path.
        /// </summary>
        public static Action<Form> Choose(string path)
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            return delegate(Form form)
            {
                object dialog = form.GetType().GetField("owner", hidden).GetValue(form);
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", hidden).GetValue(dialog)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", hidden).GetValue(dialog)).PerformClick();
            };
        }

        public void Dispose()
        {
            Window.Close();
            Window.Dispose();
            Application.DoEvents();
        }
    }
}
