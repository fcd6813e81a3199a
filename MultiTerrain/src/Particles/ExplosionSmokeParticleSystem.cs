/*
 * Configures the smoky half of explosions by filling in the ParticleSettings read by the base
 * ParticleSystem: the "smoke" texture, up to 2000 particles, three-second duration, light grey to
 * white tint and random spin.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Particles
{
    /// <summary>
    /// Custom particle system for creating the smoky part of the explosions.
    /// </summary>
    class ExplosionSmokeParticleSystem : ParticleSystem
    {
        public ExplosionSmokeParticleSystem(Microsoft.Xna.Framework.Game game, ContentManager content)
            : base(game, content)
        { }


        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "smoke";

            settings.MaxParticles = 2000;

            settings.Duration = TimeSpan.FromSeconds(3);

            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 3;

            // Vertical speed runs from -1 to 2, so some puffs start sinking and others rise, while
            // gravity of -1 on Y pulls them all down.
            settings.MinVerticalVelocity = -1;
            settings.MaxVerticalVelocity = 2;

            settings.Gravity = new Vector3(0, -1, 0);

            settings.EndVelocity = 0;

            settings.MinColor = Color.LightGray;
            settings.MaxColor = Color.White;

            settings.MinRotateSpeed = -5;
            settings.MaxRotateSpeed = 5;

            // Every particle starts at size 1 and ends between 2 and 5, so puffs swell.
            settings.MinStartSize = 1;
            settings.MaxStartSize = 1;

            settings.MinEndSize = 2;
            settings.MaxEndSize = 5;
        }
    }
}
