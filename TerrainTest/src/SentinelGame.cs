using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using MultiTerrain.Log;
using TerrainTest.Gui;
using TomlinCraftEngine.Sound;

namespace TerrainTest
{
    /// <summary>
    /// The game: sets up the device, the storage manager, gamer services and sound, and hands
    /// every frame to the screen sequencer, which starts at the title screen.
    /// </summary>
    public class SentinelGame : Game
    {
        GraphicsDeviceManager _graphics;
        SpriteBatch _spriteBatch;
        GuiSequencer _sequencer;

        public SentinelGame(UseGamerServices useGamerServices)
        {
            _graphics = new GraphicsDeviceManager(this);
            _graphics.PreferredBackBufferWidth = 1280;
            _graphics.PreferredBackBufferHeight = 720;
            Content.RootDirectory = "Content";

            // The player is set before gamer services sign anyone in, so the sign-in binds the
            // storage device.
            StorageManager.CreateInstance(useGamerServices);
            StorageManager.Instance().Player = PlayerIndex.One;
            if (useGamerServices == UseGamerServices.Use)
                Components.Add(new GamerServicesComponent(this));
#if DEBUG
            Components.Add(new FrameRateCounter(this));
#endif
        }

        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            SoundManager.Instance().LoadContent(Content);
            StackRen.ParticleEmitter.ContentManager(Content);
            _sequencer = new GuiSequencer(GraphicsDevice, Content, new StartButtonSequence(), this);
        }

        protected override void Update(GameTime gameTime)
        {
            if (_sequencer.Update(gameTime))
                Exit();
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            _sequencer.Draw(gameTime, _spriteBatch);
            base.Draw(gameTime);
        }
    }
}
