/*
 * Sets up the base ParticleSystem to draw a small burst of gold stars. Only the settings differ
 * from other particle systems; creating, updating and drawing the particles are left to the base
 * class.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Particles
{
    class StarPickupParticleSystem : ParticleSystem
    {
        public StarPickupParticleSystem(Game game,ContentManager content)
            :base(game,content)
        {

        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // Star Particle Effect
            //
            // A particle system using the 'star' texture.
            // Each particle lasts 1.2 seconds, with up to 20 particles and a gravity of 5 on the y.
            // Vertical velocity is one each, which makes them gently swoop upwards. Rotate speed ranges from -1 to 1.

            settings.TextureName = "star";

            // The pool is kept small, at 20 particles against 120 for the air horn effect.
            settings.MaxParticles = 20;

            settings.Duration = TimeSpan.FromSeconds(1.2);

            // With no horizontal speed, the stars leave in a single vertical column and spread
            // only as they grow and rotate.
            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 0;

            settings.MinVerticalVelocity = 1;
            settings.MaxVerticalVelocity = 1;

            settings.Gravity = new Vector3(0, 5, 0);

            // Set below 1, whereas the air horn effect uses exactly 1.
            settings.EndVelocity = 0.75f;

            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;

            settings.MinStartSize = 0.5f;
            settings.MaxStartSize = 0.5f;

            settings.MinEndSize = 1f;
            settings.MaxEndSize = 1f;

            settings.MinColor = Color.Goldenrod;
            // The colour ranges from goldenrod to fully transparent.
            settings.MaxColor = Color.Transparent;
        }
    }
}
