using System;
using Microsoft.DirectX;

namespace EvleDex
{
    /// <summary>
    /// Collision query of a moving ellipsoid: its radii, the move under test and the last hit.
    /// </summary>
    public class NovaCollider
    {
        private Vector3 radius = new Vector3(1, 1, 1);
        private NovaSubObject collidedSubObject = null;
        private int collidedFaceID = -1;

        /// <summary>
        /// Centre and radius of the sphere that holds the whole move under test.
        /// </summary>
        internal Vector3 sweptCenter;
        internal float sweptRadius;

        public NovaCollider()
        {
        }

        /// <summary>
        /// Radii of the ellipsoid.
        /// </summary>
        public Vector3 Radius
        {
            get { return radius; }
            set { radius = value; }
        }

        /// <summary>
        /// Sub-object hit by the last move, or null.
        /// </summary>
        public NovaSubObject CollidedSubObject
        {
            get { return collidedSubObject; }
            internal set { collidedSubObject = value; }
        }

        /// <summary>
        /// Face of the object hit by the last move, or -1.
        /// </summary>
        public int CollidedFaceID
        {
            get { return collidedFaceID; }
            internal set { collidedFaceID = value; }
        }

        /// <summary>
        /// Prepares the broad phase for a move from position by velocity.
        /// </summary>
        internal void BeginMove(Vector3 position, Vector3 velocity)
        {
            sweptCenter = position + velocity * 0.5f;
            sweptRadius = velocity.Length() * 0.5f + Math.Max(radius.X, Math.Max(radius.Y, radius.Z));
        }

        /// <summary>
        /// Broad phase: can the moving ellipsoid reach the volume given by its bounding sphere and box?
        /// </summary>
        public bool CanDoCollision(Vector3 sphereCenter, float sphereRadius, Vector3 minBox, Vector3 maxBox)
        {
            if ((sphereCenter - sweptCenter).Length() > sphereRadius + sweptRadius)
                return false;
            float squareDistance;
            return IntersectBoxSphere(Vector3.Minimize(minBox, maxBox), Vector3.Maximize(minBox, maxBox), sweptCenter, sweptRadius, out squareDistance);
        }

        /// <summary>
        /// Distance kept between the ellipsoid and the faces it stops at.
        /// </summary>
        internal const float Epsilon = 0.001f;

        /// <summary>
        /// Narrow phase, in the space where the ellipsoid is a unit sphere (positions times
        /// scale): the first contact of the moving sphere with a face of the scene's enabled
        /// objects. Gives the share of the move done at contact and the contact plane's normal
        /// (back in world space), and records the sub-object and face hit.
        /// </summary>
        internal bool FindCollision(NovaScene scene, Vector3 position, Vector3 velocity, Vector3 scale, bool fullScene, out float nearest, out Vector3 normal)
        {
            nearest = 1;
            normal = Vector3.Empty;
            bool found = false;
            Vector3 basePoint = Scale(position, scale), move = Scale(velocity, scale);
            foreach (NovaObject obj in scene.Objects)
            {
                if (!obj.Enabled || obj.PositionOnlyVertices == null || (!fullScene && !obj.BoundingInfo.CheckCollision(this)))
                    continue;
                Vector3[] world = Vector3.TransformCoordinate(obj.PositionOnlyVertices, obj.WorldMatrix);
                for (int f = 0; f < obj.FacesCount; f++)
                {
                    Vector3 a = Scale(world[Index(obj, f * 3)], scale), b = Scale(world[Index(obj, f * 3 + 1)], scale), c = Scale(world[Index(obj, f * 3 + 2)], scale);
                    float t;
                    Vector3 contact;
                    if (!SweepSphereTriangle(basePoint, move, a, b, c, out t, out contact) || t >= nearest)
                        continue;
                    nearest = t;
                    found = true;
                    Vector3 n = Vector3.Normalize(basePoint + move * t - contact);
                    normal = Vector3.Normalize(new Vector3(n.X * scale.X, n.Y * scale.Y, n.Z * scale.Z));
                    collidedFaceID = f;
                    collidedSubObject = obj.SubObjects.Find(s => s.AttributeRange.FaceStart <= f && f < s.AttributeRange.FaceStart + s.AttributeRange.FaceCount);
                }
            }
            return found;
        }

        private static int Index(NovaObject obj, int i)
        {
            return obj.Is32bits ? obj.Indices32[i] : obj.Indices[i];
        }

        private static Vector3 Scale(Vector3 v, Vector3 s)
        {
            return new Vector3(v.X * s.X, v.Y * s.Y, v.Z * s.Z);
        }

        /// <summary>
        /// First time t in [0,1] at which a unit sphere moving from p by v touches triangle abc
        /// (its face, an edge or a corner), and the touched point.
        /// </summary>
        private static bool SweepSphereTriangle(Vector3 p, Vector3 v, Vector3 a, Vector3 b, Vector3 c, out float t, out Vector3 contact)
        {
            t = float.MaxValue;
            contact = Vector3.Empty;
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.Length() < 1e-12f)
                return false;
            n = Vector3.Normalize(n);
            // The inside test needs the normal of the triangle's winding, before it is turned to the sphere.
            Vector3 winding = n;
            float distance = Vector3.Dot(p - a, n);
            if (distance < 0)
            {
                n = -n;
                distance = -distance;
            }
            float speed = Vector3.Dot(v, n);
            // Face: the sphere's nearest point reaches the plane inside the triangle.
            if (speed < 0 || distance <= 1)
            {
                float t0 = distance <= 1 ? 0 : (distance - 1) / -speed;
                if (t0 <= 1)
                {
                    Vector3 onPlane = p + v * t0 - n * Math.Min(distance, 1);
                    if (Inside(onPlane, a, b, c, winding))
                    {
                        t = t0;
                        contact = onPlane;
                        return true;
                    }
                }
            }
            // Edges and corners: the nearest touch of the moving centre with a unit cylinder or sphere.
            Vector3[] corners = { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                float tc;
                if (SolveQuadratic(Vector3.Dot(v, v), 2 * Vector3.Dot(v, p - corners[i]), Vector3.Dot(p - corners[i], p - corners[i]) - 1, out tc) && tc < t)
                {
                    t = tc;
                    contact = corners[i];
                }
                Vector3 e0 = corners[i], edge = corners[(i + 1) % 3] - e0, toBase = e0 - p;
                float edgeSq = Vector3.Dot(edge, edge), edgeDotV = Vector3.Dot(edge, v), edgeDotBase = Vector3.Dot(edge, toBase);
                float te;
                if (SolveQuadratic(edgeSq * -Vector3.Dot(v, v) + edgeDotV * edgeDotV, edgeSq * 2 * Vector3.Dot(v, toBase) - 2 * edgeDotV * edgeDotBase,
                        edgeSq * (1 - Vector3.Dot(toBase, toBase)) + edgeDotBase * edgeDotBase, out te) && te < t)
                {
                    float along = (edgeDotV * te - edgeDotBase) / edgeSq;
                    if (along >= 0 && along <= 1)
                    {
                        t = te;
                        contact = e0 + edge * along;
                    }
                }
            }
            return t <= 1;
        }

        private static bool Inside(Vector3 q, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            return Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0 && Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= 0 && Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= 0;
        }

        /// <summary>
        /// Smallest root in [0,1] of a t^2 + b t + c = 0.
        /// </summary>
        private static bool SolveQuadratic(float a, float b, float c, out float root)
        {
            root = float.MaxValue;
            if (Math.Abs(a) < 1e-12f)
                return false;
            float d = b * b - 4 * a * c;
            if (d < 0)
                return false;
            float sq = (float)Math.Sqrt(d), r1 = (-b - sq) / (2 * a), r2 = (-b + sq) / (2 * a);
            if (r1 > r2)
            {
                float swap = r1;
                r1 = r2;
                r2 = swap;
            }
            root = r1 >= 0 ? r1 : r2;
            return root >= 0 && root <= 1;
        }

        /// <summary>
        /// Whether a sphere overlaps an axis-aligned box, and the square of the distance from the
        /// sphere's centre to the box (0 inside).
        /// </summary>
        public static bool IntersectBoxSphere(Vector3 min, Vector3 max, Vector3 center, float radius, out float squareDistance)
        {
            squareDistance = 0;
            float[] c = { center.X, center.Y, center.Z };
            float[] lo = { min.X, min.Y, min.Z };
            float[] hi = { max.X, max.Y, max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (c[i] < lo[i])
                    squareDistance += (lo[i] - c[i]) * (lo[i] - c[i]);
                else if (c[i] > hi[i])
                    squareDistance += (c[i] - hi[i]) * (c[i] - hi[i]);
            }
            return squareDistance <= radius * radius;
        }
    }
}
