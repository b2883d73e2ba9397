using Autodesk.Revit.DB;
using console4d;

namespace ExporterModelo
{
    class ParseUnit
    {
        /// <summary>
        /// Returns the unit label for a parameter spec, or "" when the spec has no known unit.
        /// </summary>
        public static string get(ForgeTypeId spec)
        {
            string label;
            return UnitsDatabase.bypassUnits.TryGetValue(spec, out label) ? label : "";
        }
    }
}
