using Autodesk.Revit.DB;
using BRINOFEN;
using System.Collections.Generic;

namespace ExporterModelo
{
    class ParseRPCEdge
    {
        /// <summary>
        /// Returns the edges of the geometry's solids as one line mesh, built like the face-edge
        /// meshes: each tessellated edge becomes two-point segments, positions only, indices 0 to
        /// n-1. Returns null when the geometry has no edges.
        /// </summary>
        public static mxMesh get(GeometryElement geometry, mxScene scene)
        {
            List<XYZ> edgeVertices = new List<XYZ>();
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid == null) continue;

                foreach (Edge edge in solid.Edges)
                {
                    var points = edge.Tessellate();
                    for (int j = 0; j < points.Count - 1; ++j)
                    {
                        edgeVertices.Add(points[j]);
                        edgeVertices.Add(points[j + 1]);
                    }
                }
            }
            if (edgeVertices.Count == 0) return null;

            mxMesh mesh = new mxMesh();
            mesh.vertexFormat = scene.findVertexFormat(1, false, false, false);
            mesh.numVertices = (uint)edgeVertices.Count;
            mesh.numIndices = (uint)edgeVertices.Count;
            mesh.vertices = new float[mesh.numVertices * 3];
            mesh.indices = new uint[mesh.numIndices];
            for (int j = 0; j < edgeVertices.Count; ++j)
            {
                mesh.vertices[j * 3] = (float)edgeVertices[j].X;
                mesh.vertices[j * 3 + 1] = (float)edgeVertices[j].Y;
                mesh.vertices[j * 3 + 2] = (float)edgeVertices[j].Z;
                mesh.indices[j] = (uint)j;
            }
            return mesh;
        }
    }
}
