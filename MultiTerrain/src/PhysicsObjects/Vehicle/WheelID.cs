// Indexes of DefaultHoverTank's four thrusters, written from its callers.
namespace MultiTerrain.PhysicsObjects.Vehicle
{
    public enum WheelID
    {
        LeftFront,
        RightFront,
        LeftBack,
        RightBack,
    }
}
