/*
 * Defines room and level records whose equality and hashing depend only on the name, so hash sets
 * treat same-named rooms or levels as one.
 */
using System;

using Autodesk.Revit.DB;

namespace BRINOFEN
{
  public class mxRoom
  {
    public String Number { get; set; }
    public String Name { get; set; }
    public float[] BBox { get; set; }
    public float Area { get; set; }
    public float[] Location { get; set; }

    public mxRoom()
    {
      this.Number = "-1";
      this.Name = "";

      // The extents start inverted, max values in the minimum slots and min values in the maximum
      // slots, so the first min/max merge takes real values.
      this.BBox = new float[] {float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
      this.Area = 0.0f;
      this.Location = new float[3];
    }

    public override Boolean Equals( Object obj )
    {
      // obj is cast directly, so it must be a non-null mxRoom.
      if ( ((mxRoom)obj).Name == this.Name )
      {
        return true;
      }

      return false;
    }

    public override int GetHashCode()
    {
      return this.Name.GetHashCode();
    }
  }

  public class mxLevel
  {
    public string levelName { get; set; }
    public double height { get; set; }

    public mxLevel( string l, double h )
    {
      this.levelName = l;
      this.height = h;
    }

    public override Boolean Equals( Object obj )
    {
      if ( ((mxLevel)obj).levelName == this.levelName )
      {
        return true;
      }

      return false;
    }

    public override int GetHashCode()
    {
      return this.levelName.GetHashCode();
    }
  }

}
