/*
 * An inert stage: starting, drawing and disposing do nothing. It reports that it has started but
 * never that it has finished, returns null from Next, and returns true from Update, where the
 * other stages shown here return false.
 */
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SentinelSettings;
using MultiTerrain.Log;
using TerrainTest.Log;

namespace TerrainTest.Gui
{
    public class ExitGameConfirmedSequence : IGuiSequence
    {
  		public ExitGameConfirmedSequence()
		{
		} 

		public void startSequence( GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
		}

		public void Draw( GameTime gameTime, SpriteBatch spriteBatch)
		{
		}

		public void Draw( GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D rt)
		{
		}


		public bool Update( GameTime gameTime )
		{
			// Returns true on every call, unlike the other sequences shown, which always return
			// false.
			return true;
		}

		public bool HasStarted()
		{
			return true;
		}

		public void Dispose()
		{
		}

		public bool HasFinished()
		{
			// Never reports finished.
			return false;
		}
		public IGuiSequence Next()
		{
			return null;
		}

		public GuiSequencer Sequencer()
		{
			return _sequencer;
		}



		public bool WantsFullControlRendering()
		{
			return false ;
		}

		SequenceSettings				_settings;
		MenuSettings					_menuSettings;
		
		GuiSequencer					_sequencer;							// associated sequencer
	}
}
