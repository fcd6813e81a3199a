/*
 * Counts frames drawn per second and draws the count as three digits near the top-left corner.
 * Update adds up elapsed game time and, once more than a second has built up, copies the frame
 * tally into frameRate and resets the tally. Draw adds one to the tally each time it runs and
 * shows the count from the last completed second. Because counting happens in Draw and the
 * rollover in Update, the number shown is draws per second, not updates. Each digit is drawn
 * twice, first in black one pixel down and right, then in its own color, which gives a drop
 * shadow.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace TerrainTest
{
    /// <summary>
    /// A simple frame rate counter component for XNA games.
    /// </summary>
    public class FrameRateCounter : DrawableGameComponent
    {
        ContentManager content;
        SpriteBatch spriteBatch;
        SpriteFont spriteFont;

        /// <summary>
        /// Holds the strings "0" to "9" so Draw can index a prebuilt digit string instead of
        /// calling ToString every frame.
        /// </summary>
        string[] numbers;
        /// <summary>
        /// Color per digit value: zero is drawn white, every other digit blue, so 060 shows white,
        /// blue, white.
        /// </summary>
        Color[] colors;

        int frameRate = 0;
        int frameCounter = 0;
        TimeSpan elapsedTime = TimeSpan.Zero;

        public FrameRateCounter(Game game)
            : base(game)
        {
            content = game.Content;
            numbers = new string[10];
            colors = new Color[10];
            for (int i = 0; i < 10; i++)
            {
                numbers[i] = i.ToString();
                colors[i] = Color.Blue;
            }
            // reset the first color
            colors[0] = Color.White;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            spriteFont = content.Load<SpriteFont>("Fonts/debugfps");
        }

        public override void Update(GameTime gameTime)
        {
            elapsedTime += gameTime.ElapsedGameTime;

            if (elapsedTime > TimeSpan.FromSeconds(1))
            {
                // Subtracts one second rather than resetting to zero so leftover time carries into
                // the next window; the strict greater-than means exactly 1.0 s does not yet roll
                // over.
                elapsedTime -= TimeSpan.FromSeconds(1);
                frameRate = frameCounter;
                frameCounter = 0;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            frameCounter++;

            // Caps the value at three digits; at 1000 or more div100 would reach 10 and index past
            // the ten-entry arrays.
            if ( frameRate >= 1000 )
            {
                frameRate	= 999;
            }
            // Splits the rate into decimal digits: for 347, div100 = 3, div10 = (347 - 300) / 10 =
            // 4, div1 = 347 - 300 - 40 = 7.
            int div100	= frameRate / 100;
            int div10	= ( frameRate - div100 * 100 ) / 10;
            int div1	= frameRate - div100 * 100 - div10 * 10;
            spriteBatch.Begin();
            spriteBatch.DrawString( spriteFont, numbers[div100], 
                                   new Vector2( 33, 33 ), Color.Black );
            spriteBatch.DrawString( spriteFont, numbers[div100], 
                                   new Vector2( 32, 32 ), colors[div100] );
            
            // Each digit's x offset adds the measured width of the digits before it, so digits of
            // different widths sit side by side.
            spriteBatch.DrawString( spriteFont, numbers[div10], 
                                   new Vector2( 33 + spriteFont.MeasureString( numbers[div100] ).X, 33 ), Color.Black );
            spriteBatch.DrawString( spriteFont, numbers[div10], 
                                   new Vector2( 32+ spriteFont.MeasureString( numbers[div100] ).X, 32 ), colors[div10] );

            spriteBatch.DrawString( spriteFont, numbers[div1], 
                                   new Vector2( 33 + spriteFont.MeasureString( numbers[div100] ).X + spriteFont.MeasureString( numbers[div10] ).X, 33), Color.Black );
            spriteBatch.DrawString( spriteFont, numbers[div1], 
                                   new Vector2( 32 + spriteFont.MeasureString( numbers[div100] ).X + spriteFont.MeasureString( numbers[div10] ).X, 32 ), colors[div1] );
            spriteBatch.End();
        }
    }
}
