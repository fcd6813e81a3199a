/*
 * A behaviour whose update does nothing, so its actor is left as it is each frame.
 */
using Microsoft.Xna.Framework;

namespace MultiTerrain.Log
{
    class BehaviourNone : Behaviour
    {
        public BehaviourNone(Actor a) :
            base(a)
        {

        }

        public override void DoUpdate(GameTime gameTime, bool active)
        {
        }
    }
}
