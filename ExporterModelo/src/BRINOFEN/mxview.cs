/*
 * Holds one camera: its eye position, view direction, perspective or orthographic mode, field of
 * view, ortho height, distance and the names of visible layers. centralize shifts and rescales the
 * camera into a recentred, rescaled scene.
 */
using System.Collections.Generic;

namespace BRINOFEN
{
    public class mxView
    {
        //! Constructor, initializes some variables
        public mxView()
        {
            name = string.Empty;
            isPerspective = false;
            height = 1.0;

            fov = 45;

            eye = new double[3];
            eye[0] = 15.0f;
            eye[1] = 0.0f;
            eye[2] = 0.0f;

            distance = 1.0f;

            viewDirection = new double[3];
            viewDirection[0] = -1.0f;
            viewDirection[1] = 0.0f;
            viewDirection[2] = 0.0f;

            layers = new List<string>();
        }

        //! Translate and scale the view 
        /*!
        \param center    Translate vector
        \param invScale  Scale value
        */
        public void centralize(float[] center, float invScale)
        {
            // The eye is translated by minus center and then scaled; for example, eye (15, 0, 0)
            // with center (5, 0, 0) and invScale 0.1 becomes (1, 0, 0). viewDirection is left
            // alone, since a translation and a uniform scale do not change a direction.
            eye[0] = (eye[0] - center[0]) * invScale;
            eye[1] = (eye[1] - center[1]) * invScale;
            eye[2] = (eye[2] - center[2]) * invScale;

            if (isPerspective)
            {
                distance *= invScale;
            }
            else // orthographic camera
            {
                // For orthographic views the distance is reset to a fixed 2.5 instead of being
                // scaled, and the visible extent follows the scaled height.
                distance = 2.5;
                height *= invScale;
            }
        }

        public string name;
        public bool isPerspective;
        public double height;
        public double fov;
        public double[] eye;
        public double distance;
        public double[] viewDirection;

        public List<string> layers;
    };
}
