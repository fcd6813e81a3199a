// Stand-in for the Jitter physics engine's world: a plain impulse-based simulation written from the game's
// calls. A step runs PreStep, turns forces and gravity into velocities, finds contacts, solves contacts and
// constraints by sequential impulses, turns velocities into positions, runs PostStep and clears the forces.
using System;
using System.Collections.Generic;
using System.Linq;
using Jitter.Collision;
using Jitter.Dynamics;
using Jitter.Dynamics.Constraints;
using Jitter.LinearMath;

namespace Jitter
{
    /// <summary>
    /// Runs the step over the bodies held by the CollisionSystem, keying each new contact by its
    /// moving body so that a contact at nearly the same local point on the same pair starts from
    /// last step's impulses.
    /// </summary>
    public interface IDebugDrawer
    {
        void DrawLine(JVector start, JVector end);
    }

    /// <summary>A contact is pushed apart at BiasFactor of its depth per step, at most MaximumBias units a second.</summary>
    public class ContactSettings
    {
        public float MaximumBias { get; set; } = 1f;
        public float BiasFactor { get; set; } = 0.1f;
    }

    public class World
    {
        private const int Iterations = 15;
        private readonly List<Constraint> _constraints = new List<Constraint>();
        private readonly List<Contact> _contacts = new List<Contact>();

        public World(CollisionSystem collision)
        {
            CollisionSystem = collision;
            Gravity = new JVector(0, -9.81f, 0);
            ContactSettings = new ContactSettings();
        }

        public CollisionSystem CollisionSystem { get; private set; }
        public JVector Gravity { get; private set; }
        public ContactSettings ContactSettings { get; private set; }
        public IEnumerable<RigidBody> RigidBodies { get { return CollisionSystem.Bodies; } }
        public IEnumerable<Constraint> Constraints { get { return _constraints; } }

        public void AddBody(RigidBody body)
        {
            if (!CollisionSystem.Bodies.Contains(body))
                CollisionSystem.Bodies.Add(body);
        }

        /// <summary>Also stops the body and drops its constraints.</summary>
        public bool RemoveBody(RigidBody body)
        {
            body.LinearVelocity = JVector.Zero;
            body.AngularVelocity = JVector.Zero;
            _constraints.RemoveAll(c => c.Body1 == body || c.Body2 == body);
            return CollisionSystem.Bodies.Remove(body);
        }

        public void AddConstraint(Constraint constraint)
        {
            _constraints.Add(constraint);
        }

        /// <summary>
        /// The multithread argument is ignored and the step always runs on the calling thread,
        /// unlike Jitter, which can spread this work over threads.
        /// </summary>
        public void Step(float timestep, bool multithread)
        {
            RigidBody[] bodies = CollisionSystem.Bodies.ToArray();
            foreach (RigidBody b in bodies)
                b.PreStep(timestep);
            foreach (RigidBody b in bodies)
                b.IntegrateVelocity(Gravity, timestep);
            ILookup<RigidBody, Contact> previous = _contacts.ToLookup(c => c.Key);
            _contacts.Clear();
            CollisionSystem.Detect(bodies, timestep, _contacts);
            foreach (Contact c in _contacts)
                c.Prepare(ContactSettings, timestep, previous[c.Key]);
            foreach (Constraint c in _constraints)
                c.Prepare(timestep);
            for (int i = 0; i < Iterations; i++)
            {
                foreach (Contact c in _contacts)
                    c.Iterate();
                foreach (Constraint c in _constraints)
                    c.Iterate();
            }
            foreach (RigidBody b in bodies)
                b.IntegratePosition(timestep);
            foreach (RigidBody b in bodies)
            {
                b.PostStep(timestep);
                b.ClearForces();
            }
        }
    }

    /// <summary>
    /// One contact point, solved by sequential impulses with Coulomb friction; the normal points to body 1. It starts
    /// from the impulses of last step's contact at the same place on the same bodies.
    /// </summary>
    internal class Contact
    {
        private const float Slop = 0.01f;
        private readonly RigidBody _b1, _b2;
        private readonly JVector _normal;
        private readonly ContactPoint _point;
        private readonly JVector _local;
        private JVector _r1, _r2, _t1, _t2;
        private JMatrix _i1, _i2;
        private float _massN, _massT1, _massT2, _target, _friction, _pn, _pt1, _pt2;

        public Contact(RigidBody b1, RigidBody b2, ContactPoint point)
        {
            _b1 = b1;
            _b2 = b2;
            _point = point;
            _normal = point.Normal;
            _local = JVector.TransposedTransform(point.Point - b1.Position, b1.Orientation);
            b1.Touched = b2.Touched = true;
        }

        /// <summary>Groups last step's contacts for matching: the moving body of the pair.</summary>
        public RigidBody Key { get { return _b2.Moves ? _b2 : _b1; } }

        public void Prepare(ContactSettings settings, float timestep, IEnumerable<Contact> previous)
        {
            _r1 = _point.Point - _b1.Position;
            _r2 = _point.Point - _b2.Position;
            _i1 = _b1.InverseInertiaWorld;
            _i2 = _b2.InverseInertiaWorld;
            JVector v = Relative();
            float vn = JVector.Dot(v, _normal);
            JVector tangent = v - _normal * vn;
            float slide = tangent.Length();
            _t1 = slide > 1e-4f ? tangent * (1f / slide)
                : JVector.Cross(_normal, Math.Abs(_normal.X) < 0.6f ? JVector.Right : JVector.Up).Normalized();
            _t2 = JVector.Cross(_normal, _t1);
            _massN = 1f / K(_normal);
            _massT1 = 1f / K(_t1);
            _massT2 = 1f / K(_t2);
            Material m1 = _b1.Material, m2 = _b2.Material;
            _friction = (float)Math.Sqrt(slide < 0.1f ? m1.StaticFriction * m2.StaticFriction : m1.KineticFriction * m2.KineticFriction);
            float bounce = vn < -1f ? -vn * m1.Restitution * m2.Restitution : 0f;
            _target = Math.Max(bounce, Math.Min(settings.MaximumBias, settings.BiasFactor / timestep * Math.Max(0f, _point.Penetration - Slop)));
            foreach (Contact old in previous)
            {
                if (old._b1 != _b1 || old._b2 != _b2 || (old._local - _local).LengthSquared() >= 0.01f)
                    continue;
                JVector tangential = old._t1 * old._pt1 + old._t2 * old._pt2;
                _pn = old._pn;
                _pt1 = JVector.Dot(tangential, _t1);
                _pt2 = JVector.Dot(tangential, _t2);
                Apply(_normal * _pn + _t1 * _pt1 + _t2 * _pt2);
                break;
            }
        }

        public void Iterate()
        {
            float pn = Math.Max(_pn + (_target - JVector.Dot(Relative(), _normal)) * _massN, 0f);
            Apply(_normal * (pn - _pn));
            _pn = pn;
            float limit = _friction * _pn;
            float pt1 = JMath.Clamp(_pt1 - JVector.Dot(Relative(), _t1) * _massT1, -limit, limit);
            Apply(_t1 * (pt1 - _pt1));
            _pt1 = pt1;
            float pt2 = JMath.Clamp(_pt2 - JVector.Dot(Relative(), _t2) * _massT2, -limit, limit);
            Apply(_t2 * (pt2 - _pt2));
            _pt2 = pt2;
        }

        private JVector Relative()
        {
            return _b1.VelocityAt(_r1) - _b2.VelocityAt(_r2);
        }

        private float K(JVector u)
        {
            return _b1.InverseMass + _b2.InverseMass
                + JVector.Dot(JVector.Cross(JVector.Transform(JVector.Cross(_r1, u), _i1), _r1), u)
                + JVector.Dot(JVector.Cross(JVector.Transform(JVector.Cross(_r2, u), _i2), _r2), u);
        }

        private void Apply(JVector impulse)
        {
            _b1.ApplyImpulse(impulse, _r1, _i1);
            _b2.ApplyImpulse(impulse * -1f, _r2, _i2);
        }
    }
}
