/*
 * Kills the owning actor a set number of seconds after it is first updated while active. The
 * deadline is fixed on the first active update, and inactive updates push it later, so time spent
 * inactive does not count towards the lifetime.
 */
using System;
using Microsoft.Xna.Framework;

namespace MultiTerrain.Log
{
    /// <summary>
    /// Kill an actor after a certain time
    /// </summary>
    class BehaviourExpireActor : Behaviour
    {
        private bool _initialised;
        private TimeSpan _expiryTime;
        private float _timeToLiveSeconds;

        public BehaviourExpireActor(Actor a, float timeToLiveSeconds) : base(a)
        {
            _initialised = false;
            _timeToLiveSeconds = timeToLiveSeconds;
        }

        public override void DoUpdate(GameTime gameTime, bool active)
        {
            if (active)
            {
                if (!_initialised)
                {
                    // Example: a 3 s lifetime first seen active at 10 s expires at 13 s; two
                    // seconds inactive after that move it to 15 s.
                    _expiryTime = gameTime.TotalGameTime + TimeSpan.FromSeconds(_timeToLiveSeconds);
                    _initialised = true;
                }
                if (_expiryTime < gameTime.TotalGameTime)
                {
                    Actor.die();
                }
            }
            else
            {
                // Before the first active update, this only changes a value that initialisation
                // later overwrites.
                _expiryTime += gameTime.ElapsedGameTime;
            }
        }
    }
}
