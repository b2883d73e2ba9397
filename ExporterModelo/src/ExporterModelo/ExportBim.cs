/*
 * Writes BIM metadata for one or more Revit documents into a single JSON-style text file. The
 * input is a tree of MyInstance nodes (root, element, instance and link), each holding meshes, a
 * transform, views, optional BimInfo and scene node indices. InstanceUniqueKey gives equality and
 * hashing over a link id, an element id, a node count and a set of material ids. ExportBim.write
 * first walks the tree to register each qualifying element with its mxDocument. It then writes one
 * object per document with elements, families, levels, rooms, units and links sections, built by
 * hand with explicit comma placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Autodesk.Revit.DB;
using System.IO;
using Newtonsoft.Json;

namespace ExporterModelo
{


    //Describes a BIM instance
    public class InstanceUniqueKey : IEquatable<InstanceUniqueKey>
    {
        int m_linkId = 0;
        public long m_elementId = 0;
        int m_nodeCount = 0;
        /// <summary>
        /// Material ids are held in a set, so adding the same id twice changes neither hashing nor
        /// equality.
        /// </summary>
        HashSet<long> m_materialIds = new HashSet<long>();

        public InstanceUniqueKey(int linkId, long elementId, int nodeCount)
        {
            m_linkId = linkId;
            m_elementId = elementId;
            m_nodeCount = nodeCount;
        }

        public void AddMaterialId(long id)
        {
            if (!m_materialIds.Contains(id))
            {
                m_materialIds.Add(id);
            }
        }

        /// <summary>
        /// Folds the three scalars and every material id together by multiplying by 23 and adding,
        /// starting from 17; element and material ids are cut down to int first. For example, link
        /// 0, element 5, node count 1 and no materials give 17*23+0=391, then 391*23+5=8998, then
        /// 8998*23+1=206955.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + m_linkId;
            hash = hash * 23 + (int)(m_elementId);
            hash = hash * 23 + m_nodeCount;
            foreach (long i in m_materialIds)
            {
                hash = hash * 23 + (int)(i);
            }
            return hash;
        }




        /// <summary>
        /// Two keys match when their link id, element id and node count are equal and every
        /// material id of other is also found in this key.
        /// </summary>
        public bool Equals(InstanceUniqueKey other)
        {
            if ((m_linkId != other.m_linkId)
                || (m_elementId != other.m_elementId)
                || (m_nodeCount != other.m_nodeCount))
            {
                return false;
            }

            foreach (long i in other.m_materialIds)
            {
                if (!m_materialIds.Contains(i))
                {
                    return false;
                }
            }
            return true;
        }
    }

    //暂存实例
    public class MyInstance
    {
        // Global data
        public long id;
        /// <summary>
        /// Holds one of the constants below: ROOT, ELEMENT, INSTANCE or LINK.
        /// </summary>
        public int type;
        public List<MyInstance> instances;
        /// <summary>
        /// Each entry pairs a material with the mesh drawn in it.
        /// </summary>
        public List<Tuple<BRINOFEN.mxMaterial, BRINOFEN.mxMesh>> nodes;
        public Transform transform;
        public BRINOFEN.mxLayer layer;
        // Active instance data
        public List<BRINOFEN.mxView> views;
        // bim data
        public BimInfo bimInfo;
        public bool isSectioned;
        // Bim tab data
        public List<int> sceneNodes;

        /// <summary>
        /// ROOT is -1, and ELEMENT, INSTANCE and LINK are 0, 1 and 2. Only ELEMENT nodes are
        /// written to the elements section.
        /// </summary>
        public const int ROOT = -1;
        public const int ELEMENT = 0;
        public const int INSTANCE = 1;
        public const int LINK = 2;

        public MyInstance(long id, BRINOFEN.mxLayer layer, Transform transform, int type)
        {
            this.id = id;
            this.type = type;
            this.instances = new List<MyInstance>();
            this.nodes = new List<Tuple<BRINOFEN.mxMaterial, BRINOFEN.mxMesh>>();
            // The transform is copied into a new Transform rather than stored by reference.
            this.transform = new Transform(transform);
            this.sceneNodes = new List<int>();
            this.layer = layer;
            this.views = new List<BRINOFEN.mxView>();
            this.isSectioned = false;
            this.bimInfo = null;
        }

        /// <summary>
        /// Builds a sibling with the same id, layer, type and BimInfo under a new transform. The
        /// new lists hold the same node tuples and child instances as this one, while views and
        /// sceneNodes start empty and isSectioned starts false.
        /// </summary>
        public MyInstance clone(Transform transform)
        {
            MyInstance ret = new MyInstance(this.id, this.layer, transform, this.type);
            this.nodes.ForEach(item => ret.nodes.Add(item));
            this.instances.ForEach(item => ret.instances.Add(item));
            ret.bimInfo = this.bimInfo;
            return ret;
        }

        /// <summary>
        /// With isRecursive set, the view is also added to every descendant, depth first.
        /// </summary>
        public void addView(BRINOFEN.mxView view, bool isRecursive = false)
        {
            this.views.Add(view);
            if (isRecursive) {
                foreach ( MyInstance item in this.instances){
                    item.addView(view, isRecursive);
                }
            }
        }

            
    }

    //输出bim文件
    public class ExportBim
    {
        /// <summary>
        /// CollectElements must run before any writing, because it fills each mxDocument's elements
        /// from the tree. The file is one object keyed by each document's fileName, and each entry
        /// holds elements, families, levels, rooms, units and links in that order. Every section
        /// except links ends with a comma because another section follows it.
        /// </summary>
        public static void write(string outputFilePath, 
                MyInstance rootInstance,
                Dictionary<string, BRINOFEN.mxDocument> bimDoc)
        {
            // collect all element nodes 
            CollectElements(rootInstance, bimDoc);
            // FileMode.Create empties any file that already exists at this path.
            FileStream bimStream = new FileStream(outputFilePath , FileMode.Create);

            // The key list is taken once so that writeLinks can name the other files for each
            // document.
            List<string> fileNames = bimDoc.Keys.ToList<string>();

            using (StreamWriter s = new StreamWriter(bimStream))
             {
                // json start
                s.Write("{\n");
                int i = 0;
                foreach (KeyValuePair< string, BRINOFEN.mxDocument> item in bimDoc)
                {
                    BRINOFEN.mxDocument document = item.Value;
                    // file-level write start
                    s.Write(" \"" + document.fileName + "\": {\n");

                    // elements
                    writeElements(s, document.elements);

                    // families
                    writeFamily( s, document.families);

                    // levels
                    writeLevel( s, document.levels);

                    // rooms
                    writeRoom( s, document.rooms);

                    // units
                    writeUnit( s,document.units);

                    // links files
                    writeLinks( s, document,fileNames);

                    // file-level write end
                    if(i == bimDoc.Count-1){
                        // The last document gets no trailing comma, so the outer object stays well
                        // formed.
                        s.Write(" }\n");
                    } else {
                        s.Write(" },\n");
                    }
                    i++;
                }
                // json end
                s.Write("}");
            }
            



            // Disposing the StreamWriter already closed this stream, so this call has no further
            // effect.
            bimStream.Dispose();
        }

        /// <summary>
        /// Registers only ELEMENT nodes that have at least one parameter and at least one scene
        /// node. This guarantee lets writeElement and getNodes drop a trailing comma without
        /// checking for empty lists. Such an element's bimInfo.fileName must be a key of bimDoc, or
        /// the indexer throws KeyNotFoundException. Children are visited under every node, whatever
        /// its type.
        /// </summary>
        private static void CollectElements(MyInstance instance,Dictionary< string, BRINOFEN.mxDocument> bimDoc)
        {
            if (instance.type == MyInstance.ELEMENT && instance.bimInfo.parameters.Count>0 && instance.sceneNodes.Count>0)
            {
                //修改json文件生成的问题，为了做资源合并，允许Level为Null
                instance.bimInfo.level = instance.bimInfo.level == ""? "Untitled": instance.bimInfo.level;
                bimDoc[instance.bimInfo.fileName].addElement(instance);
            }

            foreach (MyInstance subinstance in instance.instances)
            {
                CollectElements(subinstance, bimDoc);
            }
        }

        /// <summary>
        /// Writes one element as an object keyed by its id, with P, C, F, T and N members. P is one
        /// string holding the comma-joined parameter values inside braces, so values a and b give
        /// "P":"{a,b}". In the family and type names, quotes are escaped and tabs become spaces.
        /// </summary>
        private static void writeElement(StreamWriter s, MyInstance instance)
        {
            //将MyInstance顺序赋值 
            StringBuilder sb = new StringBuilder(512);
            //对于元素 write:"0" key:id  write:"{#:'_'}" 
            sb.Append("    \"").Append(instance.id.ToString().
                            Replace("\"", "\\\"").Replace("\t", " "))
                            .Append("\": {\n");

           s.Write(sb.ToString());
            sb.Clear();

            StringBuilder builder = new StringBuilder(512);
            foreach (var item in instance.bimInfo.parameters)
            {
                builder.Append(item.Value.ToString()).Append(",");
            }
            // Drops the trailing comma; there is always one to drop, because CollectElements
            // passes only elements with parameters.
            builder.Remove(builder.Length - 1, 1);
            sb.Append("     \"P\":\"{").Append(builder.ToString()).Append("}\",\n");

            //category family type
            sb.Append("     \"C\":\"").Append(instance.bimInfo.category).Append("\",\n");
            sb.Append("     \"F\":\"").Append(instance.bimInfo.family.Replace("\"", "\\\"").Replace("\t", " ")).Append("\",\n");
            sb.Append("     \"T\":\"").Append(instance.bimInfo.type.Replace("\"", "\\\"").Replace("\t", " ")).Append("\",\n");
            
            //node
            sb.Append("     \"N\":[" ).Append(getNodes(instance)).Append("]\n");
            //end
            sb.Append("    }");
           s.Write(sb.ToString());
        }

        /// <summary>
        /// Joins the scene node indices with commas, so 3, 7 and 9 give 3,7,9. The final Remove
        /// needs at least one index, which CollectElements ensures.
        /// </summary>
        private static String getNodes (MyInstance instance)
        {
            StringBuilder sb = new StringBuilder(512);
            foreach (int s in instance.sceneNodes)
            {
                sb.Append(s.ToString()).Append(",");
            }
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }
        /// <summary>
        /// Writes elements as an object keyed by level name, each holding element objects keyed by
        /// id. The counters i and j put a comma after every entry except the last one at each
        /// depth.
        /// </summary>
        private static void writeElements(StreamWriter s, 
                    Dictionary<string, Dictionary<long, MyInstance>> levelElements)
        {

            //原始顺序 write: "Untitled" key:"Untitled"  write:"{id:#}"
            s.Write("  \"elements\": {\n");
            int i = 0;
            
            foreach (KeyValuePair< string, Dictionary<long, MyInstance>> item in levelElements)                
            {
                // key
                string key = item.Key;
                // value elements
                var value = item.Value;
                s.Write("   \"" + key.Replace("\"", "\\\"").Replace("\t", " ") + "\": {\n");

                int j = 0;
                foreach (var inst in item.Value){
                    writeElement(s, inst.Value);
                    if(j != value.Count - 1){
                        s.Write(",\n");
                    } else {
                        s.Write("\n");
                    }
                    j++;
                }
                if(i == levelElements.Count-1) {
                    s.Write("   }\n");
                }else{
                    s.Write("   },\n");
                }
                i++;
            }
            // Closes with a comma because the families section follows.
            s.Write("  },\n");
        }




        //family parameters
        private static void writeFamily(StreamWriter s, Dictionary<string, BimInfo> families)
        {
            // Each family that has parameters is written as "name": "{v1,v2}", the same packed
            // string form as an element's P.
            StringBuilder sb = new StringBuilder(512);
            int i = 0;
            s.Write("  \"families\": {\n");
            foreach (var item in families)
            {
                BimInfo family = item.Value;
                // A family without parameters writes no key; a comma goes only between written families.
                if (family.parameters.Count > 0)
                {
                    if (i++ > 0) s.Write(",\n");
                    sb.Append("   \"").Append(family.family.Replace("\"", "\\\"").Replace("\t", " ")).Append("\": \"{");
                    s.Write(sb.ToString());
                    sb.Clear();
                    
                    foreach (var parameter in family.parameters)
                    {
                        sb.Append(parameter.Value.ToString()).Append(",");
                    }
                    // The enclosing check ensures at least one parameter, so a trailing comma is
                    // there to remove.
                    sb.Remove(sb.Length - 1, 1);

                    sb.Append("}\"");
                    s.Write(sb.ToString());
                    sb.Clear();
                }
            }
            // The leading newline ends the last family line. When no family is written, the
            // section is an empty object.
            s.Write("\n  },\n");
        }

        //write level 
        private static void writeLevel(StreamWriter s , List<BRINOFEN.mxLevel> levels)
        {
            // Each level maps its escaped name to its height, written as a string value; every
            // level except the last is followed by a comma.
            StringBuilder sb = new StringBuilder(512);
            s.Write("  \"levels\": {\n");
            for (int i = 0; i < levels.Count; i++) 
            {
                sb.Append("   \"").Append(levels[i].levelName.Replace("\"", "\\\"").Replace("\t", " ")).Append("\":");
                sb.Append(" \"").Append(levels[i].height).Append("\"");
                s.Write(sb.ToString());
                sb.Clear();
                if (i == levels.Count - 1) 
                {
                    s.Write("\n");
                } else {
                    s.Write(",\n");
                }
            }
            s.Write("  },\n");
        }



        /// <summary>
        /// Each room becomes an object keyed by its name and holds number, a six-value bbox, area
        /// and a three-value position. The name is rewritten in the room object itself before use:
        /// a CRLF becomes a space and any LF left is dropped, so "A\r\nB" gives "A B" but "A\nB"
        /// gives "AB". The number turns both into spaces instead.
        /// </summary>
        private static void writeRoom(StreamWriter s, List <BRINOFEN.mxRoom> rooms)
        {
            StringBuilder sb = new StringBuilder(256);
            s.Write("  \"rooms\": {\n");
            for ( int i = 0; i < rooms.Count; i++) 
            {
                BRINOFEN.mxRoom room = rooms[i];
                room.Name = room.Name.Replace("\r\n", " ");
                room.Name = room.Name.Replace("\n", string.Empty);
                sb.Append("   \"").Append(room.Name.Replace("\"", "\\\"").Replace("\t", " ")).Append("\": {\n");
                sb.Append("    \"number\":\"").Append(room.Number.ToString().Replace("\r\n", " ").Replace("\n", " ").Replace("\"", "\\\"").Replace("\t", " ")).Append("\",\n");
                sb.Append("    \"bbox\": [");
                // Each number uses three decimals with a decimal point, whatever the culture, and
                // any comma is removed so that it cannot break the array. For example 1234.5 is
                // written as 1234.500.
                sb.Append(room.BBox[0].ToString("F3", CultureInfo.InvariantCulture).Replace(",","")).Append(",");
                sb.Append(room.BBox[1].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append(",");
                sb.Append(room.BBox[2].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append(",");
                sb.Append(room.BBox[3].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append(",");
                sb.Append(room.BBox[4].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append(",");
                sb.Append(room.BBox[5].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append("],\n");
                sb.Append("    \"area\":");
                sb.Append(room.Area.ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append(",\n");
                sb.Append("    \"position\": [");
                sb.Append(room.Location[0].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append(",");
                sb.Append(room.Location[1].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append(",");
                sb.Append(room.Location[2].ToString("F3", CultureInfo.InvariantCulture).Replace(",", "")).Append("]\n   }");
                s.Write(sb.ToString());
                sb.Clear();
                if (i != rooms.Count - 1) 
                {
                    s.Write(",\n");
                } else{
                    s.Write("\n");
                }
            }
            s.Write("  },\n");
        }


        /// <summary>
        /// total is the index of the last entry, and the comma is left off that one. With an empty
        /// map, total is -1 and nothing is written between the braces. Keys are escaped; values are
        /// written unchanged.
        /// </summary>
        private static void writeUnit(StreamWriter s, Dictionary<string,string> unitInfo)
        {
            StringBuilder sb = new StringBuilder(512);
            s.Write("  \"units\": {\n");
            int i = 0;
            int total = unitInfo.Count - 1;

            foreach (var item in unitInfo)
            {
                sb.Append("   \"").Append(item.Key.Replace("\"", "\\\"").Replace("\t", " ")).Append("\":");
                sb.Append("\"").Append(item.Value).Append("\"");
                if (i != total)
                {
                    sb.Append(",\n");
                } else
                {
                    sb.Append("\n");
                }
                s.Write(sb.ToString());
                sb.Clear();
                i++;
            }
            s.Write("  },\n");

        }

        /// <summary>
        /// Only the entrance document lists the other documents' file names, and only when more
        /// than one document is exported; every other document gets an empty array. The keys are
        /// unique, so at most one matches doc.fileName. With two or more keys, at least one name is
        /// therefore appended and there is a comma to remove. For keys a, b and c with entrance b,
        /// the output is "links": ["a","c"].
        /// </summary>
        private static void writeLinks(StreamWriter s, BRINOFEN.mxDocument doc, List<string> fileNames)
        {
            StringBuilder sb = new StringBuilder(512);
            s.Write("  \"links\": [");

            //if there are multiple revit files, create a node 
            if (doc.entrance == true && fileNames.Count > 1)
            {
                for(int i = 0; i < fileNames.Count; i++)
                {
                    if (fileNames[i] != doc.fileName) {
                        sb.Append("\"").Append(fileNames[i]).Append("\",");
                    }
                }
                sb.Remove(sb.Length-1, 1);
                s.Write(sb.ToString());
            }
            // Links is the last section, so it closes without a comma.
            s.Write("]\n");

        }

    }
}
