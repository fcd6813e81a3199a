/*
 * A reusable sprite particle. The constructor binds a texture, and beEmitted restarts the particle
 * with a new position, motion, scale, colour range and lifetime. Each Draw call both advances and
 * renders it. Draw derives progress from elapsed time over duration, adds force to velocity and
 * velocity to position, spins the sprite, and lerps scale and colour. Once progress passes 1 the
 * particle marks itself dead. beEmitted must run before Draw so that the start time and duration
 * are set.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StackRen
{
    public class Particle : IDisposable
    {
        // is particle alive?
        bool _isAlive;

        /// <summary>
        /// Set true by beEmitted and set false by Draw once the lifetime has passed.
        /// </summary>
        public bool IsAlive
        {
            get { return _isAlive; }
            set { _isAlive = value; }
        }

        Texture2D _texture;
        // how the particle should move?
        Vector2 _position;
        Vector2 _velocity;
        Vector2 _force;
        float _scale;
        float _endScale;
        float _currentScale;
        Color _startColor;
        Color _endColor;

        public Vector2 Position
        {
            get { return _position; }
        }

        // How can it live?
        TimeSpan _duration;
        TimeSpan _startTime;
        TimeSpan _endTime;
        TimeSpan _lastUpdateTime;

        // Sprite stuff
        Rectangle _sourceRectangle;
        Rectangle _destinationRectangle;
        float _rotation;
        float _angularVelocity;
        Vector2 _origin;

        // Collisions to check?
        public enum CheckCollisions { CHECK, DO_NOT_CHECK };
        CheckCollisions _checkCollisions = CheckCollisions.DO_NOT_CHECK;

        // size?
        public float Width { get { return _texture.Width * _currentScale; } }
        public float Height { get { return _texture.Height * _currentScale; } }

        public Rectangle DestinationRectangle { get { return _destinationRectangle; } }

        bool _scrollWithLevel;

        public bool ScrollWithLevel
        {
            get { return _scrollWithLevel; }
            set { _scrollWithLevel = value; }
        }

        // This constructor should prepare for nothing...
        public Particle(Texture2D texture, CheckCollisions doChecks)
        {
            _texture = texture;
            _sourceRectangle = new Rectangle(0, 0,
                _texture.Width, _texture.Height);
            // Integer division puts the origin at the texture centre (33 px wide gives 16), so
            // rotation and scaling pivot there and _position marks the sprite's middle.
            _origin = new Vector2(_texture.Width / 2, _texture.Height / 2);
            _checkCollisions = doChecks;

            _destinationRectangle = new Rectangle(0, 0,
                _texture.Width, _texture.Height);
        }

        public void beEmitted(GameTime gameTime,
            Vector2 position, Vector2 velocity, Vector2 force, float scale, float endScale, Color startColor, Color endColor, TimeSpan duration, float angularVelocity
            )
        {
            // "let it bring"
            _isAlive = true;

            // unique timing
            _startTime = gameTime.TotalGameTime;
            _duration = duration;
            _endTime = _startTime + duration;

            _lastUpdateTime = _startTime;

            // what particle does we emit?
            _position = position;
            _velocity = velocity;
            _force = force;
            _scale = scale;
            _endScale = endScale;
            _currentScale = _scale;

            _startColor = startColor;
            _endColor = endColor;

            _rotation = 0.0f;
            _angularVelocity = angularVelocity;
        }

        public void Draw(SpriteBatch sp, GameTime gt)
        {
            // Fraction of lifetime used, e.g. emitted at 2 s with a 4 s duration, at 3 s this is
            // 0.25, so a scale of 1 lerping to 0 gives 0.75.
            float progress = (float)(
                (gt.TotalGameTime.TotalSeconds - _startTime.TotalSeconds) /
                _duration.TotalSeconds);

            // have we died?
            if (progress > 1.0f)
            {
                _isAlive = false;
                return;
            }

            // compute some velocity.
            if (_scrollWithLevel)
                _velocity = Vector2.Zero;
            else
                _velocity += Vector2.Multiply(_force,
                    (float)gt.ElapsedGameTime.TotalSeconds);

            // okay, do movement
            _position += Vector2.Multiply(_velocity,
                (float)gt.ElapsedGameTime.TotalSeconds);

            // rotate, rotate, rotate...
            _rotation += _angularVelocity;

            // scale, scale, scale...
            _currentScale = MathHelper.Lerp(_scale, _endScale, progress);

            // Motion still updates when IsAlive was cleared from outside, but nothing is drawn.
            if (_isAlive)
            {
                sp.Draw(_texture, _position, _sourceRectangle,
                    Color.Lerp(_startColor, _endColor, progress),
                    _rotation,
                    
                    // Draw from moved origin
                    _origin,
                    // Draw scaled
                    _currentScale,
                    // SpriteEffects.None
                    SpriteEffects.None,
                    0.0f
                    );
            }
        }

        public void Dispose()
        {
            // Only the reference is dropped and the texture itself is not disposed; Width and
            // Height throw after this.
            _texture = null;
        }
    }
}
