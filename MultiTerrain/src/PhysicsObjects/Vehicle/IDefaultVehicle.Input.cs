#region Using Statements
using Jitter;
using Jitter.Collision.Shapes;
using Jitter.Dynamics;
using Jitter.LinearMath;
using MultiTerrain.Log;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Jitter.Dynamics.Constraints;
using Microsoft.Xna.Framework.GamerServices;


using Microsoft.Xna.Framework.Input;
#endregion

namespace MultiTerrain.PhysicsObjects.Vehicle
{
	/// <summary>
	/// Interface to define the contract for a vehicle that is implementing a default physics management with inputs controls.
	/// </summary>
	partial interface IDefaultVehicle
	{
		/// <summary>
		/// Used to control the vehicle, with a set of actions (each in the interval of 0 to 1), which are the accelerate and steering.
		/// </summary>
		/// <param name="accelerate">Represents how much to accelerate, from 0 (not accelerating) to 1 (full acceleration).</param>
		/// <param name="steer">Represents how much to steer from 0 (not steering) to 1 (full steering)</param>
		void SetInput( float accelerate, float steer );

	}

}
