using System.Collections;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using TerrainTest;
using TerrainTest.Gui;
using Xunit;

namespace Tests
{
    public class TitleScreenTests
    {
        [Fact]
        public void TitleScreenShowsVersionAndCopyrightAndEnterLeadsToTheMainMenu()
        {
            GameHarness.Run(UseGamerServices.Use, Script);
        }

        static IEnumerable Script(SentinelGame game)
        {
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is StartButtonSequence s && s.HasStarted());
            var title = GameHarness.Sequence(game);
            Assert.Equal("Press Start", GameHarness.Field(title, "_startButtonString"));
            Assert.StartsWith("TerrainTest 1.0", (string)GameHarness.Field(title, "_versionInfo"));
            Assert.Contains("Copyright", (string)GameHarness.Field(title, "_copyrightInfo"));

            // Press holds Enter down for three frames and then releases it.
            yield return GameHarness.Press(Keys.Enter);
            // This waits only for the main menu to become the current sequence, not for it to have
            // started.
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is MainMenuSequence);
        }
    }
}
