// Stand-in for the AutoUpdater.NET library, which the registry here does not serve: the members that
// Program calls, reading the appcast and downloading and starting the installer for real.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// What a check found: the appcast's version and links beside the running program's version.
    /// </summary>
    public class UpdateInfoEventArgs : EventArgs
    {
        public Version InstalledVersion, CurrentVersion;
        public string ChangelogURL, DownloadURL;
        public Exception Error;
        public bool IsUpdateAvailable => Error == null && CurrentVersion > InstalledVersion;
    }

    public static class AutoUpdater
    {
        // Held as set: they shape the library's own dialog, which a CheckForUpdateEvent handler replaces.
        public static bool ShowSkipButton, ShowRemindLaterButton, RunUpdateAsAdmin, Mandatory;
        public static Size UpdateFormSize;

        /// <summary>
        /// Raised on the UI thread when a check ends, with Error set when the check failed.
        /// </summary>
        public static event Action<UpdateInfoEventArgs> CheckForUpdateEvent;

        /// <summary>
        /// Reads the appcast's item (version, url, changelog) in the background.
        /// </summary>
        public static void Start(string appCast)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                XElement item = XDocument.Load(appCast).Descendants("item").First();
                e.Result = new UpdateInfoEventArgs
                {
                    InstalledVersion = Assembly.GetEntryAssembly().GetName().Version,
                    CurrentVersion = Version.Parse((string)item.Element("version")),
                    ChangelogURL = (string)item.Element("changelog") ?? "",
                    DownloadURL = (string)item.Element("url")
                };
            };
            worker.RunWorkerCompleted += (sender, e) =>
                CheckForUpdateEvent?.Invoke(e.Error == null ? (UpdateInfoEventArgs)e.Result : new UpdateInfoEventArgs { Error = e.Error });
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Downloads the installer into the temp folder and starts it; a failure throws.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
            using (WebClient client = new WebClient())
                client.DownloadFile(args.DownloadURL, file);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Verb = RunUpdateAsAdmin ? "runas" : "" });
            return true;
        }
    }
}
