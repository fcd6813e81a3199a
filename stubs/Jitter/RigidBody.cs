// Stand-in for the Jitter physics engine's rigid body and material: a plain version written from the
// game's calls. Position is the body's origin (taken as its centre of mass); Orientation maps body to world.
using System;
using System.Collections.Generic;
using Jitter.Collision;
using Jitter.Collision.Shapes;
using Jitter.LinearMath;

namespace Jitter.Dynamics
{
    /// <summary>
    /// Holds each body's state for the World step: forces and torque gathered between steps become
    /// velocities in IntegrateVelocity, contact impulses then change those velocities,
    /// IntegratePosition moves and turns the body (damping spin while Touched), and ClearForces
    /// resets the sums and the contact flag.
    /// </summary>
    public class Material
    {
        public float StaticFriction { get; set; } = 0.6f;
        public float KineticFriction { get; set; } = 0.3f;
        public float Restitution { get; set; }
    }

    public class RigidBody : IBroadphaseEntity
    {
        private readonly JMatrix _inverseInertia;
        private JVector _force, _torque;
        private readonly List<Prim> _prims = new List<Prim>();

        public RigidBody(Shape shape)
        {
            Shape = shape;
            Material = new Material();
            Mass = shape.Mass;
            _inverseInertia = JMatrix.Inverse(shape.Inertia);
            AffectedByGravity = true;
            IsActive = true;
            Orientation = JMatrix.Identity;
        }

        public Shape Shape { get; private set; }
        public Material Material { get; private set; }
        public float Mass { get; private set; }
        public object Tag { get; set; }
        public JVector Position { get; set; }
        public JMatrix Orientation { get; set; }
        public JVector LinearVelocity { get; set; }
        public JVector AngularVelocity { get; set; }
        public bool IsParticle { get; set; }
        public bool AllowDeactivation { get; set; }
        public bool AffectedByGravity { get; set; }
        public bool EnableDebugDraw { get; set; }

        public bool IsStatic { get; set; }

        /// <summary>An inactive body is left out of the step.</summary>
        public bool IsActive { get; set; }

        public JMatrix InverseInertiaWorld
        {
            get { return IsStatic ? new JMatrix() : JMatrix.Transpose(Orientation) * _inverseInertia * Orientation; }
        }

        internal float InverseMass { get { return IsStatic ? 0f : 1f / Mass; } }

        /// <summary>Set while the body has contacts; it then loses angular speed at 2 per second (rolling resistance).</summary>
        internal bool Touched;

        internal bool Moves { get { return !IsStatic && IsActive; } }

        public virtual void PreStep(float timestep)
        {
        }

        public virtual void PostStep(float timestep)
        {
        }

        /// <summary>
        /// An impulse on a static body is silently ignored here, whereas Jitter throws an
        /// InvalidOperationException for it.
        /// </summary>
        public void ApplyImpulse(JVector impulse)
        {
            ApplyImpulse(impulse, JVector.Zero, new JMatrix());
        }

        /// <summary>relativePosition is measured from the body's position.</summary>
        public void ApplyImpulse(JVector impulse, JVector relativePosition)
        {
            ApplyImpulse(impulse, relativePosition, InverseInertiaWorld);
        }

        internal void ApplyImpulse(JVector impulse, JVector relativePosition, JMatrix inverseInertiaWorld)
        {
            if (!IsStatic)
            {
                LinearVelocity += impulse * (1f / Mass);
                AngularVelocity += JVector.Transform(JVector.Cross(relativePosition, impulse), inverseInertiaWorld);
            }
        }

        public void AddForce(JVector force)
        {
            _force += force;
        }

        /// <summary>pos is a world position.</summary>
        public void AddForce(JVector force, JVector pos)
        {
            _force += force;
            _torque += JVector.Cross(pos - Position, force);
        }

        public void AddTorque(JVector torque)
        {
            _torque += torque;
        }

        internal JVector VelocityAt(JVector relativePosition)
        {
            return LinearVelocity + JVector.Cross(AngularVelocity, relativePosition);
        }

        internal void IntegrateVelocity(JVector gravity, float dt)
        {
            if (!Moves)
                return;
            LinearVelocity += (_force * (1f / Mass) + (AffectedByGravity ? gravity : JVector.Zero)) * dt;
            AngularVelocity += JVector.Transform(_torque, InverseInertiaWorld) * dt;
        }

        internal void IntegratePosition(float dt)
        {
            if (!Moves)
                return;
            Position += LinearVelocity * dt;
            if (Touched)
                AngularVelocity *= Math.Max(0f, 1f - 2f * dt);
            float speed = AngularVelocity.Length();
            if (speed > 1e-6f)
                Orientation = (Orientation * JMatrix.CreateFromAxisAngle(AngularVelocity * (1f / speed), speed * dt)).Orthonormalized();
        }

        internal void ClearForces()
        {
            Touched = false;
            _force = JVector.Zero;
            _torque = JVector.Zero;
        }

        internal JBBox WorldBox()
        {
            return Shape.BoundingBox.Transformed(Orientation, Position);
        }

        /// <summary>The shape's boxes and spheres placed in world space (refilled on every call).</summary>
        internal List<Prim> Prims()
        {
            _prims.Clear();
            Shape.AddPrims(_prims, Orientation, Position);
            return _prims;
        }

        /// <summary>Draws the edges of the shape's boxes (a sphere as the cube around it).</summary>
        public void DebugDraw(IDebugDrawer drawer)
        {
            if (!EnableDebugDraw)
                return;
            foreach (Prim p in Prims())
            {
                for (int e = 0; e < 12; e++)
                {
                    JVector from, to;
                    p.Edge(e, out from, out to);
                    drawer.DrawLine(from, to);
                }
            }
        }
    }
}
