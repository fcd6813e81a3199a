/*
 * Runs a chain of GUI sequences one at a time and animates the hand-off between them. Update
 * starts the current sequence on its first call, forwards each update to it, and when it reports
 * finished asks it for its successor and disposes it. Draw renders the current sequence into an
 * off-screen texture, copies that to the screen, then overlays a snapshot of the previous sequence
 * that fades out while sliding right. The sequencer also holds the player index and several shared
 * render targets that sequences fetch through accessors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input.Touch;

namespace Gui
{
    public class GuiSequencer
    {
        IGuiSequence _currentSequence = null;
        /// <summary>
        /// The alpha of this tint drives the transition overlay; an alpha of zero means no overlay
        /// is drawn.
        /// </summary>
        Color _previousSequenceColor = new Color(0, 0, 0, 0);
        PlayerIndex _player;
        GraphicsDevice _device;
        ContentManager _content;
        RenderTarget2D _previousSequenceTexture;
        RenderTarget2D _currentSequenceTexture;
        RenderTarget2D _refractionRenderTarget;
        RenderTarget2D _reflectionRenderTarget;
        RenderTarget2D _cloudsRenderTarget;
        RenderTarget2D _shadowRenderTarget;
        /// <summary>
        /// The shadow target is a square of this many pixels per side, independent of the back
        /// buffer size.
        /// </summary>
        const int _shadowMapWidthHeight = 4096;
        Rectangle _previousSequenceTarget;
        /// <summary>
        /// Horizontal step in pixels for the sliding overlay, grown by half on each frame it is
        /// drawn.
        /// </summary>
        int _xinc;
        /// <summary>
        /// Set by getNextSequence so that the next Draw snapshots the finished sequence's last
        /// frame before the new sequence overwrites the shared texture.
        /// </summary>
        bool _copyToPreviousRequired = false;
        Dictionary<string, bool> _globalVariable;
        Game _game;

        public GuiSequencer(GraphicsDevice graphics, ContentManager content, IGuiSequence startSequence, Game game)
        {
            _currentSequence = startSequence;
            _device = graphics;
            _content = content;
            // Every target except the shadow map takes the back buffer size as it is at
            // construction.
            _previousSequenceTexture = new RenderTarget2D(_device, _device.PresentationParameters.BackBufferWidth, _device.PresentationParameters.BackBufferHeight, false,
                                        SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            _currentSequenceTexture = new RenderTarget2D(_device, _device.PresentationParameters.BackBufferWidth, _device.PresentationParameters.BackBufferHeight, false,
                                        SurfaceFormat.Color, DepthFormat.Depth24Stencil8);

            _refractionRenderTarget = new RenderTarget2D(_device, _device.PresentationParameters.BackBufferWidth, _device.PresentationParameters.BackBufferHeight, false,
                                        SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            _reflectionRenderTarget = new RenderTarget2D(_device, _device.PresentationParameters.BackBufferWidth, _device.PresentationParameters.BackBufferHeight, false,
                                        SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            _cloudsRenderTarget = new RenderTarget2D(_device, _device.PresentationParameters.BackBufferWidth, _device.PresentationParameters.BackBufferHeight, false,
                                        SurfaceFormat.Color, DepthFormat.Depth24Stencil8);

            // One 32-bit float channel per texel, with a depth buffer but no stencil.
            _shadowRenderTarget = new RenderTarget2D(_device, _shadowMapWidthHeight, _shadowMapWidthHeight, false,
                                        SurfaceFormat.Single, DepthFormat.Depth24);

            _game = game;
        }
        public Game Game()
        {
            return _game;
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // This must run before the new sequence draws, while _currentSequenceTexture still
            // holds the finished sequence's last frame; running it later would capture the new
            // sequence instead.
            if (_copyToPreviousRequired)
            {
                spriteBatch.GraphicsDevice.SetRenderTarget(_previousSequenceTexture);
                spriteBatch.Begin();
                spriteBatch.Draw(_currentSequenceTexture, _previousSequenceTarget, Color.White);
                spriteBatch.End();
                spriteBatch.GraphicsDevice.SetRenderTarget(null);
                _copyToPreviousRequired = false;
            }
            if (_currentSequence != null)
            {
                if (!_currentSequence.WantsFullControlRendering())
                {
                    // The sequencer manages Begin and End here and clears to black, so a sequence
                    // that has not started yields a black frame.
                    spriteBatch.GraphicsDevice.SetRenderTarget(_currentSequenceTexture);
                    _device.Clear(Color.Black);
                    spriteBatch.Begin();
                    if (_currentSequence.HasStarted())
                    {
                        _currentSequence.Draw(gameTime, spriteBatch);
                    }
                    spriteBatch.End();
                    spriteBatch.GraphicsDevice.SetRenderTarget(null);
                }
                else
                    if (_currentSequence.HasStarted())
                        _currentSequence.Draw(gameTime, spriteBatch, _currentSequenceTexture);

                // Opaque blending replaces the back buffer with the sequence frame, stretched to
                // the viewport.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                spriteBatch.Draw(_currentSequenceTexture, _device.Viewport.Bounds, Color.White);
                spriteBatch.End();

                spriteBatch.Begin();
                // Starting from alpha 255 and dropping by 10 per Draw, the overlay shows for 26
                // frames and reaches 0 on the last; _xinc goes 10, 15, 22, 33, so the X offset
                // becomes 10, 25, 47, 80.
                if (_previousSequenceColor.A > 0)
                {
                    spriteBatch.Draw(_previousSequenceTexture, _previousSequenceTarget, _previousSequenceColor);
                    _previousSequenceColor.A = (byte)Math.Max(0, _previousSequenceColor.A - 10);
                    _previousSequenceTarget.X += _xinc;
                    _xinc = (int)(1.5 * _xinc);
                }
                spriteBatch.End();
            }
        }
        /// <summary>
        /// Returns the current sequence's own result, or false when there is no sequence; a
        /// sequence is started only here, so Draw shows nothing from it before the first Update.
        /// </summary>
        public bool Update(GameTime gameTime)
        {
            bool handled = false;
            if (_currentSequence != null)
            {
                if (!_currentSequence.HasStarted())
                {
                    _currentSequence.startSequence(gameTime, this, _device, _content);
                }
                handled = _currentSequence.Update(gameTime);
                // The finish check follows the update, so the finishing sequence's final update
                // still runs.
                if (_currentSequence.HasFinished())
                    getNextSequence(_currentSequence);
            }
            return handled;
        }

        /// <summary>
        /// Next is read before Dispose because the successor comes from the finishing sequence; a
        /// null successor leaves the sequencer idle, with Draw and Update doing nothing.
        /// </summary>
        private void getNextSequence(IGuiSequence currentSequence)
        {
            _copyToPreviousRequired = true;
            _previousSequenceColor = Color.White;
            // The overlay starts fully opaque over the whole viewport and moves 10 pixels on its
            // first frame.
            _previousSequenceTarget = _device.Viewport.Bounds;
            _xinc = 10;
            _currentSequence = currentSequence.Next();
            currentSequence.Dispose();
        }

        public void Player(PlayerIndex player)
        {
            _player = player;
        }

        public PlayerIndex Player()
        {
            return _player;
        }

        /// <summary>
        /// Returns the signed-in gamer whose index matches the stored player, or null if none
        /// matches or enumerating the gamer list throws.
        /// </summary>
        public SignedInGamer getSignedInGamer()
        {
            try
            {
                foreach (SignedInGamer gamer in SignedInGamer.SignedInGamers)
                    if (gamer.PlayerIndex == _player)
                        return gamer;
            }
            catch
            {
            }

            return null;
        }
        /// <summary>
        /// These targets are created once in the constructor and shared by every sequence that asks
        /// for them.
        /// </summary>
        public RenderTarget2D RefractionRT()
        {
            return _refractionRenderTarget;
        }
        public RenderTarget2D ReflectionRT()
        {
            return _reflectionRenderTarget;
        }
        public RenderTarget2D CloudsRT()
        {
            return _cloudsRenderTarget;
        }
        public RenderTarget2D ShadowRT()
        {
            return _shadowRenderTarget;
        }
    }
}
