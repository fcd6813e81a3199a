/*
 * Runs a scrolling credits roll over a background that slowly fades between random colours.
 * startSequence loads fonts and textures, then builds the CreditItem list, measuring each line,
 * centring it horizontally and stacking it downward from y=1080. Draw clears to the blended
 * colour, draws a fixed caption and image, draws each item, then moves every item up half a pixel,
 * so the roll advances once per Draw call. When the last item passes above y=-64, all items jump
 * back to their start positions. Update ends the sequence when A, B or Escape is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SentinelSettings;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Gui;
using Microsoft.Xna.Framework.Content;

namespace TerrainTest.Gui
{
    /// <summary>
    /// One credit line. Location moves as the roll scrolls, while StartingLocation keeps the
    /// position to reset to. TextureLocation is only set for items that have a Texture.
    /// </summary>
    public class CreditItem
    {
        public string Text;
        public Vector2 Location;
        public Vector2 StartingLocation;
        public Vector2 TextureLocation;
        public bool IsTitle;
        public Texture2D Texture;
    }
    public class ShowCreditsSequence : IGuiSequence
    {
        private SequenceSettings _settings;
        private Texture2D _background;
        private bool _hasStarted;
        private bool _finished;
        private GuiSequencer _sequencer;
        private Rectangle _rectangle;
        private Rectangle _safeRectangle;
		private GamePadState _previous;
        KeyboardState _previousKeysState;
        private int _screen;
		private Texture2D _nextButton;
		private Texture2D _prevButton;
		private List<Texture2D> _instructions;
		private Vector2 _nextButtonPosition;
		private Vector2 _prevButtonPosition;
		private Vector2 _origin;
        private TimeSpan _lastUpdateTime;
		private TimeSpan _lastScrollLeftTime;
		private TimeSpan _lastScrollRightTime;
        private SpriteBatch _spriteBatch;
        private SpriteFont _spriteTitleFont;
        private SpriteFont _spriteLineFont;
        private SpriteFont _spriteSupportFont;
        private Color _backColour;
        /// <summary>
        /// Background palette. SetNewTargetColour needs at least two entries here, or its loop
        /// never ends.
        /// </summary>
        private List<Color> _targetColours = new List<Color> { 
            Color.Black, 
            Color.DarkRed, 
            Color.Orange, 
            Color.DarkGreen, 
            Color.DarkBlue, 
            Color.Purple, 
            Color.Pink,
            Color.Brown
        };
        /// <summary>
        /// _currentColour and _targetColour index _targetColours, and _blend runs from 0 to 1
        /// between them.
        /// </summary>
        private int _currentColour;
        private int _targetColour;
        private float _blend;
        private Random _random;
        /// <summary>
        /// Y position for the next added item. Each add advances it by that item's height.
        /// </summary>
        private int _currentLocation;
        private List<CreditItem> _credits;
        private Texture2D _tomlingamesQR;
        private Texture2D _brivanexQR;
        private Texture2D _jitterLogo;
        private GraphicsDevice _device;
        /// <summary>
        /// Width whose midpoint the credits are centred on. It is 1900 by default and 1560 on
        /// viewports narrower than 1920.
        /// </summary>
        private float _leftX;
        public ShowCreditsSequence()
            : base()
        {
            _leftX = 1900;
        }
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _device = graphics;
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/CreditsSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
			_nextButton = content.Load<Texture2D>("textures/buttons/nextscreen");
			_prevButton = content.Load<Texture2D>("textures/buttons/prevscreen");
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _safeRectangle = graphics.Viewport.TitleSafeArea;
            _leftX = 1900;
            if (graphics.Viewport.Width < 1920)
            {
                content.Load<SpriteFont>(_settings.SmallFont);
                _leftX = 1560;
            } else
            {
                content.Load<SpriteFont>(_settings.ControlFont);
            }
			_nextButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Right - _nextButton.Width / 2, graphics.Viewport.TitleSafeArea.Bottom - _nextButton.Height / 2);
			_prevButtonPosition = new Vector2(graphics.Viewport.TitleSafeArea.Left + _nextButton.Width / 2, _nextButtonPosition.Y);
			_origin = new Vector2(_nextButton.Width/2, _nextButton.Height/2);
            // These fonts must be loaded before the AddCreditItem calls below, which measure text
            // with them.
            _spriteTitleFont = content.Load<SpriteFont>(_settings.LargeFont);
            _spriteLineFont = content.Load<SpriteFont>(_settings.SmallFont);
            _spriteSupportFont = content.Load<SpriteFont>(_settings.ControlFont);

            _tomlingamesQR = content.Load<Texture2D>("textures/img-tomlingames.com");
            _brivanexQR = content.Load<Texture2D>("textures/img-bandcamp-qr");
            _jitterLogo = content.Load<Texture2D>("textures/jitterstacksmall");

            _random = new Random();
            // Picks a random starting colour. SetNewTargetColour then chooses a different one to
            // fade toward.
            _currentColour = _random.Next(_targetColours.Count);
            SetNewTargetColour();
            _backColour = _targetColours[_currentColour];

            // Items start at y=1080, the bottom of a 1080-line viewport, so the roll enters from
            // below.
            _currentLocation = 1080;

            // Clearing and reusing the list stops a restarted sequence from doubling the credits.
            if (_credits != null)
                _credits.Clear();
            else
                _credits = new List<CreditItem>(10);
            AddCreditItem("The Outer Rim", true);
            // Single-space entries act as blank lines, each taking the title font's height.
            AddCreditItem(" ", true);
            AddCreditItem("was brought to you by", false);
            AddCreditItem("Quanevik Games", true);
            AddCreditItem("Design, Modelling and Programming - Alex Doe", false);
            AddCreditItem("Music - Sam Doe", false);
            AddCreditItem("Music - Jamie Doe", false);
            AddCreditItem(" ", true);
            AddCreditItem("Testing", true);
            AddCreditItem("Robin Roe", false);
            AddCreditItem("Casey Poe", false);
            AddCreditItem(" ", true);
            AddCreditItem("With special thanks to", true);
            AddCreditItem("Additional Models - Jordan Lee", false);
            AddCreditItem("http://thefree3dmodels.com/", false);
            AddCreditItem("Riemer's XNA Site", false);
            AddCreditItem("http://www.riemers.net/", false);
            AddCreditItem("Jitter Physics", false);
            AddCreditItemWithTexture("http://jitter-physics.com/", false, _jitterLogo);
		}

        private Color GetBackColor()
        {
            // Advances by 0.005 per call, and Draw calls this once, so each fade takes 200 draws
            // (about 3.3 s at 60 draws a second).
            _blend += .005f;
            // When the blend reaches 1, the target becomes the current colour and a new target is
            // picked, so the fade carries on without a jump.
            if (_blend >= 1f)
            {
                _currentColour = _targetColour;
                SetNewTargetColour();
                _blend = 0f;
            }
            return Color.Lerp(_targetColours[_currentColour], _targetColours[_targetColour], _blend);
        }
		
		public void Draw (Microsoft.Xna.Framework.GameTime gameTime, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
		{
            _device.Clear(GetBackColor()); 
            // The caption and image stay fixed near the top-left corner and do not scroll.
            spriteBatch.DrawString(_spriteLineFont, "www.tomlingames.example", new Vector2(100f, 100f), Color.White);
            spriteBatch.Draw(_tomlingamesQR, new Vector2(100f, 140f), Color.White);
            // Each item is drawn at its current position, then moved up 0.5 px. Scroll speed
            // therefore depends on how often Draw runs.
            foreach (CreditItem item in _credits)
            {
                spriteBatch.DrawString(item.IsTitle ? _spriteTitleFont : _spriteLineFont, item.Text, item.Location, Color.White);
                if (item.Texture != null)
                    spriteBatch.Draw(item.Texture, item.TextureLocation, Color.White);
                item.Location.Y -= .5F;
                item.TextureLocation.Y -= .5F;
            }
            // Last() is the final item added, the textured one, so the whole roll restarts once it
            // is above -64. Last() throws on an empty list, so startSequence must run before Draw.
            if (_credits.Last().Location.Y < -64)
            {
                foreach (CreditItem item in _credits)
                {
                    item.Location = item.StartingLocation;
                    // Only Y needs resetting, because scrolling never changes X. The texture's
                    // start Y equals the item's start Y.
                    item.TextureLocation.Y = item.StartingLocation.Y;
                }
            }
        }
        /// <summary>
        /// Renders the credits into rt inside its own Begin/End pair, then restores the back
        /// buffer.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
        {
            spriteBatch.GraphicsDevice.SetRenderTarget(rt);
            spriteBatch.GraphicsDevice.Clear(Color.Black);
            spriteBatch.Begin();
            Draw(gameTime, spriteBatch);
            spriteBatch.End();
            spriteBatch.GraphicsDevice.SetRenderTarget(null);
        }
		/// <summary>
		/// True on release: the button is up now but was down in the previous frame's state.
		/// </summary>
		private bool buttonJustPressed(GamePadState gps, Buttons buttons)
		{
			return gps.IsButtonUp (buttons) && _previous.IsButtonDown (buttons);
		}
        private bool keyJustPressed(KeyboardState keyState, Keys keys)
        {
            return keyState.IsKeyUp(keys) && _previousKeysState.IsKeyDown(keys);
        }

		public bool Update (GameTime gameTime)
		{
			GamePadState gps = GamePad.GetState(_sequencer.Player());
            KeyboardState keysState = Keyboard.GetState();
            // Releasing A, B or Escape ends the credits. Unlike the controller screen, there are
            // no pages to move between.
            bool moveLeft = buttonJustPressed(gps, Buttons.B) || keyJustPressed(keysState, Keys.Escape) ||buttonJustPressed(gps, Buttons.A);
            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > .2)
			{
				_lastUpdateTime = gameTime.TotalGameTime;
			}
			if(moveLeft)
			{
				_finished = true;
			}
			_previous = gps;
            _previousKeysState = keysState;
			return false;
		}

		public bool HasStarted ()
		{
			return _hasStarted;
		}

		public void Dispose ()
		{
			_background = null;
		}

		public bool HasFinished ()
		{
			return _finished;
		}

		public IGuiSequence Next ()
		{
			return new MainMenuSequence();
		}

		public GuiSequencer Sequencer ()
		{
			return _sequencer;
		}

        private void AddCreditItem(string p, bool isTitle)
        {
            CreditItem item = new CreditItem()
            {
                IsTitle = isTitle,
                Text = p,
                Texture = null
            };
            Vector2 size = Vector2.Zero;
            if (isTitle)
                size = _spriteTitleFont.MeasureString(p);
            else
                size = _spriteLineFont.MeasureString(p);
            // Centres the line on _leftX/2. With _leftX at 1900 and a 300-pixel-wide line, X is
            // (1900-300)/2 = 800, so the line spans 800 to 1100 around 950.
            item.StartingLocation = item.Location = new Vector2((_leftX - size.X) / 2, _currentLocation);
            // The height is truncated to int, so fractional line heights are dropped from the
            // spacing.
            _currentLocation += (int)size.Y;
            
            _credits.Add(item);
        }

        private void AddCreditItemWithTexture(string p, bool isTitle, Texture2D texture)
        {
            CreditItem item = new CreditItem()
            {
                IsTitle = isTitle,
                Text = p,
                Texture = texture
            };
            Vector2 size = Vector2.Zero;
            if (isTitle)
                size = _spriteTitleFont.MeasureString(p);
            else
                size = _spriteLineFont.MeasureString(p);
            Vector2 textSize = size;
            // The row counts as the text width plus 1.5 texture widths, and is at least as tall as
            // the texture. A tall logo therefore pushes later rows down.
            size.X += texture.Width * 1.5f;
            if (size.Y < texture.Height)
                size.Y = texture.Height;
            item.StartingLocation = item.Location = new Vector2((_leftX- size.X) / 2, _currentLocation);
            // The texture begins a quarter texture width after the text. With _leftX at 1900, text
            // 200 wide and a 64-wide texture, size.X is 296, X is 802, and the texture sits at
            // 802+200+16 = 1018.
            item.TextureLocation = new Vector2(item.StartingLocation.X + textSize.X + texture.Width * .25f, _currentLocation);
            _currentLocation += (int)size.Y;

            _credits.Add(item);
        }

        private void SetNewTargetColour()
        {
            // Re-rolls until the target differs from the current colour. On the first call
            // _targetColour is 0, so the loop only runs when the starting colour is also index 0.
            while(_targetColour == _currentColour)
            {
                _targetColour = _random.Next(_targetColours.Count);
            }
        }

        public bool WantsFullControlRendering()
        {
            return false;
        }
    }
}
