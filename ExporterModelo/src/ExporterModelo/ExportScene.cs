/*
 * Writes an instance tree to a file as an indented XML-like outline and links scene nodes to the
 * element that owns them. write resets the shared static state and then walks the tree depth
 * first, writing each instance as begin, body and end. Node ids come from one running counter, so
 * they follow visiting order, and that counter also indexes the scene's node list.
 */
using System.IO;
using System.Text;

namespace ExporterModelo
{
    public class ExportScene
    {
        #region Scene
        /// <summary>
        /// Running node id shared by all recursive calls. write resets it to 0, so every export
        /// numbers nodes from 0 and must visit them in the same order as the scene's node list.
        /// </summary>
        private static int nodeIndex = 0;
        /// <summary>
        /// Scene whose nodes receive element ids during the walk; write sets it before any body
        /// call reads it.
        /// </summary>
        private static BRINOFEN.mxScene myScene = null;
        #endregion

        public static void write(string outputFilePath, MyInstance rootInstance,BRINOFEN.mxScene scene)
        {
            nodeIndex = 0;
            myScene = scene;
            FileStream fs = new FileStream(outputFilePath, FileMode.Create);
            int depth = 0;
            using (StreamWriter s = new StreamWriter(fs))
            {
                writeInstanceBegin(s, rootInstance, depth);

                // The root has no element of its own, so nodes directly under it are written but
                // attached to no element.
                writeInstanceBody(s, rootInstance, null, depth);

                writeInstanceEnd(s, rootInstance, depth);
            }
            fs.Dispose();
        }

        #region Writer
        public static void writeInstanceBegin(StreamWriter s, MyInstance instance, int depth)
        {
            StringBuilder str = new StringBuilder(64);
            // Each level of depth adds one space before the opening tag.
            for (int i = 0; i < depth; i++)
            {
                str.Append(" ");
            }
            switch (instance.type)
            {
                // The root, an element, an instance and a link each write their tag; other types
                // write nothing.
                case MyInstance.ROOT:
                    {
                        str.Append("<root>\n");
                        s.Write(str.ToString());
                        break;
                    }
                case MyInstance.ELEMENT:
                    {
                        // The element tag ends without a newline, so its node tags follow on the
                        // same line.
                        str.Append("<e name=\"" + instance.id + "\">");
                        s.Write(str.ToString());
                        break;
                    }
                case MyInstance.INSTANCE:
                    {
                        // Clearing drops the indentation built above, so instance tags start at
                        // the beginning of the line.
                        str.Clear();
                        str.Append("<i name=\"" + instance.id + "\">");
                        s.Write(str.ToString());
                        break;
                    }
                case MyInstance.LINK:
                    {
                        str.Append("<l name=\"" + instance.id + "\">\n");
                        s.Write(str.ToString());
                        break;
                    }
            }
        }

        public static void writeInstanceEnd(StreamWriter s, MyInstance instance, int depth)
        {
            StringBuilder str = new StringBuilder(64);
            for (int i = 0; i < depth; i++)
            {
                str.Append(" ");
            }
            switch (instance.type)
            {
                case MyInstance.ROOT:
                    {
                        str.Append("</root>\n");
                        s.Write(str.ToString());
                        break;
                    }
                case MyInstance.ELEMENT:
                    {
                        // Element and instance closing tags skip the indentation prefix; only the
                        // root and link closing tags use it.
                        s.Write("</e>\n");
                        break;
                    }
                case MyInstance.INSTANCE:
                    {
                        s.Write("</i>");
                        break;
                    }
                case MyInstance.LINK:
                    {
                        str.Append("</l>\n");
                        s.Write(str.ToString());
                        break;
                    }
            }
        }

        /// <summary>
        /// Writes one self-closing node tag per node, then recurses into the children. When an
        /// owning element is known, it stamps each node's scene entry with that element's id, and
        /// the element records the node index. Example: a root with 2 nodes and a child element
        /// with 3 gives ids 0 and 1 unattached, then 2, 3 and 4 attached.
        /// </summary>
        public static void writeInstanceBody(StreamWriter s, MyInstance instance, MyInstance elementInstance, int depth)
        {
            int nodeCount = instance.nodes.Count;
            StringBuilder str = new StringBuilder(64);
            for (int i = 0; i < nodeCount; ++i)
            {
                str.Append("<n id=\"" + nodeIndex.ToString() + "\" />");
                s.Write(str.ToString());
                str.Clear();
                if (elementInstance != null)
                {
                    // The scene's node list needs an entry at every index reached here; a shorter
                    // list makes this indexing throw.
                    myScene.nodes[nodeIndex].elementId = elementInstance.id;
                    elementInstance.sceneNodes.Add(nodeIndex);
                }
                nodeIndex++;
            }
            // Children are written one level deeper than this instance.
            depth++;
            foreach (MyInstance childInstance in instance.instances)
            {
                // An element child becomes the owning element for its whole subtree; its siblings
                // that follow also keep it until another element child appears.
                if(childInstance.type == MyInstance.ELEMENT)
                {
                    elementInstance = childInstance;
                }
                writeInstanceBegin(s, childInstance, depth);
                writeInstanceBody(s, childInstance, elementInstance, depth);
                writeInstanceEnd(s, childInstance, depth);
            }
        }
        #endregion

   



    }
}
