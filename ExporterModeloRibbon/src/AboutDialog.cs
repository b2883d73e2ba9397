/*
 * Shows an About window for the plugin and drives its self-update. The constructor asks
 * GetCommandDLLStats for the version, build date and update URL, all reported by the exporter
 * library. Clicking the button fetches JSON from that URL and compares its version with the
 * installed one. When the server's version is newer, the archive is downloaded asynchronously into
 * the temp folder. isDownloading stays true from the start of the download until its completion
 * event, and FormClosing keeps the window open while it is set, so the completion handler can
 * still launch the updater with the archive path.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using System.Net;
using System.Web.Script.Serialization;
using System.IO;

namespace ExporterModeloRibbon
{
    public partial class AboutDialog : Form
    {
        /// <summary>
        /// Plugin directory passed in by the caller; the updater executable is looked up here.
        /// </summary>
        String thisDirectory;
        /// <summary>
        /// Temp-folder path of the downloaded archive; set before the download starts and read by
        /// the completion handler to pass to the updater.
        /// </summary>
        string pluginArchiveFilePath;
        /// <summary>
        /// True while a download is in flight; AboutDialog_FormClosing cancels closing while it is
        /// set.
        /// </summary>
        bool isDownloading;

        string m3dVersion;
        string version;
        /// <summary>
        /// Address queried by the update check, chosen by language in
        /// GetCommandDLLStats.GetPluginUrl.
        /// </summary>
        string pluginUrl;
        int buildNumber;
        string linkerTime;


        /// <summary>
        /// Each stats call loads the exporter library and runs one of its commands, so opening the
        /// dialog depends on that library and its types being present. The values are read once
        /// here and reused by the update check.
        /// </summary>
        public AboutDialog(String directory, ExternalCommandData revit, Autodesk.Revit.DB.ElementSet elements,
            System.Collections.Generic.Dictionary<string, string> config)
        {
            isDownloading = false;
            thisDirectory = directory;
            InitializeComponent();

            GetCommandDLLStats commandDLLStats = new GetCommandDLLStats();
            buildNumber = commandDLLStats.GetBuildNumber();
            version = commandDLLStats.GetVersion(revit, elements);
            m3dVersion = commandDLLStats.GetM3DVersion(revit,elements);
            linkerTime = commandDLLStats.GetLinkerTime();
            pluginUrl = commandDLLStats.GetPluginUrl(revit, elements);
            // The label ends up with two lines: the version followed by the library's linker date,
            // then the M3D version on its own line.
            label3.Text = "Version: " + version + " Build " + linkerTime +
                "\nM3D Version: " + m3dVersion;
        }


        /// <summary>
        /// Reads the first 2048 bytes of the assembly file. The 32-bit value at byte 60 is the
        /// offset of its PE header, and the 32-bit value eight bytes past that is taken as seconds
        /// since 1970 in UTC. The result is converted to target, or to UTC when none is given, and
        /// returned as a short date with (UTC) appended.
        /// </summary>
        public string GetLinkerTime(System.Reflection.Assembly assembly, System.TimeZoneInfo target = null)
        {
            var filePath = assembly.Location;

            var buffer = new byte[2048];

            using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                stream.Read(buffer, 0, 2048);

            var offset = BitConverter.ToInt32(buffer, 60);
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + 8);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var linkTimeUtc = epoch.AddSeconds(secondsSince1970);

            var tz = target ?? TimeZoneInfo.Utc;
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(linkTimeUtc, tz);

            return localTime.ToShortDateString() + "(UTC)";
        }


        private void checkUpdateBtn_Click(object sender, EventArgs e)
        {

            string latestVersion, pluginDownloadUrl; 

            //Request plugin's version
            try {
                var httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(pluginUrl);
                httpWebRequest.Method = "GET";
                httpWebRequest.Accept = "application/json";

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        string jsonResult = streamReader.ReadToEnd();
                        // The response must be a flat JSON object whose values are all strings; a
                        // missing version or plugin key throws here and is reported through the
                        // catch below, the same way as a network failure.
                        var result = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(jsonResult);
                        latestVersion = result["version"];
                        pluginDownloadUrl = result["plugin"];
                        string tokenAccessUrl = result["tokenAccessUrl"];
                        string tokenUploadSuccessUrl = result["tokenUploadSuccessUrl"];
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can't reach the plugin server. "
                + "Your firewall settings may prevent Modelo from updating your Revit plugin. "
                + "Please ask your IT department for assistance."
                + "Network error: " + ex.Message);
                return;
            }
            // Both strings must be dotted numbers such as 0.4.7. Example: installed 0.4.7 against
            // server 0.5.0 compares below zero, so an update is offered; an equal or older server
            // version leads to the already-latest message.
            bool isUpdateNeeded = false;
            //Check if update is needed
            if (new Version(version).CompareTo(new Version(latestVersion)) < 0) {
                isUpdateNeeded = true;
            }

            if (isUpdateNeeded)
            {
                MessageBox.Show("A new version " + latestVersion + " found. Click OK to update the plugin.", "Update", MessageBoxButtons.OK);
                //Download the latest version
                isDownloading = true;
                labelDownloadPer.Visible = true;
                // Takes the last segment of the download URL as the file name, so a URL ending in
                // /files/plugin.zip gives plugin.zip, which is then placed in the user's temp
                // folder.
                string archiveFileName = pluginDownloadUrl.Substring(pluginDownloadUrl.LastIndexOf('/') + 1);
                pluginArchiveFilePath = Path.Combine(Path.GetTempPath(), archiveFileName); 
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += DownloadPluginProgressChanged;
                    client.DownloadFileCompleted += DownloadPluginCompleted;
                    // Returns at once; progress and completion arrive through the two handlers
                    // below, and the button is disabled so a second download cannot be started.
                    client.DownloadFileAsync(new Uri(pluginDownloadUrl), pluginArchiveFilePath);
                }
                checkUpdateBtn.Enabled = false;
            }
            else
            {
                MessageBox.Show("Already the latest version");
            }
        }

        void DownloadPluginProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Replaces the initial 0% text with the running percentage reported by the download.
            labelDownloadPer.Text = "Downloading (" + e.ProgressPercentage.ToString() + "%)";
        }

        void DownloadPluginCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Cleared first so the dialog can be closed again whatever the outcome.
            isDownloading = false;
            labelDownloadPer.Visible = false;
            if (e.Error == null)
            {
                MessageBox.Show("Please restart the revit to complete installation.", "Update", MessageBoxButtons.OK);
                try
                {
                    string updaterFilePath = Path.Combine(thisDirectory, "LorneRix.exe");
                    // Execute the updater silently
                    System.Diagnostics.Process updaterProcess = new System.Diagnostics.Process();
                    updaterProcess.StartInfo = new System.Diagnostics.ProcessStartInfo();
                    updaterProcess.StartInfo.FileName = updaterFilePath;
                    // Quoted so a temp path containing spaces reaches the updater as one argument;
                    // the window is hidden and the dialog does not wait for the process to finish.
                    updaterProcess.StartInfo.Arguments = string.Format("\"{0}\"", pluginArchiveFilePath);
                    updaterProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    updaterProcess.Start();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to start the plugin updater: " + ex.Message);
                }
            }
            else
            {
                MessageBox.Show("Failed to download new plugin: " + e.Error.Message);
            }

        }

        /// <summary>
        /// Closing is refused only while isDownloading is set.
        /// </summary>
        private void AboutDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = isDownloading;
        }

    }
}
