/*
 * Holds one scene node: its element id, name, material, mesh, 4x4 transform, views, layer index,
 * function code and a six-value bounding box laid out as min x, y, z then max x, y, z. Material
 * and mesh setters ignore null, so an earlier assignment survives a null call. computeBBox reads
 * vertex positions from the mesh and passes them through the transform only when HasTransform is
 * true. A node therefore needs setMesh before computeBBox, and HasTransform as well as
 * setTransform, for the box to reflect placement. setViews merges views into the node's list
 * without repeating them.
 */
using System;
using System.Collections.Generic;

namespace BRINOFEN
{
    public class mxNode
    {
        //! Node constructor
        public mxNode()
        {
            elementId = -1;
            m_material = null;
            m_mesh = null;
            m_views = new List<mxView>();
            m_billboard = false;
            m_transform = new float[16];
            m_bbox = new float[6];
            // A layer index or function of -1 means none has been set.
            m_layerIndex = -1;

            m_function = -1;

            // The box starts inverted, with min at float.MaxValue and max at float.MinValue, so
            // the first point compared sets both ends.
            m_bbox[0] = float.MaxValue;
            m_bbox[1] = float.MaxValue;
            m_bbox[2] = float.MaxValue;

            m_bbox[3] = float.MinValue;
            m_bbox[4] = float.MinValue;
            m_bbox[5] = float.MinValue;

            // The transform starts as identity, so a node with HasTransform set but no
            // setTransform call still gets untransformed bounds.
            mxMatrix.identityMatrix4x4(m_transform);
        }

        //! Return node's material
        public mxMaterial Material
        {
            get { return m_material; }
        }

        //! Return node's mesh
        public mxMesh Mesh
        {
            get { return m_mesh; }
        }

        //! Return node's Bounding Box
        public float[] BBox
        {
            get { return m_bbox; }
        }

        public int Layer
        {
            get { return m_layerIndex; }
            set { m_layerIndex = value; }

        }

        //! Return the node's transform
        public float[] Transform
        {
            get { return m_transform; }
        }

        public void setMaterial(mxMaterial material)
        {
            if (material != null)
            {
                m_material = material;
                // Assigning a material also marks it as used, which is how materials referenced by
                // some node can be told apart.
                m_material.isUsed = true;
            }
        }

        public bool HasTransform
        {
            get
            {
                return m_hasTransform;
            }
            set
            {
                m_hasTransform = value;

            }
        }

        public bool Billboard
        {
            get
            {
                return m_billboard;
            }
            set { m_billboard = value; }
        }

        public void setMesh(mxMesh mesh)
        {
            if (mesh != null)
                m_mesh = mesh;
        }

        //! Return the vector of views this node belongs to
        public List<mxView> Views
        {
            get { return m_views; }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        //! Sets the node's local transformation
        public void setTransform(float[] transform)
        {
            mxMatrix.copyMatrix4x4(m_transform, transform);
        }

        //! Sets the views 
        public void setViews(global::System.Collections.Generic.IList<mxView> views)
        {
            // views must hold at least one entry, since index 0 is read unchecked; that first view
            // is appended without the duplicate check applied to the rest.
            m_views.Add(views[0]);

            for (var i = 1; i < views.Count; ++i)
            {
                bool found = false;

                for (var j = 0; j < m_views.Count; ++j)
                {
                    // This is reference comparison, because mxView defines no equality of its own,
                    // so two distinct views with equal fields are both kept.
                    if (m_views[j] == views[i])
                    {
                        found = true;
                    }
                }

                if (!found)
                    m_views.Add(views[i]);
            }
        }

        public int Function
        {
            get { return m_function; }
            set { m_function = value; }
        }


        //! Computes the bounding box
        public void computeBBox()
        {
            // The box is reset on every call, so a node without a mesh ends up with the inverted
            // sentinel box, where min is greater than max.
            m_bbox[0] = float.MaxValue;
            m_bbox[1] = float.MaxValue;
            m_bbox[2] = float.MaxValue;

            m_bbox[3] = float.MinValue;
            m_bbox[4] = float.MinValue;
            m_bbox[5] = float.MinValue;

            if (m_mesh == null)
                return;

            var point = new float[3];
            // The vertex stride is given in bytes and the buffer holds 4-byte floats, so dividing
            // by 4 gives floats per vertex; with a 32-byte stride, vertex 2's position sits at
            // floats 16, 17 and 18. Only the first three floats of each vertex are read as x, y
            // and z.
            var stride = m_mesh.vertexFormat.stride / 4;
            if (m_hasTransform == false)
            {
                for (var i = 0u; i < m_mesh.numVertices; ++i)
                {
                    point[0] = m_mesh.vertices[(int)(i * stride) + 0];
                    point[1] = m_mesh.vertices[(int)(i * stride) + 1];
                    point[2] = m_mesh.vertices[(int)(i * stride) + 2];

                    m_bbox[0] = Math.Min(point[0], m_bbox[0]);
                    m_bbox[1] = Math.Min(point[1], m_bbox[1]);
                    m_bbox[2] = Math.Min(point[2], m_bbox[2]);

                    m_bbox[3] = Math.Max(point[0], m_bbox[3]);
                    m_bbox[4] = Math.Max(point[1], m_bbox[4]);
                    m_bbox[5] = Math.Max(point[2], m_bbox[5]);
                }
            }
            else
            {
                var transformedPoint = new float[3];

                for (var i = 0u; i < m_mesh.numVertices; ++i)
                {
                    point[0] = m_mesh.vertices[(int)(i * stride) + 0];
                    point[1] = m_mesh.vertices[(int)(i * stride) + 1];
                    point[2] = m_mesh.vertices[(int)(i * stride) + 2];

                    // Each vertex is transformed before comparison, so the result is an
                    // axis-aligned box in the transformed space rather than a transformed local
                    // box.
                    mxMatrix.multiplyMatrix4x4Vector3(m_transform, point, transformedPoint);

                    m_bbox[0] = Math.Min(transformedPoint[0], m_bbox[0]);
                    m_bbox[1] = Math.Min(transformedPoint[1], m_bbox[1]);
                    m_bbox[2] = Math.Min(transformedPoint[2], m_bbox[2]);

                    m_bbox[3] = Math.Max(transformedPoint[0], m_bbox[3]);
                    m_bbox[4] = Math.Max(transformedPoint[1], m_bbox[4]);
                    m_bbox[5] = Math.Max(transformedPoint[2], m_bbox[5]);
                }
            }
        }

        public long elementId;
        string m_name;
        mxMaterial m_material;
        mxMesh m_mesh;
        float[] m_bbox;
        float[] m_transform;

        bool m_billboard;
        bool m_hasTransform;
        int m_layerIndex;

        List<mxView> m_views;

        int m_function;
    };
}
