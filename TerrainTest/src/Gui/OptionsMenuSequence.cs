/*
 * Options screen: it loads a full-screen background and an options panel centered in the
 * title-safe area. Each Update passes the gamepad state to OptionsDataControl, and the screen
 * returns to the main menu once the control finishes or is cancelled. startSequence must run
 * first, because it creates _control and stores _sequencer, which Update needs for the player
 * index.
 */
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using SentinelSettings;

namespace TerrainTest.Gui
{

	// Queues up the options menu
	public class OptionsMenuSequence : IGuiSequence
    {

  		public OptionsMenuSequence()
		{
		} 

		public void startSequence( GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted		= true;
			_finished		= false;
			_sequencer		= sequencer;

			// load the settings and go
			_settings				= content.Load<SequenceSettings>( "sequence/OptionsSequence" );

			_background				= content.Load<Texture2D>( _settings.BackgroundTexture );
			
			_rectangle				= new Rectangle( 0, 0, graphics.Viewport.Width, graphics.Viewport.Height );

			_controlBackground		= content.Load<Texture2D>( "textures/controls/options" );
			// Centers a rectangle the size of the panel texture in the title-safe area: with a
			// center of (640,360) and an 800x500 texture it becomes (240,110,800,500).
			_safeRectangle			= new Rectangle( graphics.Viewport.TitleSafeArea.Center.X - _controlBackground.Width / 2, graphics.Viewport.TitleSafeArea.Center.Y - _controlBackground.Height / 2, _controlBackground.Width, _controlBackground.Height );

			// compute this.
			_backgroundRectangle			= _safeRectangle;
			// Grows the frame by 64 pixels on each side, so the example becomes (176,46,928,628)
			// and the panel texture is drawn larger than the control area.
			_backgroundRectangle.Inflate( 64, 64 );

			// select font: below 1920 wide use small font
			SpriteFont subfont;
			// Below 1920 pixels wide the smaller font is used for the control text.
			if ( graphics.Viewport.Width < 1920 )
			{
				subfont	= content.Load<SpriteFont>( _settings.SmallFont );
			}
			else
			{
				subfont = content.Load<SpriteFont>( _settings.ControlFont );
			}

			// create control.
			_control		= new OptionsDataControl( _safeRectangle, content );
			_control.Font	= subfont;
			Dictionary<string, Texture2D> icons		= new Dictionary<string,Texture2D>( 20 );
			MicroHelpControl.addIconsToDictionary( content, icons, null );

			// that should be it.
			_control.Activate();
		}

		public void Draw( GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw( _background, _rectangle, Color.White );
			// The order matters: screen background first, then the stretched panel, then the
			// control on top.
			spriteBatch.Draw( _controlBackground, _backgroundRectangle, Color.White );
			_control.Draw( gameTime, spriteBatch );
		}

		/// <summary>
		/// Ignores target and draws exactly as the two-argument overload does.
		/// </summary>
		public void Draw( GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D target)
		{
			Draw( gameTime, spriteBatch );
		}

		/// <summary>
		/// Processes gamepad input.
		/// </summary>
		/// <returns>Always false.</returns>
		public bool Update( GameTime gameTime )
		{
			// get input
			GamePadState current			= GamePad.GetState( _sequencer.Player() );
			// Passing both the previous and current states lets the control tell a fresh press
			// from a held button; on the first call _previous is the default state.
			_control.ProcessGamePadState( gameTime, current, _previous );

			// stick it anyway.
			_previous = current;
			// Always returns false; leaving the screen is reported through HasFinished.
			return false;
		}

		public bool HasStarted()
		{
			return _hasStarted;
		}

		public void Dispose()
		{
			_background		= null;
		}

		public bool HasFinished()
		{
			// The non-short-circuit | evaluates both flags, with the same result as ||.
			return _control.IsFinished | _control.Cancelled;
		}

		public IGuiSequence Next()
		{
			// Returns to the main menu whether the options were confirmed or cancelled.
			return new MainMenuSequence();
		}

		public bool WantsFullControlRendering()
		{
			return false ;
		}

		public GuiSequencer Sequencer()
		{
			return _sequencer;
		}

		SequenceSettings			_settings;

		Texture2D					_background;
		Texture2D					_controlBackground;
		bool						_hasStarted;
		bool						_finished;
		GuiSequencer				_sequencer;							// associated sequencer

		Rectangle					_rectangle;
		Rectangle					_safeRectangle;			// the menu control area
		Rectangle					_backgroundRectangle;	// around the menu control

		OptionsDataControl			_control;
		/// <summary>
		/// Gamepad state from the last Update.
		/// </summary>
		GamePadState				_previous;
	}
}
