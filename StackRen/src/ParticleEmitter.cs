using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using StackGameSettings;

namespace StackRen
{
    public class ParticleEmitter : IDisposable
    {
        // When to emit?
        private TimeSpan _lastEmitTime = TimeSpan.Zero;
        private TimeSpan _nextEmitTime = TimeSpan.Zero;
        // What parameters of which particle to use?
        ParticleEmitterSettings _settings;
        // What particles?
        List<Particle> _particle;
        // EntityWithPhysics emitted particles will follow.
        Vector2 _position;
        // where am I emitting from?
        Vector2 _offset;
        // is the emitter switched off?
        bool _isEnabled = true;

        public Vector2 Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        public Vector2 ActorPosition
        {
            get { return _position; }
            set
            {
                _position = value;
            }
        }

        public bool IsEnabled { get { return _isEnabled; } }
        bool _initialBurstRequired;

        EmissionArea _emissionArea;
        Rectangle _emissionRectangle;
        // blend mode?
        BlendState _blendState;

        // fake shortcuts
        // content manager
        static ContentManager _content;
        // random numbers
        static Random _random;

        /// <summary>
        /// Yet another particle emitter.
        /// </summary>
        /// <param name="definition">The asset name of the definition.</param>
        /// <param name="position">Where it is.</param>
        /// <param name="offset">Where it is relative to position.</param>
        public ParticleEmitter(string definition, Vector2 position, Vector2 offset, Rectangle emr)
        {
            commonCtor(definition, position, offset);
            // load emission rectangle
            _emissionRectangle = emr;
            // remember where we are going to emit particles from?
            _emissionArea = EmissionArea.AREA;
        }

        public ParticleEmitter(string definition, Vector2 position, Vector2 offset)
        {
            commonCtor(definition, position, offset);
            // remember where we are going to emit particles from?
            _emissionArea = EmissionArea.POINT;
        }

        private void commonCtor(string definition, Vector2 position, Vector2 offset)
        {
            _offset = offset;
            // where it is?
            _position = position;

            // load the emitter settings from the definition asset
            _settings = _content.Load<ParticleEmitterSettings>(definition);

            // what blend state to use?
            switch (_settings.BlendMode)
            {
                case "Additive":
                    _blendState = BlendState.Additive;
                    break;
                case "AlphaBlend":
                    _blendState = BlendState.AlphaBlend;
                    break;
            }

            // prepare the dynamically allocated particles, and their textures (load textures)
            createParticles(_content);

            // do we need initial burst emit?
            _initialBurstRequired = _settings.InitialBurst > 0;
        }

        private void createParticles(ContentManager con)
        {
            // how many particles does maximum lived particle need?
            int maxParticles = _settings.InitialBurst +
               (int)((_settings.LifeTime.TotalSeconds +
                      _settings.LifeTimeRandomness) /
                     _settings.EmissionTime);
            _particle = new List<Particle>(maxParticles);

            // load particle texture
            Texture2D texture = _content.Load<Texture2D>(_settings.Texture);
            for (int i = 0; i != maxParticles; i++)
            {
                _particle.Add(new Particle(texture, _settings.CheckCollisions ? Particle.CheckCollisions.CHECK : Particle.CheckCollisions.DO_NOT_CHECK));
            }
        }

        public void Update(GameTime gt)
        {
            if (_isEnabled && gt.TotalGameTime > _nextEmitTime)
            {
                emitParticle(gt);
                _nextEmitTime = TimeSpan.FromSeconds(
                    gt.TotalGameTime.TotalSeconds + _settings.EmissionTime +
                    (random().NextDouble() * _settings.EmissionTimeRandomness));
            }
        }

        private void emitParticle(GameTime gt)
        {
            int emittedCount = 0;
            // find not alive particle and emit it
            foreach (Particle p in _particle)
            {
                if (!p.IsAlive)
                {
                    emitSpecificParticle(gt, p);
                    emittedCount++;
                    if (!_initialBurstRequired || emittedCount >= _settings.InitialBurst)
                        break;
                }
            }
            _initialBurstRequired = false;
        }

        private void emitSpecificParticle(GameTime gt, Particle p)
        {
            float additionalAngle =
                (float)(_settings.StartingDirectionAngle +
                (random().NextDouble() * _settings.StartingDirectionAngleRandomness));
            float randomSpeed =
                (float)(_settings.StartingDirectionSpeed +
                (random().NextDouble() * _settings.StartingDirectionSpeedRandomness));
            Vector2 truePosition = _position + _offset;

            if (_emissionArea == EmissionArea.AREA)
            {
                truePosition.X += (float)random().NextDouble() * _emissionRectangle.Width;
                truePosition.Y += (float)random().NextDouble() * _emissionRectangle.Height;
            }

            p.beEmitted(
                gt,                       // game time
                truePosition,             // position
                new Vector2(              // velocity
                    (float)Math.Cos(additionalAngle) * randomSpeed,
                    (float)Math.Sin(additionalAngle) * randomSpeed
                    ),
                _settings.Force,           // Force
                (float)(_settings.StartScaleValue +
                (random().NextDouble() *
                _settings.StartScaleValueRandomness)), // Scale
                (float)(_settings.EndScaleValue +
                (random().NextDouble() *
                _settings.EndScaleValueRandomness)), // End scale
                _settings.StartColor,       // Start color
                _settings.EndColor,         // End color
                TimeSpan.FromSeconds(       // TTL
                    _settings.LifeTime.TotalSeconds +
                    (random().NextDouble() *
                    _settings.LifeTimeRandomness)
                ),
                // Angular speed
                _settings.RotationSpeed * (float)Math.Cos(additionalAngle)
            );

            if (_settings.VelocityToScrollVelocity)
                p.ScrollWithLevel = true;
        }

        public void Draw(SpriteBatch sp, GameTime gt)
        {
            // draw all alive particles
            foreach (Particle p in _particle)
            {
                if (p.IsAlive)
                    p.Draw(sp, gt);
            }
        }

        /// <summary>
        /// Sets emitter to cease emiting new particles. Particles which are alive will remain alive.
        /// </summary>
        public void Disable()
        {
            _isEnabled = false;
        }

        internal void reset()
        {
            foreach (Particle p in _particle)
                p.IsAlive = false;
            _initialBurstRequired = _settings.InitialBurst > 0;
            _nextEmitTime = TimeSpan.Zero;
            _isEnabled = true;
        }

        /// <summary>
        /// This method is to set a content manager to the ParticleEmitter class itself (fake constructor shortcut)
        /// </summary>
        /// <param name="value">A content manager</param>
        static public void ContentManager(ContentManager value)
        {
            _content = value;
        }

        public void Dispose()
        {
            foreach (Particle p in _particle)
            {
                p.Dispose();
            }
            _particle.Clear();
        }

        internal static Random random()
        {
            if (_random == null)
            {
                _random = new Random();
            }
            return _random;
        }

        public enum EmissionArea
        {
            POINT,
            AREA
        }
    }
}
