using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.Host;
using Autodesk.Revit.UI;
using Xunit;

namespace ExporterModelo.Tests
{
    /// <summary>
    /// The About command (its update check against the stand-in server, as the config.txt of the
    /// build gives) and the updater LorneRix.
    /// </summary>
    public class AboutTests
    {
        /// <summary>A served version above the add-in's (compared as version numbers) downloads the plugin
        /// into the temp folder, byte for byte, and the dialog can't close until it is there; an
        /// equal one says so and downloads nothing.</summary>
        [Theory]
        [InlineData("1.10.0")]
        [InlineData("1.8.8")]
        public void CheckUpdates_DownloadsANewerPlugin_OrSaysItIsTheLatest(string served)
        {
            bool newer = new Version(GlobalVars.VERSION) < new Version(served);
            string plugin = Path.Combine(Support.TempDir(), "ModeloPlugin-" + Guid.NewGuid().ToString("N") + ".msi");
            var bytes = new byte[200000];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(plugin, bytes);
            string downloaded = Path.Combine(Path.GetTempPath(), Path.GetFileName(plugin));
            string last = newer ? "Please restart the revit to complete installation." : "Already the latest version";

            string label = null;
            bool closedAtOnce = false;
            Dialogs dialogs = null;
            try
            {
                using (new Server(served, plugin, "unused"))
                using (dialogs = new Dialogs(form =>
                {
                    label = Support.Control<Label>(form, "label3").Text;
                    Support.Control<Button>(form, "checkUpdateBtn").PerformClick();
                    // Closing is refused while downloading (the download's end is posted to this
                    // thread: it can't have come yet); then closed once the last message has shown.
                    bool closed = false;
                    form.FormClosed += (s, e) => closed = true;
                    form.Close();
                    if (closedAtOnce = closed) return;
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    var poll = new System.Windows.Forms.Timer { Interval = 100 };
                    poll.Tick += (s, e) =>
                    {
                        bool done = dialogs.Messages.Contains(last);
                        if (!done && DateTime.UtcNow < deadline) return;
                        poll.Dispose();
                        if (!done) form.FormClosing += (s2, e2) => e2.Cancel = false; // bounded wait
                        form.Close();
                    };
                    poll.Start();
                }))
                {
                    var host = new RevitHost();
                    string doc = Support.WriteDocument(Support.TempDir(), "empty", new { });
                    Assert.Equal(Result.Succeeded, host.RunCommand(host.LoadDocument(doc), "ExporterModeloRibbon.CommandAbout", out _));
                }
                Assert.Equal(!newer, closedAtOnce);
                Assert.StartsWith("Version: " + GlobalVars.VERSION + " Build ", label);
                Assert.EndsWith("\nM3D Version: " + GlobalVars.M3DVERSION, label);
                var expected = newer ? new[] { "A new version " + served + " found. Click OK to update the plugin.", last } : new[] { last };
                Assert.Equal(expected, dialogs.Messages);
                if (newer) Assert.Equal(bytes, File.ReadAllBytes(downloaded));
                else Assert.False(File.Exists(downloaded));
            }
            finally { File.Delete(downloaded); }
        }

        /// <summary>No or a missing installer path: the message; an installer that exists is started.</summary>
        [Fact]
        public void LorneRix_SaysWhenTheInstallerIsMissing_ElseStartsIt()
        {
            string dir = Support.TempDir(), trace = Path.Combine(dir, "trace"), installer = Path.Combine(dir, "install.sh");
            Assert.Equal("Installer Not Exist!", Run());
            Assert.Equal("Installer Not Exist!", Run(Path.Combine(dir, "gone.msi")));

            File.WriteAllText(installer, "#!/bin/sh\necho installed > '" + trace + "'\n");
            Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
            Assert.Equal("", Run(installer));
            for (int i = 0; i < 100 && !File.Exists(trace); i++) Thread.Sleep(50);
            Assert.Equal("installed\n", File.ReadAllText(trace));
        }

        static string Run(params string[] args)
        {
            using (var process = Support.StartMono("LorneRix.exe", args))
            {
                var said = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(10000), "LorneRix did not end");
                return said.Result.Trim();
            }
        }
    }
}
