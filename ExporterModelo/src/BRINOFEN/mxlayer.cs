/*
 * Holds one layer: an id, a name, visibility, an RGBA colour and the nodes placed on it, with
 * isUsed left false until something sets it.
 */
using System.Collections.Generic;

namespace BRINOFEN
{
    public class mxLayer
    {
        //! Constructor
        /*!
        Initializes some variables
        */

        public mxLayer()
        {
            name = string.Empty;

            color = new float[4];
            // All four colour components start at 1.0.
            color[0] = color[1] = color[2] = color[3] = 1.0f;

            visible = true;
            isUsed = false;

            nodes = new List<mxNode>();
        }
        public int id;
        public string name;
        public bool visible;
        public float[] color;
        public IList<mxNode> nodes;
        public bool isUsed;
    }
}
