/*
 * Runs the export engine over documents written as JSON and checks its output against counts
 * derived from those same documents. Export loads a document, collects every 3D view and drives
 * ExportContext through CustomExporter. Expected and its helpers (Faces, Facets, Groups,
 * MaterialName) compute the nodes, meshes, facets, materials and elements the engine should
 * produce, so the asserts rest on numbers traced from the input rather than fixed ones. Other
 * tests read meshes.bin, view.bin and mesh0.bin byte by byte, or call mxParameter and ExportTree
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExporterModelo.Tests
{
    /// <summary>
    /// The export engine: ExportContext driven by the stand-in's CustomExporter as the program drives
    /// it, checked in the files it writes (M3D archive or folder, MX3 files, bim.json).
    /// </summary>
    public class ExportTests
    {
        // ---- documents ----

        static double[] Cube(double x, double y, double z, double s = 1) => new[] { x, y, z, x + s, y + s, z + s };
        /// <summary>
        /// An ElementId parameter whose id is the one LevelName looks for, holding the id of one of
        /// the document's levels.
        /// </summary>
        static object Lvl(int level) => new { id = -1002062, storage = "ElementId", value = level };
        static object Mark(string v) => new { name = "Mark", value = v };
        /// <summary>
        /// A box face painted with its own colour instead of a material. MaterialName then names it
        /// from that colour.
        /// </summary>
        static object Colour(double[] box, params int[] rgb) => new { box, color = rgb };
        /// <summary>
        /// A single 3D view with an eye and a direction, for documents that need exactly one view
        /// to export.
        /// </summary>
        static readonly object[] OneView = { new { id = 1, name = "3D", eye = new[] { 20.0, 20, 20 }, direction = new[] { -1.0, -1, -1 } } };
        /// <summary>
        /// Written as the texture file wherever a test needs a material's texture to be found.
        /// </summary>
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGM4kWIEAANWAV/oF4RSAAAAAElFTkSuQmCC");

        /// <summary>Two levels, a room, two materials, a family type placed twice, a wall with two
        /// materials and a face with a colour of its own; a Windows path as Revit gives.</summary>
        static JObject House() => JObject.FromObject(new
        {
            title = "house", path = @"C:\models\house.rvt",
            levels = new[] { new { id = 10, name = "L1", elevation = 0.0 }, new { id = 11, name = "L2", elevation = 10.5 } },
            materials = new[] { new { id = 20, name = "Brick", color = new[] { 150, 60, 40 } }, new { id = 21, name = "Slate", color = new[] { 90, 95, 100 } } },
            types = new[] { new { id = 30, family = "Chair", name = "Chair 1", parameters = new[] { new { name = "Seat", value = 0.45 } }, faces = new[] { new { box = Cube(0, 0, 0), material = 20 } } } },
            elements = new object[]
            {
                new { id = 40, name = "Wall", parameters = new[] { Lvl(10), Mark("W1"), new { name = "Power", value = 100.0, spec = SpecTypeId.ElectricalPower.TypeId } },
                      faces = new[] { new { box = Cube(0, 5, 0, 4), material = 20 }, new { box = Cube(0, 9, 0), material = 21 } } },
                new { id = 41, name = "Chairs", type = 30, parameters = new[] { Lvl(11), Mark("C1") },
                      placements = new object[] { new { origin = new[] { 5.0, 0, 0 } }, new { origin = new[] { 8.0, 0, 0 }, basisX = new[] { 0.0, 1, 0 }, basisY = new[] { -1.0, 0, 0 } } } },
                new { id = 42, name = "Sign", parameters = new[] { Mark("S1") },
                      faces = new[] { new { color = new[] { 200, 30, 10 }, points = new[] { new[] { 0.0, 0, 5 }, new[] { 1.0, 0, 5 }, new[] { 0.0, 1, 5 } }, facets = new[] { new[] { 0, 1, 2 } } } } },
            },
            rooms = new[] { new { id = 50, name = "Hall", number = "101", area = 120.5, level = 10, location = new[] { 2.0, 3, 0 }, min = new[] { 0.0, 0, 0 }, max = new[] { 10.0, 8, 3 } } },
            views = OneView,
        });

        // ---- what a document should give, counted from it ----

        static IEnumerable<JToken> Faces(JToken owner) => (owner?["faces"] ?? new JArray()).SelectMany(f => Enumerable.Repeat(f, f["box"] != null ? 6 : 1));
        /// <summary>
        /// Faces repeats a box face six times, one per side, and each side counts two facets, so a
        /// box gives 6 × 2 = 12 facets. A face given as points counts its listed facets.
        /// </summary>
        static int Facets(JToken face) => face["box"] != null ? 2 : face["facets"].Count();
        /// <summary>
        /// Null for an element without a type. Groups, Faces and Family all take null as "nothing".
        /// </summary>
        static JToken Type(JObject doc, JToken e) => e["type"] == null ? null : doc["types"].First(t => (int)t["id"] == (int)e["type"]);
        static int Placements(JToken e) => e["placements"]?.Count() ?? 0;
        /// <summary>
        /// An element without a type has the empty family, which is what ExportTree and bim.json
        /// are expected to write.
        /// </summary>
        static string Family(JObject doc, JToken e) => (string)Type(doc, e)?["family"] ?? "";

        /// <summary>A face's scene material name: the material's, or red_blue_green of its colour.</summary>
        static string MaterialName(JObject doc, JToken f) => f["material"] != null
            ? (string)doc["materials"].First(m => (int)m["id"] == (int)f["material"])["name"]
            : $"{f["color"][0]}_{f["color"][2]}_{f["color"][1]}";

        /// <summary>
        /// Empty when the element has no level parameter. BimJson maps that case to "Untitled".
        /// </summary>
        static string LevelName(JObject doc, JToken e)
        {
            var p = e["parameters"]?.FirstOrDefault(q => (int?)q["id"] == -1002062);
            return p == null ? "" : (string)doc["levels"].First(l => (int)l["id"] == (int)p["value"])["name"];
        }

        /// <summary>One merged mesh per material of an owner's faces, plus one for their edges.</summary>
        static int Groups(JObject doc, JToken owner, bool lines)
        {
            var faces = Faces(owner).ToList();
            // One group per distinct material name, plus one edge group when lines are on and
            // there is any face. For example, House's wall (a Brick box and a Slate box) gives 2 +
            // 1 = 3; an element with no faces gives 0.
            return faces.Select(f => MaterialName(doc, f)).Distinct().Count() + (lines && faces.Count > 0 ? 1 : 0);
        }

        /// <summary>
        /// Totals Expected accumulates for a whole document.
        /// </summary>
        class Expect
        {
            public int Nodes, Meshes, Facets;
            public HashSet<string> Materials = new HashSet<string>();
            public HashSet<long> Elements = new HashSet<long>();
        }

        /// <summary>Nodes: every element's groups and every placement's; meshes: a placed type's only
        /// once; facets of the geometry written.</summary>
        static Expect Expected(JObject doc, bool lines)
        {
            var x = new Expect();
            // Tracks which types have already had their meshes counted, so a type placed by
            // several elements adds its meshes only once.
            var types = new HashSet<JToken>();
            foreach (var e in doc["elements"])
            {
                var t = Type(doc, e);
                // own counts the element's own groups. placed counts the type's groups once for
                // every placement. For House's chairs: 0 own, and (1 Brick + 1 edge) × 2
                // placements = 4.
                int own = Groups(doc, e, lines), placed = Groups(doc, t, lines) * Placements(e);
                x.Nodes += own + placed;
                x.Meshes += own;
                x.Facets += Faces(e).Sum(Facets);
                // Worked through House with lines on: the wall gives 3 nodes, 3 meshes and 24
                // facets; the chairs give 4 nodes, 2 meshes and 12 facets; the sign gives 2 nodes,
                // 2 meshes and 1 facet. That is 9 nodes, 7 meshes and 37 facets in all.
                if (placed > 0 && types.Add(t))
                {
                    x.Meshes += Groups(doc, t, lines);
                    x.Facets += Faces(t).Sum(Facets);
                }
                // The type's materials count only when the type is actually placed.
                foreach (var f in Faces(e).Concat(placed > 0 ? Faces(t) : new JToken[0])) x.Materials.Add(MaterialName(doc, f));
                // An element yielding no node (no faces and no placements) is not expected in the
                // output at all.
                if (own + placed > 0) x.Elements.Add((long)e["id"]);
            }
            // The edge meshes share one material, added once when lines are on and anything was
            // exported. House therefore has 4 materials: Brick, Slate, 200_10_30 and that one.
            if (lines && x.Nodes > 0) x.Materials.Add("defaultLineMaterial");
            return x;
        }

        // ---- running the engine as the program does ----

        /// <summary>Exports every 3D view of the document (written as main.json in dir) into dir/out, as
        /// ExportSettingDialog does: the archive path model.m3d, or the folder for MX3.</summary>
        static ExportContext Export(string dir, JObject doc, ExportOptions options, bool zip = false)
        {
            Document document = new RevitHost().LoadDocument(Support.WriteDocument(dir, "main", doc));
            // All 3D views are exported, in collector order. The first one is also passed as the
            // context's fourth argument.
            var views = new FilteredElementCollector(document).OfClass(typeof(View3D)).Select(v => v.Id).ToList();
            string output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            // For MX3 the output is the folder itself; otherwise it is out/model.m3d, written as
            // an archive only when zip is set.
            var context = new ExportContext(document, options, views, views[0], options.ExportMX3 ? output : Path.Combine(output, "model.m3d"), zip);
            // With ShouldStopOnError off, one failing element does not end the run, so a test sees
            // the whole output.
            var exporter = new CustomExporter(document, context) { IncludeGeometricObjects = true, ShouldStopOnError = false };
            exporter.Export(views);
            return context;
        }

        /// <summary>
        /// Every export here writes into dir/out.
        /// </summary>
        static JObject Json(string dir, string file) => JObject.Parse(File.ReadAllText(Path.Combine(dir, "out", file)));

        /// <summary>A mesh of meshes.bin: its vertex floats and its indices, as scene.json places them.</summary>
        static (float[] vertices, uint[] indices) ReadMesh(byte[] bin, JObject scene, int mesh)
        {
            var m = scene["meshes"][mesh];
            // The stride is in bytes, so dividing by 4 gives the floats per vertex. For example, a
            // stride of 24 gives 6 floats, the position and normal the mesh test reads.
            int stride = (int)scene["vertexFormats"][(int)m["vertexFormat"]]["stride"] / 4;
            var r = new BinaryReader(new MemoryStream(bin));
            // Vertices start at the mesh's byteOffset and are followed at once by its 32-bit
            // indices. The archive test checks the same layout.
            r.BaseStream.Position = (long)m["byteOffset"];
            var v = Enumerable.Range(0, (int)m["numVertices"] * stride).Select(_ => r.ReadSingle()).ToArray();
            var i = Enumerable.Range(0, (int)m["numIndices"]).Select(_ => r.ReadUInt32()).ToArray();
            return (v, i);
        }

        static List<JToken> NodesOf(JObject scene, long element) => scene["nodes"].Where(n => (long)n["elementId"] == element).ToList();

        /// <summary>
        /// Both sequences must have the same length. Each pair is then compared after rounding to
        /// the given number of decimal places.
        /// </summary>
        static void Near(IEnumerable<double> expected, IEnumerable<double> actual, int digits = 5)
        {
            Assert.Equal(expected.Count(), actual.Count());
            foreach (var (e, a) in expected.Zip(actual, (e, a) => (e, a))) Assert.Equal(e, a, digits);
        }

        // ---- jobs ----

        [Fact]
        public void M3DArchiveHoldsTheDocumentsNodesMaterialsAndMeshes()
        {
            string dir = Support.TempDir();
            var doc = House();
            var x = Expected(doc, true);
            // zip writes model.m3d as an archive. Status 0 is what the companion reports as
            // success.
            var context = Export(dir, doc, new ExportOptions { ExportBim = true }, zip: true);
            Assert.Equal(0, context.Status);

            using (var zip = ZipFile.OpenRead(Path.Combine(dir, "out", "model.m3d")))
            {
                // The four parts the archive must hold, sorted by name.
                Assert.Equal(new[] { "bim.json", "main.xml", "meshes.bin", "scene.json" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                var scene = JObject.Parse(new StreamReader(zip.GetEntry("scene.json").Open()).ReadToEnd());
                var bin = new MemoryStream();
                zip.GetEntry("meshes.bin").Open().CopyTo(bin);

                Assert.Equal(x.Nodes, scene["nodes"].Count());
                Assert.Equal(x.Meshes, scene["meshes"].Count());
                Assert.Equal(x.Materials.OrderBy(n => n), scene["materials"].Select(m => (string)m["name"]).OrderBy(n => n));
                Assert.Equal(x.Elements.OrderBy(n => n), scene["nodes"].Select(n => (long)n["elementId"]).Distinct().OrderBy(n => n));
                // Every node's material index must point inside the material list.
                Assert.All(scene["nodes"], n => Assert.InRange((int)n["material"], 0, x.Materials.Count - 1));

                // meshes.bin holds the meshes back to back at the offsets scene.json gives.
                long end = 0;
                // Each mesh must start where the one before ended; with the archive's sizes, no
                // gap or overlap is allowed.
                foreach (var m in scene["meshes"])
                {
                    Assert.Equal(end, (long)m["byteOffset"]);
                    // A mesh's size is its vertex count times the stride, plus its index count
                    // times 4 bytes for 32-bit indices.
                    end += (long)m["numVertices"] * (int)scene["vertexFormats"][(int)m["vertexFormat"]]["stride"] + (long)m["numIndices"] * 4;
                }
                Assert.Equal(end, bin.Length);
                // Over the meshes whose format has primitive 3, the index counts add up to three
                // per expected facet: 3 × 37 = 111 for House.
                Assert.Equal(3 * x.Facets, scene["meshes"].Where(m => (int)scene["vertexFormats"][(int)m["vertexFormat"]]["primitive"] == 3).Sum(m => (int)m["numIndices"]));
            }
            // The archive is not the only output: bim.json and main.xml are also written beside it
            // as separate files.
            Assert.Equal(new[] { "bim.json", "main.xml", "model.m3d" }, Directory.GetFiles(Path.Combine(dir, "out")).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void DocumentWithoutGeometryEndsWithStatus4AndLeavesNothing()
        {
            string dir = Support.TempDir();
            // An element without faces or placements leaves the scene empty.
            var doc = JObject.FromObject(new { views = OneView, elements = new[] { new { id = 40, name = "Nothing" } } });
            // The handler leaves each dialog alone. The dialog's message is still expected to be
            // recorded, once.
            using (var dialogs = new Dialogs(f => { }))
            {
                var context = Export(dir, doc, new ExportOptions(), zip: true);
                Assert.Equal(4, context.Status);
                Assert.Equal("There is no geometric data in the scene!", context.Message);
                Assert.Single(dialogs.Messages);
            }
            // A failed export must not leave an archive or any other file behind.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "out")));
        }

        [Fact]
        public void ExportTreeWritesBalancedTagsWithIdsFamiliesAndLevels()
        {
            string dir = Support.TempDir();
            var doc = House();
            var context = Export(dir, doc, new ExportOptions());
            // ExportContext keeps the root it builds in a private field and offers no accessor: read
            // by reflection, as a last resort, the one field ExportTree.write needs.
            var root = (MyInstance)typeof(ExportContext).GetField("m_rootInstance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
            string file = Path.Combine(dir, "tree.xml");
            ExportTree.write(file, root);
            string text = File.ReadAllText(file);

            var open = new Stack<string>();
            // Group 1 is "/" for a closing tag, group 2 is the tag name, and group 3 is "/" for a
            // self-closing tag. Every closing tag must match the last one opened, and the stack
            // must end empty.
            foreach (Match m in Regex.Matches(text, @"<(/?)(\w+)[^>]*?(/?)>"))
            {
                if (m.Groups[1].Value == "/") Assert.Equal(open.Pop(), m.Groups[2].Value);
                else if (m.Groups[3].Value == "") open.Push(m.Groups[2].Value);
            }
            Assert.Empty(open);
            Assert.StartsWith("<root>", text);

            // Keyed by element id. Each element tag must carry that element's family and level
            // name, both empty when absent.
            var tags = Regex.Matches(text, @"<element id=(\d+) family='([^']*)' level='([^']*)'").Cast<Match>()
                .ToDictionary(m => long.Parse(m.Groups[1].Value), m => (m.Groups[2].Value, m.Groups[3].Value));
            var expected = Expected(doc, true).Elements;
            Assert.Equal(expected.OrderBy(i => i), tags.Keys.OrderBy(i => i));
            foreach (var e in doc["elements"].Where(e => expected.Contains((long)e["id"])))
            {
                Assert.Equal((Family(doc, e), LevelName(doc, e)), tags[(long)e["id"]]);
                // A placed element gets one instance tag per placement, each carrying its type's
                // id: 2 for the chairs.
                if (e["type"] != null) Assert.Equal(Placements(e), Regex.Matches(text, "<instance id=" + e["type"] + " ").Count);
            }
        }

        // ---- rules ----

        [Fact]
        public void PlacedFamilyTypeSharesOneMeshSetWithEachPlacementsTransform()
        {
            string dir = Support.TempDir();
            var doc = House();
            // Lines are off here, so Groups is called with false below.
            Export(dir, doc, new ExportOptions { ExportBim = true, ExportLines = false });
            var scene = Json(dir, "scene.json");

            var chairs = doc["elements"].First(e => e["placements"] != null);
            var nodes = NodesOf(scene, (long)chairs["id"]);
            int groups = Groups(doc, Type(doc, chairs), false);
            // Two placements of a type with one material give 2 × 1 = 2 nodes.
            Assert.Equal(Placements(chairs) * groups, nodes.Count);
            // The nodes share as many meshes as the type has groups; here both chairs share 1.
            Assert.Equal(groups, nodes.Select(n => (int)n["mesh"]).Distinct().Count());
            Assert.Equal(Expected(doc, false).Meshes, scene["meshes"].Count());
            // Each clone carries its placement's transform (column-major: basisX, basisY, .., origin).
            var transforms = nodes.Select(n => n["transform"].Select(v => (double)v).ToArray()).ToList();
            foreach (var p in chairs["placements"])
            {
                var origin = p["origin"].Select(v => (double)v);
                // A placement without a basisX is taken to be unrotated, so its transform must
                // begin with 1, 0, 0.
                var basisX = (p["basisX"] ?? new JArray(1.0, 0.0, 0.0)).Select(v => (double)v);
                // Entries 12 to 14 of the transform are the origin and entries 0 to 2 are basisX,
                // so each placement must match a clone.
                Assert.Contains(transforms, t => t.Skip(12).Take(3).SequenceEqual(origin) && t.Take(3).SequenceEqual(basisX));
            }
        }

        [Fact]
        public void ElementCutBySectionBoxIsRebuiltNotCached()
        {
            string dir = Support.TempDir();
            // Element 90 is the cube from 0 to 1, which "Cut"'s box crosses at x = 0.5. Element 91
            // lies wholly outside that box.
            var doc = JObject.FromObject(new
            {
                views = new object[]
                {
                    new { id = 1, name = "Full" },
                    new { id = 2, name = "Cut", sectionBox = new { min = new[] { -1.0, -1, -1 }, max = new[] { 0.5, 2, 2 } } },
                    new { id = 3, name = "Again" },
                },
                elements = new[]
                {
                    new { id = 90, name = "Cut", faces = new[] { Colour(Cube(0, 0, 0), 70, 80, 90) }, parameters = new[] { Mark("A") } },
                    new { id = 91, name = "Far", faces = new[] { Colour(Cube(50, 50, 50), 70, 80, 90) }, parameters = new[] { Mark("B") } },
                },
            });
            Export(dir, doc, new ExportOptions { ExportBim = true, ExportLines = false });
            var scene = Json(dir, "scene.json");

            // 90: built and cached in "Full", rebuilt in "Cut" (sectioned: not taken from the cache nor
            // put in it), reused from "Full" in "Again".
            var cut = NodesOf(scene, 90);
            Assert.Equal(2, cut.Count);
            Assert.Equal(2, cut.Select(n => (int)n["mesh"]).Distinct().Count());
            // 91: outside the box, built in "Full" and reused in "Again".
            Assert.Single(NodesOf(scene, 91));
            // Three meshes: 90 whole, 90 cut, and 91.
            Assert.Equal(3, scene["meshes"].Count());
        }

        /// <summary>The link, in a folder of its own with its material's texture, is hidden in the
        /// first view: in the second it is built right after the wall reused from the first.</summary>
        [Fact]
        public void LinkedDocumentGoesUnderItsOwnBimKeyAndIntoLinks()
        {
            string dir = Support.TempDir(), annexDir = Directory.CreateDirectory(Path.Combine(dir, "annex")).FullName;
            string dbName = "Concrete - Precast Concrete";
            // Item3 of the library entry is the texture file name. It is written lowercased in the
            // link's folder, where the export has to find it.
            File.WriteAllBytes(Path.Combine(annexDir, new MaterialDatabase().materials[dbName].Item3.ToLower()), Png);
            var annex = JObject.FromObject(new
            {
                levels = new[] { new { id = 10, name = "Annex L1", elevation = 3.0 } },
                materials = new[] { new { id = 20, name = dbName } },
                elements = new[] { new { id = 5, name = "Annex wall", parameters = new[] { Lvl(10), Mark("X") }, faces = new[] { new { box = Cube(0, 0, 0, 2), material = 20 } } } },
            });
            string annexFile = Support.WriteDocument(annexDir, "annex", annex);
            // The link (id 60) is hidden in the first view and placed 100 units along x. Its path
            // is relative to the main document.
            var main = JObject.FromObject(new
            {
                path = @"C:\models\main.rvt",
                levels = new[] { new { id = 10, name = "Ground", elevation = 0.0 } },
                views = new[] { new { id = 1, name = "Without annex", hiddenElements = new[] { 60 } }, new { id = 2, name = "All", hiddenElements = new int[0] } },
                elements = new[] { new { id = 40, name = "Wall", parameters = new[] { Lvl(10), Mark("W") }, faces = new[] { Colour(Cube(0, 0, 0), 40, 50, 60) } } },
                links = new[] { new { id = 60, name = "Annex", path = "annex/annex.json", type = 61, transform = new { origin = new[] { 100.0, 0, 0 } } } },
            });
            Export(dir, main, new ExportOptions { ExportBim = true, ExportLines = false, ExportTextures = true });
            var bim = Json(dir, "bim.json");
            var scene = Json(dir, "scene.json");

            int link = (int)main["links"][0]["id"];
            // The key holds what follows the last '\' of the path: here, a real one, all of it.
            string mainKey = "0_main.rvt", linkKey = link + "_" + annexFile;
            Assert.Equal(new[] { mainKey, linkKey }, bim.Properties().Select(p => p.Name));
            Assert.Equal(new[] { linkKey }, bim[mainKey]["links"].Select(l => (string)l));
            Assert.Empty(bim[linkKey]["links"]);

            var linked = annex["elements"][0];
            // A linked element's id is packed as the link id × 1,000,000 plus its own id: 60 ×
            // 1,000,000 + 5 = 60,000,005.
            long packed = link * 1000000L + (long)linked["id"];
            Assert.NotNull(bim[linkKey]["elements"][LevelName(annex, linked)][packed.ToString()]);
            Assert.NotNull(bim[mainKey]["elements"][LevelName(main, main["elements"][0])][(string)main["elements"][0]["id"]]);
            // Each file lists its own levels, in document order.
            Assert.Equal(annex["levels"].Select(l => (string)l["name"]), bim[linkKey]["levels"].Cast<JProperty>().Select(p => p.Name));
            Assert.Equal(main["levels"].Select(l => (string)l["name"]), bim[mainKey]["levels"].Cast<JProperty>().Select(p => p.Name));
            // The linked element's node sits where the link transform puts it.
            var node = NodesOf(scene, packed).Single();
            // Only the x entries (indices 0 and 3) move by the link's origin, so the cube's box
            // from 0 to 2 becomes x = 100 to 102.
            Near(Cube(0, 0, 0, 2).Select((v, i) => v + (i % 3 == 0 ? (double)main["links"][0]["transform"]["origin"][0] : 0)), node["bbox"].Select(v => (double)v));
            // The main wall is seen in both views but exported once.
            Assert.Single(NodesOf(scene, 40));
            // The link's texture is found beside the link, converted and written beside the scene.
            string texture = (string)scene["textures"].Single()["name"];
            Assert.True(File.Exists(Path.Combine(dir, "out", texture)), texture);
        }

        [Fact]
        public void ParseMaterialOrderAndTransparency()
        {
            string dir = Support.TempDir();
            string dbName = "Concrete - Precast Concrete";
            var db = new MaterialDatabase().materials[dbName];
            // The texture is placed beside the document so that the library material finds it.
            File.WriteAllBytes(Path.Combine(dir, db.Item3.ToLower()), Png);
            var doc = JObject.FromObject(new
            {
                views = OneView,
                materials = new object[]
                {
                    new { id = 20, name = dbName, color = new[] { 1, 2, 3 }, transparency = 50 },
                    new { id = 21, name = "Paint", color = new[] { 10, 120, 200 }, transparency = 40 },
                    new { id = 22, name = "Glass", color = new[] { 30, 60, 90 }, transparency = 25, useRenderAppearanceForShading = true },
                },
                elements = new object[]
                {
                    new { id = 101, faces = new[] { Colour(Cube(0, 0, 0), 200, 30, 10) } },
                    new { id = 102, faces = new[] { new { box = Cube(2, 0, 0), material = 20 } } },
                    new { id = 103, faces = new[] { new { box = Cube(4, 0, 0), material = 21 } } },
                    new { id = 104, faces = new[] { new { box = Cube(6, 0, 0), material = 22 } } },
                },
            });
            Export(dir, doc, new ExportOptions { ExportLines = false, ExportTextures = true });
            var scene = Json(dir, "scene.json");
            var materials = scene["materials"].ToDictionary(m => (string)m["name"]);
            JToken Mat(int id) => doc["materials"].First(m => (int)m["id"] == id);
            // Colours are compared as 0–255 components divided by 255.
            double[] Rgb(JToken c) => c.Select(v => (double)v / 255).ToArray();
            // "transparent" holds an opacity, so 1.0 means opaque. A texture index of -1 or less
            // means no texture.
            void Check(string name, IEnumerable<double> diffuse, double transparent, bool textured)
            {
                Assert.True(materials.ContainsKey(name), name + " missing from " + string.Join(", ", materials.Keys));
                Near(diffuse, materials[name]["diffuse"].Select(v => (double)v));
                Assert.Equal(transparent, (double)materials[name]["transparent"], 5);
                Assert.Equal(textured, (int)materials[name]["texture"] >= 0);
            }

            // No material: the face colour, named red_blue_green, opaque.
            var face = doc["elements"][0]["faces"][0];
            // Element 101's colour 200, 30, 10 gives the name 200_10_30.
            Check(MaterialName(doc, face), Rgb(face["color"]), 1.0, false);
            // A name of the built-in library: its colour, its transparency (not the material's) and its
            // texture, found beside the document.
            Check(dbName, new double[] { db.Item1.X, db.Item1.Y, db.Item1.Z }, db.Item2, true);
            // Found, the texture is converted and written beside the scene (not found, it would keep
            // its name and not be written).
            string texture = (string)scene["textures"][(int)materials[dbName]["texture"]]["name"];
            // Converted, the texture keeps its base name and may change only its extension.
            Assert.Equal(Path.GetFileNameWithoutExtension(db.Item3.ToLower()), Path.GetFileNameWithoutExtension(texture));
            Assert.True(File.Exists(Path.Combine(dir, "out", texture)), texture);
            // Otherwise the material colour, transparency percent turned into opacity.
            Check("Paint", Rgb(Mat(21)["color"]), (100 - (int)Mat(21)["transparency"]) / 100.0, false);
            // UseRenderAppearanceForShading: the material colour, named with it (red_blue_green).
            var glass = Mat(22);
            // Glass with colour 30, 60, 90 becomes Glass_30_90_60, with an opacity of 0.75.
            Check($"Glass_{glass["color"][0]}_{glass["color"][2]}_{glass["color"][1]}", Rgb(glass["color"]), (100 - (int)glass["transparency"]) / 100.0, false);

            // Only the textured material's mesh gets texture coordinates.
            foreach (var n in scene["nodes"])
            {
                bool textured = (int)scene["materials"][(int)n["material"]]["texture"] >= 0;
                // Each node's material decides whether its mesh's vertex format has texture
                // coordinates.
                Assert.Equal(textured, (bool)scene["vertexFormats"][(int)scene["meshes"][(int)n["mesh"]]["vertexFormat"]]["texCoord"]);
            }
        }

        [Fact]
        public void ParseMeshNormalDistributionsAndTwoSidedDoubling()
        {
            string dir = Support.TempDir();
            // A unit square split into two facets, (0,1,2) and (0,2,3).
            var square = new[] { new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 1.0, 1, 0 }, new[] { 0.0, 1, 0 } };
            var facets = new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } };
            var up = new[] { new[] { 0.0, 0, 1 } };
            // Each normal has unit length, since 0.6² + 0.8² = 1.
            var perPoint = new[] { new[] { 0.0, 0, 1 }, new[] { 0.0, 0.6, 0.8 }, new[] { 0.6, 0, 0.8 }, new[] { 0.0, -0.6, 0.8 } };
            var perFacet = new[] { new[] { 0.0, 0, 1 }, new[] { 0.0, 0, -1 } };
            // Every face has the same colour; only the normal distribution varies.
            object Face(string distribution, double[][] normals) => new { color = new[] { 10, 20, 30 }, points = square, facets, normals, distribution };
            var doc = JObject.FromObject(new
            {
                views = OneView,
                elements = new object[]
                {
                    new { id = 70, faces = new[] { Face("OnePerFace", up) } },
                    new { id = 71, faces = new[] { Face("AtEachPoint", perPoint) } },
                    new { id = 72, faces = new[] { Face("OnEachFacet", perFacet) } },
                    // Planting and the mass category are exported two-sided.
                    new { id = 73, category = "OST_Planting", faces = new[] { Face("OnePerFace", up) } },
                    new { id = 74, category = -2003403, faces = new[] { Face("OnEachFacet", perFacet) } },
                },
            });
            var context = Export(dir, doc, new ExportOptions { ExportBim = true, ExportLines = false });
            var scene = Json(dir, "scene.json");
            byte[] bin = File.ReadAllBytes(Path.Combine(dir, "out", "meshes.bin"));

            foreach (var e in doc["elements"])
            {
                var f = e["faces"][0];
                string dist = (string)f["distribution"];
                // OnEachFacet gives each facet three vertices of its own, to carry a per-facet
                // normal. Any element given a category is one exported two-sided.
                bool expanded = dist == "OnEachFacet", twoSided = e["category"] != null;
                var (v, idx) = ReadMesh(bin, scene, (int)NodesOf(scene, (long)e["id"]).Single()["mesh"]);
                // Six floats per vertex, position then normal. The expanded square has 3 × 2 = 6
                // vertices; the others have 4.
                Assert.Equal(expanded ? 3 * f["facets"].Count() : f["points"].Count(), v.Length / 6);
                var expectedIdx = new List<uint>();
                for (int k = 0; k < f["facets"].Count(); k++)
                {
                    var tri = new uint[3];
                    for (int j = 0; j < 3; j++)
                    {
                        // An expanded mesh numbers its vertices in facet order (the third vertex
                        // of facet 1 is 5); otherwise the point index is used as it is.
                        int p = (int)f["facets"][k][j], vi = expanded ? 3 * k + j : p;
                        tri[j] = (uint)vi;
                        // One normal for the whole face, one per point, or one per facet,
                        // depending on the distribution.
                        var normal = f["normals"][dist == "OnePerFace" ? 0 : dist == "AtEachPoint" ? p : k];
                        Near(f["points"][p].Concat(normal).Select(c => (double)c), v.Skip(6 * vi).Take(6).Select(c => (double)c));
                    }
                    expectedIdx.AddRange(tri);
                    // Two-sided meshes repeat each triangle with its last two indices swapped, so
                    // (0,1,2) is followed by (0,2,1).
                    if (twoSided) expectedIdx.AddRange(new[] { tri[0], tri[2], tri[1] });
                }
                Assert.Equal(expectedIdx, idx);
            }
        }

        [Fact]
        public void MxParameterTextForEachStorageTypeAndElectricalUnits()
        {
            string dir = Support.TempDir();
            string mm = UnitTypeId.Millimeters.TypeId;
            var doc = JObject.FromObject(new
            {
                elements = new[]
                {
                    new
                    {
                        id = 80,
                        parameters = new object[]
                        {
                            new { name = "Count", value = 7 }, new { name = "Length", value = 3.14159 },
                            new { name = "Huge", value = 1e38 }, new { name = "Tiny", value = -1e38 },
                            new { name = "Note", value = "say \"hi\"\\ it's" }, new { name = "Width, \"net\"", value = 2 },
                            new { name = "Host", storage = "ElementId", value = 10 }, new { name = "Empty", storage = "None" },
                            new { name = "Power", value = 100.0, spec = SpecTypeId.ElectricalPower.TypeId, unit = mm },
                            new { name = "Voltage", value = 100.0, spec = SpecTypeId.ElectricalPotential.TypeId, unit = mm },
                            new { name = "Depth", value = 100.0, spec = "autodesk.spec.aec:length-2.0.0", unit = mm },
                        },
                    },
                },
            });
            // Element 80 carries one parameter for each case asserted below.
            Element element = new RevitHost().LoadDocument(Support.WriteDocument(dir, "params", doc)).GetElement(new ElementId(80));
            string Text(string name)
            {
                var p = element.LookupParameter(name);
                // The text is built from the parameter and its built-in id, as the exporter does.
                return new mxParameter(((InternalDefinition)p.Definition).BuiltInParameter, p).ToString();
            }
            // Q is a backslash followed by a quote: the text is written for embedding inside a
            // JSON string.
            const string Q = "\\\"";
            Assert.Equal(Q + "Count" + Q + ":7", Text("Count"));
            // Doubles keep at most two decimals: 3.14159 gives 3.14.
            Assert.Equal(Q + "Length" + Q + ":3.14", Text("Length"));
            // Of ±1e38 the text holds ±1E37, as these two asserts require.
            Assert.Equal(Q + "Huge" + Q + ":1E37", Text("Huge"));
            Assert.Equal(Q + "Tiny" + Q + ":-1E37", Text("Tiny"));
            // In a string value, a quote becomes \\\" and a backslash becomes \\\\, both escaped
            // again for embedding, and an apostrophe becomes a space.
            Assert.Equal(Q + "Note" + Q + ":" + Q + @"say \\\""hi\\\""\\\\ it s" + Q, Text("Note"));
            // In a name, the comma becomes a space and the quotes are escaped as in values.
            Assert.Equal(Q + @"Width  \\\""net\\\""" + Q + ":2", Text("Width, \"net\""));
            Assert.Equal(Q + "Host" + Q + ":10", Text("Host"));
            // A parameter with no storage gives no text at all, not even its name.
            Assert.Equal("", Text("Empty"));
            // Electrical power and potential are converted to watts and volts whatever their unit;
            // other specs keep the internal value.
            Assert.Equal(Q + "Power" + Q + ":" + UnitUtils.ConvertFromInternalUnits(100, UnitTypeId.Watts).ToString("0.##"), Text("Power"));
            Assert.Equal(Q + "Voltage" + Q + ":" + UnitUtils.ConvertFromInternalUnits(100, UnitTypeId.Volts).ToString("0.##"), Text("Voltage"));
            Assert.Equal(Q + "Depth" + Q + ":100", Text("Depth"));
        }

        /// <summary>On a machine whose culture writes a decimal comma; type and category names
        /// with quotes.</summary>
        [Fact]
        public void BimJsonHoldsLevelsRoomsElementsFamiliesAndUnits()
        {
            string dir = Support.TempDir();
            var doc = House();
            // A placed family type without parameters, ahead of the one with them.
            ((JArray)doc["types"]).Add(JObject.FromObject(new { id = 31, family = "Box", name = "Box 1", parameters = new object[0], faces = new[] { new { box = Cube(0, 0, 0), material = 21 } } }));
            ((JArray)doc["elements"]).AddFirst(JObject.FromObject(new { id = 43, name = "Boxes", type = 31, parameters = new[] { Lvl(10), Mark("B1") }, placements = new[] { new { origin = new[] { 2.0, 0, 0 } } } }));
            var chairs = doc["elements"].First(e => (int)e["id"] == 41);
            // A type name with quotes, which must come back unchanged as the chairs' T.
            doc["types"][0]["name"] = "Chair \"1\"";
            ((JArray)chairs["parameters"]).Add(JObject.FromObject(new { id = -1002003, storage = "ElementId", value = 30 }));
            ((JArray)chairs["parameters"]).Add(JObject.FromObject(new { id = -1140362, storage = "None", valueString = "Seats \"A\"" }));
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The culture is set just for the export and restored in finally, so later tests on
            // this thread are unaffected.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { Export(dir, doc, new ExportOptions { ExportBim = true }); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            var scene = Json(dir, "scene.json");
            var bim = Json(dir, "bim.json");
            var file = (JObject)bim["0_house.rvt"];
            Assert.Single(bim.Properties());

            // Elevations are written in the export's culture: 10.5 is expected as "10,5".
            Assert.Equal(doc["levels"].Select(l => ((string)l["name"], ((double)l["elevation"]).ToString(new System.Globalization.CultureInfo("de-DE")))),
                         file["levels"].Cast<JProperty>().Select(p => (p.Name, (string)p.Value)));
            foreach (var r in doc["rooms"])
            {
                var room = file["rooms"][(string)r["name"]];
                Assert.Equal((string)r["number"], (string)room["number"]);
                // Room values are compared to three decimals.
                Assert.Equal((double)r["area"], (double)room["area"], 3);
                Near(r["location"].Select(v => (double)v), room["position"].Select(v => (double)v), 3);
                Near(r["min"].Concat(r["max"]).Select(v => (double)v), room["bbox"].Select(v => (double)v), 3);
            }

            var expected = Expected(doc, true).Elements;
            // Every element expected in the scene appears exactly once across all the level
            // groups.
            Assert.Equal(expected.Count, file["elements"].Values().SelectMany(l => l.Children<JProperty>()).Count());
            foreach (var e in doc["elements"].Where(e => expected.Contains((long)e["id"])))
            {
                string level = LevelName(doc, e);
                // An element without a level, such as the sign, is grouped under "Untitled".
                var item = file["elements"][level == "" ? "Untitled" : level][(string)e["id"]];
                Assert.Equal(Family(doc, e), (string)item["F"]);
                // P holds the element's parameters as a JSON string of its own.
                Assert.Equal((string)e["parameters"].First(p => (string)p["name"] == "Mark")["value"], (string)JObject.Parse((string)item["P"])["Mark"]);
                // N lists the positions in scene.json's node list of the nodes carrying this
                // element's id.
                Assert.Equal(scene["nodes"].Select((n, i) => (n, i)).Where(p => (long)p.n["elementId"] == (long)e["id"]).Select(p => p.i), item["N"].Select(n => (int)n));
            }
            var chairsItem = file["elements"][LevelName(doc, chairs)]["41"];
            // T and C come from the two parameters added to the chairs above.
            Assert.Equal(("Chair \"1\"", "Seats \"A\""), ((string)chairsItem["T"], (string)chairsItem["C"]));

            // Only the chair type has parameters, so Box is left out of families.
            Assert.Equal(new[] { "Chair" }, ((JObject)file["families"]).Properties().Select(p => p.Name));
            foreach (var t in doc["types"].Where(t => t["parameters"].Any()))
                Assert.Equal(t["parameters"].Select(p => (string)p["name"]), JObject.Parse((string)file["families"][(string)t["family"]]).Properties().Select(p => p.Name));
            // Units are listed only for parameters whose spec bypassUnits knows, each with that
            // dictionary's value.
            var units = doc["elements"].SelectMany(e => e["parameters"]).Where(p => p["spec"] != null && console4d.UnitsDatabase.bypassUnits.ContainsKey(new ForgeTypeId((string)p["spec"])));
            Assert.Equal(units.Select(p => ((string)p["name"], console4d.UnitsDatabase.bypassUnits[new ForgeTypeId((string)p["spec"])])),
                         file["units"].Cast<JProperty>().Select(p => (p.Name, (string)p.Value)));
            Assert.Empty(file["links"]);
        }

        [Fact]
        public void Mx3ViewAndSceneJsonAgreeWithViewBinAndMesh0Bin()
        {
            string dir = Support.TempDir();
            var doc = House();
            doc.Remove("path"); // scene.json takes the file name as it is (Windows names have no '\')
            // A view name with quotes and a backslash, which must come back unchanged in
            // scene.json.
            doc["views"][0]["name"] = "3D \"east\" \\ 2";
            // Lines are off. For House this gives 5 nodes, 4 meshes and 37 facets.
            var x = Expected(doc, false);
            var context = Export(dir, doc, new ExportOptions { ExportMX3 = true, ExportBim = true, ExportLines = false });
            Assert.Equal(0, context.Status);
            string Out(string f) => Path.Combine(dir, "out", f);
            byte[] mesh0 = File.ReadAllBytes(Out("mesh0.bin")), view = File.ReadAllBytes(Out("view.bin"));
            var viewJson = Json(dir, "view.json");
            var sceneJson = Json(dir, "scene.json");

            // Both JSON files describe mesh0.bin in the same way.
            foreach (var buffers in new[] { viewJson["buffers"][0], sceneJson["buffers"][0] })
            {
                Assert.Equal(mesh0.Length, (long)buffers["byteLength"]);
                Assert.Equal(x.Meshes, (int)buffers["meshes"]);
            }
            Assert.Equal(x.Nodes, (int)viewJson["view.bin"]["nodes"]);
            Assert.Equal(x.Nodes, (int)sceneJson["scene"]["nodes"]);
            Assert.Equal((string)doc["views"][0]["name"], (string)sceneJson["view"]["name"]);
            Assert.Equal(view.Length, (long)viewJson["view.bin"]["byteLength"]);
            // The auxiliary files are checked only when view.json lists them.
            foreach (string aux in new[] { "bim.json", "view.xml" })
                if (viewJson[aux] != null) Assert.Equal(new FileInfo(Out(aux)).Length, (long)viewJson[aux]["byteLength"]);

            // view.bin: counts, 88 bytes per node, 20 per mesh.
            var r = new BinaryReader(new MemoryStream(view));
            Assert.Equal((uint)x.Nodes, r.ReadUInt32());
            Assert.Equal((uint)x.Meshes, r.ReadUInt32());
            // Two count words, then 88 bytes per node and 20 per mesh. For House without lines: 8
            // + 88 × 5 + 20 × 4 = 528 bytes.
            Assert.Equal(8 + 88 * x.Nodes + 20 * x.Meshes, view.Length);
            // Node record: material and layer as UInt16; mesh, element and flags as UInt32; then a
            // box of 6 floats and a transform of 12 floats.
            var nodes = Enumerable.Range(0, x.Nodes).Select(_ => new
            {
                material = r.ReadUInt16(), layer = r.ReadUInt16(), mesh = r.ReadUInt32(), element = r.ReadUInt32(), flags = r.ReadUInt32(),
                bbox = Enumerable.Range(0, 6).Select(i => (double)r.ReadSingle()).ToArray(), transform = Enumerable.Range(0, 12).Select(i => (double)r.ReadSingle()).ToArray(),
            }).ToList();
            var meshes = Enumerable.Range(0, x.Meshes).Select(_ => new { vf = r.ReadUInt16(), width = r.ReadUInt16(), vOff = r.ReadUInt32(), vLen = r.ReadUInt32(), iOff = r.ReadUInt32(), iLen = r.ReadUInt32() }).ToList();
            // The view's box must be the union of all node boxes, to three decimals.
            Near(Enumerable.Range(0, 6).Select(i => i < 3 ? nodes.Min(n => n.bbox[i]) : nodes.Max(n => n.bbox[i])), viewJson["view.bin"]["bbox"].Select(v => (double)v), 3);
            Assert.Equal(x.Elements.OrderBy(i => i), nodes.Select(n => (long)n.element).Distinct().OrderBy(i => i));
            foreach (var n in nodes)
            {
                Assert.InRange(n.material, 0, sceneJson["materials"].Count() - 1);
                // The node's box is its mesh's positions in mesh0.bin, placed by its transform (4x3, by columns).
                var m = meshes[(int)n.mesh];
                // Each 16-byte vertex begins with three position floats. The transform's entries 9
                // to 11 are the translation, and 0–2, 3–5 and 6–8 are the columns that multiply x,
                // y and z.
                var points = Enumerable.Range(0, (int)m.vLen / 16).Select(k => Enumerable.Range(0, 3).Select(c => (double)BitConverter.ToSingle(mesh0, (int)m.vOff + 16 * k + 4 * c)).ToArray())
                    .Select(p => Enumerable.Range(0, 3).Select(c => n.transform[9 + c] + p[0] * n.transform[c] + p[1] * n.transform[3 + c] + p[2] * n.transform[6 + c]).ToArray()).ToList();
                // The maxima take p[i % 3], mapping box entries 3 to 5 onto coordinates 0 to 2.
                Near(Enumerable.Range(0, 6).Select(i => i < 3 ? points.Min(p => p[i]) : points.Max(p => p[i % 3])), n.bbox, 4);
            }

            // Mesh records: vertices back to back from 0, then indices; triangle vertices are 16
            // bytes (position, normal packed in 4 signed bytes).
            long vertexEnd = 0, indexEnd, indices = 0;
            // Vertex blocks start at 0 and follow one another without gaps.
            foreach (var m in meshes)
            {
                Assert.Equal(vertexEnd, m.vOff);
                vertexEnd += m.vLen;
            }
            // The index blocks begin right after the last vertex block.
            indexEnd = vertexEnd;
            foreach (var m in meshes)
            {
                Assert.Equal(indexEnd, m.iOff);
                indexEnd += m.iLen;
                long count = m.vLen / 16;
                // Index width follows the vertex count: up to 255 vertices uses 1 byte, up to
                // 65,535 uses 2, and more uses 4. A box of 24 vertices, for example, uses 1.
                Assert.Equal(count <= 255 ? 1 : count <= 65535 ? 2 : 4, m.width);
                indices += m.iLen / m.width;
                // Every index read at that width must name one of the mesh's own vertices.
                for (long i = m.iOff; i < m.iOff + m.iLen; i += m.width)
                    Assert.InRange(m.width == 1 ? mesh0[i] : m.width == 2 ? BitConverter.ToUInt16(mesh0, (int)i) : BitConverter.ToUInt32(mesh0, (int)i), 0, count - 1);
                for (long v = m.vOff; v < m.vOff + m.vLen; v += 16)
                {
                    // The normal is stored as three signed bytes scaled by 127, so its length must
                    // come back close to 1.
                    var normal = Enumerable.Range(12, 3).Select(k => (sbyte)mesh0[v + k] / 127.0);
                    Assert.InRange(Math.Sqrt(normal.Sum(c => c * c)), 0.95, 1.05);
                }
            }
            // The index blocks run to the end of mesh0.bin, leaving nothing after them.
            Assert.Equal(mesh0.Length, indexEnd);
            // As in the archive, the indices total three per facet: 3 × 37 = 111.
            Assert.Equal(3 * x.Facets, indices);
        }
    }
}
