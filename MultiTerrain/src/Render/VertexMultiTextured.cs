/*
 * Vertex layout for multi-textured terrain: position, normal, a four-component texture coordinate
 * and four blend weights, making 14 floats or 56 bytes, declared to XNA through IVertexType.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Render
{
    public struct VertexMultitextured : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector4 TextureCoordinate;
        public Vector4 TexWeights;

        public static int SizeInBytes = (3 + 3 + 4 + 4) * 4;
 
        /// <summary>
        /// Offsets follow the field order, and the weights are passed as texture coordinate set 1.
        /// </summary>
        public static VertexElement[] VertexElements =
            new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement( 24, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 0 ),
                new VertexElement( 40, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1 ),
            };

        VertexDeclaration IVertexType.VertexDeclaration 
        {
            get { return VertexDeclaration; }
        }
 
        /// <summary>
        /// This must stay below VertexElements, since static initializers run in textual order.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(VertexElements);
    }
}
