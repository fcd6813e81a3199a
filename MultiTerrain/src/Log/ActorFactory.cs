/*
 * Builds game actors (scenery, bridge parts, robot vehicles and debris), each pairing a loaded
 * model with a Jitter rigid body whose shape roughly matches it. CreateActor is the main path. It
 * casts a ray into the physics world to find the ground height under the definition's 2D position,
 * passes that point to a per-type builder that fills the shared _actors list, then applies the
 * definition's common flags to every part and registers each renderable with the terrain.
 * CreateActorFromModel, CreateExplosionActors and CreateBodyPartActors build debris from an
 * existing model or body, and they add the bodies to the world themselves. UpgradeActorDefinition
 * and CreateAndAssignBehaviour rewrite definitions and AI between spawns, using the factory's
 * random source and waypoint scale factors.
 */
using System;
using System.Collections.Generic;
using MultiTerrain.Render;
using Jitter;
using Jitter.LinearMath;
using Jitter.Dynamics;
using Jitter.Collision.Shapes;
using Microsoft.Xna.Framework;
using Jitter.Collision;
using MultiTerrain.PhysicsObjects.Vehicle;
using Microsoft.Xna.Framework.Content;
using static MultiTerrain.Render.Weapon;

namespace MultiTerrain.Log
{
    /// <summary>
    /// Ties together three collaborators given once at construction. The terrain supplies model
    /// content, sun direction, the renderable list and map sizes. The physics world is used for
    /// ground raycasts and body registration. The content manager is used for sentinel models.
    /// </summary>
    public class ActorFactory
    {
        Terrain _terrain;
        World _world;
        ContentManager _content;
        /// <summary>
        /// The list that CreateActor returns. It is the same instance on every call and is cleared
        /// at the start of the next call, so a caller must copy the results before building again
        /// with the same factory.
        /// </summary>
        List<Actor> _actors;
        /// <summary>
        /// Single random source shared by spawn-point picks and weapon rolls.
        /// </summary>
        Random _random;
        /// <summary>
        /// Multipliers for NavigateTo waypoints. Both stay 1, which leaves waypoints unchanged,
        /// until SetScalefactors is called.
        /// </summary>
        float _scaleX = 1f;
        float _scaleZ = 1f;

        public ActorFactory(Terrain terrain, World world, ContentManager content)
        {
            _terrain = terrain;
            _world = world;
            _content = content;
            // A capacity of 8 covers the largest single build here: a water tower gives six actors
            // and a wall with railings gives five.
            _actors = new List<Actor>(8);
            _random = new Random();
        }

        /// <summary>
        /// Returns every actor that makes up one definition; some types produce several parts.
        /// Builders place bodies relative to the ground point found here, and they add to _actors
        /// rather than returning values.
        /// </summary>
        public List<Actor> CreateActor(ActorDefinition ad)
        {
            // Clearing here invalidates any list returned by an earlier call, because it is the
            // same object.
            _actors.Clear();
            Vector3 position = Vector3.Zero;
            // The definition's 2D position maps X to world X and Y to world Z; height starts at 0
            // until the ray finds ground.
            position = new Vector3(ad.Position.X, 0, ad.Position.Y);       
            JVector TestRayOrigin;
            TestRayOrigin.X = ad.Position.X;
            TestRayOrigin.Y = 50f;
            TestRayOrigin.Z = ad.Position.Y;
            RigidBody rb;
            JVector normal;
            float fraction;
            // The ray starts 50 units up and is 100 units long, so it only finds ground between Y
            // = 50 and Y = -50.
            bool hit = _world.CollisionSystem.Raycast(TestRayOrigin, JVector.Down * 100f, null, out rb, out normal, out fraction);
            if (hit)
            {
                // The fraction is the hit distance as a share of the ray length. For example, a
                // fraction of 0.45 gives Y = 50 - 45 = 5. With no hit, Y stays 0.
                position.Y = TestRayOrigin.Y - (fraction * 100f);
            }
            // A type without a case here, such as DebrisSplinter, adds nothing, and the method
            // returns an empty list.
            switch (ad.Type)
            {
                case ActorType.Barrel:
                    CreateBarrel(ad, ref position);
                    break;
                case ActorType.Sentinel:
                    CreateSentinel(ad, ref position);
                    break;
                case ActorType.SolidWaterTower:
                    CreateSolidWaterTower(ad, ref position);
                    break;
                case ActorType.WaterTower:
                    CreateWaterTower(ad, ref position);
                    break;
                case ActorType.PetrolTower:
                    CreatePetrolTower(ad, ref position);
                    break;
                case ActorType.PetrolTanks:
                    CreatePetrolTanks(ad, ref position);
                    break;
                case ActorType.Wall:
                    CreateWall(ad, ref position);
                    break;
                case ActorType.WallLarge:
                    CreateWallLarge(ad, ref position);
                    break;
                case ActorType.Hut:
                    CreateHut(ad, ref position);
                    break;
                case ActorType.BridgeColumn:
                    CreateBridgeColumn(ad, ref position);
                    break;
                case ActorType.BridgeGirder:
                    CreateBridgeGirder(ad, ref position);
                    break;
                case ActorType.BridgeRoad:
                    CreateBridgeRoad(ad, ref position);
                    break;
                case ActorType.BridgeEnd:
                    CreateBridgeEnd(ad, ref position);
                    break;
                case ActorType.BridgeSection:
                    CreateBridgeSection(ad, ref position);
                    break;
            }
            // These settings are applied after the builder runs, so they cover every part. For
            // example, OverrideToStatic also freezes water tower legs and wall railings that the
            // builders left dynamic.
            foreach (Actor a in _actors)
            {
                a.GenerateSmoke = ad.GenerateSmoke;
                a.GenerateSmokeType = ad.GenerateSmokeType;
                if (ad.OverrideToStatic) 
                {
                    a.Body.IsStatic = true;
                }
                // Only parts that are still targettable take the definition's value. Parts a
                // builder already made untargettable, such as wall railings, stay that way.
                if (a.IsAITargettable())
                {
                    a.SetIsAITargettable(ad.AITargettable);
                }
                // Each renderable is linked to the terrain and given the terrain's sun direction
                // before the terrain starts drawing it. Parts built without a renderable are
                // skipped.
                if (a.hasRenderable())
                {
                    Renderable r = a.Renderable;
                    r.Terrain = _terrain;
                    r.SunDirection = _terrain.SunDirection;
                    _terrain.AddRenderable(r);
                }
            }
            return _actors;
        }


        /// <summary>
        /// The model is placed at the ground point, but the actor and its body are raised by half
        /// the box height (58.6 / 2 = 29.3) so the box's base rests on the ground. PositionOffset
        /// is set to that same half height. The other single-part builders follow this pattern with
        /// their own shapes.
        /// </summary>
        private void CreateSolidWaterTower(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/water_tower_complete");
            BoxShape bs1 = new BoxShape(7, 58.6f, 7f);
            position.Y += bs1.Size.Y * 0.5f;
            Actor a1 = new Actor(sm1, position,  ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Size.Y * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// Jitter's CylinderShape takes height, then radius. This tank is 11 tall with radius 3, so
        /// its centre is lifted 5.5.
        /// </summary>
        private void CreatePetrolTower(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/petrol_vertical_tank");
            CylinderShape bs1 = new CylinderShape(11f, 3f);
            position.Y += bs1.Height * 0.5f;
            Actor a1 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Height * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// Uses the same 11 x 6 x 11 box as the hut, but here the body keeps RigidBody's default of
        /// being dynamic.
        /// </summary>
        private void CreatePetrolTanks(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/petrol_horz_tanks");
            BoxShape bs1 = new BoxShape(11f, 6f, 11f);
            position.Y += bs1.Size.Y * 0.5f;
            Actor a1 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Size.Y * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// Unlike the petrol tanks, the hut's body is static from the start.
        /// </summary>
        private void CreateHut(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/hut_model");
            BoxShape bs1 = new BoxShape(11f, 6f, 11f);
            position.Y += bs1.Size.Y * 0.5f;
            Actor a1 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Size.Y * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            bb1.IsStatic = true;
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// Stacks three tiers: four leg bases, a legs section on top of them and a tank top. Each
        /// tier is a separate actor with its own dynamic body. None of the parts is persistable.
        /// </summary>
        private void CreateWaterTower(ActorDefinition ad, ref Vector3 position)
        {
            Vector3[] offsets = new Vector3[4];
            float offsetdistance = 2.0f;

            offsets[0] = new Vector3(-offsetdistance, 0f, -offsetdistance);
            offsets[1] = new Vector3(-offsetdistance, 0f, offsetdistance);
            offsets[2] = new Vector3(offsetdistance, 0f, offsetdistance);
            offsets[3] = new Vector3(offsetdistance, 0f, -offsetdistance);

            float leg_height = 3.2f;
            float legs_height = 10f;

            // The four legs sit at the corners of a 4 x 4 square aligned with world X and Z. The
            // corner offsets themselves are not turned by LeftRightRotation.
            for (int p = 0; p != 4; p++)
            {
                // legs here
                Vector3 leg_pos = position + offsets[p];
                SimpleModel sm1 = CreateSimpleModel(leg_pos, "common/models/water_tower_leg_base");

                BoxShape bs1 = new BoxShape(1.2f, leg_height, 1.2f);
                // Each 3.2-tall leg box is centred 1.6 above its corner point.
                leg_pos.Y += bs1.Size.Y * 0.5f;
                Actor a1 = new Actor(sm1, leg_pos, ad.LeftRightRotation, ad);
                a1.PositionOffset = bs1.Size.Y * 0.5f;
                a1.Persistable = false;
                RigidBody bb1 = new RigidBody(bs1);
                bb1.IsStatic = false;
                a1.AssignBody(bb1);
                _actors.Add(a1);
            }

            // The legs section starts at the top of the leg bases (3.2). Its 10-tall box is
            // centred at 3.2 + 5 = 8.2, which is also its PositionOffset measured from the ground
            // point.
            Vector3 legs_pos = position;
            legs_pos.Y += leg_height;
            SimpleModel sm2 = CreateSimpleModel(legs_pos, "common/models/water_tower_legs");
            BoxShape bs2 = new BoxShape(3.5f, legs_height, 3.5f);
            legs_pos.Y += bs2.Size.Y * 0.5f;
            Actor a2 = new Actor(sm2, legs_pos, ad.LeftRightRotation, ad);
            a2.PositionOffset = bs2.Size.Y * 0.5f + leg_height;
            RigidBody bb2 = new RigidBody(bs2);
            bb2.IsStatic = false;
            a2.AssignBody(bb2);
            a2.Persistable = false;
            _actors.Add(a2);

            // The top starts at 3.2 + 10 = 13.2. Its cylinder (height 5.5, radius 1.75) is centred
            // 2.75 higher, at 15.95. The model is nudged down 1.5 and PositionOffset is left at 0.
            Vector3 top_pos = position;
            top_pos.Y += leg_height + legs_height;
            SimpleModel sm3 = CreateSimpleModel(top_pos, "common/models/water_tower_top");

            CylinderShape bs3 = new CylinderShape(5.5f, 1.75f);
            top_pos.Y += bs3.Height * 0.5f;
            sm3.OffsetTranslation = new Vector3(0, -1.5f, 0);
            Actor a3 = new Actor(sm3, top_pos, ad.LeftRightRotation, ad);
            a3.PositionOffset = 0;
            RigidBody bb3 = new RigidBody(bs3);
            bb3.IsStatic = false;
            a3.AssignBody(bb3);

            _actors.Add(a3);
        }

        /// <summary>
        /// Builds a static 10 x 5.5 x 3 wall block with four loose railing pieces along its top.
        /// </summary>
        private void CreateWall(ActorDefinition ad, ref Vector3 position)
        {
            Vector3[] railing_pos = new Vector3[5];
            float step = 2.25f;
            Vector3 wall_pos = position;
            SimpleModel sm1 = CreateSimpleModel(wall_pos, "common/models/wall");
            BoxShape bs1 = new BoxShape(10f, 5.5f, 3f);
            wall_pos.Y += bs1.Size.Y * 0.5f;
            bs1.Density = 10f;
            Actor a1 = new Actor(sm1, wall_pos, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Size.Y * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            bb1.IsStatic = true;
            a1.AssignBody(bb1);

            _actors.Add(a1);

            float railing_height = 1f;
            Matrix rot = Matrix.CreateRotationY(ad.LeftRightRotation);
            // The railing offsets are local to the wall: x = (p - 1.5) * 2.25 gives -3.375,
            // -1.125, 1.125 and 3.375, at height 0.6 and 0.75 toward one face. Each offset is then
            // turned by the wall's yaw so the row follows the wall's heading.
            for (int p = 0; p != 4; p++)
            {
                railing_pos[p] = new Vector3((((float)p - 1.5f)*step), (railing_height *0.5f) + 0.1f, 0.75f);
                railing_pos[p] = Vector3.Transform(railing_pos[p], rot);
            }

            // wall_pos was already at the box centre, so adding another half height moves it to
            // the top face, 5.5 above ground. The railing centres sit 0.6 above that.
            wall_pos.Y += bs1.Size.Y * 0.5f;
            for (int p = 0; p != 4; p++)
            {
                Vector3 p1 = wall_pos + railing_pos[p];
                SimpleModel sm2 = CreateSimpleModel(p1, "common/models/wall_railing");
                // Each railing is one step (2.25) wide, so the four pieces span 9 of the wall's 10
                // units.
                BoxShape bs2 = new BoxShape(step, railing_height, .5f);
              
                Actor a2 = new Actor(sm2, p1, ad.LeftRightRotation, ad);
                a2.PositionOffset = (railing_height * 0.5f) + 0.1f;
                a2.SetIsAITargettable(false);
                a2.Persistable = false;
                RigidBody bb2 = new RigidBody(bs2);
                bb2.IsStatic = false;
                // Railings never deactivate, so they stay in the simulation even when at rest on
                // the wall.
                bb2.AllowDeactivation = false;
                a2.AssignBody(bb2);
                _actors.Add(a2);

            }             
        }

        /// <summary>
        /// Same construction as the wall block, but 19 units long, with no railings.
        /// </summary>
        private void CreateWallLarge(ActorDefinition ad, ref Vector3 position)
        {
            Vector3 wall_pos = position;
            SimpleModel sm1 = CreateSimpleModel(wall_pos, "common/models/wall_large");
            BoxShape bs1 = new BoxShape(19f, 5.5f, 3f);
            wall_pos.Y += bs1.Size.Y * 0.5f;
            bs1.Density = 10f;
            Actor a1 = new Actor(sm1, wall_pos, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Size.Y * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            bb1.IsStatic = true;
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// Loads through the terrain's content manager, not _content. The model is placed at the
        /// given point with no rotation; callers apply rotation through the actor.
        /// </summary>
        private SimpleModel CreateSimpleModel(Vector3 position, string modelfile)
        {
            SimpleModel result = new SimpleModel(Matrix.CreateTranslation(position), null);
            result.LoadContent(_terrain.Content, modelfile);
            return result;
        }

        /// <summary>
        /// The robot's chassis shape comes from CreateChassis. The body is a wheeled or hover
        /// vehicle chosen by the sentinel's HoverMotion flag, and an AI behaviour is added if the
        /// definition has one.
        /// </summary>
        private void CreateSentinel(ActorDefinition ad, ref Vector3 position)
        {
            // This changes the caller's definition object, not a copy made for this actor.
            ad.WantsDebris = true;
            BoxShape bs2;
            float radius;
            Shape chassis;

            // The ground height is stored first so that, after CreateChassis lifts the position,
            // the difference gives the rise. For every chassis box here this is 2 + 0.2 = 2.2.
            float torsoPositionOffset = position.Y;

            position = CreateChassis(ad, position, out bs2, out radius, out chassis);
            
            torsoPositionOffset = position.Y - torsoPositionOffset;

            // Create the root for the robot.
            Sentinel sentinel = new Sentinel(position);
            sentinel.LoadContent(_content, ad.Sentinel);
            sentinel.SunDirection = _terrain.SunDirection;
            // Moves the model down by half the main chassis box's bounding height. Every main box
            // is 2 tall, so this is -1.
            sentinel.OffsetTranslation = new Vector3(0, -(bs2.BoundingBox.Max.Y - bs2.BoundingBox.Min.Y) / 2f, 0);

            LogSentinel a = new LogSentinel(sentinel, position,  ad.LeftRightRotation, ad);
            a.PositionOffset = torsoPositionOffset;

            if (ad.Sentinel.HoverMotion)
            {
                CreateDefaultHoverTank(ad, radius, chassis, a);
            }
            else
            {
                CreateDefaultTank(ad, radius, chassis, a);
            }

            _actors.Add(a);
            // Runs after the actor is in _actors. It does nothing when the definition has no AI.
            CheckAndCreateBehaviour(a, ad);
        }

        /// <summary>
        /// Returns the spawn position lifted for the chassis. It also outputs the main box, the
        /// wheel radius (0.4 for the simple robot bodies, 1 for the others) and a compound chassis
        /// shape. The body type must be one of the cases below; otherwise bs1 stays null when its
        /// size is read at the end.
        /// </summary>
        private static Vector3 CreateChassis(ActorDefinition ad, Vector3 position, out BoxShape bs1, out float radius, out Shape chassis)
        {
            bool hoverTank = true;
            bs1 = null;
            BoxShape bs2 = null;
            BoxShape bs3 = null;
            radius = 0.4f;
            switch (ad.Sentinel.BodyType)
            {
                case BodyType.SimpleRobot:
                case BodyType.SimpleRobotBoostOne:
                case BodyType.SimpleRobotBoostTwo:
                     bs1 = new BoxShape(4f, 2f, 4f);
                     bs2 = new BoxShape(1f, 1f, 1f);
                    break;
                case BodyType.SmallTank:
                    bs1 = new BoxShape(8f, 2f, 8f);
                    bs2 = new BoxShape(1f, 1f, 1f);
                    radius = 1f;
                    break;
                case BodyType.MediumTank:
                    bs1 = new BoxShape(8f, 2f, 8f);
                    bs2 = new BoxShape(1f, 1f, 1f);
                    radius = 1f;
                    break;
                case BodyType.Truck:
                    bs1 = new BoxShape(5f, 2f, 5f);
                    bs2 = new BoxShape(1f, 1f, 1f);
                    radius = 1f;
                    break;
                case BodyType.Tanker:
                    bs1 = new BoxShape(2f, 2f, 6f);
                    bs2 = new BoxShape(1f, 1f, 1f);
                    bs3 = new BoxShape(1f, 1f, 4f);
                    radius = 1f;
                    break;
                case BodyType.HoverTank:
                    bs1 = new BoxShape(5f, 2f, 5f);
                    bs2 = new BoxShape(1f, 1f, 1f);
                    radius = 1f;
                    break;

            }
            // chassis_top places the 1-unit cube relative to the main box. At +1 the cube is
            // stacked on top for wheeled bodies; at -1 it hangs underneath when HoverMotion is
            // true.
            float chassis_top = 1f;
            if (ad.Sentinel.HoverMotion == false)
            {

            }
            else if (ad.Sentinel.HoverMotion == hoverTank)
            {
                chassis_top = -1f;
            }
            // The tanker adds two 1 x 1 x 4 boxes, 2 units back and 2 units to either side, at the
            // same height as the cube.
            if (ad.Sentinel.BodyType == BodyType.Tanker)
            {
                CompoundShape.TransformedShape leftSide = new CompoundShape.TransformedShape(bs1, JMatrix.Identity, JVector.Zero);
                CompoundShape.TransformedShape topSide = new CompoundShape.TransformedShape(bs2, JMatrix.Identity, JVector.Up * chassis_top);
                CompoundShape.TransformedShape backLeftSide = new CompoundShape.TransformedShape(bs3, JMatrix.Identity, JVector.Up * chassis_top + JVector.Backward * 2f + JVector.Left * 2f);
                CompoundShape.TransformedShape backRightSide = new CompoundShape.TransformedShape(bs3, JMatrix.Identity, JVector.Up * chassis_top + JVector.Backward * 2f - JVector.Left * 2f);

                CompoundShape.TransformedShape[] tsArray = new CompoundShape.TransformedShape[] { leftSide, topSide, backLeftSide, backRightSide };
                chassis = new CompoundShape(tsArray);
            }
            else
            {
                CompoundShape.TransformedShape leftSide = new CompoundShape.TransformedShape(bs1, JMatrix.Identity, JVector.Zero);
                CompoundShape.TransformedShape topSide = new CompoundShape.TransformedShape(bs2, JMatrix.Identity, JVector.Up * chassis_top);

                CompoundShape.TransformedShape[] tsArray = new CompoundShape.TransformedShape[] { leftSide, topSide };
                chassis = new CompoundShape(tsArray);
            }

            // Lifts the position by the box height plus 0.2. With a 2-tall box the centre ends 2.2
            // above ground and its base 1.2 above ground.
            position.Y += (bs1.Size.Y + 0.2f);
            return position;
        }

        /// <summary>
        /// Builds a wheeled vehicle body around the chassis. Both torque bonuses multiply together;
        /// for example, an EnginePowerBonus of 1.2 with SimpleRobotBoostOne scales DriveTorque by
        /// 1.8.
        /// </summary>
        private void CreateDefaultTank(ActorDefinition ad, float radius, Shape chassis, LogSentinel lg)
        {
            DefaultTank tank = new DefaultTank(_world, chassis);
            tank.AllowDeactivation = false;
            tank.Material.Restitution = 1f;
            tank.SteerAngle = 30f;
            tank.DriveTorque *= ad.EnginePowerBonus * BodyTypeEnginePowerBonus(ad.Sentinel.BodyType);

            // Sets all four wheels to the chassis radius with one ray each. AdjustWheelValues is
            // called afterwards so the changed values take effect.
            for (int i = 0; i != 4; i++)
            {
                tank.Wheels[i].Radius = radius;
                tank.Wheels[i].NumberOfRays = 1;
            }
            tank.AdjustWheelValues();
            lg.AssignBody(tank);
        }

        /// <summary>
        /// Body types without an entry return 1, which leaves torque unchanged.
        /// </summary>
        public static float BodyTypeEnginePowerBonus(BodyType bodyType)
        {
            switch (bodyType)
            {
                case BodyType.SimpleRobotBoostOne:
                    return 1.5f;
                case BodyType.SimpleRobotBoostTwo:
                    return 1.95f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Hover bodies get almost no bounce (restitution 0.01 versus 1 for wheeled). Only the
        /// definition's bonus scales their torque; the body-type bonus is not applied.
        /// </summary>
        private void CreateDefaultHoverTank(ActorDefinition ad, float radius, Shape chassis, LogSentinel lg)
        {
            DefaultHoverTank tank = new DefaultHoverTank(_world, chassis);
            tank.AllowDeactivation = false;
            tank.Material.Restitution = 0.01f;
            tank.SteerAngle = 30f;
            tank.DriveTorque *= ad.EnginePowerBonus;
            lg.AssignBody(tank);
        }

        private void CheckAndCreateBehaviour(Actor a, ActorDefinition ad)
        {
            if (ad.AI == null) return;
            CreateAndAssignBehaviour(a, ad.AI); 
        }

        /// <summary>
        /// Returns the behaviour it installed. For any type without a case here, it returns null
        /// and leaves the actor's behaviour as it was.
        /// </summary>
        internal Behaviour CreateAndAssignBehaviour(Actor a, AIDefinition AI)
        {
            Behaviour b = null;
            switch (AI.Type)
            {
                case BehaviourType.None:
                    b = new BehaviourNone(a);
                    a.SetBehaviour(b);
                    break;
                case BehaviourType.HunterSeeker:
                    BehaviourHunterSeeker bhs = new BehaviourHunterSeeker(a);
                    bhs.SortTarget = new ActorDistanceSort(AI.TargetSelection, a);
                    bhs.ClosingDistance = AI.ClosingDistance;
                    // Runs after ClosingDistance is set but before TargetSelectionType is set, so
                    // only values assigned above it are in place when it reads from the actor.
                    bhs.RefreshValuesFromActor();
                    bhs.TargetSelectionType = AI.TargetSelection;
                    a.SetBehaviour(bhs);
                    b = bhs;
                    break;
                case BehaviourType.NavigateTo:
                    BehaviourNavigateTo bn = new BehaviourNavigateTo(a);
                    foreach (Vector2 v in AI.Locations)
                    {
                        // Waypoints are scaled per axis. For example, (10, 20) with factors 4 and
                        // 2 becomes (40, 40). Until SetScalefactors is called, points pass through
                        // unchanged.
                        bn.AddLocation(new Vector2(v.X * _scaleX, v.Y * _scaleZ));
                    }
                    a.SetBehaviour(bn);
                    b = bn;
                    break;
            }
            return b;
        }

        /// <summary>
        /// A 1.1-tall cylinder with radius 0.4, centred 0.55 up. The model is shifted by (-0.16,
        /// -0.55, 0.16) so it lines up with the body.
        /// </summary>
        private void CreateBarrel(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/oil_barrel");
            CylinderShape bs1 = new CylinderShape(1.1f, 0.4f);
            position.Y += bs1.Height * 0.5f;
            sm1.OffsetTranslation = new Vector3(-bs1.Radius * 0.4f, -bs1.Height * 0.5f, bs1.Radius * 0.4f);
            Actor a1 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Height * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            bb1.AllowDeactivation = false;
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// A 10-tall column with radius 1, centred 5 up. It stays active in the simulation because
        /// deactivation is disabled.
        /// </summary>
        private void CreateBridgeColumn(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/bridge_column");
            CylinderShape bs1 = new CylinderShape(10f, 1);
            position.Y += bs1.Height * 0.5f;
            Actor a1 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Height * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            bb1.AllowDeactivation = false;
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// A 17 x 2 x 2 beam centred 1 up.
        /// </summary>
        private void CreateBridgeGirder(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/bridge_girder");
            BoxShape bs1 = new BoxShape(17, 2f, 2f);
            position.Y += bs1.Size.Y * 0.5f;
            Actor a1 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Size.Y * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            bb1.AllowDeactivation = false;
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// A 34 x 2 x 25 deck slab centred 1 up.
        /// </summary>
        private void CreateBridgeRoad(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/bridge_road");
            BoxShape bs1 = new BoxShape(34f, 2f, 25f);
            position.Y += bs1.Size.Y * 0.5f;
            Actor a1 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a1.PositionOffset = bs1.Size.Y * 0.5f;
            RigidBody bb1 = new RigidBody(bs1);
            bb1.AllowDeactivation = false;
            a1.AssignBody(bb1);
            _actors.Add(a1);
        }

        /// <summary>
        /// The 14 x 16 x 32 block is lifted by its height minus 2 (14), not by half (8), so it
        /// spans 6 to 22 above the ground point. The model is shifted down 5.
        /// </summary>
        private void CreateBridgeEnd(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/bridge_end");
            BoxShape bs1 = new BoxShape(14f, 16f, 32f);
            position.Y += (bs1.Size.Y-2f);
            sm1.OffsetTranslation = new Vector3(0, -5f, 0);
            BoxShape bs2 = new BoxShape(32f, 2, 0.25f);

            CompoundShape.TransformedShape top = new CompoundShape.TransformedShape(bs1, JMatrix.Identity, JVector.Zero);
            // Each 32 x 2 x 0.25 side slab is turned a quarter turn about Y so its length runs
            // along Z, matching the block's 32 depth. Placed at x = ±7 (the block's half width)
            // and y = 9 (1 above the top face at 8), the slabs form 2-tall rails along both long
            // edges.
            CompoundShape.TransformedShape side1 = new CompoundShape.TransformedShape(bs2, JMatrix.CreateRotationY(MathHelper.PiOver2), new JVector(7,9,0));
            CompoundShape.TransformedShape side2 = new CompoundShape.TransformedShape(bs2, JMatrix.CreateRotationY(MathHelper.PiOver2), new JVector(-7,9,0));
            CompoundShape.TransformedShape[] tsArray = new CompoundShape.TransformedShape[] { top, side1, side2 };

            CompoundShape cs = new CompoundShape(tsArray);
            Actor a2 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a2.PositionOffset = (bs1.Size.Y - 2f);
            RigidBody bb1 = new RigidBody(cs);
            bb1.AllowDeactivation = false;
            bb1.IsStatic = true;
            a2.AssignBody(bb1);
            _actors.Add(a2);
        }

        /// <summary>
        /// Same layout as the bridge end, but with an 18-long block and rails.
        /// </summary>
        private void CreateBridgeSection(ActorDefinition ad, ref Vector3 position)
        {
            SimpleModel sm1 = CreateSimpleModel(position, "common/models/bridge_section");
            BoxShape bs1 = new BoxShape(14f, 16f, 18f);
            position.Y += (bs1.Size.Y - 2f);
            sm1.OffsetTranslation = new Vector3(0, -5f, 0);
            BoxShape bs2 = new BoxShape(18f, 2, 0.25f);

            CompoundShape.TransformedShape top = new CompoundShape.TransformedShape(bs1, JMatrix.Identity, JVector.Zero);
            CompoundShape.TransformedShape side1 = new CompoundShape.TransformedShape(bs2, JMatrix.CreateRotationY(MathHelper.PiOver2), new JVector(7, 9, 0));
            CompoundShape.TransformedShape side2 = new CompoundShape.TransformedShape(bs2, JMatrix.CreateRotationY(MathHelper.PiOver2), new JVector(-7, 9, 0));
            CompoundShape.TransformedShape[] tsArray = new CompoundShape.TransformedShape[] { top, side1, side2 };

            CompoundShape cs = new CompoundShape(tsArray);
            Actor a2 = new Actor(sm1, position, ad.LeftRightRotation, ad);
            a2.PositionOffset = (bs1.Size.Y - 2f);
            RigidBody bb1 = new RigidBody(cs);
            bb1.AllowDeactivation = false;
            bb1.IsStatic = true;
            a2.AssignBody(bb1);
            _actors.Add(a2);
        }


        /// <summary>
        /// Wraps an existing model in a new actor, unlike CreateActor. The position comes from the
        /// model's local transform translation, the rotation argument is 0, and the body
        /// orientation is taken from the same matrix. The actor is registered with the terrain and
        /// its body is added to the world before returning.
        /// </summary>
        internal Actor CreateActorFromModel(SimpleModel sm, ActorDefinition ad, Shape shape)
        {
            Matrix m = sm.LocalTransform;
            Actor a = new Actor(sm, m.Translation,0, ad);
            RigidBody rb = new RigidBody(shape);
            rb.AllowDeactivation = false;
            a.AssignBody(rb);
            // Set after AssignBody so the body has the model's orientation before the transforms
            // are synced below.
            rb.Orientation = Conversion.ToJitterMatrix(m);
            if (a.hasRenderable())
            {
                Renderable r = a.Renderable;
                r.Terrain = _terrain;
                r.SunDirection = _terrain.SunDirection;
                _terrain.AddRenderable(r);
            }

            if (a.HasBody)
            {
                // The body goes into the world here, and the actor's transforms are refreshed from
                // it so the model matches the body at once.
                _world.AddBody(a.Body);
                a.UpdateTransformsFromBody();
            }
            return a;
        }

        /// <summary>
        /// One definition shared by every debris splinter: 1 HP, no AI, no sentinel, and no further
        /// debris or explosion.
        /// </summary>
        static ActorDefinition DebrisSplinterActorDefinition = new ActorDefinition() {
            AI = null,
            EnginePowerBonus = 0,
            HP = 1,
            LeftRightRotation = 0,
            Name = null,
            Position = Vector2.Zero,
            Race = MultiTerrain.Render.Race.Red,
            Sentinel = null,
            Type = ActorType.DebrisSplinter,
            WantsDebris = false,
            WantsExplosion = false,
        };

        /// <summary>
        /// Spreads splinters around the given body, one per quarter of π of angle, each on a ring
        /// of radius 2 and 4 units up. The splinters have no model, are untargettable, are not
        /// persistable, and give off smoke. An expire behaviour is created with an argument of 3.
        /// </summary>
        internal List<Actor> CreateExplosionActors(RigidBody rigidBody)
        {
            List<Actor> actors = new List<Actor>(10);
            for (float f1 = 0f; f1 < (2*MathHelper.Pi); f1 += (MathHelper.Pi / 4f))
            {
                Vector3 rotated = new Vector3();
                rotated.X = (float)Math.Sin(f1) * 2;
                rotated.Y = 4;
                rotated.Z = (float)Math.Cos(f1) * 2;
                // The offset is added to the body's position component by component. For f1 = 0
                // the offset is (0, 4, 2).
                Vector3 splinterPosition = new Vector3(rotated.X + (rigidBody.Position.X), rotated.Y + (rigidBody.Position.Y) , rotated.Z + (rigidBody.Position.Z));
                Actor debrisSplinter = new Actor(null, splinterPosition, 0f, DebrisSplinterActorDefinition);
                BehaviourExpireActor beActorExpire = new BehaviourExpireActor(debrisSplinter, 3);
                debrisSplinter.SetBehaviour(beActorExpire);
                debrisSplinter.GenerateSmoke = true;
                debrisSplinter.SetIsAITargettable(false);
                debrisSplinter.Persistable = false;
                SphereShape ss = new SphereShape(0.1f);
                RigidBody rb = new RigidBody(ss);
                rb.AllowDeactivation = false;
                debrisSplinter.AssignBody(rb);
                _world.AddBody(rb);
                // The offset times 8 becomes the launch velocity. For f1 = 0 this is (0, 32, 16):
                // up 32 and out 16.
                rotated *= 8f;
                rb.LinearVelocity = Conversion.ToJitterVector(rotated);
                debrisSplinter.UpdateTransformsFromBody();
                actors.Add(debrisSplinter);
            }
            return actors;
        }

        /// <summary>
        /// Affects only waypoints added by later NavigateTo behaviours.
        /// </summary>
        internal void SetScalefactors(float scaleX, float scaleZ)
        {
            _scaleX = scaleX;
            _scaleZ = scaleZ;
        }

        /// <summary>
        /// Gives access to the content manager passed at construction. Scenery models in this class
        /// load through the terrain's content manager instead.
        /// </summary>
        internal ContentManager GlobalContent
        {
            get { return _content; }
        }

        /// <summary>
        /// Rewrites a sentinel definition for its next spawn: a random spawn point, then an HP and
        /// body-type step, then new weapons. The spawn list must not be empty, and ad.Sentinel must
        /// be set. ad.AI must also be set whenever the torso ends up as Turret or HeadMedium.
        /// </summary>
        internal void UpgradeActorDefinition(ref ActorDefinition ad, List<Vector2> unscaledSpawnPoints)
        {
            // With an empty list, Next(0) returns 0 and the index below is out of range.
            int randObj = _random.Next(unscaledSpawnPoints.Count);
            // Converts from terrain grid units to scaled world units. For example, X 64 with Width
            // 256 and ScaledWidth 1024 gives 256.
            ad.Position.X = (unscaledSpawnPoints[randObj].X * _terrain.ScaledWidth / _terrain.Width);
            ad.Position.Y = (unscaledSpawnPoints[randObj].Y * _terrain.ScaledLength / _terrain.Length);
            int threshold = 100;
            // A small tank gains 40 HP per call while below 100, then becomes a medium tank with
            // HP unchanged. For example, 60 goes to 100, and the next call promotes it. A medium
            // tank gains 50 below 150, then becomes a hover turret at 100 HP. A hover tank gains
            // 50 below 150, then returns to a medium tank at 100 HP. Other body types are left as
            // they are.
            switch (ad.Sentinel.BodyType)
            {
                case BodyType.SmallTank:
                    if (ad.HP < threshold)
                    {
                        ad.HP += 40;
                    }
                    else
                    {
                        ad.Sentinel.BodyType = BodyType.MediumTank;
                        ad.Sentinel.TorsoType = TorsoType.HeadMedium;
                        ad.EnginePowerBonus = 25f;

                    }
                    
                    break;
                case BodyType.MediumTank:
                    threshold = 150;
                    if (ad.HP < threshold)
                    {
                        ad.HP += 50;
                    }
                    else
                    {
                        ad.Sentinel.BodyType = BodyType.HoverTank;
                        ad.Sentinel.TorsoType = TorsoType.Turret;
                        ad.HP = 100;
                        ad.Sentinel.HoverMotion = true;
                        ad.EnginePowerBonus = 5f;

                    }
                    break;
                case BodyType.HoverTank:
                    // The hover bonus is reset to 5 on every call, before the HP check.
                    ad.EnginePowerBonus = 5f;
                    threshold = 150;
                    if (ad.HP < threshold)
                    {
                        ad.HP += 50;
                    }
                    else
                    {
                        ad.Sentinel.BodyType = BodyType.MediumTank;
                        ad.Sentinel.TorsoType = TorsoType.HeadMedium;
                        ad.HP = 100;
                        ad.EnginePowerBonus = 25f;

                        ad.Sentinel.HoverMotion = false;

                    }
                    break;
                default:
                    break;
            }
            // Re-rolls weapons for the resulting torso: one weapon for a turret and two for
            // HeadMedium. Both set AI to close to the maximum range of all weapons. Other torsos
            // keep their weapons.
            switch (ad.Sentinel.TorsoType)
            {
                case TorsoType.Turret:
                    ad.Sentinel.LeftWeapon = chooseRandomWeaponType();
                    ad.Sentinel.RightWeapon = WeaponType.None;
                    ad.AI.ClosingDistance = ClosingDistanceType.MaximumAllWeapons;
                    break;
                case TorsoType.HeadMedium:
                    ad.Sentinel.LeftWeapon = chooseRandomWeaponType();
                    ad.Sentinel.RightWeapon = chooseRandomWeaponType();
                    ad.AI.ClosingDistance = ClosingDistanceType.MaximumAllWeapons;
                    break;
            }
        }

        /// <summary>
        /// Rolls 0 to 9. Shell covers 0 to 3 (4 in 10), Chaingun 4 to 5 (2 in 10), FlameThrower 6
        /// (1 in 10), Plasma 7 (1 in 10) and MissileLauncher 8 to 9 (2 in 10). Later checks
        /// override earlier ones, so the highest threshold passed decides.
        /// </summary>
        private MultiTerrain.Render.Weapon.WeaponType chooseRandomWeaponType()
        {
            WeaponType result = WeaponType.Shell;
            int range = _random.Next(10);
            if(range > 3)
            {
                result = WeaponType.Chaingun;
            }
            if(range > 5)
            {
                result = WeaponType.FlameThrower;
            }
            if(range > 6)
            {
                result = WeaponType.Plasma;
            }
            if (range > 7)
            {
                result = WeaponType.MissileLauncher;
            }
            return result;
        }

        /// <summary>
        /// Splits a sentinel into four debris actors (torso, body and two legs), each built from a
        /// copy of its model part. Each goes through CreateActorFromModel, so it is registered with
        /// the terrain and world, and all four are marked dead. The torso and body types must be
        /// among the cases below, and the body type must set a track size; otherwise a part stays
        /// null when die() is called.
        /// </summary>
        internal List<Actor> CreateBodyPartActors(LogSentinel logsentinel)
        {
            List<Actor> result = new List<Actor>(4);
            ActorDefinition ad = logsentinel.StoredActorDefinition;
            MultiTerrain.Render.Sentinel sentinel = logsentinel.Physical;

            SimpleModel torso = sentinel.CreateSimpleModelFromBodyPart(Sentinel.BodyPart.Torso);
            SimpleModel leftleg = sentinel.CreateSimpleModelFromBodyPart(Sentinel.BodyPart.LeftLeg);
            SimpleModel rightleg = sentinel.CreateSimpleModelFromBodyPart(Sentinel.BodyPart.RightLeg);
            SimpleModel body = sentinel.CreateSimpleModelFromBodyPart(Sentinel.BodyPart.Body);
            Actor aTorso = null, aLeftLeg = null, aRightLeg = null, aBody = null;
            TrackOffset trackOffset = TrackOffset.None;
            switch (ad.Sentinel.TorsoType)
            {
                case TorsoType.Turret:
                case TorsoType.MediumTurret :
                    // Model offsets are set after the actor is created, so they only change how
                    // the model draws relative to the body already placed.
                    aTorso = CreateActorFromModel(torso, ad, new BoxShape(1.5f, 1.5f, 1.5f));
                    torso.OffsetTranslation = Vector3.Down;
                    break;
                case TorsoType.HeadMedium:
                    aTorso = CreateActorFromModel(torso, ad, new BoxShape(3.5f, 1, 3.5f));
                    torso.OffsetTranslation = Vector3.Down;
                    break;
                case TorsoType.HeadOne :
                case TorsoType.HeadOneBoostOne :
                case TorsoType.HeadOneBoostTwo :
                    aTorso = CreateActorFromModel(torso, ad , new BoxShape(1.5f, 1.5f, 1.5f));
                    torso.OffsetTranslation = Vector3.Down*0.5f;
                    break;
            }
            // The body type chooses both the body box and the track size used for the legs.
            switch (ad.Sentinel.BodyType)
            {
                case BodyType.SimpleRobot:
                case BodyType.SimpleRobotBoostOne:
                case BodyType.SimpleRobotBoostTwo:
                case BodyType.HoverTank:
                    trackOffset = TrackOffset.Little;
                    aBody = CreateActorFromModel(body, ad, new BoxShape(1f, 1f, 1f));
                    body.OffsetTranslation = Vector3.Down * 0.5f;
                    break;
                case BodyType.Tanker:
                    aBody = CreateActorFromModel(body, ad, new BoxShape(2f, 2f, 5f));
                    trackOffset = TrackOffset.Little; 
                    break;
                case BodyType.SmallTank:
                    aBody = CreateActorFromModel(body, ad, new BoxShape(2f, 1f, 4f));
                    body.OffsetTranslation = Vector3.Down * 0.5f;
                    trackOffset = TrackOffset.Big;
                    break;
                case BodyType.MediumTank:
                    aBody = CreateActorFromModel(body, ad, new BoxShape(4f, 3.25f, 6f));
                    body.OffsetTranslation = Vector3.Down * 1.5f;
                    trackOffset = TrackOffset.Big;
                    break;
                case BodyType.Truck:
                    aBody = CreateActorFromModel(body, ad, new BoxShape(2f, 2.5f, 4f));
                    trackOffset = TrackOffset.Big;
                    break;
            }
            // Big tracks get 3.5 x 1.5 x 1 boxes. Little tracks get 2.75 x 1 x 1 boxes, with the
            // two legs shifted in opposite directions along the forward axis.
            switch (trackOffset)
            {
                case TrackOffset.Big:
                    aLeftLeg = CreateActorFromModel(leftleg, ad, new BoxShape(3.5f, 1.5f, 1f));
                    aRightLeg = CreateActorFromModel(rightleg, ad, new BoxShape(3.5f, 1.5f, 1f));
                    leftleg.OffsetTranslation = Vector3.Left * 0.5f + Vector3.Backward * .50f + Vector3.Up * .50f;
                    rightleg.OffsetTranslation = Vector3.Left * 0.5f + Vector3.Backward * .50f + Vector3.Up * .50f;
                    break;
                case TrackOffset.Little:
                    aLeftLeg = CreateActorFromModel(leftleg, ad, new BoxShape(2.75f, 1f, 1f));
                    leftleg.OffsetTranslation = Vector3.Right * 0.0f + Vector3.Backward * .35f + Vector3.Up * .35f;
                    aRightLeg = CreateActorFromModel(rightleg, ad, new BoxShape(2.75f, 1f, 1f));
                    rightleg.OffsetTranslation = Vector3.Right * 0.0f + Vector3.Forward * .35f + Vector3.Up * .35f;
                    break;
            }
            aTorso.die();
            aLeftLeg.die();
            aRightLeg.die();
            aBody.die();
            // Only the body part is set to smoke.
            aBody.GenerateSmoke = true;
            result.Add(aTorso);
            result.Add(aLeftLeg);
            result.Add(aRightLeg);
            result.Add(aBody);

            return result;
        }

        /// <summary>
        /// Track sizes for CreateBodyPartActors. None leaves the leg actors unbuilt.
        /// </summary>
        private enum TrackOffset { Big, Little, None};
    }
}
