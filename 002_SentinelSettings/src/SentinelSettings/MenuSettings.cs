using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SentinelSettings
{
    public class MenuSettings
    {
        [ContentSerializer(Optional=true)]
        public DisplayShape Shape;

        [ContentSerializer(Optional=true)]
        public string Prompt = string.Empty;

        public List<MenuOption> Option = new List<MenuOption>(4);

        [ContentSerializer(Optional=true)]
        public List<MenuExtraGraphic> ExtraGraphic = new List<MenuExtraGraphic>(4);

        public enum DisplayShape
        {
            LeftAligned, RightAligned, CentreAligned, Curved,
        }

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
            qb_start, QuickbattleTinyMap, QuickbattleSmallMap, QuickbattleMediumMap,
            QuickbattleLargeMap, QuickbattleForestMap, QuickbattleMountainMap, qb_end,
            ArcadeCampaign, SurvivalLevel1, ArenaLevel1, ArenaLevel2,
        }

        public class MenuOption
        {
            public string Text;
            public FlowControl Flow;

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

            [ContentSerializer(Optional=true)]
            public string DisplayTrueGlobalVariable = string.Empty;

            [ContentSerializer(Optional=true)]
            public string DisplayNotTrueGlobalVariable = string.Empty;

            [ContentSerializer(Optional=true)]
            public int HighlightMenuExtraGraphic = -1;
        }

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
