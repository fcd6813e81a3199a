// Stand-in for the Jitter physics engine's collision system: plain contact finding and ray casts written
// from the game's calls. Boxes (cylinders count as boxes) meet by separating axes with their edges clipped
// against each other, spheres exactly; bodies meet the height field at points spread over their surface.
// Particle bodies are not pushed: each step they are swept along their motion and the first hit reported.
// Normals point from the second body or shape to the first.
using System;
using System.Collections.Generic;
using System.Linq;
using Jitter.Collision.Shapes;
using Jitter.Dynamics;
using Jitter.LinearMath;

namespace Jitter.Collision
{
    /// <summary>
    /// Empty in this stub; the library's interface declares a BoundingBox and an IsStaticOrInactive
    /// property, which broadphase code can read through it.
    /// </summary>
    public interface IBroadphaseEntity
    {
    }

    public delegate bool RaycastCallback(RigidBody body, JVector normal, float fraction);

    public delegate void CollisionDetectedHandler(RigidBody body1, RigidBody body2, JVector point1, JVector point2, JVector normal, float penetration);

    public delegate bool PassedBroadphaseHandler(IBroadphaseEntity entity1, IBroadphaseEntity entity2);

    internal struct ContactPoint
    {
        public JVector Point;
        public JVector Normal;
        public float Penetration;
    }

    public abstract class CollisionSystem
    {
        private static readonly List<Prim> _primsA = new List<Prim>(), _primsB = new List<Prim>();
        private readonly List<ContactPoint> _points = new List<ContactPoint>();
        private readonly List<RigidBody> _solid = new List<RigidBody>();
        private readonly List<JBBox> _boxes = new List<JBBox>();
        private readonly List<int> _pairs = new List<int>();
        internal readonly List<RigidBody> Bodies = new List<RigidBody>();

        public event CollisionDetectedHandler CollisionDetected;
        public event PassedBroadphaseHandler PassedBroadphase;

        /// <summary>Adds index pairs (i, j) of the boxes that overlap.</summary>
        internal abstract void FindPairs(List<JBBox> boxes, List<int> pairs);

        /// <summary>Finds this step's contacts for the solver, then raises CollisionDetected once per touching pair.</summary>
        internal void Detect(RigidBody[] bodies, float timestep, List<Contact> contacts)
        {
            _solid.Clear();
            _boxes.Clear();
            _pairs.Clear();
            foreach (RigidBody b in bodies)
            {
                // Particle bodies get no solver contacts in this stub: they are only swept in the
                // loop further down, and Raycast never hits them. In the library, a particle body
                // only has its rotation locked and still collides and is hit by rays like any
                // other body.
                if (b.IsActive && !b.IsParticle)
                {
                    _solid.Add(b);
                    _boxes.Add(b.WorldBox());
                }
            }
            FindPairs(_boxes, _pairs);
            for (int k = 0; k < _pairs.Count; k += 2)
            {
                RigidBody a = _solid[_pairs[k]], b = _solid[_pairs[k + 1]];
                if ((!a.Moves && !b.Moves) || (PassedBroadphase != null && !PassedBroadphase(a, b))) continue;
                _points.Clear();
                ShapeContacts(a.Shape, a.Orientation, a.Position, b.Shape, b.Orientation, b.Position, _points);
                if (_points.Count == 0) continue;
                ContactPoint deepest = _points[0];
                foreach (ContactPoint p in _points)
                {
                    contacts.Add(new Contact(a, b, p));
                    deepest = p.Penetration > deepest.Penetration ? p : deepest;
                }
                Raise(a, b, deepest);
            }
            foreach (RigidBody p in bodies)
            {
                RigidBody hit;
                JVector normal, move = p.LinearVelocity * timestep;
                float fraction;
                if (p.IsActive && p.IsParticle && Raycast(p.Position, move,
                        (body, n, f) => body != p && (PassedBroadphase == null || PassedBroadphase(p, body)), out hit, out normal, out fraction, _boxes))
                {
                    Raise(p, hit, new ContactPoint { Point = p.Position + move * fraction, Normal = normal });
                }
            }
        }

        private void Raise(RigidBody body1, RigidBody body2, ContactPoint p)
        {
            // This stub passes the same world point as both point1 and point2, whereas the library
            // reports a separate point on each body.
            if (CollisionDetected != null) CollisionDetected(body1, body2, p.Point, p.Point, p.Normal, p.Penetration);
        }

        /// <summary>The nearest hit with fraction in [0, 1] that raycast accepts; particle bodies are not hit.</summary>
        public bool Raycast(JVector rayOrigin, JVector rayDirection, RaycastCallback raycast, out RigidBody body, out JVector normal, out float fraction)
        {
            return Raycast(rayOrigin, rayDirection, raycast, out body, out normal, out fraction, null);
        }

        /// <summary>With boxes given, casts against _solid (whose world boxes they are) instead of every body.</summary>
        private bool Raycast(JVector origin, JVector direction, RaycastCallback raycast, out RigidBody body, out JVector normal, out float fraction,
            List<JBBox> boxes)
        {
            body = null;
            normal = JVector.Zero;
            fraction = float.MaxValue;
            List<RigidBody> bodies = boxes == null ? Bodies : _solid;
            for (int i = 0; i < bodies.Count; i++)
            {
                RigidBody b = bodies[i];
                if (!b.IsActive || b.IsParticle) continue;
                JBBox box = boxes == null ? b.WorldBox() : boxes[i];
                float enter, exit, f;
                int axis;
                JVector n;
                if (!Slab(origin, direction, box.Min, box.Max, out enter, out exit, out axis) || enter >= fraction) continue;
                if (RaycastBody(b, origin, direction, out n, out f) && f < fraction && (raycast == null || raycast(b, n, f)))
                {
                    body = b;
                    normal = n;
                    fraction = f;
                }
            }
            return body != null;
        }

        private static bool RaycastBody(RigidBody b, JVector origin, JVector direction, out JVector normal, out float fraction)
        {
            normal = JVector.Zero;
            fraction = float.MaxValue;
            TerrainShape terrain = b.Shape as TerrainShape;
            if (terrain != null) return RaycastTerrain(terrain, b.Orientation, b.Position, origin, direction, out normal, out fraction);
            foreach (Prim p in b.Prims())
            {
                JVector lo = JVector.TransposedTransform(origin - p.Position, p.Orientation);
                JVector ld = JVector.TransposedTransform(direction, p.Orientation);
                JVector n = direction * -1f;
                float f, exit;
                int axis;
                if (p.Kind == PrimKind.Sphere)
                {
                    float a = JVector.Dot(ld, ld), half = JVector.Dot(lo, ld), c = JVector.Dot(lo, lo) - p.Radius * p.Radius;
                    float disc = half * half - a * c;
                    if (c <= 0) f = 0;
                    else if (a < 1e-12f || half > 0 || disc < 0 || (f = (-half - (float)Math.Sqrt(disc)) / a) > 1f) continue;
                    else n = JVector.Transform(lo + ld * f, p.Orientation);
                }
                else if (!Slab(lo, ld, p.Half * -1f, p.Half, out f, out exit, out axis)) continue;
                else if (axis >= 0)
                {
                    n = JVector.Zero;
                    n[axis] = ld[axis] > 0 ? -1f : 1f;
                    n = JVector.Transform(n, p.Orientation);
                }
                if (f < fraction)
                {
                    fraction = f;
                    normal = n.Normalized();
                }
            }
            return fraction <= 1f;
        }

        /// <summary>Marches along the ray in half-cell steps, then bisects the step where it goes under the surface.</summary>
        private static bool RaycastTerrain(TerrainShape terrain, JMatrix orientation, JVector position, JVector origin, JVector direction,
            out JVector normal, out float fraction)
        {
            normal = JVector.Zero;
            fraction = float.MaxValue;
            JVector lo = JVector.TransposedTransform(origin - position, orientation), ld = JVector.TransposedTransform(direction, orientation);
            float enter, exit, h;
            int axis;
            JVector n;
            if (!Slab(lo, ld, terrain.BoundingBox.Min, terrain.BoundingBox.Max, out enter, out exit, out axis)) return false;
            Func<float, float> above = t =>
            {
                JVector p = lo + ld * t;
                return terrain.HeightAt(p.X, p.Z, out h, out n) ? p.Y - h : 1f;
            };
            float step = terrain.CellSize * 0.5f / Math.Max((float)Math.Sqrt(ld.X * ld.X + ld.Z * ld.Z), 1e-6f);
            float t0 = enter, t1 = enter;
            if (above(enter) > 0)
            {
                while (true)
                {
                    if (t0 >= exit) return false;
                    t1 = Math.Min(t0 + step, exit);
                    if (above(t1) <= 0) break;
                    t0 = t1;
                }
                for (int i = 0; i < 16; i++)
                {
                    float mid = (t0 + t1) * 0.5f;
                    if (above(mid) <= 0) t1 = mid;
                    else t0 = mid;
                }
            }
            JVector hit = lo + ld * t1;
            terrain.HeightAt(hit.X, hit.Z, out h, out n);
            normal = JVector.Transform(n, orientation);
            fraction = t1;
            return true;
        }

        /// <summary>Clips origin + t * direction, t in [0, 1], to a box; axis is the face entered (-1 if it starts inside).</summary>
        private static bool Slab(JVector o, JVector d, JVector min, JVector max, out float enter, out float exit, out int axis)
        {
            enter = 0;
            exit = 1;
            axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i], t0 = Math.Min(a, b), t1 = Math.Max(a, b);
                if (t0 > enter)
                {
                    enter = t0;
                    axis = i;
                }
                exit = Math.Min(exit, t1);
                if (enter > exit) return false;
            }
            return true;
        }

        /// <summary>Touching points of two placed shapes, normals from shape 2 to shape 1.</summary>
        internal static void ShapeContacts(Shape s1, JMatrix o1, JVector p1, Shape s2, JMatrix o2, JVector p2, List<ContactPoint> points)
        {
            if (s1 is TerrainShape)
            {
                int start = points.Count;
                if (!(s2 is TerrainShape)) ShapeContacts(s2, o2, p2, s1, o1, p1, points);
                for (int i = start; i < points.Count; i++)
                    points[i] = new ContactPoint { Point = points[i].Point, Normal = points[i].Normal * -1f, Penetration = points[i].Penetration };
                return;
            }
            _primsA.Clear();
            s1.AddPrims(_primsA, o1, p1);
            TerrainShape terrain = s2 as TerrainShape;
            _primsB.Clear();
            s2.AddPrims(_primsB, o2, p2);
            foreach (Prim a in _primsA)
            {
                if (terrain != null) TerrainContacts(a, terrain, o2, p2, points);
                foreach (Prim b in _primsB)
                {
                    if (a.Kind != PrimKind.Sphere && b.Kind != PrimKind.Sphere) BoxBox(a, b, points);
                    else if (b.Kind != PrimKind.Sphere) SphereBox(a, b, 1f, points);
                    else if (a.Kind != PrimKind.Sphere) SphereBox(b, a, -1f, points);
                    else
                    {
                        JVector d = a.Position - b.Position;
                        float distance = d.Length();
                        JVector n = distance > 1e-6f ? d * (1f / distance) : JVector.Up;
                        if (distance < a.Radius + b.Radius) Add(points, b.Position + n * b.Radius, n, a.Radius + b.Radius - distance);
                    }
                }
            }
        }

        private static void Add(List<ContactPoint> points, JVector point, JVector normal, float penetration)
        {
            points.Add(new ContactPoint { Point = point, Normal = normal, Penetration = penetration });
        }

        /// <summary>Spheres test their centre against the surface plane; boxes a grid of surface points, cylinders their rims.</summary>
        private static void TerrainContacts(Prim a, TerrainShape terrain, JMatrix orientation, JVector position, List<ContactPoint> points)
        {
            float h;
            JVector n;
            if (a.Kind == PrimKind.Sphere)
            {
                JVector c = JVector.TransposedTransform(a.Position - position, orientation);
                if (!terrain.HeightAt(c.X, c.Z, out h, out n) || (c.Y - h) * n.Y >= a.Radius) return;
                JVector normal = JVector.Transform(n, orientation);
                Add(points, a.Position - normal * a.Radius, normal, a.Radius - (c.Y - h) * n.Y);
                return;
            }
            bool rims = a.Kind == PrimKind.Cylinder;
            int nx = rims ? 8 : Count(a.Half.X, terrain), ny = rims ? 2 : Count(a.Half.Y, terrain), nz = rims ? 1 : Count(a.Half.Z, terrain);
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < ny; j++)
                {
                    for (int k = 0; k < nz; k++)
                    {
                        if (!rims && i > 0 && i < nx - 1 && j > 0 && j < ny - 1 && k > 0 && k < nz - 1) continue;
                        JVector local = rims
                            ? new JVector(a.Radius * (float)Math.Cos(i * Math.PI / 4), j == 0 ? -a.Half.Y : a.Half.Y, a.Radius * (float)Math.Sin(i * Math.PI / 4))
                            : new JVector(Spread(i, nx, a.Half.X), Spread(j, ny, a.Half.Y), Spread(k, nz, a.Half.Z));
                        JVector world = JVector.Transform(local, a.Orientation) + a.Position;
                        JVector p = JVector.TransposedTransform(world - position, orientation);
                        if (terrain.HeightAt(p.X, p.Z, out h, out n) && p.Y < h) Add(points, world, JVector.Transform(n, orientation), (h - p.Y) * n.Y);
                    }
                }
            }
        }

        private static int Count(float half, TerrainShape terrain)
        {
            return Math.Min(6, 2 + (int)(2f * half / terrain.CellSize));
        }

        private static float Spread(int index, int count, float half)
        {
            return -half + 2f * half * index / (count - 1);
        }

        /// <summary>Sphere s against box b; sign 1 gives normals from the box to the sphere, -1 the other way.</summary>
        private static void SphereBox(Prim s, Prim b, float sign, List<ContactPoint> points)
        {
            JVector q = JVector.TransposedTransform(s.Position - b.Position, b.Orientation);
            JVector closest = new JVector(JMath.Clamp(q.X, -b.Half.X, b.Half.X), JMath.Clamp(q.Y, -b.Half.Y, b.Half.Y), JMath.Clamp(q.Z, -b.Half.Z, b.Half.Z));
            JVector n = q - closest;
            float distance = n.Length(), penetration = s.Radius - distance;
            if (distance >= s.Radius) return;
            if (distance > 1e-6f)
                n = n * (1f / distance);
            else
            {
                int axis = 0;
                for (int i = 1; i < 3; i++)
                {
                    if (b.Half[i] - Math.Abs(q[i]) < b.Half[axis] - Math.Abs(q[axis])) axis = i;
                }
                n[axis] = q[axis] < 0 ? -1f : 1f;
                penetration = s.Radius + b.Half[axis] - Math.Abs(q[axis]);
            }
            Add(points, JVector.Transform(closest, b.Orientation) + b.Position, JVector.Transform(n, b.Orientation) * sign, penetration);
        }

        private static float Reach(Prim p, JVector axis)
        {
            return p.Half.X * Math.Abs(JVector.Dot(p.Orientation.Row(0), axis)) + p.Half.Y * Math.Abs(JVector.Dot(p.Orientation.Row(1), axis))
                + p.Half.Z * Math.Abs(JVector.Dot(p.Orientation.Row(2), axis));
        }

        /// <summary>Separating-axis test; the contacts are the ends of each box's edges clipped to the other box.</summary>
        private static void BoxBox(Prim a, Prim b, List<ContactPoint> points)
        {
            JVector d = a.Position - b.Position, normal = JVector.Zero;
            float depth = 0, best = float.MaxValue;
            for (int k = 0; k < 15; k++)
            {
                JVector axis = k < 3 ? a.Orientation.Row(k) : k < 6 ? b.Orientation.Row(k - 3)
                    : JVector.Cross(a.Orientation.Row((k - 6) / 3), b.Orientation.Row((k - 6) % 3));
                float length = axis.Length();
                if (length < 1e-3f) continue;
                axis = axis * (1f / length);
                float distance = JVector.Dot(d, axis), overlap = Reach(a, axis) + Reach(b, axis) - Math.Abs(distance);
                if (overlap < 0) return;
                float score = k < 6 ? overlap : overlap * 1.05f + 0.01f;
                if (score >= best) continue;
                best = score;
                depth = overlap;
                normal = distance < 0 ? axis * -1f : axis;
            }
            int start = points.Count;
            ClipEdges(a, b, points, normal, JVector.Dot(b.Position, normal) + Reach(b, normal), -1f, depth);
            ClipEdges(b, a, points, normal, JVector.Dot(a.Position, normal) - Reach(a, normal), 1f, depth);
            for (int i = points.Count - 1; i > start; i--)
            {
                for (int j = start; j < i; j++)
                {
                    if ((points[i].Point - points[j].Point).LengthSquared() >= 1e-4f) continue;
                    points.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>Adds the ends of a's edges inside b; penetration is sign * (point - plane) along the normal.</summary>
        private static void ClipEdges(Prim a, Prim b, List<ContactPoint> points, JVector normal, float plane, float sign, float depth)
        {
            for (int e = 0; e < 12; e++)
            {
                JVector start, end;
                a.Edge(e, out start, out end);
                JVector edge = end - start;
                float enter, exit;
                int axis;
                if (!Slab(JVector.TransposedTransform(start - b.Position, b.Orientation), JVector.TransposedTransform(edge, b.Orientation),
                    b.Half * -1f, b.Half, out enter, out exit, out axis)) continue;
                foreach (float t in new[] { enter, exit })
                {
                    JVector p = start + edge * t;
                    Add(points, p, normal, JMath.Clamp(sign * (JVector.Dot(p, normal) - plane), 0, depth));
                }
            }
        }
    }

    public class CollisionSystemSAP : CollisionSystem
    {
        /// <summary>Sort and sweep along X.</summary>
        internal override void FindPairs(List<JBBox> boxes, List<int> pairs)
        {
            int[] order = Enumerable.Range(0, boxes.Count).OrderBy(i => boxes[i].Min.X).ToArray();
            for (int i = 0; i < order.Length; i++)
            {
                for (int j = i + 1; j < order.Length && boxes[order[j]].Min.X <= boxes[order[i]].Max.X; j++)
                {
                    if (!boxes[order[i]].Overlaps(boxes[order[j]]))
                        continue;
                    pairs.Add(order[i]);
                    pairs.Add(order[j]);
                }
            }
        }
    }

    public sealed class GJKCollide
    {
        /// <summary>Whether point lies inside the shape placed at position with orientation.</summary>
        public static bool Pointcast(ISupportMappable support, ref JMatrix orientation, ref JVector position, ref JVector point)
        {
            // Works only when support is a Shape here, since the cast throws for any other
            // ISupportMappable, whereas the library runs GJK on any support mapping.
            return ((Shape)support).Contains(JVector.TransposedTransform(point - position, orientation));
        }
    }

    public sealed class XenoCollide
    {
        /// <summary>Whether two placed shapes overlap; gives their deepest point, the normal from shape 2 towards shape 1 and the depth.</summary>
        public static bool Detect(ISupportMappable support1, ISupportMappable support2, ref JMatrix orientation1, ref JMatrix orientation2,
            ref JVector position1, ref JVector position2, out JVector point, out JVector normal, out float penetration)
        {
            var points = new List<ContactPoint>();
            // This stub needs both arguments to be Shape instances and takes the deepest of all
            // contact points found, whereas the library runs its portal-refinement test on any
            // pair of support mappings and yields a single point.
            CollisionSystem.ShapeContacts((Shape)support1, orientation1, position1, (Shape)support2, orientation2, position2, points);
            ContactPoint deepest = new ContactPoint();
            foreach (ContactPoint p in points)
            {
                if (p.Penetration >= deepest.Penetration) deepest = p;
            }
            point = deepest.Point;
            normal = deepest.Normal;
            penetration = deepest.Penetration;
            return points.Count > 0;
        }
    }
}
