// The bazooka smoke particle system, to which ProjectileManager
// adds one particle per frame at the position of each flying missile, leaving a trail.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace MultiTerrain.Particles
{
    class BazookaSmokeParticleSystem : ParticleSystem
    {
        public BazookaSmokeParticleSystem(Game game, ContentManager content)
            : base(game, content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "smoke";

            settings.MaxParticles = 1000;

            settings.Duration = TimeSpan.FromSeconds(2);

            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 0.5f;

            settings.MinVerticalVelocity = 0;
            settings.MaxVerticalVelocity = 0.5f;

            // The trail drifts slowly upwards.
            settings.Gravity = new Vector3(0, 0.5f, 0);

            settings.EndVelocity = 0;

            settings.MinColor = Color.Gray;
            settings.MaxColor = Color.WhiteSmoke;

            settings.MinRotateSpeed = -2;
            settings.MaxRotateSpeed = 2;

            settings.MinStartSize = 0.3f;
            settings.MaxStartSize = 0.5f;

            settings.MinEndSize = 1.5f;
            settings.MaxEndSize = 2.5f;
        }
    }
}
