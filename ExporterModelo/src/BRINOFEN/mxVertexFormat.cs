/*
 * Describes a vertex layout and the primitive type its meshes are drawn with.
 */
using System;

namespace BRINOFEN
{
  public class mxVertexFormat
  {
    public const Int32 POINTS = 0;
    public const Int32 LINES = 1;
    public const Int32 TRIANGLES = 3;

    public Int32 id;
    public Int32 pos;
    public UInt32 primitive;
    public Boolean hasNormal;
    public Boolean hasTexCoord;
    public Boolean hasColor;
    public UInt32 stride;
    public Boolean isUsed;
    public mxVertexFormat( UInt32 prim, Boolean normal, Boolean uv, Boolean vertexColor )
    {
      primitive = prim;
      hasNormal = normal;
      hasTexCoord = uv;
      hasColor = vertexColor;
      // Bytes per vertex, all attributes being 4-byte floats: 12 for position, 12 for normal, 8
      // for texcoord and 16 for color; e.g. normal and texcoord give 32.
      stride = (UInt32)(12 + (hasNormal ? 12 : 0) + (hasTexCoord ? 8 : 0) + (hasColor ? 16 : 0));

      // Packs the primitive above three flag bits, so TRIANGLES with normal and texcoord gives
      // 24|4|2 = 30.
      id = (Int32)(primitive << 3) | ((hasNormal ? 1 : 0) << 2) | ((hasTexCoord ? 1 : 0) << 1) | ((hasColor ? 1 : 0) << 0);
      this.isUsed = false;
    }
  }
}
