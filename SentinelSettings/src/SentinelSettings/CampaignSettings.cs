/*
 * Describes a campaign as data loaded through the XNA content pipeline: its maps, the names of its
 * global variables, a game mode and an optional auto-save flag.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace SentinelSettings
{
    public class CampaignSettings
    {
        public List<MapDefinition> Maps;
        public List<string> TrueGlobalVariables;
        public List<string> FalseGlobalVariables;
        public List<string> IntegerGlobalVariables;

        [ContentSerializer(Optional=true)]
        public bool WantsAutoSave = false;

        public GameMode Mode;

        public enum GameMode
        {
            Campaign, Survival, Arena, Skirmish, Versus,
        }

        public class MapDefinition
        {
            /// <summary>
            /// Reuses MenuSettings.FlowControl, so map entries and menu options draw on one shared
            /// set of values.
            /// </summary>
            public MenuSettings.FlowControl Flow;
            public string Settings;

            [ContentSerializer(Optional=true)]
            public string VoiceOverScript = string.Empty;
        }
    }
}
