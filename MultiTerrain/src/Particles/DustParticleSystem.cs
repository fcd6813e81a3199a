using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;


namespace MultiTerrain.Particles
{
	class DustParticleSystem : ParticleSystem
	{
	
		public DustParticleSystem(Game game, ContentManager content)
			: base(game, content)
		{
		}

		protected override void InitializeSettings(ParticleSettings settings)
		{
			settings.TextureName = "dust";

			settings.MaxParticles = 200;

			settings.Duration = TimeSpan.FromSeconds(.4);

			settings.MinHorizontalVelocity = 0;
			settings.MaxHorizontalVelocity = 0;

			settings.MinVerticalVelocity = 1;
			settings.MaxVerticalVelocity = 1.5f;

			// Set gravity which will cause particles to fall down
			// away from the floor
			settings.Gravity = new Vector3(0, -1f, 0);

			settings.EndVelocity = 1.0f;

			settings.MinRotateSpeed = -1;
			settings.MaxRotateSpeed = 1;

			settings.MinStartSize = .5f;
			settings.MaxStartSize = 1.5f;

			settings.MinEndSize = .01f;
			settings.MaxEndSize = .01f;

			// BlendState to be additive. The color values have already been 
			// pre-multiplied by the alpha values in the particle vertices,
			// so set the alpha value to zero. OR, set the MinColor alpha to 0
			// and equal to MaxColor
			settings.MinColor = Color.BurlyWood;
			settings.MaxColor = Color.Brown;
			settings.MaxColor.A = 0;
		}
	}
}
