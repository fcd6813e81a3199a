using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using SentinelSettings;
using Gui;
using System.Reflection;

namespace TerrainTest.Gui
{
	public class StartButtonSequence : IGuiSequence, IDisposable
	{
		public PlayerIndex Player {
			get {
				return _player;
			}
		}

		private SequenceSettings _settings;
		private MenuSettings _menuSettings;
		private Texture2D _background;
		private bool _hasStarted = false;
		private bool _finished = false;
		private PlayerIndex _player;
		private GraphicsDevice _device;
		private Rectangle _rectangle;
		private GuiSequencer _sequencer;
		private SpriteFont _font;
		private SpriteFont _controlFont;
		private string _startButtonString;
		private Vector2 _startButtonStringPosition;
		private Vector2 _copyrightPosition;
		private Vector2 _versionPosition;
		/// <summary>
		/// Alpha of the prompt colour and the amount it changes on each Update, bouncing between 64
		/// and 255.
		/// </summary>
		private int _alpha = 255;
		private int _incAlpha = 1;
		private Color _currentColour;
		private SoundEffect _startPressed;
		private string _versionInfo;
		private string _copyrightInfo;
		/// <summary>
		/// Last seen state of each of the four pads, indexed by PlayerIndex value.
		/// </summary>
		private GamePadState[] _previousState;
		private KeyboardState _previousKeyState;
		
		public StartButtonSequence ()
		{
		}

		public void startSequence (GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted = true;
			_finished = false;
			_sequencer = sequencer;
			_settings = content.Load<SequenceSettings> ("sequence/StartButtonSequence");
			_background = content.Load<Texture2D> (_settings.BackgroundTexture);
			_menuSettings = content.Load<MenuSettings> (_settings.MenuSettings);
			_startPressed = content.Load<SoundEffect> ("sounds/UI_Misc20");
			_device = graphics;
			_rectangle = new Rectangle (0, 0, _device.Viewport.Width, _device.Viewport.Height);
			_font = content.Load<SpriteFont> (_settings.LargeFont);
			_controlFont = content.Load<SpriteFont> (_settings.ControlFont);
			_startButtonString = _menuSettings.Option [0].Text;
			_startButtonStringPosition = _font.MeasureString (_startButtonString);
			// Turns the measured text size into a top-left point that centres the prompt in the
			// title safe area.
			_startButtonStringPosition.X = _device.Viewport.TitleSafeArea.Center.X - (_startButtonStringPosition.X / 2);
			_startButtonStringPosition.Y = _device.Viewport.TitleSafeArea.Center.Y - (_startButtonStringPosition.Y / 2);
			setCurrentColor ();
			_previousState = new GamePadState[4];
			setupCopyrightCoordinates (graphics);
		}
		
		private void setupCopyrightCoordinates(GraphicsDevice graphics)
		{
			var attributes = Assembly.GetCallingAssembly().GetCustomAttributes(true);
			_versionInfo = Assembly.GetCallingAssembly().GetName().Name + " " +  Assembly.GetCallingAssembly().GetName().Version;
			foreach(var attribute in attributes)
			{
				if(attribute is AssemblyCopyrightAttribute)
				{
					_copyrightInfo = (attribute as AssemblyCopyrightAttribute).Copyright;	
				}
				
				if(attribute is AssemblyTitleAttribute)
				{
					_versionInfo = (attribute as AssemblyTitleAttribute).Title + " " +  Assembly.GetCallingAssembly().GetName().Version;
				}
			}
		
			{
				Vector2 measure = _controlFont.MeasureString(_versionInfo);
				_versionPosition = new Vector2 (graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Bottom - measure.Y);
	
				measure = _controlFont.MeasureString (_copyrightInfo);
				_copyrightPosition = new Vector2 (graphics.Viewport.TitleSafeArea.Right - measure.X, graphics.Viewport.TitleSafeArea.Bottom - measure.Y);
			}
		}
		
		/// <summary>
		/// The colour uses the alpha from before the step, and the direction reverses at the ends.
		/// From 255, alpha falls by one per call to 64 and then climbs back, so one full pulse
		/// takes 382 calls.
		/// </summary>
		private void setCurrentColor ()
		{
			_currentColour = new Color (255, 215, 0, _alpha);
			if (_alpha == 255) {
				_incAlpha = -1;
			} else if (_alpha == 64) {
				_incAlpha = 1;
			}
			_alpha += _incAlpha;
		}

		#region ScreenSequence implementation

		public void Draw (GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw (_background, _rectangle, Color.White);

			spriteBatch.DrawString (_font, _startButtonString, _startButtonStringPosition, _currentColour);
			spriteBatch.DrawString (_controlFont, _versionInfo, _versionPosition, Color.White);
			spriteBatch.DrawString (_controlFont, _copyrightInfo, _copyrightPosition, Color.White);
		}

		/// <summary>
		/// Renders the screen into the given target, cleared to black, with its own Begin and End,
		/// then switches back to the back buffer. The caller must not have already begun this
		/// batch.
		/// </summary>
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
		{
			spriteBatch.GraphicsDevice.SetRenderTarget(rt);
			spriteBatch.GraphicsDevice.Clear(Color.Black);
			spriteBatch.Begin();
			this.Draw (gameTime, spriteBatch);
			spriteBatch.End();
			spriteBatch.GraphicsDevice.SetRenderTarget(null);
		}

		public bool Update (GameTime gameTime)
		{
			KeyboardState keyState = Keyboard.GetState();
			// A pad counts only when A or Start is released. The loop stops at the first such pad,
			// so pads after it keep their older stored state for that frame.
			for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four; i++) {
				GamePadState state = GamePad.GetState (i);
				if ((state.IsButtonUp (Buttons.A) && _previousState [(int)(i)].IsButtonDown (Buttons.A))
					|| (state.IsButtonUp (Buttons.Start) && _previousState [(int)(i)].IsButtonDown (Buttons.Start))) {
					_player = i;
					_finished = true;
					_sequencer.Player (_player);
					MultiTerrain.Log.StorageManager.Instance().Player = _player;
					break;
				} else {
					_previousState [(int)(i)] = state;
				}
			}

			if(!_finished)
			{
				// Space or Enter is checked only when no pad finished the sequence, and either key
				// selects player one.
				if((keyState.IsKeyUp(Keys.Space) && _previousKeyState.IsKeyDown(Keys.Space))
				  || (keyState.IsKeyUp(Keys.Enter) && _previousKeyState.IsKeyDown(Keys.Enter)))
				{
					_player = 0;
					_finished = true;
					_sequencer.Player(_player);
					MultiTerrain.Log.StorageManager.Instance().Player = _player;
				}
			}

			// Stored on every call so the next Update can detect key releases.
			_previousKeyState = keyState;
			setCurrentColor ();
			return false;
		}

		public bool HasStarted ()
		{
			return _hasStarted;

		}

		public void Dispose ()
		{
			_background = null;
			_device = null;
		}

		public bool HasFinished ()
		{
			return _finished;
		}

		/// <summary>
		/// Each call builds a new main menu sequence.
		/// </summary>
		public IGuiSequence Next ()
		{
			return new MainMenuSequence();
		}

		public GuiSequencer Sequencer ()
		{
			return _sequencer;
		}

		public bool WantsFullControlRendering ()
		{
			return false;
		}
		#endregion
	}
}
