// Part of the Revit stand-in (see README.md): stands in for Revit's custom export
// (Autodesk.Revit.DB.CustomExporter and IModelExportContext with its render nodes), walking a
// document's 3D views the way Revit does.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// CustomExporter walks chosen 3D views and feeds each shown element's faces, placed types and
    /// linked documents to an IModelExportContext as material and polymesh calls; the node classes
    /// only wrap what that walk already holds.
    /// </summary>
    public enum RenderNodeAction { Proceed, Skip }

    public interface IModelExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
        RenderNodeAction OnCurve(CurveNode node);
        void OnLineSegment(LineSegment segment);
        RenderNodeAction OnPoint(PointNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    public class CameraInfo
    {
        internal CameraInfo(bool perspective, double vertical, double target, double near, double far)
        {
            IsPespective = perspective; VerticalExtent = vertical;
            TargetDistance = target; NearDistance = near; FarDistance = far;
        }
        public bool IsPespective { get; }
        public double VerticalExtent { get; }
        public double TargetDistance { get; }
        public double NearDistance { get; }
        public double FarDistance { get; }
    }

    public class ViewNode
    {
        readonly CameraInfo camera;
        internal ViewNode(View3D v) { ViewId = v.Id; camera = v.Camera; }
        public ElementId ViewId { get; }
        public int LevelOfDetail { get; set; } = 8;
        public CameraInfo GetCameraInfo() => camera;
    }

    public class InstanceNode
    {
        readonly ElementId symbol; readonly Transform transform;
        internal InstanceNode(ElementId s, Transform t) { symbol = s; transform = t; }
        public ElementId GetSymbolId() => symbol;
        public Transform GetTransform() => new Transform(transform);
    }

    public class LinkNode
    {
        readonly RevitLinkInstance link;
        internal LinkNode(RevitLinkInstance l) { link = l; }
        public ElementId GetSymbolId() => link.GetTypeId();
        public Transform GetTransform() => link.GetTotalTransform();
        public Document GetDocument() => link.Linked;
    }

    public class FaceNode
    {
        readonly Face face;
        internal FaceNode(Face f) { face = f; }
        public Face GetFace() => face;
    }

    /// <summary>A face's material: its id (invalid for none), the material's colour and transparency
    /// (0..1), or the face's own colour when it has no material; and the appearance asset.</summary>
    public class MaterialNode
    {
        readonly Material material;
        internal MaterialNode(Document doc, Face f)
        {
            material = doc.GetElement(f.MaterialElementId) as Material;
            MaterialId = material?.Id ?? ElementId.InvalidElementId;
            Color = material?.Color ?? f.Color;
            Transparency = (material?.Transparency ?? 0) / 100.0;
        }
        public ElementId MaterialId { get; }
        public Color Color { get; }
        public double Transparency { get; }
        /// <summary>
        /// Always false here, and GetAppearanceOverride always gives null, so an appearance
        /// override that Revit would report never reaches the context.
        /// </summary>
        public bool HasOverriddenAppearance => false;
        public Asset GetAppearance() => material?.Appearance ?? new Asset { Name = "GenericSchema", Type = AssetPropertyType.Asset };
        public Asset GetAppearanceOverride() => null;
    }

    /// <summary>
    /// These are empty and the walk never creates them, so OnCurve, OnLight, OnRPC, OnText and the
    /// other non-mesh callbacks are never called, unlike Revit, which sends lights and RPC content
    /// to them.
    /// </summary>
    public class CurveNode { }
    public class LightNode { }
    public class LineSegment { }
    public class PointNode { }
    public class PolylineNode { }
    public class PolylineSegments { }
    public class RPCNode { }
    public class TextNode { }

    /// <summary>Walks views like Revit: Start; per view OnViewBegin .. OnViewEnd; per shown element
    /// OnElementBegin .. OnElementEnd with its faces, its placed family types (OnInstanceBegin/End,
    /// faces in the type's coordinates) or its linked document (OnLinkBegin/End, elements in the
    /// link's coordinates); per face OnMaterial, [OnFaceBegin,] OnPolymesh, [OnFaceEnd]; Finish.
    /// An End call follows every Begin; Skip leaves out what is inside. Elements outside an active
    /// section box are not shown. Exceptions from the context propagate.</summary>
    public class CustomExporter
    {
        readonly Document doc;
        readonly IModelExportContext ctx;
        bool canceled;

        public CustomExporter(Document document, IModelExportContext context) { doc = document; ctx = context; }
        public bool IncludeGeometricObjects { get; set; }
        /// <summary>
        /// Only stored: the walk never reads it, so any exception from the context ends the export,
        /// whereas Revit with this set to false goes on past errors.
        /// </summary>
        public bool ShouldStopOnError { get; set; } = true;

        public void Export(View3D view) => Export(new List<ElementId> { view.Id });

        public void Export(IList<ElementId> viewIds)
        {
            var views = viewIds.Select(id => doc.GetElement(id) as View3D ?? throw new ArgumentException("Not a 3D view: " + id)).ToList();
            if (!ctx.Start()) return;
            canceled = false;
            foreach (var view in views)
            {
                if (canceled) break;
                if (ctx.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
                {
                    var box = view.IsSectionBoxActive ? view.GetSectionBox().World() : null;
                    foreach (var e in new FilteredElementCollector(doc, view.Id)) Element(doc, e, box, Transform.Identity);
                }
                ctx.OnViewEnd(view.Id);
            }
            ctx.Finish();
        }

        /// <summary>toModel takes the element's document coordinates to the host model's.</summary>
        void Element(Document d, Element e, Outline box, Transform toModel)
        {
            if (canceled || (canceled = ctx.IsCanceled())) return;
            if (box != null)
            {
                var b = e.get_BoundingBox(null);
                var world = b == null ? null : new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = toModel }.World();
                if (world == null || !world.Intersects(box, 1e-9)) return;
            }
            if (ctx.OnElementBegin(e.Id) == RenderNodeAction.Proceed)
            {
                if (e is RevitLinkInstance link)
                {
                    var node = new LinkNode(link);
                    if (ctx.OnLinkBegin(node) == RenderNodeAction.Proceed)
                        foreach (var le in link.Linked.ModelElements().ToList()) Element(link.Linked, le, box, toModel.Multiply(link.LinkTransform));
                    ctx.OnLinkEnd(node);
                }
                foreach (var f in e.Faces) Face(d, f);
                foreach (var (type, t) in e.Placements)
                {
                    var node = new InstanceNode(type, t);
                    if (ctx.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                        foreach (var f in d.GetElement(type)?.Faces ?? new List<Face>()) Face(d, f);
                    ctx.OnInstanceEnd(node);
                }
            }
            ctx.OnElementEnd(e.Id);
        }

        void Face(Document d, Face f)
        {
            ctx.OnMaterial(new MaterialNode(d, f));
            if (!IncludeGeometricObjects) { ctx.OnPolymesh(f.Mesh); return; }
            var node = new FaceNode(f);
            if (ctx.OnFaceBegin(node) == RenderNodeAction.Proceed) ctx.OnPolymesh(f.Mesh);
            ctx.OnFaceEnd(node);
        }
    }
}
