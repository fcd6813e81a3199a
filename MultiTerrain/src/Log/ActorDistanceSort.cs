/*
 * Orders actors by their distance from a fixed origin actor, for use with a list sort. Only the
 * Closest selection type orders anything; any other type reports every pair as equal.
 */
using System;
using System.Collections.Generic;
using MultiTerrain.Render;

namespace MultiTerrain.Log
{
    internal class ActorDistanceSort : IComparer<Actor>
    {
        private TargetSelectionType _selectionType;
        private Actor _origin;

        public ActorDistanceSort(TargetSelectionType tst, Actor origin)
        {
            _origin = origin;
            _selectionType = tst;
        }

        public int Compare(Actor x, Actor y)
        {
            var lx = x.Position - _origin.Position;
            var ly = y.Position - _origin.Position;
            switch (_selectionType)
            {
                case TargetSelectionType.Closest:
                    // Squared lengths sort in the same order as true distances and need no square
                    // root.
                    return lx.LengthSquared().CompareTo(ly.LengthSquared());
                default:
                    return 0;
            }
        }
    }
}
