/*
 * Holds a car model as a body mesh plus four wheel meshes, loads them through Export with one
 * fixed offset and pre-scale, and deforms them with plane-bounded scaling sections. ApplyScaling
 * stretches body vertices point by point, but only moves each wheel by the amount its bounding-box
 * center would move, so wheels keep their shape. Wheel centers are computed once in the
 * constructor and ApplyScaling does not refresh them. Instances change in place, so the copy
 * constructor is how to scale a variant and keep the source.
 */
using System;
using System.Linq;
using AssemblyCSharp;
using UnityEngine;

namespace Assets.Script
{
    class MorphGalteto
    {
        readonly Vector3[] _wheelFl;
        readonly Vector3[] _wheelFr;
        readonly Vector3[] _wheelCenters;
        readonly Vector3[] _wheelRl;
        readonly Vector3[] _wheelRr;
        Vector3[] _body;

        /// <summary>
        /// Clones every array, and since Vector3 is a struct the copy's vertices are independent,
        /// so ApplyScaling on the copy leaves mt unchanged.
        /// </summary>
        public MorphGalteto(MorphGalteto mt)
            : this(
            (Vector3[])mt._body.Clone(), (Vector3[])mt._wheelFl.Clone(), (Vector3[])mt._wheelFr.Clone(), (Vector3[])mt._wheelRl.Clone(), (Vector3[])mt._wheelRr.Clone())
        {
        }

        public MorphGalteto(Vector3[] body, Vector3[] wheelFl, Vector3[] wheelFr, Vector3[] wheelRl, Vector3[] wheelRr)
        {
            _body = body;
            _wheelFl = wheelFl;
            _wheelFr = wheelFr;
            _wheelRl = wheelRl;
            _wheelRr = wheelRr;
            // The order front left, front right, rear left, rear right matches indices c[0] to
            // c[3] in ApplyScaling.
            _wheelCenters = new[] {GetCenter(_wheelFl), GetCenter(_wheelFr), GetCenter(_wheelRl), GetCenter(_wheelRr)};
        }

        private static readonly Vector3 Offset = new Vector3(-2.9635577f, 0f, -1.0305917f);
        private static readonly Vector3 PreScale = new Vector3(1.3125371f, 1.35f, 1.3723757f);

        private Vector3[][] AllVectors
        {
            get { return new[] { _body, _wheelFl, _wheelFr, _wheelRl, _wheelRr }; }
        }

        public static void WriteToFile(MorphGalteto mt, String filename)
        {
            Export.WriteFileBinary(mt.AllVectors, filename, Export.getOffsetFromMinMax(mt.AllVectors));
        }

        public static MorphGalteto LoadFromFile(string body, string wheelFl, string wheelFr, string wheelRl, string wheelRr)
        {
            // All five parts are read with the same Offset and PreScale, so the meshes stay
            // aligned with each other.
            return new MorphGalteto(Export.ReadBinaryFile(body, Offset, PreScale), Export.ReadBinaryFile(wheelFl, Offset, PreScale),
                Export.ReadBinaryFile(wheelFr, Offset, PreScale), Export.ReadBinaryFile(wheelRl, Offset, PreScale), Export.ReadBinaryFile(wheelRr, Offset, PreScale));
        }

        public static MorphGalteto LoadFromAssets()
        {
             return new MorphGalteto(Export.ReadBinaryAsset("body", Offset, PreScale), Export.ReadBinaryAsset("front_left", Offset, PreScale),
                Export.ReadBinaryAsset("front_right", Offset, PreScale),
                Export.ReadBinaryAsset("rear_left", Offset, PreScale), Export.ReadBinaryAsset("rear_right", Offset, PreScale));
        }

        /// <summary>
        /// Sections and values are matched by index, so scalingValues needs at least as many
        /// entries as appliedScalingSections.
        /// </summary>
        public void ApplyScaling(ScalingSection[] appliedScalingSections, float[] scalingValues)
        {
            _body = VectorScaling(appliedScalingSections, scalingValues, _body);

            // Scaling the centers as points gives each wheel's target position: a center moving
            // from (1,0,0) to (1.2,0,0) shifts every vertex of that wheel by (0.2,0,0).
            Vector3[] c = VectorScaling(appliedScalingSections, scalingValues, _wheelCenters);
            AddOffsets(_wheelFl, c[0] - _wheelCenters[0]);
            AddOffsets(_wheelFr, c[1] - _wheelCenters[1]);
            AddOffsets(_wheelRl, c[2] - _wheelCenters[2]);
            AddOffsets(_wheelRr, c[3] - _wheelCenters[3]);
        }



        /// <summary>
        /// Returns the midpoint of the axis-aligned bounding box, not the vertex average: x values
        /// 0, 1, 4 give (4+0)/2 = 2. An empty array makes Max throw.
        /// </summary>
        static Vector3 GetCenter(Vector3[] verts)
        {
            return new Vector3((verts.Max(x => x.x) + verts.Min(x => x.x)) / 2, (verts.Max(x => x.y) + verts.Min(x => x.y)) / 2, (verts.Max(x => x.z) + verts.Min(x => x.z)) / 2);
        }

        static Vector3[] AddOffsets(Vector3[] verts, Vector3 offset)
        {
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = verts[i] + offset;
            }
            return verts;
        }

        static Vector3[] VectorScaling(ScalingSection[] appliedScalingSections, float[] scalingValues, Vector3[] oris)
        {
            // Results are written to a clone, but positions are always read from oris, so each
            // section's shift is computed from the unscaled vertex and the shifts of several
            // sections add up instead of compounding.
            var vs = (Vector3[])oris.Clone();
            for (int i = 0; i < appliedScalingSections.Length; i++)
            {
                var ss = appliedScalingSections[i];
                float sv = scalingValues[i];
                if (sv == 1) continue;
                for (int j = 0; j < vs.Length; j++)
                {
                    var v = oris[j];
                    // A vertex is inside the section when it is on the positive side of p1 (or p1
                    // is absent) and not on the positive side of p2 (or p2 is absent).
                    if (!ss.lp1 || ss.p1.GetSide(v))
                    {
                        if (!ss.lp2 || !ss.p2.GetSide(v))
                        {
                            var d = ss.p0.GetDistanceToPoint(v);
                            // Moves the vertex along p0's normal by its signed distance times (sv
                            // - 1), so its distance to p0 grows by the factor sv: with distance 2
                            // and sv 1.5 it moves 1 unit, to distance 3.
                            vs[j] = vs[j] + d * ss.p0.normal * (sv - 1);
                            continue;
                        }
                    }
                    // Vertices outside the section get a constant shift, so everything past a
                    // bound moves together. When p2 has p0's normal, p0.distance - p2.distance is
                    // p0's distance to p2's plane, which matches the shift of vertices lying on
                    // that bound.
                    if (ss.lp2 && ss.p2.GetSide(v))
                    {
                        var d = ss.p0.distance - ss.p2.distance;
                        vs[j] = vs[j] + d * ss.p0.normal * (sv - 1);
                    } else if(ss.lp1 && !ss.p1.GetSide(v))
                    {
                        var d = ss.p0.distance - ss.p1.distance;
                        vs[j] = vs[j] + d * ss.p0.normal * (sv - 1);
                    }

                }
            }

            return vs;
        }
    }

    /// <summary>
    /// A scaling region: p0 is the plane that distances are measured from, and p1 and p2 are
    /// optional bounds. lp1 and lp2 record whether each bound is present, and an absent bound keeps
    /// its default Plane value.
    /// </summary>
    public class ScalingSection
    {
        public Plane p0;
        public Plane p1;
        public Plane p2;
        public bool lp1;
        public bool lp2;


        public ScalingSection(Plane p0, Plane? p1 = null, Plane? p2 = null)
        {
            this.p0 = p0;
            if (p1.HasValue)
            {
                this.lp1 = true;
                this.p1 = p1.Value;
            }
            else
            {
                this.lp1 = false;
            }
            if (p2.HasValue)
            {
                this.lp2 = true;
                this.p2 = p2.Value;
            }
            else
            {
                this.lp2 = false;
            }
        }

       
    }
}
