using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using TerrainTest;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the real game in its window (under Xvfb in CI) and plays a script against it: the
    /// script yields once a frame, or yields a nested script, and presses keys as SDL events, so
    /// the game reads them through its own input path.
    /// </summary>
    static class GameHarness
    {
        public static string StorageRoot { get; private set; }

        /// <summary>
        /// Starts the game over a fresh storage folder unless keepStorage is set (a restart). The
        /// script must run to its end, or, with expectExit, the game must end before it does.
        /// </summary>
        public static void Run(UseGamerServices gamerServices, Func<SentinelGame, IEnumerable> script, bool keepStorage = false, bool expectExit = false)
        {
            if (!keepStorage || StorageRoot == null)
            {
                StorageRoot = Path.Combine(Path.GetTempPath(), "terraintest-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("XNA_STORAGE_ROOT", StorageRoot);
            }
            using (var game = new SentinelGame(gamerServices))
            {
                var runner = new ScriptRunner(game, script(game));
                game.Components.Add(runner);
                game.Run();
                if (runner.Failure != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(runner.Failure).Throw();
                Assert.True(runner.Finished != expectExit, expectExit ? "the game did not end" : "the game ended before the script did");
            }
            ((IList)typeof(GraphicsDevice).GetField("_disposeContexts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        public static IGuiSequence Sequence(SentinelGame game)
        {
            return (IGuiSequence)Field(game.Sequencer, "_currentSequence");
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static IEnumerable WaitFor(Func<bool> condition, int maxFrames = 1200)
        {
            for (int frame = 0; !condition(); frame++)
            {
                Assert.True(frame < maxFrames, "timed out waiting");
                yield return null;
            }
        }

        public static IEnumerable Frames(int count)
        {
            for (int i = 0; i < count; i++)
                yield return null;
        }

        /// <summary>
        /// Holds the key down for a few frames, as a person would, then lets it go.
        /// </summary>
        public static IEnumerable Press(Keys key, int holdFrames = 3)
        {
            PushKey(key, true);
            yield return Frames(holdFrames);
            PushKey(key, false);
            yield return Frames(3);
        }

        /// <summary>
        /// Holds the key down until the condition holds, for inputs sampled only now and then.
        /// </summary>
        public static IEnumerable Hold(Keys key, Func<bool> until)
        {
            PushKey(key, true);
            yield return WaitFor(until);
            PushKey(key, false);
            yield return Frames(3);
        }

        static void PushKey(Keys key, bool down)
        {
            byte[] ev = new byte[56];
            BitConverter.GetBytes(down ? 0x300 : 0x301).CopyTo(ev, 0);
            ev[12] = (byte)(down ? 1 : 0);
            BitConverter.GetBytes(SdlScanCode(key)).CopyTo(ev, 16);
            BitConverter.GetBytes(SdlKeyCode(key)).CopyTo(ev, 20);
            Assert.Equal(1, SDL_PushEvent(ev));
        }

        static int SdlScanCode(Keys key)
        {
            switch (key)
            {
                case Keys.Enter: return 40;
                case Keys.Escape: return 41;
                case Keys.Space: return 44;
                default:
                    return key >= Keys.A && key <= Keys.Z ? 4 + (key - Keys.A) : SdlKeyCode(key) & 0xFFFF;
            }
        }

        static int SdlKeyCode(Keys key)
        {
            switch (key)
            {
                case Keys.Enter: return 13;
                case Keys.Escape: return 27;
                case Keys.Space: return 32;
                case Keys.Right: return 0x4000004F;
                case Keys.Left: return 0x40000050;
                case Keys.Down: return 0x40000051;
                case Keys.Up: return 0x40000052;
                default:
                    if (key >= Keys.A && key <= Keys.Z)
                        return 'a' + (key - Keys.A);
                    if (key >= Keys.F1 && key <= Keys.F12)
                        return 0x4000003A + (key - Keys.F1);
                    throw new ArgumentException(key.ToString());
            }
        }

        [DllImport("libSDL2-2.0.so.0")]
        static extern int SDL_PushEvent(byte[] sdlEvent);

        /// <summary>
        /// Runs the script one step a frame, at the first Update after a Draw (a slow machine runs
        /// several Updates between the event pumps that bring keys in); a failed assertion ends
        /// the game and is rethrown once Run returns.
        /// </summary>
        class ScriptRunner : DrawableGameComponent
        {
            bool _drawn = true;

            readonly Stack<IEnumerator> _steps = new Stack<IEnumerator>();

            public ScriptRunner(Game game, IEnumerable script) : base(game)
            {
                _steps.Push(script.GetEnumerator());
            }

            public Exception Failure { get; private set; }
            public bool Finished { get; private set; }

            public override void Draw(GameTime gameTime)
            {
                _drawn = true;
            }

            public override void Update(GameTime gameTime)
            {
                if (!_drawn)
                    return;
                _drawn = false;
                try
                {
                    while (_steps.Count > 0)
                    {
                        if (!_steps.Peek().MoveNext())
                        {
                            _steps.Pop();
                            continue;
                        }
                        if (_steps.Peek().Current is IEnumerable nested)
                        {
                            _steps.Push(nested.GetEnumerator());
                            continue;
                        }
                        return;
                    }
                    Finished = true;
                }
                catch (Exception e)
                {
                    Failure = e;
                }
                Game.Exit();
            }
        }
    }
}
