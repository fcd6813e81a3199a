// DefaultHoverTank's thruster.
using Jitter;
using Jitter.Dynamics;
using Jitter.LinearMath;
using System;

namespace MultiTerrain.PhysicsObjects.Vehicle
{
    /// <summary>
    /// Pushes the body at its mount along the body's forward axis turned by SteerAngle. PostStep
    /// takes the thrust added in this step and PreStep of the next step applies it as a force,
    /// because the world clears forces after PostStep. A locked thruster gives no thrust. The
    /// lift is the hover tank's own work, so world and radius are not needed here.
    /// </summary>
    public class Thruster
    {
        private readonly RigidBody _body;
        private readonly JVector _position;
        private float _thrust, _applied;

        public Thruster(World world, RigidBody body, JVector position, float radius)
        {
            _body = body;
            _position = position;
        }

        /// <summary>Degrees; positive turns the thrust to the left.</summary>
        public float SteerAngle { get; set; }
        public bool Braking { get; set; }
        public bool ApplyCounterSteer { get; set; }
        public bool Locked { get; set; }

        public void AddThrust(float thrust)
        {
            _thrust += thrust;
        }

        public void PreStep(float timeStep)
        {
            float angle = SteerAngle * (float)Math.PI / 180f;
            JMatrix orientation = _body.Orientation;
            JVector direction = JVector.Transform(new JVector(-(float)Math.Sin(angle), 0f, -(float)Math.Cos(angle)), orientation);
            _body.AddForce(_applied * direction, _body.Position + JVector.Transform(_position, orientation));
        }

        public void PostStep(float timeStep)
        {
            _applied = Locked ? 0f : _thrust;
            _thrust = 0f;
        }
    }
}
