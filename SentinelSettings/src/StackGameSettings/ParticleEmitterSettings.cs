/*
 * Holds the parameters of a particle emitter as content data: texture, lifetime and emission
 * timing, start and end scale, direction and speed, colours, blending, burst size, collisions,
 * force and rotation.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace StackGameSettings
{
    public class ParticleEmitterSettings
    {
        /// <summary>
        /// The fields from Texture through EndColor, and Force, carry no Optional mark and must all
        /// appear in the XML; each Randomness value defaults to 0.
        /// </summary>
        public string Texture;
        public TimeSpan LifeTime = TimeSpan.FromSeconds(1);
        public float EmissionTime = 1;
        public float LifeTimeRandomness;
        public float EmissionTimeRandomness;
        public float StartScaleValue = 1;
        public float StartScaleValueRandomness;
        public float EndScaleValue = 1;
        public float EndScaleValueRandomness;
        public float StartingDirectionAngle;
        public float StartingDirectionAngleRandomness;
        public float StartingDirectionSpeed;
        public float StartingDirectionSpeedRandomness;
        public Color StartColor = Color.White;
        /// <summary>
        /// EndColor is white with zero alpha, unlike StartColor, which is opaque white.
        /// </summary>
        public Color EndColor = new Color(1f, 1f, 1f, 0f);

        [ContentSerializer(Optional=true)]
        public string BlendMode = "Additive";

        [ContentSerializer(Optional=true)]
        public int InitialBurst = 0;

        [ContentSerializer(Optional=true)]
        public bool CheckCollisions = false;
        public Vector2 Force = Vector2.Zero;

        [ContentSerializer(Optional=true)]
        public float RotationSpeed = 0;

        [ContentSerializer(Optional=true)]
        public bool VelocityToScrollVelocity = false;
    }
}
