/*
 * Loads the arcade level into a running game through a harness coroutine, then checks the terrain
 * and the rendered picture. LoadArcade creates a fresh global variable pool and a SimManager,
 * starts the asynchronous load, waits until Loaded is set, and then steps 60 frames of 1/60 s.
 * Both tests yield that loader first and only afterwards read the shared _sim field. One test
 * checks the terrain's sizes, its water layer, and that every physics body rests near the ground.
 * The other draws the scene into a render target, runs a three-pass bloom chain of sprite-batch
 * draws, and samples pixels from the results.
 */
using System;
using System.Collections;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MultiTerrain;
using MultiTerrain.Log;
using MultiTerrain.Render;
using TerrainTest;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A level loaded as Campaign loads it (SimManager.Create(game, "levels"), then AsyncLoadLevel), inside the game.
    /// </summary>
    public class TerrainTests
    {
        /// <summary>
        /// Assigned only by LoadArcade, so it is null until a test has yielded that loader.
        /// </summary>
        private SimManager _sim;

        private IEnumerable LoadArcade(SentinelGame game)
        {
            StorageManager.Instance().createNewGlobalVariablePool();
            _sim = SimManager.Create(game, "levels");
            _sim.AsyncLoadLevel("arcade", null, null);
            // The 60 updates that follow add one simulated second, with total time i/60 and
            // elapsed time 1/60 per step, and the camera at the origin.
            yield return GameHarness.WaitFor(() => _sim.Loaded);
            for (int i = 0; i < 60; i++)
                _sim.Update(new GameTime(TimeSpan.FromSeconds(i / 60.0), TimeSpan.FromSeconds(1 / 60.0)), Vector3.Zero);
        }

        [Fact]
        public void LevelHasItsSizeAndItsActorsStandOnTheGround()
        {
            GameHarness.Run(UseGamerServices.DoNotUse, game => Load(game));
        }

        private IEnumerable Load(SentinelGame game)
        {
            yield return LoadArcade(game);
            Terrain terrain = _sim.Terrain;
            Assert.Equal(128f, terrain.Width);
            Assert.Equal(128f, terrain.Length);
            // The scaled sizes are three times the height-map sizes: 128 × 3 = 384.
            Assert.Equal(384f, terrain.ScaledWidth);
            Assert.Equal(384f, terrain.ScaledLength);
            Assert.True(terrain.HasWaterLayer);
            Assert.NotEmpty(_sim.Actors.OfType<LogSentinel>());
            // After a second of physics nothing has sunk into the ground, and the sentinels rest on it (on their wheels).
            foreach (Actor a in _sim.Actors.Where(a => a.HasBody))
            {
                Vector3 normal;
                float ground = terrain.HeightAt(a.Position.X, a.Position.Z, out normal);
                // The body's centre height plus its bounding box's lower offset gives its lowest
                // point; for example, a centre at 10 with Min.Y of -1.5 puts the bottom at 8.5.
                float bottom = a.Body.Position.Y + a.Body.Shape.BoundingBox.Min.Y;
                // Allows 0.05 of sinking, and a gap of up to 2 above the ground for sentinels or 6
                // for any other body.
                Assert.InRange(bottom - ground, -0.05f, a is LogSentinel ? 2f : 6f);
            }
        }

        [Fact]
        public void DrawsTheSceneOnceWithEveryEffect()
        {
            GameHarness.Run(UseGamerServices.DoNotUse, game => Draw(game));
        }

        private IEnumerable Draw(SentinelGame game)
        {
            yield return LoadArcade(game);
            GraphicsDevice device = game.GraphicsDevice;
            int w = device.PresentationParameters.BackBufferWidth, h = device.PresentationParameters.BackBufferHeight;
            // Builds colour targets without mipmaps and with a 24-bit depth, 8-bit stencil buffer.
            Func<int, int, RenderTarget2D> target = (tw, th) => new RenderTarget2D(device, tw, th, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            // The two bloom targets are half the back-buffer size in each direction.
            RenderTarget2D scene = target(w, h), bloom1 = target(w / 2, h / 2), bloom2 = target(w / 2, h / 2), final = target(w, h);
            Terrain terrain = _sim.Terrain;
            terrain.SetSharedRenderTargets(target(w, h), target(w, h), target(w, h),
                new RenderTarget2D(device, 4096, 4096, false, SurfaceFormat.Single, DepthFormat.Depth24));

            LogSentinel player = _sim.LocalPlayerSentinel;
            Vector3 eye = player.Position + new Vector3(-12, 6, -12);
            Matrix view = Matrix.CreateLookAt(eye, player.Position, Vector3.Up);
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, device.Viewport.AspectRatio, 1f, 800f);
            // Mirrors across the water plane with y' = 2·WaterHeight − y; for example, water at 5
            // and an eye at 20 give −10. The mirrored camera therefore uses Down as its up vector.
            Vector3 mirroredEye = new Vector3(eye.X, 2 * terrain.WaterHeight - eye.Y, eye.Z);
            Vector3 mirroredAt = new Vector3(player.Position.X, 2 * terrain.WaterHeight - player.Position.Y, player.Position.Z);
            terrain.ProjectionMatrix = projection;
            terrain.viewMatrix(view, eye);
            terrain.reflectionViewMatrix(Matrix.CreateLookAt(mirroredEye, mirroredAt, Vector3.Down));
            // Places the light camera 100 units back along SunDirection, looking at the player,
            // with an orthographic box 100 wide, 100 high and 0–300 deep.
            terrain.lightViewProjection(Matrix.CreateLookAt(player.Position - terrain.SunDirection * 100, player.Position, Vector3.Up)
                * Matrix.CreateOrthographic(100, 100, 0, 300));

            // Fires a missile from 3 units above the player, heading toward −X and −Z and slightly
            // upward, so that it appears in the drawn scene.
            _sim.ProjectileManager.AddProjectile(player.Position + new Vector3(0, 3, 0), Vector3.Normalize(new Vector3(-1, 0.3f, -1)), ProjectileType.Missile, 1, player, 1);
            _sim.Update(new GameTime(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1 / 60.0)), eye);
            terrain.Draw(new GameTime(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1 / 60.0)), scene);

            var content = game.Content;
            Effect extract = content.Load<Effect>("shared/BloomExtract"), blur = content.Load<Effect>("shared/GaussianBlur"), combine = content.Load<Effect>("shared/BloomCombine");
            extract.Parameters["BloomThreshold"].SetValue(0.25f);
            // Fifteen equal weights of 1/15 sum to 1. Their offsets run from −7 to +7 pixels,
            // converted to texture units by dividing by w, so the blur is horizontal only.
            blur.Parameters["SampleWeights"].SetValue(Enumerable.Repeat(1 / 15f, 15).ToArray());
            blur.Parameters["SampleOffsets"].SetValue(Enumerable.Range(-7, 15).Select(i => new Vector2(i / (float)w, 0)).ToArray());
            combine.Parameters["BloomIntensity"].SetValue(1f);
            combine.Parameters["BaseIntensity"].SetValue(1f);
            combine.Parameters["BloomSaturation"].SetValue(1f);
            combine.Parameters["BaseSaturation"].SetValue(1f);
            // The combine pass reads the unbloomed scene through BaseTexture, while the sprite it
            // draws is bloom2.
            combine.Parameters["BaseTexture"].SetValue(scene);
            var batch = new SpriteBatch(device);
            // Each pass draws its whole source into its destination through the given effect. The
            // order extract → blur → combine matters because each pass reads the previous pass's
            // output.
            foreach (var (source, destination, effect) in new[] { (scene, bloom1, extract), (bloom1, bloom2, blur), (bloom2, final, combine) })
            {
                device.SetRenderTarget(destination);
                batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, null, null, null, effect);
                batch.Draw(source, destination.Bounds, Color.White);
                batch.End();
            }
            // Unbinds the last target so that scene and final can be read back with GetData.
            device.SetRenderTarget(null);

            // Sky above, ground below, and the projectile's red cube somewhere in between.
            Color[] pixels = new Color[w * h];
            scene.GetData(pixels);
            // Pixels are indexed as x + y·w. These two samples take the middle column, 5 rows from
            // the top and 5 rows from the bottom.
            Color sky = pixels[w / 2 + 5 * w], ground = pixels[w / 2 + (h - 5) * w];
            Assert.True(sky.B > sky.R && sky.B > 150, "sky " + sky);
            Assert.True(ground.G > ground.R && ground.G > ground.B, "ground " + ground);
            Assert.Contains(pixels, p => p.R > 120 && p.G < 40 && p.B < 40);
            final.GetData(pixels);
            // Compares the same bottom pixel in the bloomed output against the green of the
            // unbloomed scene.
            Assert.True(pixels[w / 2 + (h - 5) * w].G > ground.G, "bloom brightens the ground");
            yield return null;
        }
    }
}
