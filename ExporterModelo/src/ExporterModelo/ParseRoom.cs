using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BRINOFEN;
using System.Collections.Generic;

namespace ExporterModelo
{
    class ParseRoom
    {
        /// <summary>
        /// Returns every room in the document with its number, name, area, bounding box and
        /// location point, all in Revit internal units (feet); an unplaced room keeps the empty box
        /// and the zero location.
        /// </summary>
        public static List<mxRoom> get(Document document)
        {
            List<mxRoom> res = new List<mxRoom>();
            FilteredElementCollector collector = new FilteredElementCollector(document).OfClass(typeof(SpatialElement));
            foreach (Element e in collector)
            {
                // Areas and spaces are spatial elements too.
                Room room = e as Room;
                if (room == null) continue;

                mxRoom r = new mxRoom();
                r.Number = room.Number;
                r.Name = room.Name;
                r.Area = (float)room.Area;
                BoundingBoxXYZ box = room.get_BoundingBox(null);
                if (box != null)
                {
                    r.BBox = new float[] { (float)box.Min.X, (float)box.Min.Y, (float)box.Min.Z, (float)box.Max.X, (float)box.Max.Y, (float)box.Max.Z };
                }
                LocationPoint location = room.Location as LocationPoint;
                if (location != null)
                {
                    r.Location = new float[] { (float)location.Point.X, (float)location.Point.Y, (float)location.Point.Z };
                }
                res.Add(r);
            }
            return res;
        }
    }
}
