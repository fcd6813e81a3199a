/*
 * Plays the real game through GameHarness to check the in-mission menus and the save path. Each
 * test gives Run a static coroutine that reaches a mission with ToMission, then sends key and pad
 * presses and waits on conditions. Along the way it reads private fields of the running sequences
 * and controls by reflection. WinToMissionList is shared: it marks the local side as the winner
 * and presses Space until the campaign mission list appears, and the save, trial and Continue
 * checks build on what it leaves. Storage survives from one run to the next only when keepStorage
 * is passed, which is how Continue finds the autosave from the first run. StorageManager's global
 * variables are set directly to fix build points before actions.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using MultiTerrain.Render;
using SentinelSettings;
using TerrainTest;
using TerrainTest.Gui;
using Xunit;
using ResearchType = MultiTerrain.Log.ResearchTree.ResearchItem.ResearchType;
using static SentinelSettings.MenuSettings.FlowControl;

namespace Tests
{
    /// <summary>
    /// The in-mission jobs and the saved-game path, played through the real game: the pause menu,
    /// the upgrade control, the tutorial's voice-over, and the autosave that Continue resumes.
    /// </summary>
    public class PauseAndSaveTests
    {
        [Fact]
        public void StartPausesTheMissionReturnResumesItAndQuitAsksThenEndsAtTheMainMenu()
        {
            GameHarness.Run(UseGamerServices.Use, game => Pause(game));
        }

        [Fact]
        public void UpgradesListEachSlotsItemsFromTheResearchTreeAndABoughtOneChangesTheSentinel()
        {
            GameHarness.Run(UseGamerServices.Use, game => Upgrade(game));
        }

        [Fact]
        public void TutorialVoiceOverMovesTheCameraShowsItsTextAndAdvancesOnTimeButtonsAndAKill()
        {
            GameHarness.Run(UseGamerServices.Use, game => Tutorial(game));
        }

        [Fact]
        public void WonMissionAutosavesForTheSignedInProfileAndContinueResumesTheMissionListAfterARestart()
        {
            // The first run wins a mission with a signed-in profile and writes the autosave, and
            // the second run keeps that storage and resumes from it.
            GameHarness.Run(UseGamerServices.Use, game => WinMainMission(game, true));
            GameHarness.Run(UseGamerServices.Use, game => Continue(game), keepStorage: true);
        }

        /// <summary>
        /// Winning Into the Storm lists Phantom Menace, which the trial refuses and the full game loads.
        /// </summary>
        [Fact]
        public void PhantomMenaceIsRefusedInTrialModeAndLoadsItsLevelOncePaid()
        {
            // The trial flag is a private static field on Guide, so it is reached by reflection;
            // PhantomMenace clears it mid-run.
            FieldInfo trial = typeof(Guide).GetField("_isTrialMode", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                GameHarness.Run(UseGamerServices.Use, game => PhantomMenace(game, trial));
            }
            finally
            {
                // Put back to trial mode whatever the run's outcome, so later runs in the same
                // process see trial mode again.
                trial.SetValue(null, true);
            }
        }

        [Fact]
        public void WonMissionWritesNoSaveWithoutGamerServices()
        {
            // The same win path with signedIn false: the script then expects no autosave file and
            // no latest save.
            GameHarness.Run(UseGamerServices.DoNotUse, game => WinMainMission(game, false));
        }

        static IEnumerable Pause(SentinelGame game)
        {
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.ChooseCampaign);
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            // The pause menu is a private control of the in-game sequence, and its IsActive tells
            // when it is open.
            var menu = (IGuiControl)GameHarness.Field(ingame, "_ingameMenuControl");

            yield return GameHarness.Pad.Press(Buttons.Start);
            yield return GameHarness.WaitFor(() => ingame.Paused && menu.IsActive());
            // Simulation time is read once paused; ten frames later it must be unchanged, which
            // shows the simulation is not advancing.
            double pausedAt = ingame.Simulation.GameTimeSeconds();
            yield return GameHarness.Frames(10);
            Assert.Equal(pausedAt, ingame.Simulation.GameTimeSeconds());

            // A on the first entry resumes, and the second wait proves the simulation clock moves
            // past the paused time.
            yield return GameHarness.Pad.Press(Buttons.A);
            yield return GameHarness.WaitFor(() => !ingame.Paused && !menu.IsActive());
            yield return GameHarness.WaitFor(() => ingame.Simulation.GameTimeSeconds() > pausedAt);

            yield return GameHarness.Pad.Press(Buttons.Start);
            yield return GameHarness.WaitFor(() => menu.IsActive());
            // DPad down is held (value 1) until the menu's _mode reads AbandonCurrentGame, then
            // released before A so the selection moves no further.
            GameHarness.Pad.Set(Buttons.DPadDown, 1);
            yield return GameHarness.WaitFor(() => GameHarness.Field(menu, "_mode").ToString() == "AbandonCurrentGame");
            GameHarness.Pad.Set(Buttons.DPadDown, 0);
            yield return GameHarness.Pad.Press(Buttons.A);
            // The first A only moves the menu into its confirm mode, and the in-game sequence is
            // still current.
            Assert.Equal("ConfirmAbandonGame", GameHarness.Field(menu, "_mode").ToString());
            Assert.Same(ingame, GameHarness.Sequence(game));
            // A second A confirms, and the game must come back to a started main menu.
            yield return GameHarness.Pad.Press(Buttons.A);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is MainMenuSequence s && s.HasStarted());
        }

        static IEnumerable Upgrade(SentinelGame game)
        {
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.ChooseCampaign);
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            var upgrade = (IGuiControl)GameHarness.Field(ingame, "_chooseUpgradeControl");
            LogSentinel sentinel = ingame.Simulation.LocalPlayerSentinel;
            // 20 build points and Body and Engine researched to level 3 fix what the upgrade
            // control lists and what the purchases below cost.
            StorageManager.Instance().setGlobalIntegerVariable("BuildPoints", 20);
            ingame.Simulation.setItemToResearched(ResearchType.Body, 3);
            ingame.Simulation.setItemToResearched(ResearchType.Engine, 3);

            yield return GameHarness.Press(Keys.Y);
            yield return GameHarness.WaitFor(() => upgrade.IsActive());
            // _possibleUpgrades holds one list per slot, and the names expected in slots 0 to 3
            // follow from the research set above.
            var lists = (List<ResearchTree.ResearchItem>[])GameHarness.Field(upgrade, "_possibleUpgrades");
            Assert.Equal(new[] { "Shell Thrower" }, lists[0].Select(i => i.Name));
            Assert.Equal(new[] { "Chaingun", "Shell Thrower" }, lists[1].Select(i => i.Name));
            Assert.Equal(new[] { "Health Boost II" }, lists[2].Select(i => i.Name));
            Assert.Equal(new[] { "Speed Chassis Boost II" }, lists[3].Select(i => i.Name));
            // Every listed item must cost something, or the build point checks below could not
            // show a purchase.
            Assert.All(lists.SelectMany(l => l), i => Assert.True(i.BuildCost > 0));
            // Three frames let the control draw into its render targets before they are read back.
            yield return GameHarness.Frames(3);
            Assert.True(Drawn(upgrade, "_sentinelRender") && Drawn(upgrade, "_currentItemRender"));
            // Each build-points text component must sit inside the viewport; the message gives the
            // position when it does not.
            Assert.All((List<MicroHelpControl.TextComponent>)GameHarness.Field(upgrade, "_buildPointsComponents"),
                c => Assert.True(game.GraphicsDevice.Viewport.Bounds.Contains(c._position), "build points drawn at " + c._position));

            // Enter then Space buys the selected slot-0 item: the left weapon becomes ShellShort
            // and build points drop from 20 to 17, a cost of 3.
            yield return GameHarness.Press(Keys.Enter);
            yield return GameHarness.Press(Keys.Space);
            Assert.Equal(Weapon.WeaponType.ShellShort, sentinel.CreateActorDefinition(1, 1).Sentinel.LeftWeapon);
            Assert.Equal(17, StorageManager.Instance().globalIntegerVariable("BuildPoints"));

            // Down is held until selection index 3; the second purchase sets the body to
            // SimpleRobotBoostTwo and takes 10 more points, from 17 to 7.
            yield return GameHarness.Hold(Keys.Down, () => (int)GameHarness.Field(upgrade, "_selectionIndex") == 3);
            yield return GameHarness.Press(Keys.Enter);
            yield return GameHarness.Press(Keys.Space);
            Assert.Equal(BodyType.SimpleRobotBoostTwo, sentinel.CreateActorDefinition(1, 1).Sentinel.BodyType);
            Assert.Equal(7, StorageManager.Instance().globalIntegerVariable("BuildPoints"));
            // The control must be inactive as soon as the Escape press step finishes, without a
            // wait.
            yield return GameHarness.Press(Keys.Escape);
            Assert.False(upgrade.IsActive());

            yield return GameHarness.Pad.Press(Buttons.Y);
            yield return GameHarness.WaitFor(() => upgrade.IsActive());
            yield return GameHarness.Pad.Press(Buttons.B);
            Assert.False(upgrade.IsActive());
        }

        /// <summary>
        /// Copies a control's render target back into a Color array and reports whether any pixel
        /// has non-zero alpha, as a sign that something was drawn into it.
        /// </summary>
        static bool Drawn(object control, string renderTarget)
        {
            var target = (RenderTarget2D)GameHarness.Field(control, renderTarget);
            var pixels = new Color[target.Width * target.Height];
            target.GetData(pixels);
            return pixels.Any(p => p.A > 0);
        }

        static IEnumerable Tutorial(SentinelGame game)
        {
            // NewCampaign starts the mission with the voice-over script, and each stage is
            // recognised by its DisplayText appearing as the micro-help text.
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.NewCampaign);
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            var voiceOver = GameHarness.Field(ingame, "_voiceOverControl");
            var help = GameHarness.Field(ingame, "_microHelp");
            var script = ((VoiceOverSettings)GameHarness.Field(voiceOver, "_settings")).Script;
            // Local functions read the private fields again on each call, so the waits see live
            // values.
            Vector3 Camera() => (Vector3)GameHarness.Field(ingame, "cameraPosition");
            string Text() => (string)GameHarness.Field(help, "_text");

            // Stage 0 counts as showing once the help text matches; its camera must be script
            // controlled and a sound set.
            yield return GameHarness.WaitFor(() => Text() == script[0].DisplayText);
            Assert.Equal(0, ingame.currentVoiceOverStage());
            Assert.True((bool)GameHarness.Field(ingame, "_cameraScriptControlled"));
            Assert.NotNull(GameHarness.Field(voiceOver, "_currentSound"));
            Vector3 start = Camera();
            // The camera must move more than 50 units from where it started before the hold check.
            yield return GameHarness.WaitFor(() => Vector3.Distance(start, Camera()) > 50);
            // Held past its 5 s, the first stage's camera stays where its move ended; then it ends on time.
            script[0].StageAutoTerminates = false;
            // The 400 frames let the move finish, and the 30 frames after that must leave the
            // camera exactly where it was.
            yield return GameHarness.Frames(400);
            Vector3 end = Camera();
            yield return GameHarness.Frames(30);
            Assert.Equal(end, Camera());
            // With auto-termination back on, stage 0 ends and stage 1 begins, and stage 1 must
            // turn the camera, changing leftrightRot.
            script[0].StageAutoTerminates = true;
            yield return GameHarness.WaitFor(() => ingame.currentVoiceOverStage() == 1);
            float turn = (float)GameHarness.Field(ingame, "leftrightRot");
            yield return GameHarness.WaitFor(() => (float)GameHarness.Field(ingame, "leftrightRot") != turn);

            // Pad A moves past stage 1; the wait on stage 2's text plus ten frames then check the
            // stage index and that the camera is no longer script controlled.
            yield return GameHarness.Pad.Press(Buttons.A);
            yield return GameHarness.WaitFor(() => Text() == script[2].DisplayText);
            yield return GameHarness.Frames(10);
            Assert.Equal(2, ingame.currentVoiceOverStage());
            Assert.False((bool)GameHarness.Field(ingame, "_cameraScriptControlled"));
            // The left stick click and A must then bring the script to stage 4.
            yield return GameHarness.Pad.Press(Buttons.LeftStick);
            yield return GameHarness.Pad.Press(Buttons.A);
            yield return GameHarness.WaitFor(() => ingame.currentVoiceOverStage() == 4);
            // Y at stage 4 must open the upgrade control and reach stage 5's text, with build
            // points at 5 by then.
            yield return GameHarness.Pad.Press(Buttons.Y);
            yield return GameHarness.WaitFor(() => Text() == script[5].DisplayText);
            var upgrade = (IGuiControl)GameHarness.Field(ingame, "_chooseUpgradeControl");
            yield return GameHarness.WaitFor(() => upgrade.IsActive());
            Assert.Equal(5, StorageManager.Instance().globalIntegerVariable("BuildPoints"));
            yield return GameHarness.Pad.Press(Buttons.B);

            // Closing the control with B must not advance the script, so after ten frames stage
            // 5's text still shows.
            yield return GameHarness.Frames(10);
            Assert.Equal(script[5].DisplayText, Text());
            // Killing enemy1 with 1000 damage is what moves the script on to stage 6.
            ingame.Simulation.MatchingActorByName("enemy1").TakeDamage(1000);
            yield return GameHarness.WaitFor(() => Text() == script[6].DisplayText);
        }

        static IEnumerable PhantomMenace(SentinelGame game, FieldInfo trial)
        {
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.ChooseCampaign);
            // Winning the main mission leads to the list where Phantom Menace first appears.
            yield return WinToMissionList(game);
            var missions = GameHarness.Sequence(game);
            yield return GameHarness.Choose(game, Settings_Campaign_Mission_11_Phantom_Menace);
            yield return GameHarness.Frames(10);
            // In trial mode choosing it leaves the same mission list current and shows a refusal
            // in the list menu's micro-help.
            Assert.Same(missions, GameHarness.Sequence(game));
            Assert.Equal("This option is not available in trial mode", GameHarness.Field(GameHarness.Field(GameHarness.Field(missions, "_menu"), "_microHelp"), "_text"));

            // With trial mode cleared, Enter on the option chosen before must load the level;
            // _loaded and the simulation's _level name confirm which map loaded.
            trial.SetValue(null, false);
            yield return GameHarness.Press(Keys.Enter);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is IngameSequence s && s.HasStarted());
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            yield return GameHarness.WaitFor(() => (bool)GameHarness.Field(ingame, "_loaded"));
            Assert.Equal("phantom_menace", GameHarness.Field(ingame.Simulation, "_level"));
        }

        /// <summary>
        /// The flows of the options a mission list shows.
        /// </summary>
        static IEnumerable<MenuSettings.FlowControl> Listed(IGuiSequence missions)
        {
            // Reads the mission list menu's private settings and yields each option's Flow, so
            // tests can check which missions are offered.
            return ((MenuSettings)GameHarness.Field(GameHarness.Field(missions, "_menu"), "_settings")).Option.Select(o => o.Flow);
        }

        /// <summary>
        /// The player's side wins the mission; Space leaves its summary for the mission list.
        /// </summary>
        static IEnumerable WinToMissionList(SentinelGame game)
        {
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            // setHasWon on the local side ends the mission without a fight, and HasWinner shows
            // that the simulation saw it.
            ingame.Simulation.LocalPlayerRace().setHasWon();
            yield return GameHarness.WaitFor(() => ingame.Simulation.HasWinner);
            // Space is pressed up to 30 times to move through the summary; the loop stops as soon
            // as the mission list is current, and the wait below covers its start.
            for (int i = 0; i < 30 && !(GameHarness.Sequence(game) is ChooseCampaignMapSequence); i++)
                yield return GameHarness.Press(Keys.Space);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is ChooseCampaignMapSequence s && s.HasStarted());
            // Winning must unlock Phantom Menace in the list.
            Assert.Contains(Settings_Campaign_Mission_11_Phantom_Menace, Listed(GameHarness.Sequence(game)));
        }

        static IEnumerable WinMainMission(SentinelGame game, bool signedIn)
        {
            // This callback checks that the list does not offer Phantom Menace before the win.
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.ChooseCampaign,
                missions => Assert.DoesNotContain(Settings_Campaign_Mission_11_Phantom_Menace, Listed(missions)));
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            StorageManager storage = StorageManager.Instance();
            // Build points of 7 and a ShellShort left weapon are set just before winning, so the
            // save and Continue can be checked for them.
            storage.setGlobalIntegerVariable("BuildPoints", 7);
            ingame.Simulation.LocalPlayerSentinel.ReplaceLeftWeapon(new ResearchTree.ResearchItem { SubType = (int)Weapon.WeaponType.ShellShort });
            yield return WinToMissionList(game);

            string autosave = Path.Combine(GameHarness.StorageRoot, "OuterRimStorage", "autosave.sav");
            // The autosave file must exist exactly when signed in.
            Assert.Equal(signedIn, File.Exists(autosave));
            SaveGameData save = storage.latestSignedInPlayerGame();
            if (!signedIn)
            {
                Assert.Null(save);
                yield break;
            }
            // The save must belong to the signed-in gamer, be taken in the menus, and record the
            // campaign, the won map and the replaced weapon.
            Assert.Equal(storage.getSignedInGamer().Gamertag, save.PlayerTag);
            Assert.True(save.InMenus);
            Assert.Equal("Campaigns/Main", save.CampaignSettings);
            Assert.Equal("into_the_storm", save.MapSettings);
            Assert.Equal(Weapon.WeaponType.ShellShort, save.CurrentSentinel.LeftWeapon);
        }

        static IEnumerable Continue(SentinelGame game)
        {
            yield return GameHarness.ToMainMenu(game);
            var help = GameHarness.Field(GameHarness.Field(GameHarness.Sequence(game), "_menu"), "_microHelp");
            // The main menu's help text for its selected option must be the resume text, so that
            // Enter picks Continue.
            Assert.Equal("Resume your last saved campaign", GameHarness.Field(help, "_text"));
            yield return GameHarness.Press(Keys.Enter);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is ChooseCampaignMapSequence s && s.HasStarted());

            var missions = GameHarness.Sequence(game);
            var listed = Listed(missions).ToList();
            // Both the won mission and the one it unlocked must be listed; the saved 7 build
            // points come back as PersistedBuildPoints and the weapon as the campaign's override
            // sentinel.
            Assert.Contains(Settings_Campaign_Mission_10_Into_the_Storm, listed);
            Assert.Contains(Settings_Campaign_Mission_11_Phantom_Menace, listed);
            Assert.Equal(7, StorageManager.Instance().globalIntegerVariable("PersistedBuildPoints"));
            var campaign = GameHarness.Field(missions, "_campaign");
            Assert.Equal(Weapon.WeaponType.ShellShort, ((SentinelDefinition)GameHarness.Field(campaign, "_overrideSentinelDefinition")).LeftWeapon);
        }
    }
}
