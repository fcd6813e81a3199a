/*
 * Turns the physics world's line callbacks into coloured line draws: each DrawLine call fills a
 * two-vertex buffer with the current Color and draws it at once through a vertex-coloured
 * BasicEffect, and does nothing while Visible is false.
 */
using Jitter;
using Jitter.LinearMath;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MultiTerrain;

namespace TerrainTest.Gui
{
    /// <summary>
    /// Draws the physics world's debug lines (rigid bodies and constraints) in one colour while
    /// it is visible.
    /// </summary>
    public class DebugDrawer : IDebugDrawer
    {
        private readonly GraphicsDevice _device;
        private readonly BasicEffect _effect;
        /// <summary>
        /// Reused by every call, so each call overwrites both vertices and issues its own one-line
        /// draw.
        /// </summary>
        private readonly VertexPositionColor[] _line = new VertexPositionColor[2];

        public DebugDrawer(GraphicsDevice device)
        {
            _device = device;
            _effect = new BasicEffect(device) { VertexColorEnabled = true };
        }

        public Color Color { get; set; }

        public bool Visible { get; set; }

        public void DrawLine(JVector start, JVector end)
        {
            if (!Visible)
                return;
            _line[0] = new VertexPositionColor(start.ToXNAVector(), Color);
            _line[1] = new VertexPositionColor(end.ToXNAVector(), Color);
            // Applies the first pass before drawing, so the effect's current state is on the
            // device for this line.
            _effect.CurrentTechnique.Passes[0].Apply();
            _device.DrawUserPrimitives(PrimitiveType.LineList, _line, 0, 1);
        }
    }
}
