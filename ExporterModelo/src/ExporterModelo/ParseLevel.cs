/*
 * Returns each Level in the document as an mxLevel holding its name and elevation, in collector
 * order.
 */
using Autodesk.Revit.DB;
using BRINOFEN;
using System.Collections.Generic;

namespace ExporterModelo
{
    class ParseLevel
    {
        public static List<mxLevel> get(Document document)
        {
            List<mxLevel> res=new List<mxLevel>();
            FilteredElementCollector colLevels = new FilteredElementCollector(document);
            // OfClass(typeof(Level)) yields only Level elements, so the cast below does not
            // produce null.
            ICollection<Autodesk.Revit.DB.Element> collector = colLevels.OfClass(typeof(Level)).ToElements();
            foreach (Autodesk.Revit.DB.Element e in collector)
            {
                Autodesk.Revit.DB.Level aLevel = e as Autodesk.Revit.DB.Level;
                // The elevation is passed on as the Revit API returns it, with no unit conversion.
                double level = aLevel.Elevation;
                res.Add(new mxLevel(aLevel.Name, level));
            }
            return res;
        }
    }
}
