// Stand-in for the maker's engine (TomlinCraftEngine.Common), which is not in the repository: a small
// working replacement written from the game's calls. It keeps this and last frame's pad and keyboard
// states; "pressed" means released this frame after being down, as everywhere in the game (a screen
// left on a press would pass the release on to the next), and a null player means any player.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace TomlinCraftEngine.Common
{
    public class InputState
    {
        public enum ThumbStickMappingType
        {
            ToggleWS,
        }

        const int MaxPlayers = 4;
        readonly GamePadState[] _currentPad = new GamePadState[MaxPlayers];
        readonly GamePadState[] _previousPad = new GamePadState[MaxPlayers];
        KeyboardState _currentKeys;
        KeyboardState _previousKeys;
        readonly Dictionary<PlayerIndex, ThumbStickMappingType> _mappings = new Dictionary<PlayerIndex, ThumbStickMappingType>();

        public InputState()
        {
        }

        public void Update(GameTime gameTime)
        {
            for (int i = 0; i < MaxPlayers; i++)
            {
                _previousPad[i] = _currentPad[i];
                _currentPad[i] = GamePad.GetState((PlayerIndex)i);
            }
            _previousKeys = _currentKeys;
            _currentKeys = Keyboard.GetState();
        }

        public bool IsButtonPressed(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return AnyPlayer(controllingPlayer, out playerIndex,
                i => _currentPad[i].IsButtonUp(button) && _previousPad[i].IsButtonDown(button));
        }

        public bool IsButtonDown(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return AnyPlayer(controllingPlayer, out playerIndex, i => _currentPad[i].IsButtonDown(button));
        }

        /// <summary>
        /// There is one keyboard: it answers for the controlling player, or for player one.
        /// </summary>
        public bool IsKeyPressed(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            playerIndex = controllingPlayer ?? PlayerIndex.One;
            return _currentKeys.IsKeyUp(key) && _previousKeys.IsKeyDown(key);
        }

        public bool IsKeyDown(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            playerIndex = controllingPlayer ?? PlayerIndex.One;
            return _currentKeys.IsKeyDown(key);
        }

        /// <summary>
        /// With the ToggleWS mapping the right stick looks and the left stick moves (the W/A/S/D
        /// keys' directions); a player without a mapping gets no stick movement.
        /// </summary>
        public Vector2 PlayerThumbStickLookVector(PlayerIndex player)
        {
            return _mappings.ContainsKey(player) ? _currentPad[(int)player].ThumbSticks.Right : Vector2.Zero;
        }

        public Vector2 PlayerThumbStickMoveVector(PlayerIndex player)
        {
            return _mappings.ContainsKey(player) ? _currentPad[(int)player].ThumbSticks.Left : Vector2.Zero;
        }

        public float ThrottleValue(PlayerIndex player)
        {
            return _currentPad[(int)player].Triggers.Right;
        }

        public float BrakeValue(PlayerIndex player)
        {
            return _currentPad[(int)player].Triggers.Left;
        }

        public void CreateThumbStickMappings(PlayerIndex player, ThumbStickMappingType mapping)
        {
            _mappings[player] = mapping;
        }

        bool AnyPlayer(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex, System.Func<int, bool> test)
        {
            if (controllingPlayer.HasValue)
            {
                playerIndex = controllingPlayer.Value;
                return test((int)playerIndex);
            }
            for (int i = 0; i < MaxPlayers; i++)
            {
                if (test(i))
                {
                    playerIndex = (PlayerIndex)i;
                    return true;
                }
            }
            playerIndex = PlayerIndex.One;
            return false;
        }
    }
}
