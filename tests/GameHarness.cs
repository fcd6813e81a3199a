using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Gui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using SentinelSettings;
using TerrainTest;
using TerrainTest.Gui;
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
        /// The pad plugged into the running game as player one.
        /// </summary>
        public static VirtualPad Pad { get; private set; }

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
            var runner = (ScriptRunner)null;
            try
            {
                using (var game = new SentinelGame(gamerServices))
                {
                    Pad = new VirtualPad();
                    runner = new ScriptRunner(game, script(game));
                    game.Components.Add(runner);
                    game.Run();
                }
            }
            finally
            {
                // The next game in this process would crash on the GL contexts MonoGame keeps to dispose.
                ((IList)typeof(GraphicsDevice).GetField("_disposeContexts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            }
            if (runner.Failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(runner.Failure).Throw();
            Assert.True(runner.Finished != expectExit, expectExit ? "the game did not end" : "the game ended before the script did");
        }

        /// <summary>
        /// From the start: through the title screen to the main menu.
        /// </summary>
        public static IEnumerable ToMainMenu(SentinelGame game)
        {
            yield return WaitFor(() => Sequence(game) is StartButtonSequence s && s.HasStarted());
            yield return Press(Keys.Enter);
            yield return WaitFor(() => Sequence(game) is MainMenuSequence s && s.HasStarted());
        }

        /// <summary>
        /// Moves the highlight of the current screen's menu to the option with that flow and
        /// chooses it with Enter.
        /// </summary>
        public static IEnumerable Choose(SentinelGame game, MenuSettings.FlowControl flow)
        {
            var menu = (MenuRenderHelper)Field(Sequence(game), "_menu");
            var options = ((MenuSettings)Field(menu, "_settings")).Option;
            int target = options.FindIndex(o => o.Flow == flow);
            Assert.True(target >= 0, flow + " is not on the menu");
            while (menu.CurrentSelection != target)
            {
                int from = menu.CurrentSelection;
                yield return Hold(from < target ? Keys.Down : Keys.Up, () => menu.CurrentSelection != from);
            }
            yield return Press(Keys.Enter);
        }

        /// <summary>
        /// From the start through a campaign's mission list into its first mission, loaded, with
        /// its briefing closed; missionList, if given, looks at the list on the way.
        /// </summary>
        public static IEnumerable ToMission(SentinelGame game, MenuSettings.FlowControl campaignChoice, Action<IGuiSequence> missionList = null)
        {
            yield return ToMainMenu(game);
            yield return Choose(game, campaignChoice);
            if (campaignChoice == MenuSettings.FlowControl.ChooseCampaign)
            {
                yield return WaitFor(() => Sequence(game) is ChooseCampaignSequence s && s.HasStarted());
                yield return Press(Keys.Enter);
            }
            yield return WaitFor(() => Sequence(game) is ChooseCampaignMapSequence s && s.HasStarted());
            missionList?.Invoke(Sequence(game));
            yield return Press(Keys.Enter);
            yield return WaitFor(() => Sequence(game) is IngameSequence s && s.HasStarted());
            var ingame = (IngameSequence)Sequence(game);
            var message = (IGuiControl)Field(ingame, "_messageDisplayControl");
            yield return WaitFor(() => message.IsActive());
            for (int i = 0; i < 10 && message.IsActive(); i++)
                yield return Press(Keys.Enter);
            Assert.False(message.IsActive());
        }

        public static IGuiSequence Sequence(SentinelGame game)
        {
            return (IGuiSequence)Field(Field(game, "_sequencer"), "_currentSequence");
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static IEnumerable WaitFor(Func<bool> condition, int maxFrames = 1200, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            for (int frame = 0; !condition(); frame++)
            {
                Assert.True(frame < maxFrames, "timed out waiting at " + Path.GetFileName(file) + ":" + line);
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
        public static IEnumerable Hold(Keys key, Func<bool> until, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            PushKey(key, true);
            yield return WaitFor(until, 1200, file, line);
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
        /// A game controller made with SDL's virtual joystick, which MonoGame reads as a pad.
        /// </summary>
        public class VirtualPad
        {
            readonly IntPtr _joystick;

            public VirtualPad()
            {
                var desc = new VirtualJoystickDesc { Version = 1, Type = 1, Axes = 6, Buttons = 15, ButtonMask = 0x7FFF, AxisMask = 0x3F,
                    Name = Marshal.StringToHGlobalAnsi("Virtual pad") };
                int index = SDL_JoystickAttachVirtualEx(ref desc);
                Assert.True(index >= 0);
                _joystick = SDL_JoystickOpen(index);
            }

            public IEnumerable Press(Buttons button)
            {
                Set(button, 1);
                yield return Frames(3);
                Set(button, 0);
                yield return Frames(3);
            }

            public void Set(Buttons button, byte value)
            {
                int[] order = { (int)Buttons.A, (int)Buttons.B, (int)Buttons.X, (int)Buttons.Y, (int)Buttons.Back, (int)Buttons.BigButton,
                    (int)Buttons.Start, (int)Buttons.LeftStick, (int)Buttons.RightStick, (int)Buttons.LeftShoulder, (int)Buttons.RightShoulder,
                    (int)Buttons.DPadUp, (int)Buttons.DPadDown, (int)Buttons.DPadLeft, (int)Buttons.DPadRight };
                SDL_JoystickSetVirtualButton(_joystick, Array.IndexOf(order, (int)button), value);
                SDL_JoystickUpdate();
            }

            [StructLayout(LayoutKind.Sequential)]
            struct VirtualJoystickDesc
            {
                public ushort Version, Type, Axes, Buttons, Hats, VendorId, ProductId, Padding;
                public uint ButtonMask, AxisMask;
                public IntPtr Name, UserData, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLed, SendEffect;
            }

            [DllImport("libSDL2-2.0.so.0")]
            static extern int SDL_JoystickAttachVirtualEx(ref VirtualJoystickDesc desc);
            [DllImport("libSDL2-2.0.so.0")]
            static extern IntPtr SDL_JoystickOpen(int index);
            [DllImport("libSDL2-2.0.so.0")]
            static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
            [DllImport("libSDL2-2.0.so.0")]
            static extern void SDL_JoystickUpdate();
        }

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
