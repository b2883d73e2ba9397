/*
 * Drives the direct-upload path end to end. Each test starts the companion process with a
 * document, an output path and optional shared-parameter arguments, waits until it has written its
 * request, and registers the add-in's handlers on a RevitHost. It then raises host events and
 * checks what the companion printed, its exit code, the files written and the saved document.
 * Start, Finish and Stop own the companion process, so every way out of a test ends it: through
 * Finish, a finally block or the catch inside Start. The failure tests call Commit on documents
 * they load and inspect the FailuresProcessing event each commit raises.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Host;
using Autodesk.Revit.UI.Events;
using ExporterModeloRibbon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExporterModelo.Tests
{
    /// <summary>
    /// Direct upload: the companion stand-in (build/mx.rvt) runs with a request, the add-in's
    /// DirectUploadManager registers its handlers as Main.OnStartup has it do, and the Revit
    /// stand-in raises the events.
    /// </summary>
    public class DirectUploadTests
    {
        /// <summary>
        /// The category id given to the walls of every document written here. It is also the
        /// category the shared parameter is asked to bind to, and the one asserted in the saved
        /// binding.
        /// </summary>
        const int Walls = -2000011;
        /// <summary>
        /// Both paths are shared with the companion by name in the temp folder. Start deletes the
        /// request first and polls it until a length is written. The status file is asserted absent
        /// in the ten-round test until a status is due.
        /// </summary>
        static readonly string RequestPath = Path.Combine(Path.GetTempPath(), "ModeloBIM.request.mmf");
        static readonly string StatusPath = Path.Combine(Path.GetTempPath(), "ModeloBIM.status.mmf");

        [Fact]
        public void CompanionRequest_OpensDocument_CreatesSharedParameter_ExportsAndReportsSuccess()
        {
            // Each test gets its own temp folder. Output goes to a subfolder so that later asserts
            // can count exactly what the export wrote there.
            string dir = Support.TempDir(), outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            // The built-in library gives this material the texture 124.png, found beside the document.
            using (var bitmap = new Bitmap(4, 4, PixelFormat.Format32bppArgb)) bitmap.Save(Path.Combine(dir, "124.png"), ImageFormat.Png);
            // The document declares one dialog to be shown on opening. The assert on
            // OverriddenResult below depends on it being raised as a task dialog.
            string doc = Support.WriteDocument(dir, "tower", new
            {
                categories = new[] { new { id = Walls, name = "Walls" } },
                materials = new[] { new { id = 200, name = "Concrete - Precast Concrete" } },
                activeView = 301,
                views = new[] { new { id = 300, name = "{3D}" }, new { id = 301, name = "Street" } },
                elements = new[] { new { id = 500, name = "Wall", category = Walls, faces = new[] { new { box = new[] { 0, 0, 0, 20, 1, 10 }, material = 200 } } } },
                dialogs = new[] { "TaskDialog_CSVMsg_FileMissing" },
            });
            string output = Path.Combine(outDir, "tower.m3d"), shared = Path.Combine(dir, "shared.txt");

            // The four extra arguments are the parameter name, the category, the group and the
            // shared-parameter file. They reappear below as the binding's name and categories, the
            // GROUP line and the file read back.
            var (host, companion) = Start(doc, output, "ModeloId", "Walls", "Modelo", shared);
            // Every dialog raised in this block is closed at once. The block then asserts that no
            // message was shown, so a stray error dialog during export fails the test.
            using (var dialogs = new Dialogs(f => f.Close()))
            {
                // Raising the event runs the handlers registered in Start. These read the
                // companion's request, open the document, export it and write the status the
                // companion prints.
                host.RaiseApplicationInitialized();
                string said = Finish(companion);
                Assert.Empty(dialogs.Messages);
                Assert.Contains("status 0: Success", said);
                Assert.Equal(0, companion.ExitCode);
            }

            Assert.Equal(doc, host.ActiveDocument.PathName);
            // Single also proves that the declared dialog was the only task dialog raised while
            // opening.
            Assert.Equal(1002, host.Application.RaisedEvents.OfType<TaskDialogShowingEventArgs>().Single().OverriddenResult);

            // M3D files beside the output path, not zipped; BIM data and the texture among them.
            Assert.False(File.Exists(output));
            // With the archive off, the M3D parts sit in the output folder itself, next to where
            // tower.m3d would have been.
            foreach (string file in new[] { "meshes.bin", "scene.json", "main.xml", "bim.json" })
                Assert.True(File.Exists(Path.Combine(outDir, file)), file);
            var scene = JObject.Parse(File.ReadAllText(Path.Combine(outDir, "scene.json")));
            Assert.Equal("tower.json", (string)scene["source"]);
            Assert.Equal("Street", (string)scene["defaultView"]); // the active 3D view
            string texture = (string)scene["textures"].Single()["name"];
            Assert.True(File.Exists(Path.Combine(outDir, texture)), texture);

            // The saved document binds the new parameter to the category; the shared file defines it.
            var binding = JObject.Parse(File.ReadAllText(doc))["bindings"].Single();
            Assert.Equal("ModeloId", (string)binding["name"]);
            Assert.Equal("instance", (string)binding["kind"]);
            Assert.Equal(new[] { Walls }, binding["categories"].Select(c => (int)c));
            // Lines of the shared file are tab separated. The PARAM line must carry the same guid
            // as the binding saved in the document, followed by the name, TEXT, an empty field and
            // group 1.
            string[] lines = File.ReadAllLines(shared);
            Assert.Contains("GROUP\t1\tModelo", lines);
            Assert.Contains(lines, l => l.StartsWith("PARAM\t" + (string)binding["guid"] + "\tModeloId\tTEXT\t\t1\t"));
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("no geometry")]
        public void CompanionHearsWhatWentWrong(string which)
        {
            string dir = Support.TempDir(), outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            // "missing" names a file that is never written. The other case is a document whose
            // only content is a 3D view, so nothing has geometry.
            string doc = which == "missing" ? Path.Combine(dir, "gone.json")
                : Support.WriteDocument(dir, "bare", new { views = new[] { new { id = 300, name = "{3D}" } } });

            var (host, companion) = Start(doc, Path.Combine(outDir, "bare.m3d"));
            using (var dialogs = new Dialogs(f => f.Close()))
            {
                host.RaiseApplicationInitialized();
                string said = Finish(companion);
                Assert.Equal(1, companion.ExitCode);
                if (which == "missing")
                {
                    // Opening fails before any document becomes active, so no dialog is shown and
                    // status -1 carries the path.
                    Assert.Contains("status -1: " + doc + " does not exist!", said);
                    Assert.Null(host.ActiveDocument);
                    Assert.Empty(dialogs.Messages);
                }
                else
                {
                    // An empty scene reaches the exporter, which reports status 4 and shows one
                    // error dialog.
                    Assert.Contains("status 4: There is no geometric data in the scene!", said);
                    Assert.Equal(new[] { "Error! There is no geometric data in the scene. Nothing exported." }, dialogs.Messages);
                }
            }
            // Neither failure may leave a partial export behind.
            Assert.Empty(Directory.GetFiles(outDir));
        }

        /// <summary>Warnings are dismissed first: only the elements of the failures left are deleted.</summary>
        [Fact]
        public void CheckWarnings_DeletesWarningsAndFailingElements_OrContinuesWhenNoneArePending()
        {
            string dir = Support.TempDir();
            // Element 501 carries only a warning and 502 an error. After warnings are dismissed,
            // only 502's failure remains, so only 502 is deleted.
            var failures = new[]
            {
                new { severity = "warning", description = "Walls overlap.", elements = new[] { 501 } },
                new { severity = "error", description = "Can't keep elements joined.", elements = new[] { 502 } },
            };
            // "failing" raises both failures on commit, while "warned" raises only the warning.
            string failing = Support.WriteDocument(dir, "failing", Walled(failures));
            string warned = Support.WriteDocument(dir, "warned", Walled(failures.Take(1)));

            // Another handler, registered before the add-in's, may resolve the warnings first.
            bool resolveFirst = false;
            // This handler is added before Start registers the add-in's. When resolveFirst is set,
            // it empties the warnings before the add-in sees them.
            var hostFirst = new RevitHost();
            hostFirst.ControlledApplication.FailuresProcessing += (s, e) => { if (resolveFirst) e.GetFailuresAccessor().DeleteAllWarnings(); };
            var (host, companion) = Start(hostFirst, failing, Path.Combine(dir, "out.m3d"));
            try
            {
                // Loading directly does not go through the companion's request. Only Commit's
                // FailuresProcessing reaches the add-in's handler.
                Document document = host.LoadDocument(failing);
                FailuresProcessingEventArgs round = Commit(host, document);
                // Trace of the first round: the warning on 501 is deleted first, the error on 502
                // is left, 502 is deleted, and the commit proceeds with 500 and 501 still in the
                // document.
                Assert.True(round.GetFailuresAccessor().WarningsDeleted);
                Assert.Equal(new[] { 502 }, round.GetFailuresAccessor().DeletedElementIds.Select(i => i.IntegerValue));
                Assert.Equal(new[] { 500, 501 }, ElementsLeft(document, 500, 501, 502));
                Assert.Equal(FailureProcessingResult.ProceedWithCommit, round.GetProcessingResult());

                // In the second round the earlier handler removes the only warning. The add-in
                // then finds nothing to delete and answers Continue.
                resolveFirst = true;
                document = host.LoadDocument(warned);
                round = Commit(host, document);
                Assert.Empty(round.GetFailuresAccessor().DeletedElementIds);
                Assert.Equal(new[] { 500, 501, 502 }, ElementsLeft(document, 500, 501, 502));
                Assert.Equal(FailureProcessingResult.Continue, round.GetProcessingResult());
            }
            finally { Stop(companion); }
        }

        /// <summary>Ten rounds with failures left are committed; the eleventh is rolled back and
        /// told to the companion. A round without failures starts the count again.</summary>
        [Fact]
        public void CheckWarnings_AfterTenRounds_RollsBackAndTellsCompanionItCantHandleThem()
        {
            string dir = Support.TempDir();
            string doc = Support.WriteDocument(dir, "failing", Walled(new[] { new { severity = "error", description = "Can't keep elements joined.", elements = new[] { 501 } } }));
            string warned = Support.WriteDocument(dir, "warned", Walled(new[] { new { severity = "warning", description = "Walls overlap.", elements = new[] { 501 } } }));
            var (host, companion) = Start(doc, Path.Combine(dir, "out.m3d"));
            try
            {
                // Five rounds with failures are followed by one whose only warning is dismissed.
                // That clean round resets the count, so the next ten rounds with failures still
                // commit and only the eleventh rolls back.
                for (int round = 1; round <= 5; round++)
                    Assert.Equal(FailureProcessingResult.ProceedWithCommit, Commit(host, host.LoadDocument(doc)).GetProcessingResult());
                Assert.Equal(FailureProcessingResult.Continue, Commit(host, host.LoadDocument(warned)).GetProcessingResult());
                for (int round = 1; round <= 10; round++)
                {
                    // No status may be written during the ten tolerated rounds; the companion
                    // hears only once the limit is passed.
                    Assert.False(File.Exists(StatusPath), "a status before round " + round);
                    Assert.Equal(FailureProcessingResult.ProceedWithCommit, Commit(host, host.LoadDocument(doc)).GetProcessingResult());
                }
                Assert.Equal(FailureProcessingResult.ProceedWithRollBack, Commit(host, host.LoadDocument(doc)).GetProcessingResult());
                Assert.Contains("status -1: Can not handle Revit warnings.", Finish(companion));
                Assert.Equal(1, companion.ExitCode);
            }
            finally { Stop(companion); }
        }

        /// <summary>The active view is a floor plan; the 3D views are given as names, "*" marking a
        /// template and "-" a view in which the document's one element is hidden (an empty view).
        /// A name not among them is the isometric view the exporter creates ("{3D}").</summary>
        [Theory]
        [InlineData("Alpha,{3D} copy,{3D}", "{3D}")]
        [InlineData("Alpha,-{3D},{3D} copy", "{3D} copy")]
        [InlineData("*Tpl,-{3D} copy,Beta", "Beta")]
        [InlineData("*Tpl,-Gamma", "{3D}")]
        public void DirectUploadExporter_ChoosesA3DViewWhenTheActiveViewIsNot(string views, string expected)
        {
            string dir = Support.TempDir(), outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            // Reading the rows: a "*" view is skipped as a template, and a "-" view is skipped
            // because its one element is hidden. In the second row the empty {3D} is passed over
            // and "{3D} copy" is taken, although Alpha comes first. In the last row no view
            // qualifies, so "{3D}" is created.
            var names = views.Split(',');
            // The floor plan has id 10 and is active. The 3D views get ids 11, 12 and so on, in
            // the row's order, with the "*" and "-" marks stripped from their names.
            string doc = Support.WriteDocument(dir, "plan", new
            {
                activeView = 10,
                categories = new[] { new { id = Walls, name = "Walls" } },
                views = new[] { new { id = 10, name = "Level 1", viewType = "FloorPlan", template = false, hiddenElements = new int[0] } }
                    .Concat(names.Select((n, i) => new { id = 11 + i, name = n.TrimStart('*', '-'), viewType = "ThreeD", template = n.StartsWith("*"), hiddenElements = n.StartsWith("-") ? new[] { 500 } : new int[0] })),
                elements = new[] { new { id = 500, name = "Wall", category = Walls, faces = new[] { new { box = new[] { 0, 0, 0, 20, 1, 10 } } } } },
            });

            var (host, companion) = Start(doc, Path.Combine(outDir, "plan.m3d"));
            using (var dialogs = new Dialogs(f => f.Close()))
            {
                host.RaiseApplicationInitialized();
                Assert.Contains("status 0: Success", Finish(companion));
                Assert.Empty(dialogs.Messages);
            }
            var scene = JObject.Parse(File.ReadAllText(Path.Combine(outDir, "scene.json")));
            Assert.Equal(expected, (string)scene["defaultView"]);
            Assert.Equal(expected, (string)scene["views"].Single()["name"]);
            // When the chosen name is not among the given views, the exporter added one View3D.
            // The count is then one more than the names given; for example "*Tpl,-Gamma" gives 2 +
            // 1 = 3.
            bool created = !names.Any(n => n.TrimStart('*', '-') == expected);
            Assert.Equal(names.Length + (created ? 1 : 0), new FilteredElementCollector(host.ActiveDocument).OfClass(typeof(View3D)).Count());
        }

        // ---- helpers ----

        /// <summary>Three walls (500..502) in a 3D view, with the failures a commit raises.</summary>
        static object Walled(object failures) => new
        {
            categories = new[] { new { id = Walls, name = "Walls" } },
            views = new[] { new { id = 300, name = "{3D}" } },
            elements = new[] { 500, 501, 502 }.Select(i => new { id = i, category = Walls, faces = new[] { new { box = new[] { 0, 0, 0, 1, 1, 1 } } } }),
            failures,
        };

        /// <summary>
        /// Same as the overload below, with a fresh host on which no other handler is registered.
        /// </summary>
        static (RevitHost, Process) Start(string document, string output, params string[] parameter) =>
            Start(new RevitHost(), document, output, parameter);

        /// <summary>Starts the companion stand-in as build/mx.rvt (so that this process sees it by
        /// name), waits until its request is written, then registers the add-in's handlers as
        /// Main.OnStartup does when it finds the companion.</summary>
        static (RevitHost, Process) Start(RevitHost host, string document, string output, params string[] parameter)
        {
            // Deleting the request first stops a request left by an earlier test from being taken
            // as this companion's.
            File.Delete(RequestPath);
            // The companion's own executable path is the first argument, followed by a 20 s
            // timeout, the document, the output path and any parameter arguments. Each is wrapped
            // in double quotes so paths with spaces stay whole.
            var args = new[] { Path.Combine(Support.BuildDir, "mx.rvt.exe"), "--timeout", "20", document, output }.Concat(parameter);
            var companion = Process.Start(new ProcessStartInfo(Path.Combine(Support.BuildDir, "mx.rvt"), string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                // Redirecting output requires UseShellExecute to be false. Standard output is read
                // by Finish, and standard error only when no request appears.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Polls every 50 ms for up to 15 s. A companion that exits early, or never writes its
            // request, is stopped and its error output is reported.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!RequestWritten())
            {
                if (companion.HasExited || DateTime.UtcNow > deadline)
                {
                    Stop(companion);
                    throw new Exception("the companion wrote no request: " + companion.StandardError.ReadToEnd());
                }
                System.Threading.Thread.Sleep(50);
            }
            // CatchRemoteProgress is true only when it finds the companion. If the assert throws,
            // the companion is killed before rethrowing so that no process outlives the test.
            try { Assert.True(new DirectUploadManager(host.UIControlledApplication).CatchRemoteProgress(), "mx.rvt not found"); }
            catch { Stop(companion); throw; }
            return (host, companion);
        }

        /// <summary>
        /// The request counts as written once its first four bytes hold a positive Int32 length. A
        /// missing file, or one still locked, raises IOException and reads as not yet written.
        /// </summary>
        static bool RequestWritten()
        {
            try
            {
                // FileShare.ReadWrite lets this read succeed while the companion still holds the
                // file open for writing.
                using (var stream = new FileStream(RequestPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var length = new byte[4];
                    return stream.Read(length, 0, 4) == 4 && BitConverter.ToInt32(length, 0) > 0;
                }
            }
            catch (IOException) { return false; }
        }

        /// <summary>What the companion printed once it ended (killed after 10 s).</summary>
        static string Finish(Process companion)
        {
            // Reading starts before waiting, so a companion that fills its output pipe cannot
            // stall while this thread waits for it to exit.
            var said = companion.StandardOutput.ReadToEndAsync();
            // After 10 s the companion is killed. The read then completes with whatever it had
            // printed.
            if (!companion.WaitForExit(10000)) Stop(companion);
            return said.Result;
        }

        static void Stop(Process companion)
        {
            // WaitForExit after Kill makes sure the process has really ended before the test goes
            // on or the next one starts a companion.
            if (!companion.HasExited) companion.Kill();
            companion.WaitForExit();
        }

        static FailuresProcessingEventArgs Commit(RevitHost host, Document document)
        {
            // Events are counted before the commit so that only those raised by this commit are
            // inspected. Single fails if the commit raised no FailuresProcessing event, or more
            // than one.
            int before = host.Application.RaisedEvents.Count;
            // An empty transaction is enough: committing it raises the failures the document
            // declares.
            var t = new Transaction(document, "Edit");
            t.Start();
            t.Commit();
            return host.Application.RaisedEvents.Skip(before).OfType<FailuresProcessingEventArgs>().Single();
        }

        /// <summary>
        /// Returns the ids, among those given, whose element the document still holds, in the order
        /// given.
        /// </summary>
        static int[] ElementsLeft(Document document, params int[] ids) =>
            ids.Where(i => document.GetElement(new ElementId(i)) != null).ToArray();
    }
}
