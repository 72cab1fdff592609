using System;
using Microsoft.DirectX;

namespace EvleDex
{
    /// <summary>
    /// A path an entity follows: a Bezier spline through knots, with the in and out vectors of
    /// each knot as its control points.
    /// </summary>
    public class NovaPath
    {
        private const int LengthSamples = 32;

        private NovaSpline spline;
        private int id;

        public int ID
        {
            get { return id; }
        }

        public string Name { get; set; }

        public NovaSpline Spline
        {
            get { return spline; }
        }

        /// <summary>
        /// Paths have their own ID space (NovaScene.GetPath, InternalPathIDDecal).
        /// </summary>
        protected internal NovaPath(int id, NovaSpline spline)
        {
            this.id = id;
            this.spline = spline;
            ComputeLengths();
        }

        /// <summary>
        /// Fills the spline's segment lengths, their share of the whole and its total length.
        /// </summary>
        public void ComputeLengths()
        {
            int segments = spline.Knots.Length - 1;
            spline.Length = 0;
            for (int i = 0; i < segments; i++)
            {
                float length = 0;
                Vector3 previous = spline.Knots[i];
                for (int s = 1; s <= LengthSamples; s++)
                {
                    Vector3 point = Segment(i, (float)s / LengthSamples);
                    length += (point - previous).Length();
                    previous = point;
                }
                spline.SegmentsLength[i] = length;
                spline.Length += length;
            }
            for (int i = 0; i < segments; i++)
                spline.LengthPercentage[i] = spline.Length > 0 ? spline.SegmentsLength[i] / spline.Length : 1.0f / segments;
        }

        /// <summary>
        /// Point of segment i (from knot i to knot i+1) at u in [0,1].
        /// </summary>
        private Vector3 Segment(int i, float u)
        {
            float v = 1 - u;
            return spline.Knots[i] * (v * v * v) + spline.OutVecs[i] * (3 * v * v * u) + spline.InVecs[i + 1] * (3 * v * u * u) + spline.Knots[i + 1] * (u * u * u);
        }

        /// <summary>
        /// Point at t in [0,1] of the whole path. With constantSpeed, t is a share of the path's
        /// length; otherwise every segment takes an equal share of t.
        /// </summary>
        public void GetVector(float t, ref Vector3 position, bool constantSpeed)
        {
            int segments = spline.Knots.Length - 1;
            if (segments < 1)
            {
                if (segments == 0)
                    position = spline.Knots[0];
                return;
            }

            int i = 0;
            float u;
            if (constantSpeed)
            {
                while (i < segments - 1 && t > spline.LengthPercentage[i])
                    t -= spline.LengthPercentage[i++];
                u = spline.LengthPercentage[i] > 0 ? t / spline.LengthPercentage[i] : 0;
            }
            else
            {
                i = Math.Min((int)(t * segments), segments - 1);
                u = t * segments - i;
            }
            position = Segment(i, Math.Min(1, Math.Max(0, u)));
        }
    }
}
