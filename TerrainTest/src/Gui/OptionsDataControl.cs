/*
 * Provides the options panel with two volume sliders, one for sound effects and one for music,
 * read from and written to the shared SoundManager instance. ProcessGamePadState turns D-pad,
 * keyboard arrow and left thumbstick input into focus moves between the two rows and into 0.1
 * volume steps. On Back, B or Escape it saves both volumes through StorageManager and marks the
 * control finished. Draw reads the current volumes every frame, so the slider lengths follow the
 * latest values, and it animates the highlight on the focused row. Font must be set before Draw is
 * called, because Draw measures and draws text with it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using TomlinCraftEngine.Common;
using TomlinCraftEngine.Sound;

namespace TerrainTest.Gui
{
	class OptionsDataControl : IGuiControl, IDisposable
	{
		public bool IsFinished { get { return _finished; } }
		public bool Cancelled { get { return _cancelled; } }
		private bool _enabled = true;
		private bool _finished = false;
		private bool _cancelled = false;
		private Vector2 _position;
		private Vector2 _sfxVolumeLabelPosition;
		private Vector2 _musicVolumeLabelPosition;
		private Vector2 _sfxVolumePosition;
		private Vector2 _musicVolumePosition;
		private Texture2D _background;
		private Texture2D _selectionButton;
		private Texture2D _highlight;
		private Texture2D _slider;
		private Rectangle _targetBackground;
		private Rectangle _highlightRectangle;
		private SpriteFont _font;
		private MicroHelpControl _microhelp;
		private IGuiControl _cameFrom;

		/// <summary>
		/// Index of the focused row: 0 is the sound effects slider and 1 is the music slider. Input
		/// only ever moves it between these two values.
		/// </summary>
		private int focus = 0;
		/// <summary>
		/// Pad states for the current call, kept in fields so buttonJustPressed can compare them.
		/// </summary>
		private GamePadState _current;
		private GamePadState _previous;
		/// <summary>
		/// Game time of the last repeat check. Held input only becomes a step once more than 0.2
		/// seconds have passed since this time.
		/// </summary>
		private TimeSpan _lastUpdateTime = TimeSpan.Zero;
		private InputState _inputState;
		private SoundEffect _menuSelect;
		
		public OptionsDataControl(Rectangle rect, ContentManager content)
		{
			setupCoordinates(rect, content);
		}

		private void setupCoordinates(Rectangle rect, ContentManager content)
		{
			_background = content.Load<Texture2D>("textures/controls/options");
			_selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
			_highlight = content.Load<Texture2D>("textures/controls/highlight");
			_slider = content.Load<Texture2D>("textures/controls/slider");
			_targetBackground = rect;
			// A 64x32 source window inside the highlight texture, starting at x 96.
			// moveHighlightRectangle slides it downward to animate the highlight.
			_highlightRectangle = new Rectangle(96, 0, 64, 32);
			
			// Each label and its slider share a start point, and Draw shifts the slider right by
			// the label's measured width so both sit on one row. The music row sits 32 pixels
			// below the sound effects row.
			_sfxVolumeLabelPosition = new Vector2(rect.X + 16, rect.Y + 16);
			_sfxVolumePosition = new Vector2(rect.X + 16, rect.Y + 16);

			_musicVolumeLabelPosition = new Vector2(rect.X + 16, rect.Y + 48);
			_musicVolumePosition = new Vector2(rect.X + 16, rect.Y + 48);	
			_inputState = new InputState();
			_menuSelect = content.Load<SoundEffect>("sounds/menu_select");
		}

		public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
		{
			// Volumes are used as fractions from 0 to 1 to split and size the slider.
			float sfx = TomlinCraftEngine.Sound.SoundManager.Instance().SfxVolume();
			float music = TomlinCraftEngine.Sound.SoundManager.Instance().MusicVolume();

			string sfxString = "Sound FX Volume";
			Vector2 labelMeasure = _font.MeasureString(sfxString);
			Color colour = focus == 0 ? Color.Goldenrod : Color.Black;
			spriteBatch.DrawString(_font, sfxString, _sfxVolumeLabelPosition, colour);

			// The slider texture is split at the volume fraction, and the left part is drawn white
			// and the rest red. For a 100 pixel wide texture at volume 0.3, the source parts are
			// 0..30 and 30..100. Their screen trays are doubled to 60 and 140 pixels wide and
			// start right after the label.
			Rectangle progressBarOn = new Rectangle(0, 0, (int)(_slider.Width * sfx), _slider.Height);
			Rectangle progressBarOff = new Rectangle((int)(_slider.Width * sfx), 0, (int)(_slider.Width * (1.0f - sfx)), _slider.Height);

			Rectangle trayBarOn = new Rectangle((int)_sfxVolumePosition.X + (int)labelMeasure.X, (int)_sfxVolumePosition.Y, (int)(_slider.Width * sfx * 2), _slider.Height);
			Rectangle trayBarOff = new Rectangle((int)_sfxVolumePosition.X + (int)(_slider.Width * sfx * 2) + (int)labelMeasure.X, (int)_sfxVolumePosition.Y, (int)(_slider.Width * (1.0f - sfx) * 2), _slider.Height);
			
			spriteBatch.Draw(_slider, trayBarOn, progressBarOn, Color.White);
			spriteBatch.Draw(_slider, trayBarOff, progressBarOff, Color.Red);
			if(focus == 0)
			{
				// The highlight covers the label, the doubled slider width and 8 more pixels, at
				// the label's height.
				Rectangle labelRect = new Rectangle((int)_sfxVolumeLabelPosition.X, (int)_sfxVolumeLabelPosition.Y, (int)labelMeasure.X + (_slider.Width * 2) + 8, (int)labelMeasure.Y);
				spriteBatch.Draw(_highlight, labelRect, _highlightRectangle, Color.White);
				// Advances the highlight animation once per drawn frame, only for the focused row.
				moveHighlightRectangle();
			}

			string musicString = "Music Volume";
			labelMeasure = _font.MeasureString(sfxString);
			colour = focus == 1 ? Color.Goldenrod : Color.Black;
			spriteBatch.DrawString(_font, musicString, _musicVolumeLabelPosition, colour);

			Rectangle progressBarOnb = new Rectangle(0, 0, (int)(_slider.Width * music), _slider.Height);
			Rectangle progressBarOffb = new Rectangle((int)(_slider.Width * music), 0, (int)(_slider.Width * (1.0f - music)), _slider.Height);

			Rectangle trayBarOnb = new Rectangle((int)_musicVolumePosition.X + (int)labelMeasure.X, (int)_musicVolumePosition.Y, (int)(_slider.Width * music * 2), _slider.Height);
			Rectangle trayBarOffb = new Rectangle((int)_musicVolumePosition.X + (int)(_slider.Width * music * 2) + (int)labelMeasure.X, (int)_musicVolumePosition.Y, (int)(_slider.Width * (1.0f - music) * 2), _slider.Height);
			
			spriteBatch.Draw(_slider, trayBarOnb, progressBarOnb, Color.White);
			spriteBatch.Draw(_slider, trayBarOffb, progressBarOffb, Color.Red);
			if(focus == 1)
			{
				Rectangle labelRect = new Rectangle((int)_musicVolumeLabelPosition.X, (int)_musicVolumeLabelPosition.Y, (int)labelMeasure.X + (_slider.Width * 2) + 8, (int)labelMeasure.Y);
				spriteBatch.Draw(_highlight, labelRect, _highlightRectangle, Color.White);
				moveHighlightRectangle();
			}

		}



		/// <summary>
		/// Scrolls the highlight source window down one pixel per call and wraps it to the top once
		/// its bottom reaches the texture height. With the 32 pixel window and a 64 pixel texture,
		/// Y cycles through 0 to 31 and then returns to 0.
		/// </summary>
		private void moveHighlightRectangle()
		{
			_highlightRectangle.Y += 1;
			if(_highlightRectangle.Bottom >= _highlight.Height)
			{
				_highlightRectangle.Y = 0;
			}
		}


		#region IGuiControl Members

		public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
		{
			PlayerIndex p;
			_inputState.Update(gameTime);

			IGuiControl newState = this;
			_current = current;
			_previous = previous;
			
			// Releasing a D-pad direction counts as one step straight away, without waiting for
			// the repeat timer.
			bool left = buttonJustPressed(Buttons.DPadLeft);
			bool right = buttonJustPressed(Buttons.DPadRight);
			bool up = buttonJustPressed(Buttons.DPadUp);
			bool down = buttonJustPressed(Buttons.DPadDown);
			
			// Held input repeats. Once more than 0.2 seconds have passed, the first held direction
			// found in this order adds one step: D-pad or arrow key for each direction, then the
			// left thumbstick past 0.5 either way. The timer resets whether or not anything was
			// held, so a held direction gives at most about five steps per second.
			TimeSpan timeSinceLastUpdate = gameTime.TotalGameTime - _lastUpdateTime;
			
			if(timeSinceLastUpdate.TotalSeconds > 0.2)
			{
				if(current.IsButtonDown(Buttons.DPadLeft) || _inputState.IsKeyDown(Keys.Left, null, out p))
				{
					left = true;
				}
				else if(current.IsButtonDown(Buttons.DPadRight) || _inputState.IsKeyDown(Keys.Right, null, out p))
				{
					right = true;
				}
				else if(current.IsButtonDown(Buttons.DPadUp) || _inputState.IsKeyDown(Keys.Up, null, out p))
				{
					up = true;
				}
				else if(current.IsButtonDown(Buttons.DPadDown) || _inputState.IsKeyDown(Keys.Down, null, out p))
				{
					down = true;
				}
				else if(current.ThumbSticks.Left.X > 0.5)
				{
					right = true;
				}
				else if(current.ThumbSticks.Left.X < -0.5)
				{
					left = true;
				}
				else if(current.ThumbSticks.Left.Y > 0.5)
				{
					up = true;
				}
				else if(current.ThumbSticks.Left.Y < -0.5)
				{
					down = true;
				}
				_lastUpdateTime = gameTime.TotalGameTime;
			}
			
			// Up and down only move focus between rows 0 and 1, so pressing past either end does
			// nothing.
			if(down)
			{
				if(focus == 0)
				{
					focus = 1;
				}
			}
			if(up)
			{
				if(focus == 1)
				{
					focus = 0;
				}
			}
			
			// Left lowers the focused volume by 0.1, clamps it at 0, and plays the select sound at
			// the sound effects volume as feedback. For example, 0.05 becomes -0.05 and is stored
			// as 0.
			if(left)
			{
				switch(focus)
				{
					case 0:
					{
						float value = SoundManager.Instance().SfxVolume();
						value -= 0.1f;
						if(value < 0)
						{
							value = 0;
						}
						SoundManager.Instance().SfxVolume(value);
						_menuSelect.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);

					}
						break;
					case 1:
					{
						float value = SoundManager.Instance().MusicVolume();
						value -= 0.1f;
						if(value < 0)
						{
							value = 0;
						}
						SoundManager.Instance().MusicVolume(value);
						_menuSelect.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
						
					}
						break;
				}
			}
			
			// Right mirrors left but clamps at 1. For example, 0.95 becomes 1.05 and is stored as
			// 1.
			if(right)
			{
				switch(focus)
				{
					case 0:
					{
						float value = SoundManager.Instance().SfxVolume();
						value += 0.1f;
						if(value > 1)
						{
							value = 1;
						}
						SoundManager.Instance().SfxVolume(value);
						_menuSelect.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);

					}
						break;
					case 1:
					{
						float value = SoundManager.Instance().MusicVolume();
						value += 0.1f;
						if(value > 1)
						{
							value = 1;
						}
						SoundManager.Instance().MusicVolume(value);
						_menuSelect.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
						
					}
						break;
				}
			}
			
			
			// Back, B or Escape saves both current volumes with music playback on and marks the
			// control finished. The method still returns this control, so callers must check
			// IsFinished to notice the close.
			if(buttonJustPressed(Buttons.Back) || buttonJustPressed(Buttons.B) || _inputState.IsKeyPressed(Keys.Escape, null, out p))
			{
				StorageManager.Instance().persistOptions(new OptionsData { MusicVolume = SoundManager.Instance().MusicVolume(),
				SfxVolume = SoundManager.Instance().SfxVolume(), PlayMusic = true });
				_finished = true;
			}

			return newState;
		}

		/// <summary>
		/// Detects a release: true only when the button is up in this call's state and was down in
		/// the previous one. Each press therefore counts once, when the button is let go.
		/// </summary>
		private bool buttonJustPressed(Buttons buttons)
		{
			if(_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
			{
				return true;
			}
			else
				return false;
		}

		public bool IsEnabled ()
		{
			return true;
		}

		public void Enable (bool newValue)
		{
			_enabled = newValue;
		}

		public void ProcessClick (GameTime gameTime, Vector2 position)
		{
		}

		public Vector2 Position {
			get {
				return _position;
			}
			set {
				_position = value;
			}
		}

		public void Dispose ()
		{
			_background = null;
		}

		public bool IsActive ()
		{
			return false;
		}

		public void Activate (IGuiControl cameFrom)
		{
			_cameFrom = cameFrom;
		}

		public MicroHelpControl MicroHelp {
			get {
				return _microhelp;
			}
			set {
				_microhelp = value;
			}
		}

		/// <summary>
		/// Forwards to the micro-help control, which must already have been assigned through
		/// MicroHelp.
		/// </summary>
		public void setText (GameTime gameTime, string text)
		{
			_microhelp.setText (gameTime, text);
		}

		public void BeNotifiedButtonJustPressed (Buttons buttons, GameTime gameTime)
		{
		}
		#endregion

		/// <summary>
		/// The parameterless Activate clears the finished and cancelled flags, so the panel can be
		/// shown again after it was closed.
		/// </summary>
		public void Activate ()
		{
			_finished = false;
			_cancelled = false;
		}

		public Microsoft.Xna.Framework.Graphics.SpriteFont Font {
			get {
				return _font;
			}
			set {
				_font = value;
			}
		}

	}
}
