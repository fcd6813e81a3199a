/*
 * Holds one saved race entry, given by its Render.Race colour value.
 */
using MultiTerrain.Render;

namespace MultiTerrain.Log
{
    public class RaceSaveGameData
    {
        public MultiTerrain.Render.Race Colour;
    }
}
