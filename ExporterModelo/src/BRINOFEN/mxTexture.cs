/*
 * Describes a texture's file, channel format, wrap and mipmap settings and a 9-float transform.
 * The exporter overwrites filepath and format after converting the image, and sets pos only when
 * the texture has a file.
 */
using System;

namespace BRINOFEN
{ public class mxTexture
  {
    public enum TextureFormatEnum { R, RGB, RGBA };
    public enum TextureWrapEnum { CLAMP_TO_EDGE, REPEAT };
    public int pos;

    public string filepath;
    public TextureFormatEnum format;

    public double scalingU;
    public double scalingV;
    public bool mipmap;

    public TextureWrapEnum wrapU;
    public TextureWrapEnum wrapV;

    public float[] transform;
    public Boolean isIdentity;

    public mxTexture aliasOf;

    public mxTexture()
    {
      // An empty filepath means no file; such textures are left out of scene.bin and scene.json.
      this.filepath = string.Empty;
      this.format = TextureFormatEnum.RGBA;

      this.scalingU = 1.0;
      this.scalingV = 1.0;

      this.mipmap = false;

      this.wrapU = TextureWrapEnum.CLAMP_TO_EDGE;
      this.wrapV = TextureWrapEnum.CLAMP_TO_EDGE;

      this.isIdentity = true;
	  this.aliasOf = null;

      this.transform = new float[9];
      mxMatrix.identityMatrix3x3( this.transform );
    }
  }
}
