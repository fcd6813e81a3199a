/*
 * Describes one side of a map: its race colour, its controlling player type, its win condition and
 * an optional list of scripted actions.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace MultiTerrain.Render
{
    public class Side
    {
        public Race Colour;
        
        public PlayerType Player;
        
        public WinCondition WinCondition;

        [ContentSerializer(Optional=true)]
        public List<Action> Actions;
    }
}
