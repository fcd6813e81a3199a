/*
 * Pairs a world-space Vector3 position with an IngameHUDIconType; the constructor sets both and
 * either can be reassigned later.
 */
using Microsoft.Xna.Framework;
using MultiTerrain.Render;

namespace MultiTerrain.Log
{
    class HUDMarker
    {
        public HUDMarker(Vector3 position, IngameHUDIconType type)
        {
            Position = position;
            IngameHUDIconType = type;
        }

        public Vector3 Position { get; set; }
        public IngameHUDIconType IngameHUDIconType {get; set;}
    }
}
