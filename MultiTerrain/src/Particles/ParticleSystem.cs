// The base of the particle systems: a plain GPU particle system.
// Particles live in a circular array of quads; the effect moves, sizes, spins and fades each one from its
// start position, velocity and birth time, so the CPU only adds new particles and retires old ones.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace MultiTerrain.Particles
{
    /// <summary>
    /// Subclasses only fill in the settings; this class handles the ring of particle slots, the
    /// upload to the GPU and the drawing.
    /// </summary>
    public abstract class ParticleSystem : DrawableGameComponent
    {
        /// <summary>
        /// Shared by every particle system instance.
        /// </summary>
        private static readonly Random _random = new Random();

        private readonly ParticleSettings _settings = new ParticleSettings();
        private readonly ContentManager _content;
        private Effect _effect;
        private ParticleVertex[] _particles;
        private DynamicVertexBuffer _vertexBuffer;
        private IndexBuffer _indexBuffer;
        /// <summary>
        /// Seconds since the system last had no live particles; each particle stores the value at
        /// its birth, and the effect ages it against this value.
        /// </summary>
        private float _currentTime;

        // Ring order: [_firstActive, _firstNew) is on the GPU, [_firstNew, _firstFree) still has to be uploaded.
        private int _firstActive, _firstNew, _firstFree;

        protected ParticleSystem(Game game, ContentManager content)
            : base(game)
        {
            _content = content;
        }

        protected abstract void InitializeSettings(ParticleSettings settings);

        public override void Initialize()
        {
            // Settings must be filled before base.Initialize, because the DrawableGameComponent
            // base then calls LoadContent, which reads the settings and the particle array.
            InitializeSettings(_settings);
            // Four vertices per particle slot. The corners are set once here, and AddParticle
            // overwrites only the other fields.
            _particles = new ParticleVertex[_settings.MaxParticles * 4];
            for (int i = 0; i < _settings.MaxParticles; i++)
            {
                _particles[i * 4 + 0].Corner = new Short2(-1, -1);
                _particles[i * 4 + 1].Corner = new Short2(1, -1);
                _particles[i * 4 + 2].Corner = new Short2(1, 1);
                _particles[i * 4 + 3].Corner = new Short2(-1, 1);
            }
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // Clone gives this system its own effect instance, so its parameters do not change
            // other systems loaded from the same cached asset.
            _effect = _content.Load<Effect>("shared/ParticleEffect").Clone();
            EffectParameterCollection p = _effect.Parameters;
            p["Duration"].SetValue((float)_settings.Duration.TotalSeconds);
            p["DurationRandomness"].SetValue(_settings.DurationRandomness);
            p["Gravity"].SetValue(_settings.Gravity);
            p["EndVelocity"].SetValue(_settings.EndVelocity);
            p["MinColor"].SetValue(_settings.MinColor.ToVector4());
            p["MaxColor"].SetValue(_settings.MaxColor.ToVector4());
            p["RotateSpeed"].SetValue(new Vector2(_settings.MinRotateSpeed, _settings.MaxRotateSpeed));
            p["StartSize"].SetValue(new Vector2(_settings.MinStartSize, _settings.MaxStartSize));
            p["EndSize"].SetValue(new Vector2(_settings.MinEndSize, _settings.MaxEndSize));
            p["Texture"].SetValue(_content.Load<Texture2D>("textures/particles/" + _settings.TextureName));

            _vertexBuffer = new DynamicVertexBuffer(GraphicsDevice, ParticleVertex.VertexDeclaration,
                    _particles.Length, BufferUsage.WriteOnly);
            // Two triangles per quad, 0-1-2 and 0-2-3. The indices are 16-bit, so MaxParticles * 4
            // must stay within 65536 for the ushort casts to hold; 2000 particles use 8000
            // vertices.
            ushort[] indices = new ushort[_settings.MaxParticles * 6];
            for (int i = 0; i < _settings.MaxParticles; i++)
            {
                indices[i * 6 + 0] = (ushort)(i * 4 + 0);
                indices[i * 6 + 1] = (ushort)(i * 4 + 1);
                indices[i * 6 + 2] = (ushort)(i * 4 + 2);
                indices[i * 6 + 3] = (ushort)(i * 4 + 0);
                indices[i * 6 + 4] = (ushort)(i * 4 + 2);
                indices[i * 6 + 5] = (ushort)(i * 4 + 3);
            }
            _indexBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices);
        }

        public override void Update(GameTime gameTime)
        {
            _currentTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            float duration = (float)_settings.Duration.TotalSeconds;
            // Retires the oldest particles once they are older than Duration, reading the birth
            // time from each slot's first vertex. It stops at _firstNew, so particles not yet
            // uploaded are never retired here.
            while (_firstActive != _firstNew && _currentTime - _particles[_firstActive * 4].Time > duration)
                _firstActive = (_firstActive + 1) % _settings.MaxParticles;
            // With nothing live or pending, the clock restarts at zero.
            if (_firstActive == _firstFree)
                _currentTime = 0;
        }

        public override void Draw(GameTime gameTime)
        {
            if (_firstNew != _firstFree)
            {
                // Pending slots that wrap past the end go up in two pieces. For example, with
                // MaxParticles 2000, _firstNew 1990 and _firstFree 5, it uploads 1990 to 2000 and
                // then 0 to 5.
                Upload(_firstNew, _firstNew < _firstFree ? _firstFree : _settings.MaxParticles);
                if (0 < _firstFree && _firstFree < _firstNew)
                    Upload(0, _firstFree);
                _firstNew = _firstFree;
            }
            if (_firstActive == _firstNew)
                return;

            GraphicsDevice device = GraphicsDevice;
            device.BlendState = _settings.BlendState;
            // Particles test against depth but do not write it, so overlapping quads do not hide
            // one another.
            device.DepthStencilState = DepthStencilState.DepthRead;
            // Scales quad sizes by the aspect ratio; the negative Y flips the sign of the vertical
            // offset.
            _effect.Parameters["ViewportScale"].SetValue(new Vector2(0.5f / device.Viewport.AspectRatio, -0.5f));
            _effect.Parameters["CurrentTime"].SetValue(_currentTime);
            device.SetVertexBuffer(_vertexBuffer);
            device.Indices = _indexBuffer;
            _effect.CurrentTechnique.Passes[0].Apply();
            // The live range is drawn in one call, or in two when it wraps past the last slot.
            // Each particle starts at index slot * 6 and adds two triangles.
            if (_firstActive < _firstNew)
            {
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, _firstActive * 6, (_firstNew - _firstActive) * 2);
            }
            else
            {
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, _firstActive * 6, (_settings.MaxParticles - _firstActive) * 2);
                if (_firstNew > 0)
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _firstNew * 2);
            }
            // Restores default states for later drawing.
            device.DepthStencilState = DepthStencilState.Default;
            device.BlendState = BlendState.Opaque;
        }

        private void Upload(int start, int end)
        {
            // Offsets are in bytes, four vertices per slot. NoOverwrite allows the write without
            // waiting on regions the GPU may still be drawing.
            _vertexBuffer.SetData(start * ParticleVertex.SizeInBytes * 4, _particles, start * 4, (end - start) * 4,
                    ParticleVertex.SizeInBytes, SetDataOptions.NoOverwrite);
        }

        public void SetCamera(Matrix view, Matrix projection)
        {
            _effect.Parameters["View"].SetValue(view);
            _effect.Parameters["Projection"].SetValue(projection);
        }

        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            // One slot always stays empty, so the ring holds MaxParticles - 1 particles. When it
            // is full, the new particle is silently dropped.
            int next = (_firstFree + 1) % _settings.MaxParticles;
            if (next == _firstActive)
                return;

            // The caller's velocity is scaled, then a random horizontal speed in a random XZ
            // direction and a random vertical speed are added.
            velocity *= _settings.EmitterVelocitySensitivity;
            float horizontal = MathHelper.Lerp(_settings.MinHorizontalVelocity, _settings.MaxHorizontalVelocity, (float)_random.NextDouble());
            double angle = _random.NextDouble() * MathHelper.TwoPi;
            velocity.X += horizontal * (float)Math.Cos(angle);
            velocity.Z += horizontal * (float)Math.Sin(angle);
            velocity.Y += MathHelper.Lerp(_settings.MinVerticalVelocity, _settings.MaxVerticalVelocity, (float)_random.NextDouble());
            // Four random bytes, stored per particle for the effect to use.
            Color random = new Color((byte)_random.Next(256), (byte)_random.Next(256), (byte)_random.Next(256), (byte)_random.Next(256));

            for (int i = _firstFree * 4; i < _firstFree * 4 + 4; i++)
            {
                _particles[i].Position = position;
                _particles[i].Velocity = velocity;
                _particles[i].Random = random;
                _particles[i].Time = _currentTime;
            }
            _firstFree = next;
        }

        public void FreeAllParticles()
        {
            // Only the ring indices and the clock are reset; vertex data already on the GPU is
            // left as it is and gets overwritten by later additions.
            _firstActive = _firstNew = _firstFree = 0;
            _currentTime = 0;
        }
    }
}
