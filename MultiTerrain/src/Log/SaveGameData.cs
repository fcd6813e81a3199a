/*
 * Gathers a saved game's top-level state: file and save time, player tag, campaign and map
 * settings, per-race records, turn data, named boolean and integer variables, voice-over stage,
 * menu flag and current sentinel. matchRace finds race records by colour; the comparer orders
 * saves by time.
 */
using System;
using System.Collections.Generic;
using MultiTerrain.Render;
using System.Xml.Serialization;
namespace MultiTerrain.Log
{
    public class SaveGameData
    {
        public SaveGameData()
        {
            Race = new List<RaceSaveGameData>();
            SetVariablesToTrue = new List<string>(10);
            SetVariablesToFalse = new List<string>(10);
            SetIntegerVariableValues = new SerializableDictionary<string, int>(10);
        }
        
        public string Filename;
        public DateTime SaveTime;

        public string PlayerTag;

        public string CampaignSettings;
        public string MapSettings;
        public List<RaceSaveGameData> Race;
        public int WhosTurn { get; set; }
        /// <summary>
        /// Linear scan that returns the first record whose Colour matches, or null when none does.
        /// </summary>
        internal RaceSaveGameData matchRace(MultiTerrain.Render.Race colour)
        {
            foreach (RaceSaveGameData race in Race)
                if (race.Colour == colour)
                    return race;
            return null;
        }
        public int TurnCount { get; set; }
        
        public List<string> SetVariablesToTrue;
        public List<string> SetVariablesToFalse;
        public SerializableDictionary<string, int> SetIntegerVariableValues;
        public int VoiceOverStage;
        public bool InMenus;
        public SentinelDefinition CurrentSentinel;
        public string CurrentSentinelName;
    }

    public class SaveGameDataRecentComparer : IComparer<SaveGameData>
    {
        /// <summary>
        /// Ascending by SaveTime, so a sort puts the oldest save first; a null argument throws
        /// NullReferenceException.
        /// </summary>
        public int Compare(SaveGameData x, SaveGameData y)
        {
            return x.SaveTime.CompareTo(y.SaveTime);
        }
    }
}
