/*
 * Drives an actor through a list of ground-plane waypoints in the order they were added, showing a
 * marker model at the current waypoint that is dropped onto the ground by a downward raycast, plus
 * a HUD marker for the local player's race. DoUpdate advances the index when a waypoint is close,
 * re-decides throttle and steering on a timer, and replays the last inputs between decisions. Once
 * every waypoint is reached it locks the vehicle's motion units.
 */
using MultiTerrain.PhysicsObjects.Vehicle;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using Jitter.Collision;
using MultiTerrain.Render;
using Jitter.LinearMath;
using Jitter.Dynamics;

namespace MultiTerrain.Log
{
    class BehaviourNavigateTo : Behaviour
    {
        /// <summary>
        /// Index of the waypoint being driven to; equals the list count once every waypoint is
        /// reached.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Each waypoint's X maps to world X and its Y to world Z.
        /// </summary>
        private List<Vector2> _locations;
        private TimeSpan _nextDecisionTime;
        private float _lastSteer;
        private float _lastAcceleration;
        private SimpleModel _marker;
        /// <summary>
        /// True once the marker has been added as a renderable; after that it is only moved.
        /// </summary>
        private bool _markerInWorld;

        public BehaviourNavigateTo(Actor a)
            : base(a)
        {
            _locations = new List<Vector2>(20);
            _marker = new SimpleModel(Matrix.Identity, null);
            _markerInWorld = false;
            this.RefreshValuesFromActor();
        }

        public override void RefreshValuesFromActor()
        {
            Actor a = this.Actor;
            // The marker model is loaded only when the actor belongs to a simulation.
            if (a.SimManager != null)
            {
                this._marker.LoadContent(a.SimManager.Terrain.Content, "common/models/marker");
            }
        }

        public override void DoUpdate(GameTime gameTime, bool active)
        {
            Actor a = this.Actor;
            if (active)
            {
                // The first active update places the marker, so at least one location must have
                // been added by then.
                if (!_markerInWorld)
                {
                    SetMarkerCoordinates();
                }

                if (_currentIndex < _locations.Count)
                {
                    Vector2 waypoint = _locations[_currentIndex];
                    Vector2 circleLoc = new Vector2(waypoint.X - a.Position.X, waypoint.Y - a.Position.Z);
                    // Within 5 units on the ground plane (25 is 5 squared) the waypoint counts as
                    // reached.
                    if (circleLoc.LengthSquared() < 25)
                    {
                        _currentIndex++;
                        if (_currentIndex >= _locations.Count)
                        {
                            // After the last waypoint no steering is done; later updates take the
                            // branch that locks the motion units, and the marker stays at the last
                            // waypoint.
                            return;
                        }
                        SetMarkerCoordinates();
                    }
                    IDefaultVehicle df = a.Body as IDefaultVehicle;
                    if (gameTime.TotalGameTime > _nextDecisionTime)
                    {
                        DetermineSteeringToTarget(gameTime, df);
                    }
                    else if (_lastAcceleration != 0f || _lastSteer != 0f)
                    {
                        df.UnlockMotionUnits();
                        df.SetInput(_lastAcceleration, _lastSteer);
                    }
                }
                else
                {
                    IDefaultVehicle df = a.Body as IDefaultVehicle;
                    df.LockMotionUnits();
                }
            }
            else
            {
                // Paused time is added to the timer so it does not count toward the next decision.
                _nextDecisionTime += gameTime.ElapsedGameTime;
            }
        }

        private void DetermineSteeringToTarget(GameTime gameTime, IDefaultVehicle df)
        {
            double delayMilliseconds = 500;
            Actor computer = this.Actor;
            Vector3 waypoint = new Vector3(_locations[_currentIndex].X, 0f, _locations[_currentIndex].Y);
            float angle = computer.RequiredTurnAngle(waypoint);
            Vector2 circleLoc = new Vector2(waypoint.X - computer.Position.X, waypoint.Z - computer.Position.Z);
            Vector3 movingLoc = computer.Body.LinearVelocity.ToXNAVector();
            // This is the offset from where the current velocity would carry the actor in one time
            // unit.
            Vector2 movingCircleLoc = new Vector2(circleLoc.X - movingLoc.X, circleLoc.Y - movingLoc.Z);
            const float howFar = 2f;

            float toCircleLocLengthSquared = circleLoc.LengthSquared();
            float toMovingLocLengthSquared = movingCircleLoc.LengthSquared();
            float movingTargetSpeedSquared = movingLoc.LengthSquared();
            // howFar is compared with a squared length, so the threshold here is about 1.41 units.
            bool outOfDefaultRange = toCircleLocLengthSquared > howFar;
            const float shouldMove = 1f;
            float absAngle = Math.Abs(angle);
            bool shouldTurn = absAngle > MathHelper.ToRadians(2f);
            bool moveForward = false;

            float accelerates = 0f;
            if (outOfDefaultRange)
            {

                // Throttle follows squared speed: full below speed 6, half from 6 to 10, and above
                // speed 4 it drops to a tenth or a quarter when the predicted offset is under 50
                // or 100 units, with a 40 ms re-decision. At speed 10 or more throttle stays 0.
                // Example: speed 7 (49) gives half, but a 40-unit predicted offset (1600) drops it
                // to a tenth.
                if (movingTargetSpeedSquared < 100f)
                {
                    // Go linear
                    accelerates = shouldMove;

                    if (movingTargetSpeedSquared > 36f)
                    {
                        // close in now
                        accelerates = shouldMove / 2f;
                    }
                    if (movingTargetSpeedSquared > 16f)
                    {
                        if (toMovingLocLengthSquared < 2500f)
                        {
                            // close in now, we should predict too much, so slow down stop turning first thing.
                            accelerates = shouldMove / 10f;
                            delayMilliseconds = 40;
                        }
                        else if (toMovingLocLengthSquared < 10000f)
                        {
                            // close in now
                            accelerates = shouldMove / 4f;
                            delayMilliseconds = 40;
                        }
                    }
                }
            }
            else if (moveForward)
            {
                accelerates = -shouldMove / 2f;
            }

            float turns = 0f;
            if (shouldTurn)
            {
                // Close enough but misaligned, a small forward throttle keeps the vehicle turning.
                if (!outOfDefaultRange)
                {
                    accelerates = 0.25f;
                }
                turns = angle;

                if (absAngle < MathHelper.ToRadians(15f))
                {
                    // slow down quickly
                    delayMilliseconds = 40;
                }
            }

            if (shouldTurn || outOfDefaultRange || moveForward)
            {
                df.UnlockMotionUnits();
                // In range but turning, the body's speed is cut to a quarter so it turns mostly on
                // the spot.
                if (!outOfDefaultRange)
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
                df.SetInput(0f, 0f);
                df.LockMotionUnits();
                _lastAcceleration = 0f;
                _lastSteer = 0f;
            }
            _nextDecisionTime = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(delayMilliseconds);
        }

        internal void AddLocation(Vector2 vector2)
        {
            _locations.Add(vector2);
        }

        private void SetMarkerCoordinates()
        {
            Vector3 waypoint = new Vector3(_locations[_currentIndex].X, 0f, _locations[_currentIndex].Y);
            JVector jvFrom;
            // The ray starts 50 units up and points 100 units down, and fraction is the hit's
            // share of that length. Example: fraction 0.3 puts the marker at 50 - 30 = 20. With no
            // hit the marker stays at height 0.
            jvFrom.X = waypoint.X;
            jvFrom.Y = 50;
            jvFrom.Z = waypoint.Z;
            RigidBody bodyThatWasHit;
            JVector normal;
            float fraction;
            bool hitSomething = this.Actor.SimManager.World.CollisionSystem.Raycast(jvFrom, JVector.Down * 100f, null, out bodyThatWasHit, out normal, out fraction);
            if (hitSomething)
            {
                waypoint.Y = jvFrom.Y - (fraction * 100f);
            }
            // The old HUD marker is removed by its old position, so this has to happen before the
            // transform is overwritten.
            if (this._markerInWorld)
            {
                if (this.Actor.Race == this.Actor.SimManager.LocalPlayerRace())
                {
                    this.Actor.SimManager.RemoveHUDMarker(this._marker.LocalTransform.Translation);
                }
            }
            this._marker.LocalTransform = Matrix.CreateTranslation(waypoint);
            if(!this._markerInWorld)
            {
                this.Actor.SimManager.Terrain.AddRenderable(this._marker);
            }
            // HUD markers are shown only for the local player's race.
            if (this.Actor.Race == this.Actor.SimManager.LocalPlayerRace())
            {
                this.Actor.SimManager.AddHUDMarker(_marker.LocalTransform.Translation, IngameHUDIconType.Waypoint);
            }
            this._markerInWorld = true;
        }

        public override void DoDispose()
        {
            this.Actor.SimManager.Terrain.RemoveRenderable(this._marker);
            // The HUD marker is removed only if one was placed, and only for the local player's
            // race.
            if (this._markerInWorld)
            {
                if (this.Actor.Race == this.Actor.SimManager.LocalPlayerRace())
                {
                    this.Actor.SimManager.RemoveHUDMarker(_marker.LocalTransform.Translation);
                }
            }
        }
    }
}
