/*
 * Drives the real game through GameHarness.Run with coroutine scripts that yield harness steps,
 * such as menu choices, key and pad presses, waits on conditions and frame counts, to check the
 * screens reached from the main menu. Each screen script reaches the main menu, picks a flow,
 * waits until the matching sequence has started, reads its private fields by reflection, then
 * leaves and waits for the main menu again. The volume tests share the static fields _changedSfx
 * and _changedMusic between the script that sets them and the asserts that run after Run returns.
 * Before each run they set the SoundManager singleton's volumes to 0.5, because its values are
 * read again after a run ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using SentinelSettings;
using TerrainTest;
using TerrainTest.Gui;
using TomlinCraftEngine.Sound;
using Xunit;
using static Tests.GameHarness;

namespace Tests
{
    /// <summary>
    /// The screens reached from the main menu, each opened and left as a player does.
    /// </summary>
    public class MenuScreenTests
    {
        /// <summary>
        /// The file the options are expected in under the harness's storage root; the first volume
        /// test only checks that it exists.
        /// </summary>
        static string OptionsFile
        {
            get { return Path.Combine(StorageRoot, "OuterRimStorage", "OuterRimOptions.opt"); }
        }

        [Fact]
        public void OptionsChangeTheVolumesWhichAreSavedAndReadBackAtTheNextStart()
        {
            // Both volumes start at 0.5, so ChangeVolumes' thresholds (above 0.55, below 0.45)
            // show a real move in each direction.
            SoundManager.Instance().SfxVolume(0.5f);
            SoundManager.Instance().MusicVolume(0.5f);
            Run(UseGamerServices.Use, game => ChangeVolumes(game));
            Assert.True(File.Exists(OptionsFile));

            // A new start reads the volumes back when the profile signs in.
            SoundManager.Instance().SfxVolume(0.5f);
            // The volumes are reset to 0.5 before the restart, so the asserts below can only pass
            // if the changed values are loaded back.
            SoundManager.Instance().MusicVolume(0.5f);
            // keepStorage: true leaves the first run's storage in place, and the script only needs
            // to reach the main menu.
            Run(UseGamerServices.Use, game => ToMainMenu(game), keepStorage: true);
            Assert.Equal(_changedSfx, SoundManager.Instance().SfxVolume());
            Assert.Equal(_changedMusic, SoundManager.Instance().MusicVolume());
        }

        [Fact]
        public void WithoutGamerServicesChangedVolumesStayForTheSessionAndAreNotWritten()
        {
            SoundManager.Instance().SfxVolume(0.5f);
            SoundManager.Instance().MusicVolume(0.5f);
            // Without gamer services the running SoundManager still takes the change, but the
            // storage root is never created.
            Run(UseGamerServices.DoNotUse, game => ChangeVolumes(game));
            Assert.Equal(_changedSfx, SoundManager.Instance().SfxVolume());
            Assert.False(Directory.Exists(StorageRoot));
        }

        /// <summary>
        /// Written by ChangeVolumes inside a run and read by the tests after Run returns; they are
        /// static because the scripts are static.
        /// </summary>
        static float _changedSfx, _changedMusic;

        /// <summary>
        /// Raises the effects volume and lowers the music volume from 0.5 in Options, then leaves.
        /// </summary>
        static IEnumerable ChangeVolumes(SentinelGame game)
        {
            yield return ToMainMenu(game);
            yield return Choose(game, MenuSettings.FlowControl.Options);
            // Input is sent only once the options sequence reports that it has started.
            yield return WaitFor(() => Sequence(game) is OptionsMenuSequence s && s.HasStarted());
            // Hold keeps Right down until the effects volume exceeds 0.55.
            yield return Hold(Keys.Right, () => SoundManager.Instance().SfxVolume() > 0.55f);
            // Down is held until the options control's private focus field reads 1, which moves to
            // the music row; the value is reached through two reflection reads.
            yield return Hold(Keys.Down, () => (int)Field(Field(Sequence(game), "_control"), "focus") == 1);
            yield return Hold(Keys.Left, () => SoundManager.Instance().MusicVolume() < 0.45f);
            // The exact values reached are captured before leaving, so the tests compare against
            // them rather than against the thresholds.
            _changedSfx = SoundManager.Instance().SfxVolume();
            _changedMusic = SoundManager.Instance().MusicVolume();
            yield return Press(Keys.Escape);
            yield return WaitFor(() => Sequence(game) is MainMenuSequence);
            // Ten frames after the main menu returns, it must still be the current sequence.
            yield return Frames(10);
            Assert.IsType<MainMenuSequence>(Sequence(game));
        }

        [Fact]
        public void ControllerLayoutShowsItsPictureUntilBack()
        {
            // The controller screen's _instructions list must hold exactly one texture.
            Run(UseGamerServices.Use, game => OpenAndLeave<ShowControllerSequence>(game, MenuSettings.FlowControl.Controller, screen =>
                Assert.Single((List<Microsoft.Xna.Framework.Graphics.Texture2D>)Field(screen, "_instructions"))));
        }

        [Fact]
        public void CreditsScrollUpOverAChangingBackgroundUntilBack()
        {
            // Set by the first callback when the screen opens and compared in the second callback,
            // 20 frames later.
            float startY = 0, startBlend = 0;
            Run(UseGamerServices.Use, game => OpenAndLeave<ShowCreditsSequence>(game, MenuSettings.FlowControl.Credits,
                screen =>
                {
                    startY = FirstCreditY(screen);
                    startBlend = (float)Field(screen, "_blend");
                },
                screen =>
                {
                    // A smaller Y means the first credit moved up the screen, and the blend value
                    // must have changed.
                    Assert.True(FirstCreditY(screen) < startY);
                    Assert.NotEqual(startBlend, (float)Field(screen, "_blend"));
                }));
        }

        static float FirstCreditY(object screen)
        {
            // The credit list is read as an untyped IList, and each entry's Location field by
            // reflection, because only the Vector2's Y is needed.
            object first = ((IList)Field(screen, "_credits"))[0];
            return ((Microsoft.Xna.Framework.Vector2)first.GetType().GetField("Location").GetValue(first)).Y;
        }

        [Fact]
        public void PurchaseAsksForAProfileThatMayPurchaseAndBuysNothing()
        {
            // leaveWithPadA: true because this screen is left with pad A instead of Escape; the
            // error text is compared exactly.
            Run(UseGamerServices.Use, game => OpenAndLeave<PurchaseGameSequence>(game, MenuSettings.FlowControl.PurchaseGame, screen =>
                Assert.Equal("Please sign in with a profile\nthat may purchase content", Field(screen, "_errorText")), leaveWithPadA: true));
        }

        /// <summary>
        /// Shared screen script: opened runs as soon as a started T is current, later (if given)
        /// runs after 20 more frames, then the screen is left with Escape or pad A and the script
        /// waits for the main menu.
        /// </summary>
        static IEnumerable OpenAndLeave<T>(SentinelGame game, MenuSettings.FlowControl flow, System.Action<object> opened,
            System.Action<object> later = null, bool leaveWithPadA = false)
        {
            yield return ToMainMenu(game);
            yield return Choose(game, flow);
            // Both the type and HasStarted must hold, so the callbacks see a started screen.
            yield return WaitFor(() => Sequence(game) is T && Sequence(game).HasStarted());
            var screen = Sequence(game);
            opened(screen);
            yield return Frames(20);
            later?.Invoke(screen);
            yield return leaveWithPadA ? Pad.Press(Buttons.A) : Press(Keys.Escape);
            yield return WaitFor(() => Sequence(game) is MainMenuSequence);
        }

        [Fact]
        public void ExitAsksAndEndsTheGameOnceConfirmed()
        {
            // expectExit: true tells the harness that the game is meant to end during this run.
            Run(UseGamerServices.Use, game => ExitGame(game), expectExit: true);
        }

        static IEnumerable ExitGame(SentinelGame game)
        {
            yield return ToMainMenu(game);
            yield return Choose(game, MenuSettings.FlowControl.Exit);
            yield return WaitFor(() => Sequence(game) is ExitGameSequence s && s.HasStarted());
            // Choosing ExitGame on the confirm screen ends the game; the 100 frames give it time
            // to do so before the script ends.
            yield return Choose(game, MenuSettings.FlowControl.ExitGame);
            yield return Frames(100);
        }
    }
}
