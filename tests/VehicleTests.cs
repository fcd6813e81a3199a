/*
 * Builds a Jitter world holding a static flat height field and a DefaultTank with a two-box
 * compound chassis, and advances it in fixed 0.01 s steps. The constructor drops the tank from a
 * height of 2.5 and lets it settle for 200 steps with no input, so each test starts from rest.
 * Drive passes the same input before every step. Yaw reads the heading from the third row of the
 * orientation.
 */
using System;
using Jitter;
using Jitter.Collision;
using Jitter.Collision.Shapes;
using Jitter.Dynamics;
using Jitter.LinearMath;
using MultiTerrain.PhysicsObjects.Vehicle;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A DefaultTank built as ActorFactory builds the simple robot, on a flat height field, stepped
    /// as SimManager steps the world.
    /// </summary>
    public class VehicleTests
    {
        private readonly World _world = new World(new CollisionSystemSAP());
        private readonly DefaultTank _tank;

        public VehicleTests()
        {
            // The 51 × 51 grid of zero heights with spacing 2 spans 100 × 100 units. The position
            // of −50 centres it on the origin.
            RigidBody ground = new RigidBody(new TerrainShape(new float[51, 51], 2f, 2f));
            ground.IsStatic = true;
            ground.Position = new JVector(-50f, 0f, -50f);
            _world.AddBody(ground);

            // A 4 × 2 × 4 base box at the centre, plus a unit box raised by 1.
            Shape chassis = new CompoundShape(new[]
            {
                new CompoundShape.TransformedShape(new BoxShape(4f, 2f, 4f), JMatrix.Identity, JVector.Zero),
                new CompoundShape.TransformedShape(new BoxShape(1f, 1f, 1f), JMatrix.Identity, JVector.Up * 1f),
            });
            _tank = new DefaultTank(_world, chassis);
            _tank.AllowDeactivation = false;
            _tank.SteerAngle = 30f;
            foreach (Wheel wheel in _tank.Wheels)
            {
                wheel.Radius = 0.4f;
                wheel.NumberOfRays = 1;
            }
            // Runs after the wheel radius and ray count are changed, before the tank joins the
            // world.
            _tank.AdjustWheelValues();
            _tank.Position = new JVector(0f, 2.5f, 0f);
            _world.AddBody(_tank);
            // Settles the tank for 200 × 0.01 = 2 s with no throttle or steering.
            Drive(0f, 0f, 200);
        }

        private void Drive(float accelerate, float steer, int steps)
        {
            for (int i = 0; i < steps; i++)
            {
                _tank.SetInput(accelerate, steer);
                _world.Step(0.01f, true);
            }
        }

        private float Yaw()
        {
            // Gives the angle of the third row's X and Z components; the identity orientation
            // gives atan2(0, 1) = 0.
            return (float)Math.Atan2(_tank.Orientation.M31, _tank.Orientation.M33);
        }

        [Fact]
        public void SettlesOnItsWheelsAndDrivesForwardAlongItsFacing()
        {
            // Resting on the springs, the hull (1 below the centre) stays clear of the ground.
            Assert.InRange(_tank.Position.Y, 1.2f, 1.6f);
            JVector start = _tank.Position;
            float yaw = Yaw();

            Drive(1f, 0f, 300);

            JVector moved = _tank.Position - start;
            // Treats the negated third row as forward and projects the displacement onto it.
            float along = -(moved.X * _tank.Orientation.M31 + moved.Z * _tank.Orientation.M33);
            Assert.True(along > 2f, "moved " + along + " along its facing");
            // Sideways drift must stay under 0.2 units, and the heading change under 0.05 rad.
            Assert.InRange(Math.Abs(moved.X), 0f, 0.2f);
            Assert.InRange(Math.Abs(Yaw() - yaw), 0f, 0.05f);

            // Told to reverse while its wheels still spin forward, it brakes them toward reverse.
            Drive(-1f, 0f, 1);
            // A single step of reverse input is enough to turn every wheel's spin negative.
            Assert.All(_tank.Wheels, w => Assert.True(w.AngularVelocity < 0f, "spin " + w.AngularVelocity));
        }

        [Fact]
        public void TurnsLeftUnderPositiveSteer()
        {
            float yaw = Yaw();

            Drive(0f, 1f, 300);

            // After 300 steps (3 s) of full positive steer, the yaw must have grown by more than
            // 0.3 rad.
            Assert.True(Yaw() - yaw > 0.3f, "turned " + (Yaw() - yaw) + " radians");
        }
    }
}
