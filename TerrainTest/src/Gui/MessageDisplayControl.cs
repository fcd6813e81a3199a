/*
 * Holds one user message and shows it as a centred box with a continue prompt.
 * addDesiredUserMessage stores the message, and Activate marks the control active and plays the
 * message's sound if it asks for one. ProcessGamePadState then polls the pad and keyboard each
 * frame until A, Enter or Space is released, which clears the message and returns null to give up
 * focus. Font must be set before Draw.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using TomlinCraftEngine.Sound;

namespace TerrainTest.Gui
{
    /// <summary>
    /// Shows one of the simulation's messages to the player in a box in the middle of the screen,
    /// playing its sound, until A, Enter or Space dismisses it.
    /// </summary>
    class MessageDisplayControl : IGuiControl, IDisposable
    {
        #region FIELDS
        private const string _continueText = "Press A, Enter or Space to continue";
        private bool _enabled = true;
        private bool _active;
        private Vector2 _position;
        private Rectangle _viewport;
        private Texture2D _background;
        private SpriteFont _font;
        private MicroHelpControl _microHelp;
        private DesiredUserMessage _message;
        /// <summary>
        /// Key history from the last poll; keys are read here directly because only game pad states
        /// are passed in.
        /// </summary>
        private KeyboardState _previousKeyState;
        #endregion

        #region CONSTRUCTORS
        public MessageDisplayControl(GraphicsDevice graphics, ContentManager content)
        {
            // Captured once, so the box stays centred on the title-safe area as it was at
            // construction.
            _viewport = graphics.Viewport.TitleSafeArea;
            _background = content.Load<Texture2D>("textures/menubackground");
        }
        #endregion

        #region PUBLIC MEMBERS
        /// <summary>
        /// The message shown the next time the control is activated.
        /// </summary>
        public void addDesiredUserMessage(DesiredUserMessage message)
        {
            _message = message;
        }
        #endregion

        #region IGUICONTROL
        public bool IsEnabled()
        {
            return _enabled;
        }

        public void Enable(bool newValue)
        {
            _enabled = newValue;
        }

        public bool IsActive()
        {
            return _active;
        }

        /// <summary>
        /// Shows the current message and plays its sound.
        /// </summary>
        public void Activate(IGuiControl cameFrom)
        {
            _active = true;
            _enabled = true;
            // Starts the key history from now, so releases are judged against this activation
            // rather than the state left by an earlier message.
            _previousKeyState = Keyboard.GetState();
            // Needs a message to have been added; a message that doesn't want sound, or has none,
            // stays silent.
            if (_message.wantsToPlaySound && _message.SoundEffect != null)
                _message.SoundEffect.Play(SoundManager.Instance().SfxVolume(), 0, 0);
        }

        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            KeyboardState keyState = Keyboard.GetState();
            // Each condition fires on release: up now and down in the previous state.
            if ((current.IsButtonUp(Buttons.A) && previous.IsButtonDown(Buttons.A))
                || (keyState.IsKeyUp(Keys.Enter) && _previousKeyState.IsKeyDown(Keys.Enter))
                || (keyState.IsKeyUp(Keys.Space) && _previousKeyState.IsKeyDown(Keys.Space)))
            {
                _active = false;
                // With the message cleared, Draw and Activate need a new addDesiredUserMessage
                // before they run again.
                _message = null;
            }
            _previousKeyState = keyState;
            // Null hands focus back, as IGuiControl asks when input no longer belongs to the
            // control.
            return _active ? this : null;
        }

        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
        }

        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            Vector2 textSize = _font.MeasureString(_message.Text);
            Vector2 continueSize = _font.MeasureString(_continueText);
            // The box is the wider of the two lines plus 64 px, and both heights plus 64 px; a
            // 400x30 message and a 300x30 prompt give 464x124, centred on (640,360) at X 408, Y
            // 298.
            int width = (int)Math.Max(textSize.X, continueSize.X) + 64;
            int height = (int)(textSize.Y + continueSize.Y) + 64;
            Rectangle box = new Rectangle(_viewport.Center.X - width / 2, _viewport.Center.Y - height / 2, width, height);

            // Begins and ends its own batch, so the caller must not have one open.
            spriteBatch.Begin();
            spriteBatch.Draw(_background, box, Color.White);
            // The message sits 24 px below the box top and the prompt ends 24 px above its bottom,
            // each centred horizontally.
            spriteBatch.DrawString(_font, _message.Text, new Vector2(box.Center.X - textSize.X / 2, box.Y + 24), Color.WhiteSmoke);
            spriteBatch.DrawString(_font, _continueText, new Vector2(box.Center.X - continueSize.X / 2, box.Bottom - 24 - continueSize.Y), Color.Goldenrod);
            spriteBatch.End();
        }

        public MicroHelpControl MicroHelp
        {
            get { return _microHelp; }
            set { _microHelp = value; }
        }

        public void setText(GameTime gameTime, string text)
        {
            // Without a linked micro help control the text is dropped.
            if (_microHelp != null)
                _microHelp.setText(gameTime, text);
        }

        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
        }

        public SpriteFont Font
        {
            get { return _font; }
            set { _font = value; }
        }
        #endregion

        public void Dispose()
        {
            _background = null;
            _font = null;
            _message = null;
        }
    }
}
