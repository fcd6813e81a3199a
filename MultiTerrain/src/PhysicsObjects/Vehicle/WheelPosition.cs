/*
 * Identifies the eight mount slots a vehicle's wheels can occupy: four corners and four middle
 * positions.
 */
#region Using Statements
using MultiTerrain.Log;
using MultiTerrain.PhysicsObjects.Vehicle;
using Microsoft.Xna.Framework;
using Jitter.Collision;
using Jitter.LinearMath;
using Jitter.Dynamics;
using Jitter.Collision.Shapes;
#endregion

namespace MultiTerrain.PhysicsObjects.Vehicle
{
	#region Type Defs
	public enum WheelPosition
	{
		FrontLeft,
		FrontRight,
		BackLeft,
		BackRight,
		BackMiddleLeft,
		BackMiddleRight,
		FrontMiddleLeft,
		FrontMiddleRight,
	};
	#endregion
}
