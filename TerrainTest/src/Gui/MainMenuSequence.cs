/*
 * Runs the main menu screen as one step in a chain of GUI sequences. startSequence loads the
 * settings asset first, because its values name the background, menu layout and fonts. It also
 * builds the menu helper, a quad vertex buffer, an off-screen target and the ripple effect, so it
 * must run before the other members. In full-control drawing, the menu is drawn into the
 * off-screen target, which then textures a swaying, rippling quad over the background. Update only
 * advances the menu helper; once the helper reports it is finished, Next turns the chosen flow
 * value into the following sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using SentinelSettings;
using Gui;
using Microsoft.Xna.Framework.Input;

namespace TerrainTest.Gui
{
    /// <summary>
    /// The first page, the main menu.
    /// </summary>
    public class MainMenuSequence : IGuiSequence
    {
        #region Member Variables
        SequenceSettings _settings = null;
        MenuSettings _menuSettings = null;
        Texture2D _background = null;
        bool _hasStarted;
        bool _finished;
        GuiSequencer _sequencer = null;
        MenuRenderHelper _menu = null;
        /// <summary>
        /// Covers the whole viewport; it is the background's destination and sets the off-screen
        /// target's size.
        /// </summary>
        Rectangle _rectangle;
        /// <summary>
        /// Holds the six vertices from createVertices, drawn as two triangles.
        /// </summary>
        VertexBuffer _vertexBuffer;
        RenderTarget2D _menuRenderTarget;
        Effect _effect;
        #endregion

        #region Constructors
        public MainMenuSequence()
        {
        }
        #endregion

        #region IGuiSequence Members

        public void startSequence(GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
        {
            _hasStarted = true;
            _finished = false;
            _sequencer = sequencer;
            _settings = content.Load<SequenceSettings>("sequence/MainMenuSequence");
            _background = content.Load<Texture2D>(_settings.BackgroundTexture);
            _menuSettings = content.Load<MenuSettings>(_settings.MenuSettings);
            _rectangle = new Rectangle(0, 0, graphics.Viewport.Width, graphics.Viewport.Height);
            _menu = new MenuRenderHelper(this, graphics, content, _menuSettings, content.Load<SpriteFont>(_settings.LargeFont), content.Load<SpriteFont>(_settings.ControlFont), sequencer.Player());

            // A capacity of six fits the two triangles of one quad.
            List<VertexPositionNormalTexture> verts = new List<VertexPositionNormalTexture>(6);
            createVertices(verts);
            // WriteOnly suits this buffer because its data is set once here and never read back.
            _vertexBuffer = new VertexBuffer(graphics, typeof(VertexPositionNormalTexture), verts.Count, BufferUsage.WriteOnly);
            _vertexBuffer.SetData<VertexPositionNormalTexture>(verts.ToArray());

            _menuRenderTarget = new RenderTarget2D(graphics, _rectangle.Width, _rectangle.Height);

            // World is set here to a fixed 45 degree turn, but the full-control Draw replaces it
            // every frame.
            _effect = content.Load<Effect>(@"shared/RippleFlat");
            _effect.Parameters["World"].SetValue(Matrix.CreateRotationY(MathHelper.ToRadians(45.0f)));
            // The camera sits 1.5 units in front of the unit quad, so with a 45 degree field of
            // view the quad fills part of the screen.
            _effect.Parameters["View"].SetValue(Matrix.CreateLookAt(new Vector3(0, 0, -1.5f), Vector3.Zero, Vector3.Up));
            _effect.Parameters["Projection"].SetValue(Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), graphics.Viewport.AspectRatio, 0.1f, 10f));

        }

        /// <summary>
        /// Builds a unit square centred on the origin in the XY plane from two triangles, repeating
        /// the shared corners. The camera looks along +Z, so screen-right is -X; putting u=1 at
        /// x=-0.5 keeps the menu image from appearing mirrored.
        /// </summary>
        private void createVertices(List<VertexPositionNormalTexture> verts)
        {
            verts.Add(new VertexPositionNormalTexture()
            {
                Position = new Vector3(-0.5f, -0.5f, 0),
                TextureCoordinate = new Vector2(1, 1),
                Normal = Vector3.Forward
            });
            verts.Add(new VertexPositionNormalTexture()
            {
                Position = new Vector3(0.5f, -0.5f, 0),
                TextureCoordinate = new Vector2(0, 1),
                Normal = Vector3.Forward
            });
            verts.Add(new VertexPositionNormalTexture()
            {
                Position = new Vector3(-0.5f, 0.5f, 0),
                TextureCoordinate = new Vector2(1, 0),
                Normal = Vector3.Forward
            });
            verts.Add(new VertexPositionNormalTexture()
            {
                Position = new Vector3(-0.5f, 0.5f, 0),
                TextureCoordinate = new Vector2(1, 0),
                Normal = Vector3.Forward
            });
            verts.Add(new VertexPositionNormalTexture()
            {
                Position = new Vector3(0.5f, -0.5f, 0),
                TextureCoordinate = new Vector2(0, 1),
                Normal = Vector3.Forward
            });
            verts.Add(new VertexPositionNormalTexture()
            {
                Position = new Vector3(0.5f, 0.5f, 0),
                TextureCoordinate = new Vector2(0, 0),
                Normal = Vector3.Forward
            });
        }

        /// <summary>
        /// Flat path: stretches the background over the viewport and draws the menu on top, with no
        /// Begin or End, so the caller's sprite batch must already be begun.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_background, _rectangle, Color.White);
            _menu.Draw(gameTime, spriteBatch);
        }

        /// <summary>
        /// Full-control path in two passes: the menu goes alone into _menuRenderTarget, then the
        /// background and the textured quad go into rt.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
        {
            GraphicsDevice dev = spriteBatch.GraphicsDevice;
            dev.SetRenderTarget(_menuRenderTarget);
            // A transparent clear leaves the space around the menu see-through, so the background
            // shows through the quad under alpha blending.
            dev.Clear(Color.Transparent);
            spriteBatch.Begin();
            _menu.Draw(gameTime, spriteBatch);
            spriteBatch.End();


            // Switching away from _menuRenderTarget here is also what lets it be bound as the
            // effect's texture below.
            dev.SetRenderTarget(rt);
            dev.Clear(Color.Black);
            spriteBatch.Begin();
            spriteBatch.Draw(_background, _rectangle, Color.White);
            spriteBatch.End();
            // These states are set after the sprite batch ends. Culling is off so the quad stays
            // visible from either side as it turns.
            dev.BlendState = BlendState.AlphaBlend;
            dev.RasterizerState = RasterizerState.CullNone;
            if (_vertexBuffer != null)
            {
                dev.SetVertexBuffer(_vertexBuffer);
                _effect.Parameters["RippleTime"].SetValue((float)gameTime.TotalGameTime.TotalSeconds);
                // The angle is sin(t/20) times 15 degrees, swinging between -15 and +15 degrees
                // with a period of about 126 seconds; at t=0 it is zero.
                _effect.Parameters["World"].SetValue(Matrix.CreateRotationY(
                    (float)Math.Sin(gameTime.TotalGameTime.TotalSeconds / 20.0) * MathHelper.ToRadians(15.0f)));
                _effect.Parameters["BlockTexture"].SetValue(_menuRenderTarget);
                foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // With six vertices this draws 6/3 = 2 triangles.
                    dev.DrawPrimitives(PrimitiveType.TriangleList, 0, _vertexBuffer.VertexCount / 3);
                }
            }
            // Returns drawing to the back buffer for whatever is drawn next.
            spriteBatch.GraphicsDevice.SetRenderTarget(null);
        }

        public bool Update(GameTime gameTime)
        {
            // Menu input and state advance here; this sequence reports false every time.
            _menu.Update(gameTime);
            return false;
        }

        public bool HasStarted()
        {
            return _hasStarted;
        }

        /// <summary>
        /// Frees the vertex buffer and render target created in startSequence, while the background
        /// and effect came from the content manager and are only dropped. Calling this before
        /// startSequence throws, because _menu is still null.
        /// </summary>
        public void Dispose()
        {
            _background = null;
            _menu.Dispose();
            _menu = null;
            _vertexBuffer.Dispose();
            _menuRenderTarget.Dispose();
            _effect = null;
        }

        public bool HasFinished()
        {
            // Finishes when the menu helper says so, since _finished is only ever set to false
            // here.
            return _finished || _menu.IsFinished;
        }

        /// <summary>
        /// NewCampaign and ChooseMultiplayer create the same sequence type and are told apart by
        /// the flow value passed in. Any flow value not listed returns null.
        /// </summary>
        public IGuiSequence Next()
        {
            switch (_menu.Flow())
            {
                case MenuSettings.FlowControl.Continue:
                    return new ContinueCampaignSequence();
                case MenuSettings.FlowControl.Exit:
                    return new ExitGameSequence();
                case MenuSettings.FlowControl.ChooseCampaign:
                    return new ChooseCampaignSequence();
                case MenuSettings.FlowControl.NewCampaign:
                    return new ChooseCampaignMapSequence(MenuSettings.FlowControl.NewCampaign);
                case MenuSettings.FlowControl.ShowNewCampaign:
                    return new ShowStartNewCampaignSequence(MenuSettings.FlowControl.ShowNewCampaign);
                case MenuSettings.FlowControl.ChooseMultiplayer:
                    return new ChooseCampaignMapSequence(MenuSettings.FlowControl.ChooseMultiplayer);
                case MenuSettings.FlowControl.PurchaseGame:
                    return new PurchaseGameSequence();
                case MenuSettings.FlowControl.Options:
                    return new OptionsMenuSequence();
                case MenuSettings.FlowControl.Controller:
                    return new ShowControllerSequence();
                case MenuSettings.FlowControl.Credits:
                    return new ShowCreditsSequence();
            }
            return null;
        }

        public GuiSequencer Sequencer()
        {
            return _sequencer;
        }

        public bool WantsFullControlRendering()
        {
            return true;
        }
        #endregion
    }
}
