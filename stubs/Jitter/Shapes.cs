// Stand-in for the Jitter physics engine's shapes: plain box, sphere, cylinder, compound and height-field
// shapes written from the game's calls. Mass is volume times Density (1 unless set), and at least 1 for a sphere,
// so that a projectile's impulse is its speed; inertia is about the shape's origin. For contacts a cylinder counts
// as its box, except that it stands on the terrain on its rims.
using System;
using System.Collections.Generic;
using Jitter.LinearMath;

namespace Jitter.Collision.Shapes
{
    /// <summary>
    /// Gives each shape its mass, inertia about its origin and bounding box, and turns it into
    /// world-placed Prims for contacts and drawing; the parts of a Multishape are picked by Prepare
    /// against a box and then tested one at a time through SetCurrentShape and Contains, with
    /// terrain cells numbered x + z * cellsX.
    /// </summary>
    public interface ISupportMappable
    {
    }

    internal enum PrimKind { Box, Sphere, Cylinder }

    /// <summary>A box, sphere or cylinder placed in world (or parent) space; what contacts and rays work on.</summary>
    internal struct Prim
    {
        public PrimKind Kind;
        public JMatrix Orientation;
        public JVector Position;
        public JVector Half;
        public float Radius;

        /// <summary>Edge e (0 to 11) of the box, in world space.</summary>
        public void Edge(int e, out JVector from, out JVector to)
        {
            int i = e / 4, u = (i + 1) % 3, v = (i + 2) % 3;
            JVector a = JVector.Zero;
            a[u] = (e & 1) != 0 ? Half[u] : -Half[u];
            a[v] = (e & 2) != 0 ? Half[v] : -Half[v];
            JVector b = a;
            a[i] = -Half[i];
            b[i] = Half[i];
            from = JVector.Transform(a, Orientation) + Position;
            to = JVector.Transform(b, Orientation) + Position;
        }
    }

    public abstract class Shape : ISupportMappable
    {
        protected float _density = 1f;
        internal JMatrix Inertia;

        public JBBox BoundingBox { get; protected set; }

        public float Mass { get; protected set; }

        public float Density
        {
            set
            {
                _density = value;
                UpdateMass();
            }
        }

        protected abstract void UpdateMass();

        internal abstract void AddPrims(List<Prim> prims, JMatrix orientation, JVector position);

        /// <summary>Whether a point in the shape's own space lies inside it.</summary>
        internal abstract bool Contains(JVector point);

        protected static JMatrix Diagonal(float x, float y, float z)
        {
            return new JMatrix { M11 = x, M22 = y, M33 = z };
        }
    }

    public abstract class Multishape : Shape
    {
        protected readonly List<int> _selected = new List<int>();
        protected int _current = -1;

        /// <summary>Selects the sub-shapes touching box and returns how many there are.</summary>
        public abstract int Prepare(ref JBBox box);

        /// <summary>Makes the index-th selected sub-shape the one that point tests use.</summary>
        public void SetCurrentShape(int index)
        {
            _current = _selected[index];
        }
    }

    public class BoxShape : Shape
    {
        public BoxShape(float length, float height, float width)
        {
            Size = new JVector(length, height, width);
            BoundingBox = new JBBox(Size * -0.5f, Size * 0.5f);
            UpdateMass();
        }

        public JVector Size { get; private set; }

        protected override void UpdateMass()
        {
            float x2 = Size.X * Size.X, y2 = Size.Y * Size.Y, z2 = Size.Z * Size.Z;
            Mass = Size.X * Size.Y * Size.Z * _density;
            Inertia = Diagonal(Mass * (y2 + z2) / 12f, Mass * (x2 + z2) / 12f, Mass * (x2 + y2) / 12f);
        }

        internal override void AddPrims(List<Prim> prims, JMatrix orientation, JVector position)
        {
            prims.Add(new Prim { Kind = PrimKind.Box, Orientation = orientation, Position = position, Half = Size * 0.5f });
        }

        internal override bool Contains(JVector p)
        {
            return Math.Abs(p.X) <= Size.X * 0.5f && Math.Abs(p.Y) <= Size.Y * 0.5f && Math.Abs(p.Z) <= Size.Z * 0.5f;
        }
    }

    public class SphereShape : Shape
    {
        private readonly float _radius;

        public SphereShape(float radius)
        {
            _radius = radius;
            BoundingBox = new JBBox(new JVector(-radius, -radius, -radius), new JVector(radius, radius, radius));
            UpdateMass();
        }

        protected override void UpdateMass()
        {
            // The floor of 1 on the mass belongs to this stub; Jitter's sphere takes its mass from
            // its volume alone.
            Mass = Math.Max(1f, 4f / 3f * (float)Math.PI * _radius * _radius * _radius * _density);
            float i = 0.4f * Mass * _radius * _radius;
            Inertia = Diagonal(i, i, i);
        }

        internal override void AddPrims(List<Prim> prims, JMatrix orientation, JVector position)
        {
            prims.Add(new Prim
            {
                Kind = PrimKind.Sphere, Orientation = orientation, Position = position, Radius = _radius, Half = new JVector(_radius, _radius, _radius)
            });
        }

        internal override bool Contains(JVector p)
        {
            return p.LengthSquared() <= _radius * _radius;
        }
    }

    /// <summary>A cylinder standing along the Y axis.</summary>
    public class CylinderShape : Shape
    {
        public CylinderShape(float height, float radius)
        {
            Height = height;
            Radius = radius;
            BoundingBox = new JBBox(new JVector(-radius, -height * 0.5f, -radius), new JVector(radius, height * 0.5f, radius));
            UpdateMass();
        }

        public float Height { get; private set; }

        public float Radius { get; private set; }

        protected override void UpdateMass()
        {
            Mass = (float)Math.PI * Radius * Radius * Height * _density;
            float side = Mass * (3f * Radius * Radius + Height * Height) / 12f;
            Inertia = Diagonal(side, 0.5f * Mass * Radius * Radius, side);
        }

        internal override void AddPrims(List<Prim> prims, JMatrix orientation, JVector position)
        {
            prims.Add(new Prim
            {
                Kind = PrimKind.Cylinder, Orientation = orientation, Position = position,
                Half = new JVector(Radius, Height * 0.5f, Radius), Radius = Radius
            });
        }

        internal override bool Contains(JVector p)
        {
            return Math.Abs(p.Y) <= Height * 0.5f && p.X * p.X + p.Z * p.Z <= Radius * Radius;
        }
    }

    public class CompoundShape : Multishape
    {
        public struct TransformedShape
        {
            internal Shape Shape;
            internal JMatrix Orientation;
            internal JVector Position;

            public TransformedShape(Shape shape, JMatrix orientation, JVector position)
            {
                Shape = shape;
                Orientation = orientation;
                Position = position;
            }
        }

        private readonly TransformedShape[] _shapes;

        public CompoundShape(TransformedShape[] shapes)
        {
            _shapes = shapes;
            JBBox box = shapes[0].Shape.BoundingBox.Transformed(shapes[0].Orientation, shapes[0].Position);
            foreach (TransformedShape s in shapes)
                box = JBBox.Merge(box, s.Shape.BoundingBox.Transformed(s.Orientation, s.Position));
            BoundingBox = box;
            UpdateMass();
        }

        /// <summary>Sums the parts' masses and their inertias moved to the compound's origin.</summary>
        protected override void UpdateMass()
        {
            Mass = 0;
            Inertia = new JMatrix();
            foreach (TransformedShape s in _shapes)
            {
                JMatrix i = JMatrix.Transpose(s.Orientation) * s.Shape.Inertia * s.Orientation;
                JVector p = s.Position;
                float m = s.Shape.Mass;
                Mass += m;
                Inertia = JMatrix.FromRows(
                    Inertia.Row(0) + i.Row(0) + new JVector(p.Y * p.Y + p.Z * p.Z, -p.X * p.Y, -p.X * p.Z) * m,
                    Inertia.Row(1) + i.Row(1) + new JVector(-p.X * p.Y, p.X * p.X + p.Z * p.Z, -p.Y * p.Z) * m,
                    Inertia.Row(2) + i.Row(2) + new JVector(-p.X * p.Z, -p.Y * p.Z, p.X * p.X + p.Y * p.Y) * m);
            }
        }

        public override int Prepare(ref JBBox box)
        {
            _selected.Clear();
            for (int i = 0; i < _shapes.Length; i++)
            {
                if (_shapes[i].Shape.BoundingBox.Transformed(_shapes[i].Orientation, _shapes[i].Position).Overlaps(box))
                    _selected.Add(i);
            }
            return _selected.Count;
        }

        internal override void AddPrims(List<Prim> prims, JMatrix orientation, JVector position)
        {
            foreach (TransformedShape s in _shapes)
                s.Shape.AddPrims(prims, s.Orientation * orientation, JVector.Transform(s.Position, orientation) + position);
        }

        /// <summary>Tests the current part, or every part when none was set.</summary>
        internal override bool Contains(JVector p)
        {
            for (int i = 0; i < _shapes.Length; i++)
            {
                if ((_current < 0 || _current == i)
                    && _shapes[i].Shape.Contains(JVector.TransposedTransform(p - _shapes[i].Position, _shapes[i].Orientation)))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Height field: heights[x, z] is the grid point at local (x * scaleX, heights[x, z], z * scaleZ); each cell
    /// is two triangles split along the diagonal from (x + 1, z) to (x, z + 1). Its sub-shapes are the cells.
    /// </summary>
    public class TerrainShape : Multishape
    {
        private readonly float[,] _heights;
        private readonly float _scaleX, _scaleZ;
        private readonly int _cellsX, _cellsZ;

        public TerrainShape(float[,] heights, float scaleX, float scaleZ)
        {
            _heights = heights;
            _scaleX = scaleX;
            _scaleZ = scaleZ;
            _cellsX = heights.GetLength(0) - 1;
            _cellsZ = heights.GetLength(1) - 1;
            float min = float.MaxValue, max = float.MinValue;
            foreach (float h in heights)
            {
                min = Math.Min(min, h);
                max = Math.Max(max, h);
            }
            BoundingBox = new JBBox(new JVector(0, min, 0), new JVector(_cellsX * scaleX, max, _cellsZ * scaleZ));
            UpdateMass();
        }

        internal float CellSize { get { return Math.Min(_scaleX, _scaleZ); } }

        protected override void UpdateMass()
        {
            Mass = 1f;
            Inertia = JMatrix.Identity;
        }

        /// <summary>Surface height and upward normal at local (x, z); false outside the grid.</summary>
        internal bool HeightAt(float x, float z, out float height, out JVector normal)
        {
            height = 0;
            normal = JVector.Up;
            float gx = x / _scaleX, gz = z / _scaleZ;
            if (!(gx >= 0 && gz >= 0 && gx <= _cellsX && gz <= _cellsZ))
                return false;
            int cx = Math.Min((int)gx, _cellsX - 1), cz = Math.Min((int)gz, _cellsZ - 1);
            float fx = gx - cx, fz = gz - cz;
            float h00 = _heights[cx, cz], h10 = _heights[cx + 1, cz], h01 = _heights[cx, cz + 1], h11 = _heights[cx + 1, cz + 1];
            float dx, dz;
            if (fx + fz <= 1f)
            {
                dx = h10 - h00;
                dz = h01 - h00;
                height = h00 + dx * fx + dz * fz;
            }
            else
            {
                dx = h11 - h01;
                dz = h11 - h10;
                height = h11 - dx * (1f - fx) - dz * (1f - fz);
            }
            normal = new JVector(-dx / _scaleX, 1f, -dz / _scaleZ).Normalized();
            return true;
        }

        public override int Prepare(ref JBBox box)
        {
            _selected.Clear();
            int x0 = (int)JMath.Clamp(box.Min.X / _scaleX, 0, _cellsX - 1), x1 = (int)JMath.Clamp(box.Max.X / _scaleX, 0, _cellsX - 1);
            int z0 = (int)JMath.Clamp(box.Min.Z / _scaleZ, 0, _cellsZ - 1), z1 = (int)JMath.Clamp(box.Max.Z / _scaleZ, 0, _cellsZ - 1);
            if (box.Max.X < 0 || box.Max.Z < 0 || box.Min.X > BoundingBox.Max.X || box.Min.Z > BoundingBox.Max.Z)
                return 0;
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    float top = Math.Max(Math.Max(_heights[x, z], _heights[x + 1, z]), Math.Max(_heights[x, z + 1], _heights[x + 1, z + 1]));
                    if (box.Min.Y <= top)
                        _selected.Add(x + z * _cellsX);
                }
            }
            return _selected.Count;
        }

        internal override void AddPrims(List<Prim> prims, JMatrix orientation, JVector position)
        {
        }

        /// <summary>A point is inside when it lies under the surface (in the current cell, if one was set).</summary>
        internal override bool Contains(JVector p)
        {
            float height;
            JVector normal;
            if (!HeightAt(p.X, p.Z, out height, out normal) || p.Y > height)
                return false;
            if (_current < 0)
                return true;
            int cx = _current % _cellsX, cz = _current / _cellsX;
            return p.X >= cx * _scaleX && p.X <= (cx + 1) * _scaleX && p.Z >= cz * _scaleZ && p.Z <= (cz + 1) * _scaleZ;
        }
    }
}
