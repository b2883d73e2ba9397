/*
 * Collects model geometry from the Revit custom export traversal into a tree of MyInstance
 * objects, then writes it through an mx exporter along with BIM data. Each begin callback for a
 * view, element, symbol instance or link pushes onto shared stacks for documents, link element
 * ids, transforms and instances, and the matching end callback pops them. The top instance
 * receives the meshes, and each instance's meshes are merged by vertex format and material and
 * written as soon as that instance ends. Repeated elements, symbols and links are looked up in
 * m_instances and reused rather than re-collected. Start must open the exporter before any meshes
 * are written, and Finish turns the tree into scene nodes, writes the auxiliary files and closes
 * the exporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

using System.Runtime.InteropServices;
using System.Windows.Forms;

using System.IO;

using BRINOFEN;


namespace ExporterModelo
{
    /// <summary>
    /// The begin and end handlers must stay paired, because every Current* property reads the top
    /// of a stack that those handlers push and pop.
    /// </summary>
    public class ExportContext : IModelExportContext
    {
        /// <summary>
        /// Elements whose category id equals this value get two-sided meshes in needTwoSided, as
        /// planting and entourage elements do.
        /// </summary>
        private const int TwoSidedMassCategoryId = -2003403;

        /// <summary>
        /// Returns the host document until OnLinkBegin pushes a linked one, and the host again
        /// after OnLinkEnd pops it.
        /// </summary>
        private Document CurrentDocument
        {
            get { return m_documentStack.Peek().document; }
        }

        /// <summary>
        /// Starts as 0 from the constructor; an element that has the partition parameter pushes its
        /// own id here while its contents are traversed. The value is the high part of every
        /// composite instance key.
        /// </summary>
        private int CurrentLinkElementId
        {
            get { return m_linkElementIds.Peek(); }
        }

        private Document MainDocument
        {
            get { return m_document; }
        }

        /// <summary>
        /// The id of the link symbol that pushed the current document, or 0 for the host document.
        /// </summary>
        private int CurrentLinkId { get { return m_documentStack.Peek().linkId; } }

        /// <summary>
        /// Holds the ids of elements caught by the active section box; null means no section
        /// filtering. A member element is neither looked up in nor stored to the instance cache.
        /// </summary>
        private HashSet<ElementId> CurrentSectionedElements
        {
            get { return m_documentStack.Peek().sectionedElements; }
        }

        /// <summary>
        /// Holds one skip flag per partition-parameter element that is open in this document, so
        /// nested hosts restore their own flag.
        /// </summary>
        private Stack<bool> CurrentLinkElementsSkipped
        {
            get { return m_documentStack.Peek().linkElementsSkipped; }
        }

        /// <summary>
        /// Set in Finish to the summed byte length of the host and linked files; a file that no
        /// longer exists adds 0.
        /// </summary>
        public long FileSize { get; set; }

        private Transform CurrentTransform
        {
            get { return m_transformStack.Peek(); }
        }

        private MyInstance CurrentInstance
        {
            get { return m_instanceStack.Peek(); }
        }

        /// <summary>
        /// One entry per document on m_documentStack, holding the per-document state that links and
        /// views need.
        /// </summary>
        private class DocumentData
        {
            public Document document;
            public HashSet<ElementId> sectionedElements;
            public int linkId;
            public Stack<bool> linkElementsSkipped;

            public DocumentData(Document doc, HashSet<ElementId> elements, int link)
            {
                document = doc;
                sectionedElements = elements;
                linkId = link;
                linkElementsSkipped = new Stack<bool>();
            }
        }
        /// <summary>
        /// Set to -1 while converting, 4 when Finish finds an empty scene and 0 after a successful
        /// close.
        /// </summary>
        public int Status { get; set; }
        public string Message { get; set; }

        private View3D m_currentView;

        public mxIExporter Exporter()
        {
            return m_exporter;
        }

        private Document m_document;
         
        private Stack<DocumentData> m_documentStack;

        private Stack<int> m_linkElementIds;
        /// <summary>
        /// The set means a linked file reached through several links is counted only once in
        /// FileSize.
        /// </summary>
        private HashSet<string> m_files;

        /// <summary>
        /// For MX3 output this is the catalog as passed; otherwise the constructor reduces it to
        /// its directory. Finish places the auxiliary XML and JSON files under this path.
        /// </summary>
        private string m_outputFilepath;
        private ExportOptions m_exportOptions;

        /// <summary>
        /// The view begin handler pushes identity, and each symbol instance pushes its own
        /// transform, not an accumulated one. createNodesInInstance does the accumulation later.
        /// </summary>
        private Stack<Transform> m_transformStack;


        /// <summary>
        /// Cache of finished instances. Elements use count -1, links use -2, and symbol instances
        /// use their node count plus their material ids, so the three kinds never share a key.
        /// </summary>
        Dictionary<InstanceUniqueKey, MyInstance> m_instances;
        /// <summary>
        /// The top entry is the instance that receives meshes and child instances; the root entry
        /// is pushed in the constructor.
        /// </summary>
        Stack<MyInstance> m_instanceStack;

        private MyInstance m_rootInstance;
        static Regex massNamePattern = new Regex(@"Mass \d+");

        /// <summary>
        /// Set for each exported view, and added to every instance that the view touches, so one
        /// instance can record several views.
        /// </summary>
        mxView m_currentMyView;
        mxMaterial m_currentMaterial;
        /// <summary>
        /// Used by ParseMaterial as the fallback material, and always first in the scene's material
        /// list.
        /// </summary>
        mxMaterial m_defaultMaterial;
        mxMaterial m_defaultLineMaterial;
        /// <summary>
        /// Computed at each element begin and reset at element end; passed to ParseMesh for every
        /// polymesh of that element.
        /// </summary>
        bool m_currentTwoSided;



        mxScene m_scene;
        Options m_options;

        /// <summary>
        /// True when the element begin handler reused a cached instance. The end handler then
        /// returns before BIM parsing, merging and caching, because the cached copy already holds
        /// that data.
        /// </summary>
        bool m_isElementSkipped;

        /// <summary>
        /// Set by each link begin; the link end handler caches the link instance only when it is
        /// false.
        /// </summary>
        bool m_isLinkSkipped;

        List<string> m_externalFiles;
        List<ElementId> m_exportViews;
        mxIExporter m_exporter;

        /// <summary>
        /// Set at each element begin when the element is sectioned; symbol instances under it are
        /// then neither looked up nor stored.
        /// </summary>
        bool m_disableInstancing;
        ElementId m_defaultViewId;

        /// <summary>
        /// Keyed by link element id, an underscore and the file name after the last backslash; the
        /// host document with link element id 0 gets "0_" followed by its file name.
        /// </summary>
        Dictionary<string, mxDocument> m_bimDoc;

        /// <summary>
        /// Only the host document is on the stack at this point, so the BIM key built below uses
        /// link element id 0.
        /// </summary>
        public ExportContext(Document doc, ExportOptions options, IList<ElementId> views, ElementId defaultView, string catalog, bool zipResults = true)
        {
            Status = -1;
            Message = "Converting";
            m_transformStack = new Stack<Transform>();
            m_documentStack = new Stack<DocumentData>();
            // Pushing the host first with no sectioned set and link id 0 lets the Current*
            // properties work before any view begins.
            m_documentStack.Push(new DocumentData(doc, null,0));
            m_linkElementIds = new Stack<int>();
            m_linkElementIds.Push(0);

            m_document = doc;            


            m_files = new HashSet<string>();
            m_files.Add(m_document.PathName);
              

            m_outputFilepath = catalog;
            m_exportOptions = options;
            m_defaultViewId = defaultView;
            m_defaultMaterial = null;
            m_currentMaterial = null;

            m_scene = new mxScene();

            m_scene.needExportTextures = options.ExportTextures;

            // These options are used only when the element end handler reads entourage and
            // planting geometry for edge lines.
            m_options = new Options();
            m_options.ComputeReferences = true;
            m_options.DetailLevel = ViewDetailLevel.Fine;
            
            

            // The default material is added to the scene first so that ParseMaterial can fall back
            // to it.
            m_defaultMaterial = new mxMaterial();

            m_scene.materials.Add(m_defaultMaterial);

            m_defaultLineMaterial = new mxMaterial();
            // Sets all three diffuse channels to 0, so face edges and RPC outlines render black.
            m_defaultLineMaterial.diffuse[0] = m_defaultLineMaterial.diffuse[1] = m_defaultLineMaterial.diffuse[2] = 0.0;
            m_defaultLineMaterial.name = "defaultLineMaterial";

            m_scene.materials.Add(m_defaultLineMaterial);

            m_instances = new Dictionary<InstanceUniqueKey, MyInstance>();
            m_instanceStack = new Stack<MyInstance>();

            // The root has id -1 and an identity transform. Top-level elements become its
            // children, and Finish walks the tree from here.
            m_rootInstance = new MyInstance(-1, null, Transform.Identity, MyInstance.ROOT);
            m_instanceStack.Push(m_rootInstance);

            // MX3 output keeps the catalog path; the other exporter takes a zip flag, and its
            // output path is reduced to a directory so the auxiliary files sit beside the result.
            if (options.ExportMX3)
            {
                m_exporter = new mxMX3Exporter(m_scene, m_outputFilepath, doc.PathName, false);
            }
            else
            {
                m_exporter = new mxM3DExporter(m_scene, m_outputFilepath, doc.PathName, false, zipResults);
                m_outputFilepath = System.IO.Path.GetDirectoryName(m_outputFilepath);
            }

            m_externalFiles = new List<string>();

            m_exportViews = new List<ElementId>();
            m_exportViews.AddRange(views);

            m_disableInstancing = false;

            m_bimDoc = new Dictionary<string, mxDocument>();

            // The key for the host document gets its levels and rooms now; linked documents get
            // theirs in the link begin handler.
            var key = CurrentLinkElementId + "_" + CurrentDocument.PathName.Substring(CurrentDocument.PathName.LastIndexOf("\\") + 1);


            m_bimDoc.Add(key, new mxDocument(key));
            m_bimDoc[key].addLevels(CurrentDocument);            
            m_bimDoc[key].addRooms(CurrentDocument);

            m_bimDoc[key].setEntranceFile();
        }

        

        /// <summary>
        /// A material element is resolved only for a valid, positive id; otherwise mat stays null
        /// and ParseMaterial receives null.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            Material mat = null;
            if (node.MaterialId.IntegerValue != ElementId.InvalidElementId.IntegerValue && node.MaterialId.IntegerValue > 0)
            {
                 mat = CurrentDocument.GetElement(node.MaterialId) as Material;
            }
            // The material is parsed again only when the id changes, so consecutive polymeshes
            // that share a material reuse one object. The reset at element end forces a new parse
            // for the next element.
            if (m_currentMaterial == null || node.MaterialId.IntegerValue != m_currentMaterial.id)
            {
                m_currentMaterial = ParseMaterial.get(node, mat, m_defaultMaterial, m_scene, 
                System.IO.Path.GetDirectoryName(CurrentDocument.PathName), m_exportOptions.UseRenderAppearance);
            }
            
          
        }

        /// <summary>
        /// The mesh is paired with whatever material OnMaterial last set, and ParseMesh reads the
        /// element's two-sided flag; a null result is dropped.
        /// </summary>
        public void OnPolymesh(PolymeshTopology node)
        {
            mxMesh mesh = ParseMesh.get(node, m_currentMaterial, m_currentTwoSided, m_scene);
            if (mesh != null)
            {
                CurrentInstance.nodes.Add(Tuple.Create(m_currentMaterial, mesh));
            }
        }

        /// <summary>
        /// When lines are exported, each edge is tessellated and every consecutive point pair
        /// becomes one segment; for example, an edge of 3 points adds the pairs (p0, p1) and (p1,
        /// p2), which is 4 vertices. The method returns Proceed, so the face's polymesh still
        /// arrives.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            if (m_exportOptions.ExportLines)
            {
                Face face = node.GetFace();

                List<XYZ> edgeVertices = new List<XYZ>();
                foreach (EdgeArray edges in face.EdgeLoops)
                {
                    foreach (Edge edge in edges)
                    {
                        var points = edge.Tessellate();
                        // An edge that tessellates to fewer than two points adds no segment.
                        if (points.Count >= 2)
                        {
                            for (int j = 0; j < points.Count - 1; ++j)
                            {
                                edgeVertices.Add(points[j]);
                                edgeVertices.Add(points[j + 1]);
                            }
                        }

                    }
                }

                mxMesh mesh = EdgeMesh(edgeVertices, m_scene);

                CurrentInstance.nodes.Add(Tuple.Create(m_defaultLineMaterial, mesh));
            }
            return RenderNodeAction.Proceed;

        }

        /// <summary>One line mesh of two-point segments, positions only, indices 0 to n-1.</summary>
        internal static mxMesh EdgeMesh(List<XYZ> edgeVertices, mxScene scene)
        {
            // The vertex format is looked up through the scene, so all edge meshes with these
            // arguments share one format.
            mxMesh mesh = new mxMesh();
            mesh.vertexFormat = scene.findVertexFormat(1, false, false, false);

            // Each point is stored once and indexed once, so vertex and index counts match; 4
            // points give 12 floats and the indices 0, 1, 2, 3.
            mesh.numVertices = (uint)edgeVertices.Count;
            mesh.numIndices = (uint)edgeVertices.Count;

            mesh.vertices = new float[mesh.numVertices * 3];
            mesh.indices = new uint[mesh.numIndices];

            for (int j = 0; j < edgeVertices.Count; j += 2)
            {
                XYZ v1 = edgeVertices[j];
                XYZ v2 = edgeVertices[j + 1];

                // Segment k fills floats 6k to 6k+5, the X, Y and Z of its two ends, which equals
                // copying the points in order.
                int segment = j / 2;

                mesh.vertices[segment * 6] = (float)v1.X;
                mesh.vertices[segment * 6 + 1] = (float)v1.Y;
                mesh.vertices[segment * 6 + 2] = (float)v1.Z;

                mesh.vertices[segment * 6 + 3] = (float)v2.X;
                mesh.vertices[segment * 6 + 4] = (float)v2.Y;
                mesh.vertices[segment * 6 + 5] = (float)v2.Z;

            }
            for (int j = 0; j < edgeVertices.Count; ++j)
            {
                mesh.indices[j] = (uint)j;
            }
            return mesh;
        }

        public void OnFaceEnd(FaceNode node)
        {

        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            return MyOnInstanceBegin(node);
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            MyOnInstanceEnd(node);
        }

        /// <summary>
        /// The instance key puts the link element id above the symbol id; for example, symbol 123
        /// under link element 7 gives 7000123, and under the host gives 123. The new instance
        /// inherits its parent's layer.
        /// </summary>
        RenderNodeAction MyOnInstanceBegin(InstanceNode node)
        {
            m_transformStack.Push(node.GetTransform());
            var id = node.GetSymbolId();
            // CurrentTransform is the transform just pushed, so the instance stores only its own
            // placement relative to its parent.
            MyInstance cur = new MyInstance(CurrentLinkElementId * 1000000L + id.IntegerValue, CurrentInstance.layer, CurrentTransform, MyInstance.INSTANCE);
            m_instanceStack.Push(cur);
            return RenderNodeAction.Proceed;
        }


        /// <summary>
        /// An empty instance is dropped by popping both stacks. Otherwise the key combines link id,
        /// symbol key, node count and every node's material id, so the same symbol with other
        /// materials gets a separate entry.
        /// </summary>
        void MyOnInstanceEnd(InstanceNode node)
        {
            var id = node.GetSymbolId();
            if (CurrentInstance.nodes.Count < 1 && CurrentInstance.instances.Count < 1)
            {

                m_instanceStack.Pop();
                m_transformStack.Pop();
                return;
            }


            long instanceId = CurrentLinkElementId;
            instanceId = instanceId * 1000000 + id.IntegerValue; 
            InstanceUniqueKey key = new InstanceUniqueKey(CurrentLinkId, instanceId, CurrentInstance.nodes.Count);
            foreach (var tuple in CurrentInstance.nodes)
            {
                key.AddMaterialId(tuple.Item1.id);
            }

            MyInstance outerInstance = null;
            // On a cache miss, or when instancing is disabled, the collected instance becomes the
            // prototype: it is popped, cached unless disabled, and its meshes are merged and
            // written.
            if (m_disableInstancing || !m_instances.TryGetValue(key, out outerInstance))
            {
                outerInstance = CurrentInstance;
                m_instanceStack.Pop();
                if (!m_disableInstancing)
                {
                    m_instances.Add(key, outerInstance);
                }
                mergeNodesInInstance(outerInstance);
            }
            else
            {
                // On a cache hit, the collected geometry is discarded and the cached prototype is
                // cloned at the current transform. The transform stack is popped only after the
                // clone has read it.
                m_instanceStack.Pop();
                outerInstance = outerInstance.clone(CurrentTransform);
                // The clone's id becomes the raw symbol id, not the composite key.
                outerInstance.id = id.IntegerValue;
                // After the pop, CurrentInstance is the parent, whose layer is the same one the
                // discarded instance had inherited.
                outerInstance.layer = CurrentInstance.layer;
            }
            outerInstance.addView(m_currentMyView, false);

            // CurrentInstance is now the parent, which receives either the new prototype or the
            // clone.
            CurrentInstance.instances.Add(outerInstance);
            m_transformStack.Pop();
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            return MyOnElementBegin(elementId);
        }

        public void OnElementEnd(ElementId elementId)
        {
            MyOnElementEnd(elementId);
        }


        /// <summary>
        /// The two-sided flag is set first, so every polymesh of this element sees it. The cache
        /// key uses count -1 and the element's composite id, for example 5000042 for element 42
        /// under link element 5.
        /// </summary>
        RenderNodeAction MyOnElementBegin(ElementId elementId)
        {

            Element element = CurrentDocument.GetElement(elementId);
            m_currentTwoSided = needTwoSided(element);

            int id = elementId.IntegerValue;
            bool sectioned = false;
            m_disableInstancing = false;
            if (CurrentSectionedElements != null && CurrentSectionedElements.Contains(elementId))
            {
                m_disableInstancing = true;
                sectioned = true;
            }

            MyInstance instance = null;
           
            long key = CurrentLinkElementId;
            key = key * 1000000 + elementId.IntegerValue; 
            // Sectioned elements ignore the cache, because a sectioned element is never stored in
            // it.
            if (sectioned || !m_instances.TryGetValue(new InstanceUniqueKey(CurrentLinkId, key, -1), out instance))
            {
                instance = null;
            }

            // An element that has this parameter is treated as a link host. Its id is pushed as
            // the current link element id, and its own skip flag (false unless it is reused) is
            // kept so that the matching end handler can restore both after the link's elements.
            Parameter link = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (link != null)
            {

                CurrentLinkElementsSkipped.Push(false);
                m_linkElementIds.Push(id);
                
                if (instance != null)
                {
                   
                    // Clearing the flag on a cached link host lets the reuse branch below take it.
                    instance.isSectioned = false;
                   
                }
            }

            // A reused instance is pushed but not added to the parent again, because it is already
            // in the tree from an earlier view; only the current view is recorded on it. Link
            // hosts return Proceed so their contents are still traversed, while other elements
            // return Skip.
            if ((instance!=null)  && (!instance.isSectioned))
            {
                m_isElementSkipped = true;
                m_instanceStack.Push(instance);
                instance.addView(m_currentMyView, link == null);
                // For a link host, the kept skip flag is replaced with true, so the end handler
                // treats the host as reused.
                if (link != null)
                {
                    CurrentLinkElementsSkipped.Pop();
                    CurrentLinkElementsSkipped.Push(m_isElementSkipped);
                }
               
                if (link != null)
                    return RenderNodeAction.Proceed;
                else
                    return RenderNodeAction.Skip;
            }

            mxLayer layer = null;

            // Elements inside a linked document inherit the link's layer; only host elements get
            // workset layers.
            if (m_documentStack.Count > 1)
            {
                layer = CurrentInstance.layer;
            }
            else
            {  
                WorksetId worksetId = CurrentDocument.GetWorksetId(elementId);

                if (worksetId != WorksetId.InvalidWorksetId)
                {
                    // Each workset gets at most one layer, because a layer is created only after
                    // this lookup finds none; SingleOrDefault would throw if two shared an id.
                    var l = Enumerable.SingleOrDefault(Enumerable.Cast<mxLayer>(m_scene.layers), existing => existing.id == worksetId.IntegerValue);

                    if (l == null)
                    {
                        l = new mxLayer();
                        l.id = worksetId.IntegerValue;
                        Workset info = CurrentDocument.GetWorksetTable().GetWorkset(worksetId);
                        try
                        {
                            // If reading the default visibility throws, the layer is made visible.
                            l.visible = info.IsVisibleByDefault;
                        }
                        catch (Exception)
                        {
                            l.visible = true;
                        }
                        // Backslashes become underscores and double quotes become spaces; for
                        // example, A\B"C becomes A_B C.
                        l.name = info.Name.Replace('\\', '_').Replace('"', ' ');
                        m_scene.layers.Add(l);
                    }
                    layer = l;
                }
                else
                {
                    // An element without a valid workset uses its parent instance's layer.
                    layer = CurrentInstance.layer;
                }

            }


            key = CurrentLinkElementId;
            key = key * 1000000 + elementId.IntegerValue;
            instance = new MyInstance(key, layer, CurrentTransform, MyInstance.ELEMENT);
            instance.isSectioned = sectioned;
            instance.addView(m_currentMyView, false);
          
            // The new instance is appended to the parent now; the end handler removes this last
            // entry again if the element produced nothing.
            if (m_instanceStack.Count > 0) CurrentInstance.instances.Add(instance);
            m_instanceStack.Push(instance);
            m_isElementSkipped = false;
            return RenderNodeAction.Proceed;
        }


        /// <summary>
        /// Material and two-sided state are reset, so the next element starts with a fresh material
        /// lookup.
        /// </summary>
        void MyOnElementEnd(ElementId elementId)
        {
            

            m_currentMaterial = null;
            m_currentTwoSided = false;

            Element element = CurrentDocument.GetElement(elementId);

            Parameter link = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            // For a link host, this pops the link element id and restores the skip flag that the
            // begin handler kept, which is true if the host was reused.
            if (link != null)
            {
                m_linkElementIds.Pop();
                m_isElementSkipped = CurrentLinkElementsSkipped.Pop();
            }

            MyInstance instance = CurrentInstance;
            m_instanceStack.Pop();
            // A sectioned child marks its parent as sectioned, which keeps the parent out of the
            // cache.
            CurrentInstance.isSectioned |= instance.isSectioned;

            // An empty element is removed from the parent's list by dropping the last entry, which
            // is the one the begin handler appended.
            if (instance.nodes.Count == 0 && instance.instances.Count == 0)
            {
                if (m_instanceStack.Count > 0)
                {
                    CurrentInstance.instances.RemoveAt(CurrentInstance.instances.Count - 1);
                }
            
            }
            else
            {
                if (m_isElementSkipped) return;
                element = CurrentDocument.GetElement(elementId);

                if (m_exportOptions.ExportLines) 
                { 

                    Parameter categoryParameter = element.get_Parameter(BuiltInParameter.ELEM_CATEGORY_PARAM);
                    if (categoryParameter != null)
                    {
                        int category = categoryParameter.AsElementId().IntegerValue;
                        // Entourage and planting elements also get outline lines from their
                        // geometry, drawn with the black line material.
                        if (category == (int)BuiltInCategory.OST_Entourage ||
                            category == (int)BuiltInCategory.OST_Planting)
                        {

                            mxMesh curve = ParseRPCEdge.get(element.get_Geometry(m_options), m_scene);
                            if (curve != null)
                            {
                                instance.nodes.Add(Tuple.Create(m_defaultLineMaterial, curve));

                            }
                        }
                    }

                }

                    // BIM data is parsed before the merge and stored on the instance; Finish later
                    // writes it to bim.json.
                    instance.bimInfo = ParseBim.get(element, CurrentDocument, CurrentLinkElementId, m_bimDoc);
                mergeNodesInInstance(instance);


                // Sectioned instances are not cached, so a later view collects them again instead
                // of reusing this one.
                if (!instance.isSectioned)
                {
                    long key = CurrentLinkElementId;
                    key = key * 1000000 + elementId.IntegerValue;
                    m_instances.Add(new InstanceUniqueKey(CurrentLinkId, key, -1), instance);
                }
            }
        }


        /// <summary>
        /// Concatenates meshes that all use the first mesh's format, with stride / 4 giving floats
        /// per vertex. The callers supply totals that match the sums. Each mesh's indices are
        /// shifted by the vertices that come before it; for meshes of 4 and 3 vertices, the second
        /// mesh's index 0 becomes 4.
        /// </summary>
        mxMesh mergeMeshesIntoOne(IList<mxMesh> meshes, uint numVertices, uint numIndices)
        {
            uint stride = meshes[0].vertexFormat.stride / 4;

            mxMesh result = new mxMesh();

            result.numIndices = numIndices;
            result.numVertices = numVertices;

            result.indices = new uint[numIndices];
            result.vertices = new float[numVertices * stride];

            result.vertexFormat = meshes[0].vertexFormat;

            uint indexCounter = 0;
            uint vertexCounter = 0;

            uint indexOffset = 0;
            for (int i = 0; i < meshes.Count; ++i)
            {
                for (int j = 0; j < meshes[i].numIndices; ++j)
                {
                    result.indices[indexCounter] = meshes[i].indices[j] + indexOffset;
                    indexCounter++;
                }

                indexOffset += meshes[i].numVertices;

                uint numComponents = (meshes[i].numVertices) * stride;

                for (int j = 0; j < numComponents; ++j)
                {
                    result.vertices[vertexCounter] = meshes[i].vertices[j];
                    vertexCounter++;
                }
            }
            return result;
        }

        /// <summary>
        /// Splits the list into consecutive groups whose vertex totals fit in a uint, merging each
        /// group of two or more and passing single meshes through unchanged. The list must not be
        /// empty.
        /// </summary>
        List<mxMesh> mergeMeshes(List<mxMesh> meshes)
        {
            int count = meshes.Count;

            int start = 0;

            uint numVertices = meshes[0].numVertices;
            uint numIndices = meshes[0].numIndices;

            List<mxMesh> result = new List<mxMesh>();
            for (int i = 1; i < count; ++i)
            {
                // This test avoids overflowing the running sum. For vertex counts of 3,000,000,000
                // and 2,000,000,000, adding the second would pass the uint maximum, so the first
                // is flushed alone and a new group starts with the second.
                if (UInt32.MaxValue - meshes[i].numVertices < numVertices)
                {
                    if (i - start > 1)
                    {
                        result.Add(mergeMeshesIntoOne(meshes.GetRange(start, i - start), numVertices, numIndices));
                    }
                    else
                    {
                        result.Add(meshes[start]);
                    }
                    numVertices = 0;
                    numIndices = 0;
                    start = i;
                }

                numVertices += meshes[i].numVertices;
                numIndices += meshes[i].numIndices;
            }

            if (count - start > 1)
            {
                result.Add(mergeMeshesIntoOne(meshes.GetRange(start, count - start), numVertices, numIndices));
            }
            else
            {
                result.Add(meshes[start]);
            }

            return result;

        }

        /// <summary>
        /// Sorting by vertex format id, then material id, puts nodes that share both next to each
        /// other. Each run is merged into as few meshes as mergeMeshes allows and tagged with the
        /// run's first material; for example, (fmt1, A), (fmt1, A), (fmt2, A) yield two meshes.
        /// </summary>
        void mergeNodesInInstance(MyInstance instance)
        {



            if (instance.nodes.Count == 0) return;

            List<Tuple<mxMaterial, mxMesh>> sortedNodes = instance.nodes.OrderBy(node => node.Item2.vertexFormat.id).ThenBy(node => node.Item1.id).ToList();

            long materialid = sortedNodes[0].Item1.id;
            int vertexFormatId = sortedNodes[0].Item2.vertexFormat.id;


            int start = 0;

            List<mxMesh> nodesToMerge = new List<mxMesh>();
            nodesToMerge.Add(sortedNodes[0].Item2);

            List<Tuple<mxMaterial, mxMesh>> finalMesh = new List<Tuple<mxMaterial, mxMesh>>();

            int numNodes = sortedNodes.Count;
            for (int i = 1; i < numNodes; ++i)
            {
                if (sortedNodes[i].Item2.vertexFormat.id != vertexFormatId || sortedNodes[i].Item1.id != materialid)
                {
                    if (i - start > 1)
                    {
                        var list = mergeMeshes(nodesToMerge);

                        foreach (mxMesh mesh in list)
                        {
                            finalMesh.Add(Tuple.Create(sortedNodes[start].Item1, mesh));
                        }
                    }
                    else
                    {
                        finalMesh.Add(sortedNodes[start]);
                    }
                    materialid = sortedNodes[i].Item1.id;
                    vertexFormatId = sortedNodes[i].Item2.vertexFormat.id;
                    start = i;
                    // The list is cleared before the node at i is added below, so i starts the new
                    // run.
                    nodesToMerge.Clear();
                }
                nodesToMerge.Add(sortedNodes[i].Item2);
            }

            // The loop closes runs only when a key changes, so the last run is flushed here.
            if (numNodes - start > 1)
            {
                var list = mergeMeshes(nodesToMerge);

                foreach (mxMesh mesh in list)
                {
                    finalMesh.Add(Tuple.Create(sortedNodes[start].Item1, mesh));
                }


            }
            else 
            { 
               
                finalMesh.Add(sortedNodes[start]);
            }

            // The merged meshes replace the raw nodes, are appended to the scene, and are written
            // immediately. firstIndex is the index of the first mesh that this call added.
            instance.nodes.Clear();
            instance.nodes = finalMesh;

            instance.nodes.ForEach(item => m_scene.meshes.Add(item.Item2));
            int firstIndex = m_scene.meshes.Count() - instance.nodes.Count();

            m_exporter.writeMeshes( m_scene.meshes.GetRange(firstIndex, instance.nodes.Count()));

            
        }


        /// <summary>
        /// Walks the tree depth first, multiplying each instance's own transform onto its parent's.
        /// It emits one scene node per material and mesh pair, named by the running node count, so
        /// the first node is "0". Each node is registered on its mesh, in the scene and in its
        /// instance's layer.
        /// </summary>
        void createNodesInInstance(MyInstance instance, Transform parentTransform, int function)
        {
            Transform totalTransform = parentTransform.Multiply(instance.transform);

            float[] matrix = new float[16];
            transform2Matrix4x4(totalTransform, matrix);
            for (int i = 0; i < instance.nodes.Count; ++i)
            {
                var tuple = instance.nodes[i];
                mxNode node = new mxNode();
                node.Name = m_scene.nodes.Count.ToString();
                node.setMaterial(tuple.Item1);
                node.setMesh(tuple.Item2);
                node.setTransform(matrix);
                // HasTransform is false only when the accumulated transform is exactly identity.
                node.HasTransform = !totalTransform.IsIdentity;
                node.Function = function;
                
                node.Mesh.nodes.Add(node);
                node.setViews(instance.views);
                m_scene.nodes.Add(node);

                instance.layer.nodes.Add(node);
            }

            foreach (MyInstance inst in instance.instances)
            {
                // Element children pass their BIM function down to their subtree; Finish starts
                // the walk with LANDSCAPE.
                if (inst.type == MyInstance.ELEMENT)
                {
                    function = inst.bimInfo.function;
                }
                createNodesInInstance(inst, totalTransform, function);
            }
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            return MyOnLinkBegin(node);
        }

        public void OnLinkEnd(LinkNode node)
        {
            MyOnLinkEnd(node);
        }

        /// <summary>
        /// The cache lookup uses the symbol id as the link id with count -2. The end handler stores
        /// the entry under the same key, because CurrentLinkId equals that symbol id while the
        /// link's document is still on the stack.
        /// </summary>
        RenderNodeAction MyOnLinkBegin(LinkNode node)
        {
            var id = node.GetSymbolId();

            MyInstance instance = null;
            long key = CurrentLinkElementId;
            key = key * 1000000 + id.IntegerValue;
            if (!m_instances.TryGetValue(new InstanceUniqueKey(id.IntegerValue, key, -2), out instance))
            {
                instance = null;
            }
            Transform tr = node.GetTransform();
            m_isLinkSkipped = false;
            // A reused link still pushes its document and instance, so the end handler's pops stay
            // balanced, and then skips the link's contents.
            if ((instance != null ) && (!instance.isSectioned))
            {
                m_isLinkSkipped = true;
                m_documentStack.Push(new DocumentData(node.GetDocument(), null, id.IntegerValue));
          
                m_instanceStack.Push(instance);
                instance.addView(m_currentMyView, true);
               
                return RenderNodeAction.Skip;
            }
            key = CurrentLinkElementId;
            key = key * 1000000 + id.IntegerValue;
            instance = new MyInstance(key, CurrentInstance.layer, tr, MyInstance.LINK);

           
            instance.addView(m_currentMyView, false);
            // Every newly traversed link's path goes to the exporter as an external file in
            // Finish.
            m_externalFiles.Add(node.GetDocument().PathName);

            RenderNodeAction renderNodeAction = RenderNodeAction.Proceed;
            HashSet<ElementId> sectionedElements = null;
            if (m_currentView.IsSectionBoxActive)
            {
                // The section box is moved into the link's coordinates by applying the inverse of
                // the link transform. For a link at offset (100, 0, 0), a box corner at x = 110
                // becomes x = 10.
                var inverse = tr.Inverse;
                var sectionBox = m_currentView.GetSectionBox().Transform;

                sectionBox = inverse.Multiply(sectionBox);
                // A translation-only box maps to an axis-aligned outline, and the elements whose
                // bounding boxes meet it are marked sectioned. Otherwise every element and type in
                // the linked document is marked, which disables caching for all of them.
                if (sectionBox.IsTranslation)
                {

                    XYZ min = sectionBox.OfPoint(m_currentView.GetSectionBox().Min);
                    XYZ max = sectionBox.OfPoint(m_currentView.GetSectionBox().Max);

                    Outline outline = new Outline(min, max);
                    FilteredElementCollector collector = new FilteredElementCollector(node.GetDocument());
                    ElementFilter filter = new BoundingBoxIntersectsFilter(outline, false);
                    sectionedElements = new HashSet<ElementId>(collector.WherePasses(filter).ToElements().Select(e => e.Id).ToList());
                }
                else
                {
                    FilteredElementCollector collector = new FilteredElementCollector(node.GetDocument());
                    sectionedElements = new HashSet<ElementId>(collector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true))).ToElements().Select(e => e.Id).ToList());
                }
            }
            DocumentData data = new DocumentData(node.GetDocument(), sectionedElements, id.IntegerValue);
            m_documentStack.Push(data);
            m_files.Add(data.document.PathName);
            // CurrentLinkElementId is not changed by entering a link, so the BIM key is that id
            // plus the linked file's name.
            var keyBimDoc = CurrentLinkElementId + "_" + CurrentDocument.PathName.Substring(CurrentDocument.PathName.LastIndexOf("\\") + 1);

            if (!m_bimDoc.ContainsKey(keyBimDoc))
            {
                m_bimDoc.Add(keyBimDoc, new mxDocument(keyBimDoc));
            }

            m_bimDoc[keyBimDoc].addLevels(CurrentDocument);
            m_bimDoc[keyBimDoc].addRooms(CurrentDocument);

            CurrentInstance.instances.Add(instance);
            m_instanceStack.Push(instance);

            return renderNodeAction;

        }

        /// <summary>
        /// Pops and cleans up as the element end handler does. An empty link is removed from its
        /// parent, and a non-empty one is cached only when it was freshly collected and not
        /// sectioned.
        /// </summary>
        void MyOnLinkEnd(LinkNode node)
        {
            MyInstance instance = CurrentInstance;
            m_instanceStack.Pop();

            CurrentInstance.isSectioned |= instance.isSectioned;
            if (instance.nodes.Count == 0 && instance.instances.Count == 0)
            {
                if (m_instanceStack.Count > 0)
                {

                    CurrentInstance.instances.RemoveAt(CurrentInstance.instances.Count - 1);
                }

            }
            else
            {
                if ((!m_isLinkSkipped) && (!instance.isSectioned))
                {

                    long key = CurrentLinkElementId;
                    key = key * 1000000 + node.GetSymbolId().IntegerValue;
                    m_instances.Add(new InstanceUniqueKey(CurrentLinkId, key, -2), instance);
                }
            }


            // The document is popped last, because the cache key above needs CurrentLinkId to
            // still be the link's id.
            m_documentStack.Pop();
        }
        /// <summary>
        /// Must run before traversal, since merged meshes are written through the exporter as each
        /// element or symbol ends.
        /// </summary>
        public bool Start()
        {
            m_exporter.open();
            return true;

        }



        /// <summary>
        /// The tree becomes scene nodes first, so the empty check sees every node. An empty scene
        /// shows a message, cleans up the exporter and sets status 4 without writing any files.
        /// </summary>
        public void Finish()
        {
            createNodesInInstance(m_rootInstance, Transform.Identity, BimInfo.LANDSCAPE);

            if (m_scene.isEmpty())
            {
                MessageBox.Show("Error! There is no geometric data in the scene. Nothing exported.");
                m_exporter.cleanup();
                Status = 4;
                Message = "There is no geometric data in the scene!";
                return;
            }

            if (m_exportOptions.ExportBim)
            {
                // The scene XML is named view.xml for MX3 output and main.xml otherwise; both
                // forms, and bim.json, are registered as auxiliary files.
                if (m_exportOptions.ExportMX3)
                {
                    string path = Path.Combine(m_outputFilepath, "view.xml");
                    ExportScene.write(path, m_rootInstance, m_scene);
                    m_exporter.addAuxFiles(path);

                }
                else
                {
                    var path = Path.Combine(m_outputFilepath, "main.xml");
                    ExportScene.write(path, m_rootInstance, m_scene);
                    m_exporter.addAuxFiles(path);
                }
                var pathJson = Path.Combine(m_outputFilepath, "bim.json");
                ExportBim.write(pathJson, m_rootInstance, m_bimDoc);
                m_exporter.addAuxFiles(pathJson);
            }
            FileSize = 0;
            foreach (string file in m_files)
            {
                FileSize += GetFileSize(file);
            }
            long GetFileSize(string file)
            {
                if (!File.Exists(file))
                    return 0;
                return new FileInfo(file).Length;
            }

            

            // Linked file paths are added just before closing, after every auxiliary file is
            // registered.
            m_exporter.addExternalFiles(m_externalFiles);
            m_exporter.close();
            Status = 0;
            Message = "Success";
        }

        /// <summary>
        /// Returns false, so the export is never cancelled through this callback.
        /// </summary>
        public bool IsCanceled()
        {
            return false;
        }

        public void OnRPC(RPCNode node)
        {

        }



        public RenderNodeAction OnViewBegin(ViewNode node)
        {

            return MyOnViewBegin(node);
        }
        public void OnViewEnd(ElementId elementId)
        {

            MyOnViewEnd(elementId);
        }


        /// <summary>
        /// The detail level is set on the node before any geometry is requested. Views not in the
        /// export list are skipped, as are views whose name is already in the scene.
        /// </summary>
        RenderNodeAction MyOnViewBegin(ViewNode node)
        {
            node.LevelOfDetail = m_exportOptions.ExportLOD;

            CameraInfo camera = node.GetCameraInfo();

            View3D view = CurrentDocument.GetElement(node.ViewId) as View3D;
            if (!m_exportViews.Contains(node.ViewId)) 
                return RenderNodeAction.Skip;

            mxView sceneView = Enumerable.SingleOrDefault(Enumerable.Cast<mxView>(m_scene.views), v => v.name == view.Name);
            if (sceneView != null)
            {
                return RenderNodeAction.Skip;
            }
            m_currentView = view;
            // Uses the same section-box logic as links, but the collector is limited to this
            // view's elements and the result goes on the current document entry; with no active
            // box, the set is cleared.
            if (view.IsSectionBoxActive)
            {
                var sectionBox = view.GetSectionBox().Transform;

                if (sectionBox.IsTranslation)
                {
                    XYZ min = sectionBox.OfPoint(view.GetSectionBox().Min);
                    XYZ max = sectionBox.OfPoint(view.GetSectionBox().Max);
                    ElementFilter filter = new BoundingBoxIntersectsFilter(new Outline(min, max), false);
                    FilteredElementCollector collector = new FilteredElementCollector(CurrentDocument, node.ViewId);
                    m_documentStack.Peek().sectionedElements = new HashSet<ElementId>(collector.WherePasses(filter).ToElements().Select(e => e.Id).ToList());
                }
                else
                {
                    FilteredElementCollector collector = new FilteredElementCollector(CurrentDocument, node.ViewId);
                    m_documentStack.Peek().sectionedElements = new HashSet<ElementId>(collector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true))).ToElements().Select(e => e.Id).ToList());

                }
            }
            else
            {
                m_documentStack.Peek().sectionedElements = null;
            }

            sceneView = new mxView();

            sceneView.name = view.Name;
            sceneView.isPerspective = camera.IsPespective;
            if (sceneView.isPerspective)
            {
                // Computes the vertical field of view in degrees as 2 × atan(half extent / target
                // distance); an extent of 2 at distance 1 gives 2 × 45 = 90 degrees.
                sceneView.fov = Math.Atan2(camera.VerticalExtent * 0.5, camera.TargetDistance) * 2.0 / Math.PI * 180.0;
                sceneView.distance = camera.TargetDistance;
            }
            else
            {
                sceneView.height = camera.VerticalExtent;
                // Orthographic views keep the extent as height, and their distance is the midpoint
                // of the near and far distances.
                sceneView.distance = (camera.FarDistance + camera.NearDistance) * 0.5;
            }
            sceneView.eye[0] = view.Origin.X;
            sceneView.eye[1] = view.Origin.Y;
            sceneView.eye[2] = view.Origin.Z;
            // The scene view direction is the negation of the view's ViewDirection.
            sceneView.viewDirection[0] = -view.ViewDirection.X;
            sceneView.viewDirection[1] = -view.ViewDirection.Y;
            sceneView.viewDirection[2] = -view.ViewDirection.Z;

            m_scene.views.Add(sceneView);
            m_currentMyView = sceneView;
            // Identity at the stack base gives top-level symbol instances a parent transform to
            // build on.
            m_transformStack.Push(Transform.Identity);


            if (node.ViewId == m_defaultViewId)
            {
                m_scene.defaultView = sceneView.name;
            }

            return RenderNodeAction.Proceed;
        }

        void MyOnViewEnd(ElementId elementId)
        {
            // The whole stack is cleared, which drops the identity base that the view begin
            // handler pushed.
            m_transformStack.Clear();
        }

        public void OnLight(LightNode node)
        {
        }

        /// <summary>
        /// Reads the element's category parameter; elements without one are one-sided.
        /// </summary>
        bool needTwoSided(Element element)
        {
            Parameter categoryParameter = element.get_Parameter(BuiltInParameter.ELEM_CATEGORY_PARAM);
            if (categoryParameter != null)
            {
                int category = categoryParameter.AsElementId().IntegerValue;
                if (category == TwoSidedMassCategoryId ||
                    category == (int)BuiltInCategory.OST_Planting ||
                    category == (int)BuiltInCategory.OST_Entourage)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Curve, point and polyline nodes are skipped, so the only line geometry comes from face
        /// edges and RPC outlines.
        /// </summary>
        public RenderNodeAction OnCurve(CurveNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnLineSegment(LineSegment segment)
        {
        }

        public RenderNodeAction OnPoint(PointNode node)
        {
            return RenderNodeAction.Skip;
        }

        public RenderNodeAction OnPolyline(PolylineNode node)
        {
            return RenderNodeAction.Skip;
        }

        public void OnPolylineSegments(PolylineSegments segments)
        { 
        }

        public void OnText(TextNode node)
        {
        }

        /// <summary>
        /// Each basis vector and the origin fill four consecutive floats, with w set to 0 or 1, a
        /// column-major layout with translation in elements 12 to 14. An unrotated transform at (1,
        /// 2, 3) gives 1,0,0,0, 0,1,0,0, 0,0,1,0, 1,2,3,1.
        /// </summary>
        void transform2Matrix4x4(Transform t, float[] matrix)
        {

            XYZ xAxis = t.BasisX;
            XYZ yAxis = t.BasisY;
            XYZ zAxis = t.BasisZ;
            XYZ origin = t.Origin;

            matrix[0] = (float)xAxis.X;
            matrix[1] = (float)xAxis.Y;
            matrix[2] = (float)xAxis.Z;
            matrix[3] = 0.0f;

            matrix[4] = (float)yAxis.X;
            matrix[5] = (float)yAxis.Y;
            matrix[6] = (float)yAxis.Z;
            matrix[7] = 0.0f;

            matrix[8] = (float)zAxis.X;
            matrix[9] = (float)zAxis.Y;
            matrix[10] = (float)zAxis.Z;
            matrix[11] = 0.0f;

            matrix[12] = (float)origin.X;
            matrix[13] = (float)origin.Y;
            matrix[14] = (float)origin.Z;
            matrix[15] = 1.0f;
        }


    }
}
