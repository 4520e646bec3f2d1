using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using AutoUpdaterDotNET;
using Xunit;

namespace BraneTec.Tests
{
    // Runs Program.Main against appcasts on 127.0.0.1 and presses buttons as a user; all Mains run on one
    // thread, as Mono's Windows Forms posts back to the first UI thread.
    public class ProgramTests
    {
        const string Root = "http://127.0.0.1:8766/";
        /// <summary>
        /// Maps a request path to its body. The listener reads it on every request, so Run can
        /// replace /version.xml between tests without restarting the server.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte[]> served = new ConcurrentDictionary<string, byte[]>();
        static readonly BlockingCollection<Action> mains = new BlockingCollection<Action>();
        static readonly string temp = Path.GetTempPath(), trace = temp + "PelroNorConfigura-installed.txt";

        static ProgramTests()
        {
            // WaitForExit makes sure setup.exe has been written before the next line reads it.
            System.Diagnostics.Process.Start("mcs", "-out:setup.exe ../../../../stubs/update-server/Installer.cs").WaitForExit();
            served["/setup.exe"] = File.ReadAllBytes("setup.exe");
            served["/changelog.txt"] = Encoding.UTF8.GetBytes("Fixed the widget.");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Root);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // When the path is unknown, TryGetValue leaves body null, so the reply is a
                    // 404 with an empty body.
                    context.Response.StatusCode = served.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body) ? 200 : 404;
                    context.Response.Close(body ?? new byte[0], false);
                }
            });
            // IsBackground lets the test host exit while this thread waits on an empty queue.
            new Thread(() => { foreach (Action main in mains.GetConsumingEnumerable()) main(); }) { IsBackground = true }.Start();
        }

        // Starts Main against an appcast offering version, or a port where nothing answers.
        static Task Run(string version, string changelog = null, string url = "setup.exe")
        {
            // Deletes any earlier download so that later File.Exists checks only see a file
            // fetched by this run.
            File.Delete(temp + url);
            // Clears the static event's backing field so that handlers added by earlier Mains do
            // not fire for this check.
            typeof(AutoUpdater).GetField("CheckForUpdateEvent", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // XElement skips a null child, so a null changelog leaves out the changelog element.
            served["/version.xml"] = Encoding.UTF8.GetBytes(new XElement("item", new XElement("version", version), new XElement("url", Root + url),
                changelog == null ? null : new XElement("changelog", Root + changelog)).ToString());
            // A null version points the check at port 1, where nothing answers, so the check
            // fails.
            Environment.SetEnvironmentVariable("BRANETEC_UPDATE_URL", version == null ? "http://127.0.0.1:1/" : Root + "version.xml");
            TaskCompletionSource<bool> main = new TaskCompletionSource<bool>();
            mains.Add(() => main.SetResult(typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null) == null));
            return main.Task;
        }

        static Form WaitFor(string caption, bool main = false)
        {
            // 300 tries of 100 ms give a form about 30 seconds to appear.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                // The main flag tells the main window apart from message boxes that share its
                // caption.
                Form form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && f.Text == caption && f is MainForm == main);
                if (form != null)
                    return form;
            }
            throw new TimeoutException(caption);
        }

        static void Press(Form form, string button)
        {
            // BeginInvoke runs the click on the UI thread without blocking the test thread, even
            // while a modal loop is running.
            form.BeginInvoke(new Action(() => form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick()));
            while (form.Visible)
                Thread.Sleep(50);
        }

        // Closes the main window as a user and answers; Main ends on Yes alone.
        static void Close(Task main, string answer)
        {
            Form form = WaitFor("PelroNor Configura", true);
            form.BeginInvoke(new Action(form.Close));
            Press(WaitFor("PelroNor Configura"), answer);
            // After Yes, Main must end within 10 s. After No, it must still be running after 500
            // ms.
            Assert.Equal(answer == "Yes", main.Wait(answer == "Yes" ? 10000 : 500));
        }

        [Fact]
        public void FailedCheckShowsErrorAndCloseAsks()
        {
            Task main = Run(null);
            Press(WaitFor("Update Check Failed"), "OK");
            Close(main, "No");
            Close(main, "Yes");
        }

        [Fact]
        public void UpToDateShowsBoxAndKeepsWindow()
        {
            Task main = Run("1.0.0.0");
            Press(WaitFor("PelroNor Configura"), "OK");
            Close(main, "Yes");
        }

        [Theory]
        [InlineData("changelog.txt", "Fixed the widget.")]
        [InlineData(null, "No changelog available.")]
        [InlineData("missing.txt", "Unable to load changelog.")]
        public void UpdateDialogShowsChangelogAndCancelDownloadsNothing(string changelog, string expected)
        {
            Task main = Run("99.0.0.0", changelog);
            Form dialog = WaitFor("PelroNor Configura Update");
            Assert.Contains("(99.0.0.0)", dialog.Controls.OfType<Label>().Single().Text);
            Assert.Equal(expected, dialog.Controls.OfType<TextBox>().Single().Text);
            Press(dialog, "Cancel");
            Close(main, "Yes");
            Assert.False(File.Exists(temp + "setup.exe"));
        }

        [Fact]
        public void UpdateRunsInstallerAndExits()
        {
            File.Delete(trace);
            Task main = Run("99.0.0.0");
            Press(WaitFor("PelroNor Configura Update"), "Update");
            Assert.True(main.Wait(10000));
            // The installer runs as its own process, so its trace file can appear after Main has
            // returned. This loop waits up to 10 s for it.
            for (int i = 0; i < 100 && !File.Exists(trace); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(trace));
        }

        [Fact]
        public void FailedDownloadShowsErrorAndKeepsWindow()
        {
            Task main = Run("99.0.0.0", null, "missing.exe");
            Press(WaitFor("PelroNor Configura Update"), "Update");
            // A 404 for missing.exe makes the download throw, and the box that reports it has the
            // exception's type name as its caption.
            Press(WaitFor("System.Net.WebException"), "OK");
            Assert.False(main.Wait(500));
            Form form = WaitFor("PelroNor Configura", true);
            form.Invoke(new Action(form.Close));
        }
    }
}
