/*
 * Holds a material's color, opacity and optional texture plus export bookkeeping: pos is its index
 * among written materials, isUsed tells whether it is needed, and aliasOf points to an equal
 * material that replaces it. isEqual compares these exactly and is what the exporter uses to merge
 * duplicates.
 */
using System;

namespace BRINOFEN
{
  public class mxMaterial
  {
    public int pos;
    public long id;
    public string name; // Also used as metadata string
    public double[] diffuse;
    public double transparent;
    public mxTexture texture;
    public bool isUsed;
    public mxMaterial aliasOf;

    public mxMaterial()
    {
      this.pos = -1;
      this.name = "mxdefault";
      this.transparent= 1.0;
      this.texture = null;
      this.isUsed = false;
      this.diffuse = new double[3];
      this.aliasOf = null;
      this.id = -1;

      this.diffuse[0] = this.diffuse[1] = this.diffuse[2] = 1.0f;
    }

    public Boolean isEqual( mxMaterial other )
    {
      Boolean a = this.diffuse[0] == other.diffuse[0] &&
          this.diffuse[1] == other.diffuse[1] &&
          this.diffuse[2] == other.diffuse[2] &&
          this.transparent == other.transparent;

      var t = false;
      if ( this.texture != null && other.texture != null )
      {
        // Textures match when both resolve, through one level of aliasOf, to the same object; one
        // null and one set never match.
        t = (this.texture.aliasOf != null ? this.texture.aliasOf : this.texture) == (other.texture.aliasOf != null ? other.texture.aliasOf : other.texture);
      }
      else if ( this.texture == null && other.texture == null )
      {
        t = true;
      }
      return a && t;
    }
  }
}
