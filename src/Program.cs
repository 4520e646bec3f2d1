/*
 * Starts a Windows Forms app whose main window is MainForm, after setting AutoUpdater.NET options
 * and subscribing a handler to its update-check event. Main configures the updater, registers the
 * handler, starts the check against a URL read from an environment variable or a built-in default,
 * then runs the message loop. The handler reports a failed check or an up-to-date install in
 * message boxes, or else builds a modal dialog with the new version and a changelog fetched
 * through FetchChangelog. Choosing Update sets MainForm's isClosingDueToUpdate flag before
 * downloading, and closes the app only when the download call returns true.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using AutoUpdaterDotNET;

namespace BraneTec
{
    internal static class Program
    {
        /// <summary>
        /// One shared HttpClient, reused for every changelog fetch.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Returns the changelog text at url, or a fixed message when url is null or empty or when
        /// the request throws.
        /// </summary>
        private static string FetchChangelog(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "No changelog available.";

            try
            {
                // Result blocks the calling thread until the download finishes, and any failure,
                // including the AggregateException that wraps an HTTP error, falls into the catch
                // below.
                return client.GetStringAsync(url).Result;
            }
            catch (Exception)
            {
                return "Unable to load changelog.";
            }
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The form is created before the handler is registered because the handler sets its
            // flag and closes it after a successful download.
            MainForm form = new MainForm();

            AutoUpdater.ShowSkipButton = false;
            AutoUpdater.ShowRemindLaterButton = true;
            AutoUpdater.RunUpdateAsAdmin = true;
            AutoUpdater.Mandatory = false;
            // This sizes the library's own update form, while the handler below builds and shows
            // its own dialog instead.
            AutoUpdater.UpdateFormSize = new Size(450, 400);

            AutoUpdater.CheckForUpdateEvent += delegate (UpdateInfoEventArgs updateInfo)
            {
                // A null argument or a set Error means the check itself failed, as opposed to finding
                // no update.
                if (updateInfo == null || updateInfo.Error != null)
                {
                    MessageBox.Show("Unable to check for updates. Please try again later.", "Update Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (!updateInfo.IsUpdateAvailable)
                {
                    MessageBox.Show(string.Format("You have the latest version of PelroNor Configura ({0}).\nNo updates available.",
                        updateInfo.InstalledVersion),
                        "PelroNor Configura", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    if (updateInfo.IsUpdateAvailable)
                    {
                        using (Form updateForm = new Form())
                        {
                            updateForm.Text = "PelroNor Configura Update";
                            updateForm.Size = new Size(450, 300);
                            updateForm.StartPosition = FormStartPosition.CenterScreen;
                            updateForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                            updateForm.MaximizeBox = false;
                            updateForm.MinimizeBox = false;

                            Label updateLabel = new Label
                            {
                                Text = "A new version (" + updateInfo.CurrentVersion + ") is available. Would you like to update?",
                                AutoSize = true,
                                Location = new Point(20, 20)
                            };

                            // The changelog is fetched synchronously before the dialog is shown,
                            // so a slow or unreachable URL delays its appearance.
                            string changelog = FetchChangelog(updateInfo.ChangelogURL);
                            TextBox changelogBox = new TextBox
                            {
                                Text = changelog,
                                Multiline = true,
                                ReadOnly = true,
                                ScrollBars = ScrollBars.Vertical,
                                Size = new Size(390, 150),
                                Location = new Point(20, 60),
                                BackColor = SystemColors.Window,
                                Font = new Font("Consolas", 9.75f),
                                WordWrap = true,
                                Padding = new Padding(5)
                            };

                            Button updateButton = new Button
                            {
                                Text = "Update",
                                DialogResult = DialogResult.Yes,
                                Location = new Point(100, 225)
                            };

                            Button cancelButton = new Button
                            {
                                Text = "Cancel",
                                DialogResult = DialogResult.No,
                                Location = new Point(250, 225)
                            };

                            updateForm.Controls.AddRange(new Control[] { updateLabel, changelogBox, updateButton, cancelButton });

                            // Update and Cancel return Yes and No through their DialogResult, and
                            // closing the window with its close box gives Cancel, so only the
                            // Update button leads to a download.
                            if (updateForm.ShowDialog() == DialogResult.Yes)
                            {
                                try
                                {
                                    // The flag is set before DownloadUpdate so MainForm can tell
                                    // that the coming shutdown was started by the update; it stays
                                    // set even if the download returns false.
                                    form.isClosingDueToUpdate = true;
                                    if (AutoUpdater.DownloadUpdate(updateInfo))
                                    {
                                        form.Close();
                                        // Exit ends the message loop started by Application.Run
                                        // once the main form is closed.
                                        Application.Exit();
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // The exception's type name serves as the message box caption.
                                    MessageBox.Show(exception.Message, exception.GetType().ToString(),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                        }
                    }
                }
            };

            // An unset BRANETEC_UPDATE_URL falls back to the default manifest URL, and the result
            // of the check arrives later through CheckForUpdateEvent.
            AutoUpdater.Start(Environment.GetEnvironmentVariable("BRANETEC_UPDATE_URL") ?? "https://updates.example/BraneTec/main/version.xml");

            Application.Run(form);
        }
    }
}
