/*
 * Configures a long-lived smoke effect: up to 2000 particles lasting twelve seconds, coloured
 * between green and lime green, drifting under a sideways and upward gravity and growing from size
 * 1 to between 2 and 5.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

using System;

namespace MultiTerrain.Particles
{
    class OrangeSmokeParticleSystem : ParticleSystem
    {
        public OrangeSmokeParticleSystem(Game game, ContentManager content) : base(game, content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "smoke";

            settings.MaxParticles = 2000;

            settings.Duration = TimeSpan.FromSeconds(12);

            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 1;

            settings.MinVerticalVelocity = -1;
            settings.MaxVerticalVelocity = 2;

            settings.Gravity = new Vector3(1, 0.5f, 0);

            // Zero end velocity slows every particle to a stop by the end of its life.
            settings.EndVelocity = 0;

            settings.MinColor = Color.Green;
            settings.MaxColor = Color.LimeGreen;

            settings.MinRotateSpeed = -5;
            settings.MaxRotateSpeed = 5;

            settings.MinStartSize = 1;
            settings.MaxStartSize = 1;

            settings.MinEndSize = 2;
            settings.MaxEndSize = 5;
        }
    }
}
