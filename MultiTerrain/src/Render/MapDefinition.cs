using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace MultiTerrain.Render
{
    /// <summary>
    /// Defines an entire Map.
    /// </summary>
    public class MapDefinition
    {
        /// <summary>
        /// Initial stuff in Global space, aka. neither side owns them.
        /// </summary>
        public List<string> TrueGlobalVariables;
        
        /// <summary>
        /// Initial stuff in Global space, aka. neither side owns them.
        /// </summary>
        public List<string> FalseGlobalVariables;

        /// <summary>
        /// Sides.  So Green Moons, White Stars, etc.
        /// </summary>
        public List<Side> Sides;

        /// <summary>
        /// Ambient lighting for terrain.
        /// </summary>
        public float TerrainAmbientFactor = 0.4f;

        /// <summary>
        /// Whether the map has a water layer.
        /// </summary>
        public bool hasWaterLayer;

        /// <summary>
        /// Direction of the sun.
        /// </summary>
        public Vector3 SunDirection;

        /// <summary>
        /// The static friction for this map.
        /// </summary>
        public float StaticFriction = 0.6f;

        /// <summary>
        /// The kinetic friction for this map.
        /// </summary>
        public float KineticFriction = 0.3f;

        /// <summary>
        /// How the height map will be normalised (0 - 1).
        /// </summary>
        public HeightMapNormalisation Normalisation = HeightMapNormalisation.Normalise30;

        /// <summary>
        /// Height map scale in X axis.
        /// </summary>
        public float ScaleX = 1f;
        /// <summary>
        /// Height map scale in Z axis.
        /// </summary>
        public float ScaleZ = 1f;

        /// <summary>
        /// The local players race.
        /// </summary>
        public Race LocalPlayerRace;

        /// <summary>
        /// Actors to add to the world.
        /// </summary>
        public List<ActorDefinition> Actors;

        /// <summary>
        /// Reinforcement locations.
        /// </summary>
        public List<Vector2> SpawnLocation;
    }
}
