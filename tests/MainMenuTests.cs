using System.Collections;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using SentinelSettings;
using TerrainTest;
using TerrainTest.Gui;
using Xunit;

namespace Tests
{
    public class MainMenuTests
    {
        /// <summary>
        /// Runs the main menu on its rippling quad: every frame draws through shared/RippleFlat.
        /// </summary>
        [Fact]
        public void MenuMovesItsHighlightWithHelpRefusesContinueWithoutASaveAndLeavesForTheChosenScreen()
        {
            GameHarness.Run(UseGamerServices.Use, Script);
        }

        static IEnumerable Script(SentinelGame game)
        {
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is StartButtonSequence s && s.HasStarted());
            yield return GameHarness.Press(Keys.Enter);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is MainMenuSequence s && s.HasStarted());
            var mainMenu = GameHarness.Sequence(game);
            var menu = (MenuRenderHelper)GameHarness.Field(mainMenu, "_menu");
            var help = GameHarness.Field(menu, "_microHelp");

            Assert.Equal(0, menu.CurrentSelection);
            Assert.Equal(MenuSettings.FlowControl.Continue, menu.Flow());
            Assert.Equal("There are no saved games available", GameHarness.Field(help, "_text"));
            yield return GameHarness.Press(Keys.Enter);
            yield return GameHarness.Frames(10);
            Assert.False(mainMenu.HasFinished());

            yield return GameHarness.Hold(Keys.Down, () => menu.CurrentSelection != 0);
            var options = ((MenuSettings)GameHarness.Field(menu, "_settings")).Option;
            Assert.NotEqual(MenuSettings.FlowControl.Continue, menu.Flow());
            Assert.Equal(options[menu.CurrentSelection].BigText, GameHarness.Field(help, "_text"));

            yield return GameHarness.Press(Keys.Escape);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is ExitGameSequence);
        }
    }
}
