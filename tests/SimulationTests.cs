/*
 * Runs the game's simulation directly instead of through menus. Load creates a SimManager on the
 * arcade level, adds the ActorDefinitions that a test builds with Sentinel and Barrel, and runs
 * one update. Step advances by whole frames at a fixed 1/60 s, with _frame as the clock, so game
 * time keeps rising across calls; _sim and _frame are the shared state, and Load must run before
 * Step or TargetOf. TargetOf and GameHarness.Field read AI targets and other private fields by
 * reflection. The save test instead drives StorageManager across two runs that keep storage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using MultiTerrain;
using MultiTerrain.Log;
using MultiTerrain.PhysicsObjects.Vehicle;
using MultiTerrain.Render;
using TerrainTest;
using Xunit;
using Condition = MultiTerrain.Render.Condition;
using Race = MultiTerrain.Render.Race;

namespace Tests
{
    /// <summary>
    /// The rules the missions rest on: saves and their story variables, the AI's choice of target and
    /// how close it means to get, and projectiles doing damage, each through the game's own classes.
    /// </summary>
    public class SimulationTests
    {
        /// <summary>
        /// Set by Load and used by every simulation script after it.
        /// </summary>
        private SimManager _sim;
        /// <summary>
        /// Frames stepped so far in this test; Step derives game time from it, so time does not
        /// restart between calls.
        /// </summary>
        private int _frame;

        [Fact]
        public void SavesWrittenInOneRunComeBackInTheNextAsTheSignedInGamersLatestWithTheirVariables()
        {
            GameHarness.Run(UseGamerServices.Use, game => Save());
            GameHarness.Run(UseGamerServices.Use, game => Restore(), keepStorage: true);
        }

        private IEnumerable Save()
        {
            StorageManager storage = StorageManager.Instance();
            // Saving waits until a storage device is available.
            yield return GameHarness.WaitFor(() => storage.HasStorageDevice());
            string me = storage.getSignedInGamer().Gamertag;
            storage.setGlobalVariable("bridge_down", false);
            storage.setGlobalIntegerVariable("BuildPoints", 1);
            storage.persistGame(new SaveGameData { PlayerTag = me, MapSettings = "tutorial" }, StorageManager.SaveType.Autosave);
            // Two autosaves in a row must leave a single saved game, so the second replaces the
            // first.
            storage.persistGame(new SaveGameData { PlayerTag = me, MapSettings = "tutorial" }, StorageManager.SaveType.Autosave);
            Assert.Single(storage.signedInGamerSavedGames());

            // The variables change before the user save, and the restore expects exactly these
            // values: bridge_down true, ally_lost false, BuildPoints 2, Kills 5.
            storage.setGlobalVariable("bridge_down", true);
            storage.setGlobalVariable("ally_lost", false);
            storage.setGlobalIntegerVariable("BuildPoints", 2);
            storage.setGlobalIntegerVariable("Kills", 5);
            SaveGameData mine = new SaveGameData { PlayerTag = me, MapSettings = "arcade" };
            storage.persistGame(mine, StorageManager.SaveType.UserSave);

            // User saves are named to the second: the newest save, another gamer's, waits for the next one.
            yield return GameHarness.WaitFor(() => DateTime.Now.Second != mine.SaveTime.Second);
            // This other gamer's save is newer, but it must not come back as the signed-in gamer's
            // latest.
            storage.persistGame(new SaveGameData { PlayerTag = "someone else", MapSettings = "battlezone" }, StorageManager.SaveType.UserSave);
        }

        private IEnumerable Restore()
        {
            StorageManager storage = StorageManager.Instance();
            yield return GameHarness.WaitFor(() => storage.HasStorageDevice());
            // latest must be the signed-in gamer's newest save, the arcade user save, not the
            // other gamer's battlezone save.
            SaveGameData latest = storage.latestSignedInPlayerGame();
            Assert.Equal("arcade", latest.MapSettings);
            Assert.Equal(new[] { "bridge_down" }, latest.SetVariablesToTrue);
            Assert.Equal(new[] { "ally_lost" }, latest.SetVariablesToFalse);
            // The integer variables are compared as sorted key=value strings, so their stored
            // order does not matter.
            Assert.Equal(new[] { "BuildPoints=2", "Kills=5" }, latest.SetIntegerVariableValues.Select(v => v.Key + "=" + v.Value).OrderBy(v => v));
            // The gamer's list holds the user save before the autosave and leaves out the other
            // gamer's save.
            Assert.Equal(new[] { "arcade", "tutorial" }, storage.signedInGamerSavedGames().Select(s => s.MapSettings));
        }

        [Fact]
        public void HunterTakesItsClosingRangesFromBothWeaponsAndTargetsTheClosestEnemyItMayAttack()
        {
            GameHarness.Run(UseGamerServices.DoNotUse, game => Hunt(game));
        }

        private IEnumerable Hunt(SentinelGame game)
        {
            // The hunter stands at (150, 210), turned by pi radians, with a flame thrower on the
            // left and a chain gun on the right.
            ActorDefinition hunter = Sentinel("hunter", 150, 210, TargetSelectionType.Closest, Weapon.WeaponType.FlameThrower, Weapon.WeaponType.Chaingun);
            // MaximumAllWeapons closes to the range every weapon reaches, the smaller one, as the
            // asserts below show.
            hunter.AI.ClosingDistance = ClosingDistanceType.MaximumAllWeapons;
            hunter.LeftRightRotation = MathHelper.Pi;
            // Distances from the hunter: hidden 5 (untargettable), shielded 8 (invulnerable), prey
            // 30.
            ActorDefinition hidden = Barrel("hidden", Race.Green, 150, 205);
            hidden.AITargettable = false;
            ActorDefinition shielded = Barrel("shielded", Race.Red, 158, 210);
            shielded.Invulnerable = true;
            yield return Load(game, hunter, hidden, shielded, Barrel("prey", Race.Red, 150, 240));
            LogSentinel seeker = (LogSentinel)_sim.MatchingActorByName("hunter");

            // A weapon reaches its projectile's speed times its life less a second: the flame thrower
            // 15 x (2 - 1), the chain gun 160 x (10 - 1).
            Assert.Equal(1440f, seeker.CloseWithEnemiesRange(ClosingDistanceType.MaximumSingleWeapon));
            Assert.Equal(15f, seeker.CloseWithEnemiesRange(ClosingDistanceType.MaximumAllWeapons));
            // The percentage types scale the all-weapons range: 15 x 0.5 = 7.5 and 15 x 0.25 =
            // 3.75.
            Assert.Equal(7.5f, seeker.CloseWithEnemiesRange(ClosingDistanceType.FiftyPercentMaxAllWeapons));
            Assert.Equal(3.75f, seeker.CloseWithEnemiesRange(ClosingDistanceType.TwentyFivePercentMaxAllWeapons));
            // The behaviour stores its closing range squared: 15 x 15 = 225.
            Assert.Equal(15f * 15f, (float)GameHarness.Field(GameHarness.Field(seeker, "_behaviour"), "_range2"));

            // Nearer than the prey stand one it may not target and one it cannot hurt; the player stands farther.
            Step(1);
            // After one frame the hunter must pass over hidden and shielded and pick prey.
            Assert.Equal("prey", TargetOf("hunter"));

            // With its flame thrower overheated it drives up to the prey, then holds its motors locked.
            GameHarness.SetField(seeker.LeftArm, "_heat", 1f);
            GameHarness.SetField(seeker.LeftArm, "_overheated", true);
            // Up to 1200 frames are stepped until the hunter is within 14 of the prey, just inside
            // its 15 range; 240 more frames follow before every wheel must be locked.
            for (int i = 0; i < 1200 && Vector3.Distance(seeker.Position, _sim.MatchingActorByName("prey").Position) > 14f; i++)
                Step(1);
            Step(240);
            Assert.All(((DefaultTank)seeker.Body).Wheels, w => Assert.True(w.Locked));

            // Once the prey is gone it takes the next closest.
            _sim.MatchingActorByName("prey").TakeDamage(100);
            Step(2);
            Assert.Equal("player", TargetOf("hunter"));

            // A side's action may give it another AI, which closes to that AI's distance.
            _sim.Race(Race.Blue).addActionWithCondition(new MultiTerrain.Render.Action
            {
                ActionToApply = MultiTerrain.Render.Action.ActionType.SetBehaviour, ReinforcementsPiecesSettings = new List<string> { "hunter" },
                Condition = new Condition { CheckType = Condition.Check.True },
                AI = new AIDefinition { Type = BehaviourType.HunterSeeker, ClosingDistance = ClosingDistanceType.FiftyPercentMaxAllWeapons },
            });
            // The True condition lets the action apply on the next update; the new AI closes to
            // 7.5, stored as 7.5 x 7.5 = 56.25.
            Step(1);
            Assert.Equal(7.5f * 7.5f, (float)GameHarness.Field(GameHarness.Field(seeker, "_behaviour"), "_range2"));

            // A message action may name no sound.
            _sim.Race(Race.Blue).addActionWithCondition(new MultiTerrain.Render.Action
            {
                ActionToApply = MultiTerrain.Render.Action.ActionType.DisplayUserMessage, SetVariableTrue = "Hunt on",
                Condition = new Condition { CheckType = Condition.Check.True },
            });
            Step(1);
            // The queued message's text must be the action's SetVariableTrue value, even though no
            // sound is named.
            Assert.Contains((List<DesiredUserMessage>)GameHarness.Field(_sim, "_desiredMessages"), m => m.Text == "Hunt on");
        }

        [Fact]
        public void ProjectileHittingAnActorsBodyTakesItsPayloadOffItsHPAndTurnsPassiveAIsNearbyOnTheShooter()
        {
            GameHarness.Run(UseGamerServices.DoNotUse, game => Shoot(game));
        }

        private IEnumerable Shoot(SentinelGame game)
        {
            Weapon.WeaponType shell = Weapon.WeaponType.Shell, chaingun = Weapon.WeaponType.Chaingun;
            ActorDefinition near = Barrel("near", Race.Green, 200, 60), far = Barrel("far", Race.Green, 204, 60);
            // Both barrels get 40 HP, so the explosion's damage shows as distinct fractions.
            near.HP = far.HP = 40;
            // Three passive sentinels: buddy stands about 28 from the sentry, loner 135 from it.
            yield return Load(game, Sentinel("sentry", 125, 165, TargetSelectionType.PassiveGoActive, shell, chaingun),
                Sentinel("buddy", 105, 185, TargetSelectionType.PassiveGoActive, chaingun, chaingun),
                Sentinel("loner", 125, 300, TargetSelectionType.PassiveGoActive, chaingun, chaingun), near, far);
            LogSentinel player = _sim.LocalPlayerSentinel;
            Actor sentry = _sim.MatchingActorByName("sentry");
            Step(30);
            // After 30 frames with no shot, the passive sentry still has no target.
            Assert.Null(TargetOf("sentry"));

            // Fired from inside the shooter's own body, as a weapon fires, at the sentry's body.
            _sim.ProjectileManager.AddProjectile(player.Position, Vector3.Normalize(sentry.Position - player.Position), ProjectileType.Bullet, player.Id, player, 7);
            // Up to 30 frames until the hit lands; a payload of 7 against 40 HP leaves 33/40.
            for (int i = 0; i < 30 && sentry.HealthFraction() == 1f; i++)
                Step(1);
            Assert.Equal(33f / 40f, sentry.HealthFraction());
            Assert.Equal(1f, player.HealthFraction());
            Assert.Equal("player", TargetOf("sentry"));
            // Once hit, the sentry's selection switches from PassiveGoActive to Closest.
            Assert.Equal(TargetSelectionType.Closest, ((BehaviourHunterSeeker)GameHarness.Field(sentry, "_behaviour")).TargetSelectionType);
            // A passive friend within 100 joins in; one farther away does not hear it.
            Assert.Equal("player", TargetOf("buddy"));
            Assert.Null(TargetOf("loner"));

            // An explosion hurts an actor more the deeper it reaches into it.
            Actor nearest = _sim.MatchingActorByName("near"), farther = _sim.MatchingActorByName("far");
            _sim.ProjectileManager.AddExplosion(nearest.Position, ProjectileManager.ExplosionSmoke.NoSmoke, ProjectileManager.ExplosionSize.Small);
            // A small explosion at near: far, 4 away, must keep at least 0.01 more health than
            // near, yet lose at least 1%.
            Assert.InRange(farther.HealthFraction(), nearest.HealthFraction() + 0.01f, 0.99f);

            // A shell thrower's barrel recoils backwards on every shot.
            Weapon barrel = ((LogSentinel)sentry).Physical.LeftArm;
            // At 0.1 s into each shot, the barrel bone must have moved along the rest pose's down
            // axis; the step to 0.5 s lets the animation run on before the next shot 1 s later.
            Matrix rest = (Matrix)GameHarness.Field(barrel, "_resetTransform");
            for (int shot = 0; shot < 15; shot++)
            {
                barrel.StartFireAnimation(new GameTime(TimeSpan.FromSeconds(shot), TimeSpan.Zero));
                barrel.PlayFireAnimation(new GameTime(TimeSpan.FromSeconds(shot + 0.1), TimeSpan.FromSeconds(0.1)));
                Matrix slid = ((Matrix[])GameHarness.Field(barrel, "_transforms"))[(int)GameHarness.Field(barrel, "_barrelBoneIndex")];
                Assert.True(Vector3.Dot(slid.Translation - rest.Translation, Vector3.TransformNormal(Vector3.Down, rest)) > 0, "shot " + shot);
                barrel.PlayFireAnimation(new GameTime(TimeSpan.FromSeconds(shot + 0.5), TimeSpan.FromSeconds(0.4)));
            }
        }

        [Fact]
        public void UpgradesReachAHoverSentinelsBodyAndALeftWeaponsRanges()
        {
            GameHarness.Run(UseGamerServices.DoNotUse, game => Upgrade(game));
        }

        private IEnumerable Upgrade(SentinelGame game)
        {
            // No extra actors are added, so the level's own sentinels are used, the first of them
            // on a hover body.
            yield return Load(game);
            LogSentinel hover = _sim.Actors.OfType<LogSentinel>().First(s => s.Body is DefaultHoverTank);
            hover.ReplaceBodyType(new ResearchTree.ResearchItem { SubType = (int)BodyType.SimpleRobotBoostOne });
            Assert.Equal(BodyType.SimpleRobotBoostOne, hover.CreateActorDefinition(1, 1).Sentinel.BodyType);

            // The player's plasma gun (reaching 140 x 7) gives way to a chain gun (160 x 9).
            LogSentinel player = _sim.LocalPlayerSentinel;
            player.ReplaceLeftWeapon(new ResearchTree.ResearchItem { SubType = (int)Weapon.WeaponType.Chaingun });
            Assert.Equal(1440f, player.LeftArm.Range);
            // With the chain gun on the left, the single-weapon range is the larger of the two arm
            // ranges and the all-weapons range the smaller.
            Assert.Equal(Math.Max(player.LeftArm.Range, player.RightArm.Range), player.CloseWithEnemiesRange(ClosingDistanceType.MaximumSingleWeapon));
            Assert.Equal(Math.Min(player.LeftArm.Range, player.RightArm.Range), player.CloseWithEnemiesRange(ClosingDistanceType.MaximumAllWeapons));
        }

        [Fact]
        public void ProjectileCastAsARayHitsOnlyWhatEachFramesStepReachesAndNeverItsShooter()
        {
            GameHarness.Run(UseGamerServices.DoNotUse, game => ShootRays(game));
        }

        private IEnumerable ShootRays(SentinelGame game)
        {
            Weapon.WeaponType chaingun = Weapon.WeaponType.Chaingun;
            yield return Load(game, Sentinel("sentry", 125, 165, TargetSelectionType.PassiveGoActive, chaingun, chaingun),
                Sentinel("loner", 125, 300, TargetSelectionType.PassiveGoActive, chaingun, chaingun));
            // Turning ModelAsBody off gives the ray mode that this test exercises.
            _sim.ProjectileManager.ModelAsBody = false;
            Actor sentry = _sim.MatchingActorByName("sentry"), loner = _sim.MatchingActorByName("loner");

            // Fired from inside the loner at the sentry 135 away, within a second's travel.
            _sim.ProjectileManager.AddProjectile(loner.Position, Vector3.Normalize(sentry.Position - loner.Position), ProjectileType.Bullet, loner.Id, loner, 7);
            Step(1);
            // One frame is not enough for the bullet to reach the sentry 135 away; up to 200 more
            // frames are stepped until it is hit.
            Assert.Equal(1f, sentry.HealthFraction());
            for (int i = 0; i < 200 && sentry.HealthFraction() == 1f; i++)
                Step(1);
            Assert.True(sentry.HealthFraction() < 1f);
            // Starting inside the loner must leave the loner unhurt.
            Assert.Equal(1f, loner.HealthFraction());
        }

        /// <summary>
        /// Loads the arcade level as Campaign does, adds the actors as if its map listed them, and runs
        /// the first update, which sets everything on the ground.
        /// </summary>
        private IEnumerable Load(SentinelGame game, params ActorDefinition[] actors)
        {
            // A fresh global variable pool, so each load starts without variables from earlier
            // runs.
            StorageManager.Instance().createNewGlobalVariablePool();
            _sim = SimManager.Create(game, "levels");
            _sim.AsyncLoadLevel("arcade", null, null);
            // AsyncLoadLevel returns before loading ends, so the script yields until Loaded is
            // true.
            yield return GameHarness.WaitFor(() => _sim.Loaded);
            foreach (ActorDefinition ad in actors)
                _sim.CreateActor(ad);
            Step(1);
        }

        private void Step(int frames)
        {
            // Game time is _frame / 60 s, with a 1/60 s step; for example, Step(2) from _frame 30
            // updates at 0.5 s and about 0.5167 s and leaves _frame at 32.
            for (int end = _frame + frames; _frame < end; _frame++)
                _sim.Update(new GameTime(TimeSpan.FromSeconds(_frame / 60.0), TimeSpan.FromSeconds(1 / 60.0)), Vector3.Zero);
        }

        private string TargetOf(string name)
        {
            // Reads the private _currentTarget of the named actor's behaviour; null means no
            // target.
            Actor target = (Actor)GameHarness.Field(GameHarness.Field(_sim.MatchingActorByName(name), "_behaviour"), "_currentTarget");
            return target == null ? null : target.Name;
        }

        private static ActorDefinition Sentinel(string name, float x, float z, TargetSelectionType selection, Weapon.WeaponType left, Weapon.WeaponType right)
        {
            // Every such sentinel is on the blue side with 40 HP and a hunter-seeker AI; x and z
            // give its ground position.
            return new ActorDefinition
            {
                Name = name, Type = ActorType.Sentinel, Race = Race.Blue, HP = 40, Position = new Vector2(x, z),
                Sentinel = new SentinelDefinition { LeftWeapon = left, RightWeapon = right },
                AI = new AIDefinition { Type = BehaviourType.HunterSeeker, TargetSelection = selection },
            };
        }

        private static ActorDefinition Barrel(string name, Race race, float x, float z)
        {
            // Barrels get 5 HP, so the tests' 100 damage is far more than one needs.
            return new ActorDefinition { Name = name, Type = ActorType.Barrel, Race = race, HP = 5, Position = new Vector2(x, z) };
        }
    }
}
