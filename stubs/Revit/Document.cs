// Part of the Revit stand-in (see README.md): stands in for Revit's document (Autodesk.Revit.DB.Document,
// loaded from and saved to the JSON document file), its element collector and filters,
// transactions and failure processing, shared parameters and bindings, the application objects
// (Autodesk.Revit.ApplicationServices, .Creation) and the database events (Autodesk.Revit.DB.Events).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        const int LinkCategory = -2001352, RoomCategory = -2000160;
        internal readonly List<Element> All = new List<Element>();
        readonly Dictionary<int, Element> byId = new Dictionary<int, Element>();
        internal readonly Categories Categories = new Categories();
        internal readonly Dictionary<int, Workset> Worksets = new Dictionary<int, Workset>();
        internal List<FailureMessageAccessor> Failures = new List<FailureMessageAccessor>();
        internal readonly List<(string id, bool task)> Dialogs = new List<(string, bool)>();
        internal Transaction Open;
        readonly JObject json;
        readonly string file;
        ElementId activeView = ElementId.InvalidElementId;

        public string PathName { get; }
        public string Title { get; }
        public bool IsModified { get; internal set; }
        public bool IsLinked { get; internal set; }
        public bool IsWorkshared { get; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public View ActiveView => GetElement(activeView) as View;

        public Element GetElement(ElementId id) => id != null && byId.TryGetValue(id.IntegerValue, out var e) ? e : null;
        public WorksetId GetWorksetId(ElementId id) => GetElement(id)?.Workset ?? WorksetId.InvalidWorksetId;
        public WorksetTable GetWorksetTable() => new WorksetTable(this);

        /// <summary>Writes the document back to its file: bindings, isModified, deleted elements gone.</summary>
        public void Save()
        {
            if (Open != null) throw new InvalidOperationException("A transaction is open.");
            IsModified = false;
            json["isModified"] = false;
            json["bindings"] = new JArray(ParameterBindings.Items.Select(b => new JObject
            {
                ["name"] = b.def.Name, ["guid"] = (b.def as ExternalDefinition)?.GUID.ToString(),
                ["kind"] = b.binding is TypeBinding ? "type" : "instance", ["group"] = (int)b.group,
                ["categories"] = new JArray(b.binding.Categories.Select(c => c.Id.IntegerValue)),
            }));
            File.WriteAllText(file, json.ToString());
        }

        internal void RequireTransaction()
        {
            if (Open == null) throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
        }

        /// <summary>The elements a 3D view shows: model elements and link instances.</summary>
        internal IEnumerable<Element> ModelElements() =>
            All.Where(e => !(e is ElementType || e is View || e is Level || e is Material || e is SpatialElement));

        /// <summary>Adds an element, giving it the next free id when it has none.</summary>
        internal void Add(Element e)
        {
            if (e.Id == null) e.Id = new ElementId(All.Count == 0 ? 1 : All.Max(x => x.Id.IntegerValue) + 1);
            e.Document = this;
            All.Add(e); byId[e.Id.IntegerValue] = e;
        }

        internal void Delete(ElementId id)
        {
            if (!byId.TryGetValue(id.IntegerValue, out var e)) return;
            byId.Remove(id.IntegerValue); All.Remove(e); e.Json?.Remove();
            IsModified = true;
        }

        // ---- loading ----

        Document(Autodesk.Revit.ApplicationServices.Application app, string path, JObject j)
        {
            Application = app; file = path; json = j;
            Settings = new Settings(Categories);
            ParameterBindings.owner = this;
            string dir = Path.GetDirectoryName(path);
            string pn = (string)j["path"];
            PathName = pn == null ? path : pn.Contains(":\\") ? pn : Path.Combine(dir, pn); // a Windows path stays as it is
            Title = (string)j["title"] ?? Path.GetFileNameWithoutExtension(path);
            IsModified = (bool?)j["isModified"] ?? false;

            foreach (var c in Arr(j, "categories")) Cat(c["id"], (string)c["name"]).AllowsVisibility = (bool?)c["visibilityControl"] ?? true;
            IsWorkshared = j["worksets"] != null;
            foreach (var w in Arr(j, "worksets"))
                Worksets[(int)w["id"]] = new Workset { Id = new WorksetId((int)w["id"]), Name = (string)w["name"], Visible = w["visible"] == null ? true : (bool?)w["visible"] };
            if (!IsWorkshared) Worksets[0] = new Workset { Id = new WorksetId(0), Name = "Workset1" };

            foreach (var t in Arr(j, "levels")) Load(new Level { Elevation = (double?)t["elevation"] ?? 0 }, t);
            foreach (var t in Arr(j, "materials"))
                Load(new Material
                {
                    Color = t["color"] is JArray c ? new Color((byte)c[0], (byte)c[1], (byte)c[2]) : Color.Invalid,
                    Transparency = (int?)t["transparency"] ?? 0,
                    UseRenderAppearanceForShading = (bool?)t["useRenderAppearanceForShading"] ?? false,
                    Appearance = t["appearance"] != null ? LoadAsset(t["appearance"], dir) : new Asset { Name = "GenericSchema", Type = AssetPropertyType.Asset },
                }, t);
            var vft = new ViewFamilyType { Name = "3D View", FamilyName = "3D View", ViewFamily = ViewFamily.ThreeDimensional };
            foreach (var t in Arr(j, "views")) LoadView(t);
            foreach (var t in Arr(j, "types")) Load(new FamilySymbol { FamilyName = (string)t["family"] }, t);
            foreach (var t in Arr(j, "elements"))
                Load(t["transform"] != null || t["placements"] != null ? new FamilyInstance() : new Element(), t);
            foreach (var t in Arr(j, "rooms"))
            {
                var r = Load(new Room { Number = (string)t["number"], Area = (double?)t["area"] ?? 0, Location = t["location"] != null ? new LocationPoint(P(t["location"])) : null }, t);
                r.Category = r.Category ?? Cat(RoomCategory, "Rooms");
                if (t["min"] != null) r.Box = new BoundingBoxXYZ { Min = P(t["min"]), Max = P(t["max"]) };
            }
            var linkTypes = new Dictionary<string, RevitLinkType>();
            foreach (var t in Arr(j, "links"))
            {
                string lp = Path.GetFullPath(Path.Combine(dir, (string)t["path"]));
                if (!linkTypes.TryGetValue(lp, out var lt))
                    linkTypes[lp] = lt = new RevitLinkType { Name = Path.GetFileName(lp), Linked = Load(lp, app), Id = t["type"] != null ? new ElementId((int)t["type"]) : null };
                lt.Linked.IsLinked = true;
                var l = Load(new RevitLinkInstance { Linked = lt.Linked, LinkTransform = T(t["transform"]) }, t);
                l.Category = l.Category ?? Cat(LinkCategory, "RVT Links");
                l.Placements.Clear();
                l.Params.Add(new Parameter { Definition = new InternalDefinition { Name = "Workset", BuiltInParameter = BuiltInParameter.ELEM_PARTITION_PARAM }, StorageType = StorageType.Integer, Value = l.Workset.IntegerValue, Owner = l });
            }
            foreach (var lt in linkTypes.Values) Add(lt);
            foreach (var l in All.OfType<RevitLinkInstance>().ToList()) l.TypeId = linkTypes.Values.First(x => x.Linked == l.Linked).Id;
            Add(vft);
            foreach (var e in All.Where(e => e.Category != null))
                e.Params.Add(new Parameter { Definition = new InternalDefinition { Name = "Category", BuiltInParameter = BuiltInParameter.ELEM_CATEGORY_PARAM }, StorageType = StorageType.ElementId, Value = e.Category.Id, Owner = e });
            if (j["activeView"] != null) activeView = new ElementId((int)j["activeView"]);
            else if (All.OfType<View3D>().FirstOrDefault() is View3D v) activeView = v.Id;

            foreach (var f in Arr(j, "failures"))
                Failures.Add(new FailureMessageAccessor((string)f["severity"] == "error" ? FailureSeverity.Error : FailureSeverity.Warning,
                    Arr(f, "elements").Select(i => new ElementId((int)i)).ToList()));
            foreach (var d in Arr(j, "dialogs"))
                Dialogs.Add(d.Type == JTokenType.String ? ((string)d, true) : ((string)d["id"], (bool?)d["task"] ?? true));
            foreach (var b in Arr(j, "bindings"))
            {
                var set = new CategorySet();
                foreach (var c in Arr(b, "categories")) set.Insert(Cat(c, null));
                var def = new ExternalDefinition { Name = (string)b["name"], GUID = b["guid"] != null ? Guid.Parse((string)b["guid"]) : Guid.NewGuid(), Spec = SpecTypeId.Text };
                ParameterBindings.Items.Add((def, (string)b["kind"] == "type" ? new TypeBinding(set) : (ElementBinding)new InstanceBinding(set), (BuiltInParameterGroup)((int?)b["group"] ?? -1)));
            }
        }

        internal static Document Load(string path, Autodesk.Revit.ApplicationServices.Application app)
        {
            path = Path.GetFullPath(path);
            return new Document(app, path, JObject.Parse(File.ReadAllText(path)));
        }

        static IEnumerable<JToken> Arr(JToken j, string name) => j[name] as JArray ?? new JArray();
        static XYZ P(JToken t) => t == null ? null : new XYZ((double)t[0], (double)t[1], (double)t[2]);
        static int Num(JToken t, Type enumType) => t.Type == JTokenType.String ? (int)Enum.Parse(enumType, (string)t) : (int)t;

        static Transform T(JToken t) => t == null ? Transform.Identity :
            new Transform(P(t["origin"]) ?? XYZ.Zero, P(t["basisX"]) ?? XYZ.BasisX, P(t["basisY"]) ?? XYZ.BasisY, P(t["basisZ"]) ?? XYZ.BasisZ);

        Category Cat(JToken id, string name) => Cat(Num(id, typeof(BuiltInCategory)), name);
        Category Cat(int id, string name)
        {
            if (!Categories.Items.TryGetValue(id, out var c))
                Categories.Items[id] = c = new Category { Id = new ElementId(id), Name = name ?? ((BuiltInCategory)id).ToString() };
            return c;
        }

        E Load<E>(E e, JToken t) where E : Element
        {
            e.Id = new ElementId((int)t["id"]);
            e.Name = (string)t["name"] ?? "";
            e.Json = t;
            if (t["category"] != null) e.Category = Cat(t["category"], null);
            if (t["level"] != null) e.LevelId = new ElementId((int)t["level"]);
            if (t["type"] != null) e.TypeId = new ElementId((int)t["type"]);
            if (t["workset"] != null) e.Workset = new WorksetId((int)t["workset"]);
            else if (IsWorkshared) e.Workset = new WorksetId(Worksets.Keys.DefaultIfEmpty(-1).First());
            foreach (var p in Arr(t, "parameters"))
            {
                var v = p["value"];
                var st = p["storage"] != null ? (StorageType)Enum.Parse(typeof(StorageType), (string)p["storage"])
                    : v == null ? StorageType.None : v.Type == JTokenType.String ? StorageType.String : v.Type == JTokenType.Integer ? StorageType.Integer : StorageType.Double;
                object val = v == null || v.Type == JTokenType.Null ? null : st == StorageType.Integer ? (int)v : st == StorageType.Double ? (double)v
                    : st == StorageType.String ? (string)v : st == StorageType.ElementId ? new ElementId(Num(v, typeof(BuiltInCategory))) : (object)null;
                e.Params.Add(new Parameter
                {
                    Definition = new InternalDefinition { Name = (string)p["name"] ?? "", BuiltInParameter = (BuiltInParameter)(p["id"] != null ? Num(p["id"], typeof(BuiltInParameter)) : -1), Spec = new ForgeTypeId((string)p["spec"]) },
                    StorageType = st, Value = val, ValueString = (string)p["valueString"], Unit = new ForgeTypeId((string)p["unit"]), Owner = e,
                });
            }
            foreach (var f in Arr(t, "faces")) LoadFace(e, f);
            var places = t["placements"] as JArray ?? (t["transform"] != null ? new JArray(t["transform"]) : new JArray());
            foreach (var pl in places) e.Placements.Add((pl["type"] != null ? new ElementId((int)pl["type"]) : e.TypeId, T(pl)));
            if (e.Placements.Count > 0 && !(e is RevitLinkInstance)) e.Location = new LocationPoint(e.Placements[0].transform.Origin);
            Add(e);
            return e;
        }

        void LoadView(JToken t)
        {
            bool is3D = ((string)t["viewType"] ?? "ThreeD") == "ThreeD";
            var v = is3D ? new View3D() : new View();
            v.ViewType = is3D ? ViewType.ThreeD : (ViewType)Enum.Parse(typeof(ViewType), (string)t["viewType"]);
            v.Origin = P(t["eye"]) ?? XYZ.Zero;
            v.ViewDirection = (P(t["direction"]) ?? new XYZ(0, 0, -1)).Normalize() * -1;
            v.CanBePrinted = (bool?)t["printable"] ?? true;
            v.IsTemplate = (bool?)t["template"] ?? false;
            foreach (var c in Arr(t, "hiddenCategories")) v.HiddenCategories.Add(Num(c, typeof(BuiltInCategory)));
            foreach (var c in Arr(t, "hiddenElements")) v.HiddenElements.Add((int)c);
            if (v is View3D v3)
            {
                v3.Camera = new CameraInfo((bool?)t["perspective"] ?? false, (double?)t["verticalExtent"] ?? 20, (double?)t["targetDistance"] ?? 10, (double?)t["nearDistance"] ?? 0.1, (double?)t["farDistance"] ?? 1000);
                if (t["sectionBox"] is JObject sb) v3.SectionBox = new BoundingBoxXYZ { Min = P(sb["min"]), Max = P(sb["max"]), Transform = T(sb["transform"]) };
            }
            Load(v, t);
        }

        /// <summary>A face: a triangle mesh with a material; or "box": [x0,y0,z0,x1,y1,z1] for six faces.</summary>
        void LoadFace(Element e, JToken f)
        {
            var mat = f["material"] != null ? new ElementId((int)f["material"]) : ElementId.InvalidElementId;
            var color = f["color"] is JArray c ? new Color((byte)c[0], (byte)c[1], (byte)c[2]) : Color.Invalid;
            if (f["box"] is JArray b)
            {
                double[] lo = { (double)b[0], (double)b[1], (double)b[2] }, hi = { (double)b[3], (double)b[4], (double)b[5] };
                for (int a = 0; a < 3; a++)
                    for (int s = 0; s < 2; s++)
                    {
                        int u = (a + 1) % 3, w = (a + 2) % 3;
                        var corners = new[] { (lo[u], lo[w]), (hi[u], lo[w]), (hi[u], hi[w]), (lo[u], hi[w]) };
                        if (s == 0) Array.Reverse(corners);
                        var pts = corners.Select(q => { var p = new double[3]; p[a] = s == 0 ? lo[a] : hi[a]; p[u] = q.Item1; p[w] = q.Item2; return new XYZ(p[0], p[1], p[2]); }).ToList();
                        var n = new double[3]; n[a] = s == 0 ? -1 : 1;
                        e.Faces.Add(new Face(new PolymeshTopology(pts, new List<PolymeshFacet> { new PolymeshFacet(0, 1, 2), new PolymeshFacet(0, 2, 3) },
                            new List<XYZ> { new XYZ(n[0], n[1], n[2]) }, DistributionOfNormals.OnePerFace, corners.Select(q => new UV(q.Item1, q.Item2)).ToList()), mat, color));
                    }
                return;
            }
            var points = Arr(f, "points").Select(P).ToList();
            var facets = Arr(f, "facets").Select(q => new PolymeshFacet((int)q[0], (int)q[1], (int)q[2])).ToList();
            var normals = Arr(f, "normals").Select(P).ToList();
            DistributionOfNormals dist;
            if (normals.Count == 0)
            {
                dist = DistributionOfNormals.OnEachFacet;
                normals = facets.Select(q => (points[q.V2] - points[q.V1]).CrossProduct(points[q.V3] - points[q.V1]).Normalize()).ToList();
            }
            else if (f["distribution"] != null) dist = (DistributionOfNormals)Enum.Parse(typeof(DistributionOfNormals), (string)f["distribution"]);
            else dist = normals.Count == 1 ? DistributionOfNormals.OnePerFace : normals.Count == points.Count ? DistributionOfNormals.AtEachPoint : DistributionOfNormals.OnEachFacet;
            var uvs = f["uvs"] is JArray uv ? uv.Select(q => new UV((double)q[0], (double)q[1])).ToList() : points.Select(p => new UV(0, 0)).ToList();
            e.Faces.Add(new Face(new PolymeshTopology(points, facets, normals, dist, uvs), mat, color));
        }

        /// <summary>An appearance asset: {"name": schema, "properties": [{"name","type","value","unit","connected":[assets]}]}.</summary>
        static Asset LoadAsset(JToken j, string dir)
        {
            var a = new Asset { Name = (string)j["name"] ?? "GenericSchema", Type = AssetPropertyType.Asset };
            foreach (var p in Arr(j, "properties"))
            {
                var v = p["value"];
                var type = p["type"] != null ? (AssetPropertyType)Enum.Parse(typeof(AssetPropertyType), (string)p["type"])
                    : v.Type == JTokenType.Boolean ? AssetPropertyType.Boolean : v.Type == JTokenType.String ? AssetPropertyType.String
                    : v.Type == JTokenType.Integer ? AssetPropertyType.Integer : v.Type == JTokenType.Array ? AssetPropertyType.Double4 : AssetPropertyType.Double1;
                AssetProperty prop;
                switch (type)
                {
                    case AssetPropertyType.Boolean: prop = new AssetPropertyBoolean { Value = (bool)v }; break;
                    case AssetPropertyType.Enumeration: prop = new AssetPropertyEnum { Value = (int)v }; break;
                    case AssetPropertyType.Integer: prop = new AssetPropertyInteger { Value = (int)v }; break;
                    case AssetPropertyType.Double4: prop = new AssetPropertyDoubleArray4d { Values = v.Select(x => (double)x).ToList() }; break;
                    case AssetPropertyType.Distance:
                        prop = new AssetPropertyDistance { Value = (double)v, Unit = p["unit"] != null ? new ForgeTypeId((string)p["unit"]) : UnitTypeId.Feet }; break;
                    case AssetPropertyType.String:
                        string s = (string)v;
                        // A relative bitmap file resolves against the document's folder.
                        if ((string)p["name"] == "unifiedbitmap_Bitmap" && s.Length > 0 && !s.Contains("|") && !Path.IsPathRooted(s)) s = Path.Combine(dir, s);
                        prop = new AssetPropertyString { Value = s }; break;
                    default: prop = new AssetPropertyDouble { Value = (double)v }; break;
                }
                prop.Name = (string)p["name"]; prop.Type = type;
                foreach (var c in Arr(p, "connected")) prop.Connected.Add(LoadAsset(c, dir));
                a.Properties.Add(prop);
            }
            return a;
        }
    }

    // ---- collector and filters ----

    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document doc;
        readonly View view;
        readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { doc = document; }
        /// <summary>Over what the view shows: model elements and links whose category and element are not hidden in it.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            doc = document;
            view = document.GetElement(viewId) as View ?? throw new ArgumentException("viewId is not a view.");
        }

        IEnumerable<Element> Source => view == null ? doc.All.ToList() : doc.ModelElements().Where(e =>
            !view.HiddenElements.Contains(e.Id.IntegerValue) && (e.Category == null || e.Category.get_Visible(view))).ToList();

        public FilteredElementCollector OfClass(Type type) { filters.Add(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { filters.Add(filter.PassesFilter); return this; }
        public IList<Element> ToElements() => this.ToList();
        public IEnumerator<Element> GetEnumerator() => Source.Where(e => filters.All(f => f(e))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        readonly bool inverted;
        public ElementIsElementTypeFilter() { }
        public ElementIsElementTypeFilter(bool inverted) { this.inverted = inverted; }
        public override bool PassesFilter(Element element) => (element is ElementType) != inverted;
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly ElementFilter a, b;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { a = filter1; b = filter2; }
        public override bool PassesFilter(Element element) => a.PassesFilter(element) || b.PassesFilter(element);
    }

    /// <summary>Passes elements whose bounding box meets the outline (inverted: the others, and those without a box).</summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline outline; readonly bool inverted;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) { this.outline = outline; this.inverted = inverted; }
        public override bool PassesFilter(Element element)
        {
            var b = element.get_BoundingBox(null);
            return (b != null && new Outline(b.Min, b.Max).Intersects(outline, 1e-9)) != inverted;
        }
    }

    // ---- transactions and failures ----

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }

    public class Transaction
    {
        readonly Document doc;
        public Transaction(Document document, string name) { doc = document; Name = name; }
        public string Name { get; }
        public TransactionStatus Status { get; private set; }

        public TransactionStatus Start()
        {
            if (doc.Open != null || doc.IsLinked) throw new InvalidOperationException("The document cannot start a transaction now.");
            doc.Open = this;
            return Status = TransactionStatus.Started;
        }

        /// <summary>Commits; a document that declares failures raises FailuresProcessing over them (once).</summary>
        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            doc.Open = null;
            if (doc.Failures.Count > 0)
            {
                var e = new FailuresProcessingEventArgs(new FailuresAccessor(doc, doc.Failures));
                doc.Failures = new List<FailureMessageAccessor>();
                doc.Application?.Controlled.Raise(e);
            }
            doc.IsModified = true;
            return Status = TransactionStatus.Committed;
        }
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }
    public enum FailureResolutionType { Invalid }

    public class FailureMessageAccessor
    {
        readonly List<ElementId> ids;
        internal bool Deleted;
        internal FailureMessageAccessor(FailureSeverity s, List<ElementId> ids) { Severity = s; this.ids = ids; }
        internal FailureSeverity Severity { get; }
        public ICollection<ElementId> GetFailingElementIds() => ids.ToList();
    }

    /// <summary>The failures of one commit. It records what the handler did: WarningsDeleted and
    /// DeletedElementIds (the elements are also removed from the document).</summary>
    public class FailuresAccessor
    {
        readonly Document doc;
        readonly List<FailureMessageAccessor> messages;
        internal FailuresAccessor(Document d, List<FailureMessageAccessor> m) { doc = d; messages = m; }
        public bool WarningsDeleted { get; private set; }
        public List<ElementId> DeletedElementIds { get; } = new List<ElementId>();
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.Where(m => !m.Deleted).ToList();
        public void DeleteAllWarnings()
        {
            WarningsDeleted = true;
            foreach (var m in messages.Where(m => m.Severity == FailureSeverity.Warning)) m.Deleted = true;
        }
        /// <summary>Throws for a message that is no longer pending (a deleted warning).</summary>
        public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor message)
        {
            if (message.Deleted) throw new InvalidOperationException("The failure message is no longer pending.");
            return new List<FailureResolutionType>();
        }
        public void DeleteElements(IList<ElementId> ids)
        {
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            foreach (var id in ids) { DeletedElementIds.Add(id); doc.Delete(id); }
        }
    }

    // ---- shared parameters and bindings ----

    public class ExternalDefinition : Definition
    {
        public Guid GUID { get; internal set; }
        public DefinitionGroup OwnerGroup { get; internal set; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ParameterType type) { Name = name; Type = type; }
        public string Name { get; }
        public ParameterType Type { get; }
    }

    /// <summary>A shared parameter file, in Revit's tab-separated text form, rewritten on every change.</summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string file) { Filename = file; Groups = new DefinitionGroups(this); }
        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Open(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            var f = new DefinitionFile(file);
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(file).Select(l => l.Split('\t')))
            {
                if (line[0] == "GROUP" && line.Length >= 3) f.Groups.Items.Add(groups[line[1]] = new DefinitionGroup(f, line[2]));
                else if (line[0] == "PARAM" && line.Length >= 6 && groups.TryGetValue(line[5], out var g))
                    g.Definitions.Items.Add(new ExternalDefinition { GUID = Guid.Parse(line[1]), Name = line[2], OwnerGroup = g, Spec = SpecTypeId.Text });
                else if (line[0] != "" && !line[0].StartsWith("#") && !line[0].StartsWith("*") && line[0] != "META") return null;
            }
            return f;
        }

        internal void Write()
        {
            var lines = new List<string> { "# This is a Revit shared parameter file.", "# Do not edit manually.", "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME" };
            var groups = Groups.Items;
            lines.AddRange(groups.Select((g, i) => $"GROUP\t{i + 1}\t{g.Name}"));
            lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            for (int i = 0; i < groups.Count; i++)
                lines.AddRange(groups[i].Definitions.Items.Select(d => $"PARAM\t{d.GUID}\t{d.Name}\tTEXT\t\t{i + 1}\t1\t\t1\t0"));
            File.WriteAllLines(Filename, lines);
        }
    }

    public class DefinitionGroups
    {
        readonly DefinitionFile file;
        internal readonly List<DefinitionGroup> Items = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile f) { file = f; }
        public DefinitionGroup this[string name] => Items.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new ArgumentException("The group already exists.");
            var g = new DefinitionGroup(file, name);
            Items.Add(g); file.Write();
            return g;
        }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile f, string name) { Name = name; Definitions = new Definitions(f, this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions
    {
        readonly DefinitionFile file; readonly DefinitionGroup group;
        internal readonly List<ExternalDefinition> Items = new List<ExternalDefinition>();
        internal Definitions(DefinitionFile f, DefinitionGroup g) { file = f; group = g; }
        public int Size => Items.Count;
        public Definition this[string name] => Items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new ArgumentException("The definition already exists.");
            var d = new ExternalDefinition { Name = options.Name, GUID = Guid.NewGuid(), OwnerGroup = group, Spec = SpecTypeId.Text };
            Items.Add(d); file.Write();
            return d;
        }
    }

    public abstract class ElementBinding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }
    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet c) : base(c) { } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet c) : base(c) { } }

    public class BindingMap
    {
        internal readonly List<(Definition def, ElementBinding binding, BuiltInParameterGroup group)> Items = new List<(Definition, ElementBinding, BuiltInParameterGroup)>();
        public int Size => Items.Count;
        public bool Contains(Definition key) => Items.Any(i => i.def.Name == key.Name);
        /// <summary>False when the definition is already bound or the binding has no category.</summary>
        public bool Insert(Definition key, ElementBinding binding, BuiltInParameterGroup group)
        {
            owner?.RequireTransaction();
            if (key == null || binding == null || binding.Categories.Size == 0 || Contains(key)) return false;
            Items.Add((key, binding, group));
            return true;
        }
        internal Document owner;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs { }

    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }

    public class FailuresProcessingEventArgs : EventArgs
    {
        readonly FailuresAccessor accessor;
        FailureProcessingResult result = FailureProcessingResult.Continue;
        internal FailuresProcessingEventArgs(FailuresAccessor a) { accessor = a; }
        public FailuresAccessor GetFailuresAccessor() => accessor;
        public FailureProcessingResult GetProcessingResult() => result;
        public void SetProcessingResult(FailureProcessingResult result) { this.result = result; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly ControlledApplication Controlled;
        internal Autodesk.Revit.UI.UIControlledApplication UI;
        internal Autodesk.Revit.UI.UIDocument Active;
        internal Application() { Controlled = new ControlledApplication(this); }

        public string SharedParametersFilename { get; set; }
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        /// <summary>Every event raised so far, in order (for tests to inspect).</summary>
        public List<EventArgs> RaisedEvents { get; } = new List<EventArgs>();
        /// <summary>Null when no file is set, it is missing, or it is not a shared parameter file.</summary>
        public DefinitionFile OpenSharedParameterFile() => DefinitionFile.Open(SharedParametersFilename);
    }

    public class ControlledApplication
    {
        readonly Application app;
        internal ControlledApplication(Application a) { app = a; }
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Raises the event matching the args, with the Application as sender.</summary>
        internal void Raise(EventArgs e)
        {
            app.RaisedEvents.Add(e);
            if (e is ApplicationInitializedEventArgs i) ApplicationInitialized?.Invoke(app, i);
            else if (e is DocumentOpenedEventArgs o) DocumentOpened?.Invoke(app, o);
            else if (e is FailuresProcessingEventArgs f) FailuresProcessing?.Invoke(app, f);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application() { }
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
    }
}
