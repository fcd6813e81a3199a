using System;
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using SentinelSettings;

namespace TerrainTest.Gui
{
	/// <summary>
	/// ExitGameSequence is the menu screen that asks the player to confirm leaving the game.
	/// </summary>
    public class ExitGameSequence : IGuiSequence, IDisposable
    {
        private SequenceSettings _settings;
        private MenuSettings _menuSettings;
        private Texture2D _background;
        private bool _hasStarted;
        private bool _finished;
        private GuiSequencer _sequencer;
        private MenuRenderHelper _menu;
        private Rectangle _rectangle;

        public ExitGameSequence()
        {
        }

        /// <summary>
        /// This function is called when the GuiSequencer objects updates the current sequence the first time.  Its used
        /// to load content which is needed by the current sequence.
        /// </summary>
        /// <param name="gt">Game time for the currently executing game cycle.</param>
        /// <param name="sequencer">The GuiSequencer calling this function.</param>
        /// <param name="graphics">A shared graphics device instance from the game.</param>
        /// <param name="content">A shared content manager instance.</param>
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/ExitGameSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings,
                content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont),sequencer.Player());
        }

        /// <summary>
        /// This function is used to draw the current sequence frame for the associated game cycle.
        /// </summary>
        /// <param name="gameTime">The game time instance for the associated game cycle.</param>
        /// <param name="spriteBatch">A sprite batch instance.  This one is distinct and <i>not</i> the SentinelApp instance.</param>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _menu.Draw(gameTime, spriteBatch);
        }


        /// <summary>
        /// This function is used to draw the current sequence frame for the associated game cycle and a render-target destination.
        /// </summary>
        /// <param name="gameTime">The game time instance for the associated game cycle.</param>
        /// <param name="spriteBatch">A sprite batch instance.  This one is distinct and <i>not</i> the SentinelApp instance.</param>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
        {
            spriteBatch.GraphicsDevice.SetRenderTarget(rt);
            spriteBatch.GraphicsDevice.Clear(Color.Black);
            spriteBatch.Begin();
            Draw(gameTime, spriteBatch);
            spriteBatch.End();
            spriteBatch.GraphicsDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// This function is used to update the associated sequence for the passed in game time.
        /// </summary>
        /// <param name="gameTime">The game time for the associated game cycle.</param>
        /// <returns>True if the sequence is still active and running, false otherwise.</returns>
        public bool Update(GameTime gameTime)
        {
            _menu.Update(gameTime);
            return false;
        }

        /// <summary>
        /// This function returns true if the current sequence instance is active.
        /// </summary>
        /// <returns>True if the sequence is currently running, false if not.</returns>
        public bool HasStarted()
        {
            return _hasStarted;
        }

        /// <summary>
        /// This function is used to dispose of the current sequence.
        /// </summary>
        public void Dispose()
        {
            _background = null;
            _menu = null;
        }

        /// <summary>
        /// This function determines if the current sequence has finished running.
        /// </summary>
        public bool HasFinished()
        {
            return _finished || _menu.IsFinished;
        }

        /// <summary>
        /// This function returns the next sequence that the GuiSequencer should play after the current sequence is finished.
        /// If the HasFinished function returns false, this function should return null.
        /// </summary>
        /// <returns>Another instance of IGuiSequence if the game should proceed to another screen of the game, null if not.</returns>
        public IGuiSequence Next()
        {
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.MainMenu:
                    return new MainMenuSequence();
                case MenuSettings.FlowControl.ExitGame:
                    return new ExitGameConfirmedSequence();
                default:
                    return null;
            }
        }
      
        /// <summary>
        /// Returns a reference to the GuiSequencer that this object was ran on.
        /// </summary>
        public GuiSequencer Sequencer()
        {
            return _sequencer;
        }

        /// <summary>
        /// This function, when overridden can return true to tell the GuiSequencer that its rendering all of the screen.
        /// </summary>
        public bool WantsFullControlRendering()
        {
            return false;
        }
    }
}
