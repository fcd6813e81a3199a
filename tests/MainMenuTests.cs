/*
 * Plays the main menu through the game's own input path, one script step per frame under
 * GameHarness, and reads private state by reflection to check it. It leaves the title screen and
 * checks that the first option is Continue, with help text saying there are no saves. It then
 * removes the end-scale randomness from the highlight's twinkle emitter and checks the particles
 * still alive. Enter on Continue must leave the menu up, and moving the highlight down must switch
 * the help to that option's big text. Escape opens the exit screen, which is drawn into a render
 * target, and the area under its prompt must hold WhiteSmoke pixels.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using SentinelSettings;
using StackGameSettings;
using StackRen;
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
            // Run fails the test if the game ends before this script has run to its end.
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

            // Run starts the game over a new storage folder, so there is no save and Continue has
            // nothing to load.
            Assert.Equal(0, menu.CurrentSelection);
            Assert.Equal(MenuSettings.FlowControl.Continue, menu.Flow());
            Assert.Equal("There are no saved games available", GameHarness.Field(help, "_text"));
            // The help panel's background must be at least one line tall to hold the text.
            Assert.True(((Rectangle)GameHarness.Field(help, "_microhelpbackgroundRect")).Height >= (float)GameHarness.Field(help, "_lineHeightOffset"));

            // The highlighted row's twinkles, once their end scale has no randomness, all end at that scale.
            var emitter = ((List<ParticleEmitter>)GameHarness.Field(menu, "_particleEmitter"))[0];
            var twinkle = (ParticleEmitterSettings)GameHarness.Field(emitter, "_settings");
            twinkle.EndScaleValueRandomness = 0;
            // The 120-frame wait lets the emitter produce particles under the changed settings.
            yield return GameHarness.Frames(120);
            var alive = ((List<Particle>)GameHarness.Field(emitter, "_particle")).Where(p => p.IsAlive).ToList();
            Assert.NotEmpty(alive);
            Assert.All(alive, p => Assert.Equal(twinkle.EndScaleValue, (float)GameHarness.Field(p, "_endScale")));

            // With no save, Enter on Continue is refused: ten frames later the main menu has still
            // not finished.
            yield return GameHarness.Press(Keys.Enter);
            yield return GameHarness.Frames(10);
            Assert.False(mainMenu.HasFinished());

            // The key is held rather than pressed because the menu samples it only now and then;
            // it is released once the highlight leaves row 0.
            yield return GameHarness.Hold(Keys.Down, () => menu.CurrentSelection != 0);
            var options = ((MenuSettings)GameHarness.Field(menu, "_settings")).Option;
            Assert.NotEqual(MenuSettings.FlowControl.Continue, menu.Flow());
            Assert.Equal(options[menu.CurrentSelection].BigText, GameHarness.Field(help, "_text"));

            yield return GameHarness.Press(Keys.Escape);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is ExitGameSequence s && s.HasStarted());

            // The exit menu's prompt is drawn over the menu's background, in its own colour.
            var exitMenu = GameHarness.Field(GameHarness.Sequence(game), "_menu");
            string prompt = ((MenuSettings)GameHarness.Field(exitMenu, "_settings")).Prompt;
            Vector2 at = (Vector2)GameHarness.Field(exitMenu, "_menuPosition");
            Vector2 size = ((SpriteFont)GameHarness.Field(exitMenu, "_font")).MeasureString(prompt);
            var viewport = game.GraphicsDevice.Viewport;
            using (var target = new RenderTarget2D(game.GraphicsDevice, viewport.Width, viewport.Height))
            {
                // The exit screen is drawn into this target instead of the back buffer so that its
                // pixels can be read back.
                GameHarness.Sequence(game).Draw(new GameTime(), new SpriteBatch(game.GraphicsDevice), target);
                var pixels = new Color[(int)size.X * (int)size.Y];
                // Only the rectangle where the prompt is measured to sit is read, with its size
                // truncated to whole pixels. One WhiteSmoke pixel in it is enough to pass.
                target.GetData(0, new Rectangle((int)at.X, (int)at.Y, (int)size.X, (int)size.Y), pixels, 0, pixels.Length);
                Assert.Contains(Color.WhiteSmoke, pixels);
            }
        }
    }
}
