/*
 * Wraps a campaign settings asset and its simulation: building one resets the global variable pool
 * and seeds it from the settings lists. Maps are found by flow value or by settings name. A saved
 * sentinel definition and actor name are carried between saves and level loads as overrides.
 * loadSavedGameCampaign rebuilds a campaign from save data and then replays the saved variable
 * values over the defaults.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using MultiTerrain.Log;
using MultiTerrain.Render;
using SentinelSettings;

namespace TerrainTest.Log
{
	public class Campaign
	{
		private CampaignSettings _settings;
		private string _settingsLocation;
		private SimManager _simulation;
		private Microsoft.Xna.Framework.Game _game;
		private SentinelDefinition _overrideSentinelDefinition = null;
		private string _overrideForActorWithName;

		public SimManager Simulation
        {
            get { return this._simulation; }
        }

		public CampaignSettings Settings
        {
            get { return this._settings; }
        }

		public Campaign(string settings, ContentManager content, Microsoft.Xna.Framework.Game game)
		{
			_game = game;
			_simulation = SimManager.Create(game, @"levels");
			_settingsLocation = settings;
			_settings = content.Load<CampaignSettings>(settings);

			// A new pool replaces any earlier globals, so building a campaign discards the
			// previous campaign's variables.
			StorageManager.Instance().createNewGlobalVariablePool();

			_settings.TrueGlobalVariables.ForEach(s => StorageManager.Instance().checkAndAddGlobalVariableToPool(s, true));
			_settings.FalseGlobalVariables.ForEach(s => StorageManager.Instance().checkAndAddGlobalVariableToPool(s, false));
			// Every listed integer global starts at 0.
			_settings.IntegerGlobalVariables.ForEach(s => StorageManager.Instance().setGlobalIntegerVariable(s, 0));

			AutoSaveRequired = false;
		}

		/// <summary>
		/// Starts an asynchronous load of the first map whose flow matches and passes in the
		/// current overrides. It returns that map's voice-over script, or null when no map matches.
		/// </summary>
		public string setMapOnFlow(MenuSettings.FlowControl flow, ContentManager content)
		{
            foreach(CampaignSettings.MapDefinition map in _settings.Maps)
            {
				if (map.Flow == flow)
                {
					_simulation.AsyncLoadLevel(map.Settings, _overrideForActorWithName, _overrideSentinelDefinition);
					return map.VoiceOverScript;
                }
            }
			return null;
		}

		public void populateSaveGame(SaveGameData sgd)
		{
			sgd.CampaignSettings = _settingsLocation;
			_simulation.populateSaveGame(ref sgd);
			// the player on the save / load map is the AI chosen from the save
			_overrideForActorWithName = sgd.CurrentSentinelName;
			// After a win, the saved sentinel becomes the override for later loads. Otherwise an
			// existing override is written into the save, and without one the actor-name override
			// is cleared.
			if (_simulation.LocalPlayerRace().HasWon)
			{
				_overrideSentinelDefinition = sgd.CurrentSentinel.DeepCopy();
			}
			else if (_overrideSentinelDefinition != null)
			{
				sgd.CurrentSentinel = _overrideSentinelDefinition.DeepCopy();
			}
			else
			{
				_overrideForActorWithName = null;
			}
		}

		public MenuSettings.FlowControl flowForMapSettings(string mapSettings, ContentManager content, SaveGameData sgd)
		{
			// Sequence_Max is returned when no map's settings name matches.
			MenuSettings.FlowControl flow = MenuSettings.FlowControl.Sequence_Max;
            foreach (CampaignSettings.MapDefinition map in _settings.Maps)
            {
				if (map.Settings == mapSettings)
                {
					flow = map.Flow;
					break;
                }
            }
			return flow;
		}

		public string voiceOverForFlow(MenuSettings.FlowControl flow)
		{
			foreach (CampaignSettings.MapDefinition map in _settings.Maps)
			{
				if (map.Flow == flow)
				{
					return map.VoiceOverScript;
				}
			}
			// Unlike setMapOnFlow, a missing flow yields an empty string rather than null.
			return string.Empty;
		}

		public bool wantsAutoSave()
        {
			return _settings.WantsAutoSave;
        }

		public static void loadSavedGameCampaign(ContentManager content, SaveGameData saveGameData, out Campaign campaign, out MenuSettings.FlowControl flow, Microsoft.Xna.Framework.Game game)
		{
			//load the campaign
			campaign = null;
			flow = MenuSettings.FlowControl.Menu_Main;
			campaign = new Campaign(saveGameData.CampaignSettings, content, game);
			//set flow from map
			flow = campaign.flowForMapSettings(saveGameData.MapSettings, content, saveGameData);

			foreach (string s in saveGameData.SetVariablesToTrue)
			{
				StorageManager.Instance().setGlobalVariable(s, true);
			}
			foreach (string s in saveGameData.SetVariablesToFalse)
			{
				StorageManager.Instance().setGlobalVariable(s, false);
			}
			foreach (KeyValuePair<string, int> pair in saveGameData.SetIntegerVariableValues)
			{
				StorageManager.Instance().setGlobalIntegerVariable(pair.Key, pair.Value);
			}
			campaign._overrideForActorWithName = saveGameData.CurrentSentinelName;
			// Requires a non-null CurrentSentinel in the save; the override feeds the next
			// setMapOnFlow load.
			campaign._overrideSentinelDefinition = saveGameData.CurrentSentinel.DeepCopy();

		}

		public bool AutoSaveRequired
        {
			get;
			set;
        }
	}
}
