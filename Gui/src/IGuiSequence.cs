/*
 * Defines one sequence run by GuiSequencer: it is started with the sequencer, device and content,
 * then updated and drawn until HasFinished is true, then asked for its Next and disposed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Gui
{
    public interface IGuiSequence : IDisposable
    {
        void startSequence(GameTime gameTime, GuiSequencer sequencer, GraphicsDevice device, ContentManager content);
        void Draw(GameTime gameTime, SpriteBatch spriteBatch);
        void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D renderTarget);
        bool WantsFullControlRendering();
        bool Update(GameTime gameTime);

        bool HasStarted();
        bool HasFinished();

        IGuiSequence Next();
        GuiSequencer Sequencer();
    }
}
