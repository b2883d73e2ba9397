/*
 * Collects everything exported from one Revit model under a single file name: levels, rooms,
 * family parameter records, a map from parameter name to unit, and instances grouped first by
 * level and then by element id. Each add method only grows the collections, and duplicates are
 * dropped rather than replaced, so the first record for a key is the one that stays. The entrance
 * flag is false until setEntranceFile is called.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ExporterModelo;

namespace BRINOFEN
{
    public class mxDocument
    {
        // Constructor
        public mxDocument(string f)
        {
            fileName = f;
            elements = new Dictionary<string, Dictionary<long, MyInstance>>();
            levels = new List<mxLevel>();
            rooms = new List<mxRoom>();

            families = new Dictionary<string, BimInfo>();
            units = new Dictionary<string, string>();
            entrance = false;
        }
        
        // Add information ----
        public void addLevels(Document doc)
        {
            // Union drops levels already in the list, judged by the element type's default
            // equality, and keeps the order in which they were first seen; calling it again with
            // the same document adds nothing equal to what is there.
            levels = levels.Union(ParseLevel.get(doc)).ToList();
        }
        public void addRooms(Document doc)
        {
            rooms = rooms.Union(ParseRoom.get(doc)).ToList();
        }

        public void addFamily(Element type, Document doc, string familyName)
        {
            // The first call for a family name wins, and later calls with other parameters for the
            // same name are ignored.
            if (!families.ContainsKey(familyName))
            {
                var f = new BimInfo();
                f.isFamily = true;
                f.fileName = fileName;
                f.family = familyName;
                ParseBim.getParameter(type, doc, f.parameters);
                families.Add(familyName, f);
            }
        }

        public void addUnits(global::System.Collections.Generic.SortedDictionary<string, ExporterModelo.mxParameter> parameters)
        {

            foreach (KeyValuePair<string, mxParameter> parameter in parameters)
            {
                Autodesk.Revit.DB.Parameter revitParameter = parameter.Value._parameter;
                // Units are keyed by parameter definition name, so two parameters with the same
                // name share the first unit found.
                if (!units.ContainsKey(revitParameter.Definition.Name))
                {
                    var unitType = ParseUnit.get(revitParameter.Definition.GetSpecTypeId());
                    // A parameter whose spec maps to an empty unit string gets no entry at all.
                    if (unitType != "")
                    {
                        units.Add(revitParameter.Definition.Name, unitType);
                    }
                }
            }
        }

        public void addElement(MyInstance instance)
        {
            // Instances are bucketed by the level string in their BIM info, and a level's bucket
            // is created the first time one of its instances arrives.
            var key = instance.bimInfo.level;
            if (!elements.ContainsKey(key))
            {
                elements.Add(key, new Dictionary<long, MyInstance>());
            }
            // An id already present on that level keeps its original instance.
            if (!elements[key].ContainsKey(instance.id))
            {
                elements[key].Add(instance.id, instance);
            }
        }

        public void setEntranceFile()
        {
            entrance = true;
        }



        public Dictionary<string, Dictionary<long, MyInstance>> elements;

        public List<mxLevel> levels;
        public List<mxRoom> rooms;

        public Dictionary<string, BimInfo> families;

        public Dictionary<string, string> units;

        public string fileName;
        public bool entrance;
    }
}
