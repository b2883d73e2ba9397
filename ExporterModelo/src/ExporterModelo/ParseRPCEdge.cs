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

            return ExportContext.EdgeMesh(edgeVertices, scene);
        }
    }
}
