using System;
using System.Collections;
using System.Reflection;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ErrorReporting
{
    /// <summary>
    /// The crash screen: shows the exception that ended the game, its message and stack trace,
    /// and exits on a key or button press.
    /// </summary>
    public class ExceptionGame : Game
    {
        readonly Exception _exception;
        SpriteBatch _spriteBatch;
        SpriteFont _font;
        string _text;
        Keys[] _previousKeys;
        GamePadState _previousPad;

        public ExceptionGame(Exception exception)
        {
            _exception = exception;
            // MonoGame keeps the GL contexts of the game that crashed to dispose later; they are gone
            // with its window and would crash this game's device.
            var disposeContexts = typeof(GraphicsDevice).GetField("_disposeContexts", BindingFlags.NonPublic | BindingFlags.Static);
            ((IList)disposeContexts.GetValue(null)).Clear();
            new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 1280, PreferredBackBufferHeight = 720 };
            Content.RootDirectory = "Content";
            Console.Error.WriteLine(exception);
        }

        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            _font = Content.Load<SpriteFont>("Fonts/debugfps");
            _font.DefaultCharacter = '?';
            _text = _exception.ToString();
            _previousKeys = Keyboard.GetState().GetPressedKeys();
            _previousPad = GamePad.GetState(PlayerIndex.One);
        }

        protected override void Update(GameTime gameTime)
        {
            Keys[] keys = Keyboard.GetState().GetPressedKeys();
            GamePadState pad = GamePad.GetState(PlayerIndex.One);
            bool buttonPressed = Enum.GetValues<Buttons>().Any(b => pad.IsButtonDown(b) && _previousPad.IsButtonUp(b));
            if (buttonPressed || keys.Except(_previousKeys).Any())
                Exit();
            _previousKeys = keys;
            _previousPad = pad;
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.DarkBlue);
            _spriteBatch.Begin();
            _spriteBatch.DrawString(_font, _text, new Vector2(16, 16), Color.White);
            _spriteBatch.End();
            base.Draw(gameTime);
        }
    }
}
