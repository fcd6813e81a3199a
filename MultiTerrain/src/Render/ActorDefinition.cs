using System;
using Microsoft.Xna.Framework;

namespace MultiTerrain.Render
{
    /// <summary>
    /// Every type of Entity you can add in the Map File.
    /// </summary>
    public class ActorDefinition
    {
        /// <summary>
        /// The Actor Type.
        /// </summary>
        public ActorType Type;

        /// <summary>
        /// Amount of HP this RenderActor starts with.
        /// </summary>
        public int HP;

        /// <summary>
        /// What side this actor serves.
        /// </summary>
        public Race Race;

        /// <summary>
        /// Position in world space.
        /// </summary>
        public Vector2 Position;

        /// <summary>
        /// An optional rotation.
        /// </summary>
        public float LeftRightRotation;

        /// <summary>
        /// An optional Sentinel-specific data.
        /// </summary>
        public SentinelDefinition Sentinel;

        /// <summary>
        /// An optional AI Definition.
        /// </summary>
        public AIDefinition AI;

        /// <summary>
        /// An optional Tether Definition.  Ensures the unit stays within certain constraints.
        /// </summary>
        public TetherDefinition Tether;

        /// <summary>
        /// An optional, but usefull, naming tag to use in action conditions.
        /// </summary>
        public string Name;

        /// <summary>
        /// For a sentinel, whether it wants debris when killed.
        /// </summary>
        public bool WantsDebris;

        /// <summary>
        /// For a cruiser, whether it generates smoke or not.
        /// </summary>
        public bool GenerateSmoke;

        /// <summary>
        /// Which type of smoke generator.
        /// </summary>
        public GenerateSmokeType GenerateSmokeType;
        
        /// <summary>
        /// Whether this unit is overridden to be static.
        /// </summary>
        public bool OverrideToStatic;

        /// <summary>
        /// Whether the bonus to engine power for this unit.
        /// </summary>
        public float EnginePowerBonus = 1f;

        /// <summary>
        /// Whether the AI can target this unit.
        /// </summary>
        public bool AITargettable = true;

        /// <summary>
        /// Whether this unit can be destroyed.  This will also override the WantsExplosions and WantsDebris settings.
        /// </summary>
        public bool Invulnerable;

        /// <summary>
        /// Whether there is an explosion when killed.
        /// </summary>
        public bool WantsExplosion = true;
    }
}
