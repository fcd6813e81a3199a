// DefaultTank's wheel: a raycast wheel on a spring.
using Jitter;
using Jitter.Collision;
using Jitter.Dynamics;
using Jitter.LinearMath;
using System;

namespace MultiTerrain.PhysicsObjects.Vehicle
{
    /// <summary>
    /// Rays go from the mount along the body's down axis, WheelTravel + Radius long. Where one hits,
    /// PreStep pushes the body at the ground point: a spring and damper force along the body's up
    /// axis, and grip impulses along the steered forward axis (from the slip between the wheel's
    /// spin and the ground) and sideways. PostStep turns the torque from AddTorque into spin. All
    /// pushes happen in PreStep because the world clears forces after PostStep.
    /// </summary>
    public class Wheel
    {
        /// <summary>Spin lost per second to the bearings; sets the top speed.</summary>
        private const float SpinDamping = 1f;
        /// <summary>
        /// Fraction of the sideways sliding a driven wheel removes per second, so that skid steering
        /// can turn the car; an undriven wheel stops sliding at once. Both up to the friction limit.
        /// </summary>
        private const float SideGrip = 3f;

        private readonly World _world;
        private readonly RigidBody _car;
        private readonly JVector _position;
        private readonly RaycastCallback _raycast;
        private float _torque;
        private bool _driven;

        public Wheel(World world, RigidBody car, JVector position, float radius)
        {
            _world = world;
            _car = car;
            _position = position;
            _raycast = (body, normal, frac) => body != car;
            Radius = radius;
            WheelTravel = 0.2f;
            NumberOfRays = 1;
            ModelOwnGroundCollisions = true;
        }

        public float Radius { get; set; }
        public float WheelTravel { get; private set; }
        public float Inertia { get; set; }
        public float Spring { get; set; }
        public float Damping { get; set; }
        /// <summary>Spin in radians per second; positive rolls the car forward.</summary>
        public float AngularVelocity { get; private set; }
        /// <summary>Total turn of the wheel in degrees.</summary>
        public float WheelRotation { get; private set; }
        /// <summary>Degrees; positive turns the wheel to the left.</summary>
        public float SteerAngle { get; set; }
        public int NumberOfRays { get; set; }
        /// <summary>When false, PreStep uses the Raycast* values, as fractions of its own ray from the mount.</summary>
        public bool ModelOwnGroundCollisions { get; set; }
        /// <summary>A braking or locked wheel is held still against the ground in PreStep.</summary>
        public bool Braking { get; set; }
        public bool ApplyCounterSteer { get; set; }
        /// <summary>A locked wheel also takes no torque.</summary>
        public bool Locked { get; set; }
        public bool RaycastResult { get; set; }
        public JVector RaycastNormal { get; set; }
        public float RaycastFrac { get; set; }
        public RigidBody RaycastBody { get; set; }

        public void AddTorque(float torque)
        {
            _torque += torque;
        }

        /// <summary>The mount point in world space, where the rays start.</summary>
        public JVector GetWorldPosition()
        {
            return _car.Position + JVector.Transform(_position, _car.Orientation);
        }

        public void PreStep(float timeStep)
        {
            JMatrix orientation = _car.Orientation;
            JVector up = JVector.Transform(JVector.Up, orientation);
            float angle = SteerAngle * (float)Math.PI / 180f;
            float sin = (float)Math.Sin(angle), cos = (float)Math.Cos(angle);
            JVector forward = JVector.Transform(new JVector(-sin, 0f, -cos), orientation);
            JVector side = JVector.Transform(new JVector(cos, 0f, -sin), orientation);
            JVector mount = GetWorldPosition();

            // The deepest of the rays, spread along the wheel's forward axis, gives the compression.
            RigidBody ground = null;
            JVector normal = up, point = mount;
            float compression = 0f;
            float length = WheelTravel + Radius;
            if (!ModelOwnGroundCollisions)
            {
                if (RaycastResult && RaycastFrac <= 1f)
                {
                    ground = RaycastBody;
                    normal = RaycastNormal;
                    compression = length * (1f - RaycastFrac);
                    point = mount - (length * RaycastFrac) * up;
                }
            }
            else
            {
                for (int i = 0; i < NumberOfRays; i++)
                {
                    float offset = NumberOfRays > 1 ? Radius * (i / (NumberOfRays - 1f) - 0.5f) : 0f;
                    float rayLength = WheelTravel + (float)Math.Sqrt(Radius * Radius - offset * offset);
                    JVector origin = mount + offset * forward;
                    RigidBody body; JVector n; float frac;
                    if (_world.CollisionSystem.Raycast(origin, -rayLength * up, _raycast, out body, out n, out frac)
                        && rayLength * (1f - frac) > compression)
                    {
                        ground = body;
                        normal = n;
                        compression = rayLength * (1f - frac);
                        point = origin - (rayLength * frac) * up;
                    }
                }
            }

            bool held = Locked || Braking;
            if (held)
            {
                AngularVelocity = 0f;
            }
            if (ground == null)
            {
                return;
            }

            float load = Math.Max(0f, Spring * compression - Damping * Dot(VelocityAt(ground, point), up));
            float friction = load * timeStep * (float)Math.Sqrt(_car.Material.StaticFriction * ground.Material.StaticFriction);
            _car.AddForce(load * up, point);
            if (!ground.IsStatic)
            {
                ground.AddForce(-load * up, point);
            }

            // Grip is applied as impulses, wheel after wheel, each aimed at the velocity the point
            // would have after this step's gravity and limited by friction. The drive impulse brings
            // ground and rim speed together (its reaction turns a free wheel); the side impulse
            // stops sliding.
            forward = InPlane(forward, normal);
            side = InPlane(side, normal);
            float slip = Dot(VelocityAt(ground, point) + timeStep * _world.Gravity, forward) - AngularVelocity * Radius;
            float drive = JMath.Clamp(-slip / (1f / PointMass(point, forward) + (held ? 0f : Radius * Radius / Inertia)), -friction, friction);
            if (!held)
            {
                AngularVelocity -= drive * Radius / Inertia;
            }
            Push(ground, drive * forward, point);
            float sliding = Dot(VelocityAt(ground, point) + timeStep * _world.Gravity, side);
            Push(ground, JMath.Clamp(-sliding * PointMass(point, side) * (_driven ? SideGrip * timeStep : 1f), -friction, friction) * side, point);
        }

        public void PostStep(float timeStep)
        {
            if (!Locked)
            {
                AngularVelocity += _torque * timeStep / Inertia;
                AngularVelocity *= Math.Max(0f, 1f - SpinDamping * timeStep);
                WheelRotation += AngularVelocity * timeStep * 180f / (float)Math.PI;
            }
            _driven = _torque != 0f && !Locked;
            _torque = 0f;
        }

        /// <summary>Velocity of the car at a world point, relative to the ground body there.</summary>
        private JVector VelocityAt(RigidBody ground, JVector point)
        {
            JVector velocity = _car.LinearVelocity + Cross(_car.AngularVelocity, point - _car.Position);
            if (!ground.IsStatic)
            {
                velocity = velocity - ground.LinearVelocity - Cross(ground.AngularVelocity, point - ground.Position);
            }
            return velocity;
        }

        /// <summary>Impulse along unit direction at a world point that changes the car's speed there by one.</summary>
        private float PointMass(JVector point, JVector direction)
        {
            JVector r = point - _car.Position;
            return 1f / (1f / _car.Mass + Dot(Cross(JVector.Transform(Cross(r, direction), _car.InverseInertiaWorld), r), direction));
        }

        private void Push(RigidBody ground, JVector impulse, JVector point)
        {
            _car.ApplyImpulse(impulse, point - _car.Position);
            if (!ground.IsStatic)
            {
                ground.ApplyImpulse(-1f * impulse, point - ground.Position);
            }
        }

        private static float Dot(JVector a, JVector b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static JVector Cross(JVector a, JVector b)
        {
            return new JVector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>v with its part along the unit normal removed, made unit length again.</summary>
        private static JVector InPlane(JVector v, JVector normal)
        {
            v = v - Dot(v, normal) * normal;
            return v * (1f / Math.Max(v.Length(), 1e-6f));
        }
    }
}
