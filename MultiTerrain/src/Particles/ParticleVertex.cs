using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;


namespace MultiTerrain.Particles
{
    /// <summary>
    /// Custom vertex structure for drawing particles.
    /// </summary>
    struct ParticleVertex
    {
        public Short2 Corner;               // Which corner is this particle vertex.
        public Vector3 Position;            // Position of the particle.
        public Vector3 Velocity;            // Initial velocity of the particle.
        public Color Random;                // Four random values, used to randomize the behavior.
        public float Time;                  // The age of the particle, in seconds.


        // Describe the layout of this vertex structure.
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
            (
                new VertexElement(0, VertexElementFormat.Short2, VertexElementUsage.Position, 0),
                new VertexElement(4, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
                new VertexElement(16, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(28, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0)
            );

        // Describe the size of this vertex structure.
        public const int SizeInBytes = 36;
    }
}
