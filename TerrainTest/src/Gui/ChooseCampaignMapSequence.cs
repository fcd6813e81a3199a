/*
 * A menu stage, driven by a GuiSequencer, that loads campaign screen settings and a menu chosen by
 * a flow value, then moves to the stage the player picks. Each constructor sets a different
 * starting state. With only a flow, the campaign is built from that flow. With an existing
 * campaign, an autosave may be written first. With a save game, both campaign and flow are
 * restored inside startSequence. startSequence must run before Draw, Update, HasFinished, Next or
 * Dispose, because they all use _menu, which it creates. Next turns the menu's final flow into an
 * in-game sequence carrying _campaign, the credits, the main menu, or null.
 */
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using SentinelSettings;
using MultiTerrain.Log;
using TerrainTest.Log;

namespace TerrainTest.Gui
{
	/// <summary>
	/// Allows the player to choose a campaign mission.
	/// otherwise, it's a fairly standard list box thing.
	/// </summary>
	public class ChooseCampaignMapSequence : IGuiSequence
    {
  		/// <summary>
  		/// Leaves _campaign null, so startSequence builds it from this flow through loadCampaign.
  		/// </summary>
  		public ChooseCampaignMapSequence( MenuSettings.FlowControl flow )
		{
			_flow = flow;
			_desiredSaveGame = null;
		}

		// indicates an existing campaign.
		public ChooseCampaignMapSequence( MenuSettings.FlowControl flow, Campaign existingCampaign, SaveGameData sgd )
		{
			// _campaign is non-null from here on, so startSequence skips loadCampaign for this
			// path.
			_flow = flow;
			_campaign = existingCampaign;
			_desiredSaveGame = null;

			// The autosave flag is cleared before the gamer check, so when no gamer is signed in
			// the save is skipped and not tried again on a later construction.
			if ( _campaign.wantsAutoSave() && _campaign.AutoSaveRequired )
			{
				_campaign.AutoSaveRequired	= false;
				SignedInGamer gamer			= StorageManager.Instance().getSignedInGamer();
				if ( gamer != null ) 
				{
					sgd.PlayerTag		= gamer.Gamertag;
					// ContinueCampaignSequence.Next reads InMenus to decide whether a resumed save
					// comes back to this screen or goes straight in game.
					sgd.InMenus			= true;
					sgd.VoiceOverStage	= 0;

					StorageManager.Instance().persistGame( sgd, StorageManager.SaveType.Autosave );
				}
			}

  		} 

		/// <summary>
		/// Leaves _flow and _campaign unset; startSequence fills both from the save through the out
		/// parameters of loadSavedGameCampaign.
		/// </summary>
		public ChooseCampaignMapSequence( SaveGameData sgd )
		{
			_desiredSaveGame = sgd;
		} 

		public void startSequence( GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			_hasStarted		= true;
			_finished		= false;
			_sequencer		= sequencer;

			// On the save-game path loadSettings must come after loadSavedGameCampaign, because it
			// switches on _flow, which that call sets.
			if ( _desiredSaveGame != null )
			{
				Campaign.loadSavedGameCampaign( content, _desiredSaveGame, out _campaign, out _flow, _sequencer.Game() );
				loadSettings( content );
			}
			else
			{
				// load the settings and go
				loadSettings( content );

				// Only the flow-only constructor reaches here with a null campaign.
				if ( _campaign == null )
				{
					loadCampaign( content );
				}
			}

			_background		= content.Load<Texture2D>( _settings.BackgroundTexture );
			_menuSettings	= content.Load<MenuSettings>( _settings.MenuSettings );		
			
			_rectangle		= new Rectangle( 0, 0, graphics.Viewport.Width, graphics.Viewport.Height );
			
			SpriteFont subfont;
			// Screens narrower than 1920 pixels get SmallFont for menu sub-text, for example 1280
			// wide, and wider ones get ControlFont.
			if ( graphics.Viewport.Width < 1920 )
			{
				subfont	= content.Load<SpriteFont>( _settings.SmallFont );
			}
			else
			{
				subfont = content.Load<SpriteFont>( _settings.ControlFont );
			}

			// load the menu
			_menu		= new MenuRenderHelper( this, graphics, content, _menuSettings, 
				content.Load<SpriteFont>( _settings.LargeFont ), subfont, sequencer.Player()
				);

			// that should be it.
		}

		// loads the campaign
		private void loadCampaign( ContentManager content )
		{
			// Maps groups of flow values to a campaign content path; any flow not listed, such as
			// a per-mission or Resume value, throws NotImplementedException.
			switch ( _flow )
			{
			case MenuSettings.FlowControl.Settings_Campaign_1_Tutorial:
			case MenuSettings.FlowControl.NewCampaign:
				_campaign		= new Campaign( "Campaigns/Tutorial", content, _sequencer.Game() );
				break;
			case MenuSettings.FlowControl.Settings_Campaign_2_Main:
			case MenuSettings.FlowControl.ChooseMaleCampaign:
			case MenuSettings.FlowControl.ChooseFemaleCampaign:
				_campaign		= new Campaign( "Campaigns/Main", content, _sequencer.Game() );
				break;
			case MenuSettings.FlowControl.Settings_Quickstart_Standard:
			case MenuSettings.FlowControl.ChooseMultiplayer:
				_campaign		= new Campaign( "Campaigns/Quickbattle", content, _sequencer.Game() );
				break;
			case MenuSettings.FlowControl.Settings_Arcade_Saga:
				_campaign		= new Campaign( "Campaigns/Arcade", content, _sequencer.Game() );
				break;
			default:
				throw new System.NotImplementedException();
			}
		}

		// loads the settings, given the selected campaign.
		private void loadSettings( ContentManager content )
		{
			// Accepts more flows than loadCampaign, including Resume and per-mission values that
			// can come from a save game, and picks the screen settings for that campaign family;
			// any other flow throws.
			switch ( _flow )
			{
				case MenuSettings.FlowControl.Settings_Campaign_1_Tutorial:
				case MenuSettings.FlowControl.NewCampaign:
				case MenuSettings.FlowControl.ResumeTutorial:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_1_Pendaja_Orbitals:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_2_Flyer_Nest:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_3_Capture_and_Hold:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_4_The_Long_March:
					_settings		= content.Load<SequenceSettings>( "sequence/ChooseTutorialCampaignSequence" );
					break;
				case MenuSettings.FlowControl.Settings_Campaign_2_Main:
				case MenuSettings.FlowControl.ChooseMaleCampaign:
				case MenuSettings.FlowControl.ChooseFemaleCampaign:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_10_Into_the_Storm:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_11_Phantom_Menace:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_12_Cross_Current:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_13_Hit_and_Run:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_14_Take_The_Citadel:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_15_Fuel_Depot:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_16_Archaeological_Dig:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_17_Enclave_of_Ghosts:
					_settings		= content.Load<SequenceSettings>( "sequence/ChooseMainCampaignSequence" );
					break;
				case MenuSettings.FlowControl.Settings_Quickstart_Standard:
				case MenuSettings.FlowControl.ChooseMultiplayer:
				case MenuSettings.FlowControl.ResumeQuickstart:
				case MenuSettings.FlowControl.Settings_Quickstart_OuterRim:
				case MenuSettings.FlowControl.Settings_Quickstart_Battlezone:
					_settings		= content.Load<SequenceSettings>( "sequence/ChooseQuickbattleSequence" );
					break;
				case MenuSettings.FlowControl.Settings_Arcade_Saga:
				case MenuSettings.FlowControl.ResumeArcade:
				case MenuSettings.FlowControl.Settings_Arcade_Levels:
				case MenuSettings.FlowControl.Settings_Campaign_Mission_30_Scar_The_Eleventh_Hour:
					_settings		= content.Load<SequenceSettings>( "sequence/ChooseArcadeCampaignSequence" );
					break;
				default:
					throw new System.NotImplementedException();
			}

		}

		/// <summary>
		/// Expects the caller to have already begun the sprite batch; the background fills the
		/// viewport and the menu draws over it.
		/// </summary>
		public void Draw( GameTime gameTime, SpriteBatch spriteBatch)
		{
			spriteBatch.Draw( _background, _rectangle, Color.White );
			_menu.Draw( gameTime, spriteBatch );
		}

		/// <summary>
		/// Renders the screen into rt: it binds the target, clears it to black, draws inside its
		/// own Begin/End, then rebinds the back buffer by passing null.
		/// </summary>
		public void Draw( GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
		{
			spriteBatch.GraphicsDevice.SetRenderTarget( rt );
			spriteBatch.GraphicsDevice.Clear( Color.Black );
			spriteBatch.Begin();
			Draw( gameTime, spriteBatch );
			spriteBatch.End();
			spriteBatch.GraphicsDevice.SetRenderTarget( null);
		}


		/// <summary>
		/// Always returns false; completion is reported through HasFinished instead.
		/// </summary>
		public bool Update( GameTime gameTime )
		{
			_menu.Update( gameTime );
			return false;
		}

		public bool HasStarted()
		{
			return _hasStarted;
		}

		/// <summary>
		/// Releases the menu, so any later call that uses _menu, such as Draw, Update, HasFinished
		/// or Next, would hit a null reference.
		/// </summary>
		public void Dispose()
		{
			_background		= null;
			_menu.Dispose();
			_menu			= null;

		}

		public bool HasFinished()
		{
			// Becomes true as soon as the menu reports it is finished.
			return _finished || _menu.IsFinished; 
		}
		public IGuiSequence Next()
		{
			// Each mission, Resume or Quickstart flow creates an IngameSequence with that same
			// flow and the campaign held here; a flow not listed returns null.
			switch ( _menu.Flow() )
			{
			case MenuSettings.FlowControl.CampaignMission:
				return new ChooseCampaignSequence();
			case MenuSettings.FlowControl.ResumeTutorial:
				return new IngameSequence( MenuSettings.FlowControl.ResumeTutorial, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_1_Pendaja_Orbitals:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_1_Pendaja_Orbitals, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_2_Flyer_Nest:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_2_Flyer_Nest, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_3_Capture_and_Hold:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_3_Capture_and_Hold, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_4_The_Long_March:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_4_The_Long_March, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_10_Into_the_Storm:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_10_Into_the_Storm, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_11_Phantom_Menace:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_11_Phantom_Menace, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_12_Cross_Current:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_12_Cross_Current, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_13_Hit_and_Run:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_13_Hit_and_Run, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_14_Take_The_Citadel:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_14_Take_The_Citadel, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_15_Fuel_Depot:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_15_Fuel_Depot, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_16_Archaeological_Dig:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_16_Archaeological_Dig, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_17_Enclave_of_Ghosts:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_17_Enclave_of_Ghosts, _campaign );
			case MenuSettings.FlowControl.Settings_Campaign_Mission_30_Scar_The_Eleventh_Hour:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Campaign_Mission_30_Scar_The_Eleventh_Hour, _campaign );
			case MenuSettings.FlowControl.Settings_Arcade_Levels:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Arcade_Levels, _campaign );
			case MenuSettings.FlowControl.ResumeArcade:
				return new IngameSequence( MenuSettings.FlowControl.ResumeArcade, _campaign );
			case MenuSettings.FlowControl.ResumeQuickstart:
				return new IngameSequence( MenuSettings.FlowControl.ResumeQuickstart, _campaign );
			case MenuSettings.FlowControl.Settings_Quickstart_OuterRim:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Quickstart_OuterRim, _campaign );
			case MenuSettings.FlowControl.Settings_Quickstart_Battlezone:
				return new IngameSequence( MenuSettings.FlowControl.Settings_Quickstart_Battlezone, _campaign );

			case MenuSettings.FlowControl.Credits_ScrollUp:
				return new ShowCreditsSequence();

			case MenuSettings.FlowControl.Backout:
				return new MainMenuSequence();
			}
			return null;
		}

		public GuiSequencer Sequencer()
		{
			return _sequencer;
		}



		public bool WantsFullControlRendering()
		{
			return false ;
		}

		/// <summary>
		/// Filled by loadSettings; gives the background texture, menu settings asset and font names
		/// used in startSequence.
		/// </summary>
		SequenceSettings				_settings;
		MenuSettings					_menuSettings;

		Texture2D						_background;
		bool							_hasStarted;
		bool							_finished;
		
		GuiSequencer					_sequencer;							// associated sequencer
		MenuRenderHelper				_menu;

		Rectangle						_rectangle;

		// special controls
		MenuSettings.FlowControl		_flow;
		Campaign						_campaign;
		/// <summary>
		/// Non-null only when built from a save game, and it selects the restore path in
		/// startSequence.
		/// </summary>
		SaveGameData					_desiredSaveGame;
	}
}
