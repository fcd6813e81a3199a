/*
 * Builds a filtered, laid-out copy of a menu definition, then runs it frame by frame: Update reads
 * gamepad and keyboard to move or confirm the selection, and Draw renders the prompt, options,
 * extra pictures and help panel. The constructor decides which options appear and measures them to
 * stack the list upward from the bottom of the title-safe area. It also creates one twinkle
 * emitter per option, at the same index as the option list. The availability rules (signed-in
 * profile, trial mode, saved game) are checked the same way in setMicrohelpText, Update and Draw.
 * A caller polls IsFinished after Update and then reads Flow for the chosen step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using SentinelSettings;
using Gui;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using TomlinCraftEngine.Sound;
using Microsoft.Xna.Framework.GamerServices;
using StackRen;
using MultiTerrain.Log;

namespace TerrainTest.Gui
{
    class MenuRenderHelper : IDisposable
    {
		private IGuiSequence _sequence;
        private GraphicsDevice _device;
        private SpriteFont _font;
        private SpriteFont _bigTextFont;
        private Texture2D _selectedHighlight;
        private Texture2D _menuBackground;
        /// <summary>
        /// Full viewport size; Draw scales extra-graphic locations against it.
        /// </summary>
        private Rectangle _rectangle;
        private Rectangle _boundingBox;
        /// <summary>
        /// Top-left of the whole menu block, prompt included, once the constructor has stacked
        /// every row upward.
        /// </summary>
        private Vector2 _menuPosition;
        private Vector2 _bigTextPosition;
        /// <summary>
        /// Index into _settings.Option, the filtered list, not into the caller's original list.
        /// </summary>
        int _currentSelection;
		/// <summary>
		/// Previous frame's input, compared in buttonJustPressed and keyJustPressed to detect a
		/// release.
		/// </summary>
		GamePadState _previousState;
		KeyboardState _previousKeyState;
		/// <summary>
		/// Start of the last navigation window; selection moves happen at most once per 0.2
		/// seconds.
		/// </summary>
		TimeSpan _lastUpdateTime;
        MenuSettings _settings;
        private Color _selectedColour = Color.Gold;
        private Color _disabledColour = Color.Gray;
        private Color _unselectedColour = Color.Goldenrod;
        private Color _promptColour = Color.WhiteSmoke;
        private PlayerIndex _player;
        /// <summary>
        /// Set by a valid confirm or by B/Escape; nothing in this class clears it again.
        /// </summary>
        bool _finished;
        MicroHelpControl _microHelp;
        List<Texture2D> _extraGraphicTexture;
        /// <summary>
        /// One emitter per displayed option, at the same index as _settings.Option.
        /// </summary>
        List<ParticleEmitter> _particleEmitter;
        GuiSequencer _sequencer;

        public int CurrentSelection
        {
            get
            {
                return _currentSelection;
            }
        }

        public bool IsFinished
        {
            get
            {
                return _finished;
            }
        }

        private SoundEffect _menuHighlight;
        private SoundEffect _menuSelect;
        private SoundEffect _menuError;

        public MenuRenderHelper(IGuiSequence sequence, GraphicsDevice graphics, ContentManager content, MenuSettings settings, SpriteFont mainfont, SpriteFont bigtextfont, PlayerIndex player)
        {
            _player = player;
			_sequence = sequence;
			_device = graphics;
            _rectangle = new Rectangle(0, 0, _device.Viewport.Width, _device.Viewport.Height);
            _boundingBox = new Rectangle(0, 0, 0, 0);
            _particleEmitter = new List<ParticleEmitter>(settings.Option.Count);
            _selectedHighlight = content.Load<Texture2D>("textures/menuhighlight");
            _menuHighlight = content.Load<SoundEffect>("sounds/menu_highlight");
            _menuSelect = content.Load<SoundEffect>("sounds/menu_select");
            _menuError = content.Load<SoundEffect>("sounds/UI_Misc20");

			_menuBackground = content.Load<Texture2D>("textures/menubackground");
			// A fresh MenuSettings receives only the prompt, shape, filtered options and extra
			// graphics. Options are copied into new objects, so gamertag substitution leaves the
			// caller's entries untouched, while the ExtraGraphic list is shared by reference.
			_settings = new MenuSettings();
			_settings.Prompt = settings.Prompt;
			_settings.Shape = settings.Shape;
			_font = mainfont;
            _bigTextFont = bigtextfont;
			_currentSelection = 0;

			int maxWidth = 0;

			_sequencer = _sequence.Sequencer();
			_settings.Option = new List<MenuSettings.MenuOption>(settings.Option.Count);

			// Read once here, so gamertag text and sign-in based visibility are fixed at
			// construction, whereas the disabled checks elsewhere query the sequencer each time.
			SignedInGamer sig = _sequencer.getSignedInGamer();
			settings.Option.ForEach(mo =>
				{
					MenuSettings.MenuOption nuSetting = new MenuSettings.MenuOption()
					{
						Text = mo.Text,														
						Flow = mo.Flow,														
						DisplayIfTrialMode = mo.DisplayIfTrialMode,							
                        BigText = mo.BigText,												
                        DisableIfNotSignedIn = mo.DisableIfNotSignedIn,						
                        DisplayIfSignedInSaveGame = mo.DisplayIfSignedInSaveGame,			
                        RespondToB = mo.RespondToB,											
						DisableIfTrialMode = mo.DisableIfTrialMode,							
						DisableIfNotIfSignedInSaveGame = mo.DisableIfNotIfSignedInSaveGame,	
						DisplayTrueGlobalVariable = mo.DisplayTrueGlobalVariable,				
						DisplayNotTrueGlobalVariable = mo.DisplayNotTrueGlobalVariable,		
						HighlightMenuExtraGraphic = mo.HighlightMenuExtraGraphic,			
					};

					// Options flagged DisplayIfTrialMode start hidden and are shown only in trial
					// mode; every other option starts visible. The later checks can then hide it,
					// or for DisplayIfSignedInSaveGame replace the result with whether a profile
					// is signed in.
					bool add = !mo.DisplayIfTrialMode;
					if (!add && mo.DisplayIfTrialMode && Guide.IsTrialMode)
						add = true;
					if (mo.DisplayIfSignedInSaveGame)
						add = sig != null;

					if (add && mo.DisplayIfNotSignedIn)
						add = sig == null;

					// Global flags come from StorageManager: the option needs a true flag here, or
					// a false one below, and an empty name skips that test.
					if (add && !string.IsNullOrEmpty(mo.DisplayTrueGlobalVariable))
						add = StorageManager.Instance().globalVariable(mo.DisplayTrueGlobalVariable);

					if (add && !string.IsNullOrEmpty(mo.DisplayNotTrueGlobalVariable))
						add = !StorageManager.Instance().globalVariable(mo.DisplayNotTrueGlobalVariable);

					if (add)
					{
						// Only the displayed copy's text gets the gamertag or the not-signed-in
						// wording.
						if (mo.Text.Contains("%gamertag%"))
						{
							if (sig == null)
							{
								nuSetting.Text = mo.Text.Replace("%gamertag%", "not signed in");
							}
							else
							{
								nuSetting.Text = mo.Text.Replace("%gamertag%", sig.Gamertag);
							}
						}
						_settings.Option.Add(nuSetting);
					}
				});

        	_settings.ExtraGraphic = settings.ExtraGraphic;
            _extraGraphicTexture = new List<Texture2D>(_settings.ExtraGraphic.Count);
            _settings.ExtraGraphic.ForEach(meg => { _extraGraphicTexture.Add(content.Load<Texture2D>(meg.Texture)); });

			// Start at the title-safe bottom-left, inset by 32 pixels, and subtract each row's
			// height so the list grows upward. Example: bottom 680, three 30-pixel options and a
			// 30-pixel prompt give a final Y of 648 - 120 = 528.
			_menuPosition = new Vector2(_device.Viewport.TitleSafeArea.Left + 32, _device.Viewport.TitleSafeArea.Bottom - 32);

			for (int l = 0; l != _settings.Option.Count; ++l)
            {
                Vector2 size = _font.MeasureString(_settings.Option[l].Text);
                _menuPosition.Y -= size.Y;
                if (size.X > maxWidth)
                    maxWidth = (int)size.X;
                // Each emitter gets the row's measured rectangle at the current upward position;
                // Draw later moves the selected one onto its row.
                var particleBounds = new Rectangle((int)_menuPosition.X, (int)_menuPosition.Y, (int)size.X, (int)size.Y);
                _particleEmitter.Add(new ParticleEmitter("particleemitters/twinkle_particles", _menuPosition, Vector2.Zero, particleBounds));
            }

            // The prompt is drawn above the options, so it also takes height from the top and
            // counts toward the widest line.
            if (!string.IsNullOrEmpty(_settings.Prompt))
            {
                Vector2 size = _font.MeasureString(_settings.Prompt);
                _menuPosition.Y -= size.Y;
                if (size.X > maxWidth)
                    maxWidth = (int)size.X;
            }

            _bigTextPosition = new Vector2(maxWidth + 32, _device.Viewport.TitleSafeArea.Top);
            
            // The help panel sits right of the widest line and spans the title-safe height before
            // autoResizeRectangle adjusts it. setMicrohelpText indexes the current option, so at
            // least one option must survive filtering.
            _microHelp = new MicroHelpControl(graphics, content, new Rectangle(maxWidth, _device.Viewport.TitleSafeArea.Top, _device.Viewport.TitleSafeArea.Right - maxWidth, _device.Viewport.TitleSafeArea.Height), null);
            _microHelp.Font = bigtextfont;
            setMicrohelpText();
            _microHelp.autoResizeRectangle();

		    // A default state has every button up, so the first Update cannot register a release.
		    _previousState = new GamePadState();	
			// Background box: 32 pixels left of and 16 above the menu block, maxWidth plus 112
			// wide, ending 16 pixels past the title-safe bottom.
			_boundingBox = new Rectangle((int)_menuPosition.X - 32, (int)_menuPosition.Y - 16, maxWidth + 48 + 64, _device.Viewport.TitleSafeArea.Bottom - (int)_menuPosition.Y + 32);
		}

		/// <summary>
		/// True on the frame a button is released after being held, so confirm and back act on
		/// release, once per press.
		/// </summary>
		bool buttonJustPressed(GamePadState gps, Buttons buttons)
		{
			return gps.IsButtonUp(buttons) && _previousState.IsButtonDown(buttons);
		}

		/// <summary>
		/// Moves by p rows without wrapping; a move past either end is ignored, with no sound and
		/// no help change.
		/// </summary>
		void checkAndMoveSelectedLine(int p)
		{
            int nextLine = _currentSelection + p;
            if (nextLine < 0 || nextLine >= _settings.Option.Count)
                return;

		    _menuHighlight.Play(SoundManager.Instance().SfxVolume(), 0, 0);
            _currentSelection = nextLine;
            setMicrohelpText();
		}

        /// <summary>
        /// Shows the option's BigText, then replaces it with the first unmet requirement, in the
        /// same order Update and Draw use: signed-in profile, trial mode, saved game.
        /// </summary>
        void setMicrohelpText()
        {
            _microHelp.setText (null, _settings.Option[_currentSelection].BigText);

            if (_settings.Option[_currentSelection].DisableIfNotSignedIn && _sequencer.getSignedInGamer() == null)
                _microHelp.setText(null, "This selection requires a signed in profile");
            else if (_settings.Option[_currentSelection].DisableIfTrialMode && Guide.IsTrialMode)
                _microHelp.setText(null, "This option is not available in trial mode");
            else if (_settings.Option[_currentSelection].DisableIfNotIfSignedInSaveGame && StorageManager.Instance().latestSignedInPlayerGame() == null)
                _microHelp.setText(null, "There are no saved games available");

            _microHelp.autoResizeRectangle();
        }
		
		public void Update(GameTime gameTime)
		{
			GamePadState gps = GamePad.GetState(_player);
			KeyboardState kbs = Keyboard.GetState();

            TimeSpan playerTime = gameTime.TotalGameTime;
            TimeSpan timeDiff = playerTime - _lastUpdateTime;

            // Navigation is sampled at most every 0.2 seconds. The timestamp resets whenever the
            // window opens, even without input, so a held direction repeats about five times a
            // second. The D-pad and arrow keys take precedence over the thumbstick, which needs
            // more than half deflection.
            if (timeDiff.TotalSeconds > 0.2)
			{
				if (gps.IsButtonDown(Buttons.DPadUp) || kbs.IsKeyDown(Keys.Up))
				{
					checkAndMoveSelectedLine(-1);
				}
				else if (gps.IsButtonDown(Buttons.DPadDown) || kbs.IsKeyDown(Keys.Down))
				{
					checkAndMoveSelectedLine(1);
				} else
				if (gps.ThumbSticks.Left.Y > 0.5f)
				{
					checkAndMoveSelectedLine(-1);
				}
				else if (gps.ThumbSticks.Left.Y < -0.5f)
				{
					checkAndMoveSelectedLine(1);
				}

				_lastUpdateTime = gameTime.TotalGameTime;
			}
            // Confirm sets _finished, then undoes it if the selected option is disabled and plays
            // the error sound instead.
            if (buttonJustPressed(gps, Buttons.A) || keyJustPressed(kbs, Keys.Enter))
            {
                _finished = true;

                if (_settings.Option[_currentSelection].DisableIfNotSignedIn && _sequencer.getSignedInGamer() == null)
                    _finished = false;
                else if (_settings.Option[_currentSelection].DisableIfTrialMode && Guide.IsTrialMode)
                    _finished = false;
                else if (_settings.Option[_currentSelection].DisableIfNotIfSignedInSaveGame && StorageManager.Instance().latestSignedInPlayerGame() == null)
                    _finished = false;

                if (!_finished)
                {
                    _menuError.Play (SoundManager.Instance().SfxVolume (), 0, 0);
                }
            }

		    // Back picks the first option marked RespondToB and finishes on it; with none marked,
		    // the press does nothing.
		    if (buttonJustPressed(gps, Buttons.B) || keyJustPressed(kbs, Keys.Escape))
		    {
				for (int n = 0; n != _settings.Option.Count; ++n)
				{
					if (_settings.Option[n].RespondToB)
					{
						_finished = true;
						_currentSelection = n;
						break;
					}
				}
            }

			// Stored after every check so that the next frame's release tests compare against this
			// frame.
			_previousState = gps;
			_previousKeyState = kbs;

            // The select sound plays on every Update that ends with _finished set.
            if (_finished)
                _menuSelect.Play (SoundManager.Instance().SfxVolume (), 0, 0);
            _particleEmitter.ForEach(pe => pe.Update(gameTime));
		}

		bool keyJustPressed(KeyboardState keyState, Keys keys)
		{
			return keyState.IsKeyUp (keys) && _previousKeyState.IsKeyDown(keys);
		}

		/// <summary>
		/// Only the help control is disposed; the other references are just dropped.
		/// </summary>
		public void Dispose()
		{
            _font = null;
            _device = null;
            _selectedHighlight = null;
            _bigTextFont = null;
            _microHelp.Dispose();
		}

		internal void Draw(GameTime gameTime, SpriteBatch spriteBatch)
		{
			// Drawing starts at the block's top: the background, then the prompt, then options
			// downward, mirroring the upward stacking done in the constructor.
			Vector2 position = _menuPosition;

            spriteBatch.Draw(_menuBackground, _boundingBox, Color.White);
			if (!string.IsNullOrEmpty(_settings.Prompt))
			{
				spriteBatch.DrawString(_font, _settings.Prompt, position, _promptColour);

				Vector2 size = _font.MeasureString(_settings.Prompt);
				position.Y+= size.Y;
			}
			
            int highlightedGraphic = -1;
			for (int n = 0; n != _settings.Option.Count; ++n)
			{
				Vector2 size = _font.MeasureString(_settings.Option[n].Text);

                // Shape sets each row's X; any other shape keeps the previous row's X, starting
                // from the menu block's left edge. For DisplayCircle with four options, row 0 sits
                // at 0 and row 2 at 150·sin(π/2) = 150.
                switch (_settings.Shape)
                {
                    case MenuSettings.DisplayShape.RightAligned:
                        position.X = _device.Viewport.TitleSafeArea.Right - size.X;
                        break;
                    case MenuSettings.DisplayShape.CentreAligned:
                        position.X = _device.Viewport.TitleSafeArea.Center.X - size.X * 0.5f;
                        break;
                    case MenuSettings.DisplayShape.Curved:
                        position.X = 150 * (float)Math.Sin (MathHelper.Lerp(0, (float)Math.PI, ((float)n)/_settings.Option.Count));
                        break;
                }

				// A row is greyed out when any requirement fails; the same test blocks confirming
				// it in Update.
				bool disabled = _settings.Option[n].DisableIfNotSignedIn && _sequencer.getSignedInGamer() == null || 
						        _settings.Option[n].DisableIfTrialMode && Guide.IsTrialMode ||
						       (_settings.Option[n].DisableIfNotIfSignedInSaveGame && StorageManager.Instance().latestSignedInPlayerGame() == null);

				if (_currentSelection == n)
				{
					Color highlightColor = disabled ? Color.DarkGray : Color.White;
					Color selectedColor = disabled ? _disabledColour : _selectedColour;


					// The highlight bar is 32 pixels wider than the text, and the text is shifted
					// 32 pixels right to sit inside it.
					spriteBatch.Draw(_selectedHighlight, new Rectangle((int)position.X, (int)position.Y, (int)(size.X+32), (int)size.Y), highlightColor);

					spriteBatch.DrawString(_font, _settings.Option[n].Text, new Vector2(position.X+32, position.Y), selectedColor);

                    // Remembers which extra graphic the selected option highlights, for the loop
                    // below.
                    highlightedGraphic = _settings.Option[n].HighlightMenuExtraGraphic;

                    // Only the selected row's emitter is moved there and drawn; Update still
                    // advances all of them.
                    _particleEmitter[n].ActorPosition = position;
                    _particleEmitter[n].Draw(spriteBatch, gameTime);
				}
				else
				{
					Color unselectedColour = disabled ? _disabledColour : _unselectedColour;

					spriteBatch.DrawString(_font, _settings.Option[n].Text, position, unselectedColour);
				}

				position.Y += size.Y;
			}
            // any extra graphics
            for (int n = 0; n != _settings.ExtraGraphic.Count; ++n)
            {
                bool canDraw = true;
				if (canDraw && !string.IsNullOrEmpty(_settings.ExtraGraphic[n].DisplayTrueGlobalVariable))
					canDraw = StorageManager.Instance().globalVariable(_settings.ExtraGraphic[n].DisplayTrueGlobalVariable);

				if (canDraw && !string.IsNullOrEmpty(_settings.ExtraGraphic[n].DisplayNotTrueGlobalVariable))
					canDraw = !StorageManager.Instance().globalVariable(_settings.ExtraGraphic[n].DisplayNotTrueGlobalVariable);

                if (canDraw)
                {
                    // Location is in units of 1/1024 of the viewport, and the texture is centred
                    // on it. Example: a 1280-wide viewport, Location.X 512 and a 200-wide texture
                    // give a left edge of -100 + 640 = 540.
                    Rectangle target = new Rectangle((int)((-_extraGraphicTexture[n].Width) / 2 + (_rectangle.Width * _settings.ExtraGraphic[n].Location.X) / 1024.0f),
                                                     (int)((-_extraGraphicTexture[n].Height) / 2 + (_rectangle.Height * _settings.ExtraGraphic[n].Location.Y) / 1024.0f),
                                                     _extraGraphicTexture[n].Width,
                                                     _extraGraphicTexture[n].Height);
                    
                    Color nuColour = new Color(85, 45, 08);
                    // The highlighted graphic turns red and gets its label centred under it with a
                    // one-pixel black shadow. It then pulses: Inflate grows each side by sin(time)
                    // times an eighth of its size, so a 200-wide picture ranges from 150 to 250
                    // wide. The label uses the rectangle before inflation.
                    if (highlightedGraphic == n)
                    {
                        float sin = (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds);
					    nuColour = Color.Red;
                        if (nuColour.A < 64)
                            nuColour.A = 64;
                        Vector2 size = _font.MeasureString(_settings.ExtraGraphic[n].Label);
                        spriteBatch.DrawString(_font,
                            _settings.ExtraGraphic[n].Label, 
                            new Vector2(1 + target.Center.X - size.X / 2, 1+target.Bottom), Color.Black);
                        spriteBatch.DrawString(_font,
                            _settings.ExtraGraphic[n].Label, 
                            new Vector2(target.Center.X - size.X / 2, target.Bottom), Color.WhiteSmoke);

                        target.Inflate((int)(sin * target.Width / 8), (int)(sin * target.Height / 8));
                    }
					spriteBatch.Draw(_extraGraphicTexture[n], target, nuColour);
                }

            }

            // The help panel is drawn last so it appears over the menu.
            _microHelp.Draw(gameTime, spriteBatch);
		}

		/// <summary>
		/// Flow step of the current option; meaningful once IsFinished is true.
		/// </summary>
		public MenuSettings.FlowControl Flow()
		{
			return _settings.Option[_currentSelection].Flow;
		}
	}
}
