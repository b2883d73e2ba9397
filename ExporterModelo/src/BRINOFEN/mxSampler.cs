/*
 * Describes one texture sampling mode. The exporter marks it used when a texture needs it, then
 * sets pos to its index among the used samplers.
 */
using System;

namespace BRINOFEN
{
  public class mxSampler
  {
    public int pos;
    public bool linear;
    public bool repeat;// wrap false=clampToEdge, true=repeat
    public bool mipmap;
    public string name;
    public Boolean isUsed;
    public mxSampler(String name_, byte linear_, byte repeat_, byte mipmap_)
    {
      name = name_;
      linear = linear_ > 0;
      repeat = repeat_ > 0;
      mipmap = mipmap_ > 0;
      this.isUsed = false;
      this.pos = -1;
    }
  }
}
