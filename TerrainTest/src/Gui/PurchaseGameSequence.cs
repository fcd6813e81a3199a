/*
 * Shows a marketplace purchase screen. startSequence loads the settings, background and font, then
 * immediately tries to open the marketplace for the signed-in gamer. If that works, the sequence
 * is marked finished at once. Otherwise an error message is centred on screen and drawn in red
 * over the background until Update sees A or B. Once HasFinished is true, Next always leads back
 * to the main menu.
 */
using SentinelSettings;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Gui;
using Microsoft.Xna.Framework.Content;
using TomlinCraftEngine.Common;

namespace TerrainTest.Gui
{
    public class PurchaseGameSequence : IGuiSequence
    {
        private SequenceSettings _settings;
        private Texture2D _background;
        private bool _hasStarted;
        private bool _finished;
        private GuiSequencer _sequencer;
        private Rectangle _rectangle;
        private string _errorText;
        private SpriteFont _font;
        private Vector2 _position;
        private InputState _inputState;
        public PurchaseGameSequence()
            : base()
        {
        }
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/OptionsSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _font = content.Load<SpriteFont>(_settings.LargeFont);
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            // Starts at the viewport centre, and attemptToBuy later shifts it by half the message
            // size. The font must already be loaded by this point, because attemptToBuy measures
            // the message with _font.
            _position = new Vector2(_rectangle.Center.X, _rectangle.Center.Y);
            attemptToBuy();
            _inputState = new InputState();
        }
        private void attemptToBuy()
        {
            // Three failure paths set the same message: no one is signed in, the gamer lacks Live
            // sign-in or purchase rights, or any exception is thrown while fetching the gamer or
            // reading its properties.
            if (Gamer.SignedInGamers.Count > 0)
            {
                try
                {
                    var gamer = MultiTerrain.Log.StorageManager.Instance().getSignedInGamer();
                    if (gamer.IsSignedInToLive && gamer.Privileges.AllowPurchaseContent)
                    {
                        // The sequence finishes right after opening the guide, so the sequencer
                        // moves on without waiting for input.
                        Guide.ShowMarketplace(gamer.PlayerIndex);
                        _finished = true;
                    }
                    else
                    {
                        _errorText = "Please sign in with a profile\nthat may purchase content";
                    }
                }
                catch
                {
                    _errorText = "Please sign in with a profile\nthat may purchase content";
                }
            }
            else
            {
                _errorText = "Please sign in with a profile\nthat may purchase content";
            }
            if (!string.IsNullOrEmpty(_errorText))
            {

                Vector2 size = _font.MeasureString(_errorText);
                // Centres the text on the viewport. On a 1280x720 viewport with a 400x60 message,
                // (640,360) becomes (440,330). This only happens when an error is set, which is
                // the only case where the text is drawn.
                _position.X -= (size.X / 2);
                _position.Y -= (size.Y / 2);
            }
        }
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            if (!string.IsNullOrEmpty(_errorText))
            {
                spriteBatch.DrawString(_font, _errorText, _position, Color.Red);
            }
        }
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D target)
        {
            Draw(gameTime, spriteBatch);
        }

        public bool Update(GameTime gameTime)
        {
            _inputState.Update(gameTime);
            PlayerIndex index;
            // Either A or B ends the screen, and the index written by IsButtonPressed is not used.
            if (_inputState.IsButtonPressed(Buttons.A, null, out index) || _inputState.IsButtonPressed(Buttons.B, null, out index))
            {
                _finished = true;
            }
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

        public IGuiSequence Next()
        {
            return new MainMenuSequence();
        }

        public bool WantsFullControlRendering()
        {
            return false;
        }
        public GuiSequencer Sequencer()
        {
            return _sequencer;
        }
    }
}
