// Stand-in for the Jitter physics engine's constraints: a plain distance constraint written from the game's calls.
using Jitter.LinearMath;

namespace Jitter.Dynamics.Constraints
{
    public abstract class Constraint
    {
        protected Constraint(RigidBody body1, RigidBody body2)
        {
            Body1 = body1;
            Body2 = body2;
        }

        internal RigidBody Body1 { get; private set; }
        internal RigidBody Body2 { get; private set; }

        internal abstract void Prepare(float timestep);

        internal abstract void Iterate();

        public virtual void DebugDraw(IDebugDrawer drawer)
        {
        }
    }

    /// <summary>Keeps two anchors, given in world space and then carried by their bodies, Distance apart.</summary>
    public class PointPointDistance : Constraint
    {
        private readonly JVector _local1, _local2;
        private JVector _r1, _r2, _n;
        private JMatrix _i1, _i2;
        private float _mass, _bias;

        public PointPointDistance(RigidBody body1, RigidBody body2, JVector anchor1, JVector anchor2)
            : base(body1, body2)
        {
            _local1 = JVector.TransposedTransform(anchor1 - body1.Position, body1.Orientation);
            _local2 = JVector.TransposedTransform(anchor2 - body2.Position, body2.Orientation);
            Distance = (anchor2 - anchor1).Length();
        }

        public float Distance { get; set; }

        internal override void Prepare(float timestep)
        {
            _r1 = JVector.Transform(_local1, Body1.Orientation);
            _r2 = JVector.Transform(_local2, Body2.Orientation);
            JVector d = Body2.Position + _r2 - (Body1.Position + _r1);
            float length = d.Length();
            _n = length > 1e-6f ? d * (1f / length) : JVector.Up;
            _i1 = Body1.InverseInertiaWorld;
            _i2 = Body2.InverseInertiaWorld;
            float k = Body1.InverseMass + Body2.InverseMass
                + JVector.Dot(JVector.Cross(JVector.Transform(JVector.Cross(_r1, _n), _i1), _r1), _n)
                + JVector.Dot(JVector.Cross(JVector.Transform(JVector.Cross(_r2, _n), _i2), _r2), _n);
            _mass = k > 0 ? 1f / k : 0f;
            // This stub uses a fixed bias factor of 0.2, caps the correction at 5 per second
            // either way, and has no softness term in Iterate; the library's constraint takes
            // these from its settable BiasFactor and Softness properties.
            _bias = JMath.Clamp(0.2f / timestep * (length - Distance), -5f, 5f);
        }

        internal override void Iterate()
        {
            float lambda = -(JVector.Dot(Body2.VelocityAt(_r2) - Body1.VelocityAt(_r1), _n) + _bias) * _mass;
            Body2.ApplyImpulse(_n * lambda, _r2, _i2);
            Body1.ApplyImpulse(_n * -lambda, _r1, _i1);
        }

        public override void DebugDraw(IDebugDrawer drawer)
        {
            drawer.DrawLine(Body1.Position + JVector.Transform(_local1, Body1.Orientation), Body2.Position + JVector.Transform(_local2, Body2.Orientation));
        }
    }
}
