/*
 * Configures a short-lived, stationary plasma sprite for the shared particle system: each white
 * particle lives a quarter second, spins, and shrinks from size 1 to 0.1, with no drift or
 * gravity.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Media;

namespace MultiTerrain.Particles
{
    /// <summary>
    /// Custom particle system for creating a plasma effect.
    /// </summary>
    class PlasmaParticleSystem : ParticleSystem
    {
        public PlasmaParticleSystem(Game game, ContentManager content)
            : base(game, content)
        { 
        }

        /// <summary>
        /// Set the properties that control the plasma texture and animation.
        /// </summary>
        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "plasma";

            // Caps how many particles can be alive at once; with a 0.25 s lifetime the cap is
            // reached at 8000 particles added per second.
            settings.MaxParticles = 2000;

            settings.Duration = TimeSpan.FromSeconds(.25);

            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 0;

            settings.MinVerticalVelocity = 0;
            settings.MaxVerticalVelocity = 0;

            settings.Gravity = new Vector3(0, 0, 0);

            settings.EndVelocity = 0f;

            settings.MinColor = Color.White;
            settings.MaxColor = Color.White;

            // Each particle gets a random spin rate between -5 and 5, so it can turn either way.
            settings.MinRotateSpeed = -5;
            settings.MaxRotateSpeed = 5;

            settings.MinStartSize = 1;
            settings.MaxStartSize = 1;

            settings.MinEndSize = .1f;
            settings.MaxEndSize = .1f;
        }
    }
}
