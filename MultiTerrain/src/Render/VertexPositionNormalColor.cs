/*
 * Vertex layout of position, normal and packed colour for XNA vertex buffers. Offsets 0, 12 and 24
 * follow from two 12-byte Vector3 values, and with the 4-byte colour they give the 28 bytes per
 * vertex that SizeInBytes reports.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Render
{
	/// <summary>
	/// VertexPositionNormalColor Vertex Structure
	/// </summary>
	public struct VertexPositionNormalColor : IVertexType
	{
		private Vector3 _position;
		private Vector3 _normal;
		private Color _color;

		/// <summary>
		/// The interface returns the shared static declaration, so every vertex of this type uses
		/// the same layout.
		/// </summary>
		VertexDeclaration IVertexType.VertexDeclaration
		{
			get { return VertexDeclaration; }
		}

		public VertexPositionNormalColor(Vector3 position, Vector3 normal, Color color)
		{
			_position = position;
			_normal = normal;
			_color = color;
		}

		public Vector3 Position
		{
			get { return _position; }
			set { _position = value; }
		}

		public Vector3 Normal
		{
			get { return _normal; }
			set { _normal = value; }
		}

		public Color Color
		{
			get { return _color; }
			set { _color = value; }
		}
  
		public static int SizeInBytes
		{
			get	{ return 28; }
		}

        public static readonly VertexElement[] VertexElements = new[]
		{
			new VertexElement( 0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0 ),
			new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal,   0 ),
			new VertexElement(24, VertexElementFormat.Color,   VertexElementUsage.Color,    0 ),
		};

        /// <summary>
        /// Declared after VertexElements because static initializers run in textual order; placed
        /// earlier, it would receive null.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(VertexElements);
	}
}
