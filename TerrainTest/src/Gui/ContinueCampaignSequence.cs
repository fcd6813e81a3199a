/*
 * A pass-through stage that resumes the signed-in player's latest save. startSequence loads the
 * campaign screen settings and background, then sets _finished right away, so HasFinished is true
 * as soon as the stage starts. Next then reads the newest save and sends it to
 * ChooseCampaignMapSequence when it was made in the menus, or to IngameSequence otherwise. Both
 * Draw overloads only draw the background, and Update does nothing.
 */
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SentinelSettings;
using MultiTerrain.Log;
using TerrainTest.Log;
using System;

namespace TerrainTest.Gui
{
	/// <summary>
	/// Resumes the most recent saved game of the signed in player.
	/// </summary>
	public class ContinueCampaignSequence : IGuiSequence
    {
  		public ContinueCampaignSequence()
		{
		} 

		public void startSequence( GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted		= true;
			_finished		= false;
			_sequencer		= sequencer;

			// Uses one fixed settings asset instead of choosing it by flow.
			_settings				= content.Load<SequenceSettings>( "sequence/ChooseCampaignSequence" );

			_background				= content.Load<Texture2D>( _settings.BackgroundTexture );
			
			_rectangle				= new Rectangle( 0, 0, graphics.Viewport.Width, graphics.Viewport.Height );

			SpriteFont subfont;
			if ( graphics.Viewport.Width < 1920 )
			{
				subfont	= content.Load<SpriteFont>( _settings.SmallFont );
			}
			else
			{
				subfont = content.Load<SpriteFont>( _settings.ControlFont );
			}

			// Marks the stage finished inside startSequence, so control moves to Next without
			// waiting for input.
			_finished			= true;
		}

		// loads the campaign
		private void loadCampaign( ContentManager content )
		{
			switch ( _flow )
			{
			case MenuSettings.FlowControl.Settings_Campaign_1_Tutorial:
			    _campaign	= new Campaign( "Campaigns/Tutorial", content, _sequencer.Game() );
			    break;
			case MenuSettings.FlowControl.Settings_Campaign_2_Main:
			    _campaign	= new Campaign( "Campaigns/Main", content, _sequencer.Game() );
			    break;
			case MenuSettings.FlowControl.Settings_Quickstart_Standard:
			    _campaign	= new Campaign( "Campaigns/Quickbattle", content, _sequencer.Game() ) ;
			    break;
			default:
			    throw new System.NotImplementedException();
			}
		}

		public void Draw( GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw( _background, _rectangle, Color.White );
		}

		/// <summary>
		/// Ignores target and draws the background the same way as the two-argument overload.
		/// </summary>
		public void Draw( GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D target)
		{
			spriteBatch.Draw( _background, _rectangle, Color.White );
		}

		public bool Update( GameTime gameTime )
		{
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
			return _finished;
		}

		public IGuiSequence Next()
		{
			// I said, load game
			SaveGameData sgd	= StorageManager.Instance().latestSignedInPlayerGame();

			// InMenus is true for autosaves written by ChooseCampaignMapSequence, so those resume
			// on the map choice screen.
			if ( sgd.InMenus )
			{
				return new ChooseCampaignMapSequence( sgd );
			}
			else
			{
				return new IngameSequence( sgd );
			}
		}

		public GuiSequencer Sequencer()
		{
			return _sequencer;
		}

		public bool WantsFullControlRendering()
		{
			return false ;
		}

		SequenceSettings			_settings;
		MenuSettings				_menuSettings;

		Texture2D					_background;
		bool						_hasStarted;
		bool						_finished;
		
		GuiSequencer				_sequencer;							// associated sequencer

		Rectangle					_rectangle;

		// special controls
		MenuSettings.FlowControl	_flow;
		Campaign					_campaign;
	}
}
