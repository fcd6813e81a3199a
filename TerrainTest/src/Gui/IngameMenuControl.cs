/*
 * Runs the in-game pause menu: it draws a banner plus a two-row menu (return to game, quit game)
 * inside the title-safe area, and it turns gamepad input into mode changes. The private Mode value
 * drives both Draw and ProcessGamePadState. In ChooseSavedGame mode, input and drawing are handed
 * to a scrolling saved-game list, and a finished pick triggers a load through the sequence. The
 * constructor must run first, then Font must be set, and Activate must run before the first Draw,
 * because Activate builds the banner components that Draw relies on. ProcessGamePadState returns
 * the control that should get input next: either this menu or the control that opened it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using TomlinCraftEngine.Common;
using TomlinCraftEngine.Sound;
using TerrainTest.Log;
using MultiTerrain.Render;

namespace TerrainTest.Gui
{
    internal class IngameMenuControl : IGuiControl, IDisposable
    {
		/// <summary>
		/// Declaration order matters: navigation compares modes with &lt; and &gt;, and
		/// DrawNormalMenu walks upward from ReturnToGame until it reaches AbandonCurrentGame, so
		/// only the first two values are menu rows and the rest are sub-states.
		/// </summary>
		private enum Mode
		{
			ReturnToGame = 0,
			AbandonCurrentGame,
			ConfirmAbandonGame,
			ConfirmGameSaved,
			ConfirmGameSavedThenExit,
			ChooseSavedGame
        }
		/// <summary>
		/// Vertical pixel spacing between menu rows.
		/// </summary>
		private const int yGap = 80;
		private bool _active = false;
		private Vector2 _position;
		private Vector2 _bannerLocation;
		private Vector2 _iconLocation;
		private Texture2D _background;
		private Texture2D _infoPane;
		private Texture2D _highlight;
		private Texture2D _blank;
		private Texture2D _blankSelectionSurround;
		private Texture2D _healthBar;
		private Texture2D _selectionButton;
		/// <summary>
		/// Title-safe area shrunk by 100 pixels on every side and raised 50 pixels; all other
		/// layout is placed relative to it.
		/// </summary>
		private Rectangle _targetBackground;
		/// <summary>
		/// Source rectangle inside the highlight texture; its Y scrolls to animate the selection
		/// overlay.
		/// </summary>
		private Rectangle _highlightRectangle;
		private SpriteFont _font;
		private GamePadState _current;
		private GamePadState _previous;
		private MicroHelpControl _microhelp;
		/// <summary>
		/// Control to reactivate and hand input back to when the menu closes.
		/// </summary>
		private IGuiControl _cameFrom;
		private string _microHelpLineTwoText;
		private Dictionary<string, Texture2D> _icons;
		private List<MicroHelpControl.TextComponent> _summaryComponents;
		private ScrollingListRenderHelper _savedGameControl;
		private IngameSequence _sequence;
		/// <summary>
		/// Game time of the last accepted D-pad or thumbstick step, used to limit cursor movement
		/// to one step per 0.2 s.
		/// </summary>
		private TimeSpan _lastUpdateTime;
		private InputState _inputState;
		private SoundEffect _menuHighlight;
		private SoundEffect _menuSelect;
		private SoundEffect _menuError;
		private Mode _mode;

		public Dictionary<string, Texture2D> Icons
		{
			set
			{
				this._icons = value;
				// The saved-game list shares the same icon dictionary.
				_savedGameControl.Icons = value;
			}
		}

		public InputState InputState
		{
			set
			{
				_inputState = value;
			}
		}

		private bool _enabled = true;

		public IngameMenuControl(GraphicsDevice graphics, ContentManager content, IngameSequence sequence)
		{
			this._sequence = sequence;
			loadContent(content);
			setupCoordinates(graphics);
			// setupCoordinates must already have run: the list fills the background rectangle
			// except its top 64 pixels.
			_savedGameControl = new ScrollingListRenderHelper(new Rectangle(this._targetBackground.X, this._targetBackground.Y + 64, this._targetBackground.Width, this._targetBackground.Height - 64), content);

		}

		/// <summary>
		/// Label for a mode, used for the menu rows and for the single-line confirmation screens; a
		/// mode that is not enabled shows the trial-mode text instead.
		/// </summary>
		private string menuOption(Mode mode)
		{
			if (modeIsEnabled(mode))
            {
				switch (mode)
				{
					case Mode.ReturnToGame:
						return "Return to game";
					case Mode.AbandonCurrentGame:
						return "Quit current game";
					case Mode.ChooseSavedGame:
						return "Choose game to load";
					case Mode.ConfirmAbandonGame:
						return "Confirm abandon game?";
					case Mode.ConfirmGameSaved:
						return "Game successully saved";
					case Mode.ConfirmGameSavedThenExit:
						return "Game successully saved";
				}
			}
			else
			{
				return "Disabled in trial mode";
			}
			return "Return to game";
		}

		private void setupCoordinates(GraphicsDevice graphics)
		{
			// Example: a safe area of 1000x600 at (0,0) becomes 800x400 at (100,50) after the
			// inflate and the 50-pixel shift.
			this._targetBackground = new Rectangle(graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Top, graphics.Viewport.TitleSafeArea.Width, graphics.Viewport.TitleSafeArea.Height);
			this._targetBackground.Inflate(-100, -100);
			this._targetBackground.Y -= 50;
			this._highlightRectangle = new Rectangle(96, 0, 64, 32);
		}

		/// <summary>
		/// Moves the 64x32 source window down one pixel per call and wraps it to 0 once its bottom
		/// reaches the texture height; with a 128-pixel texture, Y cycles through 0..95.
		/// </summary>
		private void moveHighlightRectangle()
		{
			this._highlightRectangle.Y += 1;
			if (this._highlightRectangle.Bottom >= this._highlight.Height)
			{
				this._highlightRectangle.Y = 0;
			}
		}

		private void loadContent(ContentManager content)
		{
			this._background = content.Load<Texture2D>("textures/menubackground");
			this._infoPane = content.Load<Texture2D>("textures/controls/infopane");
			this._highlight = content.Load<Texture2D>("textures/controls/highlight");
			this._blank = content.Load<Texture2D>("textures/icons/blank");
			this._blankSelectionSurround = content.Load<Texture2D>("textures/icons/blankselectionsurround");
			this._selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
			this._healthBar = this._blank;
			this._menuHighlight = content.Load<SoundEffect>("sounds/menu_highlight");
			this._menuSelect = content.Load<SoundEffect>("sounds/menu_select");
			this._menuError = content.Load<SoundEffect>("sounds/UI_Misc20");
		}

        /// <summary>
        /// Opens and closes its own SpriteBatch pass, so the caller must not already be inside
        /// Begin/End.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Begin();
			Vector2 size = _font.MeasureString("Wj");
			spriteBatch.Draw(_background, _targetBackground, Color.White);
			DrawInfo(gameTime, spriteBatch);
			Vector2 pos = _iconLocation;
			switch (_mode)
			{
				case Mode.ConfirmGameSaved:
				case Mode.ConfirmGameSavedThenExit:
					DrawGameSuccessfullySaved(gameTime, spriteBatch, pos);
					break;
				case Mode.ConfirmAbandonGame:
					DrawConfirmAbandonGame(gameTime, spriteBatch, pos);
					break;
				case Mode.ChooseSavedGame:
					DrawChooseGameToLoad(gameTime, spriteBatch, pos);
					break;
				default:
					pos = DrawNormalMenu(spriteBatch, pos);
					break;
			}
			spriteBatch.End();
        }

		private void DrawChooseGameToLoad(GameTime gameTime, SpriteBatch spriteBatch, Vector2 pos)
		{
			this._savedGameControl.Draw(gameTime, spriteBatch);
		}

		private void DrawGameSuccessfullySaved(GameTime gameTime, SpriteBatch spriteBatch, Vector2 pos)
		{
			spriteBatch.DrawString(_font, menuOption(_mode), pos, Color.Green);
		}

		/// <summary>
		/// Draws each menu row 80 pixels below the previous one. The selected row is drawn again on
		/// top of a selection button texture, and the scrolling highlight is laid over it, so the
		/// highlight animation only advances while the normal menu is showing.
		/// </summary>
		private Vector2 DrawNormalMenu(SpriteBatch spriteBatch, Vector2 pos)
		{
			for (Mode m = Mode.ReturnToGame; ; m++)
			{
				var clr = modeIsEnabled(m) ? Color.White : Color.DarkOliveGreen;
				spriteBatch.DrawString(_font, menuOption(m), pos, clr);
				if (_mode == m)
				{
					var clr2 = modeIsEnabled(m) ? Color.WhiteSmoke : Color.DarkOliveGreen;
					// The button starts 12 pixels above the text and, because pos.X is 64 pixels
					// inside the background, its right edge ends 40 pixels short of the
					// background's right edge.
					Rectangle targetRect = new Rectangle((int)pos.X, (int)pos.Y - 12, this._targetBackground.Width - 104, _selectionButton.Height);
					spriteBatch.Draw(this._selectionButton, targetRect, null, Microsoft.Xna.Framework.Color.White);
					spriteBatch.DrawString(_font, menuOption(m), pos, clr2);
					spriteBatch.Draw(this._highlight, targetRect, this._highlightRectangle, Color.White);
					moveHighlightRectangle();
				}
				if (m == Mode.AbandonCurrentGame)
					break;
				pos.Y += yGap;
			}
			return pos;
		}

		private bool modeIsEnabled(Mode m)
		{
			bool enabled = true;
			return enabled;
		}

		private void DrawConfirmAbandonGame(GameTime gameTime, SpriteBatch spriteBatch, Vector2 pos)
		{
			spriteBatch.DrawString(_font, menuOption(_mode), pos, Color.Red);
		}

		/// <summary>
		/// Draws the banner components built in Activate, so _summaryComponents must be set before
		/// this runs.
		/// </summary>
		private void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch)
		{
			foreach (MicroHelpControl.TextComponent comp in _summaryComponents)
			{
				comp.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
			}
		}

		public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
		{
			IGuiControl result = this;
			if (_mode == Mode.ChooseSavedGame)
			{
				_savedGameControl.ProcessGamePadState(gameTime, current, previous);
				// A cancelled pick leaves the menu in ChooseSavedGame; only a completed one loads
				// the game and closes the menu.
				if (!_savedGameControl.Cancelled && _savedGameControl.IsFinished)
				{
					_sequence.terminateWithLoadGame(_savedGameControl.SaveGame);
					result = returnControl(gameTime);
				}
			}
			else
			{
				// Kept so buttonJustPressed can compare this frame with the last one.
				this._current = current;
				this._previous = previous;
				// The timestamp is refreshed even when no direction is held, so the first press
				// after idling moves at once; a held direction then repeats every 0.2 s or more.
				if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
				{
					_lastUpdateTime = gameTime.TotalGameTime;
					// Any downward thumbstick deflection counts. The cursor stops at
					// AbandonCurrentGame, the last menu row.
					if (current.IsButtonDown(Buttons.DPadDown) || current.ThumbSticks.Left.Y < 0)
					{
						if (_mode < Mode.AbandonCurrentGame)
						{
							this._mode++;
							setTextOnMode(gameTime);
							_menuHighlight.Play(SoundManager.Instance().SfxVolume(), 0, 0);
						}
					}
					if (current.IsButtonDown(Buttons.DPadUp) || current.ThumbSticks.Left.Y > 0)
					{
						if (_mode > Mode.ReturnToGame)
						{
							this._mode--;
							_menuHighlight.Play(SoundManager.Instance().SfxVolume(), 0, 0);
							setTextOnMode(gameTime);
						}
					}
				}

				// Both buttons are checked in the same frame and B is handled after A. If both are
				// released together, for example A on AbandonCurrentGame moves to
				// ConfirmAbandonGame, then B moves straight back.
				if (buttonJustPressed(Buttons.A))
				{
					result = processButtonAPressed(gameTime);
				}
				if (buttonJustPressed(Buttons.B))
				{
					result = processButtonBPressed(gameTime);
				}
			}
			return result;
		}

		private IGuiControl processButtonAPressed(GameTime gameTime)
		{
			IGuiControl result = this;

			// Marks the A press on the banner before acting on it.
			BeNotifiedButtonJustPressed(Buttons.A, gameTime);

			bool signedOn = StorageManager.Instance().getSignedInGamer() != null;
			if (modeIsEnabled(_mode))
			{
				_menuSelect.Play(SoundManager.Instance().SfxVolume(), 0, 0);
				switch (this._mode)
				{
					case Mode.ReturnToGame:
						// Closing through Return to game also unpauses the sequence; closing with
						// B does not.
						_sequence.Paused = false;
						result = returnControl(gameTime);
						break;
					case Mode.AbandonCurrentGame:
						this._mode = Mode.ConfirmAbandonGame;
						setTextOnMode(gameTime);
						break;
					case Mode.ConfirmAbandonGame:
						_sequence.terminate();
						result = returnControl(gameTime);
						break;
					case Mode.ConfirmGameSaved:
						// Goes back to the first row without refreshing the help text.
						this._mode = Mode.ReturnToGame;
						break;
					case Mode.ConfirmGameSavedThenExit:
						result = returnControl(gameTime);
						break;
				}
			}
			else
			{
				_menuError.Play(SoundManager.Instance().SfxVolume(), 0, 0);
			}
			return result;
		}
		/// <summary>
		/// B steps back from the abandon confirmation to the Quit row; in every other mode it
		/// closes the menu.
		/// </summary>
		private IGuiControl processButtonBPressed(GameTime gameTime)
		{
			var result = this as IGuiControl;
			
			BeNotifiedButtonJustPressed(Buttons.B, gameTime);

			switch (_mode)
			{
				case Mode.ConfirmAbandonGame:
					this._mode = Mode.AbandonCurrentGame;
					setTextOnMode(gameTime);
					break;
				default:
					result = returnControl(gameTime);
					break;
			}

			return result;
		}

		private void setTextOnMode(GameTime gameTime)
		{
            switch (this._mode)
            {
				case Mode.AbandonCurrentGame:
					setText(gameTime, "|(A)|Abandon the current game (no save), |(B)| to close menu");
					break;
				case Mode.ReturnToGame:
					setText(gameTime, "|(A)|Return to the current game, |(B)| to close menu");
					break;
				case Mode.ConfirmAbandonGame:
					setText(gameTime, "|(A)|Confirm, abandon current game with no save, |(B)| return to ingame menu");
					break;
				case Mode.ConfirmGameSaved: case Mode.ConfirmGameSavedThenExit:
					setText(gameTime, "Game successfully saved |(A)|");
					break;
			}
		}

		/// <summary>
		/// Marks the menu inactive and disabled, reactivates the opener, and restores the help
		/// control's second line. It returns _cameFrom, which is null if Activate was given null.
		/// </summary>
		private IGuiControl returnControl(GameTime gameTime)
		{
			_active = false;
			_enabled = false;
			if (this._cameFrom != null)
			{
				this._cameFrom.Activate(null);
			}

			if (this._microhelp != null)
			{
				this._microhelp.setTextLineTwo(null, this._microHelpLineTwoText);
				this._microhelp.BeNotifiedButtonJustPressed(Buttons.B, gameTime);
			}
			return this._cameFrom;
        }

        /// <summary>
        /// Fires on the release edge: the button is up now and was down in the previous state.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
			if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
            {
				return true;
            }
			return false;
        }

        public bool IsEnabled()
        {
			return _enabled;
        }

        public void Enable(bool newValue)
        {
			_enabled = newValue;
        }

        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
        }

        public Vector2 Position
        {
			get
			{
				return _position;
			}
			set
			{
				this._position = value;
			}
        }

        public void Dispose()
        {
			_background = null;
			_font = null;
			_infoPane = null;
			_microhelp = null;
			_highlight = null;
			_blank = null;
        }

        public bool IsActive()
        {
			return _active;
        }

        /// <summary>
        /// Resets the menu to the first row each time it opens. Font must already be set, since the
        /// banner is measured and split with it.
        /// </summary>
        public void Activate(IGuiControl cameFrom)
        {
			_active = true;
			_enabled = true;
			this._cameFrom = cameFrom;
			setText(null, "|(B)| to close menu");
			setupSecondaryCoordinates();
			_summaryComponents = new List<MicroHelpControl.TextComponent>(10);
			string text = "Choose from the following options";
			// _bannerLocation is passed by ref after setupSecondaryCoordinates set it, so it must
			// be placed first. Last() then requires the text to yield at least one component.
			MicroHelpControl.componentiseText(text, _font, ref _summaryComponents, ref _bannerLocation, this._icons, MicroHelpControl.Justification.Left);
			// Puts the menu rows 1.5 line heights below the last banner component, so a banner
			// that wraps onto more lines pushes the menu down.
			_iconLocation.Y = _summaryComponents.Last()._position.Y + _font.MeasureString("Wj").Y * 1.5f;
			this._mode = Mode.ReturnToGame;
			setTextOnMode(null);
		}

		void setupSecondaryCoordinates()
		{
			var stringSize = this._font.MeasureString("Wj");

			// The banner sits 64 pixels in from the left of the background and 32 pixels down from
			// its top.
			Vector2 topLeft = new Vector2(_targetBackground.X + 64, _targetBackground.Top + 32);
			this._bannerLocation = new Vector2(topLeft.X, topLeft.Y);
			this._iconLocation = new Vector2(_bannerLocation.X, _bannerLocation.Y + stringSize.Y * 1.5f);
		}

		public MicroHelpControl MicroHelp
		{
			set
			{
				this._microhelp = value;
			}
			get
			{
				return _microhelp;
			}
		}

		public void setText(GameTime gameTime, string text)
		{
			if (_microhelp != null)
			{
				_microhelp.setText(gameTime, text);
			}
		}

		/// <summary>
		/// Records the press time in seconds on every banner component bound to that button.
		/// </summary>
		public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
		{
			foreach (MicroHelpControl.TextComponent comp in _summaryComponents)
			{
				if (comp._button == buttons)
				{
					comp._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
				}
			}
		}
		public SpriteFont Font
		{
			set
			{
				this._font = value;
				// Forwards the font to the saved-game list, so the constructor must have created
				// it first.
				this._savedGameControl.Font = value;
			}
			get
			{
				return _font;
			}
		}
	}
}
