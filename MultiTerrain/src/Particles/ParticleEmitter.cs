/*
 * Spawns particles on a ParticleSystem at a fixed rate along the straight path from the last
 * position to the new one. Unspent time carries over from frame to frame, so the rate holds
 * whatever the frame length. Every particle is added with zero velocity.
 */
using System;

using Microsoft.Xna.Framework;


namespace MultiTerrain.Particles
{
	public class ParticleEmitter
	{
		ParticleSystem particleSystem;

		float timeBetweenParticles;

		Vector3 previousPosition;

		Vector3 position;

		float timeLeftOver;
		
		public ParticleEmitter(ParticleSystem particleSystem,
				float particlesPerSecond, Vector3 initialPosition)
		{
			this.particleSystem = particleSystem;

			// Seconds per particle; 10 per second gives 0.1.
			this.timeBetweenParticles = 1.0f / particlesPerSecond;

			this.previousPosition = initialPosition;
			this.position = initialPosition;
		}

		public Vector3 PreviousPosition
		{
			get { return previousPosition; }
		}

		public Vector3 Position
	   {
			get { return position; }
			set { position = value; }
		}

		public void Update(GameTime gameTime, Vector3 newPosition)
		{
			if (gameTime == null)
				throw new ArgumentNullException("gameTime");

			float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

			if (dt > 0)
			{
				Vector3 velocity = (newPosition - previousPosition) / dt;

				float timeToSpend = timeLeftOver + dt;

				// Starting at minus the carried time puts the next particle one full interval
				// after the last one. With 0.1 s spacing, nothing carried and dt 0.25, particles
				// fall at 0.4 and 0.8 of the way, and 0.05 s is carried.
				float timeToMove = -timeLeftOver;

				while (timeToSpend > timeBetweenParticles)
				{
					timeToMove += timeBetweenParticles;

					timeToSpend -= timeBetweenParticles;

					float amountInFrame = timeToMove / dt;

					// Linearly interpolate the position between the positions of 
					// the previous and new emitter location
					Vector3 position = Vector3.Lerp(previousPosition,
															newPosition,
															amountInFrame);

					// No velocity...
					velocity.X = 0;
					velocity.Y = 0;
					velocity.Z = 0;
					particleSystem.AddParticle(position, velocity);
				}

				this.timeLeftOver = timeToSpend;
			}

			previousPosition = newPosition;
		}
	}
}
