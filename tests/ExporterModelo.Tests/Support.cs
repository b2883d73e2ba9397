using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

// The add-in's dialogs, the shared block in the temp folder and the process-wide settings
// (GlobalVars, the web proxy) allow one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExporterModelo.Tests
{
    /// <summary>
    /// What the tests share: the build folder, scratch folders, documents of the Revit stand-in
    /// written from objects.
    /// </summary>
    static class Support
    {
        public static string BuildDir => Path.GetDirectoryName(typeof(Support).Assembly.Location);

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "exporter-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes a document file of the Revit stand-in (see stubs/Revit/README.md).</summary>
        public static string WriteDocument(string dir, string name, object document)
        {
            string path = Path.Combine(dir, name + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(document));
            return path;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts a program of the build folder under Mono.</summary>
        public static Process StartMono(string program, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildDir, program) + "\" " +
                string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            return Process.Start(info);
        }

        public static T Control<T>(Form form, string name) where T : System.Windows.Forms.Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }

    /// <summary>
    /// The service stand-in (stubs/ModeloServer) on a free port, its store in a scratch folder. The
    /// add-in's fixed http addresses reach it through the web proxy, as http_proxy does for a run.
    /// </summary>
    sealed class Server : IDisposable
    {
        public readonly int Port = Support.FreePort();
        public readonly string Store = Support.TempDir();
        public readonly List<string> Lines = new List<string>();
        readonly Process process;

        public Server(string version, string pluginFile, params string[] tokens)
        {
            var args = new List<string> { "--port", Port.ToString(), "--store", Store, "--version", version, "--plugin", pluginFile };
            foreach (string token in tokens)
            {
                args.Add("--token");
                args.Add(token);
            }
            process = Support.StartMono("ModeloServer.exe", args.ToArray());
            var ready = new ManualResetEventSlim();
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (Lines) Lines.Add(e.Data);
                if (e.Data.StartsWith("listening")) ready.Set();
            };
            process.BeginOutputReadLine();
            Assert.True(ready.Wait(30000), "the server stand-in did not start");
            WebRequest.DefaultWebProxy = new WebProxy(Url);
            GlobalVars.GRAPHQL_ENDPOINT = Url + "/graphql";
        }

        public string Url => "http://127.0.0.1:" + Port;

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Support.FreePort());
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Answers the add-in's windows from a WinForms timer while a modal dialog runs: message boxes
    /// are recorded and closed with OK; any other window is handed once to the test's action,
    /// posted so that the action's own dialogs run in the message loop, not inside the tick.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        readonly HashSet<Form> seen = new HashSet<Form>();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        public Dialogs(Action<Form> onForm)
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible) continue;
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Messages.Add((string)text.GetValue(form));
                        form.DialogResult = DialogResult.OK;
                        form.Close();
                    }
                    else if (seen.Add(form))
                    {
                        form.BeginInvoke((Action)(() => onForm(form)));
                    }
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
