using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain;
using MultiTerrain.Log;
using SentinelSettings;
using TerrainTest;
using TerrainTest.Gui;
using Xunit;

namespace Tests
{
    public class CampaignTests
    {
        /// <summary>
        /// The main campaign's mission loads its level with the player's sentinel, three enemies and other
        /// actors. Shells dropped onto the enemy sentinels destroy them; the player's side wins, the summary
        /// shows and Space, once it may, returns to the campaign's mission list.
        /// </summary>
        [Fact]
        public void DestroyingTheEnemiesWinsAndSpaceReturnsToTheMissionList()
        {
            GameHarness.Run(UseGamerServices.Use, game => WinMission(game));
        }

        static IEnumerable WinMission(SentinelGame game)
        {
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.ChooseCampaign);
            SimManager sim = ((IngameSequence)GameHarness.Sequence(game)).Simulation;
            Assert.Equal("into_the_storm", GameHarness.Field(sim, "_level"));
            Assert.NotNull(sim.LocalPlayerSentinel);
            Assert.Equal(3, Enemies(sim).Count());
            Assert.Contains(sim.Actors, a => !(a is LogSentinel));

            // Each frame draws its projectiles from a new vertex buffer and releases the last frame's.
            Actor player = sim.LocalPlayerSentinel;
            sim.ProjectileManager.AddProjectile(player.TopPosition + 10 * Vector3.Up, Vector3.Up, ProjectileType.Bullet, player.Id, player, 1);
            yield return GameHarness.Frames(2);
            var drawn = (VertexBuffer)GameHarness.Field(sim.ProjectileManager, "_projectileVertexBuffer");
            yield return GameHarness.Frames(1);
            Assert.True(drawn.IsDisposed);
            yield return Destroy(game, sim, () => Enemies(sim).FirstOrDefault(), sim.LocalPlayerSentinel);
            Assert.True(sim.LocalPlayerRace().HasWon);
            yield return SummaryToMissionList(game);
        }

        /// <summary>
        /// Losing (the player's sentinel destroyed) shows the summary too; after Space the mission is chosen
        /// again and loads with the player's sentinel.
        /// </summary>
        [Fact]
        public void LosingShowsTheSummaryAndTheMissionCanBePlayedAgain()
        {
            GameHarness.Run(UseGamerServices.Use, game => LoseMission(game));
        }

        static IEnumerable LoseMission(SentinelGame game)
        {
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.ChooseCampaign);
            SimManager sim = ((IngameSequence)GameHarness.Sequence(game)).Simulation;
            var player = sim.LocalPlayerSentinel;
            yield return Destroy(game, sim, () => player.isDead() ? null : player, Enemies(sim).First());
            Assert.False(sim.LocalPlayerRace().HasWon);
            yield return SummaryToMissionList(game);
            yield return GameHarness.Choose(game, MenuSettings.FlowControl.Settings_Campaign_Mission_10_Into_the_Storm);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is IngameSequence s && s.HasStarted());
            var again = (IngameSequence)GameHarness.Sequence(game);
            yield return GameHarness.WaitFor(() => (bool)GameHarness.Field(again, "_loaded"));
            Assert.False(again.Simulation.LocalPlayerSentinel.isDead());
        }

        /// <summary>
        /// With the briefing closed and no input, the first-person view keeps its pitch.
        /// </summary>
        [Fact]
        public void WithoutInputTheFirstPersonViewKeepsItsPitch()
        {
            GameHarness.Run(UseGamerServices.Use, game => KeepPitch(game));
        }

        static IEnumerable KeepPitch(SentinelGame game)
        {
            yield return GameHarness.ToMission(game, MenuSettings.FlowControl.ChooseCampaign);
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            float pitch = (float)GameHarness.Field(ingame, "updownRot");
            yield return GameHarness.Frames(300);
            Assert.Equal(pitch, (float)GameHarness.Field(ingame, "updownRot"));
        }

        /// <summary>
        /// Drops shells onto each target the function names until none is left and a side has won.
        /// </summary>
        static IEnumerable Destroy(SentinelGame game, SimManager sim, System.Func<Actor> target, Actor shooter)
        {
            var ingame = (IngameSequence)GameHarness.Sequence(game);
            for (var t = target(); t != null; t = target())
            {
                sim.ProjectileManager.AddProjectile(t.TopPosition + 6 * Vector3.Up, Vector3.Down, ProjectileType.Shell, shooter.Id, shooter, 255);
                yield return GameHarness.Frames(2);
                yield return SkipMessages(ingame);
            }
            yield return GameHarness.WaitFor(() => sim.HasWinner);
        }

        /// <summary>
        /// The summary shows; Space, two seconds on, returns to the campaign's mission list.
        /// </summary>
        static IEnumerable SummaryToMissionList(SentinelGame game)
        {
            var summary = (GameSummaryControl)GameHarness.Field(GameHarness.Sequence(game), "_gameSummaryControl");
            yield return GameHarness.WaitFor(() => summary.IsActive());
            var shown = System.Diagnostics.Stopwatch.StartNew();
            yield return GameHarness.WaitFor(() => shown.Elapsed.TotalSeconds > 2.5);
            yield return GameHarness.Press(Keys.Space);
            yield return GameHarness.WaitFor(() => GameHarness.Sequence(game) is ChooseCampaignMapSequence s && s.HasStarted());
        }

        /// <summary>
        /// Dismisses the mission's messages with Enter, as a player does.
        /// </summary>
        static IEnumerable SkipMessages(IngameSequence ingame)
        {
            var messages = (IGuiControl)GameHarness.Field(ingame, "_messageDisplayControl");
            yield return GameHarness.Frames(2);
            while (messages.IsActive())
            {
                yield return GameHarness.Press(Keys.Enter);
                yield return GameHarness.Frames(2);
            }
        }

        static IEnumerable<LogSentinel> Enemies(SimManager sim)
        {
            return sim.Actors.OfType<LogSentinel>().Where(a => a.Race != sim.LocalPlayerRace() && !a.isDead());
        }
    }
}
