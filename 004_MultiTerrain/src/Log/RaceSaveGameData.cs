using MultiTerrain.Render;

namespace MultiTerrain.Log
{
    public class RaceSaveGameData
    {
        public Race Colour;
    }
}
