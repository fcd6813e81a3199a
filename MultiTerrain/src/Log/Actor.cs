/*
 * A battlefield unit that owns hit points, an optional Jitter rigid body and a renderable, and
 * drives per-frame smoke, behaviour and transform updates. Each Update emits smoke, runs the
 * behaviour while alive, then either copies the body's pose into the renderable or eases Y toward
 * a target for bodiless units, and ends with doUpdate, whose false result means the unit is dead.
 * SimManager must be assigned before Update, BeHitBy, FixupSimManager or Unload are used.
 * PostCompleteLoadFixup must follow loading of every actor so tether partners can be found by
 * name. Observers are told of events and unsubscribe by returning false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jitter;
using Jitter.LinearMath;
using Jitter.Dynamics;
using Microsoft.Xna.Framework;
using MultiTerrain.Render;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;

using JVector = Jitter.LinearMath.JVector;
using XNAVector = Microsoft.Xna.Framework.Vector3;

namespace MultiTerrain.Log
{
    public class Actor 
    {
        public enum Events { AboutToBeRemoved };
        
        private Render.Renderable _renderable;

        /// <summary>
        /// World position; for actors with a body it is overwritten from the body on every Update.
        /// </summary>
        private Vector3 _position;
        /// <summary>
        /// Top of the renderable, which is the position plus its height vector, or the position
        /// itself when there is no renderable.
        /// </summary>
        private Vector3 _topPosition;
        private Vector3 _lastPosition;
        private Matrix _globalTransform;
        RigidBody _body;
        private float _currentY;
        /// <summary>
        /// Y that smoothY eases _position toward; SetPosition sets it.
        /// </summary>
        private float _targetY;

        /// <summary>
        /// Both start at 1 and are replaced by extractHitPoints from the definition in the
        /// constructor.
        /// </summary>
        private int _hp = 1;
        private int _maxHP = 1;

        /// <summary>
        /// Yaw in radians; zero when the forward vector points along -Z, following the atan2
        /// convention in UpdateTransformsFromBody.
        /// </summary>
        private float _leftRightRotation;
        private float _upDownRotation;

        private int _id;

        private Random _random;
        private List<IObserver> _observers;
        private List<IObserver> _observersToRemove;

        protected Behaviour _behaviour;

        private bool _isAITargettable;
        private bool _isSolid;

        ActorDefinition _actorDefinition;
        Render.Race _colour;
        Race _race;

        public float PositionOffset { get; set; }


        /// <summary>
        /// Dead means hp at or below zero, which covers overkill, die() and the out-of-range Y
        /// check in Update.
        /// </summary>
        public bool isDead()
        {
            return _hp <= 0;
        }
        public bool isSolid { get { return _isSolid; } set { _isSolid = value; } }
         
        public bool hasRenderable()
        {
            return _renderable != null;
        }

     

        public Renderable Renderable { get { return _renderable; } }
        public SimManager SimManager { get; set; }

        public int Id { get { return _id; } }

        public double NextDouble() { return _random.NextDouble(); }

        public Vector3 Position { get { return _position; } }
        public Vector3 TopPosition { get { return _topPosition; } }
        public float LeftRightRotation { get { return _leftRightRotation; } }
        public float BodyUpDownRotation { get { return _upDownRotation; } }

        public bool HasBody { get { return _body != null; } }

        public bool Persistable { get; set; }
        public bool Selected { get; set; }

        public string Name { get { return _actorDefinition.Name; } }

        public bool GenerateSmoke { get; set; }
        public GenerateSmokeType GenerateSmokeType { get; set; }

        public bool Invulnerable { get; set; }

        public bool HasShield { get; set; }

        public ActorDefinition StoredActorDefinition { get { return _actorDefinition; } }

        
        
        /// <summary>
        /// Id is taken from the renderable and stays 0 when there is none; Invulnerable is still
        /// false here, so the definition's value is always applied.
        /// </summary>
        public Actor(Renderable renderable, Vector3 pos, float leftRightRotation, ActorDefinition def)
        {
            _random = new Random();
            _renderable = renderable;

            _position = pos;
            _lastPosition = pos;
            
            _targetY = _position.Y;
            if (hasRenderable())
            {
                _id = _renderable.Id;
            }

            extractDefinition(def);
            
            _observers = new List<IObserver>(4);
            _observersToRemove = new List<IObserver>(4);
            _leftRightRotation = leftRightRotation;
            _upDownRotation = 0;
            
            _isAITargettable = true;

            Persistable = true; 

            GenerateSmoke = false;
            GenerateSmokeType = GenerateSmokeType.Burning;

        }

        public void AddObserver(IObserver ob)
        {
            _observers.Add(ob);
        }

        public void RemoveObserver(IObserver ob)
        {
            _observers.Remove(ob);
        }

        /// <summary>
        /// An observer unsubscribes by returning false from BeNotified.
        /// </summary>
        public void NotifyAllObservers(Events e, object clientData)
        {
            foreach (IObserver ob in _observers)
            {
                if (!ob.BeNotified(this, e, clientData))
                {
                    _observersToRemove.Add(ob);
                }
            }

            // Removal waits until after the first loop because removing from _observers while
            // enumerating it would throw.
            foreach (IObserver ob in _observersToRemove)
            {
                _observers.Remove(ob);
            }
            _observersToRemove.Clear();
        }

        private void extractDefinition(ActorDefinition def)
        {
            _actorDefinition = def;
            _colour = def.Race;
            if (!Invulnerable) // fixup if this was set by the terrain earlier
            {
                Invulnerable = def.Invulnerable;
            }
            extractHitPoints();


        }

        /// <summary>
        /// Resets current hp to full; max is the definition's HP scaled by the sentinel torso and
        /// truncated, e.g. HP 10 with HeadOneBoostTwo gives (int)(10*2.5) = 25.
        /// </summary>
        private void extractHitPoints()
        {
            _hp = _actorDefinition.HP;
            if (_actorDefinition.Sentinel != null)
            {
                _hp = (int) (_hp * HitPointMultiplier(_actorDefinition.Sentinel.TorsoType));
            }
            _maxHP = _hp;
        }

        private float HitPointMultiplier(TorsoType tt)
        {
            switch (tt)
            {
                case TorsoType.HeadOneBoostOne:
                    return 1.5f;                    
                case TorsoType.HeadOneBoostTwo:
                    return 2.5f;
                default:
                    return 1f;
            }
        }

        
        /// <summary>
        /// Returns false once the actor is dead, including a death caused this frame by the Y range
        /// check.
        /// </summary>
        public bool Update(GameTime gameTime, bool active)
        {
            

            // Runs regardless of death, so a destroyed actor keeps emitting.
            if (GenerateSmoke)
            {
                UpdateGenerateSmoke(gameTime, active);
            }

            

            if (!isDead())
            {
                if (_behaviour != null)
                {
                    _behaviour.Update(gameTime, active);
                    
                }
            }

            // Actors with a body take position and yaw from physics; the else branch dereferences
            // _renderable, so an actor without a body needs a renderable.
            if (HasBody)
            {
                UpdateTransformsFromBody();
            }
            else
            {
                smoothY();
                _renderable.Position = _position;
                _renderable.LeftRightRotation = _leftRightRotation;
                _topPosition = _position + _renderable.HeightVector;
            }
            // Sanity scale check
            if (_position.Y < -500 || _position.Y > 500)
            {
                // Forcing hp negative marks the actor dead, so doUpdate returns false this same
                // frame.
                _hp = -1;
            }
            return doUpdate(gameTime, active);
            
        }

        /// <summary>
        /// Emits one particle per active frame.
        /// </summary>
        private void UpdateGenerateSmoke(GameTime gameTime, bool active)
        {
            if (active)
            {

                Vector3 adjustedPosition = _position;

                
                if (GenerateSmokeType == GenerateSmokeType.Orange)
                {
                    SimManager.ProjectileManager.AddOrangeSmoke(adjustedPosition);

                }
                else
                {

                    // Non-orange particles are scattered on each axis: NextDouble in [0,1) times 4
                    // minus 2 gives an offset in [-2,2).
                    adjustedPosition.X += ((float)_random.NextDouble() * 4 - 2);
                    adjustedPosition.Y += ((float)_random.NextDouble() * 4 - 2);
                    adjustedPosition.Z += ((float)_random.NextDouble() * 4 - 2);


                    // Next(10) yields 0 to 9, so 0 and 1 give a flame about 20% of the time and
                    // smoke otherwise.
                    if (_random.Next(10) < 2)
                    {
                        SimManager.ProjectileManager.AddBurningFlame(adjustedPosition, 3 * Vector3.Up);
                    }
                    else
                    {
                        SimManager.ProjectileManager.AddBurningSmoke(adjustedPosition, 6 * Vector3.Up);
                    }
                }

            }

        }

        internal void UpdateTransformsFromBody()
        {

            _globalTransform = _body.Orientation.ToXNAMatrix();

            var forwardVector = _globalTransform.Forward;
            // Forward (0,0,-1) gives atan2(1,0) - π/2 = 0; forward (1,0,0) gives atan2(0,1) - π/2
            // = -π/2.
            _leftRightRotation = (float)Math.Atan2(-forwardVector.Z, forwardVector.X) - MathHelper.PiOver2;

            
            _position = _body.Position.ToXNAVector();
            _globalTransform.Translation = _position;

            

            if (hasRenderable())
            {
                _renderable.LocalTransform = _globalTransform;
               // The height vector goes through the full matrix, so the top point follows the
               // body's tilt as well as its position.
               _topPosition = Vector3.Transform(_renderable.HeightVector, _globalTransform);
            }
            else
            {
                _topPosition = _position;
            }
        }

        /// <summary>
        /// Only X and Z change at once; the new Y becomes the target that smoothY approaches, and a
        /// body is moved to the new X and Z with the old Y.
        /// </summary>
        public void SetPosition(Vector3 newPosition)
        {
            _targetY = newPosition.Y;
            newPosition.Y = _position.Y;

            _position = newPosition;
            if (HasBody)
            {
                _body.Position = _position.ToJitterVector();
            }
        }

        private void smoothY()
        {
            // Each call closes 10% of the gap: at Y 10 with target 0, Y goes to 9, then 8.1, and
            // snaps once the gap is under 0.1 (its square under 0.01).
            float yDelta = _position.Y - _targetY;
            float distSquared = yDelta * yDelta;
            if (distSquared < 0.01f)
            {
                _position.Y = _targetY;
            }
            else
            {
                _position.Y -= (yDelta * 0.1f);
            }
        }

        public void SetLeftRightRotation(float nlr)
        {
            _leftRightRotation = nlr;

            if (HasBody)
            {
                // The body's orientation is rebuilt as pure yaw, discarding any pitch or roll.
                _body.Orientation = JMatrix.CreateRotationY(_leftRightRotation);
            }
        }

        /// <summary>
        /// Override point for subclasses; the base returns whether the actor is alive, and Update
        /// passes that on.
        /// </summary>
        protected virtual bool doUpdate(GameTime gameTime, bool active)
        {
            return !isDead();
        }

        internal float DeviationModifier(float deviation)
        {
            return deviation;
        }

        /// <summary>
        /// Removing the body needs SimManager; observers and the renderable are released
        /// afterwards.
        /// </summary>
        public void Unload()
        {
            if (HasBody)
            {
                SimManager.World.RemoveBody(_body);
            }
            _observers.Clear();
            _observersToRemove.Clear();
            if (hasRenderable())
            {
                _renderable.SafeRemoveFromTerrain();
                _renderable.Dispose();
            }
           
        }

        public Render.Race RaceColor { get { return _colour; } }

        public Race Race { get { return _race; } set { _race = value; } }





        /// <summary>
        /// Moves the new body to the actor's current position and yaw, and Tag points back to the
        /// actor so code holding only the body can reach it.
        /// </summary>
        internal void AssignBody(RigidBody rigidBody)
        {
            _body = rigidBody;
            _body.Position = _position.ToJitterVector();
            _body.Orientation = JMatrix.CreateRotationY(_leftRightRotation);
            _body.Tag = this;
         
        }

        public RigidBody Body
        {
            get { return _body; }
        }

        internal void BeHitBy(Projectile projectile)
        {

            // Captured before damage, so the screen effect, kill credit and explosion only fire
            // for an actor that was alive when hit.
            var wasDead = isDead();
            TakeDamage(projectile.Payload);

            if (!wasDead)
            {
                if (this == SimManager.LocalPlayerSentinel)
                {
                    // Happens on every hit to the living local player, even when Invulnerable
                    // blocked the damage.
                    SimManager.OverrideBloomSettings(BloomSettings.PresetSettings[3], 60);
                }
            }
            

            if (isDead())
            {
                if (HasBody && !wasDead) // first one to kill me gets the glory
                {

                    // The projectile's Id names the shooter; its race is credited only if that
                    // actor is still alive.
                    if (SimManager.IsActorAlive(projectile.Id))
                    {
                        var killer = SimManager.ActorWithId(projectile.Id);
                        killer.Race.Stats.registerKill(this);
                    }
                    SimManager.ProjectileManager.AddExplosion(_body.Position.ToXNAVector(), ProjectileManager.ExplosionSmoke.NoSmoke, ProjectileManager.ExplosionSize.Large);
                }

            }
            if (this._behaviour != null)
            {
                this._behaviour.ActorShotByProjectile(projectile);
            }

            SimManager.ProjectileManager.PlayBodyHitSound(_position);
        }

        /// <summary>
        /// Has no effect while Invulnerable; hp may go below zero.
        /// </summary>
        public void TakeDamage(int amount)
        {
            if (!Invulnerable)
            {
                _hp -= amount;
            }
           
            
        }

        internal virtual float CloseWithEnemiesRange(Render.ClosingDistanceType type)
        {
            return 1f; // how close to an enemy that we should close with.
        }

        internal void SetBehaviour(Behaviour newBehaviour)
        {
            if (_behaviour != null)
            {
                // The previous behaviour is disposed before the new one is stored.
                _behaviour.Dispose();
            }
            _behaviour = newBehaviour; 
        }

        /// <summary>
        /// Resolves the Race object from the definition's colour through SimManager and lets the
        /// behaviour reread the actor's values.
        /// </summary>
        internal virtual void FixupSimManager()
        {
            if (_behaviour != null)
            {
                _behaviour.RefreshValuesFromActor();
            }

            _race = SimManager.Race(_colour);
        }

        /// <summary>
        /// Ties this actor to the actor named in the tether with a Jitter distance constraint; both
        /// must have bodies, and if no name matches the actor stays untethered.
        /// </summary>
        internal virtual void PostCompleteLoadFixup()
        {
            if (_actorDefinition.Tether != null && _actorDefinition.Tether.Type == TetherType.TieToActor)
            {
                var otherActor = SimManager.MatchingActorByName(_actorDefinition.Tether.StringValue);

                if (otherActor != null)
                {

                    // The partner's anchor is the centre of its bounding box on its max Z face and
                    // ours is on our min Z face, so the facing ends along Z are joined.
                    JVector otherP = new JVector(
                        otherActor.Body.Shape.BoundingBox.Center.X,
                        otherActor.Body.Shape.BoundingBox.Center.Y,
                        otherActor.Body.Shape.BoundingBox.Max.Z);
                    JVector myP = new JVector(
                        Body.Shape.BoundingBox.Center.X,
                        Body.Shape.BoundingBox.Center.Y,
                        Body.Shape.BoundingBox.Min.Z);
                   

                    // Anchors are rotated by each body's orientation and offset by its position to
                    // give world points.
                    JVector newOtherP = JVector.Transform(otherP, otherActor.Body.Orientation);
                    JVector newMyP = JVector.Transform(myP, Body.Orientation);

                    newOtherP += otherActor.Body.Position;
                    newMyP
                        += Body.Position;
                    var pc = new Jitter.Dynamics.Constraints.PointPointDistance(otherActor.Body, Body,
                        newOtherP, newMyP);
                    // The rest length comes from the definition, not from the anchors' current
                    // separation.
                    pc.Distance = _actorDefinition.Tether.Distance;
                    SimManager.World.AddConstraint(pc);

                }
            }
        }

        /// <summary>
        /// Signed turn in radians from the current yaw to face vec3 in the XZ plane, using the same
        /// atan2 convention as UpdateTransformsFromBody.
        /// </summary>
        internal float RequiredTurnAngle(XNAVector vec3)
        {
            var hypotenuse = new Vector2(vec3.X - _position.X,
                vec3.Z - _position.Z);
            float desiredAngle = (float) Math.Atan2(-hypotenuse.Y, hypotenuse.X) - MathHelper.PiOver2;
            // determineQuadrant takes a ref, so this also rewrites _leftRightRotation into the
            // wrapped range.
            var fromQuadrant = determineQuadrant(ref _leftRightRotation);
            var toQuadrant = determineQuadrant(ref desiredAngle);
            if (fromQuadrant == toQuadrant)
            {
                return desiredAngle - _leftRightRotation;
            }

            int quadrantDelta = toQuadrant - fromQuadrant;
            if ((quadrantDelta == 2) || (quadrantDelta == -2))
            {
                // Angles are almost opposite on the circle.
                // If we are in the right hand half of the circle and want to get to the left hand half of the circle.
                // we can turn either left by  pi radians or right by pi radians.
                if (fromQuadrant == 0 || fromQuadrant == 1)
                {
                    float testDelta = desiredAngle - _leftRightRotation;
                    if (testDelta > MathHelper.Pi)
                    {
                        return testDelta - MathHelper.TwoPi;
                    }
                    else
                    {
                        return testDelta;
                    }
                }
                else // fromQuadrant = 2,3
                {
                    float testDelta = _leftRightRotation - desiredAngle;
                    if (testDelta < MathHelper.Pi)
                    {
                        // Rotate right.
                        return -testDelta;
                    }
                    else
                    {
                        // Rotate left.
                        return MathHelper.TwoPi - testDelta;
                    }
                }
                
            }
            // The angles are different quadrants... not opposite.
            if (fromQuadrant == 0 && toQuadrant == 3) // e.g. 10deg to 350deg not - 350 deg to 350-360 = 10deg
            {
                // From quadrant 0 to 3 the short way goes backwards through zero: current 0.2 and
                // desired 6.1 give -0.2 - (6.283 - 6.1) ≈ -0.38.
                return -_leftRightRotation - (MathHelper.TwoPi - desiredAngle); // 360-350 0 -10
            }

            if (fromQuadrant == 3 && toQuadrant == 0)
            {
                // Mirror case: current 6.1 and desired 0.2 give (6.283 - 6.1) + 0.2 ≈ 0.38.
                return (MathHelper.TwoPi - _leftRightRotation) + desiredAngle;

            }


            // Angles are in adjacent quadrants
            if (toQuadrant > fromQuadrant)
            {
                // For adjacent quadrants both branches return the plain difference.
                return ((desiredAngle - _leftRightRotation));
            }
            return ((desiredAngle - _leftRightRotation));

        }

        /// <summary>
        /// Wraps rotation by at most one 2π step and writes it back, then returns 0 to 3 per
        /// quarter turn; e.g. -0.5 becomes about 5.78, which is quadrant 3.
        /// </summary>
        private int determineQuadrant(ref float rotation)
        {
            if (rotation < 0)
            {
                rotation += MathHelper.TwoPi;
            }
            if (rotation > MathHelper.TwoPi)
            {
                rotation -= MathHelper.TwoPi;
            }

            if (rotation >= 0 && rotation < MathHelper.PiOver2)
            {
                return 0;
            }
            if (rotation >= MathHelper.PiOver2 && rotation < MathHelper.Pi)
            {
                return 1;
            }
            if (rotation >= MathHelper.Pi && rotation < MathHelper.Pi * 1.5f)
            {
                return 2;
            }

            return 3;
        }

        internal bool IsAITargettable()
        {
            return _isAITargettable;
        }

        internal void SetIsAITargettable(bool v)
        {
            _isAITargettable = v;
        }

        /// <summary>
        /// Copies every public field of the stored definition through reflection, so reference-type
        /// fields are shared. Race and yaw are then overridden, and world X and Z are divided by
        /// the given scales.
        /// </summary>
        public ActorDefinition CreateActorDefinition(float scaleX, float scaleZ)
        {
            ActorDefinition def = new ActorDefinition();

            var fields = typeof(ActorDefinition).GetFields();
            foreach (var fi in fields)
            {
                var value = fi.GetValue(this._actorDefinition);
                fi.SetValue(def, value);
            }
            // Override certain things
            def.Race = _colour;
            def.Position = new Vector2(Position.X / (scaleX), Position.Z / (scaleZ));
            def.LeftRightRotation = _leftRightRotation;
            
            
            return def;
        }

        /// <summary>
        /// Keeps the health fraction across a torso change: at 20 of 40 hp (0.5), a definition
        /// giving 60 max leaves 30.
        /// </summary>
        public void StoreNewSentinelDefinition(SentinelDefinition sd)
        {
            var f = HealthFraction();
            _actorDefinition.Sentinel = sd;
            extractHitPoints();
            _hp = (int)(_hp*f);


        }

        /// <summary>
        /// Deals twice the current hp, which leaves hp at minus its old value; does nothing while
        /// Invulnerable.
        /// </summary>
        public void die()
        {
            TakeDamage(_hp * 2);
        }

        internal Color DamageIndicator()
        {
            // full health = green, half = yellow, 1 point = red.
            float f = HealthFraction();


            // A fraction of 0.5 blends Red and Green equally.
            return Color.Lerp(Color.Red, Color.Green, f);
        }

        internal float HealthFraction()
        {
            // The fraction is negative once hp has dropped below zero.
            return (float)_hp / (float)_maxHP;
        }

        public bool WantsDebris()
        {
            return _actorDefinition.WantsDebris;
        }

        internal bool WantsExplosion()
        {
            return _actorDefinition.WantsExplosion;
        }

        public virtual bool CanHelpFriend()
        {
            return false;
        }

        /// <summary>
        /// Dead actors show nothing. In the local player's race only a Sentinel shows Friend. A
        /// hunter-seeker shows Enemy when its target selection is active or it has a target, and
        /// otherwise falls through to None. Any other actor, including one with no behaviour, shows
        /// Enemy.
        /// </summary>
        internal IngameHUDIconType WantsIngameHUDIcon()
        {
            
            if (!isDead())
            {

                if (this._race == SimManager.LocalPlayerRace())
                {
                    if (_actorDefinition.Type == ActorType.Sentinel)
                        return IngameHUDIconType.Friend;
                    else
                        return IngameHUDIconType.None;
                }

                var bhs = _behaviour as BehaviourHunterSeeker;
                if (bhs != null)
                {
                    if (!bhs.isPassiveTargetSelection())
                    {
                        return IngameHUDIconType.Enemy;
                    }
                    else if (bhs.HasCurrentTarget())
                    {
                        return IngameHUDIconType.Enemy;
                    }
                }
                else
                {
                    return IngameHUDIconType.Enemy; // not a hunter seeker.
                }
            }
            
            return IngameHUDIconType.None;
        }

        public string ToDebugString()
        {
            
            // The builder is capped at 512 characters, and the entries are appended with no
            // separators.
            StringBuilder sb = new StringBuilder(512, 512);
            sb.AppendFormat("Name {0}", this.Name);
            sb.AppendFormat("Type {0}", _actorDefinition.Type);
            sb.AppendFormat("World Position {0}", Position);
            // Divides the definition position by the terrain's scaled-to-unscaled ratio on each
            // axis.
            sb.AppendFormat("Actor Def Position X:{0} Y:{1}", _actorDefinition.Position.X / (SimManager.Terrain.ScaledWidth/ SimManager.Terrain.Width), 
                _actorDefinition.Position.Y /  (SimManager.Terrain.ScaledLength / SimManager.Terrain.Length));
            return sb.ToString();
        }



       
    }
}
