/*
 * Drives an actor to pick a hostile target, aim its torso and arms at it, fire when its weapons
 * can hit, and steer toward it when out of range. Each DoUpdate stops and searches when there is
 * no target, asks CheckToFire to set the weapons' fire flags and report whether the target is too
 * far, and re-decides steering on two timers, replaying the last inputs in between. Being shot can
 * switch the target to the shooter and wake a PassiveGoActive actor, which then calls on friendly
 * sentinels. Target changes here add or remove this behaviour as an observer of the target, and
 * BeNotified clears the target when it is about to be removed.
 */
using MultiTerrain.PhysicsObjects.Vehicle;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using MultiTerrain.Log;
using MultiTerrain.Render;

namespace MultiTerrain.Log
{
    class BehaviourHunterSeeker : Behaviour, IObserver
    {
        /// <summary>
        /// Target being attacked; while set, this behaviour is registered as its observer so
        /// removal notifications reach it.
        /// </summary>
        private Actor _currentTarget;
        /// <summary>
        /// Scratch list reused for both enemy and friendly searches; it is cleared after use so the
        /// next search starts empty.
        /// </summary>
        private List<Actor> _enemies;
        private IComparer<Actor> _sortTarget;
        /// <summary>
        /// Time after which movement is re-decided; pushed forward while inactive.
        /// </summary>
        private TimeSpan _nextDecisionTime;
        /// <summary>
        /// Separate, shorter timer for re-aiming torso and arms only.
        /// </summary>
        private TimeSpan _nextDecisionTimeTorso;
        /// <summary>
        /// Last steering and throttle inputs, replayed to the vehicle between decisions.
        /// </summary>
        private float _lastSteer;
        private float _lastAcceleration;
        private ClosingDistanceType _closingDistance;
        private TargetSelectionType _targetSelectionType;
        /// <summary>
        /// Squared engagement range, compared against squared distances so no square roots are
        /// needed; replaced in RefreshValuesFromActor.
        /// </summary>
        private float _range2 = 10000f;

        public IComparer<Actor> SortTarget { get { return _sortTarget; } set { _sortTarget = value; } }
        /// <summary>
        /// Setting this does not recompute _range2; RefreshValuesFromActor must be called
        /// afterwards for a new closing distance to take effect.
        /// </summary>
        public ClosingDistanceType ClosingDistance { get { return _closingDistance; } set { _closingDistance = value; } }
        public TargetSelectionType TargetSelectionType { get { return _targetSelectionType; } set { _targetSelectionType = value; } }

        public BehaviourHunterSeeker(Actor a)
            : base(a)
        {
            _enemies = new List<Actor>(20);
            // Runs while _closingDistance still holds its default enum value, so the initial range
            // comes from that value.
            this.RefreshValuesFromActor();
        }

        public override void RefreshValuesFromActor()
        {
            Actor a = this.Actor;
            // Example: a closing range of 50 becomes 2500, so a target 60 units away (3600
            // squared) is beyond range.
            _range2 = a.CloseWithEnemiesRange(_closingDistance);
            _range2 *= _range2;
        }

        /// <summary>
        /// With no target, the shooter, looked up by the projectile's Id, becomes the target; with
        /// a target, it is swapped for a living shooter unless the current target is a LogSentinel
        /// or already is the shooter. A zero Id is never looked up.
        /// </summary>
        public override void ActorShotByProjectile(Projectile proj)
        {
            if (proj.Id != 0)
            {
                if (_currentTarget != null)
                {
                    // if target is shooter, stay even though we had a target to begin with.
                    if (_currentTarget.Id != proj.Id)
                    {
                        Actor pa = null;
                        // The alive check comes first, so a destroyed shooter leaves the target
                        // unchanged.
                        if (Actor.SimManager.IsActorAlive(proj.Id))
                        {
                            pa = Actor.SimManager.ActorWithId(proj.Id);
                        }
                        LogSentinel c = _currentTarget as LogSentinel;
                        if (pa != null && c == null)
                        {
                            // The observer registration moves with the target, so notifications
                            // come only from the actor being attacked.
                            _currentTarget.RemoveObserver(this);
                            _currentTarget = pa;
                            _currentTarget.AddObserver(this);
                        }
                    }
                }
                else
                {
                    Actor pa = null;
                    if (Actor.SimManager.IsActorAlive(proj.Id))
                    {
                        pa = Actor.SimManager.ActorWithId(proj.Id);
                    }
                    if (pa != null)
                    {
                        _currentTarget = pa;
                        _currentTarget.AddObserver(this);
                    }
                }
            }
            // A PassiveGoActive actor switches permanently to Closest once being hit has given it
            // a target, then asks friendly sentinels to join in.
            if (_currentTarget != null && _targetSelectionType == TargetSelectionType.PassiveGoActive)
            {
                _targetSelectionType = TargetSelectionType.Closest;
                findFriendsWhoCanHelp();
            }
        }

        private void findFriendsWhoCanHelp()
        {
            // now go through the actors that are the same race and
            //     look for sentinels that have help with this.
            this.Actor.SimManager.FriendlyActors(ref _enemies, this.Actor, TargetSelectionType.Sentinel);
            if (_enemies.Count > 0)
            {
                // _enemies is borrowed here for the friendly list; each sentinel, in SortTarget
                // order, is offered the current target along with this actor as the friend.
                _enemies.Sort(SortTarget);

                foreach (Actor na in _enemies)
                {
                    LogSentinel ns = na as LogSentinel;
                    ns.CanHelpFriendAgainst(this._currentTarget, this.Actor);
                }
                _enemies.Clear();
            }
        }

        private void removeCurrentTarget()
        {
            _currentTarget.RemoveObserver(this);
            _currentTarget = null;
        }

        public override void DoUpdate(GameTime gameTime, bool active)
        {
            Actor a = this.Actor;
            LogSentinel computer = a as LogSentinel;
            if (active)
            {
                bool moveNearer = false;
                if (_currentTarget == null)
                {
                    // With no target, guns stop and the vehicle halts before searching, so nothing
                    // keeps shooting or driving toward a lost target.
                    DeactivateGuns(gameTime);
                    StopMoving();
                    findNewTarget(gameTime);
                }
                if (_currentTarget != null)
                {
                    LogWeapon.CheckToFireResult shouldFire = CheckToFire();

                    // Moving nearer is wanted when in range and able to hit, or when too far; any
                    // other CheckToFire result holds position.
                    moveNearer = (shouldFire == LogWeapon.CheckToFireResult.Success) || (shouldFire == LogWeapon.CheckToFireResult.TooFar);

                    // Passive actors do not chase: a target that has moved out of range is
                    // dropped, and findNewTarget will not search again until the actor is hit.
                    if (shouldFire == LogWeapon.CheckToFireResult.TooFar && isPassiveTargetSelection(_targetSelectionType))
                    {
                        moveNearer = false;
                        this.removeCurrentTarget();
                    }
                }
                if (_currentTarget != null)
                {
                    IDefaultVehicle df = a.Body as IDefaultVehicle;

                    // The torso timer (76 ms) only re-aims, while the movement timer (1670 ms, or
                    // 40 ms when nearly aligned) also re-steers. The last argument is true only
                    // when the torso timer alone has expired.
                    bool moveTorsoOnly = gameTime.TotalGameTime > _nextDecisionTimeTorso;
                    bool moveArms = gameTime.TotalGameTime > _nextDecisionTime;
                    if (moveTorsoOnly || moveArms)
                    {
                        DetermineSteeringToTarget(gameTime, moveNearer, df, moveTorsoOnly && !moveArms);
                    }
                    else
                    {
                        // Between decisions the last non-zero inputs are reapplied, unlocking the
                        // motion units first because a stop decision locks them.
                        if (_lastAcceleration != 0f || _lastSteer != 0f)
                        {
                            df.UnlockMotionUnits();
                            df.SetInput(_lastAcceleration, _lastSteer);
                        }
                    }
                }
                else
                {
                    if (computer != null)
                    {
                        // put them back to the default position
                        computer.ResetArmUpDownRotation(LogSentinel.SetAngularComponent.SetAngularComponent);
                    }
                }
            }
            else
            {
                // While inactive, both timers move forward by the elapsed time, so paused time
                // does not count toward the next decision.
                _nextDecisionTime += gameTime.ElapsedGameTime;
                _nextDecisionTimeTorso += gameTime.ElapsedGameTime;
            }
        }

        public bool isPassiveTargetSelection()
        {
            return isPassiveTargetSelection(this._targetSelectionType);
        }

        /// <summary>
        /// Passive and PassiveGoActive never search for targets on their own.
        /// </summary>
        private bool isPassiveTargetSelection(TargetSelectionType tst)
        {
            switch (tst)
            {
                case TargetSelectionType.Passive:
                case TargetSelectionType.PassiveGoActive:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Zero input plus locked motion units hold the vehicle still.
        /// </summary>
        private void StopMoving()
        {
            IDefaultVehicle df = this.Actor.Body as IDefaultVehicle;
            df.SetInput(0f, 0f);
            df.LockMotionUnits();
        }

        private void DeactivateGuns(GameTime gameTime)
        {
            LogSentinel sentinel = this.Actor as LogSentinel;
            if (sentinel != null)
            {
                if (sentinel.LeftArm != null)
                {
                    LogWeapon wp = sentinel.LeftArm;
                    wp.WantsToFire = false;
                }
                if (sentinel.RightArm != null)
                {
                    LogWeapon wp = sentinel.RightArm;
                    wp.WantsToFire = false;
                }
            }
        }

        /// <summary>
        /// Aims torso and arms at the target on every call; on a full decision it also sets
        /// throttle and steering from the target's ground-plane offset and reschedules both timers.
        /// </summary>
        private void DetermineSteeringToTarget(GameTime gameTime, bool moveNearer, IDefaultVehicle df, bool moveTorsoOnly)
        {
            double delayMilliseconds = 1670;
            double delayTorsoMilliseconds = 76;
            Actor computer = this.Actor;
            LogSentinel sentinel = computer as LogSentinel;
            float angle = computer.RequiredTurnAngle(_currentTarget.Position);
            if (sentinel != null)
            {
                sentinel.TorsoLeftRightRotation = angle;
                sentinel.SetArmUpDownRotation(_currentTarget.Position, LogSentinel.SetAngularComponent.SetAngularComponent);
            }
            if (moveTorsoOnly)
            {
                this._nextDecisionTimeTorso = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(delayTorsoMilliseconds);
            }
            else
            {
                // The offset ignores height, so range is measured on the X/Z plane.
                Vector2 circleLoc = new Vector2(_currentTarget.Position.X - computer.Position.X, _currentTarget.Position.Z - computer.Position.Z);
                Vector3 movingLoc = computer.Body.LinearVelocity.ToXNAVector();
                Vector2 movingCircleLoc = new Vector2(circleLoc.X - movingLoc.X, circleLoc.Y - movingLoc.Z);
                float toCircleLocLengthSquared = circleLoc.LengthSquared();
                float toMovingLocLengthSquared = movingCircleLoc.LengthSquared();
                // Movement is wanted when beyond range or when the caller asked to move nearer.
                bool outOfRange = toCircleLocLengthSquared > _range2 ? true : moveNearer;
                float absAngle = Math.Abs(angle);
                // Headings within 2 degrees count as aligned; otherwise the steer input is the
                // turn angle itself. Example: 0.1 rad (about 5.7 degrees) turns, and because that
                // is under 15 degrees the next decision comes after 40 ms.
                bool shouldTurn = absAngle > MathHelper.ToRadians(2f);
                bool moveForward = false;

                float accelerates = 0f;
                if (outOfRange)
                {
                    if (toCircleLocLengthSquared > this._range2 * 2f)
                    {
                        accelerates = 1f;
                    }
                    else
                    {
                        accelerates = 0.5f;
                    }
                    accelerates = 1f;
                }
                else if (moveForward)
                {
                    accelerates = -0.5f;
                }

                float turns = 0f;
                if (shouldTurn)
                {
                    turns = angle;

                    if (absAngle < MathHelper.ToRadians(15f))
                    {
                        // slow down quickly
                        delayMilliseconds = 40;
                    }
                }

                if (shouldTurn || outOfRange || moveForward)
                {
                    df.UnlockMotionUnits();
                    // In range but turning, the body's speed is cut to a quarter so it turns
                    // mostly on the spot instead of driving past.
                    if (!outOfRange)
                    {
                        if (shouldTurn)
                        {
                            // cut the speed of the vehicle not the input.
                            this.Actor.Body.LinearVelocity *= 0.25f;
                        }
                    }
                    df.SetInput(accelerates, turns);

                    _lastAcceleration = accelerates;
                    _lastSteer = turns;
                }
                else
                {
                    // Aligned and in range: stop and lock, and zero the last inputs so DoUpdate
                    // replays nothing.
                    df.SetInput(0f, 0f);
                    df.LockMotionUnits();
                    _lastAcceleration = 0f;
                    _lastSteer = 0f;
                }
                _nextDecisionTime = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(delayMilliseconds);
                _nextDecisionTimeTorso = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(delayTorsoMilliseconds);
            }
        }

        /// <summary>
        /// Returns TooFar without touching the weapons when beyond range; otherwise sets each arm's
        /// WantsToFire from CanHit. The returned result comes from the left arm only, and is
        /// Success when the actor is not a LogSentinel or has no left arm.
        /// </summary>
        private LogWeapon.CheckToFireResult CheckToFire()
        {
            LogWeapon.CheckToFireResult ret = LogWeapon.CheckToFireResult.Success;
            Actor computer = this.Actor;
            Vector3 circleLoc = computer.Position - _currentTarget.Position;
            if (circleLoc.LengthSquared() > _range2)
            {
                ret = LogWeapon.CheckToFireResult.TooFar;
                return ret;
            }

            LogSentinel sentinel = computer as LogSentinel;
            if (sentinel != null)
            {
                if (sentinel.LeftArm != null)
                {
                    LogWeapon wp = sentinel.LeftArm;
                    wp.WantsToFire = false;
                    ret = wp.CanHit(_currentTarget);
                    if (ret == LogWeapon.CheckToFireResult.Success)
                    {
                        wp.WantsToFire = true;
                    }
                }
                if (sentinel.RightArm != null)
                {
                    LogWeapon wp = sentinel.RightArm;
                    wp.WantsToFire = false;
                    if (wp.CanHit(_currentTarget) == LogWeapon.CheckToFireResult.Success)
                    {
                        wp.WantsToFire = true;
                    }
                }
            }
            return ret;
        }

        private void findNewTarget(GameTime gameTime)
        {
            // if defensive, dont find target, wait for target to hit us
            if (isPassiveTargetSelection(_targetSelectionType))
            {
                return;
            }

            // Search for enemy in range.
            Actor computer = this.Actor;
            // The simulation fills the list, _sortTarget orders it, and the first entry becomes
            // the target; the rest are discarded.
            computer.SimManager.EnemyActors(ref _enemies, computer, _targetSelectionType);
            if (_enemies.Count > 0)
            {
                _enemies.Sort(_sortTarget);
                _currentTarget = _enemies[0];
                _currentTarget.AddObserver(this);
                _enemies.Clear();
            }
        }

        /// <summary>
        /// Clears the target when it is about to be removed and returns false only in that case;
        /// other events and other subjects return true.
        /// </summary>
        public bool BeNotified(Actor subject, Actor.Events e, object clientData)
        {
            bool ret = true;
            if (subject == this._currentTarget)
            {
                if (e == Actor.Events.AboutToBeRemoved)
                {
                    this._currentTarget = null;
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs before the base class clears Actor; the observer registration on the target is
        /// removed along with the target.
        /// </summary>
        public override void DoDispose()
        {
            if (_currentTarget != null)
            {
                _currentTarget.RemoveObserver(this);
                _currentTarget = null;
            }

            _sortTarget = null;
        }

        internal bool HasCurrentTarget()
        {
            return _currentTarget != null;
        }

        /// <summary>
        /// Adopts a friend's enemy only when idle and within 100 units of the friend, measured as
        /// full 3D distance. Example: a friend offset by (60, 80, 0) is exactly 100 away and is
        /// refused. Unlike being shot, this does not call on further friends.
        /// </summary>
        internal bool CheckAndSetTargetToHelpFriend(Actor newTarget, Actor friend)
        {
            bool ret = false;
            if (!HasCurrentTarget())
            {
                float dist = (this.Actor.Position - friend.Position).Length();
                if (dist < 100f)
                {
                    _currentTarget = newTarget;
                    _currentTarget.AddObserver(this);
                    if (_targetSelectionType == TargetSelectionType.PassiveGoActive)
                    {
                        _targetSelectionType = TargetSelectionType.Closest;
                    }
                    ret = true;
                }
            }
            return ret;
        }
    }
}
