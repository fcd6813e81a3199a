/*
 * Describes one menu screen as content-pipeline data: an optional layout shape and prompt, a list
 * of options and a list of extra graphics. Each option pairs text with a FlowControl value, and
 * campaign map definitions use the same enum. Reordering its members therefore changes their
 * numeric values, and renaming one breaks any content that spells the old name. Fields marked
 * Optional may be left out of the XML and keep their initializer value; unmarked fields must be
 * present.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SentinelSettings
{
    public class MenuSettings
    {
        /// <summary>
        /// When omitted, Shape keeps the enum default, LeftAligned, which is the first member.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public DisplayShape Shape;

        [ContentSerializer(Optional=true)]
        public string Prompt = string.Empty;

        /// <summary>
        /// This field is not marked Optional, so the element must appear in the XML even if it is
        /// empty; the 4 is only the starting capacity, and the list grows past it.
        /// </summary>
        public List<MenuOption> Option = new List<MenuOption>(4);

        [ContentSerializer(Optional=true)]
        public List<MenuExtraGraphic> ExtraGraphic = new List<MenuExtraGraphic>(4);

        public enum DisplayShape
        {
            LeftAligned, RightAligned, CentreAligned, Curved,
        }

        /// <summary>
        /// Flow targets shared by menu options and campaign maps; content names members by their
        /// spelling, so that text is part of the content format.
        /// </summary>
        public enum FlowControl
        {
            MainMenu,
            ExitGameMenu, ExitGameConfirmed,
            ContinueCampaign, CheckSignedInChooseCampaignMenu,
            ChooseCampaignMenu,
            TutorialCampaign, TutorialLevel1, TutorialLevel2, TutorialLevel3, TutorialLevel4, TutorialLevel5,
            MainCampaign, MainCampaignAwakening, MainCampaignHunting, MainCampaignProtectTheTanker,
            MainCampaignFarnheim, MainCampaignTakeFight, MainCampaignIslandWar, MainCampaignFinal, MainCampaignBloodOfDeath,
            PurchaseGame, ChangeProfile, ChooseSavedGameMenu, HowToPlayMenu, OptionsMenu,
            ShowControllerMenu, ShowCreditsMenu, ChooseQuickbattleMenu, QuickbattleCampaign,
            /// <summary>
            /// qb_start and qb_end sit directly before and after the six quickbattle map members,
            /// so in declaration order their numeric values bracket that run.
            /// </summary>
            qb_start, QuickbattleTinyMap, QuickbattleSmallMap, QuickbattleMediumMap,
            QuickbattleLargeMap, QuickbattleForestMap, QuickbattleMountainMap, qb_end,
            ArcadeCampaign, SurvivalLevel1, ArenaLevel1, ArenaLevel2,
            Menu_Main, Continue, Exit, ExitGame, Options, Controller, Credits, Credits_ScrollUp, Backout,
            ChooseCampaign, NewCampaign, ShowNewCampaign, ChooseNewCampaign, ChooseMultiplayer,
            ChooseMaleCampaign, ChooseFemaleCampaign, CampaignMission,
            Settings_Campaign_1_Tutorial, Settings_Campaign_2_Main, Settings_Quickstart_Standard, Settings_Arcade_Saga,
            ResumeTutorial, ResumeQuickstart, ResumeArcade,
            Settings_Campaign_Mission_1_Pendaja_Orbitals, Settings_Campaign_Mission_2_Flyer_Nest,
            Settings_Campaign_Mission_3_Capture_and_Hold, Settings_Campaign_Mission_4_The_Long_March,
            Settings_Campaign_Mission_10_Into_the_Storm, Settings_Campaign_Mission_11_Phantom_Menace,
            Settings_Campaign_Mission_12_Cross_Current, Settings_Campaign_Mission_13_Hit_and_Run,
            Settings_Campaign_Mission_14_Take_The_Citadel, Settings_Campaign_Mission_15_Fuel_Depot,
            Settings_Campaign_Mission_16_Archaeological_Dig, Settings_Campaign_Mission_17_Enclave_of_Ghosts,
            Settings_Campaign_Mission_30_Scar_The_Eleventh_Hour,
            Settings_Quickstart_OuterRim, Settings_Quickstart_Battlezone, Settings_Arcade_Levels,
            /// <summary>
            /// Sequence_Max is declared last, so its numeric value is greater than that of every
            /// other member.
            /// </summary>
            Sequence_Max,
        }

        /// <summary>
        /// One selectable entry: its Text and the Flow value it carries, plus optional display and
        /// enable conditions.
        /// </summary>
        public class MenuOption
        {
            public string Text;
            public FlowControl Flow;

            /// <summary>
            /// Each bool condition below defaults to false, so a flag that is omitted from the
            /// content reads as false.
            /// </summary>
            [ContentSerializer(Optional=true)]
            public bool RespondToB = false;

            [ContentSerializer(Optional=true)]
            public bool DisplayIfTrialMode = false;

            [ContentSerializer(Optional=true)]
            public bool DisplayIfSignedInSaveGame = false;

            [ContentSerializer(Optional=true)]
            public bool DisableIfNotSignedIn = false;

            [ContentSerializer(Optional=true)]
            public bool DisplayIfNotSignedIn = false;

            [ContentSerializer(Optional=true)]
            public bool DisableIfNotIfSignedInSaveGame = false;

            [ContentSerializer(Optional=true)]
            public bool DisableIfTrialMode = false;

            [ContentSerializer(Optional=true)]
            public string BigText = string.Empty;

            /// <summary>
            /// Both variable-name fields default to an empty string when they are omitted.
            /// </summary>
            [ContentSerializer(Optional=true)]
            public string DisplayTrueGlobalVariable = string.Empty;

            [ContentSerializer(Optional=true)]
            public string DisplayNotTrueGlobalVariable = string.Empty;

            /// <summary>
            /// -1 is kept when the element is omitted; any other value is taken as written in the
            /// content.
            /// </summary>
            [ContentSerializer(Optional=true)]
            public int HighlightMenuExtraGraphic = -1;
        }

        /// <summary>
        /// An image placed at Location; Texture and Location are required, while the visibility
        /// strings and Label are optional and empty by default.
        /// </summary>
        public class MenuExtraGraphic
        {
            public string Texture;
            public Vector2 Location;

            [ContentSerializer(Optional=true)]
            public string DisplayTrueGlobalVariable = string.Empty;

            [ContentSerializer(Optional=true)]
            public string DisplayNotTrueGlobalVariable = string.Empty;

            [ContentSerializer(Optional=true)]
            public string Label = string.Empty;
        }
    }
}
