/*
 * Holds an exported scene (nodes, meshes, materials, textures, layers, views, samplers and a table
 * of vertex formats) and reshapes its geometry before output. The constructor fills thirty-two
 * vertex formats in primitive-normal-texCoord-color order so findVertexFormat can index them
 * directly, and seeds a default layer and four samplers. optimize runs removeDuplicatedMaterials,
 * then reduceSharedMeshes when needInstantiate is set, then splitLargeMeshes when
 * needSplitLargeMesh is set, so both flags must be set before calling it. Meshes and nodes point
 * at each other through mesh.nodes and setMesh, and several passes rewrite vertex arrays in place
 * and reset node transforms to identity.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System.IO.Compression;

namespace BRINOFEN {
    public class mxScene {
        public List<mxNode> nodes;
        public List<mxMesh> meshes;
        public List<mxMaterial> materials;
        public List<mxTexture> textures;
        public List<mxLayer> layers;
        public List<mxView> views;
        public List<mxVertexFormat> vertexFormats;
        public List<mxSampler> samplers;
        /// <summary>
        /// Scene bounds with min x, y, z in slots 0-2 and max x, y, z in slots 3-5; it starts
        /// inverted (MaxValue/MinValue) so the first Math.Min and Math.Max in centralizeScene
        /// replace it.
        /// </summary>
        public float[] bbox;
        /// <summary>
        /// Uniform factor that centralizeScene applies after subtracting the bbox center; 1.0
        /// leaves sizes unchanged.
        /// </summary>
        public float unitScaling;
        public string defaultView;
        /// <summary>
        /// Makes optimize split meshes over 65535 vertices and makes mergeSimilarNodes cap each
        /// merged group at 65535 vertices.
        /// </summary>
        public bool needSplitLargeMesh;
        /// <summary>
        /// Makes optimize run reduceSharedMeshes, which also uses it to count 2 bytes per index
        /// instead of 4 in its memory estimate.
        /// </summary>
        public bool needInstantiate;
        public bool needImportExternalLinks;
        public bool needExportTextures;

        public mxScene() {
            nodes = new List<mxNode>();
            meshes = new List<mxMesh>();
            materials = new List<mxMaterial>();
            textures = new List<mxTexture>();
            layers = new List<mxLayer>();
            views = new List<mxView>();
            vertexFormats = new List<mxVertexFormat>();
            samplers = new List<mxSampler>();
            unitScaling = 1.0f;

            bbox = new float[6];
            bbox[0] = bbox[1] = bbox[2] = float.MaxValue;
            bbox[3] = bbox[4] = bbox[5] = float.MinValue;

            needSplitLargeMesh = false;
            needInstantiate = false;
            needImportExternalLinks = false;
            needExportTextures = false;

            // Builds 4 x 2 x 2 x 2 = 32 formats with color varying fastest, so the format for
            // primitive p, normal n, texCoord t and color c sits at index p*8 + n*4 + t*2 + c;
            // findVertexFormat depends on this exact order.
            for (int primitive = 0; primitive < 4; primitive++) {
                for (int normal = 0; normal < 2; normal++) {
                    for (int texCoord = 0; texCoord < 2; texCoord++) {
                        for (int color = 0; color < 2; color++) {
                            vertexFormats.Add(new mxVertexFormat(
                                (uint)primitive,
                                normal == 1,
                                texCoord == 1,
                                color == 1
                                ));
                        }
                    }
                }
            }

            // default layer
            layers.Add(new mxLayer());
            // Layer 0 is what DefaultLayer returns, so this layer must stay first in the list.
            layers[0].id = -100000;
            layers[0].name = "default";

            defaultView = "";

            // samplers
            samplers.Add(new mxSampler("clamp", 1, 0, 0));
            samplers.Add(new mxSampler("repeat", 1, 1, 0));
            samplers.Add(new mxSampler("clampMipmap", 1, 0, 1));
            samplers.Add(new mxSampler("repeatMipmap", 1, 1, 1));
        }

        /// <summary>
        /// Returns the shared format object from the table, not a new one, and flags it as used.
        /// Example: primitive 3 with normal, no texCoord and color gives (3&lt;&lt;3) +
        /// (1&lt;&lt;2) + (0&lt;&lt;1) + 1 = 29. Any primitive outside 0..3 gives an index outside
        /// 0..31 and the list indexer throws.
        /// </summary>
        public mxVertexFormat findVertexFormat(int primitive, bool hasNormal, bool hasTexCoord, bool hasColor) {
            // vertex format is assumed to encoded as ** primitive-normal-texCoord-color **
            int normal = hasNormal ? 1 : 0;
            int texCoord = hasTexCoord ? 1 : 0;
            int color = hasColor ? 1 : 0;

            mxVertexFormat ret = vertexFormats[(primitive << 3) + (normal << 2) + (texCoord << 1) + color];
            ret.isUsed = true;

            return ret;
        }

        /// <summary>
        /// Only nodes are counted, so a scene that has meshes or materials but no nodes still
        /// reports empty.
        /// </summary>
        public bool isEmpty() {
            return nodes.Count == 0;
        }

        public mxLayer DefaultLayer {
            get { return layers[0]; }
        }

        /// <summary>
        /// Marks each later material that isEqual an earlier non-alias one as its alias, shares
        /// their isUsed flags, then points every node at the original. Materials stay in the list;
        /// only aliasOf records the duplication.
        /// </summary>
        private void removeDuplicatedMaterials() {
            uint numMaterialRemoved = 0;

            // update material references in nodes
            for (int i = 0; i < materials.Count - 1; i++) {
                mxMaterial material = materials[i];

                // An alias is never used as a comparison base, and a base can only be marked by an
                // earlier base, so every alias ends up pointing at a material that is not itself
                // an alias.
                if (material.aliasOf != null)
                    continue;

                for (int j = i + 1; j < materials.Count; j++) {
                    if (materials[j].isEqual(material)) {
                        bool isUsed = material.isUsed || materials[j].isUsed;

                        materials[j].aliasOf = material;
                        material.isUsed = isUsed; // mark its original as used
                        materials[j].isUsed = isUsed; // mark alias as used
                        numMaterialRemoved++;
                    }
                }
            }

            // Nodes are repointed only after all aliases are settled, so each node ends on a
            // non-alias material.
            for (int i = 0; i < nodes.Count; i++) {
                mxMaterial material = nodes[i].Material;
                if (material.aliasOf != null)
                    nodes[i].setMaterial(material.aliasOf);
            }
        }

        /// <summary>
        /// Bakes node transforms into vertex data so each affected mesh ends with one node and an
        /// identity transform. A mesh with one node is transformed in place; a mesh shared by
        /// several nodes gets a transformed copy per extra node and the original is baked for the
        /// first node, as long as the copies fit a 500 MiB budget.
        /// </summary>
        private void reduceSharedMeshes() {
            // find shared meshes
            uint allowanceSize = 500 * 1024 * 1024; // in terms of bytes
            uint bytesPerIndex = (uint)(needInstantiate ? 2 : 4);

            // The count is taken before the loop so copies appended to meshes below are not
            // visited again.
            int meshCnt = meshes.Count;
            for (int i = 0; i < meshCnt; i++) {
                mxMesh mesh = meshes[i];
                if (mesh.nodes.Count == 1) {
                    // need reduce this mesh due to transform matrix
                    if (!mxMatrix.isIdentityMatrix4x4(mesh.nodes[0].Transform)) {
                        float[] nodeNormalTrans = new float[16];
                        // Normals go through a separate matrix computed from the node transform
                        // rather than through the transform itself.
                        mxMatrix.computeNormalMatrix4x4(mesh.nodes[0].Transform, nodeNormalTrans);

                        // stride is in bytes; dividing by 4 gives floats per vertex, with the
                        // position at floats 0-2 and, when hasNormal is set, the normal at 3-5.
                        uint stride = mesh.vertexFormat.stride / 4;
                        float[] vertex = new float[3] { 0, 0, 0 };
                        float[] normal = new float[3] { 0, 0, 0 };
                        for (uint j = 0; j < mesh.numVertices; j++) {
                            // The position is copied into v first so the multiply reads the
                            // original values while vertex receives the result.
                            float[] v = new float[] { mesh.vertices[j * stride], mesh.vertices[j * stride + 1], mesh.vertices[j * stride + 2] };
                            mxMatrix.multiplyMatrix4x4Vector3(mesh.nodes[0].Transform, v, vertex);
                            mesh.vertices[j * stride] = vertex[0];
                            mesh.vertices[j * stride + 1] = vertex[1];
                            mesh.vertices[j * stride + 2] = vertex[2];
                            if (mesh.vertexFormat.hasNormal) {
                                float[] n = new float[] { mesh.vertices[j * stride + 3], mesh.vertices[j * stride + 4], mesh.vertices[j * stride + 5] };
                                mxMatrix.multiplyMatrix4x4Normal(nodeNormalTrans, n, normal);
                                mesh.vertices[j * stride + 3] = normal[0];
                                mesh.vertices[j * stride + 4] = normal[1];
                                mesh.vertices[j * stride + 5] = normal[2];
                            }
                        }

                        // Resetting after baking keeps the transform from being applied a second
                        // time.
                        mxMatrix.identityMatrix4x4(mesh.nodes[0].Transform);
                    }
                    continue;
                }

                // mxds does not support reducing shared meshes for non-static nodes
                if (mesh.nodes[0].Billboard)
                    continue;

                // Estimated bytes for all copies. Example: 100 vertices at a 32-byte stride and
                // 300 indices at 4 bytes give 3,200 + 1,200 = 4,400 bytes, times 3 nodes = 13,200.
                uint cost = mesh.numVertices * mesh.vertexFormat.stride + mesh.numIndices * bytesPerIndex;
                cost *= (uint)(mesh.nodes.Count);
                // A mesh whose cost meets or exceeds the remaining budget is skipped, but smaller
                // later meshes can still use what is left.
                if (cost >= allowanceSize)
                    continue;

                // reduce
                allowanceSize -= cost;
                uint floatSize = (mesh.vertexFormat.stride / 4);

                float[] nodeTrans;
                float[] normalTrans = new float[16];
                // reduce meshes
                for (int j = 1; j < mesh.nodes.Count; j++) {
                    mxNode refNode = mesh.nodes[j];
                    mxMesh newMesh = new mxMesh();
                    newMesh.numIndices = mesh.numIndices;
                    newMesh.numVertices = mesh.numVertices;
                    newMesh.indices = new uint[newMesh.numIndices];
                    newMesh.vertices = new float[newMesh.numVertices * floatSize];
                    newMesh.vertexFormat = mesh.vertexFormat;

                    nodeTrans = mesh.nodes[j].Transform;
                    mxMatrix.computeNormalMatrix4x4(nodeTrans, normalTrans);
                    // transform vertices
                    for (uint k = 0; k < mesh.numVertices; k++) {
                        float[] v = new float[3] { mesh.vertices[k * floatSize], mesh.vertices[k * floatSize + 1], mesh.vertices[k * floatSize + 2] };
                        float[] rotated = new float[3];
                        mxMatrix.multiplyMatrix4x4Vector3(nodeTrans, v, rotated);
                        newMesh.vertices[k * floatSize] = rotated[0];
                        newMesh.vertices[k * floatSize + 1] = rotated[1];
                        newMesh.vertices[k * floatSize + 2] = rotated[2];
                        // Attributes after the normal, or after the position when there is no
                        // normal, are copied unchanged by the Array.Copy calls below.
                        if (mesh.vertexFormat.hasNormal) {
                            v[0] = mesh.vertices[k * floatSize + 3];
                            v[1] = mesh.vertices[k * floatSize + 4];
                            v[2] = mesh.vertices[k * floatSize + 5];
                            mxMatrix.multiplyMatrix4x4Normal(normalTrans, v, rotated);
                            newMesh.vertices[k * floatSize + 3] = rotated[0];
                            newMesh.vertices[k * floatSize + 4] = rotated[1];
                            newMesh.vertices[k * floatSize + 5] = rotated[2];
                            Array.Copy(mesh.vertices, k * floatSize + 6, newMesh.vertices, k * floatSize + 6, floatSize - 6);
                        }
                        else {
                            Array.Copy(mesh.vertices, k * floatSize + 3, newMesh.vertices, k * floatSize + 3, floatSize - 3);
                        }
                    }

                    // get ready for indices
                    Array.Copy(mesh.indices, newMesh.indices, newMesh.numIndices);

                    // add to reference node
                    refNode.setMesh(newMesh);

                    meshes.Add(newMesh);

                    // reset 
                    mxMatrix.identityMatrix4x4(refNode.Transform);
                }

                // for root reference node

                nodeTrans = mesh.nodes[0].Transform;
                // The original mesh is baked only after the loop, because every copy above must
                // read its untransformed vertices.
                mxMatrix.computeNormalMatrix4x4(nodeTrans, normalTrans);
                // transform vertices for the original mesh
                for (uint k = 0; k < mesh.numVertices; k++) {
                    float[] rotated = new float[3];
                    float[] v = new float[3] { mesh.vertices[k * floatSize], mesh.vertices[k * floatSize + 1], mesh.vertices[k * floatSize + 2] };
                    mxMatrix.multiplyMatrix4x4Vector3(nodeTrans, v, rotated);
                    mesh.vertices[k * floatSize] = rotated[0];
                    mesh.vertices[k * floatSize + 1] = rotated[1];
                    mesh.vertices[k * floatSize + 2] = rotated[2];
                    if (mesh.vertexFormat.hasNormal) {
                        v[0] = mesh.vertices[k * floatSize + 3];
                        v[1] = mesh.vertices[k * floatSize + 4];
                        v[2] = mesh.vertices[k * floatSize + 5];
                        mxMatrix.multiplyMatrix4x4Normal(normalTrans, v, rotated);
                        mesh.vertices[k * floatSize + 3] = rotated[0];
                        mesh.vertices[k * floatSize + 4] = rotated[1];
                        mesh.vertices[k * floatSize + 5] = rotated[2];
                    }
                }

                // Each node other than the first now owns its own copy, so only node 0 stays
                // attached to this mesh.
                mesh.nodes.RemoveRange(1, mesh.nodes.Count - 1);
                mxMatrix.identityMatrix4x4(mesh.nodes[0].Transform);
            }
        }

        /// <summary>
        /// Concatenates the meshes of the given nodes into one new mesh, rebasing each node's
        /// indices by the vertex count of the nodes before it, and wraps it in a new node with the
        /// first node's material. The caller passes the totals; the vertex format comes from
        /// nodes[0] and node transforms are not applied. Example: after a 4-vertex mesh, index 2 of
        /// the next mesh becomes 6.
        /// </summary>
        private mxNode mergeNodesIntoOne(IList<mxNode> nodes, uint numVertices, uint numIndices) {
            uint floatSize = nodes[0].Mesh.vertexFormat.stride / 4;
            mxMesh newMesh = new mxMesh();
            newMesh.numIndices = numIndices;
            newMesh.numVertices = numVertices;
            newMesh.indices = new uint[numIndices];
            newMesh.vertices = new float[numVertices * floatSize];
            newMesh.vertexFormat = nodes[0].Mesh.vertexFormat;

            uint idx = 0;
            uint offset = 0;
            uint inc = 0;
            for (int i = 0; i < nodes.Count; i++) {
                for (int j = 0; j < nodes[i].Mesh.numIndices; j++) {
                    newMesh.indices[idx] = nodes[i].Mesh.indices[j] + inc;
                    idx++;
                }
                inc += nodes[i].Mesh.numVertices;

                uint n = nodes[i].Mesh.numVertices * floatSize;
                for (int j = 0; j < n; j++) {
                    newMesh.vertices[offset] = nodes[i].Mesh.vertices[j];
                    offset++;
                }
            }

            mxNode newNode = new mxNode();
            newNode.setMaterial(nodes[0].Material);
            newNode.setMesh(newMesh);

            return newNode;
        }

        /// <summary>
        /// Splits a run of nodes into consecutive groups whose vertex totals stay within the
        /// allowance and merges each group of two or more into one node; a group of one is passed
        /// through unchanged. The list must be non-empty since nodes[0] is read first.
        /// </summary>
        List<mxNode> mergeSimilarNodes(List<mxNode> nodes) {
            // (uint)-1 is uint.MaxValue, so without splitting the only cap is the 32-bit vertex
            // count.
            uint allowanceNumber = (uint)(needSplitLargeMesh ? 65535 : -1);
            List<mxNode> ret = new List<mxNode>();

            int nCnt = nodes.Count;
            int beginNodeIdx = 0;
            uint admittedVerts = nodes[0].Mesh.numVertices; // number of vertices for the resulted mesh
            uint admittedIndices = nodes[0].Mesh.numIndices;
            uint floatSize = nodes[0].Mesh.vertexFormat.stride / 4;

            // Example with the 65535 cap and meshes of 40000, 30000 and 20000 vertices: 40000 +
            // 30000 exceeds the cap, so the first node stands alone, and 30000 + 20000 = 50000 are
            // merged into one node.
            for (int i = 1; i < nCnt; i++) {
                // The sum is taken in 64 bits so it cannot overflow; a group is closed when
                // adding this node would push its vertices past the allowance. A single node
                // already over the limit still forms its own group.
                if ((ulong)admittedVerts + nodes[i].Mesh.numVertices > allowanceNumber) {
                    if (i - beginNodeIdx > 1) {
                        ret.Add(mergeNodesIntoOne(nodes.GetRange(beginNodeIdx, i - beginNodeIdx), admittedVerts, admittedIndices));
                    }
                    else
                        ret.Add(nodes[beginNodeIdx]);
                    // The counts restart at zero and node i is added just below, so the new group
                    // begins with node i.
                    admittedVerts = 0;
                    admittedIndices = 0;
                    beginNodeIdx = i;
                }
                admittedVerts += nodes[i].Mesh.numVertices;
                admittedIndices += nodes[i].Mesh.numIndices;
            }

            // The last open group is flushed after the loop.
            if (nCnt - beginNodeIdx > 1) {
                ret.Add(mergeNodesIntoOne(nodes.GetRange(beginNodeIdx, nCnt - beginNodeIdx), admittedVerts, admittedIndices));
            }
            else
                ret.Add(nodes[beginNodeIdx]);

            return ret;
        }

        /// <summary>
        /// Sorts nodes by vertex format id, then material name, so equal pairs sit next to each
        /// other, cuts the list into runs with the same format and material, and hands each run of
        /// two or more to mergeSimilarNodes. At least one node is required because nodes[0] is
        /// read.
        /// </summary>
        private void mergeNodes() {
            List<mxNode> mergedNodes = new List<mxNode>();

            // sort 
            nodes = nodes.OrderBy(node => node.Mesh.vertexFormat.id).ThenBy(node => node.Material.name).ToList();

            string lastMaterialName = nodes[0].Material.name;
            int lastVertexFormatId = nodes[0].Mesh.vertexFormat.id;
            int beginNodeIdx = 0;
            int nCnt = nodes.Count;
            for (int i = 1; i < nCnt; i++) {
                // Billboards and materials with transparent below 0.99 always close the current
                // run, and a billboard also closes the run it starts, so they are never merged
                // with the nodes that come after them.
                if (nodes[i].Mesh.vertexFormat.id != lastVertexFormatId
                    || !nodes[i].Material.name.Equals(lastMaterialName)
                    || nodes[i].Billboard
                    || nodes[i - 1].Billboard
                    || nodes[i].Material.transparent < 0.99) {
                    // merge a set of nodes: from [begin, i)
                    if (i - beginNodeIdx > 1)
                        mergedNodes = mergedNodes.Concat(mergeSimilarNodes(nodes.GetRange(beginNodeIdx, i - beginNodeIdx))).ToList(); // do merging here
                    else
                        mergedNodes.Add(nodes[beginNodeIdx]);

                    // update related information
                    lastMaterialName = nodes[i].Material.name;
                    lastVertexFormatId = nodes[i].Mesh.vertexFormat.id;
                    beginNodeIdx = i;
                }
            }
            if (nCnt - beginNodeIdx > 1)
                mergedNodes = mergedNodes.Concat(mergeSimilarNodes(nodes.GetRange(beginNodeIdx, nCnt - beginNodeIdx))).ToList(); // do merging here
            else
                mergedNodes.Add(nodes[beginNodeIdx]);

            nodes.Clear();
            // nodes now refers to the merged list; the Clear above empties the sorted copy made by
            // ToList.
            nodes = mergedNodes;
        }

        /// <summary>
        /// Puts the first half of the triangles, rounded down, in smallMesh1 and the rest in
        /// smallMesh2, each holding only the vertices its triangles use, renumbered from 0 in
        /// first-use order. The index list is read as a triangle list. Example: 7 triangles give 3
        /// triangles (9 indices) and 4 triangles (12 indices).
        /// </summary>
        private void splitLargeMeshToTwo(mxMesh largeMesh, out mxMesh smallMesh1, out mxMesh smallMesh2) {
            mxMesh[] meshes = new mxMesh[2] { new mxMesh(), new mxMesh() };
            uint numTris = largeMesh.numIndices / 3;

            meshes[0].numIndices = ((numTris / 2) * 3);
            meshes[1].numIndices = ((numTris - numTris / 2) * 3);
            meshes[0].indices = new uint[meshes[0].numIndices];
            meshes[1].indices = new uint[meshes[1].numIndices];
            meshes[0].vertexFormat = largeMesh.vertexFormat;
            meshes[1].vertexFormat = largeMesh.vertexFormat;

            Dictionary<uint, uint>[] vertMaps = new Dictionary<uint, uint>[2];
            vertMaps[0] = new Dictionary<uint, uint>();
            vertMaps[1] = new Dictionary<uint, uint>();

            // k walks the source indices across both halves, so the second mesh continues where
            // the first stopped.
            uint k = 0;
            for (int i = 0; i < 2; i++) {
                uint j = 0;
                for (j = 0; j != meshes[i].numIndices; j += 3) {
                    uint v0 = largeMesh.indices[k];
                    uint v1 = largeMesh.indices[k + 1];
                    uint v2 = largeMesh.indices[k + 2];
                    k += 3;

                    uint newV0 = 0;
                    uint newV1 = 0;
                    uint newV2 = 0;

                    // A vertex already seen in this half reuses its new number; otherwise it gets
                    // the next one, the current map size. Example: source indices 10, 12, 10
                    // become 0, 1, 0.
                    if (!vertMaps[i].TryGetValue(v0, out newV0)) {
                        newV0 = (uint)vertMaps[i].Count;
                        vertMaps[i].Add(v0, newV0);
                        meshes[i].indices[j] = newV0;
                    }
                    else
                        meshes[i].indices[j] = newV0;

                    if (!vertMaps[i].TryGetValue(v1, out newV1)) {
                        newV1 = (uint)vertMaps[i].Count;
                        vertMaps[i].Add(v1, newV1);
                        meshes[i].indices[j + 1] = newV1;
                    }
                    else
                        meshes[i].indices[j + 1] = newV1;

                    if (!vertMaps[i].TryGetValue(v2, out newV2)) {
                        newV2 = (uint)vertMaps[i].Count;
                        vertMaps[i].Add(v2, newV2);
                        meshes[i].indices[j + 2] = newV2;
                    }
                    else
                        meshes[i].indices[j + 2] = newV2;
                }
                meshes[i].numVertices = (uint)vertMaps[i].Count;

                uint floatSize = largeMesh.vertexFormat.stride / 4;
                meshes[i].vertices = new float[meshes[i].numVertices * floatSize];

                // Copies each used vertex's floats from its old slot to its new slot; vertices
                // used by both halves are duplicated into each.
                foreach (var pair in vertMaps[i]) {
                    uint oldV = pair.Key;
                    uint newV = pair.Value;

                    for (int component = 0; component < floatSize; component++)
                        meshes[i].vertices[newV * floatSize + component] = largeMesh.vertices[oldV * floatSize + component];
                }
            }

            smallMesh1 = meshes[0];
            smallMesh2 = meshes[1];
        }

        /// <summary>
        /// Halves the mesh repeatedly, keeping pending pieces on a 1024-slot stack where depth is
        /// the number of entries, until every piece has at most 65535 vertices; the pieces are
        /// returned and the input mesh itself is not among them.
        /// </summary>
        private List<mxMesh> splitLargeMesh(mxMesh mesh) {
            List<mxMesh> ret = new List<mxMesh>();

            int depth = 1;
            var meshesToSubdivide = new mxMesh[1024];
            meshesToSubdivide[0] = mesh;

            while (depth > 0) {

                mxMesh parent = meshesToSubdivide[depth - 1];
                depth--;

                mxMesh childA;
                mxMesh childB;
                splitLargeMeshToTwo(parent, out childA, out childB);

                // ushort.MaxValue is 65535, the largest vertex count that 16-bit indices can
                // address.
                if (childA.numVertices <= ushort.MaxValue) {
                    ret.Add(childA);
                }
                else {
                    meshesToSubdivide[depth++] = childA;
                }

                if (childB.numVertices <= ushort.MaxValue) {
                    ret.Add(childB);
                }
                else {
                    meshesToSubdivide[depth++] = childB;
                }
            }

            return ret;
        }

        /// <summary>
        /// Replaces each node whose mesh has more than 65535 vertices with one node per piece, each
        /// taking the original node's material and transform; other nodes are kept in their order.
        /// </summary>
        private void splitLargeMeshes() {
            List<mxNode> smallMeshNodes = new List<mxNode>();

            int nodeCount = nodes.Count;
            for (int nodeId = 0; nodeId < nodeCount; nodeId++) {
                if (nodes[nodeId].Mesh.numVertices <= ushort.MaxValue) {
                    // small meshes are kept as they are
                    smallMeshNodes.Add(nodes[nodeId]);
                    continue;
                }

                // Divide the mesh into smaller ones
                List<mxMesh> smallMeshes = splitLargeMesh(nodes[nodeId].Mesh);

                // Create node(s) 
                foreach (mxMesh mesh in smallMeshes) {
                    mxNode node = new mxNode();
                    node.setMaterial(nodes[nodeId].Material);
                    node.setMesh(mesh);
                    node.setTransform(nodes[nodeId].Transform);
                    smallMeshNodes.Add(node);
                }
            }

            // Replace the old nodes
            if (nodes.Count != smallMeshNodes.Count) {
                nodes.Clear();
                nodes = smallMeshNodes;
            }
        }

        /// <summary>
        /// Recomputes the scene bbox from node bboxes, shifts the scene so that box is centered on
        /// the origin, scales it by unitScaling, and passes the same center and scale to every
        /// view. Instanced meshes are moved through their node transform; other meshes have their
        /// positions rewritten in place while normals are left alone.
        /// </summary>
        private void centralizeScene() {
            bbox[0] = bbox[1] = bbox[2] = float.MaxValue;
            bbox[3] = bbox[4] = bbox[5] = float.MinValue;

            foreach (mxNode node in nodes) {
                node.computeBBox();
                bbox[0] = Math.Min(bbox[0], node.BBox[0]);
                bbox[1] = Math.Min(bbox[1], node.BBox[1]);
                bbox[2] = Math.Min(bbox[2], node.BBox[2]);
                bbox[3] = Math.Max(bbox[3], node.BBox[3]);
                bbox[4] = Math.Max(bbox[4], node.BBox[4]);
                bbox[5] = Math.Max(bbox[5], node.BBox[5]);
            }

            float[] center = new float[3];
            // Midpoint of the bounds. Example: x from -2 to 10 gives center 4 and shifted bounds
            // -6 to 6.
            center[0] = (bbox[3] + bbox[0]) * 0.5f;
            center[1] = (bbox[4] + bbox[1]) * 0.5f;
            center[2] = (bbox[5] + bbox[2]) * 0.5f;

            bbox[0] -= center[0];
            bbox[3] -= center[0];
            bbox[1] -= center[1];
            bbox[4] -= center[1];
            bbox[2] -= center[2];
            bbox[5] -= center[2];

            float scale = unitScaling;

            float[] mat = new float[16];
            float[] transformed = new float[16];

            foreach (mxNode node in nodes) {
                mxMesh mesh = node.Mesh;

                // handle instanced mesh differently
                if (mesh.nodes.Count > 1) {
                    mat[0] = scale; mat[1] = 0; mat[2] = 0; mat[3] = 0;
                    mat[4] = 0; mat[5] = scale; mat[6] = 0; mat[7] = 0;
                    mat[8] = 0; mat[9] = 0; mat[10] = scale; mat[11] = 0;
                    // Uniform scale on the diagonal with translation -center*scale in slots 12-14,
                    // which matches (p - center) * scale on the unshared path.
                    mat[12] = scale * -center[0]; mat[13] = scale * -center[1]; mat[14] = scale * -center[2]; mat[15] = 1.0f;

                    mxMatrix.multiplyMatrix4x4(mat, node.Transform, transformed);
                    node.setTransform(transformed);
                }
                else {
                    // Only floats 0-2 of each vertex, the position, are moved and scaled.
                    uint stride = mesh.vertexFormat.stride / 4;
                    for (long i = 0; i < mesh.numVertices; i++) {
                        float x = mesh.vertices[i * stride];
                        float y = mesh.vertices[i * stride + 1];
                        float z = mesh.vertices[i * stride + 2];

                        x = (x - center[0]) * scale;
                        y = (y - center[1]) * scale;
                        z = (z - center[2]) * scale;

                        mesh.vertices[i * stride] = x;
                        mesh.vertices[i * stride + 1] = y;
                        mesh.vertices[i * stride + 2] = z;
                    }
                }

                // Node bboxes are recomputed after the move so they match the new placement.
                node.computeBBox();
            }

            foreach (mxView view in views) {
                view.centralize(center, scale);
            }
        }

        private void compressMeshes() {
        }

        /// <summary>
        /// Concatenates meshes sharing one vertex format into a new mesh, rebasing indices; it
        /// returns null for an empty list and throws if any mesh has another format. With twoSided
        /// on primitive 3, each triangle is written twice, the second time with its last two
        /// indices swapped, so the index count doubles while vertices are not duplicated.
        /// </summary>
        public static mxMesh mergeMeshes(IList<mxMesh> meshes, bool twoSided) {
            if (meshes.Count == 0)
                return null;

            mxVertexFormat vertexFormat = meshes[0].vertexFormat;
            bool isTriMesh = false;
            if (vertexFormat.primitive == 3)
                isTriMesh = true;

            uint floatSize = vertexFormat.stride / 4;

            uint sumVerticesCount = 0;
            uint sumIndicesCount = 0;
            foreach (mxMesh mesh in meshes) {
                sumVerticesCount += mesh.numVertices;
                sumIndicesCount += mesh.numIndices;

                if (mesh.vertexFormat != vertexFormat)
                    throw new Exception("mergeMeshes(): meshes are not in the same kind.");
            }

            if (twoSided && isTriMesh)
                sumIndicesCount *= 2;

            mxMesh mergedMesh = new mxMesh();
            mergedMesh.numIndices = sumIndicesCount;
            mergedMesh.numVertices = sumVerticesCount;
            mergedMesh.vertices = new float[sumVerticesCount * floatSize];
            mergedMesh.indices = new uint[sumIndicesCount];
            mergedMesh.vertexFormat = vertexFormat;

            uint idx = 0;
            uint offset = 0;
            uint inc = 0;
            if (isTriMesh && twoSided) {
                foreach (mxMesh mesh in meshes) {
                    for (int j = 0; j < mesh.numIndices; j += 3) {
                        mergedMesh.indices[idx] = mesh.indices[j] + inc;
                        mergedMesh.indices[idx + 1] = mesh.indices[j + 1] + inc;
                        mergedMesh.indices[idx + 2] = mesh.indices[j + 2] + inc;
                        idx += 3;
                        // Example: triangle 0, 1, 2 with inc 4 is written as 4, 5, 6 and then 4,
                        // 6, 5.
                        mergedMesh.indices[idx] = mesh.indices[j] + inc;
                        mergedMesh.indices[idx + 2] = mesh.indices[j + 1] + inc;
                        mergedMesh.indices[idx + 1] = mesh.indices[j + 2] + inc;
                        idx += 3;
                    }
                    inc += mesh.numVertices;

                    uint n = mesh.numVertices * floatSize;
                    for (int j = 0; j < n; j++) {
                        mergedMesh.vertices[offset] = mesh.vertices[j];
                        offset++;
                    }
                }
            }
            else {
                foreach (mxMesh mesh in meshes) {
                    for (int j = 0; j < mesh.numIndices; j++) {
                        mergedMesh.indices[idx] = mesh.indices[j] + inc;
                        idx++;
                    }
                    inc += mesh.numVertices;

                    uint n = mesh.numVertices * floatSize;
                    for (int j = 0; j < n; j++) {
                        mergedMesh.vertices[offset] = mesh.vertices[j];
                        offset++;
                    }
                }
            }

            return mergedMesh;
        }

        /// <summary>
        /// Splitting runs after baking, so it sees the per-node copies and identity transforms left
        /// by reduceSharedMeshes.
        /// </summary>
        public void optimize() {
            removeDuplicatedMaterials();
            if (needInstantiate) {
                reduceSharedMeshes();
            }
            if (needSplitLargeMesh) {
                splitLargeMeshes();
            }
        }
    }

}
