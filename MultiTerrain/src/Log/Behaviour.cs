/*
 * Base for per-actor AI behaviours: Update forwards each frame to the subclass's DoUpdate, and the
 * virtual hooks for refreshed actor values and projectile hits do nothing unless overridden.
 */
using MultiTerrain.PhysicsObjects.Vehicle;
using Microsoft.Xna.Framework;
using System;
using MultiTerrain.Render;

namespace MultiTerrain.Log
{
    public abstract class Behaviour : IDisposable
    {
        private Actor _actor;

        protected Actor Actor { get { return _actor; } }

        public Behaviour(Actor a)
        {
            _actor = a;
        }

        public void Update(GameTime gameTime, bool active)
        {
            DoUpdate(gameTime, active);
        }

        public virtual void RefreshValuesFromActor()
        {
            return;
        }

        public virtual void ActorShotByProjectile(Projectile proj)
        {
            return;
        }

        public void Dispose()
        {
            // DoDispose runs before the actor reference is cleared, so overrides can still reach
            // Actor.
            DoDispose();
            _actor = null;
        }

        public virtual void DoDispose()
        {

        }
        public abstract void DoUpdate(GameTime gameTime, bool active);
    }
}
