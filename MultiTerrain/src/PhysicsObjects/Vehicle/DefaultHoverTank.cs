/*
 * Keeps a rigid body hovering above the ground and drives it with four thrusters. At construction
 * the shape's bounding box is sampled on a grid to find body-local lift points, and four thrusters
 * are placed around the hull. Each physics step, PreStep probes the ground straight down, spreads
 * a lift force and the Flow push over the lift points, damps both velocities and lets the
 * thrusters prepare. PostStep then eases the current accelerate and steer values toward the
 * targets from SetInput and hands thrust and steering angles to the thrusters.
 * CorrectMyOrientation can be called separately to torque the body toward a wanted orientation.
 */
using Jitter;
using Jitter.Collision.Shapes;
using Jitter.Collision;
using Jitter.Dynamics;
using Jitter.LinearMath;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace MultiTerrain.PhysicsObjects.Vehicle
{

    /// <summary>
    /// A default movable hover vehicle driven by four thrusters.
    /// </summary>
    public class DefaultHoverTank : RigidBody, IDefaultVehicle
    {

        private const float dampingFrac = 0.5f;
        private const float springFrac = 0.1f;

        /// <summary>
        /// Default for AccelerationRate: the accelerate value may change by at most this much per
        /// second of simulated time.
        /// </summary>
        private const float accelerateRate = 5f;

        /// <summary>
        /// The maximum steering angle of the thrusters.
        /// </summary>
        public float SteerAngle { get; set; }

        /// <summary>
        /// The maximum torque applied to the thrusters.
        /// </summary>
        public float DriveTorque { get; set; }

        /// <summary>
        /// How fast the accelerate value can increase.
        /// </summary>
        public float AccelerationRate { get; set; }

        /// <summary>
        /// How fast the steering value can increase.
        /// </summary>
        public float SteerRate { get; set; }

        /// <summary>
        /// Gets or sets the flow.
        /// </summary>
        /// <value>The flow.</value>
        public JVector Flow { get; set; }


        /// <summary>
        /// Base of the per-step velocity damping in PreStep: both velocities are multiplied by
        /// HoverDamping raised to the timestep, so after one second without other forces only this
        /// fraction of the velocity is left.
        /// </summary>
        public float HoverDamping { get; set; }
        /// <summary>
        /// Scale of the hover force; PreStep overwrites it every step from the ground probe while
        /// the lift units work.
        /// </summary>
        public float Lift { get; set; }
        /// <summary>
        /// When true, PreStep skips the ground probe and applies neither hover nor Flow forces;
        /// damping and the thrusters still run.
        /// </summary>
        public bool LiftUnitsInoperable { get; set; }

        // Output.
        float destSteering;
        private float destAccelerate;

        // Current.
        float steering;
        /// <summary>
        /// Values actually applied to the thrusters; PostStep moves them toward destSteering and
        /// destAccelerate at a limited rate.
        /// </summary>
        float accelerate;

        World world;

        /// <summary>
        /// The thrusters of the vehicle.
        /// </summary>
        private Thruster[] thrusters = new Thruster[4];

        RaycastCallback raycast; // saves gc

        /// <summary>
        /// Body-local lift points found by SetHoverPoints; PreStep rotates and translates each one
        /// into world space every step.
        /// </summary>
        JVector[] positions;

        /// <summary>
        /// An empty vehicle.
        /// </summary>
        public DefaultHoverTank(World world, Shape shape)
            : base(shape)
        {
            this.world = world;

            // init default values.
            AccelerationRate = accelerateRate;
            SteerAngle = 20f;
            DriveTorque = 250f;
            SteerRate = 5f;
            HoverDamping = springFrac;
            Lift = 1.0f;
            LiftUnitsInoperable = false;
            raycast = RaycastCallback;

            Material.StaticFriction = 0.8f;
            Material.KineticFriction = 0.8f;

            // Needs the shape's bounding box, so it runs after base(shape) has taken the shape; it
            // throws if the box has zero volume.
            SetHoverPoints(shape);



            // create the thrusters.
            thrusters[(int)WheelID.LeftFront] =
                new Thruster(world, this, 2.0f * JVector.Left + 1.0f * JVector.Forward + 00.0f * JVector.Down, 0.4f);
            
            // Mounts sit 2 units to either side and 1 unit ahead of or behind the body origin,
            // level with it; the array index follows WheelID so PostStep can pick out the front
            // pair.
            thrusters[(int)WheelID.RightFront] =
                new Thruster(world, this, 2.0f * JVector.Right + 1.0f * JVector.Forward + 00.0f * JVector.Down, 0.4f);

            thrusters[(int)WheelID.LeftBack] =
                new Thruster(world, this, 2.0f * JVector.Left + 1.0f * JVector.Backward + 00.0f * JVector.Down, 0.4f);

            thrusters[(int)WheelID.RightBack] =
                new Thruster(world, this, 2.0f * JVector.Right + 1.0f * JVector.Backward + 00.0f * JVector.Down, 0.4f);
        }

        /// <summary>
        /// Sets the hover points.
        /// </summary>
        private void SetHoverPoints(Shape shape)
        {
            // Lays a 6 by 6 by 6 grid over the bounding box, corners included, and keeps only grid
            // points that lie inside the shape. Each axis is split into segnum - 1 equal steps, so
            // a box 10 units long gets points at 0, 2, 4, 6, 8 and 10 from its minimum.
            List<JVector> points = new List<JVector>();

            int segnum = 6; // number of subdivs
            // Loop through all the masspoints
            // begin loops
            JVector point;

            // Approximation for quicker speed
            JVector extents = shape.BoundingBox.Max - shape.BoundingBox.Min;

            if (extents.IsNearlyZero())
                throw new InvalidOperationException("BoundingBox volume of the shape is zero.");

            Multishape multishape = shape as Multishape;

            int numShapes = 0;

            if (multishape != null)
            {
                JBBox workingBox = JBBox.LargeBox;
                // Prepare returns the number of sub-shapes overlapping the given box; with an
                // unbounded box that is all of them.
                numShapes = multishape.Prepare(ref workingBox);
            }


            for (int x = 0; x < segnum; x++) // for each sliver
                for (int y = 0; y < segnum; y++) // for each Ring in a sliver
                    for (int z = 0; z < segnum; z++) // for each point In a ring
                    {

                        point.X = shape.BoundingBox.Min.X + (extents.X / (segnum - 1)) * x;
                        point.Y = shape.BoundingBox.Min.Y + (extents.Y / (segnum - 1)) * y;
                        point.Z = shape.BoundingBox.Min.Z + (extents.Z / (segnum - 1)) * z;

                        // Identity orientation and zero translation test the point in the shape's
                        // own frame, which matches the body-local coordinates of the grid.
                        JMatrix orientation = JMatrix.Identity;
                        JVector translation = JVector.Zero;

                        if (multishape != null)
                            for (int i = 0; i < numShapes; i++)
                            {
                                // Each sub-shape is tested on its own, so a grid point inside
                                // several sub-shapes is added once for each of them and carries a
                                // larger share of the lift.
                                multishape.SetCurrentShape(i);
                                if (GJKCollide.Pointcast(shape, ref orientation, ref translation, ref point))
                                {
                                    points.Add(point);
                                }
                            }
                        else
                            if (GJKCollide.Pointcast(shape, ref orientation, ref translation, ref point))
                            {
                                points.Add(point);
                            }
                    }
           
            // May be empty if no grid point falls inside the shape; PreStep then applies no lift
            // and no Flow force.
            positions = points.ToArray();
        }




        /// <summary>
        /// Stores targets only; PostStep moves the applied values toward them at AccelerationRate
        /// and SteerRate per second.
        /// </summary>
        public void SetInput(float accelerate, float steer)
        {
           
            destAccelerate = accelerate;
            destSteering = steer;
        }




        public override void PreStep(float timestep)
        {
            float damping = HoverDamping;
            // Frame-rate independent damping: with HoverDamping 0.1 and a 1/60 s step the factor
            // is 0.1^(1/60), about 0.962, which compounds to 0.1 over one second.
            float dampingfactor = (float)System.Math.Pow(damping, timestep);

            float hoverheight = 1.5f;
            float scanHeight = 20.0f;


            // make it levitate

            JVector hoverpointnormal = JVector.Zero;
            float frac = float.MaxValue;
            RigidBody body;
            JVector downaccentuated;
            JVector offset;
            JVector bodypos; // absolute position of mass point

            // The ray direction is 20 units long, so a hit fraction of 1 or less means ground
            // within 20 units below the body's position.
            downaccentuated = scanHeight * JVector.Down;
            if (LiftUnitsInoperable == false)
            {

                // RaycastCallback rejects this body, so the ray, which starts inside the hull,
                // only finds other bodies.
                if (world.CollisionSystem.Raycast(Position, downaccentuated, raycast, out body,
                                                out hoverpointnormal, out frac))
                {
                    // Ground in range gives full lift; otherwise Lift turns negative and the hover
                    // force pulls the body down instead of holding it up.
                    if (frac <= 1.0f)
                    {
                        Lift = 1.0f;
                    }
                    else
                    {
                        Lift = -0.25f;
                    }
                }
                else
                {
                    Lift = -0.25f;
                }

                // Loop through all the masspoints.
                float liftfactorsum = 0f;
                for (int i = 0; i < positions.Length; i++)
                {
                    offset = JVector.Transform(positions[i], Orientation);
                    bodypos = JVector.Add(offset, Position);

                    bool dolift = true;
                    // Each of N points receives 1/N of the Flow push at the centre of mass and 1/N
                    // of the hover force at its own world position, so the totals are Mass * Flow
                    // and -1.5 * Shape.Mass * Gravity * Lift. With Gravity pointing down and Lift
                    // 1 the hover total is 1.5 times the shape's weight upward; with Lift -0.25 it
                    // is 0.375 times that weight downward.
                    if (dolift == true)
                    {


                        // push it
                        AddForce(((1.0f / (float)positions.Length)) * Mass * Flow);

                        // uplift it so long as it is above the ground making sure the spring effect has no effect
                        // when it is too high up
                        AddForce((-(1.0f / (float)positions.Length) * Shape.Mass * hoverheight * world.Gravity * Lift),

                                        bodypos);

                        liftfactorsum += (1.0f / (float)positions.Length);
                    }
                }


            }
            // rotational slow down, letting the physics sort itself out
            AngularVelocity *= dampingfactor;

            // lineair slow down, letting the physics sort itself out
            LinearVelocity *= dampingfactor;



            // Update the thrusters.
            foreach (Thruster wheel in thrusters)
            {
                // Thrusters do their own per-step work after the body's forces and damping are in
                // place.
                wheel.PreStep(timestep);
            }

        }

        

        /// <summary>
        /// Each step moves accelerate and steering toward their targets by at most rate times
        /// timestep. With AccelerationRate 5 and a 1/60 s step the limit is about 0.083, so going
        /// from 0 to full accelerate 1 takes 12 steps.
        /// </summary>
        public override void PostStep(float timestep)
        {
            // convert it back to ms.
            float accelerateDelta = timestep * AccelerationRate;
            float steeringDelta = timestep * SteerRate;

            // but limit it.
            float deltaAccelerate = destAccelerate - accelerate;
            deltaAccelerate = JMath.Clamp(deltaAccelerate,
                -accelerateDelta, accelerateDelta);

            accelerate += deltaAccelerate;

            float deltaSteer = destSteering - steering;
            deltaSteer = JMath.Clamp(deltaSteer,
                -steeringDelta, steeringDelta);

            steering += deltaSteer;

            // Every thruster gets half of DriveTorque scaled by accelerate; with the default 250
            // and accelerate 1 that is 125 each.
            float halfDrive = DriveTorque * 0.5f;

            float steerAngle = SteerAngle * steering;

            // set applied torque.
            foreach (Thruster wheel in thrusters)
            {
                // Braking triples the thrust and ApplyCounterSteer reverses it; both flags are
                // cleared here, so they last one step and must be set again every step to keep
                // acting.
                if (wheel.Braking)
                {
                    wheel.AddThrust(halfDrive * accelerate * 3f);
                    wheel.Braking = false;
                }
                else if (wheel.ApplyCounterSteer)
                {
                    wheel.AddThrust(-halfDrive * accelerate);
                    wheel.ApplyCounterSteer = false;
                }
                else
                {
                    wheel.AddThrust(halfDrive * accelerate);
                }
            }
            // Only the front pair steers; with SteerAngle 20 and steering 0.5 both get 10. Thrust
            // and angles are set before the thrusters' PostStep so they take effect in this same
            // step.
            thrusters[(int)WheelID.LeftFront].SteerAngle = steerAngle;
            thrusters[(int)WheelID.RightFront].SteerAngle = steerAngle;

            // update physics for thrusters.
            foreach (Thruster wheel in thrusters)
            {
                wheel.PostStep(timestep);
            }
        }

        public void LockMotionUnits()
        {
            foreach (Thruster wheel in thrusters)
            {
                wheel.Locked = true;
            }
        }

        public void UnlockMotionUnits()
        {
            foreach (Thruster wheel in thrusters)
            {
                wheel.Locked = false;
            }
        }



        private bool RaycastCallback(RigidBody body, JVector normal, float frac)
        {
            return (body != this);
        }

        #region pitch

        /// <summary>
        /// mvfinal is the rotation left between the current and the wanted orientation. Its
        /// off-diagonal differences give the rotation axis scaled by twice the sine of the angle,
        /// and trace - 1 is twice the cosine, so Atan2 yields the angle itself. Dividing by factor
        /// leaves axis times angle, which is multiplied by the world inertia tensor and 80 to give
        /// a torque proportional to the angular error. For equal orientations factor is zero, the
        /// division is skipped and v stays zero.
        /// </summary>
        public void CorrectMyOrientation(JMatrix wantedOrientation)
        {
            JMatrix miw = JMatrix.Inverse(wantedOrientation); // your inverse;
            JMatrix mvfinal = miw * Orientation;

            JVector v;

            float theta;


            float m_32m_23 = mvfinal.M32 - mvfinal.M23;
            float m_13m_31 = mvfinal.M13 - mvfinal.M31;
            float m_21m_12 = mvfinal.M21 - mvfinal.M12;

            float factor = (float)Math.Sqrt(m_32m_23 * m_32m_23 + m_13m_31 * m_13m_31 + m_21m_12 * m_21m_12);

            float trace = mvfinal.M11 + mvfinal.M22 + mvfinal.M33;

            theta = (float)Math.Atan2(factor, trace - 1);

            v = new JVector(m_32m_23, m_13m_31, m_21m_12);
            v *= theta;
         


            if (factor != 0)
            {
                v *= (1.0f / factor);
            }

            AddTorque(JVector.Transform(v, JMatrix.Inverse(InverseInertiaWorld)) * 80.0f);

            // Removes 10 percent of the spin on every call, which works against swinging past the
            // wanted orientation.
            AngularVelocity *= 0.9f;


        }



        #endregion


    }
}
