using Jitter.LinearMath;

namespace MultiTerrain.PhysicsObjects.Vehicle
{
    /// <summary>
    /// Interface to allow motion control of the default vehicle.
    /// </summary>
    public partial interface IDefaultVehicle
    {
        /// <summary>
        /// Corrects the rigid body orientation based on a
        /// perfect orientation and the current orientation. Creates
        /// some kind of "magic" torque, to correct the body orientation.
        /// </summary>
        /// <param name="wantedOrientation">The perfect orientation (matrix).</param>
        void CorrectMyOrientation(JMatrix wantedOrientation);

        /// <summary>
        /// Locks the motion of the vehicle.
        /// </summary>
        void LockMotionUnits();

        /// <summary>
        /// Unlocks the motion of the vehicle.
        /// </summary>
        void UnlockMotionUnits();
    }
}
