/*
 * Simulates a tank as a Jitter rigid body with four wheels and two driving modes. SetInput records
 * the wanted throttle and steering and flags wheels for braking or counter-steer. The physics
 * world then calls PreStep, which either lets the wheels sense the ground or pushes the block
 * directly, and PostStep, which in wheeled mode ramps throttle and steering toward their targets,
 * turns the flags into wheel torques and clears them, so SetInput has to be called again before
 * each step for the flags to hold. CorrectMyOrientation adds a separate torque that turns the body
 * toward a given orientation.
 */
using Jitter;
using Jitter.Collision;
using Jitter.Collision.Shapes;
using Jitter.Dynamics;
using Jitter.LinearMath;
using System;

namespace MultiTerrain.PhysicsObjects.Vehicle
{
    /// <summary>
    /// Represents a vehicle which could control its orientation by invisible
    /// magic - not by physical laws. The Tank simulates a tank with four
    /// wheel-settings, to make simulation of different "real" vechicles (e.g. SUVs,
    /// trucks) possible.
    /// </summary>
    public class DefaultTank : RigidBody, IDefaultVehicle
    {
        /// <summary>
        /// Default for DriveTorque; wheeled mode gives each wheel half of it, scaled by the ramped
        /// throttle.
        /// </summary>
        public const float DefaultDriveTorque = 15f;

        /// <summary>
        /// Scales the damping in AdjustWheelValues down from the critically damped value.
        /// </summary>
        private const float dampingFrac = 0.5f;
        /// <summary>
        /// Fraction of the wheel travel by which one wheel's share of the weight compresses its
        /// spring at rest.
        /// </summary>
        private const float springFrac = 0.1f;
        private World world;

        /// <summary>
        /// Targets set by SetInput; PostStep moves the actual steering and throttle toward them.
        /// </summary>
        private float destSteering;
        private float destAccelerate;

        /// <summary>
        /// Ramped steering used for the wheel steer angles; it changes by at most SteerRate per
        /// second.
        /// </summary>
        private float steering;

        public float SteerAngle { get; set; }
        public float DriveTorque { get; set; }
        public float AccelerationRate { get; set; }
        public float SteerRate { get; set; }
        public bool ModelAsWheeledVehicle { get; set; }
        public bool ModelIndividualWheels { get; set; }

        /// <summary>
        /// Ramped throttle that scales the wheel torques; it moves toward destAccelerate by at most
        /// AccelerationRate per second.
        /// </summary>
        private float accelerate;

        private Wheel[] wheels = new Wheel[4];

        /// <summary>
        /// Filter passed to every raycast so the tank's rays never hit its own body.
        /// </summary>
        private RaycastCallback raycast;

        public DefaultTank(World world, Shape shape)
            : base(shape)
        {
            this.world = world;
            this.AccelerationRate = 5f;
            this.SteerAngle = 20f;
            this.DriveTorque = DefaultDriveTorque;
            this.SteerRate = 5f;
            this.ModelAsWheeledVehicle = true;
            this.ModelIndividualWheels = true;

            // Wheels sit at 90 percent of the shape's bounding box extents; wheels 0 and 2 take
            // the Max.X offset, wheels 1 and 3 the Min.X offset.
            float wheelPositionX1 = shape.BoundingBox.Min.X * 0.9f;
            float wheelPositionX2 = shape.BoundingBox.Max.X * 0.9f;
            float wheelPositionZ1 = shape.BoundingBox.Max.Z * 0.9f;
            float wheelPositionZ2 = shape.BoundingBox.Min.Z * 0.9f;

            float radius = 0.4f;
            // Mount depth below the body centre: Min.Y = -1 and radius 0.4 give 1 - 0.2 = 0.8
            // along Down.
            float wheelPositionY = Math.Abs(shape.BoundingBox.Min.Y);

            wheelPositionY -= radius / 2f;

            this.wheels[0] = new Wheel(world, this,
                wheelPositionX2 * JVector.Left +
                wheelPositionZ1 * JVector.Forward +
                wheelPositionY * JVector.Down, radius);

            this.wheels[1] = new Wheel(world, this,
                wheelPositionX1 * JVector.Left +
                wheelPositionZ1 * JVector.Forward +
                wheelPositionY * JVector.Down, radius);

            this.wheels[2] = new Wheel(world, this,
                wheelPositionX2 * JVector.Left +
                wheelPositionZ2 * JVector.Forward +
                wheelPositionY * JVector.Down, radius);

            this.wheels[3] = new Wheel(world, this,
                wheelPositionX1 * JVector.Left +
                wheelPositionZ2 * JVector.Forward +
                wheelPositionY * JVector.Down, radius);
            this.Material.StaticFriction = 0.8f;
            this.Material.KineticFriction = 0.8f;

            raycast = new RaycastCallback(RaycastCallback);
            // Spring, damping and inertia are read from Mass at call time, so a later change to
            // Mass needs another call.
            AdjustWheelValues();
        }

        /// <summary>
        /// Splits Mass evenly over the wheels and derives each wheel's inertia as a solid disc
        /// (half of m r squared). The spring is set so that the resting load compresses it by
        /// springFrac of the travel, and the damping is the critical value 2 sqrt(Spring * Mass)
        /// scaled by 0.25 and dampingFrac. For example, Mass 100, gravity length 10 and travel 0.2
        /// give a share of 25 and a spring of 25 * 10 / 0.02 = 12500.
        /// </summary>
        public void AdjustWheelValues()
        {
            float separate = this.Mass / wheels.Length;
            foreach (Wheel wheel in wheels)
            {
                wheel.Inertia = 0.5f * (wheel.Radius * wheel.Radius) * separate;
                wheel.Spring = separate * world.Gravity.Length() / (wheel.WheelTravel * springFrac);
                wheel.Damping = 2.0f * (float)Math.Sqrt(wheel.Spring * this.Mass) * 0.25f * dampingFrac;
                wheel.ModelOwnGroundCollisions = true;
            }
        }

        public Wheel[] Wheels { get { return wheels; } }

        /// <summary>
        /// Stores the targets and sets wheel flags that PostStep consumes. A wheel spinning against
        /// the requested direction is flagged to brake. Steering flags one side to take reversed
        /// torque, and with zero throttle the target becomes 1 so the tank still turns in place:
        /// SetInput(0, 1) gives wheels 1 and 3 -7.5 and wheels 0 and 2 +7.5 once the throttle has
        /// ramped to 1 at the default torque.
        /// </summary>
        public void SetInput(float accelerate, float steer)
        {
            destAccelerate = accelerate;
            destSteering = steer;

            foreach (Wheel wheel in wheels)
            {
                float angularVelocity = wheel.AngularVelocity;
                if (destAccelerate > 0.0f && angularVelocity < 0.0f)
                {
                    wheel.Braking = true;
                    continue;
                }
                if (destAccelerate < 0.0f && angularVelocity > 0.0f)
                {
                    wheel.Braking = true;
                }
            }

            if (this.destSteering > 0.0f)
            {
                this.wheels[1].ApplyCounterSteer = true;
                this.wheels[3].ApplyCounterSteer = true;

                if (this.destAccelerate == 0.0f)
                    this.destAccelerate = 1.0f;
            }

            if (this.destSteering < 0.0f)
            {
                this.wheels[0].ApplyCounterSteer = true;
                this.wheels[2].ApplyCounterSteer = true;

                if (this.destAccelerate == 0.0f)
                    this.destAccelerate = 1.0f;
            }
        }

        /// <summary>
        /// Called by the world before each step; the mode flag picks which pre-step runs.
        /// </summary>
        public override void PreStep(float timestep)
        {
            if (this.ModelAsWheeledVehicle)
            {
                this.ModelAsWheeledVehiclePreStep(timestep);
            }
            else
            {
                this.ModelAsBlockPreStep(timestep);
            }
        }

        /// <summary>
        /// Block mode casts a ray of length 2 along the body's negative up axis from its centre and
        /// does nothing unless it hits something other than the tank within that length. It then
        /// pushes along the negated third row of the orientation with force Mass * destAccelerate *
        /// DriveTorque, unramped; mass 50, throttle 1 and torque 15 give 750 per application point.
        /// </summary>
        private void ModelAsBlockPreStep(float timestep)
        {
            float velo = this.LinearVelocity.Length();
            JVector upDir = JVector.Transform(JVector.Up, this.Orientation);

            JVector rayDir = -2.0f * upDir;

            RigidBody body; JVector normal; float frac;

            bool result = world.CollisionSystem.Raycast(this.Position,
                rayDir, raycast, out body,
                out normal, out frac);

            JVector moveDir = JVector.Zero;
            JVector groundPoint = JVector.Zero;

            float myfrac = float.MaxValue;

            bool raytestResult = false;
            if (result && frac <= 1.0f)
            {
                if (frac < myfrac)
                {
                    myfrac = frac;
                    groundPoint = this.Position + (frac * rayDir);
                }
                raytestResult = true;
            }

            if (!raytestResult) return;

            JVector xAxis = new JVector(-this.Orientation.M31, -this.Orientation.M32, -this.Orientation.M33);
            JVector leftTrack = xAxis * (this.Mass * this.destAccelerate * DriveTorque);
            // Application points lie one unit to each side of the centre in body space.
            JVector leftTrackPos =
                JVector.Transform(JVector.Left,
                this.Orientation) + this.Position;

            JVector rightTrackPos =
                JVector.Transform(JVector.Right,
                this.Orientation) + this.Position;

            // With no steering both points are pushed for straight travel; steering pushes only
            // one point, so the off-centre force also turns the body.
            if (this.destSteering == 0f)
            {
                // Only drive forward..
                this.AddForce(leftTrack, rightTrackPos);
                this.AddForce(leftTrack, leftTrackPos);
            }
            else if (this.destSteering > 0f)
            {
                this.AddForce(leftTrack, leftTrackPos);
            }
            else
            {
                this.AddForce(leftTrack, rightTrackPos);
            }
        }

        /// <summary>
        /// Wheeled mode: either each wheel senses the ground in its own PreStep, or one ray per
        /// pair of wheels is shared by both wheels of the pair.
        /// </summary>
        private void ModelAsWheeledVehiclePreStep(float timestep)
        {
            if (this.ModelIndividualWheels)
            {
                foreach (Wheel wheel in wheels)
                {
                    wheel.PreStep(timestep);
                }
            }
            else
            {
                JVector upDir = JVector.Transform(JVector.Up, this.Orientation);

                // Short ray of half a wheel radius along the body's negative up axis.
                JVector rayDir = -this.wheels[0].Radius / 2.0f * upDir;

                JVector leftWheelP, rightWheelP;

                // Midpoints between wheels 0 and 2 and between wheels 1 and 3 are the ray origins
                // for each pair.
                leftWheelP = this.wheels[0].GetWorldPosition();
                leftWheelP += this.wheels[2].GetWorldPosition();
                leftWheelP *= 0.5f;

                rightWheelP = this.wheels[1].GetWorldPosition();
                rightWheelP += this.wheels[3].GetWorldPosition();
                rightWheelP *= 0.5f;
                RigidBody body; JVector normal; float frac;

                bool result = world.CollisionSystem.Raycast(leftWheelP,
                    rayDir, raycast, out body,
                    out normal, out frac);

                // Both wheels of a pair receive the same hit data before their PreStep runs.
                this.wheels[0].RaycastResult = result;
                this.wheels[0].RaycastNormal = normal;
                this.wheels[0].RaycastFrac = frac;
                this.wheels[0].RaycastBody = body;
                this.wheels[0].PreStep(timestep);


                this.wheels[2].RaycastResult = result;
                this.wheels[2].RaycastNormal = normal;
                this.wheels[2].RaycastFrac = frac;
                this.wheels[2].RaycastBody = body;
                this.wheels[2].PreStep(timestep);


                result = world.CollisionSystem.Raycast(rightWheelP,
                rayDir, raycast, out body,
                out normal, out frac);

                this.wheels[1].RaycastResult = result;
                this.wheels[1].RaycastNormal = normal;
                this.wheels[1].RaycastFrac = frac;
                this.wheels[1].RaycastBody = body;
                this.wheels[1].PreStep(timestep);


                this.wheels[3].RaycastResult = result;
                this.wheels[3].RaycastNormal = normal;
                this.wheels[3].RaycastFrac = frac;
                this.wheels[3].RaycastBody = body;
                this.wheels[3].PreStep(timestep);
            }
        }

        /// <summary>
        /// Block mode has no post-step work; all its forces are added in ModelAsBlockPreStep.
        /// </summary>
        public override void PostStep(float timestep)
        {
            if (ModelAsWheeledVehicle) ModelAsWheeledVehiclePostStep(timestep);
        }

        /// <summary>
        /// Ramps throttle and steering toward their targets, then turns them into torques and steer
        /// angles. With timestep 0.02 and AccelerationRate 5 the throttle moves at most 0.1 per
        /// step, so going from 0 to 1 takes ten steps.
        /// </summary>
        public void ModelAsWheeledVehiclePostStep(float timestep)
        {
            float dAccel = timestep * this.AccelerationRate;
            float dSteer = timestep * this.SteerRate;

            float dAccelVel = this.destAccelerate - this.accelerate;
            dAccelVel = JMath.Clamp(dAccelVel, -dAccel, dAccel);
            this.accelerate += dAccelVel;

            float dSteerVel = this.destSteering - this.steering;
            dSteerVel = JMath.Clamp(dSteerVel, -dSteer, dSteer);
            this.steering += dSteerVel;

            // Braking wheels get three times the base torque toward the wanted throttle, not the
            // ramped one, and counter-steer wheels its negation, and the flag is cleared so it
            // lasts one step. Braking is checked first, so it wins when both flags are set.
            float torque = this.DriveTorque * 0.5f;

            foreach (Wheel wheel in wheels)
            {
                if (wheel.Braking)
                {
                    wheel.AddTorque(torque * destAccelerate * 3);
                    wheel.Braking = false;
                }
                else if (wheel.ApplyCounterSteer)
                {
                    wheel.AddTorque(-torque * accelerate);
                    wheel.ApplyCounterSteer = false;
                }
                else
                    wheel.AddTorque(torque * accelerate);
            }

            // Only wheels 0 and 1 steer; SteerAngle 20 with steering 0.5 gives 10.
            float angle = this.SteerAngle * this.steering;
            this.wheels[0].SteerAngle = angle;
            this.wheels[1].SteerAngle = angle;

            // Wheel post-steps run after this step's torques and steer angles are set.
            foreach (Wheel wheel in wheels)
            {
                wheel.PostStep(timestep);
            }
        }

        // Locks the vehicle from all movement
        public void LockMotionUnits()
        {
            // Only sets the flag on every wheel; the Wheel class decides what Locked does.
            foreach (Wheel wheel in wheels)
            {
                wheel.Locked = true;
            }
        }

        // Unlocks the vehicle for all motion units
        public void UnlockMotionUnits()
        {
            foreach (Wheel wheel in wheels)
            {
                wheel.Locked = false;
            }
        }

        // Magic Orientation correction, to keep the vehicle horizontal
        public void CorrectMyOrientation(JMatrix wantedOrientation)
        {
            // Builds the rotation between the wanted and current orientation and converts it to
            // axis-angle. The skew part (x, y, z) has length 2 sin(angle) and the trace is 1 + 2
            // cos(angle), so atan2(r, t - 1) returns the angle; a 90 degree error gives r = 2, t -
            // 1 = 0 and angle pi/2.
            JMatrix invOrientation = JMatrix.Inverse(wantedOrientation);
            JMatrix mat = invOrientation * this.Orientation;
            JVector v;
            float angle;

            float x = mat.M32 - mat.M23;
            float y = mat.M13 - mat.M31;
            float z = mat.M21 - mat.M12;

            float r = JMath.Sqrt(x * x + y * y + z * z);
            float t = mat.M11 + mat.M22 + mat.M33;

            angle = (float)Math.Atan2(r, t - 1);
            v = new JVector(x, y, z) * angle;

            // Normalising by r leaves axis times angle; when r is zero, x, y and z are zero too,
            // so v stays zero and the division is skipped.
            if (r != 0.0f) v *= 1.0f / r;

            // Multiplying by the world inertia tensor (the inverse of its inverse) turns the
            // wanted angular change into a torque, then scales it by 80.
            this.AddTorque(JVector.Transform(v,
                JMatrix.Inverse(this.InverseInertiaWorld)) * 80f);

            // Removes ten percent of the spin on every call, so the damping strength depends on
            // how often this is called.
            this.AngularVelocity *= 0.9f; // air/body friction
        }

        /// <summary>
        /// Rejects hits on the tank itself so its rays only find other bodies.
        /// </summary>
        private bool RaycastCallback(RigidBody body, JVector normal, float frac)
        {
            if (body == this) return false;
            else return true;
        }
    }
}
