/*
 * Runs the new-campaign menu screen for the screen sequencer. startSequence loads the screen's
 * settings asset, then its background, menu settings and fonts, and builds the menu helper; it
 * must run before any other member. Update forwards to the menu, HasFinished mirrors it, and Next
 * turns the chosen flow into the campaign's map list or the main menu.
 */
using System;
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SentinelSettings;

namespace TerrainTest.Gui
{
    /// <summary>
    /// The menu screen where the player starts a new campaign: tutorial, main, quick battle or
    /// arcade. Reached from the main menu and from the campaign screen.
    /// </summary>
    public class ShowStartNewCampaignSequence : IGuiSequence, IDisposable
    {
        private SequenceSettings _settings;
        private MenuSettings _menuSettings;
        private Texture2D _background;
        private bool _hasStarted;
        private GuiSequencer _sequencer;
        private MenuRenderHelper _menu;
        private Rectangle _rectangle;

        /// <param name="flow">The flow that led here (ShowNewCampaign or ChooseNewCampaign).</param>
        public ShowStartNewCampaignSequence(MenuSettings.FlowControl flow)
        {
        }

        /// <summary>
        /// The settings asset names every other asset loaded here, so it is loaded first.
        /// </summary>
        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/ShowStartNewCampaignSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);
            // The background stretches over the full viewport, not only the title-safe area.
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings,
                content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont),
                sequencer.Player());
        }

        /// <summary>
        /// Expects an open batch; the render-target overload opens one around it.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _menu.Draw(gameTime, spriteBatch);
        }

        /// <summary>
        /// Renders the screen into rt on black, then sets the back buffer as target again so later
        /// drawing goes to the screen.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
        {
            spriteBatch.GraphicsDevice.SetRenderTarget(rt);
            spriteBatch.GraphicsDevice.Clear(Color.Black);
            spriteBatch.Begin();
            Draw(gameTime, spriteBatch);
            spriteBatch.End();
            spriteBatch.GraphicsDevice.SetRenderTarget(null);
        }

        public bool Update(GameTime gameTime)
        {
            _menu.Update(gameTime);
            // Always false: the screen never asks to quit, and finishing is reported by
            // HasFinished.
            return false;
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        public void Dispose()
        {
            _background = null;
            // Needs startSequence to have run, since the menu is built there.
            _menu.Dispose();
            _menu = null;
        }

        public bool HasFinished()
        {
            return _menu.IsFinished;
        }

        /// <summary>
        /// The chosen campaign's mission list, or the main menu on back.
        /// </summary>
        public IGuiSequence Next()
        {
            // Each of the four campaign choices is passed on to pick the map; any other flow, such
            // as backing out, returns to the main menu.
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.Settings_Campaign_1_Tutorial:
                case MenuSettings.FlowControl.Settings_Campaign_2_Main:
                case MenuSettings.FlowControl.Settings_Quickstart_Standard:
                case MenuSettings.FlowControl.Settings_Arcade_Saga:
                    return new ChooseCampaignMapSequence(_menu.Flow());
                default:
                    return new MainMenuSequence();
            }
        }

        public GuiSequencer Sequencer()
        {
            return _sequencer;
        }

        public bool WantsFullControlRendering()
        {
            // False, so this screen does not ask for full control of rendering.
            return false;
        }
    }
}
