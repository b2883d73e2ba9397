/*
 * Runs the export command end to end against a model written to a temp folder, drives its settings
 * dialog through named controls, and checks what the local server stored against what the exporter
 * wrote to disk. Each test writes a JSON document, starts a Server that knows that document and
 * the accepted token, then calls Dam. Dam hands each dialog to a callback and cancels it if the
 * callback leaves it open. The job tests find the exporter's output by comparing the folders under
 * the temp "ExporterModelo" directory before and after the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Autodesk.Revit.Host;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExporterModelo.Tests
{
    /// <summary>
    /// The DAM command as the add-in joins it: CommandDAM runs ExporterModeloMain on a stand-in
    /// document, ExportSettingDialog is driven from a WinForms timer (token, options, Upload,
    /// Cancel), and the stand-in server keeps what it receives.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// Token is the only token the server is built to accept; FolderId is added after an '@'
        /// only when MX3 is checked, as in "secret@42".
        /// </summary>
        const string Token = "secret", FolderId = "42";

        /// <summary>Two walls of two materials, seen in two 3D views; the active one is "Beta".</summary>
        static readonly JObject House = JObject.FromObject(new
        {
            title = "house",
            materials = new[] { new { id = 20, name = "Brick", color = new[] { 150, 60, 40 } }, new { id = 21, name = "Slate", color = new[] { 90, 95, 100 } } },
            views = new[] { new { id = 1, name = "Alpha" }, new { id = 2, name = "Beta" } },
            activeView = 2,
            elements = new[]
            {
                new { id = 40, name = "Wall", parameters = new[] { new { name = "Mark", value = "W" } }, faces = new[] { new { box = new[] { 0, 0, 0, 4, 1, 3 }, material = 20 } } },
                new { id = 41, name = "Roof", parameters = new[] { new { name = "Mark", value = "R" } }, faces = new[] { new { box = new[] { 0, 0, 3, 4, 1, 4 }, material = 21 } } },
            },
        });

        /// <summary>
        /// Finds the view whose id equals activeView, so House gives "Beta"; First throws if no
        /// view matches.
        /// </summary>
        static string ActiveView(JObject doc) => (string)doc["views"].First(v => (int)v["id"] == (int)doc["activeView"])["name"];
        /// <summary>
        /// Sorted ascending so the order matches the sorted ids read back from bim.json; for House
        /// this is 40, 41.
        /// </summary>
        static IEnumerable<long> ElementIds(JObject doc) => doc["elements"].Select(e => (long)e["id"]).OrderBy(i => i);
        /// <summary>The document's materials and, lines being on by default, the edges' material.</summary>
        static IEnumerable<string> Materials(JObject doc) => doc["materials"].Select(m => (string)m["name"]).Append("defaultLineMaterial").OrderBy(n => n);
        /// <summary>Each wall gives its faces' mesh and, lines being on by default, their edges.</summary>
        static int Nodes(JObject doc) => 2 * doc["elements"].Count();

        // ---- jobs ----

        [Fact]
        public void Dam_UploadsTheM3DArchiveOfTheActiveViewAsOneFile()
        {
            // The same path goes to the server and to the command, and its file name is what scene
            // "source" must equal.
            string dir = Support.TempDir(), path = Support.WriteDocument(dir, "house", House);
            using (var server = new Server("1.8.8", path, Token))
            {
                // Snapshot taken before the run so that Except below leaves exactly the folder
                // this export created; Single fails if none or several appear.
                var before = ExportFolders();
                var (result, messages) = Dam(path, form => Drive(form, Token, mx3: false));
                Assert.Equal(Result.Succeeded, result);
                Assert.Equal(new[] { "The model has been uploaded to Modelo." }, messages);

                // Stored under the model name (the document title), byte for byte the archive exported.
                string stored = Path.Combine(server.Store, (string)House["title"]);
                // In the plain mode the new folder holds one archive, model.m3d, which must match
                // the stored upload byte for byte.
                string exported = Path.Combine(ExportFolders().Except(before).Single(), "model.m3d");
                Assert.Equal(File.ReadAllBytes(exported), File.ReadAllBytes(stored));
                using (var zip = ZipFile.OpenRead(stored))
                {
                    // scene.json inside the archive lists only the active view, so the one-element
                    // array must be ["Beta"].
                    var scene = JObject.Parse(new StreamReader(zip.GetEntry("scene.json").Open()).ReadToEnd());
                    Assert.Equal(Path.GetFileName(path), (string)scene["source"]);
                    Assert.Equal(new[] { ActiveView(House) }, scene["views"].Select(v => (string)v["name"]));
                    // Nodes gives 2 per element, so two walls give 4 nodes.
                    Assert.Equal(Nodes(House), scene["nodes"].Count());
                    // Both sides are sorted with the same comparer, so only the set of names
                    // matters: Brick, Slate and defaultLineMaterial.
                    Assert.Equal(Materials(House), scene["materials"].Select(m => (string)m["name"]).OrderBy(n => n));
                }
            }
        }

        /// <summary>
        /// MX3 mode sends the exporter's separate files instead of one archive, with the token
        /// carrying the folder id after '@'.
        /// </summary>
        [Fact]
        public void Dam_WithMx3_UploadsTheExportersFilesThroughGraphQL()
        {
            string dir = Support.TempDir(), path = Support.WriteDocument(dir, "house", House);
            using (var server = new Server("1.8.8", path, Token))
            {
                var before = ExportFolders();
                var (result, messages) = Dam(path, form => Drive(form, Token + "@" + FolderId, mx3: true));
                Assert.Equal(Result.Succeeded, result);
                Assert.Equal(new[] { "The model has been uploaded to Modelo." }, messages);

                // Every file the exporter wrote, byte for byte, in the model's folder.
                string exported = ExportFolders().Except(before).Single(), stored = Path.Combine(server.Store, (string)House["title"]);
                // Sorted name lists prove the stored folder has exactly the exported files, with
                // nothing missing or extra.
                var names = Directory.GetFiles(exported).Select(Path.GetFileName).OrderBy(n => n).ToList();
                Assert.Equal(names, Directory.GetFiles(stored).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Contains("bim.json", names);
                Assert.Contains("view.xml", names);
                foreach (string name in names)
                    Assert.Equal(File.ReadAllBytes(Path.Combine(exported, name)), File.ReadAllBytes(Path.Combine(stored, name)));
                // This scene.json has another shape: a single "view" object, a node count under
                // scene.nodes, and materials as plain strings.
                var scene = JObject.Parse(File.ReadAllText(Path.Combine(stored, "scene.json")));
                Assert.Equal(Path.GetFileName(path), (string)scene["source"]);
                Assert.Equal(ActiveView(House), (string)scene["view"]["name"]);
                Assert.Equal(Nodes(House), (int)scene["scene"]["nodes"]);
                Assert.Equal(Materials(House), scene["materials"].Select(m => (string)m).OrderBy(n => n));
                // bim.json has one top-level property whose value holds "elements"; those are
                // grouped by level, and each level object is keyed by element id.
                var bim = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(stored, "bim.json"))).PropertyValues().Single()["elements"];
                // Flattens every level's properties and parses their names as ids, which must be
                // exactly 40 and 41.
                Assert.Equal(ElementIds(House), bim.PropertyValues().SelectMany(level => ((JObject)level).Properties()).Select(e => long.Parse(e.Name)).OrderBy(i => i));
            }
        }

        // ---- rules ----

        /// <summary>An upload that fails shows ModeloApiClient's message and leaves the dialog open;
        /// Cancel then ends the command as Cancelled, nothing stored.</summary>
        [Theory]
        [InlineData(false, "nobody", true, "Failed to initialize uploading. ")]
        [InlineData(true, "nobody@" + FolderId, true, "Failed to initialize uploading.")]
        [InlineData(true, Token, true, "Invalid upload token. Please make sure it is the same as in webpage.")]
        [InlineData(false, Token, false, "Can't reach the Modelo server: ")]
        public void FailedUpload_ShowsWhy_KeepsTheDialogOpen_CancelEndsCancelled(bool mx3, string token, bool serverUp, string message)
        {
            string dir = Support.TempDir(), path = Support.WriteDocument(dir, "house", House);
            using (var server = new Server("1.8.8", path, Token))
            {
                // A proxy on a free local port means nothing is listening there, so requests
                // cannot connect and the client reports it cannot reach the server.
                if (!serverUp) WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Support.FreePort());
                // Read inside the callback, right after Upload, because Dam's own Cancel click
                // would close the dialog afterwards.
                bool openAfterError = false;
                var (result, messages) = Dam(path, form =>
                {
                    Drive(form, token, mx3);
                    openAfterError = form.DialogResult == DialogResult.None && form.Visible;
                });
                // Cancelled comes from the Cancel click Dam makes once the failed upload has left
                // the dialog open.
                Assert.Equal(Result.Cancelled, result);
                Assert.True(openAfterError);
                Assert.StartsWith(message, messages.Single());
                // Failed messages quote the token with any folder part cut off, so "nobody@42"
                // must appear as 'nobody'.
                if (message.StartsWith("Failed")) Assert.Contains("'" + token.Split('@')[0] + "'", messages[0]); // the token, without the folder
                // A failed upload must leave the server's store completely empty.
                Assert.Empty(Directory.GetFileSystemEntries(server.Store));
            }
        }

        /// <summary>
        /// A document the command refuses ends with one message and no dialog; a modified one still
        /// counts as Succeeded.
        /// </summary>
        [Theory]
        [InlineData("modified", Result.Succeeded, "Document has been modified. Please Save it first.")]
        [InlineData("no 3D view", Result.Failed, "No valid 3D views in current document.")]
        public void DocumentTheDialogCantTake_EndsWithAMessageAndNoDialog(string which, Result expected, string message)
        {
            string dir = Support.TempDir();
            // Each of the three views fails for a different reason: it is a template, it is not
            // printable, or it is a floor plan. That leaves no usable 3D view.
            var views = which == "modified" ? House["views"] : JArray.FromObject(new object[]
            {
                new { id = 1, name = "Template", template = true },
                new { id = 2, name = "Unprintable", printable = false },
                new { id = 3, name = "Plan", viewType = "FloorPlan" },
            });
            // A copy of House with the overrides; activeView is the first view's id, so it always
            // points at a view that exists.
            var doc = new JObject(House) { ["isModified"] = which == "modified", ["views"] = views, ["activeView"] = views[0]["id"] };
            int dialogs = 0;
            var (result, messages) = Dam(Support.WriteDocument(dir, "house", doc), form => dialogs++);
            Assert.Equal(expected, result);
            Assert.Equal(new[] { message }, messages);
            // The callback only counts calls, so zero proves the dialog was never shown.
            Assert.Equal(0, dialogs);
        }

        // ---- helpers ----

        static IEnumerable<string> ExportFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "ExporterModelo");
            // Before the first export the root may not exist yet, which gives an empty snapshot
            // rather than an exception.
            return Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
        }

        /// <summary>Sets the token (and MX3), clicks Upload.</summary>
        static void Drive(Form form, string token, bool mx3)
        {
            Support.Control<TextBox>(form, "textBoxToken").Text = token;
            Support.Control<CheckBox>(form, "checkBoxMX3").Checked = mx3;
            // PerformClick runs the button's handler directly, so the upload happens inside this
            // call.
            Support.Control<Button>(form, "buttonUpload").PerformClick();
        }

        /// <summary>Runs CommandDAM on the document in the Revit stand-in; the dialog is handed to
        /// drive and, if it is still open after that, cancelled.</summary>
        static (Result, List<string>) Dam(string document, Action<Form> drive)
        {
            // An assertion or error thrown while driving is kept, so the command can still return;
            // it is then rethrown, wrapped, after RunCommand.
            Exception failed = null;
            using (var dialogs = new Dialogs(form =>
            {
                try { drive(form); }
                catch (Exception e) { failed = e; }
                // Any dialog the callback leaves undecided is cancelled, so RunCommand always gets
                // control back.
                if (form.DialogResult == DialogResult.None) Support.Control<Button>(form, "buttonCancel").PerformClick();
            }))
            {
                var host = new RevitHost();
                // The command is named by its full type name; its out value is not used.
                Result result = host.RunCommand(host.LoadDocument(document), "ExporterModeloRibbon.CommandDAM", out _);
                if (failed != null) throw new Exception("driving the dialog failed", failed);
                // Messages holds every message the command showed, in order, and the tests compare
                // it exactly.
                return (result, dialogs.Messages);
            }
        }
    }
}
