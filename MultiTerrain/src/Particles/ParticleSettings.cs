/*
 * Holds the values that describe one kind of particle effect: particle count, lifetime, velocity,
 * gravity, colour, rotation, size and blend state. A particle system subclass fills an instance in
 * its InitializeSettings override, as the smoke effect does, and each Min/Max pair marks a range
 * that per-particle values are picked from. Left untouched, the defaults give up to 100 white
 * particles of size 100 that live one second, feel no gravity, keep their velocity and are drawn
 * non-premultiplied.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Particles
{
    /// <summary>
    /// The initial values here apply to any field a subclass does not set.
    /// </summary>
    public class ParticleSettings
    {
        // Maximum number of particles that can be displayed at one time.
        public int MaxParticles = 100;


        // Name of the texture used to render particle quads.
        public string TextureName;


        // How long these particles will last.
        public TimeSpan Duration = TimeSpan.FromSeconds(1);


        // If greater than zero, some particles will last a shorter time than others.
        public float DurationRandomness;


        // Controls how much particles are influenced by the velocity of the emitter.
        public float EmitterVelocitySensitivity = 1;


        // Range of values controlling the particle velocity in the X direction.
        // Values are chosen randomly based on the starting direction of each particle.
        public float MinHorizontalVelocity;
        /// <summary>
        /// Both horizontal bounds default to zero, so particles get no sideways speed unless a
        /// subclass sets them.
        /// </summary>
        public float MaxHorizontalVelocity;


        // Range of values controlling the particle velocity in the Y direction.
        // If you want particles to fall, make these values negative numbers.
        public float MinVerticalVelocity;
        /// <summary>
        /// These also default to zero; a range such as -1 to 2 lets some particles sink while
        /// others rise.
        /// </summary>
        public float MaxVerticalVelocity;


        // Direction and strength of the acceleration affecting the particle velocity.
        public Vector3 Gravity = Vector3.Zero;

        /// <summary>
        /// Gets or sets the end velocity. The rate at which gravity, etc., 
        /// affects each particle. These values are chosen randomly for each
        /// particle, and the end velocity is a factor by which we reduce them
        /// over the lifetime of each particle.
        /// For example, if the end velocity is 0.5, then a particle with
        /// velocity of (100, -100) would end up with velocity of (50, -50)
        /// at the end of its life.
        /// </summary>
        /// <value>The end velocity.</value>
        public float EndVelocity = 1;

        /// <summary>
        /// Gets or sets the minimum color for particles when they are born.
        /// Each particle will be a random color between MinColor and MaxColor.
        /// By default, all particles will be white.
        /// </summary>
        /// <value>The minimum color.</value>
        public Color MinColor = Color.White;

        /// <summary>
        /// Gets or sets the maximum color for particles when they are born.
        /// Each particle will be a random color between MinColor and MaxColor.
        /// By default, all particles will be white.
        /// </summary>
        /// <value>The maximum color.</value>
        public Color MaxColor = Color.White;

        /// <summary>
        /// Gets or sets the rotation speed of particles, in radians per second.
        /// Values are chosen randomly based on the direction of each particle's
        /// velocity, proceeding clockwise when viewed in the default XNA coordinate system.
        /// For example, if a particle is moving to the right, a minRotateSpeed of 0
        /// and maxRotateSpeed of pi/2 would make it start out pointing down and rotate
        /// clockwise until it is pointing up at the end of its life. Such a particle would
        /// spiral downward as it moves.
        /// </summary>
        /// <value>The minimum speed at which particles rotate, in radians per second.</value>
        public float MinRotateSpeed;

        /// <summary>
        /// Gets or sets the rotation speed of particles, in radians per second.
        /// </summary>
        /// <value>The maximum speed at which particles rotate, in radians per second.</value>
        public float MaxRotateSpeed;

        /// <summary>
        /// Gets or sets the particle size at the start of its life, in default coordinate system units.
        /// </summary>
        public float MinStartSize = 100;
        /// <summary>
        /// Min and max start sizes are equal by default, so every particle begins at the same size;
        /// setting them apart varies it per particle.
        /// </summary>
        public float MaxStartSize = 100;

        /// <summary>
        /// Gets or sets the particle size at the end of its life, in default coordinate system units.
        /// </summary>
        public float MinEndSize = 100;
        /// <summary>
        /// With end sizes equal to the start sizes the particles keep a constant size; larger end
        /// values make them grow over their life.
        /// </summary>
        public float MaxEndSize = 100;

        /// <summary>
        /// Gets or sets the blend state that will be used when drawing this particle system.
        /// </summary>
        public BlendState BlendState = BlendState.NonPremultiplied;
    }
}
