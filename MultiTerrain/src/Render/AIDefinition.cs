using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace MultiTerrain.Render
{
    /// <summary>
    /// Definition of an AI for a certain actor.
    /// </summary>
    public class AIDefinition
    {
        /// <summary>
        /// The ai type.
        /// </summary>
        public BehaviourType Type;

        /// <summary>
        /// How this actor selects the entity to attack.
        /// </summary>
        public TargetSelectionType TargetSelection;

        /// <summary>
        /// How close this actor attempts to get to the target.  Needed for artillery and snipers.
        /// </summary>
        public ClosingDistanceType ClosingDistance = ClosingDistanceType.TwentyFivePercentMaxAllWeapons;

        /// <summary>
        /// Movement destinations.
        /// </summary>
        public List<Vector2> Locations;
    }
}
