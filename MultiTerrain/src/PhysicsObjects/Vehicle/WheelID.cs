// Indexes of DefaultHoverTank's four thrusters.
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
