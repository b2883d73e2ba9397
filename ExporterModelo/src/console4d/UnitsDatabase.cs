using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace console4d
{
    /// <summary>
    /// The specs whose values mxParameter converts from internal units, with the label of the unit
    /// they are converted to.
    /// </summary>
    public static class UnitsDatabase
    {
        public static Dictionary<ForgeTypeId, string> bypassUnits = new Dictionary<ForgeTypeId, string>
        {
            { SpecTypeId.ElectricalPower, "W" },
            { SpecTypeId.ElectricalPotential, "V" }
        };
    }
}
