// Part of the Revit stand-in (see README.md): stands in for Revit's element model (Autodesk.Revit.DB,
// .DB.Architecture, .DB.Visual): ids, enums, elements and their kinds, parameters, categories,
// worksets, and material appearance assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Ids with value equality, element kinds, parameters, categories, worksets and appearance
    /// assets, with their state kept in internal fields; elements hold their own faces plus (type
    /// id, transform) placements, and lookups of ids, names and categories go through the owning
    /// Document.
    /// </summary>
    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory id) : this((int)id) { }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public override bool Equals(object obj) => obj is ElementId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId => new WorksetId(-1);
        public override bool Equals(object obj) => obj is WorksetId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public class ForgeTypeId
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId o && o.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId ElectricalPower => new ForgeTypeId("autodesk.spec.aec.electrical:power-2.0.0");
        public static ForgeTypeId ElectricalPotential => new ForgeTypeId("autodesk.spec.aec.electrical:electricalPotential-2.0.0");
        internal static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
    }

    public static class UnitTypeId
    {
        static ForgeTypeId U(string n) => new ForgeTypeId("autodesk.unit.unit:" + n + "-1.0.1");
        public static ForgeTypeId Feet => U("feet");
        public static ForgeTypeId Inches => U("inches");
        public static ForgeTypeId FractionalInches => U("fractionalInches");
        public static ForgeTypeId Meters => U("meters");
        public static ForgeTypeId Centimeters => U("centimeters");
        public static ForgeTypeId Millimeters => U("millimeters");
        public static ForgeTypeId Watts => U("watts");
        public static ForgeTypeId Volts => U("volts");
    }

    public static class UnitUtils
    {
        /// <summary>Internal units are feet (lengths) and kg ft^2/s^3 (power); other units pass through.</summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            var factors = new Dictionary<ForgeTypeId, double>
            {
                [UnitTypeId.Feet] = 1, [UnitTypeId.Inches] = 12, [UnitTypeId.FractionalInches] = 12, [UnitTypeId.Meters] = 0.3048,
                [UnitTypeId.Centimeters] = 30.48, [UnitTypeId.Millimeters] = 304.8, [UnitTypeId.Watts] = 0.09290304, [UnitTypeId.Volts] = 0.09290304,
            };
            // A null unit or one missing from this table returns the value unchanged here, whereas
            // Revit converts every measurable unit it defines and throws for null or for a unit it
            // cannot convert to.
            return unitTypeId != null && factors.TryGetValue(unitTypeId, out double f) ? value * f : value;
        }
    }

    // The code casts its own numbers to these enums; only the members it names are declared, with
    // values of the stand-in's own that none of the code's numbers use.
    public enum BuiltInParameter
    {
        ELEM_PARTITION_PARAM = -9000001, ELEM_CATEGORY_PARAM = -9000002,
        HOST_AREA_COMPUTED = -9000003, HOST_VOLUME_COMPUTED = -9000004,
    }
    public enum BuiltInCategory { OST_Planting = -9100001, OST_Entourage = -9100002 }
    public enum BuiltInParameterGroup { }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum ParameterType { Invalid, Text }
    public enum ViewFamily { Invalid, ThreeDimensional }
    public enum ViewType { Undefined, FloorPlan, ThreeD }

    public class ElementSet { }

    public class Element
    {
        internal readonly List<Parameter> Params = new List<Parameter>();
        internal readonly List<Face> Faces = new List<Face>();
        internal readonly List<(ElementId type, Transform transform)> Placements = new List<(ElementId, Transform)>();
        internal Newtonsoft.Json.Linq.JToken Json;
        internal WorksetId Workset = new WorksetId(0);
        internal ElementId TypeId = ElementId.InvalidElementId;
        internal BoundingBoxXYZ Box;

        public ElementId Id { get; internal set; }
        public string Name { get; set; }
        public Document Document { get; internal set; }
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        public ElementId GetTypeId() => TypeId;
        public ParameterSet Parameters => new ParameterSet(Params);
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            (int)parameterId == -1 ? null : Params.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);
        public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>Own faces plus placed type faces, in the element's document coordinates.</summary>
        internal IEnumerable<Face> ModelFaces()
        {
            foreach (var f in Faces) yield return f;
            foreach (var (type, t) in Placements)
                foreach (var f in Document.GetElement(type)?.Faces ?? new List<Face>()) yield return f.Transformed(t);
        }

        /// <summary>
        /// The options are ignored and placed family geometry comes back flattened into one solid
        /// in model coordinates, whereas Revit honours the detail level and hands family instance
        /// geometry out as GeometryInstance objects.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement(ModelFaces().ToList());

        /// <summary>
        /// The view argument is ignored: the result is the stored box or the box around all model
        /// faces, so view-specific visibility and cropping play no part as they do in Revit.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) =>
            Box ?? Outline.Around(ModelFaces().SelectMany(f => f.Mesh.GetPoints()))?.ToBox();
    }

    public class ElementType : Element
    {
        public string FamilyName { get; internal set; }
    }

    public class FamilySymbol : ElementType { }

    /// <summary>An element placing one or more family types' geometry, each with a transform.</summary>
    public class FamilyInstance : Element
    {
        public Transform GetTransform() => new Transform(Placements[0].transform);
    }

    public class RevitLinkInstance : Element
    {
        internal Document Linked;
        internal Transform LinkTransform;
        public Transform GetTotalTransform() => new Transform(LinkTransform);
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var pts = new List<XYZ>();
            foreach (var e in Linked.ModelElements())
            {
                var b = e.get_BoundingBox(null);
                if (b != null) { pts.Add(LinkTransform.OfPoint(b.Min)); pts.Add(LinkTransform.OfPoint(b.Max)); }
            }
            return Outline.Around(pts)?.ToBox();
        }
    }

    public class RevitLinkType : ElementType
    {
        internal Document Linked;
    }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
    }

    public class Material : Element
    {
        internal Asset Appearance;
        public Color Color { get; internal set; } = Color.Invalid;
        public int Transparency { get; internal set; }
        public bool UseRenderAppearanceForShading { get; internal set; }
    }

    public class SpatialElement : Element
    {
        public string Number { get; internal set; }
        public double Area { get; internal set; }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class View : Element
    {
        internal HashSet<int> HiddenCategories = new HashSet<int>(), HiddenElements = new HashSet<int>();
        public ViewType ViewType { get; internal set; }
        public bool CanBePrinted { get; internal set; } = true;
        public bool IsTemplate { get; internal set; }
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
    }

    public class View3D : View
    {
        internal BoundingBoxXYZ SectionBox;
        internal CameraInfo Camera;
        public bool IsSectionBoxActive => SectionBox != null;
        public BoundingBoxXYZ GetSectionBox()
        {
            var b = SectionBox ?? new BoundingBoxXYZ { Min = new XYZ(-1e6, -1e6, -1e6), Max = new XYZ(1e6, 1e6, 1e6) };
            return new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = new Transform(b.Transform) };
        }

        /// <summary>Adds an orthographic 3D view looking down at the model from the south-east.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var look = new XYZ(-1, 1, -1).Normalize();
            var box = Outline.Around(document.ModelElements().Select(e => e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => new[] { b.Min, b.Max }))
                      ?? new Outline(XYZ.Zero, XYZ.Zero);
            var center = (box.MinimumPoint + box.MaximumPoint) * 0.5;
            double size = Math.Max((box.MaximumPoint - box.MinimumPoint).GetLength(), 10);
            var view = new View3D
            {
                Name = "{3D}", ViewType = ViewType.ThreeD, Origin = center - look * size, ViewDirection = look * -1,
                TypeId = viewFamilyTypeId, Camera = new CameraInfo(false, size, size, 0, 2 * size),
            };
            document.Add(view);
            return view;
        }
    }

    public class Category
    {
        internal bool AllowsVisibility = true;
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
        public bool get_AllowsVisibilityControl(View view) => AllowsVisibility;
        public bool get_Visible(View view) => !view.HiddenCategories.Contains(Id.IntegerValue);
    }

    public class Categories
    {
        internal readonly Dictionary<int, Category> Items = new Dictionary<int, Category>();
        public Category get_Item(string name) => Items.Values.FirstOrDefault(c => c.Name == name);
    }

    public class Settings
    {
        internal Settings(Categories c) { Categories = c; }
        public Categories Categories { get; }
    }

    public class CategorySet : IEnumerable<Category>
    {
        readonly List<Category> items = new List<Category>();
        public int Size => items.Count;
        public bool Insert(Category category)
        {
            if (category == null || items.Contains(category)) return false;
            items.Add(category); return true;
        }
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public abstract class Definition
    {
        internal ForgeTypeId Spec = new ForgeTypeId();
        public string Name { get; internal set; }
        public ForgeTypeId GetSpecTypeId() => Spec;
    }

    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; internal set; }
    }

    public class Parameter
    {
        internal object Value;
        internal string ValueString;
        internal ForgeTypeId Unit = new ForgeTypeId();
        internal Element Owner;
        public Definition Definition { get; internal set; }
        public StorageType StorageType { get; internal set; }
        public bool HasValue => Value != null;
        public double AsDouble() => Value is double d ? d : 0;
        public int AsInteger() => Value is int i ? i : 0;
        public string AsString() => Value as string;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
        public ForgeTypeId GetUnitTypeId() => Unit;
        /// <summary>The declared display string, else the value as text (an id shows its element's or
        /// category's name, or "" for neither).</summary>
        public string AsValueString()
        {
            if (ValueString != null || Value == null) return ValueString;
            // Doubles print as the raw internal value with up to two decimals and no unit symbol,
            // so 3.048 feet shows as "3.05", whereas Revit formats them with the document's unit
            // settings.
            if (!(Value is ElementId id)) return Value is double d ? d.ToString("0.##") : Value.ToString();
            var doc = Owner.Document;
            return doc.GetElement(id)?.Name ?? (doc.Categories.Items.TryGetValue(id.IntegerValue, out var c) ? c.Name : "");
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> items;
        internal ParameterSet(List<Parameter> p) { items = p.ToList(); }
        public int Size => items.Count;
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Workset
    {
        internal bool? Visible = true;
        public WorksetId Id { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>Throws when the document declares its visibility as unknown (null).</summary>
        public bool IsVisibleByDefault => Visible ?? throw new InvalidOperationException("The workset's visibility is not available.");
    }

    public class WorksetTable
    {
        readonly Document doc;
        internal WorksetTable(Document d) { doc = d; }
        public Workset GetWorkset(WorksetId id) => doc.Worksets.TryGetValue(id.IntegerValue, out var w) ? w : null;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType { Unknown, Boolean, Enumeration, Integer, Double1, Double4, String, Distance, Asset }

    public class AssetProperty
    {
        internal readonly List<AssetProperty> Connected = new List<AssetProperty>();
        public string Name { get; internal set; }
        public AssetPropertyType Type { get; internal set; }
        public IList<AssetProperty> GetAllConnectedProperties() => Connected.ToList();
    }

    public class AssetProperties : AssetProperty
    {
        internal readonly List<AssetProperty> Properties = new List<AssetProperty>();
        public AssetProperty FindByName(string name) => Properties.FirstOrDefault(p => p.Name == name);
    }

    public class Asset : AssetProperties { }
    public class AssetPropertyBoolean : AssetProperty { public bool Value { get; internal set; } }
    public class AssetPropertyDouble : AssetProperty { public double Value { get; internal set; } }
    public class AssetPropertyDistance : AssetPropertyDouble
    {
        internal ForgeTypeId Unit = UnitTypeId.Feet;
        public ForgeTypeId GetUnitTypeId() => Unit;
    }
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        internal List<double> Values = new List<double>();
        public IList<double> GetValueAsDoubles() => Values.ToList();
    }
    public class AssetPropertyEnum : AssetProperty { public int Value { get; internal set; } }
    public class AssetPropertyInteger : AssetProperty { public int Value { get; internal set; } }
    public class AssetPropertyString : AssetProperty { public string Value { get; internal set; } }
}
