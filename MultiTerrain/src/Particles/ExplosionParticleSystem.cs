// The explosion particle system, to which ProjectileManager adds
// a handful of particles per point of an explosion grid and one per frame behind a flame projectile.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Particles
{
    class ExplosionParticleSystem : ParticleSystem
    {
        public ExplosionParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "explosion";

            settings.MaxParticles = 2000;

            settings.Duration = TimeSpan.FromSeconds(1);
            settings.DurationRandomness = 1;

            settings.MinHorizontalVelocity = 1;
            settings.MaxHorizontalVelocity = 3;

            settings.MinVerticalVelocity = -1;
            settings.MaxVerticalVelocity = 3;

            settings.Gravity = new Vector3(0, -1, 0);

            settings.EndVelocity = 0;

            settings.MinColor = Color.DarkOrange;
            settings.MaxColor = Color.Yellow;

            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            settings.MinStartSize = 0.5f;
            settings.MaxStartSize = 1;

            settings.MinEndSize = 2;
            settings.MaxEndSize = 4;

            // Fire adds light to what is behind it.
            settings.BlendState = BlendState.Additive;
        }
    }
}
