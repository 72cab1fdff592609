namespace EvleDex
{
    using Microsoft.DirectX;
    using System;
    using System.Drawing.Design;
    using System.Windows.Forms;

    /// <summary>
    /// Represents a spline.
    /// </summary>
    public class NovaSpline
    {
        /// <summary>
        /// Array of the spline knots.
        /// </summary>
        public Vector3[] Knots;
        /// <summary>
        /// Array of the spline inVecs.
        /// </summary>
        public Vector3[] InVecs;
        /// <summary>
        /// Array of the spline outVecs.
        /// </summary>
        public Vector3[] OutVecs;
        /// <summary>
        /// Array of the spline segments lengths.
        /// </summary>
        public float[] SegmentsLength;
        /// <summary>
        /// Array of the spline segments lengths in percentage.
        /// </summary>
        public float[] LengthPercentage;
        /// <summary>
        /// The current length.
        /// </summary>
        public float Length = 0;


        /// <summary>
        /// All five arrays get the same length, one entry per knot. SegmentsLength and
        /// LengthPercentage stay zero until something fills them, and Length stays 0.
        /// </summary>
        public NovaSpline(int size)
        {
            Knots = new Vector3[size];
            InVecs = new Vector3[size];
            OutVecs = new Vector3[size];
            SegmentsLength = new float[size];
            LengthPercentage = new float[size];
        }
    }
}
