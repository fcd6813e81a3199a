/*
 * Pages through controller-layout images drawn inside the title-safe area, with pulsing next and
 * previous arrows. startSequence loads the textures and computes the arrow positions. Each frame,
 * Update reads the sequencer player's gamepad and the keyboard, moves _screen, and records when
 * each scroll happened. Draw uses _screen and those times to pick the image and briefly tint the
 * matching arrow cyan. Moving left from the first page finishes the sequence, and Next then
 * returns the main menu.
 */
using System;
using System.Collections.Generic;
using SentinelSettings;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Gui;
using Microsoft.Xna.Framework.Content;

namespace TerrainTest.Gui
{
    public class ShowControllerSequence : IGuiSequence
    {
        private SequenceSettings _settings;
        private Texture2D _background;
        private bool _hasStarted;
        private bool _finished;
        private GuiSequencer _sequencer;
        private Rectangle _rectangle;
        private Rectangle _safeRectangle;
        private GamePadState _previous;
        private KeyboardState _previousKeyState;
        /// <summary>
        /// Index into _instructions. Update keeps it between 0 and Count-1.
        /// </summary>
        private int _screen;
        private Texture2D _nextButton;
        private Texture2D _prevButton;
        private List<Texture2D> _instructions;
        private Vector2 _nextButtonPosition;
        private Vector2 _prevButtonPosition;
        private Vector2 _origin;
        /// <summary>
        /// Time of the last auto-repeat window for held inputs. A held trigger, arrow key or stick
        /// produces at most one move per 0.2 s.
        /// </summary>
        private TimeSpan _lastUpdateTime;
        /// <summary>
        /// Times of the latest page change in each direction. Draw uses them to flash that arrow
        /// cyan for 0.2 s.
        /// </summary>
        private TimeSpan _lastScrollLeftTime;
        private TimeSpan _lastScrollRightTime;
        public ShowControllerSequence()
            : base()
        {
        }
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/HowToPlaySequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _nextButton = content.Load<Texture2D>("textures/buttons/nextscreen");
            _prevButton = content.Load<Texture2D>("textures/buttons/prevscreen");
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _safeRectangle = graphics.Viewport.TitleSafeArea;
            if (graphics.Viewport.Width < 1920)
            {
                content.Load<SpriteFont>(_settings.SmallFont);
            } else
            {
                content.Load<SpriteFont>(_settings.ControlFont);
            }
            // Only one page is loaded, so Count is 1. The next arrow is therefore never drawn, and
            // moving right never changes _screen.
            _instructions = new List<Texture2D>(3);
            _instructions.Add(content.Load<Texture2D>("textures/controllayout"));
            // Arrow centres sit half a button in from the title-safe corners. Because _origin is
            // the texture centre, each arrow's outer edge meets the safe area. The previous arrow
            // uses the next arrow's width for its offset.
            _nextButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Right - _nextButton.Width / 2, graphics.Viewport.TitleSafeArea.Bottom - _nextButton.Height / 2);
            _prevButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Left + _nextButton.Width / 2, _nextButtonPosition.Y);
            _origin = new Vector2(_nextButton.Width / 2, _nextButton.Height / 2);
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.GraphicsDevice.Clear(Color.DarkGray);
            spriteBatch.Draw(_instructions[_screen], _safeRectangle, Color.White);
            // Pulses between 0.90 and 1.00 over a cycle of about 6.28 s: sin runs from -1 to 1, is
            // scaled by .05, then .95 is added.
            float scale = .95f + (float)(Math.Sin(gameTime.TotalGameTime.TotalSeconds) * .05);
            // The next arrow appears only when a later page exists.
            if (_screen < _instructions.Count - 1)
            {
                Color buttonColor = Color.White;
                var distTime = gameTime.TotalGameTime - _lastScrollRightTime;
                if (distTime.TotalSeconds < .2)
                {
                    buttonColor = Color.Cyan;
                }
                spriteBatch.Draw(_nextButton, _nextButtonPosition, null, buttonColor, 0f, _origin, scale, SpriteEffects.None, 0f);
            }
            // The previous arrow is drawn on every page, since going left from the first page
            // leaves the screen.
            Color buttonColor1 = Color.White;
            var distTime1 = gameTime.TotalGameTime - _lastScrollLeftTime;
            if (distTime1.TotalSeconds < .2)
            {
                buttonColor1 = Color.Cyan;
            }
            spriteBatch.Draw(_prevButton, _prevButtonPosition, null, buttonColor1, 0f, _origin, scale, SpriteEffects.None, 0f);

        }
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
        {
        }
        /// <summary>
        /// True on the frame a button goes from down to up, so actions fire on release. It depends
        /// on _previous being stored at the end of Update.
        /// </summary>
        private bool buttonJustPressed(GamePadState gps, Buttons buttons)
        {
            return gps.IsButtonUp(buttons) && _previous.IsButtonDown(buttons);
        }

        public bool Update(GameTime gameTime)
        {
            GamePadState gps = GamePad.GetState(_sequencer.Player());
            KeyboardState kbps = Keyboard.GetState();
            bool moveLeft = buttonJustPressed(gps, Buttons.B) || keyJustPressed(kbps, Keys.Escape);
            bool moveRight = buttonJustPressed(gps, Buttons.A);
            // Held inputs are only checked once more than 0.2 s have passed. The chain is else-if,
            // so triggers and arrow keys take priority over the stick, and left beats right within
            // each pair.
            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > .2)
            {
                if(gps.IsButtonDown(Buttons.LeftTrigger) || kbps.IsKeyDown(Keys.Left))
                {
                    moveLeft = true;
                }
                else if(gps.IsButtonDown(Buttons.RightTrigger) || kbps.IsKeyDown(Keys.Right))
                {
                    moveRight = true;
                }
                else if (gps.ThumbSticks.Left.X > 0)
                {
                    moveRight = true;
                }
                else if (gps.ThumbSticks.Left.X < 0)
                {
                    moveLeft = true;
                }
                // The timer resets whenever the window elapses, even if nothing was held.
                _lastUpdateTime = gameTime.TotalGameTime;
            }
            // moveRight and moveLeft can both be true in one frame, for example when A is released
            // while the left trigger is held. Both blocks then run, right first.
            if (moveRight && _screen < _instructions.Count - 1)
            {
                _screen++;
                _lastScrollRightTime = gameTime.TotalGameTime;
            }
            if (moveLeft)
            {
                if (_screen > 0)
                {
                    _screen--;
                    _lastScrollLeftTime = gameTime.TotalGameTime;
                }
                else
                {
                    // Going left on page 0 ends the sequence instead of scrolling.
                    _finished = true;
                }
            }
            // Saved last so that next frame's release checks compare against this frame's state.
            _previous = gps;
            _previousKeyState = kbps;
            return false;
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        public void Dispose()
        {
            _background = null;
        }

        public bool HasFinished()
        {
            return _finished;
        }
        
        private bool keyJustPressed(KeyboardState keyState, Keys keys)
        {
            return keyState.IsKeyUp(keys) && _previousKeyState.IsKeyDown(keys);
        }

        public IGuiSequence Next()
        {
            return new MainMenuSequence();
        }

        public GuiSequencer Sequencer()
        {
            return _sequencer;
        }

        public bool WantsFullControlRendering()
        {
            return false;
        }
    }
}
