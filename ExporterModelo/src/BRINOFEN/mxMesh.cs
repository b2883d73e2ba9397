/*
 * Holds a mesh's flat vertex floats laid out by vertexFormat, its indices and counts; pos is its
 * index after the exporter sorts meshes.
 */
using System.Collections.Generic;

namespace BRINOFEN
{
  public class mxMesh
  {
    public string name;
    public int pos;
    public mxVertexFormat vertexFormat;
    public float[] vertices;
    public uint[] indices;
    public uint numVertices;
    public uint numIndices;

    public List<mxNode> nodes;

    public mxMesh()
    {
      this.nodes = new List<mxNode>();
    }
  }
}
