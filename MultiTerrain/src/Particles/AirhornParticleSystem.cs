/*
 * Sets up the base ParticleSystem to draw the air horn effect: particles that travel sideways in
 * straight lines at a fixed speed. The lifetime matches the star pickup effect, and the pool is
 * six times larger.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Particles
{
    public class AirhornParticleSystem : ParticleSystem
    {
        public AirhornParticleSystem(Game game, ContentManager content)
            :base(game,content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // Set Duration the same as the star particles.

            settings.TextureName = "airhorn";
           
            // With the 1.2 second lifetime, this pool size sets how many air horn particles can
            // exist at once.
            settings.MaxParticles = 120;
            settings.Duration = TimeSpan.FromSeconds(1.2);

            // Set Horizontal velocity, and set the vertical velocity to 0 each way.
            settings.MinHorizontalVelocity = 10;
            settings.MaxHorizontalVelocity = 10;

            settings.MinVerticalVelocity = 0;
            settings.MaxVerticalVelocity = 0;

            // Get rid of gravity for a straighter effect, and set other settings
            settings.Gravity = new Vector3(0,0, 0);
            // Set to 1 here, against 0.75 for the star effect.
            settings.EndVelocity = 1f;
            settings.MinRotateSpeed = -1;
            settings.MaxRotateSpeed = 1;
            settings.MinStartSize = 0.5f;
            settings.MaxStartSize = 0.5f;
            settings.MinEndSize = 1f;
            settings.MaxEndSize = 1f;

            // The colour ranges from azure to fully transparent.
            settings.MinColor = Color.Azure;
            settings.MaxColor = Color.Transparent;
        }

    }
}
