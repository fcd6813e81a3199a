// The level's terrain: its height-map ground, physics height field and scene renderer.
// The ground spans (0, 0) to (ScaledWidth, ScaledLength); height-map pixel (x, z) is at (x * scaleX, height, z * scaleZ).
using System;
using System.Collections.Generic;
using System.IO;
using Jitter.Collision.Shapes;
using Jitter.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Render
{
    /// <summary>
    /// Holds the level's height data, GPU mesh and static physics body. LoadContent must run before
    /// Body, HeightAt or Draw are used. Renderables may be added before the shared render targets
    /// exist, because SetSharedRenderTargets attaches them again.
    /// </summary>
    public class Terrain : IDisposable
    {
        /// <summary>
        /// Indexed by the HeightMapNormalisation value cast to int; the chosen entry is the world
        /// height of a full red channel.
        /// </summary>
        static readonly float[] NormalisationHeights = { 1f, 15f, 30f, 50f, 100f };
        /// <summary>
        /// Fraction of the top height: it sets the water height, and it is the level below which
        /// ground takes the first texture fully.
        /// </summary>
        const float WaterLevel = 0.1f;
        /// <summary>
        /// A clip-space quad covering the screen, drawn as a two-triangle strip.
        /// </summary>
        static readonly VertexPosition[] Screen =
        {
            new VertexPosition(new Vector3(-1, 1, 0)), new VertexPosition(new Vector3(1, 1, 0)),
            new VertexPosition(new Vector3(-1, -1, 0)), new VertexPosition(new Vector3(1, -1, 0))
        };

        private readonly GraphicsDevice _device;
        private readonly string _level;
        private readonly List<Renderable> _renderables = new List<Renderable>();
        private readonly Effect _modelEffect, _terrainEffect, _waterEffect, _cloudsEffect;
        private readonly SpriteBatch _spriteBatch;
        private float[,] _heights;
        private float _scaleX, _scaleZ;
        private VertexBuffer _vertices;
        private IndexBuffer _indices;
        private VertexPosition[] _water;
        private Matrix _view, _reflectionView, _lightViewProjection, _projection;
        private RenderTarget2D _refraction, _reflection, _clouds, _shadow;

        public Terrain(Game game, GraphicsDevice device, string root, string level)
        {
            _device = device;
            _level = level;
            // Level assets are resolved under the game's content root plus root, with paths built
            // by getLevelResource.
            Content = new ContentManager(game.Services, Path.Combine(AppContext.BaseDirectory, game.Content.RootDirectory, root));
            // The effects come from the game's own content manager, so Content.Unload in Dispose
            // does not release them.
            _modelEffect = game.Content.Load<Effect>("shared/ModelEffect");
            _terrainEffect = game.Content.Load<Effect>("shared/TerrainEffect");
            _waterEffect = game.Content.Load<Effect>("shared/WaterEffect");
            _cloudsEffect = game.Content.Load<Effect>("shared/Clouds");
            _spriteBatch = new SpriteBatch(device);
        }

        public ContentManager Content { get; private set; }
        public RigidBody Body { get; private set; }
        /// <summary>
        /// Must be set before Draw, which calls it unconditionally.
        /// </summary>
        public ProjectileManager ProjectileManager { private get; set; }
        public Vector3 SunDirection { get; set; }
        public float Ambient { private get; set; }
        public bool HasWaterLayer { get; set; }
        public float WaterHeight { get; private set; }
        public float Width { get; private set; }
        public float Length { get; private set; }
        public float ScaledWidth { get { return Width * _scaleX; } }
        public float ScaledLength { get { return Length * _scaleZ; } }
        public Matrix ProjectionMatrix { set { _projection = value; } }

        public string getLevelResource(string resource)
        {
            return Path.Combine(_level, resource);
        }

        /// <summary>
        /// Reads the height map (red 0..255 is 0..1, times the normalisation's height) and builds the mesh and the
        /// static physics body. The water, where the level has it, lies at a tenth of that height.
        /// </summary>
        public void LoadContent(HeightMapNormalisation normalisation, float scaleX, float scaleZ, string heightMapPath, ref string loadingStatus)
        {
            // A null path falls back to the level's "heightmap" resource.
            Texture2D map = Content.Load<Texture2D>(heightMapPath ?? getLevelResource("heightmap"));
            Color[] pixels = new Color[map.Width * map.Height];
            map.GetData(pixels);
            int w = map.Width, l = map.Height;
            float top = NormalisationHeights[(int)normalisation];
            _scaleX = scaleX;
            _scaleZ = scaleZ;
            Width = w;
            Length = l;
            WaterHeight = top * WaterLevel;
            _heights = new float[w, l];
            for (int z = 0; z < l; z++)
                for (int x = 0; x < w; x++)
                    _heights[x, z] = pixels[x + z * w].R / 255f * top;

            loadingStatus = "...building terrain mesh...";
            var vertices = new VertexMultitextured[w * l];
            for (int z = 0; z < l; z++)
                for (int x = 0; x < w; x++)
                {
                    float h = _heights[x, z], rel = h / top;
                    // Central differences, with neighbours clamped at the map edges by Height.
                    Vector3 n = Vector3.Normalize(new Vector3(
                        (Height(x - 1, z) - Height(x + 1, z)) / (2 * scaleX), 1f, (Height(x, z - 1) - Height(x, z + 1)) / (2 * scaleZ)));
                    // The four weights are normalised to sum to one. The first is full at relative
                    // height 0.1 or below and gone at 0.2. The second peaks at 0.4 and is gone 1/3
                    // away. The third grows once the normal's Y drops below 0.85 and is full at
                    // 0.65. The fourth starts at 0.7 and is full near 0.87. For flat ground at
                    // relative height 0.15, the raw weights (0.5, 0.25, 0, 0) become (0.667,
                    // 0.333, 0, 0).
                    Vector4 weights = new Vector4(
                        MathHelper.Clamp(1f - (rel - WaterLevel) * 10f, 0f, 1f),
                        MathHelper.Clamp(1f - Math.Abs(rel - 0.4f) * 3f, 0f, 1f),
                        MathHelper.Clamp((0.85f - n.Y) * 5f, 0f, 1f),
                        MathHelper.Clamp((rel - 0.7f) * 6f, 0f, 1f));
                    float sum = weights.X + weights.Y + weights.Z + weights.W;
                    vertices[x + z * w] = new VertexMultitextured
                    {
                        Position = new Vector3(x * scaleX, h, z * scaleZ),
                        Normal = n,
                        TexWeights = sum > 0 ? weights / sum : Vector4.UnitY
                    };
                }
            // Each cell is split as the physics height field splits it: (x, z)-(x+1, z)-(x, z+1) and the rest.
            var indices = new int[(w - 1) * (l - 1) * 6];
            int i = 0;
            for (int z = 0; z < l - 1; z++)
                for (int x = 0; x < w - 1; x++)
                {
                    int v = x + z * w;
                    // Triangles (v, v+1, v+w) and (v+1, v+w+1, v+w).
                    indices[i++] = v; indices[i++] = v + 1; indices[i++] = v + w;
                    indices[i++] = v + 1; indices[i++] = v + w + 1; indices[i++] = v + w;
                }
            _vertices = new VertexBuffer(_device, VertexMultitextured.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
            _vertices.SetData(vertices);
            // 32-bit indices, because w * l vertices can exceed the 16-bit range.
            _indices = new IndexBuffer(_device, IndexElementSize.ThirtyTwoBits, indices.Length, BufferUsage.WriteOnly);
            _indices.SetData(indices);

            // The water quad spans the mesh, whose last vertex lies at (w - 1) * scale.
            float sx = (w - 1) * scaleX, sz = (l - 1) * scaleZ;
            _water = new[]
            {
                new VertexPosition(new Vector3(0, WaterHeight, 0)), new VertexPosition(new Vector3(sx, WaterHeight, 0)),
                new VertexPosition(new Vector3(0, WaterHeight, sz)), new VertexPosition(new Vector3(sx, WaterHeight, sz))
            };
            // Static body built from the same height array and scales as the mesh.
            Body = new RigidBody(new TerrainShape(_heights, scaleX, scaleZ)) { IsStatic = true };
        }

        private float Height(int x, int z)
        {
            // Out-of-range indexes clamp to the nearest edge sample.
            return _heights[MathHelper.Clamp(x, 0, _heights.GetLength(0) - 1), MathHelper.Clamp(z, 0, _heights.GetLength(1) - 1)];
        }

        /// <summary>
        /// The ground's height at a world position, clamped to the map. The normal faces down into the ground: its one
        /// caller (LogSentinel.TryToMoveTo) takes ground within 45 degrees of Vector3.Down as level enough.
        /// </summary>
        public float HeightAt(float x, float z, out Vector3 normal)
        {
            // The upper bound of Width - 1.001 keeps cx + 1 and cz + 1 inside the array even at
            // the far edge.
            float gx = MathHelper.Clamp(x / _scaleX, 0, Width - 1.001f), gz = MathHelper.Clamp(z / _scaleZ, 0, Length - 1.001f);
            int cx = (int)gx, cz = (int)gz;
            float fx = gx - cx, fz = gz - cz, dx, dz, height;
            // Picks the cell triangle the mesh uses. For fx 0.3 and fz 0.4, the sum is at most 1,
            // so the height is h(cx, cz) + 0.3 * dx + 0.4 * dz.
            if (fx + fz <= 1f)
            {
                dx = _heights[cx + 1, cz] - _heights[cx, cz];
                dz = _heights[cx, cz + 1] - _heights[cx, cz];
                height = _heights[cx, cz] + dx * fx + dz * fz;
            }
            else
            {
                dx = _heights[cx + 1, cz + 1] - _heights[cx, cz + 1];
                dz = _heights[cx + 1, cz + 1] - _heights[cx + 1, cz];
                height = _heights[cx + 1, cz + 1] - dx * (1f - fx) - dz * (1f - fz);
            }
            // The slopes are divided by the scales to get world units; the -1 Y makes the normal
            // face down.
            normal = Vector3.Normalize(new Vector3(dx / _scaleX, -1f, dz / _scaleZ));
            return height;
        }

        /// <summary>Gives the renderable (and, through SetEffect, its parts) the model effect and the shadow map.</summary>
        public void AddRenderable(Renderable renderable)
        {
            _renderables.Add(renderable);
            Attach(renderable);
        }

        public void RemoveRenderable(Renderable renderable)
        {
            // The renderable keeps the effect and shadow target it was given.
            _renderables.Remove(renderable);
        }

        private void Attach(Renderable renderable)
        {
            renderable.ShadowRenderTarget = _shadow;
            renderable.SetEffect(_modelEffect);
        }

        public void viewMatrix(Matrix view, Vector3 cameraPosition)
        {
            _view = view;
        }

        public void reflectionViewMatrix(Matrix reflectionView)
        {
            _reflectionView = reflectionView;
        }

        public void lightViewProjection(Matrix lightViewProjection)
        {
            _lightViewProjection = lightViewProjection;
        }

        public void SetSharedRenderTargets(RenderTarget2D refraction, RenderTarget2D reflection, RenderTarget2D clouds, RenderTarget2D shadow)
        {
            _refraction = refraction;
            _reflection = reflection;
            _clouds = clouds;
            _shadow = shadow;
            // Renderables added earlier got a null shadow target, so every one is attached again.
            _renderables.ForEach(Attach);
        }

        /// <summary>
        /// Draws the shadow map, then (with water) the reflection and refraction maps, then into renderTarget the sky,
        /// the ground, the renderables, the water, the projectiles and the particles.
        /// </summary>
        public void Draw(GameTime gameTime, RenderTarget2D renderTarget)
        {
            // The shadow map is drawn first, cleared to white, with renderables drawn in their
            // shadow mode (last argument true). Later passes sample it.
            _device.SetRenderTarget(_shadow);
            _device.Clear(Color.White);
            ResetStates();
            foreach (Renderable r in _renderables)
                if (r.IsVisible) r.Draw(_device, gameTime, _view, _projection, _lightViewProjection, true);

            float time = (float)gameTime.TotalGameTime.TotalSeconds;
            if (HasWaterLayer)
            {
                // Reflection: sky and ground seen through the mirrored view, with a clip plane at
                // the water height facing up.
                DrawSky(_reflectionView, _reflection, time);
                DrawGround(_reflectionView, new Vector4(0, 1, 0, -WaterHeight));
                // Refraction: cleared to a water tint with no sky, ground clipped by a
                // downward-facing plane half a unit above the water.
                _device.SetRenderTarget(_refraction);
                _device.Clear(new Color(20, 50, 70));
                DrawGround(_view, new Vector4(0, -1, 0, WaterHeight + 0.5f));
            }
            DrawSky(_view, renderTarget, time);
            // The plane (0,0,0,1) gives every point the same positive value, so the main ground
            // pass is not clipped.
            DrawGround(_view, Vector4.UnitW);
            foreach (Renderable r in _renderables)
                if (r.IsVisible) r.Draw(_device, gameTime, _view, _projection, _lightViewProjection, false);
            // The water pass starts from known states, whatever the renderables left behind.
            ResetStates();
            if (HasWaterLayer)
            {
                _waterEffect.Parameters["View"].SetValue(_view);
                _waterEffect.Parameters["ReflectionView"].SetValue(_reflectionView);
                _waterEffect.Parameters["Projection"].SetValue(_projection);
                _waterEffect.Parameters["Time"].SetValue(time);
                _waterEffect.Parameters["ReflectionMap"].SetValue(_reflection);
                _waterEffect.Parameters["RefractionMap"].SetValue(_refraction);
                _waterEffect.CurrentTechnique.Passes[0].Apply();
                // The flat water quad, drawn as a two-triangle strip.
                _device.DrawUserPrimitives(PrimitiveType.TriangleStrip, _water, 0, 2);
            }
            ProjectileManager.Draw(gameTime, _view, _projection);
            ResetStates();
        }

        private void ResetStates()
        {
            _device.BlendState = BlendState.Opaque;
            _device.DepthStencilState = DepthStencilState.Default;
            _device.RasterizerState = RasterizerState.CullNone;
            // Sampler 0 filters linearly and sampler 1 takes the nearest texel; both clamp at the
            // edges.
            _device.SamplerStates[0] = SamplerState.LinearClamp;
            _device.SamplerStates[1] = SamplerState.PointClamp;
        }

        /// <summary>Renders the sky seen through view into the clouds target, then lays it under a cleared target.</summary>
        private void DrawSky(Matrix view, RenderTarget2D target, float time)
        {
            // The sky is rendered into the clouds target first, then copied into the real target,
            // so that target always starts cleared with the sky beneath everything.
            _device.SetRenderTarget(_clouds);
            _device.DepthStencilState = DepthStencilState.None;
            // Passes the inverse of the view-projection so the effect can map screen positions
            // back to world space.
            _cloudsEffect.Parameters["InverseViewProjection"].SetValue(Matrix.Invert(view * _projection));
            _cloudsEffect.Parameters["Time"].SetValue(time);
            _cloudsEffect.CurrentTechnique.Passes[0].Apply();
            _device.DrawUserPrimitives(PrimitiveType.TriangleStrip, Screen, 0, 2);
            _device.SetRenderTarget(target);
            _device.Clear(Color.Black);
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
            // Once the target is set, the viewport matches it, so the copy fills the whole target.
            _spriteBatch.Draw(_clouds, _device.Viewport.Bounds, Color.White);
            _spriteBatch.End();
            ResetStates();
        }

        private void DrawGround(Matrix view, Vector4 clipPlane)
        {
            _terrainEffect.Parameters["View"].SetValue(view);
            _terrainEffect.Parameters["Projection"].SetValue(_projection);
            _terrainEffect.Parameters["LightViewProj"].SetValue(_lightViewProjection);
            _terrainEffect.Parameters["LightDirection"].SetValue(-SunDirection);
            _terrainEffect.Parameters["Ambient"].SetValue(Ambient);
            _terrainEffect.Parameters["ClipPlane"].SetValue(clipPlane);
            _terrainEffect.Parameters["ShadowMap"].SetValue(_shadow);
            _terrainEffect.CurrentTechnique.Passes[0].Apply();
            _device.SetVertexBuffer(_vertices);
            _device.Indices = _indices;
            // Draws the whole grid: index count / 3 triangles.
            _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _indices.IndexCount / 3);
        }

        public void Dispose()
        {
            _renderables.Clear();
            // The null checks cover a terrain disposed before LoadContent ran.
            _vertices?.Dispose();
            _indices?.Dispose();
            _spriteBatch.Dispose();
            // Releases only assets loaded through the level's own content manager.
            Content.Unload();
        }
    }
}
