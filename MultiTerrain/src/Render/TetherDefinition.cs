using System;
using System.Linq;
using Microsoft.Xna.Framework.Content;

namespace MultiTerrain.Render
{
    /// <summary>
    /// Definition of a Tether that is attached to actors.
    /// </summary>
    public class TetherDefinition
    {
        /// <summary>
        /// The Type of Tether.
        /// </summary>
        public TetherType Type;
        /// <summary>
        /// The optional String parameter.  This defines a name of a Named Actor, or null to use position Type.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public string StringValue;
        /// <summary>
        /// The distance this actor is allowed to move from either the named unit or centre of the tether.
        /// </summary>
        public float Distance = 10.0f;
    }
}
