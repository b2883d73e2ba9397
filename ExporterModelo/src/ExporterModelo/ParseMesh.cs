/*
 * Converts a Revit polymesh into an mxMesh with interleaved vertex data: position and normal as
 * six floats, plus two texture coordinates when the material has a texture. When normals are per
 * point or a single one for the mesh, points keep their indices and are shared between facets.
 * Otherwise every facet gets three new vertices, so each can carry its own normal. Texture
 * coordinates pass through the texture's transform and scaling with V flipped, and two-sided
 * meshes get every triangle repeated with reversed winding.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BRINOFEN;

namespace ExporterModelo
{
    class ParseMesh
    {
        /// <summary>
        /// Returns null for a polymesh with no points or no facets; the vertex format is looked up
        /// from the scene and must match the per-vertex float count.
        /// </summary>
        static public mxMesh get( PolymeshTopology node, mxMaterial material, bool twoSided, mxScene scene )
        {           
            DistributionOfNormals distributionNormals = node.DistributionOfNormals;
            bool hasTexture = false;
            if (material.texture != null) hasTexture = true;// texture available

            // Six floats per vertex for position and normal, eight when two UV floats follow.
            int nfloat = 6;
            if (hasTexture) nfloat += 2;
            
            IList< XYZ > nodePts = node.GetPoints();
            IList< XYZ > nodeNmls = node.GetNormals();
            IList< UV > nodeUVs = node.GetUVs();

            mxMesh theMesh = new mxMesh();

            float[] vt = new float[3];


            // OnePerFace means a single normal for the whole polymesh, so, like AtEachPoint, the
            // points can be shared and facet indices copied directly; the remaining case, one
            // normal per facet, needs unshared vertices.
            if (DistributionOfNormals.OnePerFace == distributionNormals ||
                distributionNormals == DistributionOfNormals.AtEachPoint)
            {
                theMesh.numVertices = (uint)node.NumberOfPoints;
                theMesh.numIndices = (uint)(node.NumberOfFacets * 3);
                theMesh.vertices = new float[(long)nfloat * theMesh.numVertices];
                theMesh.indices = new uint[theMesh.numIndices];
                theMesh.vertexFormat = scene.findVertexFormat(3, true, hasTexture, false);
                int index = 0;
                foreach (PolymeshFacet currentFacet in node.GetFacets())
                {
                    // Facet indices refer to the polymesh point list, which is copied in the same
                    // order below, so they stay valid unchanged.
                    theMesh.indices[index * 3] = (uint)currentFacet.V1;
                    theMesh.indices[index * 3 + 1] = (uint)currentFacet.V2;
                    theMesh.indices[index * 3 + 2] = (uint)currentFacet.V3;
                    ++index;
                }
                if (distributionNormals == DistributionOfNormals.OnePerFace)
                {   // one normal vector for the whole face
                    for (int i = 0; i < node.NumberOfPoints; ++i)
                    {
                        theMesh.vertices[nfloat * i] = (float)nodePts[i].X;
                        theMesh.vertices[nfloat * i + 1] = (float)nodePts[i].Y;
                        theMesh.vertices[nfloat * i + 2] = (float)nodePts[i].Z;

                        // Every vertex receives the single normal nodeNmls[0].
                        theMesh.vertices[nfloat * i + 3] = (float)nodeNmls[0].X;
                        theMesh.vertices[nfloat * i + 4] = (float)nodeNmls[0].Y;
                        theMesh.vertices[nfloat * i + 5] = (float)nodeNmls[0].Z;

                        if (hasTexture == true)
                        {
                            // The UV is extended to (u, v, 1) so the 3x3 transform can rotate it;
                            // only u and v are kept.
                            float[] textCoords = new float[3] { (float)nodeUVs[i].U, (float)nodeUVs[i].V, 1.0f };

                            if (material.texture.isIdentity == false)
                            {
                                mxMatrix.multiplyMatrix3x3Vector3(material.texture.transform, textCoords, vt);
                                textCoords[0] = vt[0];
                                textCoords[1] = vt[1];
                            }

                            theMesh.vertices[nfloat * i + 6] = (float)(textCoords[0] * material.texture.scalingU);
                            // V is flipped after scaling, so a scaled v of 0.25 is stored as 0.75.
                            theMesh.vertices[nfloat * i + 7] = 1 - (float)(textCoords[1] * material.texture.scalingV);
                        }
                    }
                }
                else if (distributionNormals == DistributionOfNormals.AtEachPoint)
                {   // one normal vector for each point
                    for (int i = 0; i < node.NumberOfPoints; i++)
                    {
                        theMesh.vertices[nfloat * i] = (float)nodePts[i].X;
                        theMesh.vertices[nfloat * i + 1] = (float)nodePts[i].Y;
                        theMesh.vertices[nfloat * i + 2] = (float)nodePts[i].Z;

                        theMesh.vertices[nfloat * i + 3] = (float)nodeNmls[i].X;
                        theMesh.vertices[nfloat * i + 4] = (float)nodeNmls[i].Y;
                        theMesh.vertices[nfloat * i + 5] = (float)nodeNmls[i].Z;

                        if (hasTexture == true)
                        {
                            float[] textCoords = new float[3] { (float)nodeUVs[i].U, (float)nodeUVs[i].V, 1.0f };

                            if (material.texture.isIdentity == false)
                            {
                                mxMatrix.multiplyMatrix3x3Vector3(material.texture.transform, textCoords, vt);
                                textCoords[0] = vt[0];
                                textCoords[1] = vt[1];
                            }

                            theMesh.vertices[nfloat * i + 6] = (float)(textCoords[0] * material.texture.scalingU);
                            theMesh.vertices[nfloat * i + 7] = 1 - (float)(textCoords[1] * material.texture.scalingV);
                        }
                    }
                }
            }
            else
            {
                // With a normal per facet, vertices are duplicated per corner: 4 facets give 12
                // vertices, and the indices are simply 0..11 in order.
                theMesh.numVertices = (uint)(node.NumberOfFacets * 3);
                theMesh.numIndices  = (uint)(node.NumberOfFacets * 3);
                theMesh.vertices    = new float[(long)nfloat * theMesh.numVertices];
                theMesh.indices     = new uint[theMesh.numIndices];
                theMesh.vertexFormat = scene.findVertexFormat(3, true, hasTexture, false);
                int index = 0;
                foreach (PolymeshFacet currentFacet in node.GetFacets())
                {
                    theMesh.indices[index * 3] = (uint)(index * 3);
                    theMesh.indices[index * 3 + 1] = (uint)(index * 3 + 1);
                    theMesh.indices[index * 3 + 2] = (uint)(index * 3 + 2);

                    int[] vids = new int[3] { currentFacet.V1, currentFacet.V2, currentFacet.V3 };
                    for (int vi = 0; vi < 3; vi++)
                    {
                        int index2 = index * 3 + vi;
                        theMesh.vertices[nfloat * index2] = (float)nodePts[vids[vi]].X;
                        theMesh.vertices[nfloat * index2 + 1] = (float)nodePts[vids[vi]].Y;
                        theMesh.vertices[nfloat * index2 + 2] = (float)nodePts[vids[vi]].Z;

                        // nodeNmls[index] is the facet's normal, copied to all three of its
                        // corners.
                        theMesh.vertices[nfloat * index2 + 3] = (float)nodeNmls[index].X;
                        theMesh.vertices[nfloat * index2 + 4] = (float)nodeNmls[index].Y;
                        theMesh.vertices[nfloat * index2 + 5] = (float)nodeNmls[index].Z;

                        if (hasTexture == true)
                        {
                            // UVs are still taken per point through vids, so duplicated corners of
                            // one point get the same texture coordinate.
                            float[] textCoords = new float[3] { (float)nodeUVs[vids[vi]].U, (float)nodeUVs[vids[vi]].V, 1.0f };

                            if (material.texture.isIdentity == false)
                            {
                                mxMatrix.multiplyMatrix3x3Vector3(material.texture.transform, textCoords, vt);
                                textCoords[0] = vt[0];
                                textCoords[1] = vt[1];
                            }

                            theMesh.vertices[nfloat * index2 + 6] = (float)(textCoords[0] * material.texture.scalingU);
                            theMesh.vertices[nfloat * index2 + 7] = 1 - (float)(textCoords[1] * material.texture.scalingV);
                        }
                    }
                    ++index;
                }
            }

            if (theMesh.numIndices == 0 || theMesh.numVertices == 0) return null; // empty mesh

            // double sided mesh
            if (twoSided == true)
            {
                // Each triangle (a, b, c) becomes (a, b, c) followed by (a, c, b), so the back
                // face has the opposite winding; triangle i/3 writes output slots i*2 to i*2+5,
                // e.g. i = 3 fills slots 6 to 11.
                uint[] newIndices = new uint[theMesh.numIndices * 2];
                for( int i = 0; i < theMesh.numIndices; i += 3 )
                {
                    newIndices[i*2] = theMesh.indices[i];
                    newIndices[i*2+1] = theMesh.indices[i+1];
                    newIndices[i*2+2] = theMesh.indices[i+2];

                    newIndices[i*2+3] = theMesh.indices[i];
                    newIndices[i*2+4] = theMesh.indices[i+2];
                    newIndices[i*2+5] = theMesh.indices[i+1];
                }
                theMesh.indices = newIndices;
                theMesh.numIndices *= 2;
            }

            return theMesh;
        }
    }
}
